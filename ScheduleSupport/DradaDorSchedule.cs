/*
 * Serves XML requests for schedule rows in a SQL Server Schedules table, dispatching on the "op"
 * attribute of the incoming element. processDradaDorSchedule copies the request into the schedule
 * field. It then routes "get" to getSchedules, "change" to changeSchedule, "add" to addSchedule
 * and "remove" to removeSchedule, and returns the resulting element. Column values travel as child
 * elements (int, str, abstime, bool), each carrying a "name" that matches a column and a "value".
 * Failures are not thrown to the caller but appended as "err" elements with a "display" text. A
 * successful removal also calls DradadorScheduledPoint.clearScheduleFromPoints for each deleted
 * ID.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace ScheduleSupport
{
    class DradaDorSchedule
    {
        /// <summary>
        /// Working element: each processDradaDorSchedule call replaces it with a copy of its input,
        /// and the method returns whatever it holds at the end.
        /// </summary>
        public XElement schedule = new XElement("schedule");
        /// <summary>
        /// The argument is ignored; every method takes the connection string as its own parameter
        /// instead.
        /// </summary>
        public DradaDorSchedule(string sqlConnection)
        { }
        public XElement processDradaDorSchedule(XElement inScheduleDoc, string strDradaDorDbConn)
        {
            XElement err = new XElement("err");
            // The XElement copy constructor makes a deep copy, so the edits made below never touch
            // the caller's element.
            schedule = new XElement(inScheduleDoc);

            string tempop;
            try
            {
                // Attribute returns null when "op" is absent, so reading Value throws and the
                // catch returns the copy with an err element.
                tempop = schedule.Attribute("op").Value;
            }
            catch (Exception e)
            {
                err.Add(new XAttribute("display", "The xml is missing an 'op' attribute " + e.Message));
                schedule.Add(err);
                return schedule;
            }

            // Matching is case-insensitive; an op outside these four cases falls through and the
            // unchanged copy is returned.
            switch (tempop.ToLower())
            {
                case "get":
                    {
                        // The XPath "*[@name='ID']" looks only at direct children, so the request
                        // must carry its ID element at the top level.
                        int id = Convert.ToInt32(schedule.XPathSelectElement("*[@name='ID']").Attribute("value").Value);
                        XDocument got = getSchedules(id, strDradaDorDbConn);
                        // A negative ID returns the whole document with every schedule. Otherwise
                        // only the first ref element is returned, or the root when there is none,
                        // for example when no row matched or only an err was added.
                        schedule = id < 0 ? got.Root : got.XPathSelectElement("//*[@of='/schedule']") ?? got.Root;

                        break;
                    }
                case "change":
                    {
                        // changeSchedule edits the schedule element in place, so its return value
                        // is not needed here.
                        changeSchedule(schedule, strDradaDorDbConn);

                        break;
                    }
                case "add":
                    {
                        // addSchedule writes the new identity value into the ID child of schedule
                        // in place.
                        addSchedule(schedule, strDradaDorDbConn);

                        break;
                    }
                case "remove":
                    {
                        var removed = removeSchedule(schedule, strDradaDorDbConn);
                        // removeSchedule returns either a comma-separated ID list or text starting
                        // with "Error". For example, "12,13" yields ["12","13"], while an empty
                        // string yields no entries and falls to the else branch.
                        var rslt = removed.StartsWith("Error") ? new string[0] : removed.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        if (rslt.Length > 0)
                        {
                            // Removes all child content but keeps the root's own attributes such
                            // as "op". Only the deleted IDs are reported back.
                            schedule.Descendants().Remove();

                            for (int x = 0; x < rslt.Length; x++)
                            {
                                try
                                {
                                    schedule.Add(new XElement("int",
                                                new XAttribute("value", rslt[x]),
                                                new XAttribute("name", "ID")
                                                ));
                                    // The bool result is ignored, and any exception from the
                                    // conversion or the call is swallowed, so the loop continues
                                    // with the next ID.
                                    new DradadorScheduledPoint(strDradaDorDbConn).clearScheduleFromPoints(Convert.ToInt32(rslt[x]), strDradaDorDbConn);
                                }
                                catch
                                { }
                            }
                        }
                        else
                        {
                            // Reached both when no row matched and when removeSchedule reported an
                            // error.
                            err.Add(new XAttribute("display", "The Schedule was not deleted, please see your system administrator for help."));
                            schedule.Add(err);
                        }
                        break;
                    }
            }
            
            return schedule;
        }
        /// <summary>
        /// Reads Schedules rows into a document whose obj root holds one "list" of "ref" elements,
        /// one per row, plus any err elements. A negative id selects every row with ID &gt; 0.
        /// </summary>
        public XDocument getSchedules(int id, string strDradaDorDbConn)
        {
            string strSQLStmnt = "";
            if (id < 0)
            {
                strSQLStmnt = "USE DradaDor SELECT ID, Description, SiteID, SiteScheduleID,  StartDateTime, EndDateTime, SeriesID, IsHoliday, IsActive, EveryMo, EveryTu, EveryWe, EveryTh, EveryFr, EverySa, EverySu FROM Schedules WHERE ID > 0";
            }
            else
            {
                // id is an int, so the concatenation can only append a number.
                strSQLStmnt = "USE DradaDor SELECT ID, Description, SiteID, SiteScheduleID,  StartDateTime, EndDateTime, SeriesID, IsHoliday, IsActive, EveryMo, EveryTu, EveryWe, EveryTh, EveryFr, EverySa, EverySu FROM Schedules WHERE ID = " + id;
            }
            SqlDataReader reader = null;
            XDocument output = new XDocument();
            XElement err = new XElement("err");
            // Replaces the empty document created above; both errors and the list are added under
            // this root.
            output = XDocument.Parse("<obj href='http://inetsupevisor/schedule'/>");
            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = strDradaDorDbConn;
                SqlCommand command = new SqlCommand(strSQLStmnt, conn);
                try
                {
                    conn.Open();
                    reader = command.ExecuteReader();
                }
                catch (Exception error)
                {
                    // Error1 marks a failure to open the connection or run the query.
                    err = new XElement("err", new XAttribute("display", "Error1: " + error.Message));
                    output.Document.Root.Add(err);
                }

                try
                {
                    // With no rows, no list element is added, so the root is returned without
                    // children unless an error was recorded.
                    if (reader.HasRows)
                    {
                        XElement list1 = new XElement("list",
                                        new XAttribute("name", "schedule"),
                                        new XAttribute("displayName", "Schedules"));
                        while (reader.Read())
                        {
                            // Columns are read by position in the SELECT order: 0 ID, 1
                            // Description, 2 SiteID, 3 SiteScheduleID, 4 StartDateTime, 5
                            // EndDateTime. The ref's "name" is the ID and its "displayName" is the
                            // description.
                            XElement level1 = new XElement("ref",
                                              new XAttribute("of", "/schedule"),
                                              new XAttribute("name", reader.GetValue(0).ToString()),
                                              new XAttribute("displayName", reader.GetValue(1).ToString()),
                                              new XElement("int",
                                                        new XAttribute("value", reader.GetValue(0).ToString()),
                                                        new XAttribute("name", "ID")),
                                              new XElement("str",
                                                        new XAttribute("value", reader.GetValue(1).ToString()),
                                                        new XAttribute("name", "Description")
                                                        ),
                                              new XElement("int",
                                                        new XAttribute("value", reader.GetValue(2).ToString()),
                                                        new XAttribute("name", "SiteID")
                                                        ),
                                              new XElement("int",
                                                        new XAttribute("value", reader.GetValue(3).ToString()),
                                                        new XAttribute("name", "SiteScheduleID")
                                                        ),
                                              new XElement("abstime",
                                                        new XAttribute("value", reader.GetValue(4).ToString()),
                                                        new XAttribute("name", "StartDateTime")
                                                        ),
                                              new XElement("abstime",
                                                        new XAttribute("value", reader.GetValue(5).ToString()),
                                                        new XAttribute("name", "EndDateTime")
                                                        ));
                            // The raw value is passed without ToString; the XAttribute constructor
                            // converts it to text itself.
                            level1.Add(new XElement("int",
                                        new XAttribute("name", "SeriesID"),
                                        new XAttribute("value", reader.GetValue(6))));
                            // Indexes 7 to 15 cover IsHoliday, IsActive and the seven EveryXx day
                            // flags. That gives nine bool elements, each named after its column
                            // via GetName.
                            for (int x = 7; x < reader.FieldCount; x++)
                            {
                                level1.Add(new XElement("bool",
                                                new XAttribute("value", reader.GetValue(x).ToString()),
                                                new XAttribute("name", reader.GetName(x))
                                                ));
                            }

                            list1.Add(level1);
                        }

                        output.Document.Root.Add(list1);
                    }
                }
                catch (Exception error)
                {
                    // Error2 marks a failure while reading rows or building the elements.
                    err = new XElement("err", new XAttribute("display", "Error2: " + error.Message));
                    output.Document.Root.Add(err);
                }
                finally
                {
                    // Any exception during cleanup is ignored; the using block also disposes the
                    // connection.
                    try
                    {
                        if (reader != null)
                        {
                            reader.Dispose();
                        }
                        command.Dispose();
                        conn.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            return output;
        }
        /// <summary>
        /// Runs one UPDATE for each element marked update='true', setting the column named by that
        /// element's "name" to its "value". Failures are recorded as err elements on sch.
        /// </summary>
        public XElement changeSchedule(XElement sch, string strDradaDorDbConn)
        {
            XElement err = new XElement("err");
            using (SqlConnection conn = new SqlConnection())
            {
                try
                {
                    // Paths starting with "//" search the whole tree containing sch, not only its
                    // direct children.
                    string id = sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value;
                    // A negative SeriesID limits the update to this row. Otherwise every row
                    // sharing the series is updated; for example, SeriesID 5 gives "WHERE SeriesID
                    // = 5".
                    int seriesId = Convert.ToInt32(sch.XPathSelectElement("//*[@name='SeriesID']").Attribute("value").Value);
                    var updatedChildren = sch.XPathSelectElements("//*[@update='true']");
                    foreach (XElement child in updatedChildren)
                    {

                        string tempvalue = child.Attribute("value").Value;
                        string tempname = child.Attribute("name").Value;
                        // The column name is bracket-quoted with any "]" doubled, and the value is
                        // sent as a parameter.
                        string tempSqlCmd = "USE DradaDor UPDATE Schedules SET [" + tempname.Replace("]", "]]") + "] = @value WHERE ";
                        if (seriesId < 0)
                        {
                            tempSqlCmd += "ID = @id";
                        }
                        else
                        {
                            tempSqlCmd += "SeriesID = " + seriesId.ToString();
                        }
                        // The connection string is set again on each pass because the finally
                        // block disposes the connection after every update.
                        conn.ConnectionString = strDradaDorDbConn;
                        SqlCommand command = new SqlCommand(tempSqlCmd, conn);
                        command.Parameters.AddWithValue("@value", tempvalue);
                        command.Parameters.AddWithValue("@id", id);
                        try
                        {
                            conn.Open();
                            command.ExecuteNonQuery();
                            // Marking the element as no longer pending means a resent document
                            // will not apply the same change again.
                            child.Attribute("update").Value = "false";
                            sch.XPathSelectElement("//*[@name='" + tempname + "']").ReplaceWith(child);
                        }
                        catch (Exception error)
                        {
                            // A failure on one field adds an err element and the loop moves on to
                            // the remaining fields.
                            err = new XElement("err", new XAttribute("display", "Error1: " + error.Message));
                            sch.Add(err);
                        }
                        finally
                        {
                            conn.Dispose();
                            command.Dispose();
                        }
                    }
                }
                catch (Exception error)
                {
                    // Error2 covers a missing ID or SeriesID element, a non-numeric SeriesID, or a
                    // marked element lacking a value or name attribute. Each of these stops all
                    // updates.
                    err = new XElement("err", new XAttribute("display", "Error2: " + error.Message));
                    sch.Add(err);
                }
            }
            return sch;
        }
        /// <summary>
        /// Builds one INSERT from every descendant except the ID element. It then reads back the
        /// new identity value and stores it in the ID element of sch.
        /// </summary>
        public XElement addSchedule(XElement sch, string strDradaDorDbConn)
        {
            XElement err = new XElement("err");
            using (SqlConnection conn = new SqlConnection())
            {
                try
                {
                    string newId = "";
                    // Each loop pass inserts its column and parameter at the front of the empty
                    // lists. For Description then SiteID, the text becomes
                    // "Schedules([SiteID],[Description],) VALUES(@p1,@p0,)", so columns and
                    // parameters still pair up in reverse order.
                    string tempSqlCmd = "USE DradaDor INSERT INTO Schedules() VALUES() SELECT @@IDENTITY AS ID";
                    List<string> values = new List<string>();

                    // Every descendant must carry a name attribute; otherwise reading Value throws
                    // and the whole insert ends in Error2.
                    var newChildren = sch.Descendants().Where(obj => obj.Attribute("name").Value != "ID");
                    foreach (XElement child in newChildren)
                    {
                        tempSqlCmd = tempSqlCmd.Replace("Schedules(", "Schedules([" + child.Attribute("name").Value.Replace("]", "]]") + "],");
                        tempSqlCmd = tempSqlCmd.Replace("VALUES(", "VALUES(@p" + values.Count.ToString() + ",");
                        values.Add(child.Attribute("value").Value);
                    }
                    // Drops the trailing comma left by the last pass, for example
                    // "[Description],)" becomes "[Description])".
                    tempSqlCmd = tempSqlCmd.Replace(",)", ")");
                    conn.ConnectionString = strDradaDorDbConn;
                    {
                        SqlCommand command = new SqlCommand(tempSqlCmd, conn);
                        for (int x = 0; x < values.Count; x++)
                        {
                            // Parameter @pN holds the value of the Nth descendant processed,
                            // matching the names written into the VALUES list above.
                            command.Parameters.AddWithValue("@p" + x.ToString(), values[x]);
                        }
                        {
                            SqlDataReader reader = null;
                            try
                            {
                                conn.Open();
                                reader = command.ExecuteReader();
                                // The trailing SELECT @@IDENTITY yields one row whose first column
                                // is the generated ID.
                                reader.Read();
                                newId = reader.GetValue(0).ToString();
                                // This requires an element named ID in sch; without one, the write
                                // throws and is reported as Error1.
                                sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value = newId;
                            }
                            catch (Exception error)
                            {
                                err = new XElement("err", new XAttribute("display", "Error1: " + error.Message));
                                sch.Add(err);
                            }
                            finally
                            {
                                conn.Dispose();
                                command.Dispose();
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    err = new XElement("err", new XAttribute("display", "Error2: " + error.Message));
                    sch.Add(err);
                }
            }
            return sch;
        }
        /// <summary>
        /// Deletes the schedule, or its whole series when SeriesID is not negative, and returns the
        /// deleted IDs joined by commas. On failure it returns text starting with "Error: ", which
        /// is the prefix processDradaDorSchedule checks for.
        /// </summary>
        public string removeSchedule(XElement sch, string strDradaDorDbConn)
        {
            string output = "";
            using (SqlConnection conn = new SqlConnection())
            {
                try
                {
                    string id = sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value;
                    int seriesId = Convert.ToInt32(sch.XPathSelectElement("//*[@name='SeriesID']").Attribute("value").Value);
                    // OUTPUT deleted.ID makes the DELETE return one row per removed schedule, read
                    // below through a data reader.
                    string tempSqlCmd = "USE DradaDor DELETE FROM Schedules OUTPUT deleted.ID WHERE ";
                    if (seriesId < 0)
                    {
                        tempSqlCmd += "ID = @id";
                    }
                    else
                    {
                        // The same series rule as changeSchedule: a non-negative SeriesID deletes
                        // every schedule in that series.
                        tempSqlCmd += "SeriesID = " + seriesId.ToString();
                    }
                    conn.ConnectionString = strDradaDorDbConn;
                    SqlCommand command = new SqlCommand(tempSqlCmd, conn);
                    command.Parameters.AddWithValue("@id", id);
                    SqlDataReader reader = null;
                    try
                    {
                        conn.Open();
                        reader = command.ExecuteReader();
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // Rows 12 and 13 build "12,13,", which the TrimEnd below turns
                                // into "12,13"; no rows leave an empty string.
                                output += reader.GetValue(0).ToString() + ",";
                            }
                        }

                        output = output.TrimEnd(',');
                    }
                    catch (Exception error)
                    {
                        output = "Error: " + error.Message;
                    }
                    finally
                    {
                        if (reader != null)
                        {
                            reader.Close();
                            reader.Dispose();
                        }
                        conn.Close();
                        conn.Dispose();
                        command.Dispose();
                    }
                }
                catch (Exception error)
                {
                    // The outer catch covers a missing ID or SeriesID element and a non-numeric
                    // SeriesID.
                    output = "Error: " + error.Message;
                }
            }
            return output;
        }
    }
}
