/*
 * Serves XML requests for rows of a Points table, where each point has fifteen slot columns
 * Schedule1ID to Schedule15ID holding schedule IDs. processDradaDorScheduledPoint copies the
 * request into the scheduledPoint field and dispatches on its "op" attribute: "get", "getall" or
 * "change". For "getall" it loads the point, fetches each schedule referenced by a non-zero slot
 * through DradaDorSchedule, and appends the lists returned by
 * DradaDorOverride.getOverridesByPointID and DradaDorHoliday.getHolidays. clearScheduleFromPoints
 * resets to 0 every slot that refers to a given schedule; DradaDorSchedule calls it after a
 * removal. Failures are returned as err elements, or as false from clearScheduleFromPoints.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace ScheduleSupport
{
    class DradadorScheduledPoint
    {
        /// <summary>
        /// Working element: each processDradaDorScheduledPoint call replaces it with a copy of its
        /// input and returns it.
        /// </summary>
        public XElement scheduledPoint = new XElement("scheduledPoint");
        /// <summary>
        /// The argument is ignored; each method takes the connection string as a parameter.
        /// </summary>
        public DradadorScheduledPoint(string sqlConnection)
        { }
        public XElement processDradaDorScheduledPoint(XElement inScheduleDoc, string strDradaDorDbConn)
        {
            XElement err = new XElement("err");
            // Deep copy, so the caller's element is left unchanged.
            scheduledPoint = new XElement(inScheduleDoc);

            string tempop;
            try
            {
                // A missing "op" makes Attribute return null; reading Value then throws and the
                // catch returns an err element.
                tempop = scheduledPoint.Attribute("op").Value;
            }
            catch (Exception e)
            {
                err.Add(new XAttribute("display", "The xml is missing an 'op' attribute " + e.Message));
                scheduledPoint.Add(err);
                return scheduledPoint;
            }

            // Case-insensitive; any other op returns the copy unchanged.
            switch (tempop.ToLower())
            {
                case "get":
                    {
                        // The ID must be a direct child. The result is the first ref element
                        // found, or the document root when none exists, for example when no row
                        // matched.
                        XDocument got = getScheduledPoints(Convert.ToInt32(scheduledPoint.XPathSelectElement("*[@name='ID']").Attribute("value").Value), strDradaDorDbConn);
                        scheduledPoint = got.XPathSelectElement("//*[@of='/scheduledPoint']") ?? got.Root;
                        break;
                    }
                case "getall":
                    {
                        XDocument got = getScheduledPoints(Convert.ToInt32(scheduledPoint.XPathSelectElement("*[@name='ID']").Attribute("value").Value), strDradaDorDbConn);
                        scheduledPoint = got.XPathSelectElement("//*[@of='/scheduledPoint']");
                        // When no point was found, the root is returned with any err element and
                        // no schedule, override or holiday lists.
                        if (scheduledPoint == null) { scheduledPoint = got.Root; break; }
                        // The slot columns arrive as bool elements whose value is a schedule ID. A
                        // value of "0" marks an empty slot, which is what clearScheduleFromPoints
                        // writes.
                        var boolChildren = scheduledPoint.Descendants().Where(obj => obj.Name.LocalName == "bool" && obj.Attribute("value").Value != "0");

                        XElement scheduleChildren = new XElement("list",
                                                            new XAttribute("name", "schedule"),
                                                            new XAttribute("displayName", "Schedules"));
                        foreach (XElement obj in boolChildren)
                        {
                            // Builds a request in the shape processDradaDorSchedule expects: op
                            // "get" with a direct int child named ID carrying the slot's value.
                            XElement childScheduleDoc = new XElement("ref",
                                       new XAttribute("of", "/schedule"),
                                       new XAttribute("displayName", ""),
                                       new XAttribute("op", "get"),
                                       new XElement("int",
                                                    new XAttribute("value", obj.Attribute("value").Value),
                                                    new XAttribute("name", "ID")
                                                    ));
                            // For a schedule ID that matches no row, processDradaDorSchedule hands
                            // back its document root instead of a ref, and that root is what gets
                            // added here.
                            XElement newSchedules = new DradaDorSchedule(strDradaDorDbConn).processDradaDorSchedule(childScheduleDoc, strDradaDorDbConn);
                            if (newSchedules != null)
                            {
                                scheduleChildren.Add(newSchedules);
                            }

                        }

                        scheduledPoint.Add(scheduleChildren);
                        // The first int child is the point's ID, because getScheduledPoints adds
                        // the ID element before any other int.
                        XDocument newOverrideChildren = new DradaDorOverride(strDradaDorDbConn).getOverridesByPointID(Convert.ToInt32(scheduledPoint.Element("int").Attribute("value").Value), strDradaDorDbConn);
                        if (newOverrideChildren != null)
                        {
                            // When the returned document has no list, Element returns null and Add
                            // ignores null content.
                            scheduledPoint.Add(newOverrideChildren.Root.Element("list"));
                        }

                        // Passes -1 as the id and appends only the first list element of the
                        // returned document.
                        XDocument newHolidayChildren = new DradaDorHoliday(strDradaDorDbConn).getHolidays(-1, strDradaDorDbConn);
                        if (newHolidayChildren != null)
                        {
                            scheduledPoint.Add(newHolidayChildren.Root.Element("list"));
                        }
                        break;
                    }
                case "change":
                    {
                        // changeScheduledPoint edits scheduledPoint in place.
                        changeScheduledPoint(scheduledPoint, strDradaDorDbConn);
                        break;
                    }
            }
            
            return scheduledPoint;
        }
        /// <summary>
        /// Reads Points rows into a document whose obj root holds one list of ref elements plus any
        /// err elements. A negative id selects every point whose EnableScheduling is 'TRUE'.
        /// </summary>
        public XDocument getScheduledPoints(int id, string strDradaDorDbConn)
        {
            string strSQLStmnt = "";
            if (id < 0)
            {
                strSQLStmnt = "USE DradaDor SELECT ID, LogicName, Schedule1ID, Schedule2ID, Schedule3ID, Schedule4ID, Schedule5ID, Schedule6ID, Schedule7ID, Schedule8ID, Schedule9ID, Schedule10ID, Schedule11ID, Schedule12ID, Schedule13ID, Schedule14ID, Schedule15ID FROM Points WHERE EnableScheduling = 'TRUE'";
            }
            else
            {
                strSQLStmnt = "USE DradaDor SELECT ID, LogicName, Schedule1ID, Schedule2ID, Schedule3ID, Schedule4ID, Schedule5ID, Schedule6ID, Schedule7ID, Schedule8ID, Schedule9ID, Schedule10ID, Schedule11ID, Schedule12ID, Schedule13ID, Schedule14ID, Schedule15ID FROM Points WHERE ID = " + id;
            }
            SqlDataReader reader = null;
            XDocument output = new XDocument();
            XElement err = new XElement("err");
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
                    if (reader.HasRows)
                    {
                        XElement list1 = new XElement("list",
                                        new XAttribute("name", "scheduledPoint"),
                                        new XAttribute("displayName", "Scheduled Points"));
                        while (reader.Read())
                        {
                            // The display name joins ID and LogicName, so ID 7 with LogicName "X"
                            // shows as "7 - X"; the ref's name is the ID.
                            XElement level1 = new XElement("ref",
                                              new XAttribute("of", "/scheduledPoint"),
                                              new XAttribute("displayName", reader.GetValue(0).ToString() + " - " + reader.GetValue(1).ToString()),
                                              new XAttribute("name", reader.GetValue(0).ToString()),
                                              new XElement("int",
                                                        new XAttribute("value", reader.GetValue(0).ToString()),
                                                        new XAttribute("name", "ID")),
                                              new XElement("str",
                                                        new XAttribute("value", reader.GetValue(1).ToString()),
                                                        new XAttribute("name", "LogicName")
                                                        ));
                            // Indexes 2 to 16 are the fifteen slot columns. Each becomes a bool
                            // element named after its column, such as Schedule3ID, whose value is
                            // the schedule ID stored there.
                            for (int x = 2; x < reader.FieldCount; x++)
                            {
                                level1.Add(new XElement("bool",
                                                new XAttribute("value", reader.GetValue(x).ToString()),
                                                new XAttribute("name", reader.GetName(x))
                                                ));
                            }

                            list1.Add(level1);
                        }

                        // No list is added when the query returned no rows.
                        output.Document.Root.Add(list1);
                    }
                }
                catch (Exception error)
                {
                    // Error2 marks a failure while reading rows or building elements.
                    err = new XElement("err", new XAttribute("display", "Error2: " + error.Message));
                    output.Document.Root.Add(err);
                }
                finally
                {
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
        /// Like changeSchedule but always scoped to a single point: each element marked
        /// update='true' sets the Points column named by it, for example assigning a schedule ID to
        /// Schedule2ID.
        /// </summary>
        public XElement changeScheduledPoint(XElement sch, string strDradaDorDbConn)
        {
            XElement err = new XElement("err");
            string id;
            using (SqlConnection conn = new SqlConnection())
            {
                try
                {
                    id = sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value;
                    var updatedChildren = sch.XPathSelectElements("//*[@update='true']");
                    foreach (XElement child in updatedChildren)
                    {

                        string tempvalue = child.Attribute("value").Value;
                        string tempname = child.Attribute("name").Value;
                        string tempSqlCmd = "USE DradaDor UPDATE Points SET [" + tempname.Replace("]", "]]") + "] = @value WHERE ID = @id";
                        // Set again on each pass because the finally block below disposes the
                        // connection after every update.
                        conn.ConnectionString = strDradaDorDbConn;
                        SqlCommand command = new SqlCommand(tempSqlCmd, conn);
                        command.Parameters.AddWithValue("@value", tempvalue);
                        command.Parameters.AddWithValue("@id", id);
                        try
                        {
                            conn.Open();
                            command.ExecuteNonQuery();
                            // Clearing the flag after a successful update keeps a resent document
                            // from repeating the change.
                            child.Attribute("update").Value = "false";
                            sch.XPathSelectElement("//*[@name='" + tempname + "']").ReplaceWith(child);
                        }
                        catch (Exception error)
                        {
                            // A failing field adds an err element and the loop continues with the
                            // remaining fields.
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
                    // Covers a missing ID element or a marked element lacking a value or name
                    // attribute, which stops all updates.
                    err = new XElement("err", new XAttribute("display", "Error2: " + error.Message));
                    sch.Add(err);
                }
            }
            return sch;
        }
        /// <summary>
        /// Resets every slot column equal to scheduleId to 0, using one open connection for all
        /// fifteen UPDATE statements. It returns true only if the connection opened and every
        /// statement ran.
        /// </summary>
        public bool clearScheduleFromPoints(int scheduleId, string strDradaDorDbConn)
        {
            using (SqlConnection conn = new SqlConnection())
            {
                try
                {
                    conn.ConnectionString = strDradaDorDbConn;
                    try
                    {
                        conn.Open();
                    }
                    catch
                    {
                        // Returning inside the try still runs the outer finally, so the connection
                        // is closed on this path too.
                        return false;
                    }
                    // x runs from 1 to 15, one pass per slot column. For scheduleId 12 the first
                    // statement is "UPDATE Points SET Schedule1ID = 0 WHERE Schedule1ID = 12".
                    for (int x = 1; x < 16; x++)
                    {
                        string SqlCmd = "USE DradaDor UPDATE Points SET Schedule" + x.ToString() + "ID = 0 WHERE Schedule" + x.ToString() + "ID = " + scheduleId.ToString();
                        SqlCommand command = new SqlCommand(SqlCmd, conn);
                        try
                        {
                            command.ExecuteNonQuery();
                        }
                        catch (Exception)
                        {
                            // Stops at the first failing statement; updates already run for
                            // earlier slots are not undone here.
                            return false;
                        }
                        finally
                        {
                            command.Dispose();
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    conn.Close();
                    conn.Dispose();
                }
            }

            return true;
        }
    }
}
