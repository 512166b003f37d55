/*
 * Turns an XML request element into SQL statements against a Holidays table and returns an XML
 * element describing the result. processDradaDorHoliday copies the incoming element, reads its
 * "op" attribute and hands the copy to getHolidays, changeHoliday, addHoliday or removeHoliday,
 * each of which opens its own SqlConnection from the connection string passed in. Database and
 * parsing failures inside those helpers are reported as "err" child elements with a "display"
 * message rather than thrown. The public holiday field holds the working copy; it is overwritten
 * at the start of every processDradaDorHoliday call, so one instance shares it across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Linq;
using System.Xml.XPath;


namespace ScheduleSupport
{
    class DradaDorHoliday
    {
        /// <summary>
        /// Working copy of the request, reassigned at the start of each processDradaDorHoliday call
        /// and returned from it, so it only reflects the most recent request.
        /// </summary>
        public XElement holiday = new XElement("holiday");

        /// <summary>
        /// The argument is not stored; every operation takes its own connection string parameter
        /// instead.
        /// </summary>
        public DradaDorHoliday(string sqlConnection)
        {
        }

        /// <summary>
        /// The op value is lower-cased before matching, so "GET" and "get" behave alike; an op
        /// matching no case falls through the switch and the copied input is returned unchanged.
        /// </summary>
        public XElement processDradaDorHoliday(XElement inScheduleDoc, string strDradaDorDbConn)
        {
            XElement xeErr = new XElement("err");
            // The XElement copy constructor means the helpers below edit this copy and the
            // caller's element is left as it was.
            holiday = new XElement(inScheduleDoc);
            string strOp = "get";
            try
            {
                // Attribute returns null when "op" is absent, so reading Value throws and the
                // catch below returns the copy with an err child.
                strOp = holiday.Attribute("op").Value;
            }
            catch (Exception ex)
            {
                xeErr.Add(new XAttribute("display", "The xml is missing an 'op' attribute " + ex.Message));
                holiday.Add(xeErr);
                return holiday;
            }

            switch (strOp.ToLower())
            {

                case "get":
                    // This expects a direct child with name 'ID'; a missing child or non-numeric
                    // value throws here, outside any try, so the exception reaches the caller.
                    int intID = Convert.ToInt32(holiday.XPathSelectElement("*[@name='ID']").Attribute("value").Value);
                    XDocument got = getHolidays(intID, strDradaDorDbConn);
                    // A negative ID returns the whole result root holding the list of every
                    // holiday; otherwise the first ref element is returned, falling back to the
                    // root (holding only err elements) when no row matched. For example, ID 7 with
                    // a stored row returns a ref named "7" with six typed children.
                    holiday = intID < 0 ? got.Root : got.XPathSelectElement("//*[@of='/holiday']") ?? got.Root;
                    break;

                case "change":
                    // changeHoliday and addHoliday edit holiday in place and return that same
                    // element, so their return values are not needed here.
                    changeHoliday(holiday, strDradaDorDbConn);
                    break;

                case "add":
                    addHoliday(holiday, strDradaDorDbConn);
                    break;

                case "remove":
                    string strRemoved = removeHoliday(holiday, strDradaDorDbConn);
                    // removeHoliday returns either a comma-separated ID list such as "12,13" or
                    // text starting with "Error"; both the error case and an empty result give
                    // zero IDs and take the err branch.
                    string[] strRemIDs = strRemoved.StartsWith("Error") ? new string[0] : strRemoved.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (strRemIDs.Length > 0)
                    {
                        // Removing all descendants keeps the root element and its attributes, then
                        // one int element per deleted ID is appended; "12,13" yields two int
                        // children named ID with values 12 and 13.
                        holiday.Descendants().Remove();
                        for (int i = 0; i < strRemIDs.Length; i++)
                        {
                            holiday.Add(new XElement("int",
                                new XAttribute("value", strRemIDs[i]),
                                new XAttribute("name", "ID")));
                        }
                    }
                    else
                    {
                        xeErr.Add(new XAttribute("display", "The Holiday was not deleted, please see your system administrator for help."));
                        holiday.Add(xeErr);
                    }
                    break;
            }

            return holiday;
        }


        /// <summary>
        /// A negative id selects every row whose ID is above zero; zero or a positive id selects
        /// the row with exactly that ID.
        /// </summary>
        public XDocument getHolidays(int id, string strDradaDorDbConn)
        {
            string strHoliday;
            if (id < 0)
            {
                strHoliday = "USE DradaDor SELECT ID, HolidayName, HolidayDate, StartDate, EndDate, SeriesID FROM Holidays WHERE ID > 0";
            }else{
                strHoliday = "USE DradaDor SELECT ID, HolidayName, HolidayDate, StartDate, EndDate, SeriesID FROM Holidays WHERE ID = " + id.ToString();
            }
            
            
            SqlDataReader sqlReader = null;
            XDocument xmlHoliday = new XDocument();
            XElement xeErr = new XElement("err");
            // This parsed obj root replaces the empty document created above; the list and any err
            // elements are appended to it.
            xmlHoliday = XDocument.Parse("<obj href='http://inetsupevisor/schedule'/>");
            using (SqlConnection myConnection = new SqlConnection())
            {
                myConnection.ConnectionString = strDradaDorDbConn;
                SqlCommand myCommand = new SqlCommand(strHoliday, myConnection);
                try
                {
                    myConnection.Open();
                    sqlReader = myCommand.ExecuteReader();
                }
                catch (Exception ex)
                {
                    // After this error execution continues into the next try with sqlReader still
                    // null, so reading HasRows throws there and an Error2 entry is appended as
                    // well.
                    xeErr = new XElement("err", new XAttribute("display", "Error1: " + ex.Message));
                    xmlHoliday.Document.Root.Add(xeErr);
                }

                try
                {
                    // When the query returns no rows no list element is added, leaving the root
                    // empty apart from any errors.
                    if (sqlReader.HasRows)
                    {
                        XElement xeList = new XElement("list",
                                    new XAttribute("name", "holiday"),
                                    new XAttribute("displayName", "Holidays"));
                        while (sqlReader.Read())
                        {
                            // Ordinals follow the SELECT order: 0 ID, 1 HolidayName, 2
                            // HolidayDate, 3 StartDate, 4 EndDate, 5 SeriesID. Every value is
                            // rendered with ToString, so dates use the running thread's culture
                            // format and database nulls become empty strings. The ref's name is
                            // the ID and its displayName the holiday name.
                            XElement xeHoliday = new XElement("ref",
                                new XAttribute("of", "/holiday"),
                                new XAttribute("displayName", sqlReader.GetValue(1).ToString()),
                                new XAttribute("name", sqlReader.GetValue(0).ToString()),
                                new XElement("int",
                                    new XAttribute("value", sqlReader.GetValue(0).ToString()),
                                    new XAttribute("name", "ID")),
                                new XElement("str",
                                    new XAttribute("value", sqlReader.GetValue(1).ToString()),
                                    new XAttribute("name", "HolidayName")),
                                new XElement("abstime",
                                    new XAttribute("value", sqlReader.GetValue(2).ToString()),
                                    new XAttribute("name", "HolidayDate")),
                                new XElement("abstime",
                                    new XAttribute("value", sqlReader.GetValue(3).ToString()),
                                    new XAttribute("name", "StartDate")),
                                new XElement("abstime",
                                    new XAttribute("value", sqlReader.GetValue(4).ToString()),
                                    new XAttribute("name", "EndDate")),
                                new XElement("int",
                                    new XAttribute("value", sqlReader.GetValue(5).ToString()),
                                    new XAttribute("name", "SeriesID")));
                            xeList.Add(xeHoliday);
                        }
                        xmlHoliday.Document.Root.Add(xeList);
                    }
                }
                catch (Exception ex)
                {
                    xeErr = new XElement("err", new XAttribute("display", "Error2: " + ex.Message));
                    xmlHoliday.Document.Root.Add(xeErr);
                }
                finally
                {
                    // Exceptions from disposal are ignored; the enclosing using block disposes the
                    // connection again on exit.
                    try
                    {
                        if (sqlReader != null) sqlReader.Dispose();
                        myCommand.Dispose();
                        myConnection.Dispose();
                    }
                    catch { }
                }
            }
            return xmlHoliday;
        }

        public XElement changeHoliday(XElement sch, string strDradaDorDbConn)
        {
            XElement xeErr = new XElement("err");
            using (SqlConnection myConnection = new SqlConnection())
            {
                try
                {
                    // Both lookups use // and so search the whole document containing sch; if
                    // either element is missing the exception lands in the outer catch as Error2
                    // and no update runs.
                    string strID = sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value;
                    int intSeriesID = Convert.ToInt32(sch.XPathSelectElement("//*[@name='SeriesID']").Attribute("value").Value);
                    IEnumerable<XElement> xeUpdate = sch.XPathSelectElements("//*[@update='true']");
                    foreach (XElement xeObj in xeUpdate)
                    {
                        string strUpVal = xeObj.Attribute("value").Value;
                        string strUpField = xeObj.Attribute("name").Value;
                        string strModHoliday =
                            "USE DradaDor UPDATE Holidays SET [" +
                            strUpField.Replace("]", "]]") + "] = @value WHERE ";
                        if (intSeriesID < 0)
                        {
                            strModHoliday += "ID = @ID";
                        }
                        else
                        {
                            strModHoliday += "SeriesID = " + intSeriesID.ToString();
                        }

                        myConnection.ConnectionString = strDradaDorDbConn;
                        SqlCommand myCommand = new SqlCommand(strModHoliday, myConnection);
                        myCommand.Parameters.AddWithValue("@value", strUpVal);
                        // @ID is added on every command but only referenced by the text in the
                        // branch where SeriesID is negative.
                        myCommand.Parameters.AddWithValue("@ID", strID);
                        try
                        {
                            myConnection.Open();
                            myCommand.ExecuteNonQuery();
                            // set the 'update' back to false
                            xeObj.Attribute("update").Value = "false";
                            // replace the 'update' object in the xml (otherwise it's just going to be replaced with itself)
                            sch.XPathSelectElement("//*[@name='" + strUpField + "']").ReplaceWith(xeObj);
                        }
                        catch (Exception ex)
                        {
                            // A failing field adds its own err element and the loop carries on
                            // with the next marked element.
                            xeErr = new XElement("err", new XAttribute("display", "Error1: " + ex.Message));
                            sch.Add(xeErr);
                        }
                        finally
                        {
                            myConnection.Dispose();
                            myCommand.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    xeErr = new XElement("err", new XAttribute("display", "Error2: " + ex.Message));
                    sch.Add(xeErr);
                }
            }
            return sch;
        }

        public XElement addHoliday(XElement sch, string strDradaDorDbConn)
        {
            XElement xeErr = new XElement("err");
            using (SqlConnection myConnection = new SqlConnection())
            {
                try
                {
                    string strID = "";
                    // SELECT @@IDENTITY returns the last identity value generated on this
                    // connection, which is read back as the new holiday's ID.
                    string strAddHoliday = "USE DradaDor INSERT INTO Holidays() VALUES() SELECT @@IDENTITY AS ID";
                    // The ID element is skipped because its value comes from the database; a
                    // descendant without a name attribute makes Attribute return null, which
                    // throws and is reported as Error2.
                    IEnumerable<XElement> xeUpdate = sch.Descendants().Where(obj => obj.Attribute("name").Value != "ID");
                    List<string> lstValues = new List<string>();
                    foreach (XElement xeObj in xeUpdate)
                    {
                        strAddHoliday = strAddHoliday.Replace("Holidays(", "Holidays([" + xeObj.Attribute("name").Value.Replace("]", "]]") + "],");
                        strAddHoliday = strAddHoliday.Replace("VALUES(", "VALUES(@p" + lstValues.Count.ToString() + ",");
                        lstValues.Add(xeObj.Attribute("value").Value);
                    }
                    // Replace acts on every occurrence, so one call removes the trailing comma
                    // from both the column list and the values list.
                    strAddHoliday = strAddHoliday.Replace(",)", ")");

                    myConnection.ConnectionString = strDradaDorDbConn;
                    SqlCommand myCommand = new SqlCommand(strAddHoliday, myConnection);
                    for (int i = 0; i < lstValues.Count; i++)
                    {
                        myCommand.Parameters.AddWithValue("@p" + i.ToString(), lstValues[i]);
                    }
                    SqlDataReader sqlReader = null;
                    try
                    {
                        myConnection.Open();
                        sqlReader = myCommand.ExecuteReader();
                        // The result of Read is not checked; if no row comes back GetValue throws
                        // and the failure is reported as Error1.
                        sqlReader.Read();
                        strID = sqlReader.GetValue(0).ToString();
                        // set the ID attribute with the new ID and replace it in the xml
                        sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value = strID;
                    }
                    catch (Exception ex)
                    {
                        xeErr = new XElement("err", new XAttribute("display", "Error1: " + ex.Message));
                        sch.Add(xeErr);
                    }
                    finally
                    {
                        myConnection.Dispose();
                        myCommand.Dispose();
                    }

                }
                catch (Exception ex)
                {
                    xeErr = new XElement("err", new XAttribute("display", "Error2: " + ex.Message));
                    sch.Add(xeErr);
                }
            }
            return sch;
        }


        /// <summary>
        /// Returns the IDs of the deleted rows, taken from OUTPUT deleted.ID, as comma-separated
        /// text, an empty string when nothing matched, or a message starting with "Error" on
        /// failure. As in changeHoliday, a negative SeriesID deletes the single ID and any other
        /// value deletes the whole series; SeriesID 3 covering rows 12 and 13 returns "12,13".
        /// </summary>
        public string removeHoliday(XElement sch, string strDradaDorDbConn)
        {
            string strRetVal = "";
            using (SqlConnection myConnection = new SqlConnection())
            {
                try
                {
                    string strID = sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value;
                    int intSeriesID = Convert.ToInt32(sch.XPathSelectElement("//*[@name='SeriesID']").Attribute("value").Value);
                    string strRemHoliday = "USE DradaDor DELETE FROM Holidays OUTPUT deleted.ID WHERE ";
                    if (intSeriesID < 0)
                    {
                        strRemHoliday += "ID = @ID";
                    }
                    else
                    {
                        strRemHoliday += "SeriesID = " + intSeriesID.ToString();
                    }

                    myConnection.ConnectionString = strDradaDorDbConn;
                    SqlCommand myCommand = new SqlCommand(strRemHoliday, myConnection);
                    myCommand.Parameters.AddWithValue("@ID", strID);
                    SqlDataReader sqlReader = null;
                    try
                    {
                        myConnection.Open();
                        sqlReader = myCommand.ExecuteReader();
                        if (sqlReader.HasRows)
                        {
                            while (sqlReader.Read())
                            {
                                strRetVal += sqlReader.GetValue(0).ToString() + ",";
                            }
                        }
                        // Each ID was followed by a comma, so trimming the end drops only the last
                        // one.
                        strRetVal = strRetVal.TrimEnd(',');
                    }
                    catch (Exception ex)
                    {
                        strRetVal = "Error: " + ex.Message;
                    }
                    finally
                    {
                        // The reader is closed before the connection it reads from; it stays null
                        // when Open or ExecuteReader failed.
                        if (sqlReader != null)
                        {
                            sqlReader.Close();
                            sqlReader.Dispose();
                        }
                        myConnection.Close();
                        myConnection.Dispose();
                        myCommand.Dispose();
                    }

                }
                catch (Exception ex)
                {
                    strRetVal = "Error: " + ex.Message;
                }
            }
            return strRetVal;
        }

    }
}
