/*
 * Exposes session-checked web methods that send commands to the Modbus driver and return its
 * replies, plus helpers that add imported Modbus points to the Points table. Each driver method
 * follows the same sequence: reject a caller whose GuiUserInfo userId is "0", encrypt a small
 * payload with BACnetEncryption under clsDriverComm.KeyId, and send it through
 * AsynchronousDriverClient.CallDriver with a command byte and a timeout. It then decrypts
 * AsynchronousDriverClient.Response and decodes it as ASCII. ConvertModbusToSqlPoint asks
 * IsModbusImportedSqlPoint for an existing ID, inserts a row built from ImportPointParameters only
 * when none is found, and then notifies the driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Text;
using System.Data.SqlClient;
using System.Xml.Linq;
using System.Xml;
using DriverComm;

using System.IO.BACnet;
using System.IO;

[WebService(Namespace = "http://webservices.example/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class wsModbus : System.Web.Services.WebService
{
    /// <summary>
    /// Read from the appSettings key "connDradaDor" on every access, so a missing key shows up only
    /// when a connection is opened.
    /// </summary>
    static string connectionString
    {
        get
        {
            return System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];
        }
    }

    #region Convert Xml
    /// <summary>
    /// Turns the LINQ to XML tree the methods build into the XmlDocument type the web methods
    /// return, by streaming it through the XDocument's reader.
    /// </summary>
    private XmlDocument ToXmlDocument(XDocument who)
    {
        XmlDocument xmlDoc = new XmlDocument();
        using (var xmlReader = who.CreateReader())
        {
            xmlDoc.Load(xmlReader);
        }

        return xmlDoc;
    }

    /// <summary>
    /// Converts the other way; MoveToContent positions the reader on the root element before
    /// XDocument.Load reads it.
    /// </summary>
    private XDocument ToXDocument(XmlDocument who)
    {
        using (var xmlReader = new XmlNodeReader(who))
        {
            xmlReader.MoveToContent();
            return XDocument.Load(xmlReader);
        }
    }
    #endregion

    [WebMethod(EnableSession = true)]
    public string GetPortNames()
    {
        // A userId of "0" means no logged-in user, so the method returns before any driver
        // traffic, and the GuiUserInfo is disposed straight after the check.
        using (GuiUserInfo user = new GuiUserInfo())
        { if (user.userId == "0") { return "Error1: The user is not logged in."; } }
        const int OPERATION_TIMEOUT = 3000;     //operation time-out in milliseconds
        const byte GET_PORTS = 1;
        // EncryptPacket fills this through ref; after a successful call it is overwritten with the
        // decrypted reply.
        byte[] encrypted = new byte[0];
        // The payload is only the command byte, which is also passed to CallDriver as the command
        // argument.
        byte[] clearText = new byte[] { GET_PORTS };

        try
        {
            BACnetEncryption.EncryptPacket(ref encrypted, clearText, 0, clearText.Length, clsDriverComm.KeyId);
            // Sends the encrypted packet to the Modbus driver at clsDriverComm.DriverAddress and
            // waits up to 3000 ms; rc reports whether the exchange completed.
            bool rc = AsynchronousDriverClient.CallDriver(
                                        clsDriverComm.DriverAddress,
                                        DriverTypes.DRIVER_MODBUS,
                                        encrypted,
                                        GET_PORTS,
                                        OPERATION_TIMEOUT);

            // The reply is used only when the call succeeded and the reply decrypts; in every
            // other case, including an exception, the result is an empty string, the same value an
            // empty port list would give.
            if (rc && BACnetEncryption.DecryptPacket(ref encrypted, AsynchronousDriverClient.Response, 0))
            {
                return System.Text.Encoding.ASCII.GetString(encrypted);


            }
        }
        catch { return ""; }
        return "";
    }

    [WebMethod(EnableSession = true)]
    public XmlDocument TestPoint(XmlDocument point)
    {

        // A device test gets 15 seconds, longer than any other driver command here.
        const int OPERATION_TIMEOUT = 15000;     //operation time-out in milliseconds
        const byte CALL_MODBUS_DEVICE = 2;

        byte[] encrypted = new byte[0];
        // This initial payload is replaced below by the request XML before anything is encrypted.
        byte[] clearText = new byte[] { 1 };

        // Until the request is parsed, this Root collects the error element; each early return
        // sends back Root with one ErrorN child.
        XDocument doc = new XDocument(new XElement("Root"));

        using (GuiUserInfo user = new GuiUserInfo())
        { if (user.userId == "0") { doc.Root.Add(new XElement("Error1", "The user is not logged in.")); return ToXmlDocument(doc); } }
        
        
        // Re-parses the incoming XmlDocument from its OuterXml so the rest of the method works on
        // an XDocument; a parse failure returns the Error2 document.
        try { doc = XDocument.Parse(point.OuterXml); }
        catch { doc.Root.Add(new XElement("Error2", "The xml was not formatted corectly")); return ToXmlDocument(doc); }

        #region strip namespaces
        try
        {
            // Removes the xmlns declarations and renames every element to its local name, so the
            // driver receives unqualified element names; other attributes keep their names.
            doc.Descendants().Attributes().Where(x => x.IsNamespaceDeclaration).Remove();

            foreach (XElement elem in doc.Descendants())
                elem.Name = elem.Name.LocalName;
        }
        catch { doc.Root.Add(new XElement("Error3", "I could not strip the namespaces.")); return ToXmlDocument(doc); }
        #endregion




        // The whole cleaned document is sent as ASCII text, so any non-ASCII character is encoded
        // as '?'.
        clearText = Encoding.ASCII.GetBytes(doc.ToString());




        try
        {
            BACnetEncryption.EncryptPacket(ref encrypted, clearText, 0, clearText.Length, clsDriverComm.KeyId);
            bool rc = AsynchronousDriverClient.CallDriver(
                                        clsDriverComm.DriverAddress,
                                        DriverTypes.DRIVER_MODBUS,
                                        encrypted,
                                        CALL_MODBUS_DEVICE,
                                        OPERATION_TIMEOUT);

            // On success the driver's reply is parsed as XML and returned. If the call or the
            // decryption fails, the stripped request itself is returned, and an exception, such as
            // a reply that is not valid XML, returns whatever doc holds at that moment.
            if (rc && BACnetEncryption.DecryptPacket(ref encrypted, AsynchronousDriverClient.Response, 0))
            {
                string decrypted = System.Text.Encoding.ASCII.GetString(encrypted);
                using (TextReader reader = new StringReader(decrypted))
                {
                    doc = XDocument.Load(reader);
                }
            }
            return ToXmlDocument(doc);
        }
        catch { return ToXmlDocument(doc); }
    }

    [WebMethod(EnableSession = true)]
    public string GetMessages()
    {


        const int OPERATION_TIMEOUT = 5000;     //operation time-out in milliseconds
        // Command byte 8 asks the driver for its messages; the encrypted payload is a single byte
        // of 1.
        const byte GET_MESSAGE = 8;

        byte[] encrypted = new byte[0];
        byte[] clearText = new byte[] { 1 };

        using (GuiUserInfo user = new GuiUserInfo())
        { if (user.userId == "0") { return "Error1 The user is not logged in."; } }


        try
        {
            BACnetEncryption.EncryptPacket(ref encrypted, clearText, 0, clearText.Length, clsDriverComm.KeyId);
            bool rc = AsynchronousDriverClient.CallDriver(
                                        clsDriverComm.DriverAddress,
                                        DriverTypes.DRIVER_MODBUS,
                                        encrypted,
                                        GET_MESSAGE,
                                        OPERATION_TIMEOUT);

            // A failed call, failed decryption or exception all give the text "No Logs".
            if (rc && BACnetEncryption.DecryptPacket(ref encrypted, AsynchronousDriverClient.Response, 0))
            {
                return System.Text.Encoding.ASCII.GetString(encrypted);
            }
        }
        catch { return "No Logs"; }
        return "No Logs";


    }

    [WebMethod(EnableSession = true)]
    public string RestartDriver()
    {

        const int OPERATION_TIMEOUT = 5000;     //operation time-out in milliseconds
        // Same exchange as GetMessages but with command byte 4; the driver's decrypted reply is
        // returned as text.
        const byte RESTART_DRIVER = 4;

        byte[] encrypted = new byte[0];
        byte[] clearText = new byte[] { 1 };
        using (GuiUserInfo user = new GuiUserInfo())
        { if (user.userId == "0") { return "Error1 The user is not logged in."; } }

        try
        {
            BACnetEncryption.EncryptPacket(ref encrypted, clearText, 0, clearText.Length, clsDriverComm.KeyId);
            bool rc = AsynchronousDriverClient.CallDriver(
                                        clsDriverComm.DriverAddress,
                                        DriverTypes.DRIVER_MODBUS,
                                        encrypted,
                                        RESTART_DRIVER,
                                        OPERATION_TIMEOUT);

            // On failure this returns "No Logs", the same fallback text GetMessages uses.
            if (rc && BACnetEncryption.DecryptPacket(ref encrypted, AsynchronousDriverClient.Response, 0))
            {
                return System.Text.Encoding.ASCII.GetString(encrypted);
            }
        }
        catch { return "No Logs"; }
        return "No Logs";


    }

    /// <summary>
    /// Returns the ID of the stored point that matches pointToImport, inserting it first when none
    /// exists; -1 means the insert returned no ID.
    /// </summary>
    public int ConvertModbusToSqlPoint(XElement pointToImport, List<XElement> attributes, bool doAll)
    {
        int intReturn = -1;
        // An existing ID of 1 or more skips the insert and is returned unchanged; -1 or 0 leads to
        // a new row.
        intReturn = IsModbusImportedSqlPoint(pointToImport);
        //Point was not found so we imported and created this point for the very first time
        if (intReturn < 1)
        {
            using (SqlConnection con = new SqlConnection())
            {
                SqlDataReader rst = null;

                string Sql = "INSERT into Points (";

                //Build the Insert Point Sql and add the Paramaters
                List<SqlParameter> lst = new List<SqlParameter>();
                // ImportPointParameters throws ArgumentException when the element lacks a required
                // attribute or has a non-numeric GatInt value, so no insert is attempted in that
                // case.
                lst.AddRange(ImportPointParameters(pointToImport).ToArray());

                foreach (SqlParameter p in lst)
                {
                    // Each column name is the parameter name without its leading '@', so every
                    // parameter name must match a Points column. Example: @LogicName and @GatType
                    // produce "INSERT into Points (LogicName,GatType)
                    // values(@LogicName,@GatType)".
                    Sql += p.ParameterName.Substring(1) + ",";
                }
                Sql = Sql.TrimEnd(',');
                Sql += ") values(";
                foreach (SqlParameter p in lst)
                {
                    Sql += p.ParameterName + ",";
                }
                Sql = Sql.TrimEnd(',');
                // The trailing SELECT returns the identity of the new row as the reader's single
                // result row.
                Sql += ") SELECT @@IDENTITY AS ID";

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = con;
                    cmd.CommandText = Sql;
                    cmd.Parameters.AddRange(lst.ToArray());
                    con.ConnectionString = connectionString;
                    con.Open();

                    rst = cmd.ExecuteReader();
                    // If rows come back, the ID from the last row read is kept; with no rows the
                    // result is -1.
                    if (rst.HasRows)
                        while (rst.Read())
                            intReturn = Convert.ToInt32(rst.GetValue(0));
                    else
                        intReturn = -1;
                    rst.Dispose();
                    cmd.Dispose();
                    con.Dispose();

                    // Let the driver know the points has changed.
                    if (intReturn > 0)
                    {
                        // Each new point triggers a notification to the Modbus driver with command
                        // byte 1 and a 100 ms timeout. Its result is ignored, so the new ID is
                        // returned even if the notification fails.
                        const byte CALL_1WIRE_DEVICE = 1;
                        const int OPERATION_TIMEOUT = 100;     //operation time-out in milliseconds

                        byte[] encrypted = new byte[0];
                        byte[] clearText = new byte[] { 1 };

                        BACnetEncryption.EncryptPacket(ref encrypted, clearText, 0, clearText.Length,
                                                       clsDriverComm.KeyId);

                        // Call the driver without waiting for a response
                        AsynchronousDriverClient.CallDriver(
                            clsDriverComm.DriverAddress,
                            DriverTypes.DRIVER_MODBUS,
                            encrypted,
                            CALL_1WIRE_DEVICE,
                            OPERATION_TIMEOUT);
                    }
                }
            }
        }
        return intReturn;
    }
    /// <summary>
    /// Build array of SqlParamaters for a specific point.
    /// </summary>
    /// <param name="point"></param>
    /// <returns>A List of SqlParameters</returns>
    private List<SqlParameter> ImportPointParameters(XElement point)
    {
        try
        {
            List<SqlParameter> retVal = new List<SqlParameter>();

            // Adds @Schedule1ID through @Schedule15ID, all "0"; the loop stops before 16.
            for (int i = 1; i < 16; i++)
                retVal.Add(new SqlParameter("@Schedule" + i.ToString() + "ID", "0"));

            // Fixed defaults for columns that do not come from the Modbus point; most are passed
            // as strings, which leaves type conversion to SQL Server.
            retVal.Add(new SqlParameter("@IsActive", "1"));
            retVal.Add(new SqlParameter("@LonChannelName", ""));
            retVal.Add(new SqlParameter("@Cmd", "1"));
            retVal.Add(new SqlParameter("@UpdateType", "1"));
            retVal.Add(new SqlParameter("@PointValue", "?"));
            retVal.Add(new SqlParameter("@COV", "1"));
            retVal.Add(new SqlParameter("@SiteID", "1"));
            retVal.Add(new SqlParameter("@SitePointID", "0"));
            retVal.Add(new SqlParameter("@IsArchivable", "1"));
            retVal.Add(new SqlParameter("@GatDirection", "0"));
            retVal.Add(new SqlParameter("@UpdateRequest", "1"));
            retVal.Add(new SqlParameter("@PointAlarmNotify", "0"));
            retVal.Add(new SqlParameter("@OverrideValue", ""));
            retVal.Add(new SqlParameter("@GatCrossoverPoint", "0"));
            retVal.Add(new SqlParameter("@PointAlarmLevel", "80"));
            retVal.Add(new SqlParameter("@IsInetTeam", "0"));
            retVal.Add(new SqlParameter("@EngUnits", ""));
            retVal.Add(new SqlParameter("@LonDigOn", "1"));
            retVal.Add(new SqlParameter("@LonDigOff", "0"));
            retVal.Add(new SqlParameter("@LonIsDigital", "0"));
            retVal.Add(new SqlParameter("@LonDeviceName", ""));
            retVal.Add(new SqlParameter("@LonFbName", ""));
            retVal.Add(new SqlParameter("@LonConfigProp", ""));
            retVal.Add(new SqlParameter("@UseCOV", "0"));
            retVal.Add(new SqlParameter("@LonPointName", ""));
            retVal.Add(new SqlParameter("@GatStr2", ""));
            retVal.Add(new SqlParameter("@GatStr3", ""));
            // Stamped with the server's local time when the parameters are built.
            retVal.Add(new SqlParameter("@UpdateDeliveredTime", DateTime.Now));
            try
            {
                // Converts the Trend0Interval main property from minutes to milliseconds; for
                // example, 15 gives 15 * 60 * 1000 = 900000. If reading or converting the property
                // throws, 900000 is used.
                int milliseconds = (Convert.ToInt32(new wsConfig().getMainProp("Trend0Interval", 1))) * 60 * 1000;
                retVal.Add(new SqlParameter("@TrendInterval", milliseconds));

            }
            catch { retVal.Add(new SqlParameter("@TrendInterval", 900000)); }

            // The point-specific values come from attributes on the element; reading .Value of a
            // missing attribute throws, and the catch below rethrows that as ArgumentException.
            retVal.Add(new SqlParameter("@LogicName", point.Attribute("LogicName").Value));
            retVal.Add(new SqlParameter("@GatType", point.Attribute("GatType").Value));
            retVal.Add(new SqlParameter("@GatStr1", point.Attribute("GatStr1").Value));
            retVal.Add(new SqlParameter("@GatStr4", point.Attribute("GatStr4").Value));
            retVal.Add(new SqlParameter("@GatStr5", point.Attribute("GatStr5").Value));
            retVal.Add(new SqlParameter("@GatStr6", point.Attribute("GatStr6").Value));
            retVal.Add(new SqlParameter("@GatStr7", point.Attribute("GatStr7").Value));
            // GatInt1 to GatInt4 are converted to int here, so a non-numeric value fails before
            // any SQL runs.
            retVal.Add(new SqlParameter("@GatInt1", Convert.ToInt32(point.Attribute("GatInt1").Value)));
            retVal.Add(new SqlParameter("@GatInt2", Convert.ToInt32(point.Attribute("GatInt2").Value)));
            retVal.Add(new SqlParameter("@GatInt3", Convert.ToInt32(point.Attribute("GatInt3").Value)));
            retVal.Add(new SqlParameter("@GatInt4", Convert.ToInt32(point.Attribute("GatInt4").Value)));
            retVal.Add(new SqlParameter("@GatBool1", point.Attribute("GatBool1").Value));
            return retVal;
        }
        catch (Exception ex) { throw new ArgumentException("The point lacks an attribute or has a non-numeric one: " + ex.Message, ex); }
    }
    /// <summary>
    /// Tests to see if we have created this point already.
    /// </summary>
    /// <param name="point"></param>
    /// <returns>Returns the pointid of the MODBUS point we created, otherwise returns -1. </returns>
    static public int IsModbusImportedSqlPoint(XElement point)
    {
        // Stays -1 when no row matches.
        int intReturn = -1;
        using (SqlConnection con = new SqlConnection())
        {
            SqlDataReader rst = null;
            // A point counts as already imported when its comm string, register style, device ID
            // and register ID match a row whose GatType is '3' or '4'.
            string Sql = "SELECT ID FROM Points where GatStr1 = @CommString AND GatStr4 = @RegStyle AND GatInt2 = @DeviceId AND GatInt3 = @RegisterId AND ((GatType = '3') OR (GatType = '4'))";
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = con;
                cmd.CommandText = Sql;
                cmd.Parameters.Add(new SqlParameter("@CommString", point.Attribute("GatStr1").Value));
                cmd.Parameters.Add(new SqlParameter("@RegStyle", point.Attribute("GatStr4").Value));
                // The device and register IDs are passed as the attribute strings and compared
                // with GatInt2 and GatInt3; a missing attribute throws before the query runs.
                cmd.Parameters.Add(new SqlParameter("@DeviceId", point.Attribute("GatInt2").Value));
                cmd.Parameters.Add(new SqlParameter("@RegisterId", point.Attribute("GatInt3").Value));
                con.ConnectionString = connectionString;
                con.Open();

                rst = cmd.ExecuteReader();
                // With several matches, the ID from the last row read is returned.
                if (rst.HasRows)
                    while (rst.Read())
                        intReturn = Convert.ToInt32(rst.GetValue(0));
                else
                    intReturn = -1;
                rst.Dispose();
                cmd.Dispose();
                con.Dispose();
            }

        }
        return intReturn;
    }

}
/// <summary>
/// This class is for holding a serial or tcp/ip modbus call.
/// </summary>
public class ModbusCall
{
    /// <summary>
    /// Holds the comm string, device ID, register style and register ID, the same four values
    /// IsModbusImportedSqlPoint matches on.
    /// </summary>
    public string CommString;
    public int DeviceId;
    public string RegisterStyle;
    public int RegisterId;

    public ModbusCall(string raw)
    {
    }
}
/// <summary>
/// Captures the caller's identity from the current request and session at construction time. userId
/// becomes "0" when AG_UserName is absent, the value the web methods above treat as not logged in.
/// </summary>
public class DevicesUserInfo : System.Web.Services.WebService
{
    public string userName = "";
    public string userId = "";
    public string ipAddress = "";
    public bool allowedAccess = false;

    public DevicesUserInfo()
    {
        // Reads Context during construction, so an instance can only be created while a request is
        // being handled.
        ipAddress = Context.Request.UserHostAddress.ToString();

        if (Session["MM_Username"] == null)
        { userName = ""; }
        else { userName = Session["MM_Username"].ToString(); }

        if (Session["AG_UserName"] == null)
        { userId = "0"; }
        else { userId = Session["AG_UserName"].ToString(); }

        // allowedAccess stays false unless AG_AllowPointEdit is set; Convert.ToBoolean throws if
        // that value is not a boolean string.
        if (Session["AG_AllowPointEdit"] != null) { allowedAccess = Convert.ToBoolean(Session["AG_AllowPointEdit"].ToString()); }


    }


}
