/*
 * Signs the user in to each enterprise site whose address comes from a DDNS row, by posting a SOAP
 * getUserInfo request to that site's wsWebUsers service, and keeps a cookie container for each
 * site whose answer has an ID element. UpdateUsers and DeleteUsers then walk only those kept
 * sites. On each one, getAllUsers finds the remote ID of the user by name, and updateUser or
 * deleteUser is then posted in the same session with that ID. UserName and UserToken must be set
 * and LoginToSites run first; until then the site map is empty and both replay methods do nothing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Proxy
{
    /// <summary>
    /// The enterprise proxy: logs the user into every enterprise site listed in DDNS through that site's own
    /// wsWebUsers service, keeps each site's session, and replays the user changes and deletions there.
    /// </summary>
    public class clsEnterprise
    {
        /// <summary>
        /// Sent as the userName argument of getUserInfo, so it must be set before LoginToSites.
        /// </summary>
        public string UserName;
        /// <summary>
        /// Sent as the password argument of getUserInfo.
        /// </summary>
        public string UserToken;

        private static readonly XNamespace ns = "http://services.example/";
        /// <summary>
        /// Keyed by site address, holding only sites whose login answer had an ID. A failed login
        /// leaves any earlier entry for that address in place, and a later DDNS row giving the same
        /// address replaces the entry.
        /// </summary>
        private readonly Dictionary<string, CookieContainer> sites = new Dictionary<string, CookieContainer>();

        public void LoginToSites()
        {
            foreach (string url in SiteUrls())
            {
                CookieContainer session = new CookieContainer();
                try
                {
                    XElement user = XElement.Parse(Call(url, session, "getUserInfo", new XElement(ns + "userName", UserName), new XElement(ns + "password", UserToken)));
                    // An answer without an ID element drops the site silently, with nothing
                    // logged.
                    if (user.Element("ID") != null)
                        sites[url] = session;
                }
                catch (Exception ex)
                {
                    // Errors are caught per site, so one bad site does not stop the loop. The
                    // replay methods below catch nothing, so an error there stops the remaining
                    // sites.
                    new QGenerics.qGenerics().ws("Enterprise login to " + url + " failed: " + ex.Message, true, "clsEnterprise");
                }
            }
        }

        public void UpdateUsers(string oldUserName, XElement users)
        {
            foreach (var site in sites)
            {
                foreach (XElement user in users.DescendantsAndSelf("user"))
                {
                    // Every user element is looked up by oldUserName, with one getAllUsers round
                    // trip per user per site; a null ID means that site has no user of that name.
                    string id = RemoteUserId(site.Key, site.Value, oldUserName);
                    if (id == null)
                        continue;
                    // Copied so the caller's element keeps its own ID; the copy must have an ID
                    // child or the assignment throws.
                    XElement remote = new XElement(user);
                    remote.Element("ID").Value = id;
                    Call(site.Key, site.Value, "updateUser", new XElement(ns + "user", remote));
                }
            }
        }

        public void DeleteUsers(string userName)
        {
            foreach (var site in sites)
            {
                string id = RemoteUserId(site.Key, site.Value, userName);
                if (id != null)
                    Call(site.Key, site.Value, "deleteUser", new XElement(ns + "ID", id));
            }
        }

        private string RemoteUserId(string url, CookieContainer session, string userName)
        {
            XElement all = XElement.Parse(Call(url, session, "getAllUsers"));
            // Takes the first user whose UserName text equals the name; null when none matches or
            // the list is empty.
            return all.Elements("user").Where(u => (string)u.Element("UserName") == userName).Select(u => (string)u.Element("ID")).FirstOrDefault();
        }

        /// <summary>The address of every enterprise site in DDNS, as qGenerics.GetHmiURL builds it.</summary>
        private static List<string> SiteUrls()
        {
            List<string> urls = new List<string>();
            string connString = ConfigurationManager.AppSettings["connDradaDor"];
            // Rows are read into a list and the connection is closed before GetHmiURL runs for
            // each of them.
            List<int[]> rows = new List<int[]>();
            using (SqlConnection conn = new SqlConnection(connString))
            using (SqlCommand cmd = new SqlCommand("USE DradaDor SELECT CustomerID, JobID, UseInternalSlaveIP FROM DDNS", conn))
            {
                conn.Open();
                using (SqlDataReader rdr = cmd.ExecuteReader())
                    while (rdr.Read())
                        rows.Add(new int[] { Convert.ToInt32(rdr.GetValue(0)), Convert.ToInt32(rdr.GetValue(1)), rdr.IsDBNull(2) || !rdr.GetBoolean(2) ? 0 : 1 });
            }
            foreach (int[] row in rows)
                urls.Add(new QGenerics.qGenerics().GetHmiURL(row[0], row[1], row[2] == 1, connString));
            return urls;
        }

        /// <summary>Calls a method of the site's wsWebUsers service over SOAP in that site's session; returns the string it answers.</summary>
        private static string Call(string url, CookieContainer session, string method, params XElement[] args)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XElement envelope = new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(ns + method, args)));
            // url is used as a prefix with no separator added.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "wsWebUsers.asmx");
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            // The quoted action is the namespace name followed directly by the method name.
            request.Headers.Add("SOAPAction", "\"" + ns + method + "\"");
            request.CookieContainer = session;
            // In milliseconds: 20 seconds each for getting the request stream and the response
            // before a WebException.
            request.Timeout = 20000;
            byte[] body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            using (Stream s = request.GetRequestStream())
                s.Write(body, 0, body.Length);
            // The answer is the text of the element named after the method plus Result, for
            // example getAllUsersResult, which callers parse again as XML. A missing element makes
            // First throw, and an error status makes GetResponse throw.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return (string)XElement.Parse(reader.ReadToEnd()).Descendants(ns + method + "Result").First();
        }
    }
}
