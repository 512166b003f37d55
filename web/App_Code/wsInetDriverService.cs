/*
 * Session-enabled ASMX web service that reads and writes point, trend and alarm records in SQL
 * Server, using connection strings from appSettings. GetPointValues reads newline-separated "x^id"
 * lines, fetches those points, flags them for update in the same batch, and splices a
 * value-and-flags field into each line. SetPointValues writes an override request for each
 * "x^id^value" line when the session permits overrides. GetTrendValues and GetAlarmValues each
 * return up to 350 rows whose ID exceeds lastSampleId as XML. Failures come back as text starting
 * "Error" or as an Error element.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Linq;


using QGenerics;



[System.Web.Services.WebService(Namespace = "http://tempuri.org/")]
[System.Web.Services.WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class wsInetDriverService : System.Web.Services.WebService
{
    private qGenerics util;
    public wsInetDriverService()
    {
    }

    [WebMethod(EnableSession = true)]
    public string GetPointValues(string inPoints)
    {
        //INDIVIDUAL POINT VERSION!!!
        using (SqlConnection myConnection = new System.Data.SqlClient.SqlConnection(ConfigurationManager.AppSettings["connDradaDor"]))
        {
            // The reader reads columns by position: 0 ID, 1 UpdateDeliveredTime, 2 PointStatus, 3
            // IsTrendable, 4 EnableScheduling, 5 PointIsAlarm, 6 PointValue. For digital points,
            // values equal to LonDigON or LonDigOFF come back as the text ON or OFF.
            string sql2 = "USE DradaDor " +
                        "SELECT ID, UpdateDeliveredTime,PointStatus,IsTrendable,EnableScheduling,PointIsAlarm, PointValue = CASE " +
                            "WHEN LonIsDigital = 1 THEN CASE " +
                                "WHEN PointValue = LonDigON THEN 'ON' " +
                                "WHEN PointValue = LonDigOFF THEN 'OFF' " +
                                "ELSE PointValue " +
                            "END " +
                            "ELSE PointValue " +
                        "END " +
                        "FROM Points " +
                        "WHERE ";

            // This UPDATE is appended to the SELECT so that one command returns the rows and marks
            // the same IDs with UpdateRequest and the UTC time.
            string sql3 = " UPDATE Points " +
                          "SET UpdateRequest = 'True', UpdateRequestTime = @utc " +
                          "WHERE";

            SqlCommand comm = new SqlCommand();
            // The UTC time is sent as a string formatted in the server's culture, not as a
            // DateTime.
            comm.Parameters.Add(new SqlParameter("@utc", System.DateTime.Now.ToUniversalTime().ToString()));

            try
            {
                // The replace near the end matches "^id\n", so the last line also needs a trailing
                // newline to be spliced.
                if (!inPoints.EndsWith("\n"))
                    inPoints += "\n";

                // Only newlines at the ends are trimmed. A blank or '^'-less line in the middle
                // makes index 1 throw, and that is returned as "Error: " plus the message.
                string[] split = inPoints.TrimStart(new Char[] { '\n' }).TrimEnd(new Char[] { '\n' }).Split(new Char[] { '\n' });

                for (int i = 0; i < split.Length; i++)
                {
                    sql2 = sql2 + " (ID = @" + i.ToString() + ") OR";
                    sql3 = sql3 + " (ID = @" + i.ToString() + ") OR";
                    comm.Parameters.Add(new SqlParameter("@" + i.ToString(), split[i].Split(new Char[] { '^' })[1]));
                }
                // Trimming the characters ' ', 'O' and 'R' strips the trailing " OR" and stops at
                // ')', so "(ID = @1) OR" becomes "(ID = @1)".
                sql2 = sql2.TrimEnd(new Char[] { ' ', 'O', 'R' });
                sql3 = sql3.TrimEnd(new Char[] { ' ', 'O', 'R' });
                sql2 += sql3;
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
            comm.CommandText = sql2;
            comm.Connection = myConnection;
            SqlDataReader myReader = null;
            try
            {
                myConnection.Open();
                myReader = comm.ExecuteReader();

                // With no matching rows, inPoints is returned as received, newlines included,
                // without the "^^" conversion.
                if (myReader.HasRows)
                {
                    while (myReader.Read())
                    {

                        // The result is the value, then "~~", then four 0/1 flags: stale feed,
                        // trendable, official alarm, scheduling enabled. An example is "ON~~0101".
                        string outPoints = myReader.GetValue(6).ToString() + "~~";  //PointValue
                        int feed = 10;  //10 is the maximum allowable minutes the data update time can be from now before feed indicator is triggered;
                        DateTime pointTime = myReader.GetDateTime(1);   //DateTime stamp for the point
                        // UpdateDeliveredTime is compared with UTC now. A point last delivered 12
                        // minutes ago exceeds 10 and sets the first flag to 1.
                        System.TimeSpan tsp = System.DateTime.Now.ToUniversalTime().Subtract(pointTime);

                        if (tsp.TotalMinutes > feed)
                            outPoints += "1";   //Point is in alarm
                        else
                            outPoints += "0";   //Point is fine

                        if (myReader.GetBoolean(3))
                            outPoints += "1";   //point IsTrendable
                        else
                            outPoints += "0";

                        // The official-alarm flag is 1 only when PointIsAlarm is true and
                        // PointStatus contains "CM" or "MJ".
                        if (myReader.GetBoolean(5))
                        {
                            string pStatus = myReader.GetValue(2).ToString();
                            if (pStatus.Contains("CM") || pStatus.Contains("MJ"))
                                outPoints += "1";  //Alarm is official
                            else
                                outPoints += "0";
                        }
                        else
                            outPoints += "0";

                        if (myReader.GetBoolean(4))
                            outPoints += "1";   //Point is Indef enabled (so it can be on scheduling);
                        else
                            outPoints += "0";

                        // "x^12\n" becomes "x^ON~~0101^12\n". The leading '^' keeps ID 2 from
                        // matching "^12\n". A duplicated ID line is replaced everywhere at once.
                        inPoints = inPoints.Replace("^" + myReader.GetValue(0).ToString() + "\n", "^" + outPoints + "^" + myReader.GetValue(0).ToString() + "\n");
                    }
                    // Newlines become "^^" so the whole reply is one line, such as
                    // "x^ON~~0101^12^^".
                    inPoints = inPoints.Replace("\n", "^^");
                }
            }
            catch (Exception ex)
            {
                // Any database or read error replaces the entire reply with the error text.
                inPoints = "Error: " + ex.Message;
            }
            finally
            {
                myConnection.Dispose();
                comm.Dispose();
                if (myReader is object) myReader.Dispose();
            }
        }

        return inPoints;
    }

    /// <summary>
    /// Requires the session value AG_AllowOverrides to convert to true. Each non-empty line is
    /// "x^id^value" and is sent over its own connection.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string SetPointValues(string inOvr)
    {
        Boolean logged = Session["AG_AllowOverrides"] != null && Convert.ToBoolean(Session["AG_AllowOverrides"]);

        string retResult = "";
        if (logged)
        {
            //INDIVIDUAL POINT OVERRIDE VERSION!!!
            string[] stringSeparators = new string[] { "\n" };
            string[] lines = inOvr.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                using (SqlConnection myConnection = new System.Data.SqlClient.SqlConnection(ConfigurationManager.AppSettings["connDradaDor"]))
                {
                    // For digital points, ON and OFF map to LonDigON and LonDigOFF, and any other
                    // text passes through. Setting UpdateRequest as well as OverrideRequest also
                    // marks the point for a refresh.
                    string sql = "USE DradaDor " +
                                    "UPDATE Points " +
                                    "SET OverrideRequest = 'True', UpdateRequest = 'True', " +
                                        "OverrideValue = CASE WHEN LonIsDigital = 1 THEN CASE WHEN @val = 'ON' THEN LonDigON WHEN @val = 'OFF' THEN LonDigOFF ELSE @val END " +
                                                "WHEN LonIsDigital = 0 THEN @val " +
                                        "END " +
                                    "FROM Points " +
                                    "WHERE (ID = @id)";
                    SqlCommand comm = new SqlCommand(sql, myConnection);
                    // A line with fewer than two '^' throws here, before the try, so the exception
                    // leaves the method instead of becoming an error string.
                    comm.Parameters.Add(new SqlParameter("@id", line.Split(new Char[] { '^' })[1]));
                    comm.Parameters.Add(new SqlParameter("@val", line.Split(new Char[] { '^' })[2]));

                    try
                    {
                        myConnection.Open();
                        int commRet = comm.ExecuteNonQuery();
                        if (commRet > 0)
                        {
                            // "OK" is set only while retResult is empty. Once a line fails, later
                            // successes keep the error and later failures overwrite it, so the
                            // reply is "OK" or the last error. Input with no lines returns "".
                            if (retResult == "")
                                retResult = "OK";
                            qGenerics UTIL = new qGenerics();
                        }
                        else
                            retResult = "Error: No rows where updated. Please alert administrator to check for proper database operation.";
                    }
                    catch (Exception ex)
                    {
                        retResult = "Error: " + ex.Message;
                    }
                    finally
                    {
                        myConnection.Dispose();
                        comm.Dispose();
                    }
                }
            }
        }
        else
            return "Error: Your Override Failed! The overried was blocked because you are not logged in or logged in at an appropiate level. Please re-log in if you have write access, or see your system administrator for assistance.";

        return retResult;
    }

    /// <summary>
    /// Returns at most 350 Trends rows with ID greater than lastSampleId. A caller can pass the
    /// largest SampleSiteID it has received to fetch the next batch.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string GetTrendValues(int siteId, int lastSampleId)
    {
        util = new qGenerics();
        XElement XMLRes = new XElement("root"); // put all the elements here
        int errorCount = 0;
        // lastSampleId is an int, so the concatenated SQL contains only a number.
        string sqlQuery = "SELECT top 350 ID, PointValue, TimeStamp, LogicName, PointID FROM Trends WHERE ID > " + lastSampleId;

        using (SqlConnection myConnection = new System.Data.SqlClient.SqlConnection(ConfigurationManager.AppSettings["connInetTrends0"]))
        {
            SqlCommand myCommand = new SqlCommand(sqlQuery, myConnection);
            SqlDataReader myReader = null;
            try
            {
                myConnection.Open();
            }
            catch
            {
                // A failed open returns "<Error>1</Error>" without querying.
                errorCount++;
                return new XElement("Error", errorCount.ToString()).ToString();
            }
            myReader = myCommand.ExecuteReader();

            while (myReader.Read())
            {
                try
                {
                    string sampleID = myReader.GetValue(0).ToString();
                    string pointValue = myReader.GetValue(1).ToString();
                    DateTime timeStamp = Convert.ToDateTime(myReader.GetValue(2));
                    string logicName = myReader.GetValue(3).ToString();
                    string pointID = myReader.GetValue(4).ToString();

                    // '<', '>', '\' and '/' in LogicName become '-', so "AHU<1>/Fan" becomes
                    // "AHU-1--Fan".
                    logicName = logicName.Replace('<', '-');
                    logicName = logicName.Replace('>', '-');
                    logicName = logicName.Replace('\\', '-');
                    logicName = logicName.Replace('/', '-');

                    XElement ssVal = new XElement("Point",
                        new XElement("SampleSiteID", sampleID),
                        new XElement("PointValue", pointValue),
                        new XElement("UpdateDeliveredTime", timeStamp.ToString()),
                        new XElement("LogicName", logicName),
                        new XElement("PointID", pointID));
                    XMLRes.Add(ssVal);
                }
                catch
                {
                    // A row that fails to convert, such as an unparseable TimeStamp, is skipped
                    // and counted.
                    errorCount++;
                }

            }
            // The count element is added even when it is zero, so a good reply ends with
            // <Error><Count>0</Count></Error>.
            XElement XMLErrorCount = new XElement("Error", new XElement("Count", errorCount.ToString()));
            XMLRes.Add(XMLErrorCount);
            myReader.Dispose();
            myCommand.Dispose();
            if (myConnection.State != ConnectionState.Open)
                myConnection.Close();

        }
        // Any failed row discards all rows, so two bad rows return only "<Error>2</Error>".
        if (errorCount == 0)
            return XMLRes.ToString();
        else return new XElement("Error", errorCount.ToString()).ToString();
    }

    /// <summary>
    /// Follows the same pattern as GetTrendValues against the Alarms table, emitting one Alarm
    /// element per row.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string GetAlarmValues(int siteId, int lastSampleId)
    {
        util = new qGenerics();
        XElement XMLRes = new XElement("root"); // put all the elements here
        int errorCount = 0;
        // The column order here must match GetValue indexes 0 to 10 below.
        string sqlQuery = "SELECT top 350" +
        "  ID, PointValue, PointTimeStamp, PointLogicName, PointID, AlarmDescription, " +
        " Status, Severity, PointName, EngUnits, AlarmClass" +
        "  FROM Alarms WHERE ID > " + lastSampleId;

        using (SqlConnection myConnection = new System.Data.SqlClient.SqlConnection(ConfigurationManager.AppSettings["connInetAlarms"]))
        {
            SqlCommand myCommand = new SqlCommand(sqlQuery, myConnection);
            SqlDataReader myReader = null;
            try
            {
                myConnection.Open();
            }
            catch
            {
                errorCount++;
                return new XElement("Error", errorCount.ToString()).ToString();
            }
            myReader = myCommand.ExecuteReader();

            while (myReader.Read())
            {
                try
                {
                    string SiteAlarmID = myReader.GetValue(0).ToString();
                    string pointValue = myReader.GetValue(1).ToString();
                    DateTime timeStamp = Convert.ToDateTime(myReader.GetValue(2));
                    string logicName = myReader.GetValue(3).ToString();
                    string pointID = myReader.GetValue(4).ToString();
                    string alarmDescription = myReader.GetValue(5).ToString();
                    string status = myReader.GetValue(6).ToString();
                    string severity = myReader.GetValue(7).ToString();
                    string pointName = myReader.GetValue(8).ToString();
                    string engUnits = myReader.GetValue(9).ToString();
                    string alarmClass = myReader.GetValue(10).ToString();

                    // PointLogicName gets the same character replacement as the trend LogicName.
                    logicName = logicName.Replace('<', '-');
                    logicName = logicName.Replace('>', '-');
                    logicName = logicName.Replace('\\', '-');
                    logicName = logicName.Replace('/', '-');

                    XElement ssVal = new XElement("Alarm",
                        new XElement("SiteAlarmID", SiteAlarmID),
                        new XElement("PointValue", pointValue),
                        new XElement("PointTimeStamp", timeStamp.ToString()),
                        new XElement("PointLogicName", logicName),
                        new XElement("PointID", pointID),
                        new XElement("AlarmDescription", alarmDescription),
                        new XElement("Status", status),
                        new XElement("Severity", severity),
                        new XElement("PointName", pointName),
                        new XElement("EngUnits", engUnits),
                        new XElement("AlarmClass", alarmClass));
                    XMLRes.Add(ssVal);
                }
                catch
                {
                    errorCount++;
                }

            }
            XElement XMLErrorCount = new XElement("Error", new XElement("Count", errorCount.ToString()));
            XMLRes.Add(XMLErrorCount);
            myReader.Dispose();
            myCommand.Dispose();
            if (myConnection.State != ConnectionState.Open)
                myConnection.Close();


        }
        // As with trends, one failed row turns the whole reply into "<Error>n</Error>".
        if (errorCount == 0)
            return XMLRes.ToString();
        else return new XElement("Error", errorCount.ToString()).ToString();
    }
}
