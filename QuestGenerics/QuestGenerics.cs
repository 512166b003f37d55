/*
 * Marks point records in several SQL Server databases for log retrieval and keeps a table of local
 * serial ports in step with the machine. Main first asks timeForTrends which trend schedules cover
 * the current hour and weekday, and stores their IDs in scheduleIDs. If any do, it takes every
 * site ID, finds each site's trendable points, and works out how many minutes have passed since
 * each point's newest trend sample. It keeps only points older than the first active schedule's
 * interval and writes that minute count onto them. It then reconciles LocalPorts with
 * SerialPort.GetPortNames. Three catalogs are used: Quest for sites, schedules and ports, DradaDor
 * for points, and InetTrends0 for trend samples.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Data.SqlClient;
using System.Data;

namespace QuestGenerics
{
    public class QuestGenerics
    {
        /// <summary>
        /// Connection string for the Quest catalog, shared by every method that reads or writes
        /// Sites, TrendSchedule or LocalPorts. The point and trend queries build their own
        /// connection strings inline for the DradaDor and InetTrends0 catalogs instead. Because the
        /// field is public, static and writable, a change to it affects every instance.
        /// </summary>
        public static string strConnQuest = "data source=127.0.0.1;initial catalog=Quest;persist security info=False;user id=sa;pwd=YOUR_PASSWORD;packet size=4096;";

        /// <summary>
        /// Holds the IDs of the trend schedules that were active when timeForTrends last ran. Main
        /// fills it before LoadSpecificSiteLogsFiltered runs, and FilterTrendPointsReadyForUpdate
        /// reads only its first entry, so the filter must not run before timeForTrends has returned
        /// true.
        /// </summary>
        private string[] scheduleIDs;

        /// <summary>
        /// Runs one pass: trend log flagging, but only when a schedule is active, then the serial
        /// port sync in every case. The results of the steps are discarded, so this returns true
        /// unless one of the calls throws.
        /// </summary>
        public bool Main()
        {
            // The out argument writes straight into the scheduleIDs field, which is how the active
            // schedule reaches FilterTrendPointsReadyForUpdate without being passed as a
            // parameter.
            if (timeForTrends(out scheduleIDs))
            {
                // GetAllSiteIDs returns at least one element, so the per-site loop inside always
                // runs at least once.
                LoadSpecificSiteLogsFiltered(GetAllSiteIDs());
            }
            // This runs even when no schedule is active, so port changes are picked up
            // independently of trend timing.
            UpdatePortsDB();
            return true;
        }

        /// <summary>
        /// Flags every trendable point of every site with a single query and no schedule filter. It
        /// collects the point IDs, closes the reader, attaches each point's minutes since its last
        /// sample, then reopens the same connection and updates each point. temp starts as
        /// "Success", and any failure or the no-points case overwrites it, so the result is true
        /// only when every step succeeded and at least one point was found. Later steps still run
        /// after an earlier failure.
        /// </summary>
        public bool LoadAllSiteLogs()
        {
            string temp = "Success";
            SqlConnection conn = new SqlConnection();
            using (conn)
            {
                string[] arrSiteIDs = GetAllSiteIDs();

                // Builds one placeholder per site. For example, three sites give "GatInt3 = @Site0
                // OR GatInt3 = @Site1 OR GatInt3 = @Site2" inside the parentheses. GetAllSiteIDs
                // always returns at least one element, so the parentheses are never empty when the
                // IDs come from it.
                string strSelect = "SELECT ID FROM Points WHERE (";
                for (int i = 0; i < arrSiteIDs.Length; i++)
                {
                    if (i == 0)
                    {
                        strSelect += "GatInt3 = @Site" + i;
                    }
                    else
                    {
                        strSelect += " OR GatInt3 = @Site" + i;
                    }
                }
                // Only points whose GatStr2 is one of the four listed codes and whose IsTrendable
                // column is 'True' are selected. The same filter is repeated in both per-site
                // methods, so a change here has to be mirrored there.
                strSelect += ") AND (GatStr2 = 'RLY' OR GatStr2 = 'UIN' OR GatStr2 = 'BAT' OR GatStr2 = 'RTU') AND (IsTrendable = 'True')";

                conn.ConnectionString = "data source=127.0.0.1;initial catalog=DradaDor;persist security info=False;user id=sa;pwd=YOUR_PASSWORD;";

                SqlCommand cmd = new SqlCommand(strSelect, conn);
                for (int i = 0; i < arrSiteIDs.Length; i++)
                {
                    // The parameter names must match the ones appended to the query text above,
                    // which is why both loops build them from the same index i.
                    cmd.Parameters.AddWithValue("@Site" + i, arrSiteIDs[i]);
                }
                SqlDataReader dataReader = null;
                string strPoints = "";

                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    temp = "Error 1: " + ex.ToString();
                }

                try
                {
                    dataReader = cmd.ExecuteReader();
                }
                catch (Exception ex)
                {
                    temp = "Error 2: " + ex.ToString();
                }
                try
                {
                    // If ExecuteReader failed, dataReader is still null and this access throws.
                    // The catch records that as Error 3 and strPoints stays empty, which leads to
                    // the no-points message below.
                    if (dataReader.HasRows)
                    {
                        while (dataReader.Read())
                        {
                            strPoints = strPoints + dataReader.GetValue(0).ToString() + ",";
                        }
                        // The reader and connection are closed before the updates because this
                        // command and connection are reused for the UPDATE statements, which
                        // cannot run while a reader is open on the same connection. Close leaves
                        // the connection reusable; only the finally block disposes it.
                        dataReader.Close();
                        cmd.Cancel();
                        conn.Close();
                    }
                }
                catch (Exception ex)
                {
                    temp = "Error 3: " + ex.ToString();
                }

                try
                {
                    if (strPoints.Length > 0)
                    {
                        try
                        {
                            // IDs were joined with a trailing comma, so that comma is trimmed
                            // before splitting; for example, "12,15," becomes {"12","15"}. Each
                            // element is then replaced in place by the "id^minutes" form from
                            // addMinutesBackForLog, for example "12^45".
                            string[] myArrayOfIds = strPoints.TrimEnd(',').Split(',');
                            for (int i = 0; i < myArrayOfIds.Length; i++)
                            {
                                myArrayOfIds.SetValue(addMinutesBackForLog(myArrayOfIds[i]), i);
                            }

                            try
                            {
                                try
                                {
                                    // Reopens the connection that was closed after reading. A
                                    // failure is recorded as Error 6, but the loop below still
                                    // runs, so each update then fails on its own.
                                    conn.Open();
                                }
                                catch (Exception ex)
                                {
                                    temp = "Error 6: " + ex.ToString();
                                }
                                for (int i = 0; i < myArrayOfIds.Length; i++)
                                {
                                    string strLogUpdate = "UPDATE Points SET GatBool1 = 'True', GatInt2 = @Minutes WHERE (ID = @ID)";
                                    // Each entry has the form "id^minutes": index 1 is the minute
                                    // count and index 0 is the point ID. The minutes are passed as
                                    // a string and left to the server to convert to the column's
                                    // type.
                                    string minutesBack = myArrayOfIds[i].Split('^')[1];
                                    string pointId = myArrayOfIds[i].Split('^')[0];
                                    try
                                    {
                                        cmd.CommandText = strLogUpdate;
                                        // The parameters are cleared on every pass because the
                                        // same command object is reused, first for the SELECT with
                                        // its site parameters and then for each UPDATE.
                                        cmd.Parameters.Clear();
                                        cmd.Parameters.AddWithValue("@Minutes", minutesBack);
                                        cmd.Parameters.AddWithValue("@ID", pointId);
                                        cmd.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed update records Error 7 and the loop moves on to
                                        // the next point, so one bad row does not stop the rest.
                                        // Only the last error text survives in temp.
                                        temp = "Error 7: " + ex.ToString();
                                    }
                                    cmd.Cancel();
                                }
                            }
                            catch (Exception ex)
                            {
                                temp = "Error 5: " + ex.ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            temp = "Error 4: " + ex.ToString();
                        }
                    }
                    else
                    {
                        // An empty result counts as a failure: the method returns false when no
                        // trendable points exist.
                        temp = "There are no points to retrive logs for";
                    }
                }
                catch (Exception ex)
                {
                    temp = "Error 8: " + ex.ToString();
                }
                finally
                {
                    if (dataReader != null)
                    {
                        dataReader.Dispose();
                    }
                    cmd.Dispose();
                    conn.Dispose();
                }
            }

            if (temp == "Success")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the ID of every Sites row above zero as strings, built by joining them into a
        /// comma list and splitting it. The running string starts as "0", so when there are no rows
        /// or the read fails, the result is the single element "0", never an empty array. Here
        /// conn.Open sits outside any try, so a connection failure propagates to the caller.
        /// </summary>
        public string[] GetAllSiteIDs()
        {
            string temp = "";
            string strSelect = "SELECT ID FROM Sites WHERE ID > 0";
            string strBadID = "0";
            SqlConnection conn = new SqlConnection();
            using (conn)
            {

                    conn.ConnectionString = strConnQuest;
                    conn.Open();

                    SqlCommand cmd = new SqlCommand(strSelect,conn);
                    SqlDataReader dataReader = null;

                    try
                    {
                        dataReader = cmd.ExecuteReader();
                    }
                    catch (Exception ex)
                    {
                        temp = "error1: " + ex.ToString();
                    }
                    try
                    {
                        // A failed ExecuteReader leaves dataReader null. The exception this raises
                        // is caught here, and the method falls back to returning {"0"}.
                        if (dataReader.HasRows)
                        {
                            while (dataReader.Read())
                            {
                                strBadID = strBadID + dataReader.GetValue(0).ToString() + ",";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        temp = "error2: " + ex.ToString();
                    }
                    finally
                    {
                        cmd.Dispose();
                        conn.Dispose();
                        if (dataReader != null)
                        {
                            dataReader.Dispose();
                        }
                    }
            }
            return strBadID.TrimEnd(',').Split(',');
        }

        /// <summary>
        /// Sets ReviewAlarmFlag to 'True' on every row of Sites, because the UPDATE has no WHERE
        /// clause. temp keeps the last failure, so the result is true only if both the Open and the
        /// update succeeded.
        /// </summary>
        public bool LoadAllSiteAlarms()
        {
            string temp = "Success";
            SqlConnection conn = new SqlConnection();
            using (conn)
            {
                string strUpdate = "UPDATE Sites SET ReviewAlarmFlag = 'True'";

                conn.ConnectionString = strConnQuest;

                SqlCommand cmd = new SqlCommand(strUpdate, conn);

                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    temp = "Error 1: " + ex.ToString();
                }

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    temp = "Error 2: " + ex.ToString();
                }
                finally
                {
                    cmd.Dispose();
                    conn.Dispose();
                }
            }
            if (temp == "Success")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Looks a site up in either direction. A numeric id returns that site's LogicName; any
        /// other text is treated as a LogicName and returns the matching ID. If the lookup fails or
        /// finds nothing, the result stays "QuestSite #" plus the input, for example "QuestSite
        /// #42". When several rows match, the last one read wins. Failures only change temp, so
        /// callers always get a string back, except for a null id, which throws at the Equals call.
        /// </summary>
        public string SiteIdToLogicName(string id)
        {
            string temp = "";
            string result = "QuestSite #" + id;
            if (id.Equals("") || id.Equals("0")) { return "QuestSite #" + id; }

            SqlConnection insyncConn = new SqlConnection();
            using (insyncConn)
            {
                string sql = "";
                // isNumeric uses int.TryParse, so "7" selects by ID. Input such as "7a", or a
                // value beyond the int range such as "99999999999", is searched as a LogicName.
                if (isNumeric(id))
                {
                    sql = "SELECT LogicName FROM Sites WHERE ID = @Id";
                } else
                {
                    sql = "SELECT ID FROM Sites WHERE LogicName = @Id";
                }
                insyncConn.ConnectionString = strConnQuest;
                SqlCommand insyncCmd = new SqlCommand(sql, insyncConn);
                insyncCmd.Parameters.AddWithValue("@Id", id);
                SqlDataReader insyncReader = null;

                try
                {
                    insyncConn.Open();
                }
                catch (Exception ex)
                {
                    temp = "Error 1: " + ex.ToString();
                }

                try
                {
                    insyncReader = insyncCmd.ExecuteReader();
                }
                catch (Exception ex)
                {
                    temp = "Error 2: " + ex.ToString();
                }
                try
                {
                    if (insyncReader.HasRows)
                    {
                        while (insyncReader.Read())
                        {
                            result = insyncReader.GetValue(0).ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    temp = "Error3:" + ex.ToString();
                }
                finally
                {
                    insyncConn.Dispose();
                    insyncCmd.Dispose();
                    if (insyncReader != null)
                    {
                        insyncReader.Dispose();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true when val parses as a 32-bit integer under int.TryParse's default integer
        /// style. That style accepts a leading sign and surrounding whitespace, so "-3" and " 12 "
        /// pass, while "1.5", "" and null do not.
        /// </summary>
        public bool isNumeric(string val)
        {
            int result;
            return int.TryParse(val, out result);
        }

        /// <summary>
        /// Does the same flagging as LoadAllSiteLogs, but one site at a time, each with its own
        /// connection and query. Minutes are attached while the reader is still open, which works
        /// because addMinutesBackForLog opens its own connection to the trends catalog. temp is
        /// never reset between sites, so one site's failure, or one site without trendable points,
        /// makes the whole call return false even if later sites succeed.
        /// </summary>
        public bool LoadSpecificSiteLogs(string[] specificArrayOfSitesIDs)
        {
            string temp = "Success";
            string[] arrSiteIDs;

            // An empty array is replaced by the single ID "-1", so the loop still runs once and
            // queries GatInt3 = -1.
            if (specificArrayOfSitesIDs.Length > 0)
            {
                arrSiteIDs = specificArrayOfSitesIDs;
            }
            else
            {
                arrSiteIDs = new string[] { "-1" };
            }

            for (int z = 0; z < arrSiteIDs.Length; z++)
            {
                string siteId = arrSiteIDs[z];

                SqlConnection conn = new SqlConnection();
                using (conn)
                {
                    string strSelect = "SELECT ID FROM Points WHERE (GatInt3 = @SiteId)";
                    strSelect += " AND (GatStr2 = 'RLY' OR GatStr2 = 'UIN' OR GatStr2 = 'BAT' OR GatStr2 = 'RTU') AND (IsTrendable = 'True')";

                    conn.ConnectionString = "data source=127.0.0.1;initial catalog=DradaDor;persist security info=False;user id=sa;pwd=YOUR_PASSWORD;";

                    SqlCommand cmd = new SqlCommand(strSelect, conn);
                    cmd.Parameters.AddWithValue("@SiteId", siteId);
                    SqlDataReader dataReader = null;
                    string strPoints = "";

                    try
                    {
                        conn.Open();
                    }
                    catch (Exception ex)
                    {
                        temp = "Error 1: " + ex.ToString();
                    }

                    try
                    {
                        dataReader = cmd.ExecuteReader();
                    }
                    catch (Exception ex)
                    {
                        temp = "Error 2: " + ex.ToString();
                    }
                    try
                    {
                        if (dataReader.HasRows)
                        {
                            while (dataReader.Read())
                            {
                                // Each row becomes "id^minutes" here, for example "31^120,", which
                                // costs one round trip to the trends database per point.
                                strPoints = strPoints + addMinutesBackForLog(dataReader.GetValue(0).ToString()) + ",";
                            }
                            // Closed before the updates for the same reason as in LoadAllSiteLogs:
                            // the command and connection are reused for the UPDATE statements.
                            dataReader.Close();
                            cmd.Cancel();
                            conn.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        temp = "Error 3: " + ex.ToString();
                    }

                    try
                    {
                        if (strPoints.Length > 0)
                        {
                            string[] myArrayOfIds = strPoints.TrimEnd(',').Split(',');

                            try
                            {
                                try
                                {
                                    // Reopens the closed connection for the updates. A failure is
                                    // recorded as Error 6, and the loop still tries each point.
                                    conn.Open();
                                }
                                catch (Exception ex)
                                {
                                    temp = "Error 6: " + ex.ToString();
                                }
                                for (int i = 0; i < myArrayOfIds.Length; i++)
                                {
                                    string strLogUpdate = "UPDATE Points SET GatBool1 = 'True', GatInt2 = @Minutes WHERE (ID = @ID)";
                                    string minutesBack = myArrayOfIds[i].Split('^')[1];
                                    string pointId = myArrayOfIds[i].Split('^')[0];
                                    try
                                    {
                                        cmd.CommandText = strLogUpdate;
                                        cmd.Parameters.Clear();
                                        cmd.Parameters.AddWithValue("@Minutes", minutesBack);
                                        cmd.Parameters.AddWithValue("@ID", pointId);
                                        cmd.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        temp = "Error 7: " + ex.ToString();
                                    }
                                    cmd.Cancel();
                                }
                            }
                            catch (Exception ex)
                            {
                                temp = "Error 4: " + ex.ToString();
                            }

                        }
                        else
                        {
                            temp = "There are no points to retrive logs for";
                        }
                    }
                    catch (Exception ex)
                    {
                        temp = "Error 8: " + ex.ToString();
                    }
                    finally
                    {
                        if (dataReader != null)
                        {
                            dataReader.Dispose();
                        }
                        cmd.Dispose();
                        conn.Dispose();
                    }
                }
            }

            if (temp == "Success")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns "id^minutes", where minutes is how long ago the point's newest trend sample was,
        /// rounded to whole minutes, or 32000 when no usable sample exists. All exceptions are
        /// swallowed, so a failed connection, query or read simply yields the 32000 default.
        /// </summary>
        private string addMinutesBackForLog(string id)
        {
            // 32000 minutes is about 22.2 days. It serves both as the default and as the cut-off,
            // so a sample older than that also reports 32000.
            string result = id + "^32000";

            // MAX without GROUP BY always returns one row, holding NULL when the point has no
            // samples. GetDateTime then throws on the NULL, and the empty catch keeps the default.
            string logTrendsSql = "SELECT MAX(TimeStamp) AS TimeStamp FROM Trends WHERE PointID = @PointId";
            SqlConnection trendsConn = new SqlConnection();
            using (trendsConn)
            {
                trendsConn.ConnectionString = "data source=127.0.0.1;initial catalog=InetTrends0;persist security info=False;user id=sa;pwd=YOUR_PASSWORD;";
                SqlCommand trendsCmd = new SqlCommand(logTrendsSql, trendsConn);
                trendsCmd.Parameters.AddWithValue("@PointId", id);
                SqlDataReader trendsReader = null;

                try
                {
                    trendsConn.Open();
                }
                catch (Exception ex) { }

                try
                {
                    trendsReader = trendsCmd.ExecuteReader();
                }
                catch (Exception ex) { }
                try
                {
                    if (trendsReader.HasRows)
                    {
                        while (trendsReader.Read())
                        {
                            // The stored value is relabelled as UTC without being shifted, so the
                            // subtraction from UtcNow gives true elapsed time only if Trends
                            // stores UTC times.
                            DateTime lastSample = new DateTime(trendsReader.GetDateTime(0).Ticks, DateTimeKind.Utc);
                            TimeSpan elapsed = DateTime.UtcNow.Subtract(lastSample);
                            // For point 17, a sample 90.4 minutes old gives "17^90", while one
                            // 40000 minutes old keeps "17^32000". Math.Round uses banker's
                            // rounding, so 90.5 also gives 90, and a timestamp later than now
                            // gives a negative count.
                            if (elapsed.TotalMinutes < 32000)
                            {
                                result = id + "^" + Math.Round(elapsed.TotalMinutes).ToString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    if (trendsReader != null)
                    {
                        trendsReader.Dispose();
                    }
                    trendsCmd.Dispose();
                    trendsConn.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// Works like LoadSpecificSiteLogs, except that before updating, the point list passes
        /// through FilterTrendPointsReadyForUpdate. Only points whose last sample is older than the
        /// active schedule's interval are flagged. If the filter keeps nothing, the update loop
        /// runs zero times and temp is unchanged, so the call can still return true.
        /// </summary>
        private bool LoadSpecificSiteLogsFiltered(string[] specificArrayOfSitesIDs)
        {
            string temp = "Success";
            string[] arrSiteIDs;

            if (specificArrayOfSitesIDs.Length > 0)
            {
                arrSiteIDs = specificArrayOfSitesIDs;
            }
            else
            {
                arrSiteIDs = new string[] { "-1" };
            }

            for (int z = 0; z < arrSiteIDs.Length; z++)
            {
                string siteId = arrSiteIDs[z];

                SqlConnection conn = new SqlConnection();
                using (conn)
                {
                    string strSelect = "SELECT ID FROM Points WHERE (GatInt3 = @SiteId)";
                    strSelect += " AND (GatStr2 = 'RLY' OR GatStr2 = 'UIN' OR GatStr2 = 'BAT' OR GatStr2 = 'RTU') AND (IsTrendable = 'True')";

                    conn.ConnectionString = "data source=127.0.0.1;initial catalog=DradaDor;persist security info=False;user id=sa;pwd=YOUR_PASSWORD;";

                    SqlCommand cmd = new SqlCommand(strSelect, conn);
                    cmd.Parameters.AddWithValue("@SiteId", siteId);
                    SqlDataReader dataReader = null;
                    string strPoints = "";

                    try
                    {
                        conn.Open();
                    }
                    catch (Exception ex)
                    {
                        temp = "Error 1: " + ex.ToString();
                    }

                    try
                    {
                        dataReader = cmd.ExecuteReader();
                    }
                    catch (Exception ex)
                    {
                        temp = "Error 2: " + ex.ToString();
                    }
                    try
                    {
                        if (dataReader.HasRows)
                        {
                            while (dataReader.Read())
                            {
                                // The entries already carry their minute count here, before any
                                // filtering.
                                strPoints = strPoints + addMinutesBackForLog(dataReader.GetValue(0).ToString()) + ",";
                            }
                            dataReader.Close();
                            cmd.Cancel();
                            conn.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        temp = "Error 3: " + ex.ToString();
                    }

                    try
                    {
                        if (strPoints.Length > 0)
                        {
                            // The filter receives the "id^minutes" entries built above and returns
                            // entries in the same form. It splits with RemoveEmptyEntries, so a
                            // list with every point rejected arrives as an empty array rather than
                            // one empty string.
                            string[] myArrayOfIds = FilterTrendPointsReadyForUpdate(strPoints.TrimEnd(',').Split(','));

                            try
                            {
                                try
                                {
                                    conn.Open();
                                }
                                catch (Exception ex)
                                {
                                    temp = "Error 6: " + ex.ToString();
                                }
                                for (int i = 0; i < myArrayOfIds.Length; i++)
                                {
                                    string strLogUpdate = "UPDATE Points SET GatBool1 = 'True', GatInt2 = @Minutes WHERE (ID = @ID)";
                                    // The minutes come from the filtered entry; for example,
                                    // "17^4500" sets GatInt2 to 4500 for point 17.
                                    string minutesBack = myArrayOfIds[i].Split('^')[1];
                                    string pointId = myArrayOfIds[i].Split('^')[0];
                                    try
                                    {
                                        cmd.CommandText = strLogUpdate;
                                        cmd.Parameters.Clear();
                                        cmd.Parameters.AddWithValue("@Minutes", minutesBack);
                                        cmd.Parameters.AddWithValue("@ID", pointId);
                                        cmd.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        temp = "Error 7: " + ex.ToString();
                                    }
                                    cmd.Cancel();
                                }
                            }
                            catch (Exception ex)
                            {
                                temp = "Error 4: " + ex.ToString();
                            }

                        }
                        else
                        {
                            temp = "There are no points to retrive logs for";
                        }
                    }
                    catch (Exception ex)
                    {
                        temp = "Error 8: " + ex.ToString();
                    }
                    finally
                    {
                        if (dataReader != null)
                            dataReader.Dispose();
                        cmd.Dispose();
                        conn.Dispose();
                    }
                }
            }

            if (temp == "Success")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps only points whose minutes since their last sample exceed the interval of the first
        /// active schedule. It reads TrendSchedule.Interval for scheduleIDs[0] and converts days to
        /// minutes. Then, for each entry, it takes the first two '^'-separated fields of
        /// addMinutesBackForLog's result as the point ID and minutes. It depends on timeForTrends
        /// having filled scheduleIDs: a null field throws at the parameter line, outside any try.
        /// </summary>
        private string[] FilterTrendPointsReadyForUpdate(string[] pointIds) //filters to select only points ready for trend update
        {
            string temp = "";
            string pointsToReturn = "";
            // This stays 0 if the interval cannot be read, in which case every point with a
            // positive minute count passes the filter.
            int trendInterval = 0;

            //Retrieve trending interval for this schedule, interval is in days converted to minutes
            SqlConnection conn = new SqlConnection();
            using (conn)
            {
                string strLogSelect = "SELECT Interval FROM TrendSchedule WHERE ID = @ScheduleId";

                conn.ConnectionString = strConnQuest;

                SqlCommand cmd = new SqlCommand(strLogSelect, conn);
                // Only the first active schedule's interval is used, even when several schedules
                // are active at once.
                cmd.Parameters.AddWithValue("@ScheduleId", scheduleIDs[0]);
                SqlDataReader dataReader = null;

                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    temp = "error1: " + ex.ToString();
                }

                try
                {
                    dataReader = cmd.ExecuteReader();
                }
                catch (Exception ex)
                {
                    temp = "error2: " + ex.ToString();
                }
                try
                {
                    if (dataReader.HasRows)
                    {
                        while (dataReader.Read())
                        {
                            // For example, an Interval of 2 days gives 2880 minutes. GetInt32
                            // needs an int column; any other type throws, and the interval is left
                            // at 0.
                            trendInterval = dataReader.GetInt32(0) * 1440; //convert to minutes from days
                        }
                    }
                }
                catch (Exception ex)
                {
                    temp = "error2: " + ex.ToString();
                }
                finally
                {
                    cmd.Dispose();
                    if (dataReader != null)
                    {
                        dataReader.Dispose();
                    }
                    conn.Dispose();
                }
            }



            //compare the last log with the trend interval; for a point to be added, the time elapsed since last point sample 
            //should be larger than the trending interval for this schedule
            foreach (string pointId in pointIds)
            {
                string lastLog = addMinutesBackForLog(pointId);
                string[] logFields = lastLog.Split('^');
                int minutesBack = 0;
                try
                {
                    // If the minutes field does not parse, minutesBack stays 0 and the point is
                    // dropped, because 0 is never greater than an interval of 0 or more.
                    minutesBack = Convert.ToInt32(logFields[1]);
                }
                catch (Exception ex) { temp = ex.Message; }
                try
                {
                    // The comparison is strict. With a 2880-minute interval, a point last sampled
                    // 2880 minutes ago is skipped and one at 2881 is kept. A point with no samples
                    // reports 32000, so it is kept for intervals up to 22 days (31680 minutes) and
                    // dropped from 23 days (33120) upward.
                    if (trendInterval < minutesBack)
                    {
                        pointsToReturn = pointsToReturn + logFields[0] + "^" + logFields[1] + ",";
                    }
                }
                catch (Exception ex) { temp = ex.Message; }
            }
            // The entries were joined with trailing commas; trimming and splitting with
            // RemoveEmptyEntries returns an empty array when nothing qualified.
            return pointsToReturn.TrimEnd(',').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Reports whether any TrendSchedule row covers the current hour and weekday on the
        /// database server's clock (GETDATE), and returns the matching IDs through activeSchedules.
        /// The out array is set to empty first, so callers get a non-null value on every path; it
        /// is replaced only when rows come back. The weekday column is picked from
        /// DATEPART(weekday) with 1 mapped to Sun, which matches SQL Server's default DATEFIRST of
        /// 7 and shifts if the server's setting differs.
        /// </summary>
        private bool timeForTrends(out string[] activeSchedules) //returns a boolean only, updating the schedule ID's via activeSchedules
        {
            string temp = "";
            string strActiveSchedules = "";
            bool schedulePresent = false;
            activeSchedules = new string[] { };
            SqlConnection conn = new SqlConnection();
            using (conn)
            {
                // Hour windows are compared on whole hours. For a same-day window of 08:00 to
                // 17:00, the first test covers hours 8 to 16 and the second compares against -1 to
                // -1, matching nothing, so hour 17 is excluded. For an overnight window of 22:00
                // to 06:00, the first test covers 22 to 24 and the second 0 to 6. The active hours
                // are then 22, 23 and 0 through 6, with the end hour included.
                string strSelect = "SELECT ID FROM TrendSchedule WHERE (" +
                                                //First test to see if current hour is between both StartTime and EndTime inside the same day
                                                "(DATEPART(hh, GETDATE()) BETWEEN DATEPART(hh, StartTime) AND CASE WHEN DATEPART(hh, StartTime) > DATEPART(hh, EndTime) THEN 24 ELSE (DATEPART(hh, EndTime) - 1) END) " +
                                                //Then test if current hour is between 00:00 and end of time, end of time being midnight if EndTime begins after midnight
                                                "OR (DATEPART(hh, GETDATE()) BETWEEN -1 AND CASE WHEN DATEPART(hh, EndTime) > DATEPART(hh, StartTime) THEN -1 ELSE DATEPART(hh, EndTime) END)) " +
                                            "AND ( " +
                                                "CASE WHEN DATEPART(weekday, GETDATE()) = 1 THEN Sun " +
                                                "WHEN DATEPART(weekday, GETDATE()) = 2 THEN Mon " +
                                                "WHEN DATEPART(weekday, GETDATE()) = 3 THEN Tue " +
                                                "WHEN DATEPART(weekday, GETDATE()) = 4 THEN Wed " +
                                                "WHEN DATEPART(weekday, GETDATE()) = 5 THEN Thu " +
                                                "WHEN DATEPART(weekday, GETDATE()) = 6 THEN Fri " +
                                                "WHEN DATEPART(weekday, GETDATE()) = 7 THEN Sat END = 'True')";

                conn.ConnectionString = strConnQuest;

                SqlCommand cmd = new SqlCommand(strSelect, conn);
                SqlDataReader dataReader = null;

                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    temp = "error1: " + ex.ToString();
                }

                try
                {
                    dataReader = cmd.ExecuteReader();
                }
                catch (Exception ex)
                {
                    temp = "error2: " + ex.ToString();
                }
                try
                {
                    if (dataReader.HasRows)
                    {
                        while (dataReader.Read())
                        {
                            strActiveSchedules = strActiveSchedules + dataReader.GetValue(0).ToString() + ",";
                        }
                        // schedulePresent is set only after all rows are read, so a read failure
                        // midway leaves it false and activeSchedules empty.
                        schedulePresent = true;
                        activeSchedules = strActiveSchedules.TrimEnd(',').Split(',');
                    }
                }
                catch (Exception ex)
                {
                    temp = "error2: " + ex.ToString();
                }
                finally
                {
                    cmd.Dispose();
                    conn.Dispose();
                    if (dataReader != null)
                    {
                        dataReader.Dispose();
                    }
                }
            }
            return schedulePresent;
        }

        /// <summary>
        /// Brings LocalPorts in line with the serial ports the machine reports. Names missing from
        /// the table are inserted, and rows whose name is no longer reported are deleted. Names are
        /// matched by exact, case-sensitive string comparison after portsInDB trims the stored
        /// values. Each insert or delete uses its own connection, and errors are appended to temp,
        /// which is returned; Main ignores that value.
        /// </summary>
        private string UpdatePortsDB()
        {
            string temp = "";
            string strCmd = "";

            //retrieve ports in db
            string[] portsFromDB = portsInDB();


            //add ports if not in db
            string[] AllPorts = SerialPort.GetPortNames();
            foreach(string port in AllPorts)
            {
                bool add = true;
                for(int i = 0; i < portsFromDB.Length; i++)
                {
                    if(portsFromDB[i] == port)
                    {
                        add = false;
                        break;
                    }
                }
                if (add == true)
                {
                    // The new SerialPort is only constructed, never opened. It is used to read the
                    // default BaudRate and DataBits, which are 9600 and 8 in .NET, for the
                    // inserted row.
                    SerialPort newPort = new SerialPort(port);
                    SqlConnection conn = new SqlConnection();
                    using (conn)
                    {
                        conn.ConnectionString = strConnQuest;
                        // Every other column gets a fixed value, including 'True' for InOnly,
                        // OutOnly and DisableFlag, so each newly found port is stored with those
                        // flags set.
                        strCmd = "INSERT INTO LocalPorts(PortName, Baud, DataBits, Parity, StopBits, Modem, ModemString, GatType," +
                        "LocalPhone, InOnly, OutOnly, DisableFlag)" +
                        "VALUES(@PortName, @Baud, @DataBits,'N', '1', 'False', '', '20', '','True','True','True')";

                        SqlCommand cmd = new SqlCommand(strCmd, conn);
                        cmd.Parameters.AddWithValue("@PortName", newPort.PortName);
                        cmd.Parameters.AddWithValue("@Baud", newPort.BaudRate.ToString());
                        cmd.Parameters.AddWithValue("@DataBits", newPort.DataBits.ToString());
                        try
                        {
                            conn.Open();
                        }
                        catch (Exception ex)
                        {
                            temp = temp + "Error1: " + ex.ToString();
                        }
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            temp = temp + "Error2: " + ex.ToString();
                        }
                        finally
                        {
                            cmd.Dispose();
                            conn.Dispose();
                        }
                    }
                }
            }

            //remove ports if removed from list
            foreach (string port in portsFromDB)
            {
                bool remove = true;
                // GetPortNames is queried again here rather than reusing AllPorts, so the current
                // list at this moment decides what counts as present.
                for (int i = 0; i < SerialPort.GetPortNames().Length; i++)
                {
                    if (port == SerialPort.GetPortNames()[i])
                    {
                        remove = false;
                        break;
                    }
                }
                if (remove == true)
                {
                    SqlConnection conn = new SqlConnection();
                    using (conn)
                    {
                        conn.ConnectionString = strConnQuest;
                        strCmd = "DELETE FROM LocalPorts WHERE PortName = @PortName";

                        SqlCommand cmd = new SqlCommand(strCmd, conn);
                        cmd.Parameters.AddWithValue("@PortName", port);
                        try
                        {
                            conn.Open();
                        }
                        catch (Exception ex)
                        {
                            temp = temp + "Error1: " + ex.ToString();
                        }
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            temp = temp + "Error2: " + ex.ToString();
                        }
                        finally
                        {
                            cmd.Dispose();
                            conn.Dispose();
                        }
                    }
                }
            }
            return temp;
        }

        /// <summary>
        /// Returns the trimmed PortName of every LocalPorts row with an ID above zero. The names
        /// are joined with '^' and split, so no rows, or a failed query, yield one empty-string
        /// element rather than an empty array.
        /// </summary>
        private string[] portsInDB()
        {
            string temp = "";
            string strPorts = "";
            string strSelectPorts = "";
            strSelectPorts = "SELECT  PortName FROM LocalPorts WHERE ID > 0";

            SqlConnection conn = new SqlConnection();
            using(conn)
            {
                conn.ConnectionString = strConnQuest;

                SqlCommand cmd = new SqlCommand(strSelectPorts,conn);
                SqlDataReader dataReader = null;

                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    temp = "error1: " + ex.ToString();
                }

                try
                {
                    dataReader = cmd.ExecuteReader();
                }
                catch (Exception ex)
                {
                    temp = "error1: " + ex.ToString();
                }
                try
                {
                    if (dataReader.HasRows)
                    {
                        while (dataReader.Read())
                        {
                            // Trim strips surrounding whitespace from the stored names so that
                            // they compare equal to the names GetPortNames returns.
                            strPorts = strPorts + Convert.ToString(dataReader.GetValue(0)).Trim() + "^";
                        }
                    }
                }
                catch (Exception ex)
                {
                    temp = "error2: " + ex.ToString();
                }
                finally
                {
                    conn.Dispose();
                    if (dataReader != null)
                    {
                        dataReader.Dispose();
                    }
                }
            }
            return strPorts.TrimEnd('^').Split('^');
        }

    }
}
