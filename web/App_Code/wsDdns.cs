/*
 * An ASMX SOAP service that lets a caller list, add, change and delete rows of the DDNS table, and
 * look up an HMI URL through the shared qGenerics helper. The four table methods need session
 * state, because permission comes only from the session flag AG_AllowEditUsers, which must read
 * "true" in any letter case. Each editing method reads the user name and numeric user id from the
 * session and runs one parameterized SQL batch on the connDradaDor connection. After the statement
 * succeeds, it writes an audit entry to connInetLogs through LogThis. Every method answers with a
 * plain string: "0" for success, a prefixed error text carrying the exception detail, the fixed
 * "Error 2" permission text, or XML for the listing.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Xml.Serialization;

/// <summary>
/// Every public WebMethod below becomes a SOAP operation. The class holds no fields, so each call
/// works only from its arguments, the session and configuration.
/// </summary>
[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class wsDdns : System.Web.Services.WebService
{

    public wsDdns()
    {
    }


    /// <summary>
    /// Passes the ids and the connDradaDor connection string to qGenerics.GetHmiURL and returns its
    /// string unchanged. There is no session or permission check here. Any exception becomes a
    /// string that starts with "Error 404: " followed by the full exception text, so callers must
    /// check the prefix because no SOAP fault is raised.
    /// </summary>
    [WebMethod]
    public string GetHmiUrl(int custId, int jobId, bool isPrivate)
    {
        string rtnVal = "";
        QGenerics.qGenerics myGens = new QGenerics.qGenerics();

        try
        {
            rtnVal = myGens.GetHmiURL(custId, jobId, isPrivate, ConfigurationManager.AppSettings["connDradaDor"]);
        }
        catch (Exception ex)
        {
            rtnVal = "Error 404: " + ex.ToString();
        }

        return rtnVal;
    }

    /// <summary>
    /// Deletes one DDNS row by ID. Returns "0" on success, the permission text when the session
    /// flag is absent or false, and "Error512: " plus exception text when the database work or the
    /// audit log fails.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string DeleteRecord(int id)
    {
        string rtnVal = "";
        // The starting "x" is replaced on both branches. A missing MM_Username leaves an empty
        // name in the log text ("User:  removed ...").
        string user = "x";
        if (Session["MM_Username"] == null)
            user = "";
        else
            user = Session["MM_Username"].ToString();

        string userId;
        // Falls back to "0" because LogThis receives Convert.ToInt16(userId). A non-numeric value,
        // or one above 32767, throws there after the DELETE has already run, so the row is gone
        // but the caller receives Error512.
        if (Session["AG_UserName"] == null)
            userId = "0";
        else
            userId = Session["AG_UserName"].ToString();

        // ToLower lets "True" and "TRUE" pass. A missing key or any other value takes the else
        // branch and no SQL runs.
        if (Session["AG_AllowEditUsers"] != null && Session["AG_AllowEditUsers"].ToString().ToLower() == "true")
        {
            using (System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection(ConfigurationManager.AppSettings["connDradaDor"]))
            {
                // USE picks the database inside the same batch, so the DELETE runs against it
                // whatever default database the connection string names. An id that matches no row
                // deletes nothing, yet the method still logs and returns "0".
                string myCommand = "USE DradaDor DELETE FROM DDNS WHERE ID=@id";
                System.Data.SqlClient.SqlCommand sqlCmd = new System.Data.SqlClient.SqlCommand(myCommand, myConnection);
                sqlCmd.Parameters.Clear();
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@id", id));
                try
                {
                    // Opening inside the try turns connection failures into the Error512 text
                    // instead of a SOAP fault.
                    myConnection.Open();
                    sqlCmd.ExecuteNonQuery();
                    QGenerics.qGenerics myGens = new QGenerics.qGenerics();
                    // The audit entry is written only after ExecuteNonQuery returns. It records
                    // the caller's request address as the source.
                    myGens.LogThis(System.DateTime.UtcNow, "User: " + user + " removed Enterprise Site. ID: " + id.ToString(), "Enterprise Config", Convert.ToInt16(userId), "InetWeb", Context.Request.UserHostAddress.ToString(), System.Configuration.ConfigurationManager.AppSettings["connInetLogs"]);
                }

                catch (System.Exception err)
                {
                    rtnVal = "Error512: " + err.ToString();
                }
                finally
                {
                    // This runs on both the success and the error path. Disposing here and again
                    // at the end of the using block does no harm.
                    if (myConnection.State != System.Data.ConnectionState.Closed) myConnection.Close();
                    myConnection.Dispose();
                    sqlCmd.Dispose();
                }

            }
        }
        else
        {
            return "Error 2: User not allowed to perform this operation";
        }

        // rtnVal stays empty only when the try block finished, so its length is the success test.
        if (rtnVal.Length > 0)
        {
            return rtnVal;
        }
        else
        {
            return "0";
        }
    }



    /// <summary>
    /// Overwrites every editable column of the row whose ID equals id with the given values.
    /// Columns outside the SET list, such as EventTime, keep their values. The permission check,
    /// logging and return codes follow DeleteRecord, with failures prefixed "Error505: ".
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string ModifyRecord(int id, string ipAddressPrivate, string ipAddressPublic, int jobId, int custId, string url1, string urlDescription1, string url2, string urlDescription2, string url3, string urlDescription3, string url4, string urlDescription4, string adminPass, bool usePrivate, bool getTrends, bool getAlarms)
    {
        string rtnVal = "";
        string user = "x";
        if (Session["MM_Username"] == null)
            user = "";
        else
            user = Session["MM_Username"].ToString();

        string userId = "0";
        if (Session["AG_UserName"] == null)
            userId = "0";
        else
            userId = Session["AG_UserName"].ToString();

        if (Session["AG_AllowEditUsers"] != null && Session["AG_AllowEditUsers"].ToString().ToLower() == "true")
        {
            using (System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection(ConfigurationManager.AppSettings["connDradaDor"]))
            {
                // Each @name in this text must match a name given to an Add call below. The
                // private address parameter is spelled @ipAddresssPrivate in both places, and
                // changing only one of them makes the command fail at run time with an error about
                // an undeclared variable. usePrivate feeds UseInternalSlaveIP, and getTrends and
                // getAlarms feed the EnableGet columns.
                string myCommand = "USE DradaDor UPDATE DDNS SET IpAddressPrivate = @ipAddresssPrivate,IpAddressPublic = @ipAddressPublic,JobID = @jobId,CustomerID = @customerId,URL1 = @url1,URLDescription1 = @urlDescription1,URL2 = @url2,URLDescription2 = @urlDescription2,URL3 = @url3,URLDescription3= @urlDescription3,URL4 = @url4,urlDescription4 = @urlDescription4,InetAdminPassword = @adminPass,EnableGetTrends = @getTrends,EnableGetAlarms = @getAlarms,UseInternalSlaveIP = @usePrivate WHERE ID=@id";
                System.Data.SqlClient.SqlCommand sqlCmd = new System.Data.SqlClient.SqlCommand(myCommand, myConnection);
                sqlCmd.Parameters.Clear();
                // SqlClient binds parameters by name, so the order of these Add calls does not
                // have to follow the SQL text.
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ipAddresssPrivate", ipAddressPrivate));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ipAddressPublic", ipAddressPublic));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@jobId", jobId));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@customerId", custId));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@usePrivate", usePrivate));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@getTrends", getTrends));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@getAlarms", getAlarms));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@url1", url1));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@urlDescription1", urlDescription1));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@url2", url2));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@urlDescription2", urlDescription2));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@url3", url3));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@urlDescription3", urlDescription3));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@url4", url4));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@urlDescription4", urlDescription4));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@id", id));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@adminPass", adminPass));
                try
                {
                    myConnection.Open();
                    sqlCmd.ExecuteNonQuery();
                    QGenerics.qGenerics myGens = new QGenerics.qGenerics();
                    // The log text identifies the site by customer and job id rather than by row
                    // ID.
                    myGens.LogThis(System.DateTime.UtcNow, "User: " + user + " modified Enterprise Site. CustID: " + custId + " JobID: " + jobId, "Enterprise Config", Convert.ToInt16(userId), "InetWeb", Context.Request.UserHostAddress.ToString(), System.Configuration.ConfigurationManager.AppSettings["connInetLogs"]);
                }

                catch (System.Exception err)
                {
                    rtnVal = "Error505: " + err.ToString();
                }
                finally
                {
                    if (myConnection.State != System.Data.ConnectionState.Closed) myConnection.Close();
                    myConnection.Dispose();
                    sqlCmd.Dispose();
                }

            }
        }
        else
        {
            return "Error 2: User not allowed to perform this operation";
        }

        if (rtnVal.Length > 0)
        {
            return rtnVal;
        }
        else
        {
            return "0";
        }
    }

    /// <summary>
    /// Inserts a new DDNS row from the given values and returns "0" on success, not the new row's
    /// ID. ID and EventTime are not in the column list, so their values come from the table's own
    /// definition. The permission check, logging and "Error505: " failure text match ModifyRecord.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string SetNewRecord(string ipAddressPrivate, string ipAddressPublic, int jobId, int custId, string url1, string urlDescription1, string url2, string urlDescription2, string url3, string urlDescription3, string url4, string urlDescription4, string adminPass, bool usePrivate, bool getTrends, bool getAlarms)
    {
        string rtnVal = "";
        string user = "x";

        if (Session["MM_Username"] == null)
            user = "";
        else
            user = Session["MM_Username"].ToString();

        string userId;
        if (Session["AG_UserName"] == null)
            userId = "0";
        else
            userId = Session["AG_UserName"].ToString();

        if (Session["AG_AllowEditUsers"] != null && Session["AG_AllowEditUsers"].ToString().ToLower() == "true")
        {
            using (System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection(ConfigurationManager.AppSettings["connDradaDor"]))
            {
                // The admin password binds here as @password, while ModifyRecord binds it as
                // @adminPass. Each name only has to match its own Add call.
                string myCommand = "USE DradaDor INSERT INTO DDNS (IpAddressPrivate,IpAddressPublic,JobID,CustomerID,URL1,URLDescription1,URL2,URLDescription2,URL3,URLDescription3,URL4,urlDescription4,InetAdminPassword,EnableGetTrends,EnableGetAlarms,UseInternalSlaveIP) VALUES(@ipAddresssPrivate,@ipAddressPublic,@jobId,@customerId,@url1,@urlDescription1,@url2,@urlDescription2,@url3,@urlDescription3,@url4,@urlDescription4,@password,@getTrends,@getAlarms,@usePrivate)";
                System.Data.SqlClient.SqlCommand sqlCmd = new System.Data.SqlClient.SqlCommand(myCommand, myConnection);
                sqlCmd.Parameters.Clear();
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ipAddresssPrivate", ipAddressPrivate));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ipAddressPublic", ipAddressPublic));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@jobId", jobId));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@customerId", custId));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@url1", url1));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@urlDescription1", urlDescription1));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@url2", url2));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@urlDescription2", urlDescription2));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@url3", url3));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@urlDescription3", urlDescription3));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@url4", url4));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@urlDescription4", urlDescription4));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@password", adminPass));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@usePrivate", usePrivate));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@getTrends", getTrends));
                sqlCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@getAlarms", getAlarms));
                try
                {
                    myConnection.Open();
                    sqlCmd.ExecuteNonQuery();
                    QGenerics.qGenerics myGens = new QGenerics.qGenerics();
                    myGens.LogThis(System.DateTime.UtcNow, "User: " + user + " added new Enterprise Site. CustID: " + custId + " JobID: " + jobId, "Enterprise Config", Convert.ToInt16(userId), "InetWeb", Context.Request.UserHostAddress.ToString(), System.Configuration.ConfigurationManager.AppSettings["connInetLogs"]);
                }

                catch (System.Exception err)
                {
                    rtnVal = "Error505: " + err.ToString();
                }
                finally
                {
                    if (myConnection.State != System.Data.ConnectionState.Closed) myConnection.Close();
                    myConnection.Dispose();
                    sqlCmd.Dispose();
                }

            }
        }
        else
        {
            return "Error 2: User not allowed to perform this operation";
        }

        if (rtnVal.Length > 0)
        {
            return rtnVal;
        }
        else
        {
            return "0";
        }
    }


    /// <summary>
    /// Returns every DDNS row as a DeviceList XML string. The permission check comes first, so a
    /// denied caller causes no database work. Any failure returns "Error325: " plus the exception
    /// text instead of partial XML.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string GetAllRemoteDevices()
    {
        string rtnVal = null;
        if (!(Session["AG_AllowEditUsers"] != null && Session["AG_AllowEditUsers"].ToString().ToLower() == "true"))
            return "Error 2: User not allowed to perform this operation";

        using (System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection(ConfigurationManager.AppSettings["connDradaDor"]))
        {
            // DATEADD adds the web server's current UTC offset in minutes to EventTime. For
            // example, an offset of +120 turns a stored 10:00 into 12:00 in the result.
            string sqlCmd = "USE DradaDor SELECT ID, DATEADD(minute,@minuteOffset,EventTime) AS EventTime, IpAddressPrivate, IpAddressPublic, JobID, CustomerID, URL1, URLDescription1, URL2, URLDescription2, URL3, URLDescription3, URL4,URLDescription4,InetAdminPassword, EnableGetTrends, EnableGetAlarms, UseInternalSlaveIP FROM DDNS";

            System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(sqlCmd, myConnection);
            // The offset is taken once for the current moment, so every row is shifted by the same
            // amount, including rows whose time falls on the other side of a daylight saving
            // change.
            myCommand.Parameters.AddWithValue("@minuteOffset", (int)System.TimeZoneInfo.Local.GetUtcOffset(System.DateTime.UtcNow).TotalMinutes);
            System.Data.SqlClient.SqlDataReader objRead = null;

            try
            {
                myConnection.Open();
                objRead = myCommand.ExecuteReader();

                XElement rootList = new XElement("DeviceList");



                while (objRead.Read())
                {
                    // Columns are read by position, so indexes 0 to 17 must follow the SELECT list
                    // order exactly. A database NULL comes back as DBNull, whose ToString is
                    // empty, giving an empty element.
                    string id, eventTime, ipPrivate, ipPublic, jobId, custId, url1, urlDesc1, url2, urlDesc2, url3, urlDesc3, url4, urlDesc4, adminPass, enableGetTrends, enableGetAlarms;

                    id = objRead.GetValue(0).ToString();
                    eventTime = objRead.GetValue(1).ToString();
                    ipPrivate = objRead.GetValue(2).ToString();
                    ipPublic = objRead.GetValue(3).ToString();
                    jobId = objRead.GetValue(4).ToString();
                    custId = objRead.GetValue(5).ToString();
                    url1 = objRead.GetValue(6).ToString();
                    urlDesc1 = objRead.GetValue(7).ToString();
                    url2 = objRead.GetValue(8).ToString();
                    urlDesc2 = objRead.GetValue(9).ToString();
                    url3 = objRead.GetValue(10).ToString();
                    urlDesc3 = objRead.GetValue(11).ToString();
                    url4 = objRead.GetValue(12).ToString();
                    urlDesc4 = objRead.GetValue(13).ToString();
                    adminPass = objRead.GetValue(14).ToString();
                    enableGetTrends = objRead.GetValue(15).ToString();
                    enableGetAlarms = objRead.GetValue(16).ToString();
                    string useInternalIp = objRead.GetValue(17).ToString();

                    // Element names differ from the column names (JobId, CustId, Url1, UrlDesc1
                    // and so on). XML readers of this service depend on these exact names.
                    XElement row = new XElement("Device", new XElement("ID", id), new XElement("EventTime", eventTime), new XElement("IpAddressPrivate", ipPrivate), new XElement("IpAddressPublic", ipPublic), new XElement("JobId", jobId), new XElement("CustId", custId), new XElement("Url1", url1), new XElement("UrlDesc1", urlDesc1), new XElement("Url2", url2), new XElement("UrlDesc2", urlDesc2), new XElement("Url3", url3), new XElement("UrlDesc3", urlDesc3), new XElement("Url4", url4), new XElement("UrlDesc4", urlDesc4), new XElement("AdminPass", adminPass), new XElement("EnableGetTrends", enableGetTrends), new XElement("EnableGetAlarms", enableGetAlarms), new XElement("UseInternalSlaveIP", useInternalIp));
                    rootList.Add(row);
                }

                // With no rows this yields an empty DeviceList element.
                rtnVal = rootList.ToString();
            }
            catch (System.Exception err)
            {
                // An exception in the middle of reading discards the rows already built.
                rtnVal = "Error325: " + err.ToString();
            }



            // This cleanup sits after the catch rather than in a finally block. It still runs on
            // both paths because the catch swallows every exception.
            if (myConnection.State != System.Data.ConnectionState.Closed) myConnection.Close();
            myConnection.Dispose();
            myCommand.Dispose();
            if (objRead != null) objRead.Dispose();
        }

        return rtnVal;
    }



}
