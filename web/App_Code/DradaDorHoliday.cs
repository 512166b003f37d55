/*
 * Turns XML holiday requests into SQL statements against the Holidays table and answers in the
 * same element format. processDradaDorHoliday copies the incoming element into the shared holiday
 * field, reads its op attribute and hands the copy to getHolidays, changeHoliday, addHoliday or
 * removeHoliday. Those methods find child elements by their name attribute (ID, SeriesID or a
 * column name), run a statement on the connInetSchedules connection, log changes through
 * qGenerics.LogThis, and write results or err elements back into the same element. Most database
 * failures are caught and reported as err elements or an "Error:" string.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Web;
using System.Web.Configuration;
using System.Web.Services;

public class DradaDorHoliday
{

    /// <summary>
    /// Holds the element being processed; each processDradaDorHoliday call replaces it, so it
    /// reflects only the latest call on this instance.
    /// </summary>
    public XElement holiday = new XElement("holiday");

    public DradaDorHoliday()
    {
    }

    /// <summary>
    /// Returns the updated copy rather than the caller's element. Change and add edit that copy in
    /// place, so their return values are not needed here. An op other than get, change, add or
    /// remove (compared without case) leaves the copy unchanged.
    /// </summary>
    public XElement processDradaDorHoliday(XElement inScheduleDoc)
    {
        XElement err = new XElement("err");

        // Copying detaches the element from the caller's tree, so the '//' XPath queries in the
        // helper methods search only this holiday.
        holiday = new XElement(inScheduleDoc);


        String op = "get";

        try
        {
            // A missing op attribute makes Attribute return null, so .Value throws and the catch
            // reports it; the initial "get" value is therefore always replaced or unused.
            op = holiday.Attribute("op").Value;
        }
        catch (Exception e)
        {
            err.Add(new XAttribute("display", "The xml is missing an 'op' attribute " + e.Message));
            holiday.Add(err);

            return holiday;
        }
        
        switch (op.ToLower())
        {
            case "get":
                // An ID below zero asks getHolidays for every holiday. A missing or non-numeric ID
                // throws here and is not caught in this method.
                XDocument got = getHolidays(Convert.ToInt32(holiday.XPathSelectElement("*[@name='ID']").Attribute("value").Value));
                // Takes the first holiday ref from the result. When the query found no rows or
                // failed, the bare obj root, with any err children, is returned instead. Example:
                // ID 5 with a matching row yields that row's ref element.
                holiday = got.XPathSelectElement("//*[@of='/holiday']") ?? got.Root;
                break;
            case "change":
                {
                
                    changeHoliday(holiday);
                }
                break;
            case "add":
                {
                    addHoliday(holiday);
                }
                break;
            case "remove":
            {
                String removed = removeHoliday(holiday);
                // removeHoliday returns comma-separated deleted IDs, an "Error: ..." message, or
                // an empty string when nothing matched; the last two both give an empty list.
                // Example: "12,13" becomes two entries.
                String[] idlist = removed.StartsWith("Error") ? new String[0] : removed.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (idlist.Length > 0)
                {
                    // Replaces the request's fields with one int ID element per deleted row, so a
                    // series delete reports every removed ID.
                    holiday.Descendants().Remove();

                    for (int x = 0; x < idlist.Length; x++)
                    {
                        holiday.Add(new XElement("int", new XAttribute("value", idlist[x]), new XAttribute("name", "ID")));
                    }
                }
                else
                {
                    err.Add(new XAttribute("display", "The Holiday was not deleted, please see your system administrator for help."));
                    holiday.Add(err);
                }
            }
                break;
            default:
                break;
        }



        return holiday;

    }

    /// <summary>
    /// Builds a new obj root holding a list of ref entries. A negative id returns every row with ID
    /// above zero, sorted by name; any other id returns at most that one row. Problems are added to
    /// the root as err elements.
    /// </summary>
    public XDocument getHolidays(Int32 id)
    {
        String sqlline = "";

        if (id < 0)
        {
            sqlline = "USE DradaDor SELECT ID, HolidayName, HolidayDate, StartDate, EndDate, SeriesID FROM Holidays WHERE ID > 0  ORDER BY HolidayName";
        }
        else
        {
            sqlline = "USE DradaDor SELECT ID, HolidayName, HolidayDate, StartDate, EndDate, SeriesID FROM Holidays WHERE ID = " + id.ToString();
        }
        SqlDataReader SQLreader = null;
        XDocument outDoc = new XDocument();
        XElement err = new XElement("err");
        outDoc = XDocument.Parse("<obj href='http://inetsupevisor/schedule'/>");
        using (SqlConnection connSQL = new SqlConnection())
        {
            connSQL.ConnectionString = ConfigurationManager.AppSettings["connInetSchedules"];
            SqlCommand commSQL = new SqlCommand(sqlline, connSQL);

            try
            {
                connSQL.Open();
                SQLreader = commSQL.ExecuteReader();
            }
            catch (Exception e)
            {


                // If opening or executing fails, SQLreader stays null, so the HasRows check below
                // throws as well, and an Error2 err follows this Error1.
                err = new XElement("err", new XAttribute("display", "Error1: " + e.Message));
                outDoc.Document.Root.Add(err);

            }

            try
            {
                // No rows means no list element is added, which processDradaDorHoliday then treats
                // as a missing ref.
                if (SQLreader.HasRows)
                {
                    XElement holidayList = new XElement("list", new XAttribute("name", "holiday"), new XAttribute("displayName", "Holidays"));
                    while (SQLreader.Read())
                    {
                        // GetValue indexes follow the SELECT column order: 0 ID, 1 HolidayName, 2
                        // HolidayDate, 3 StartDate, 4 EndDate, 5 SeriesID. Values are written with
                        // ToString, so a NULL column gives an empty value and dates use the
                        // current culture's format.
                        XElement fullReading = new XElement("ref", new XAttribute("of", "/holiday"),
                                                    new XAttribute("displayName", SQLreader.GetValue(1).ToString()),
                                                    new XAttribute("name", SQLreader.GetValue(0).ToString()),
                                                    new XElement("int", new XAttribute("value", SQLreader.GetValue(0).ToString()),
                                                        new XAttribute("name", "ID")),
                                                     new XElement("str", new XAttribute("value", SQLreader.GetValue(1).ToString()),
                                                        new XAttribute("name", "HolidayName")),
                                                     new XElement("abstime", new XAttribute("value", SQLreader.GetValue(2).ToString()),
                                                        new XAttribute("name", "HolidayDate")),
                                                     new XElement("abstime", new XAttribute("value", SQLreader.GetValue(3).ToString()),
                                                        new XAttribute("name", "StartDate")),
                                                     new XElement("abstime", new XAttribute("value", SQLreader.GetValue(4).ToString()),
                                                        new XAttribute("name", "EndDate")),
                                                    new XElement("int", new XAttribute("value", SQLreader.GetValue(5).ToString()),
                                                        new XAttribute("name", "SeriesID")));
                        holidayList.Add(fullReading);
                    }
                    outDoc.Document.Root.Add(holidayList);

                }
            }
            catch (Exception e)
            {

                err = new XElement("err", new XAttribute("display", "Error2: " + e.Message));
                outDoc.Document.Root.Add(err);
            }
            finally
            {
                // Errors during disposal are swallowed so that cleanup failures never reach the
                // caller.
                try
                {
                    if (SQLreader != null)
                    {
                        SQLreader.Dispose();
                    }
                    commSQL.Dispose();
                    connSQL.Dispose();
                }
                catch
                {
                }
            }
        }

        return outDoc;

    }

    /// <summary>
    /// Writes each child marked update='true' to the column named by its name attribute. Returns
    /// sch with those children set to update='false' and any err elements added. The value is sent
    /// as a parameter, while the column name is bracket-quoted with ']' doubled.
    /// </summary>
    public XElement changeHoliday(XElement sch)
    {
        XElement err = new XElement("err");
        using (SqlConnection connSQL = new SqlConnection())
        {
            try
            {
                String id = sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value;
                int seriesID = Convert.ToInt32(sch.XPathSelectElement("//*[@name='SeriesID']").Attribute("value").Value);
                System.Collections.Generic.IEnumerable<XElement> changelist = sch.XPathSelectElements("//*[@update='true']");

                foreach (XElement changeXML in changelist)
                {
                    String changeVal = changeXML.Attribute("value").Value;
                    String changeCol = changeXML.Attribute("name").Value;
                    String sqlline = "USE DradaDor UPDATE Holidays SET [" + changeCol.Replace("]", "]]") + "] = @value WHERE ";

                    // A SeriesID below zero updates only the row with this ID; otherwise every row
                    // in the series gets the new value. Example: SeriesID 4 changes all holidays
                    // with SeriesID 4, whatever their ID.
                    if (seriesID < 0)
                    {
                        sqlline += "ID = @id";
                    }
                    else
                    {
                        sqlline += "SeriesID = " + seriesID.ToString();
                    }

                    // The same connection object is configured and opened again on each pass,
                    // after the previous pass's finally block disposed it.
                    connSQL.ConnectionString = ConfigurationManager.AppSettings["connInetSchedules"];
                    SqlCommand commSQL = new SqlCommand(sqlline, connSQL);
                    commSQL.Parameters.AddWithValue("@value", changeVal);
                    commSQL.Parameters.AddWithValue("@id", id);

                    try
                    {
                        connSQL.Open();
                        commSQL.ExecuteNonQuery();
                        QGenerics.qGenerics s = new QGenerics.qGenerics();
                        // Logging happens only after the update succeeded. A logging failure is
                        // still reported as Error1, even though the row has already changed.
                        s.LogThis(DateTime.UtcNow, "User: " + (new UserInfo()).userName + " changed Holiday: " + id + " Col: " + changeCol + " To:" + changeVal, "Schedule Editor", Convert.ToInt16((new UserInfo()).userId), "InetWeb", (new UserInfo()).ipAddress, ConfigurationManager.AppSettings["connInetLogs"]);


                        // Clearing the flag tells the client that this field is saved; a field
                        // whose update fails keeps update='true'.
                        changeXML.Attribute("update").Value = "false";
                        sch.XPathSelectElement("//*[@name='" + changeCol + "']").ReplaceWith(changeXML);


                    }
                    catch (Exception e)
                    {
                        // A failed field adds an err element, and the loop goes on with the next
                        // field.
                        err = new XElement("err", new XAttribute("display", "Error1: " + e.Message));
                        sch.Add(err);
                    }
                    finally
                    {
                        connSQL.Dispose();
                        commSQL.Dispose();

                    }

                }
            }
            catch (Exception e)
            {

                // A missing ID or SeriesID element, or a SeriesID that is not an integer, ends
                // here before any update runs.
                err = new XElement("err", new XAttribute("display", "Error2: " + e.Message));
                sch.Add(err);

            }
        }
        return sch;
    }

    /// <summary>
    /// Inserts one row built from every descendant except the ID element, then writes the new
    /// identity value into that ID element.
    /// </summary>
    public XElement addHoliday(XElement sch)
    {
        XElement err = new XElement("err");
        using (SqlConnection connSQL = new SqlConnection())
        {
            try
            {
                String id = "";
                String sqlline = "USE DradaDor INSERT INTO Holidays() VALUES() SELECT @@IDENTITY AS ID";
                List<String> addValues = new List<String>();
                // Every descendant needs a name attribute; one without it throws and is reported
                // as Error2.
                System.Collections.Generic.IEnumerable<XElement> addList = sch.Descendants().Where(obj => obj.Attribute("name").Value != "ID");
                foreach (XElement addXML in addList)
                {

                    // Each field is spliced in right after the opening parenthesis, so columns and
                    // parameters are built in reverse order but stay paired. Example: HolidayName
                    // then HolidayDate gives Holidays([HolidayDate],[HolidayName],)
                    // VALUES(@p1,@p0,).
                    sqlline = sqlline.Replace("Holidays(", "Holidays([" + addXML.Attribute("name").Value.Replace("]", "]]") + "],");
                    sqlline = sqlline.Replace("VALUES(", "VALUES(@p" + addValues.Count.ToString() + ",");
                    addValues.Add(addXML.Attribute("value").Value);



                }

                // Removes the trailing commas. With no fields the parentheses stay empty, so the
                // statement fails when executed and gives Error1.
                sqlline = sqlline.Replace(",)", ")");

                connSQL.ConnectionString = ConfigurationManager.AppSettings["connInetSchedules"];
                SqlCommand commSQL = new SqlCommand(sqlline, connSQL);
                for (int p = 0; p < addValues.Count; p++)
                {
                    // All values are passed as strings; SQL Server converts them to the column
                    // types on insert.
                    commSQL.Parameters.AddWithValue("@p" + p.ToString(), addValues[p]);
                }
                SqlDataReader SQLreader = null;
                try
                {
                    connSQL.Open();
                    SQLreader = commSQL.ExecuteReader();
                    // @@IDENTITY is the last identity value generated on this connection, read
                    // from the single row returned by the SELECT.
                    SQLreader.Read();
                    id = SQLreader.GetValue(0).ToString();


                    QGenerics.qGenerics s = new QGenerics.qGenerics();
                    s.LogThis(DateTime.UtcNow, "User: " + (new UserInfo()).userName + " added Holiday: " + id, "Schedule Editor", Convert.ToInt16((new UserInfo()).userId), "InetWeb", (new UserInfo()).ipAddress, ConfigurationManager.AppSettings["connInetLogs"]);


                    // Puts the new key into the request so the client can refer to the added
                    // holiday.
                    sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value = id;



                }
                catch (Exception e)
                {
                    err = new XElement("err", new XAttribute("display", "Error1: " + e.Message));
                    sch.Add(err);

                }
                finally
                {
                    connSQL.Dispose();
                    commSQL.Dispose();
                }




            }
            catch (Exception e)
            {

                err = new XElement("err", new XAttribute("display", "Error2: " + e.Message));
                sch.Add(err);

            }
        }
        return sch;
    }

    /// <summary>
    /// Deletes one holiday or its whole series. Returns the deleted IDs joined by commas, an empty
    /// string when none matched, or "Error: " plus the message on failure; processDradaDorHoliday
    /// relies on that prefix.
    /// </summary>
    public String removeHoliday(XElement sch)
    {
        String returnString = "";


        using (SqlConnection connSQL = new SqlConnection())
        {
            try
            {
                String id = sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value;
                int seriesID = Convert.ToInt32(sch.XPathSelectElement("//*[@name='SeriesID']").Attribute("value").Value);

                // OUTPUT deleted.ID yields one row per removed record. Example: series 9 holding
                // IDs 12 and 13 returns "12,13".
                String sqlline = "USE DradaDor DELETE FROM Holidays OUTPUT deleted.ID WHERE ";

                if (seriesID < 0)
                {
                    sqlline += "ID = @id";
                }
                else
                {
                    sqlline += "SeriesID = " + seriesID.ToString();
                }

                connSQL.ConnectionString = ConfigurationManager.AppSettings["connInetSchedules"];
                SqlCommand commSQL = new SqlCommand(sqlline, connSQL);
                commSQL.Parameters.AddWithValue("@id", id);
                SqlDataReader SQLreader = null;
                try
                {
                    connSQL.Open();
                    SQLreader = commSQL.ExecuteReader();
                    if (SQLreader.HasRows)
                    {

                        while (SQLreader.Read())
                        {

                            returnString += SQLreader.GetValue(0).ToString() + ",";
                            QGenerics.qGenerics s = new QGenerics.qGenerics();
                            // One log entry is written per deleted row, and each names the
                            // requested ID rather than the deleted one.
                            s.LogThis(DateTime.UtcNow, "User: " + (new UserInfo()).userName + " removed Holiday: " + id, "Schedule Editor", Convert.ToInt16((new UserInfo()).userId), "InetWeb", (new UserInfo()).ipAddress, ConfigurationManager.AppSettings["connInetLogs"]);
                        }

                    }
                    // Drops the comma left after the last ID.
                    returnString = returnString.TrimEnd(',');


                }
                catch (Exception e)
                {
                    returnString = "Error: " + e.Message;
                }
                finally
                {
                    if (SQLreader != null)
                    {
                        SQLreader.Close();
                        SQLreader.Dispose();
                    }
                    connSQL.Close();
                    connSQL.Dispose();
                    commSQL.Dispose();

                }
            }
            catch (Exception e)
            {
                returnString = "Error: " + e.Message;


            }
        }
        return returnString;
    }
}
