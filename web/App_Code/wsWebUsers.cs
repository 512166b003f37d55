/*
 * Provides a session-based SOAP web service for signing in and for managing rows of the WebUsers
 * table. getUserInfo checks a user name and a SHA-256 hash against the table, copies that user's
 * id and rights into session keys, and on success caches a Proxy.clsEnterprise under a per-session
 * key and signs it in to other sites. The other web methods rely on those session keys:
 * getAllUsers, addNewUser and deleteUser need AG_AllowEditUsers, updateUser lets a user without
 * that right change their own row except its rights columns, and getCurrentUser reads the row
 * named by MM_Username. addNewUser and deleteUser answer with getAllUsers' listing, while
 * updateUser and deleteUser also pass their change to the cached proxy object when one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Data.SqlClient;
using System.Data;
using System.Xml;


/// <summary>
/// Every web method below sets EnableSession, because the caller's identity and rights are read
/// from Session rather than from the request.
/// </summary>
[WebService(Namespace = "http://services.example/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class wsWebUsers : System.Web.Services.WebService
{

    /// <summary>
    /// Returns the matched row as a &lt;user&gt; element with one child per column, or the bare
    /// user name when no row matches or the query fails, so callers tell the outcomes apart by the
    /// shape of the reply.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string getUserInfo(string userName, string password)
    {
        string error = "";
        QGenerics.qGenerics generics = new QGenerics.qGenerics();

        System.Xml.XmlDocument rXMLDoc = new System.Xml.XmlDocument();
        rXMLDoc.LoadXml("<user/>");

        using (SqlConnection conn = new SqlConnection())
        {
            SqlDataReader rValues = null;
            conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];

            string query = "SELECT * FROM WebUsers WHERE UserName = @name AND Password = @pass";
            SqlCommand cmd = new SqlCommand(query, conn);
            // The stored password is a Base64 SHA-256 hash of the lower-cased user name followed
            // by the password, with 1000 passed to clsSHA256; updateUser builds new passwords with
            // the same formula, so the two must change together or stored hashes stop matching.
            string hashedpass = clsSHA256.computeHashBase64(userName.ToLower() + password, 1000);
            cmd.Parameters.AddWithValue("@name", userName);
            cmd.Parameters.AddWithValue("@pass", hashedpass);
            try
            {
                conn.Open();
                rValues = cmd.ExecuteReader();

                // Each matching row overwrites the session keys and appends its columns, so with
                // duplicate names the session holds the last row while the XML holds the columns
                // of all of them.
                while (rValues.Read())
                {
                    // The first column's value becomes AG_UserName; updateUser compares it as text
                    // with a record's ID node, and the logging calls convert it with
                    // Convert.ToInt16.
                    Session["AG_UserName"] = rValues.GetValue(0);
                    Session["MM_Username"] = rValues["UserName"].ToString();
                    Session["MM_UserAuthorization"] = rValues["AccessLevel"].ToString();
                    Session["AG_AllowEditUsers"] = rValues["AllowEditUsers"].ToString();
                    Session["AG_AllowTrends"] = rValues["AllowTrends"].ToString();
                    Session["AG_AllowPointEdit"] = rValues["AllowPointEdit"].ToString();
                    Session["AG_AllowSchedules"] = rValues["AllowSchedules"].ToString();
                    Session["AG_AllowOverrides"] = rValues["AllowOverrides"].ToString();
                    // Sixty minutes matches the sliding expiry given to the cached proxy entry
                    // below.
                    Session.Timeout = 60;
                    for (int i = 0; i < rValues.FieldCount; i++)
                    {
                        // Column names are used directly as element names, so every WebUsers
                        // column name must be a valid XML name.
                        System.Xml.XmlElement newCol = rXMLDoc.CreateElement(rValues.GetName(i));
                        newCol.InnerText = rValues.GetValue(i).ToString();
                        rXMLDoc.DocumentElement.AppendChild(newCol);
                    }
                }
                // An empty <user> means no row matched; throwing routes that case into the same
                // catch as a database failure.
                if (!rXMLDoc.DocumentElement.HasChildNodes)
                    throw new InvalidOperationException("wrong UserName or Password");
            }
            catch (Exception err1)
            {
                // Wrong credentials and any connection or query error are logged alike, with user
                // id 0 and the caller's address.
                generics.LogThis(DateTime.UtcNow, "User: " + userName + " tried access user information with the wrong UserName or Password", "LogIn Page",
                    Convert.ToInt16(0), "InetWeb", Context.Request.UserHostAddress.ToString(), System.Configuration.ConfigurationManager.AppSettings["connInetLogs"]);

                // Every failure waits five seconds before replying, which slows repeated attempts.
                System.Threading.Thread.Sleep(5000);
                // A non-empty error is what later skips the proxy login and is also the returned
                // value.
                error = userName;
            }
            finally
            {
                // The using block disposes the connection again on exit; a second Dispose on
                // SqlConnection does nothing.
                conn.Dispose();
                if (rValues != null)
                    rValues.Dispose();
                cmd.Dispose();
            }
        }


        //Go ahead and log the user into the sites since User management and password are correct
        //This is a proxy login and is keep in the cache for 60 minutes and then removed.
        if (error == "")
        try
        {
            // The inner try is only an existence test: a null cache entry casts without error, so
            // only a missing ProxyName session key throws, and then a proxy is created and signed
            // in once for this session.
            try
            {
                Proxy.clsEnterprise tmpEnt = (Proxy.clsEnterprise)HttpContext.Current.Cache[Session["ProxyName"].ToString()];
            }
            catch
            {
                // The proxy receives the user name and the password as typed, not the hash.
                Proxy.clsEnterprise tmpEnt = new Proxy.clsEnterprise();
                tmpEnt.UserName = userName;
                tmpEnt.UserToken = password;

                // Tying the key to the session id gives each session its own cache entry;
                // updateUser and deleteUser find it again through this ProxyName session value.
                Session["ProxyName"] = "ProxyList" + Session.SessionID; //Should just be a get session
                // Sliding expiry with no absolute limit: any read of the entry within sixty
                // minutes extends its life.
                System.Web.HttpContext.Current.Cache.Insert(Session["ProxyName"].ToString(), tmpEnt, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(60));

                // Sign-in runs after the insert, and any exception from it is swallowed by the
                // outer catch, so it never changes the reply.
                tmpEnt.LoginToSites();
            }
        }
        catch
        {
        }
        
        
        // On failure the caller gets the user name instead of XML.
        if (error != "")
            return error;
        else
            return rXMLDoc.OuterXml.ToString();
    }

    /**
     * Removes all namespaces from XML document outerXML.
     *
     * @return the document withouth namespaces.
     * @param xmlDocument The document being checked for namespaces.
     */
    private static System.Xml.Linq.XElement RemoveAllNamespaces(string xmlDocument)
    {
        // Strips every default namespace declaration by text search, one per recursive call, then
        // parses what remains; prefixed declarations such as xmlns:x= are not matched by this
        // search.
        int attributeStart = xmlDocument.IndexOf("xmlns=");
        // The +7 skips xmlns= and its opening quote, and the +1 includes the closing quote; for
        // <user xmlns="a"> the start is 6, the quote search begins at 13 and finds 14, so 9
        // characters are removed, leaving <user >.
        int attributeEnd = xmlDocument.IndexOf('\"', attributeStart + 7) + 1;
        // IndexOf returns -1 when no declaration is left, which ends the recursion.
        if (attributeStart > 0)
            return RemoveAllNamespaces(xmlDocument.Remove(attributeStart, attributeEnd - attributeStart));
        else
            return System.Xml.Linq.XElement.Parse(xmlDocument);
    }
    /// <summary>
    /// Accepts one or more &lt;user&gt; elements, each with an ID child and a child named after
    /// every WebUsers column, writes each changed column back, and returns a text log of updates or
    /// an error message.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string updateUser(XmlDocument user)
    {
        XmlDocument rXMLDoc = new XmlDocument();
        // Namespaces are removed first so the unprefixed //user path and the child lookups by
        // column name match elements a SOAP client sent inside a namespace.
        rXMLDoc.LoadXml(RemoveAllNamespaces(user.OuterXml).ToString());

        string queryResult = "";
        QGenerics.qGenerics generics = new QGenerics.qGenerics();


        // Holds the UserName of the last record read from the database; it is handed to the proxy
        // after the loop.
        string userToUpdate = "";


        //See if we have permissions to change web-users

        using (SqlConnection conn = new SqlConnection())
        {
            //Get all user nodes
            XmlNodeList nodes = rXMLDoc.SelectNodes("//user");


            //Compare each one to the database
            foreach (XmlNode node in nodes)
            {
                // Decides later in the loop whether rights columns may change for this record.
                bool mayEditUsers = Session["AG_AllowEditUsers"] != null && Convert.ToBoolean(Session["AG_AllowEditUsers"]);
                //Check Permissions for Editing
                if (Session["AG_UserName"] == null || Convert.ToString(Session["AG_UserName"]) != node.SelectSingleNode("ID").InnerText.ToString())
                {
                    // Editing a record whose ID differs from the caller's AG_UserName needs
                    // AG_AllowEditUsers; the first such record ends the call, and records earlier
                    // in the document stay updated.
                    if (!(Session["AG_AllowEditUsers"] != null && Convert.ToBoolean(Session["AG_AllowEditUsers"])))
                    {
                        return "Error 1: User is not allowed to modify web-users";
                    }
                }

                // Both stay 0 if parsing or the lookup throws, and a duplicate id of 0 never
                // blocks the update.
                int webuserID = 0;
                int webuserDuplicateID = 0;

                try
                {
                    webuserID = Convert.ToInt32(node.SelectSingleNode("ID").InnerText);
                    webuserDuplicateID = checkForDuplicateUser(node.SelectSingleNode("UserName").InnerText);
                }
                catch
                {
                }
                // Example: renaming user 5 to a name held by user 9 gives 9 != 5 and 9 > 0, so it
                // is refused, while keeping its own name returns 5 and passes.
                if (webuserDuplicateID != webuserID && webuserDuplicateID > 0)
                {
                    return "Error 1: The user: " + node.SelectSingleNode("UserName").InnerText + " is a duplicate UserName. This user was not updated. Please modify the username to a unique name.";
                }



                //Update the values for each user
                conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];

                // The table's own columns drive the comparison below, so the reader's row defines
                // which input nodes must be present.
                string querystr = "SELECT * FROM WebUsers WHERE ID = @id";
                SqlCommand cmd = new SqlCommand(querystr, conn);
                cmd.Parameters.AddWithValue("@id", node.SelectSingleNode("ID").InnerText.ToString());

                SqlDataReader rValues = null;
                try
                {
                    conn.Open();
                    rValues = cmd.ExecuteReader();
                }
                catch (Exception err1)
                {
                    // The message is kept but not returned here; rValues stays null, so HasRows
                    // below throws and Error 5 replaces this text.
                    queryResult = "Error 3: " + err1.ToString();
                }
                try
                {

                    // Only the first row with this ID is read.
                    if (rValues.HasRows)
                    {
                        rValues.Read();
                        userToUpdate = rValues["UserName"].ToString();
                        //Compare every col values to input values and update if different, skipping the ID so we don't change it
                        for (int i = 0; i < rValues.FieldCount; i++)
                        {
                            string columnName = rValues.GetName(i).ToString();
                            // Every column needs a same-named child under the user node; a missing
                            // one makes InnerText throw and ends this record with Error 5.
                            string newValue = node.SelectSingleNode(rValues.GetName(i).ToString()).InnerText.ToString();
                            string webUserID = node.SelectSingleNode("ID").InnerText.ToString();
                            // Both sides are lower-cased before comparing, so a change only in
                            // letter case is not written.
                            string oldvalue = rValues.GetValue(i).ToString().ToLower();

                            //Without the edit-users right a user may change his own record but not his rights
                            if ((oldvalue != newValue.ToLower()) && (columnName.ToLower() != "id") && (mayEditUsers || !(columnName == "AccessLevel" || columnName == "AuthorizedPoints" || columnName.StartsWith("Allow"))))
                            {

                                //Is it a Password, encode it with SHA-256
                                if (columnName == "Password")
                                {
                                    // The comparison above is against the stored hash, so sending
                                    // the hash back unchanged skips this column, while any other
                                    // text is treated as a new plain password and hashed with the
                                    // UserName from the same node.
                                    newValue = clsSHA256.computeHashBase64(node.SelectSingleNode("UserName").InnerText.ToLower() + node.SelectSingleNode("Password").InnerText, 1000);
                                }

                                // The column name comes from the reader's schema, not from the
                                // input, and each changed column gets its own UPDATE.
                                string newQuery = "UPDATE WebUsers SET " + columnName + " = @value WHERE ID = @id";
                                // A separate connection is needed because conn still has the
                                // reader open on it.
                                SqlConnection connNew = new SqlConnection();
                                connNew.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];
                                SqlCommand cmdNew = new SqlCommand(newQuery, connNew);
                                cmdNew.Parameters.AddWithValue("@value", newValue);
                                cmdNew.Parameters.AddWithValue("@id", webUserID);
                                try
                                { connNew.Open(); }
                                catch (Exception err2)
                                {
                                    // The open failure is kept, but ExecuteNonQuery then throws
                                    // and Error 9 replaces it.
                                    queryResult = "Error 8: " + err2.ToString();
                                }
                                try
                                {
                                    // Entries for successive columns are separated by newlines.
                                    if (queryResult != "")
                                        queryResult += "\n";
                                    cmdNew.ExecuteNonQuery();

                                    // For passwords the log entry omits the new value, though the
                                    // reply text still includes the hashed value.
                                    if (columnName == "Password")
                                    {
                                        generics.LogThis(DateTime.UtcNow, "User: " + Session["MM_Username"] + " changed User: " + webUserID + " Col: " + columnName,
                                            "PointConfig", Convert.ToInt16(Session["AG_UserName"]), "InetWeb", Context.Request.UserHostAddress.ToString(), System.Configuration.ConfigurationManager.AppSettings["connInetLogs"]);
                                        queryResult += "Updated: " + columnName + ", to value: " + newValue + ", for User: " + webUserID;
                                    }
                                    else
                                    { 
                                        generics.LogThis(DateTime.UtcNow, "User: " + Session["MM_Username"] + " changed User: " + webUserID + " Col: " + columnName + " To:" + newValue,
                                            "PointConfig", Convert.ToInt16(Session["AG_UserName"]), "InetWeb", Context.Request.UserHostAddress.ToString(), System.Configuration.ConfigurationManager.AppSettings["connInetLogs"]);
                                        queryResult += "Updated: " + columnName + ", to value: " + newValue + ", for User: " + webUserID;
                                    }
                                }
                                catch (Exception err2)
                                {
                                    // A failed update replaces everything written to the reply so
                                    // far, including entries from earlier records.
                                    queryResult = "Error 9: " + err2.ToString();
                                }


                                connNew.Dispose();
                                cmdNew.Dispose();

                            }



                            cmd.Dispose();

                        }

                        //Check for other changes

                        if (queryResult == "")
                            queryResult = "User ID " + node.SelectSingleNode("ID").InnerText.ToString() + " has no Fields to update";
                    }
                    else
                    {
                        // No row with that ID exists; the message overwrites earlier text.
                        queryResult = "Error 6: User " + node.SelectSingleNode("ID").InnerText.ToString() + " does not exist";
                    }
                }
                catch (Exception ex)
                {
                    queryResult = "Error 5: " + ex.ToString();
                }
                finally
                {
                    // Disposal errors, including the null reader left by a failed open, are
                    // ignored.
                    try
                    {
                        rValues.Dispose();
                        conn.Dispose();
                    }
                    catch
                    { 
                    
                    }
                }
            }

        }

        //Update proxy users for the next sites
        //Power users should not be allowed to have any user changes even in the proxy list
        try
        {
            // Passes the last read user name and the whole stripped document to the cached proxy;
            // a missing session key or cache entry throws and is ignored, so the database result
            // is returned either way.
            Proxy.clsEnterprise tmpEnt = (Proxy.clsEnterprise)HttpContext.Current.Cache[Session["ProxyName"].ToString()];
            tmpEnt.UpdateUsers(userToUpdate, System.Xml.Linq.XElement.Parse(rXMLDoc.OuterXml));
        }
        catch
        {
        }

        // queryResult is never reset between records, so entries accumulate, and the no-fields
        // message appears only while nothing has been written yet.
        return queryResult;
    }
    /// <summary>
    /// Lists every row with ID above 0 as &lt;user&gt; elements under &lt;root&gt;, one child per
    /// column, and only for callers holding AG_AllowEditUsers.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string getAllUsers()
    {
        if (!(Session["AG_AllowEditUsers"] != null && Convert.ToBoolean(Session["AG_AllowEditUsers"])))
        {
            return "Error 1: User is not allowed to modify web-users";
        }

        string errorMessage = "";

        string querystr = "SELECT * FROM WebUsers WHERE ID > 0";


        QGenerics.qGenerics generics = new QGenerics.qGenerics();

        System.Data.DataSet ds = new System.Data.DataSet();

        System.Xml.XmlDocument rXMLDoc = new System.Xml.XmlDocument();
        rXMLDoc.LoadXml("<root/>");

        using (SqlConnection conn = new SqlConnection())
        {
            SqlDataReader rValues = null;

            conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];

            SqlCommand cmd = new SqlCommand(querystr, conn);

            try
            {
                conn.Open();
                rValues = cmd.ExecuteReader();
            }
            catch (Exception err1)
            {
                // rValues stays null here, so HasRows below throws and Error 3 replaces this
                // message.
                errorMessage = "Error 2: " + err1.ToString();
            }

            try
            {

                // With no rows the reply is just <root/>.
                if (rValues.HasRows)
                {

                    while (rValues.Read())
                    {
                        System.Xml.XmlElement rUser = rXMLDoc.CreateElement("user");
                        rXMLDoc.DocumentElement.AppendChild(rUser);

                        //Fill each node with column names
                        for (int i = 0; i < rValues.FieldCount; i++)
                        {
                            System.Xml.XmlElement newCol = rXMLDoc.CreateElement(rValues.GetName(i).ToString());
                            newCol.InnerText = rValues.GetValue(i).ToString();
                            rUser.AppendChild(newCol);
                        }

                    }
                }

            }
            catch (Exception err2)
            {
                errorMessage = "Error 3: " + err2.ToString();
            }
            finally
            {
                conn.Dispose();
                cmd.Dispose();

                if (rValues != null)
                    rValues.Dispose();
            }
        }
        if (!errorMessage.Equals(""))
        {
            return errorMessage;
        }
        else
        {
            return rXMLDoc.OuterXml.ToString();
        }
    }
    /// <summary>
    /// Returns the row whose UserName equals the session's MM_Username as children of &lt;root&gt;,
    /// with the password text blanked; if several rows match, their columns are appended flat under
    /// the same root.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string getCurrentUser()
    {
        string MM_Username = "";

        if (Session["MM_Username"] == null)
        {
            return "No user is logged in";
        }

        MM_Username = Session["MM_Username"].ToString();

        string queryResult = "";
        string querystr = "";
        System.Xml.XmlDocument rXMLDoc = new System.Xml.XmlDocument();
        rXMLDoc.LoadXml("<root/>");

        querystr = "SELECT * FROM WebUsers WHERE UserName = @name";


        using (SqlConnection conn = new SqlConnection())
        {
            conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];

            SqlCommand cmd = new SqlCommand(querystr, conn);
            cmd.Parameters.AddWithValue("@name", MM_Username);
            SqlDataReader rValues = null;

            try
            {
                conn.Open();
                rValues = cmd.ExecuteReader();
            }
            catch (Exception err1)
            {
                // As in getAllUsers, a failed open leaves rValues null, and Error 3 replaces this
                // message.
                queryResult = "Error 1: " + err1.ToString();
            }

            try
            {

                if (rValues.HasRows)
                {

                    while (rValues.Read())
                    {
                        //Fill each node with column names
                        for (int i = 0; i < rValues.FieldCount; i++)
                        {
                            System.Xml.XmlElement newCol = rXMLDoc.CreateElement(rValues.GetName(i).ToString());

                            //Remove the password
                            if (rValues.GetName(i).ToString().ToLower().Equals("password"))
                            {
                                newCol.InnerText = "";
                            }
                            else
                            {
                                newCol.InnerText = rValues.GetValue(i).ToString();
                            }
                            rXMLDoc.DocumentElement.AppendChild(newCol);
                        }

                    }
                }

            }
            catch (Exception err2)
            {
                queryResult = "Error 3: " + err2.ToString();
            }
            finally
            {
                if (rValues != null)
                    rValues.Dispose();

                conn.Dispose();
                cmd.Dispose();
            }
        }
        if (!queryResult.Equals(""))
        {
            return queryResult;
        }
        else
        {
            return rXMLDoc.OuterXml.ToString();
        }
    }
    /// <summary>
    /// Inserts a placeholder row with fixed default values and a generated name, then returns the
    /// full list so the client can locate the new row and fill it in through updateUser.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string addNewUser()
    {
        string errorMessage = "";

        //Check Permissions for Editing
        if (!(Session["AG_AllowEditUsers"] != null && Convert.ToBoolean(Session["AG_AllowEditUsers"])))
        {
            return "Error 1: User is not allowed to modify web-users";
        }

        QGenerics.qGenerics generics = new QGenerics.qGenerics();
        string querystr = "INSERT into WebUsers (UserName,Password,AccessLevel,AuthorizedPoints,Email,Fax";
        querystr += ",ReceiveAlarmsLevelGT,ReceiveAlarmsLevelLT,AllowOverrides,AllowTrends,AllowAlarms,AllowSchedules";
        querystr += ",AllowAlarmDelivery,AllowAlarmsStartTime,AllowAlarmEndTime,AllowPointEdit,AllowDesktop,AlarmEmailVerbose";
        // Random.Next returns a non-negative int, so the name is NewUser followed by digits, which
        // keeps repeated inserts from sharing one name.
        querystr += ",AllowEditUsers,TreeFileName)VALUES('NewUser" + new Random().Next() + "','password','1','*','','','80','80','False','False'";
        querystr += ",'False','False','False','1/1/1901 8:00:00 AM','1/1/2079 5:00:00 PM','False','False','False','False','QTreeNodes.xml')";


        using (SqlConnection conn = new SqlConnection())
        {
            conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];

            SqlCommand cmd = new SqlCommand(querystr, conn);

            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();

                // The log entry is written only after the insert succeeds.
                generics.LogThis(DateTime.UtcNow, "User: " + Session["MM_Username"] + " Added a new user", "UserConfig",
                    Convert.ToInt16(Session["AG_UserName"]), "InetWeb", Context.Request.UserHostAddress.ToString(), System.Configuration.ConfigurationManager.AppSettings["connInetLogs"]);
            }
            catch (Exception err1)
            {
                errorMessage = "Error 2: " + err1.ToString();
            }
            finally
            {
                conn.Dispose();
                cmd.Dispose();
            }
        }

        //Send a response from the update function to reduce reading code
        if (!errorMessage.Equals(""))
        {
            return errorMessage;
        }
        else
        {
            // A successful insert answers with the same listing as getAllUsers, including its
            // permission check.
            return getAllUsers();
        }
    }
    [WebMethod(EnableSession = true)]
    public string deleteUser(string ID)
    {
        string errorMessage = "";
        string userToDelete = "";

        //Check Permissions for Editing
        if (!(Session["AG_AllowEditUsers"] != null && Convert.ToBoolean(Session["AG_AllowEditUsers"])))
        {
            return "Error 1: User is not allowed to modify web-users";
        }

        QGenerics.qGenerics generics = new QGenerics.qGenerics();

        using (SqlConnection conn = new SqlConnection())
        {
            conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];
            // One batch returns the name first and then deletes, so the name is read before the
            // row is removed; both statements use the same @id.
            string querystr = "Select UserName from WebUsers where ID = @id;DELETE FROM WebUsers WHERE ID = @id";
            SqlCommand cmd = new SqlCommand(querystr, conn);

            SqlDataReader rValues = null;

            // The ID is bound as the string received; SQL Server converts it when comparing with
            // the ID column.
            cmd.Parameters.Add("@id", ID);

            try
            {
                conn.Open();
                rValues = cmd.ExecuteReader();
                // The deletion is logged as soon as the batch runs, before the name is read.
                generics.LogThis(DateTime.UtcNow, "User: " + Session["MM_Username"] + " deleted user ID: " + ID, "UserConfig",
                    Convert.ToInt16(Session["AG_UserName"]), "InetWeb", Context.Request.UserHostAddress.ToString(), System.Configuration.ConfigurationManager.AppSettings["connInetLogs"]);
                try
                {
                    if (rValues.HasRows)
                    {
                        rValues.Read();
                        // If no row had that ID, userToDelete stays empty and the proxy is asked
                        // to delete an empty name.
                        userToDelete = rValues[0].ToString();
                    }
                }
                catch
                {
                }
            }
            catch (Exception err1)
            {
                errorMessage = "Error 2: " + err1.ToString();
            }
            finally
            {
                conn.Dispose();
                cmd.Dispose();
            }
        }

        //Delete the proxy user for other sites
        //Power users should not be allowed to have any user changes even in the proxy list
        try
        {
            // Removes the user from the cached proxy; a missing session key or cache entry throws
            // and is ignored.
            Proxy.clsEnterprise tmpEnt = (Proxy.clsEnterprise)HttpContext.Current.Cache[Session["ProxyName"].ToString()];
            tmpEnt.DeleteUsers(userToDelete);
        }
        catch
        {
        }


        //Send a response from the update function to reduce reading code
        if (!errorMessage.Equals(""))
        {
            return errorMessage;
        }
        else
        {
            return getAllUsers();
        }
    }
    /// <summary>
    /// Returns the ID of the row with this UserName, the last one read if there are several, or 0
    /// when none exists or the query fails; updateUser treats 0 as no conflict.
    /// </summary>
    private int checkForDuplicateUser(string name)
    {
        int webUserID = 0;

        using (SqlConnection conn = new SqlConnection())
        {
            SqlDataReader rValues = null;

            conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];

            string querystr = "SELECT ID FROM WebUsers WHERE UserName = @name";
            SqlCommand cmd = new SqlCommand(querystr, conn);
            cmd.Parameters.AddWithValue("@name", name);
            try
            {
                conn.Open();
                rValues = cmd.ExecuteReader();


                while (rValues.Read())
                {
                    webUserID = Convert.ToInt32(rValues.GetValue(0));
                }
            }
            catch
            {
            }
            finally
            {
                conn.Dispose();

                if (rValues != null)
                    rValues.Dispose();

                cmd.Dispose();
            }

        }
        return webUserID;
    }
}
