/*
 * Records the caller's IP address on a DDNS row keyed by customer and job ID, then writes the
 * address back in the response. Page_Load reads CustID, JobID and SiteName from the request
 * parameters. It picks the private or the public IP column from the address, then runs one
 * parameterized UPDATE on the connection string held in the connDradaDor app setting. The response
 * gives the number of rows changed plus the address when both IDs are present, and only the
 * address otherwise.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using QGenerics;


public class sysapp_ddnsSubmit : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        string _custid = "";
        string _jobid = "";
        string _siteDescription = "";
        QGenerics.qGenerics _myHelpers = new QGenerics.qGenerics();
        string userHost = "";
        string userIp = "";

        _custid = Request.Params["CustID"];
        _jobid = Request.Params["JobID"];
        _siteDescription = Request.Params["SiteName"];
        userIp = Request.UserHostAddress;

        userHost = Request.UserHostName;


        // The database is touched only when both IDs are present. SiteName is not checked here.
        if ((_custid != null && _jobid != null))
        {

            // Stays 0 when no row matches the job and customer, or when the update throws, since
            // the catch below discards the exception.
            int _rowsUpdated = 0;
            using (SqlConnection conn = new SqlConnection(System.Configuration.ConfigurationManager.AppSettings["connDradaDor"]))
            {
                SqlCommand cmdDdns = null;
                try
                {

                    string strSQLDDNS = null;
                    // Loopback and the private ranges go to IpAddressPrivate. The regex accepts
                    // 172.16 through 172.31, so 172.20 matches through 2[0-9] while 172.32 does
                    // not.
                    if (userIp.StartsWith("127.0.0.1") || userIp.StartsWith("192.168.") || System.Text.RegularExpressions.Regex.IsMatch(userIp, @"^172\.(1[6-9]|2[0-9]|3[01])\.") || userIp.StartsWith("10."))
                    {
                        strSQLDDNS = "Use DradaDor UPDATE DDNS Set EventTime = @eventTime,IpAddressPrivate = @userIp,UrlDescription1=@UrlDescription1 WHERE JobID = @JobID and CustomerID = @CustomerID";
                    }
                    else
                    {
                        strSQLDDNS = "Use DradaDor UPDATE DDNS Set EventTime = @eventTime,IpAddressPublic = @userIp,UrlDescription1=@UrlDescription1 WHERE JobID = @JobID and CustomerID = @CustomerID";
                    }
                    // The time is taken in UTC and sent as text on a 12-hour clock, so 15:05
                    // becomes 03:05 PM.
                    String dtNow = DateTime.UtcNow.ToString("M/d/yyyy hh:mm tt");
                    cmdDdns = new SqlCommand(strSQLDDNS, conn);
                    cmdDdns.Parameters.Clear();
                    cmdDdns.Parameters.Add(new SqlParameter("@JobID", _jobid));
                    cmdDdns.Parameters.Add(new SqlParameter("@CustomerID", _custid));
                    cmdDdns.Parameters.Add(new SqlParameter("@UrlDescription1", _siteDescription));
                    cmdDdns.Parameters.Add(new SqlParameter("@userIp", userIp));
                    cmdDdns.Parameters.Add(new SqlParameter("@eventTime", dtNow));
                    conn.Open();
                    _rowsUpdated = cmdDdns.ExecuteNonQuery();
                }
                catch 
                {
                }
                finally
                {
                    cmdDdns.Dispose();
                    if (conn.State != ConnectionState.Closed) { conn.Close(); }
                    conn.Dispose();
                }

            }

            // The count is joined directly to the marker, so one updated row gives 1okIP: followed
            // by the address.
            Response.Write(_rowsUpdated + "okIP:" + userIp);

        }//IF cust jobid
        else
        {
            Response.Write("IP:" + userIp);
        }
    }//page load

}
