/*
 * Turns XML requests from a schedule editor into reads and writes on the Overrides table and
 * returns XML results. processDradaDorOverride copies the incoming element, reads its op attribute
 * and hands it to getOverrides, changeOverride, addOverride or removeOverride, then stores and
 * returns what comes back. Each data method opens its own SqlConnection from the connInetSchedules
 * app setting and reports database failures as err elements with a display attribute rather than
 * throwing. Rows become ref elements whose children are int, str and abstime elements keyed by a
 * name attribute, and the change, add and remove paths look fields up by that same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Configuration;
using System.ComponentModel;
using System.Collections;
using QGenerics;

public class DradaDorOverride
{
    /// <summary>
    /// Overwritten on every processDradaDorOverride call, first with the copied request and then
    /// with the result, so it only reflects the most recent request.
    /// </summary>
    public XElement exception = new XElement("override");

    public DradaDorOverride()
    {
    }

    /// <summary>
    /// Returns the element for the chosen operation, or the copied request with an err child when
    /// the op attribute is absent or a remove deletes nothing.
    /// </summary>
    public XElement processDradaDorOverride(XElement inScheduleDoc)
    {
        XElement err = new XElement("err");

        // The copy constructor makes a deep copy, so the edits below never touch the caller's
        // element.
        this.exception = new XElement(inScheduleDoc);

        string op = "get";
        try
        {
            // Attribute returns null when op is absent, so reading Value throws and the catch
            // returns the copy with an err child before any database work.
            op = this.exception.Attribute("op").Value;
        }
        catch (Exception ex)
        {
            err.Add(new XAttribute("display", "The xml is missing an 'op' attribute " + ex.Message));
            this.exception.Add(err);
            return this.exception;
        }
        // Matching ignores case through ToLower; any op other than the four below falls through
        // and the unchanged copy is returned.
        switch (op.ToLower())
        {
            case "get":
                // The request's ID element is parsed as an integer; a negative value makes
                // getOverrides list every override instead of one row.
                XDocument got = this.getOverrides(Convert.ToInt32(this.exception.XPathSelectElement("*[@name='ID']").Attribute("value").Value));
                // Only the first ref is kept, so for a negative ID just the first row by
                // Description comes back; with no rows the obj root, carrying any err children, is
                // returned instead.
                this.exception = got.XPathSelectElement("//*[@of='/exception']") ?? got.Root;
                break;
            case "change":
                this.exception = this.changeOverride(this.exception);
                break;
            case "add":
                this.exception = this.addOverride(this.exception);
                break;
            case "remove":
                string removed = this.removeOverride(this.exception);
                // removeOverride yields either comma-separated deleted IDs or text starting with
                // "Error"; both that text and an empty string leave stIDs empty and lead to the
                // error message below.
                string[] stIDs = removed.StartsWith("Error") ? new string[0] : removed.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (stIDs.Length > 0)
                {
                    // Descendants().Remove() drops every child element but keeps the root and its
                    // attributes, so for "12,13" the reply is the root with two int ID children.
                    this.exception.Descendants().Remove();
                    for (int i = 0; i < stIDs.Length; i++)
                    {
                        this.exception.Add(new XElement("int", new XAttribute("value", stIDs[i]), new XAttribute("name", "ID")));
                    }
                }
                else
                {
                    err.Add(new XAttribute("display", "The Exception could not be deleted, please see your system administrator for help."));
                    this.exception.Add(err);
                }
                break;
        }
        return this.exception;
    }


    /// <summary>
    /// Builds an obj document holding one list of ref elements, one per matching row; a negative id
    /// selects every row with ID above zero, sorted by Description, and any other value selects
    /// that single ID.
    /// </summary>
    public XDocument getOverrides(int id)
    {
        string SQLstr = "";
        if (id < 0)
        {
            SQLstr = "USE DradaDor " +
                                   "SELECT ID, Description, UserID, StartTime, EndTime, PointID, SeriesID " +
                                   "FROM Overrides WHERE ID > 0 ORDER BY Description";
        }
        else
        {
            SQLstr = "USE DradaDor " +
                                   "SELECT ID, Description, UserID, StartTime, EndTime, PointID, SeriesID " +
                                   "FROM Overrides WHERE ID = " + id.ToString();
        }

        SqlDataReader rdr = null;

        XDocument doc = new XDocument();
        XElement err = new XElement("err");
        // Replaces the empty document made above; list and err elements are all added under this
        // obj root.
        doc = XDocument.Parse("<obj href='http://inetsupevisor/schedule'/>");
        using (SqlConnection conn = new SqlConnection())
        {
            conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetSchedules"];
            SqlCommand comm = new SqlCommand(SQLstr, conn);
            try
            {
                conn.Open();
                rdr = comm.ExecuteReader();
            }
            catch (Exception ex)
            {
                err = new XElement("err", new XAttribute("display", "Error1: " + ex.Message));
                doc.Document.Root.Add(err);
            }
            try
            {
                // With no matching rows no list element is added, so the caller receives a bare
                // obj root.
                if (rdr.HasRows)
                {
                    XElement exlist = new XElement("list", new XAttribute("name", "exception"), new XAttribute("displayName", "Exceptions"));

                    while (rdr.Read())
                    {
                        // Columns are read by position, so the SELECT column order must stay as
                        // written. The displayName joins Description and the point name, e.g.
                        // Description "Holiday" with a point whose LogicName is "AHU1" gives
                        // "Holiday for AHU1"; the ref name and the ID child both carry column 0.
                        XElement ref_ = new XElement("ref", new XAttribute("of", "/exception"), new XAttribute("displayName", rdr.GetValue(1).ToString() + pointIdtoLogicName(rdr.GetValue(5).ToString())), new XAttribute("name", rdr.GetValue(0).ToString()),
                         new XElement("int", new XAttribute("value", rdr.GetValue(0).ToString()), new XAttribute("name", "ID")), new XElement("str", new XAttribute("value", rdr.GetValue(1).ToString()), new XAttribute("name", "Description")),
                           new XElement("int", new XAttribute("value", rdr.GetValue(2).ToString()), new XAttribute("name", "UserID")), new XElement("abstime", new XAttribute("value", rdr.GetValue(3).ToString()), new XAttribute("name", "StartTime")),
                           new XElement("abstime", new XAttribute("value", rdr.GetValue(4).ToString()), new XAttribute("name", "EndTime")), new XElement("int", new XAttribute("value", rdr.GetValue(5).ToString()), new XAttribute("name", "PointID")),
                         new XElement("int", new XAttribute("value", rdr.GetValue(6).ToString()), new XAttribute("name", "SeriesID")));
                        exlist.Add(ref_);
                    }
                    doc.Document.Root.Add(exlist);
                }
            }
            catch (Exception ex)
            {
                err = new XElement("err", new XAttribute("display", "Error2: " + ex.Message));
                doc.Document.Root.Add(err);
            }
            finally
            {
                // Errors while disposing are swallowed so they cannot replace the document already
                // built.
                try
                {
                    if (rdr != null)
                    {
                        rdr.Dispose();
                    }
                    comm.Dispose();
                    conn.Dispose();
                }
                catch { }
            }
        }
        return doc;
    }
    /// <summary>
    /// Issues one UPDATE per element flagged update='true', setting the column named by that
    /// element's name attribute. A negative SeriesID limits each update to the row with the
    /// request's ID; otherwise every row sharing that SeriesID is changed.
    /// </summary>
    public XElement changeOverride(XElement sch)
    {
        XElement err = new XElement("err");
        using (SqlConnection conn = new SqlConnection())
        {
            try
            {
                string idstr = sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value;
                int scheduleSeriesID = Convert.ToInt32(sch.XPathSelectElement("//*[@name='SeriesID']").Attribute("value").Value);
                IEnumerable<XElement> attribs = sch.XPathSelectElements("//*[@update='true']");
                foreach (XElement a in attribs)
                {
                    string newval = a.Attribute("value").Value;
                    string colname = a.Attribute("name").Value;
                    string SQLstr = "USE DradaDor " +
                                   "UPDATE Overrides " +
                                   "SET [" + colname.Replace("]", "]]") + "] = @value WHERE ";
                    if (scheduleSeriesID < 0)
                    {
                        SQLstr = SQLstr + "ID = @id";
                    }
                    else
                    {
                        SQLstr = SQLstr + "SeriesID = " + scheduleSeriesID.ToString();
                    }
                    conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetSchedules"];
                    SqlCommand comm = new SqlCommand(SQLstr, conn);
                    comm.Parameters.AddWithValue("@value", newval);
                    if (scheduleSeriesID < 0)
                    {
                        comm.Parameters.AddWithValue("@id", idstr);
                    }
                   
                    try
                    {
                        conn.Open();
                        comm.ExecuteNonQuery();
                        qGenerics log = new qGenerics();
                        // After a successful update, the user, override ID, column and new value
                        // are written to the log database named by connInetLogs.
                        log.LogThis(DateTime.UtcNow, "User: " + new UserInfo().userName + " changed Override: " + idstr + " Col: " + colname + " To:" + newval, "Schedule Editor", Convert.ToInt16(new UserInfo().userId), "InetWeb", new UserInfo().ipAddress, ConfigurationManager.AppSettings["connInetLogs"]);
                        // Clearing the flag marks the column as saved in the returned element; a
                        // failed update leaves it true next to an err child.
                        a.Attribute("update").Value = "false";
                        sch.XPathSelectElement("//*[@name='" + colname + "']").ReplaceWith(a);
                    }
                    catch (Exception ex)
                    {
                        // A failed column only adds an err child, and the loop goes on with the
                        // next flagged element.
                        err = new XElement("err", new XAttribute("display", "Error1: " + ex.Message));
                        sch.Add(err);
                    }
                    finally
                    {
                        conn.Dispose();
                        comm.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the ID or SeriesID element is missing or SeriesID is not numeric,
                // which stops every update for this request.
                err = new XElement("err", new XAttribute("display", "Error2: " + ex.Message));
                sch.Add(err);
            } 
        }
        return sch;
    }

    /// <summary>
    /// Inserts one row built from every descendant except ID, with UserID replaced by the current
    /// user's id, then writes the new identity into the ID element and rebuilds displayName the way
    /// getOverrides does.
    /// </summary>
    public XElement addOverride(XElement sch)
    {
        XElement err = new XElement("err");
        using (SqlConnection conn = new SqlConnection())
        {
            try
            {
                string idstr = "";
                // The empty parentheses are placeholders that the loop fills by string
                // replacement, and the trailing SELECT @@IDENTITY returns the identity value of
                // the inserted row as a one-row result.
                string SQLstr = "USE DradaDor " +
                               "INSERT INTO Overrides() VALUES() SELECT @@IDENTITY AS ID";
                // add the users id into the Userid attribute here.
                sch.XPathSelectElement("//*[@name='UserID']").Attribute("value").Value = new UserInfo().userId;

                // Every descendant needs a name attribute; one without it makes the enumeration
                // throw, and the outer catch adds an Error2 err without inserting anything.
                IEnumerable<XElement> attributes = sch.Descendants().Where(obj => obj.Attribute("name").Value != "ID");

                List<string> values = new List<string>();
                foreach (XElement a in attributes)
                {
                    // Each replacement inserts right after the opening parenthesis, so columns and
                    // parameters come out reversed but still paired: Description then StartTime
                    // gives Overrides([StartTime],[Description],) VALUES(@p1,@p0,), with @p0
                    // holding the Description value.
                    SQLstr = SQLstr.Replace("Overrides(", "Overrides([" + a.Attribute("name").Value.Replace("]", "]]") + "],");
                    SQLstr = SQLstr.Replace("VALUES(", "VALUES(@p" + values.Count.ToString() + ",");
                    values.Add(a.Attribute("value").Value);
                }
                // remove the extra comma before the )
                SQLstr = SQLstr.Replace(",)", ")");

                conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetSchedules"];
                SqlCommand comm = new SqlCommand(SQLstr, conn);
                // Parameter @pN is bound to values[N], matching the index it was given while the
                // SQL text was built.
                for (int p = 0; p < values.Count; p++)
                {
                    comm.Parameters.AddWithValue("@p" + p.ToString(), values[p]);
                }
                SqlDataReader rdr = null;
                try
                {
                    conn.Open();
                    rdr = comm.ExecuteReader();
                    // The INSERT returns no result set, so the first row read is the identity from
                    // the SELECT.
                    rdr.Read();
                    idstr = rdr.GetValue(0).ToString();
                    qGenerics log = new qGenerics();
                    log.LogThis(DateTime.UtcNow, "User: " + new UserInfo().userName + " added Schedule Override: " + idstr, "Schedule Editor", Convert.ToInt16(new UserInfo().userId), "InetWeb", new UserInfo().ipAddress, ConfigurationManager.AppSettings["connInetLogs"]);
                    sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value = idstr;
                    // The root must already carry a displayName attribute; without one this throws
                    // after the row was inserted, and the error is reported as Error1.
                    sch.Attribute("displayName").Value = sch.XPathSelectElement("//*[@name='Description']").Attribute("value").Value +
                        pointIdtoLogicName(sch.XPathSelectElement("//*[@name='PointID']").Attribute("value").Value);
                }
                catch (Exception ex)
                {
                    err = new XElement("err", new XAttribute("display", "Error1: " + ex.Message));
                    sch.Add(err);
                }
                finally
                {
                    conn.Close();
                    conn.Dispose();
                    if (rdr != null)
                    {
                        rdr.Close();
                        rdr.Dispose();
                    }
                    comm.Dispose();
                }
            }
            catch (Exception ex)
            {
                err = new XElement("err", new XAttribute("display", "Error2: " + ex.Message));
                sch.Add(err);
            }
        }
        return sch;
    }
    /// <summary>
    /// Returns the deleted IDs joined by commas from OUTPUT deleted.ID, an empty string when
    /// nothing matched, or text starting "Error: " on failure. A negative SeriesID deletes only the
    /// row with the request's ID, otherwise every row in that series.
    /// </summary>
    public string removeOverride(XElement sch)
    {
        string result = "";
        using (SqlConnection conn = new SqlConnection())
        {
            try
            {

                string idstr = sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value;
                int scheduleSeriesID = Convert.ToInt32(sch.XPathSelectElement("//*[@name='SeriesID']").Attribute("value").Value);
                string SQLstr = "USE DradaDor " +
                               "DELETE FROM Overrides OUTPUT deleted.ID WHERE ";
                if (scheduleSeriesID < 0)
                {
                    SQLstr = SQLstr + "ID = @id";
                }
                else
                {
                    SQLstr = SQLstr + "SeriesID = " + scheduleSeriesID.ToString();
                }
                conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetSchedules"];
                SqlCommand comm = new SqlCommand(SQLstr, conn);
                if (scheduleSeriesID < 0)
                {
                    comm.Parameters.AddWithValue("@id", idstr);
                }
                SqlDataReader rdr = null;
                try
                {
                    conn.Open();
                    rdr = comm.ExecuteReader();
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            // Deleting rows 12 and 13 builds "12,13," which TrimEnd turns into
                            // "12,13"; one log entry is written per deleted row, each naming the
                            // requested ID.
                            result = result + rdr.GetValue(0).ToString() + ",";
                            qGenerics log = new qGenerics();
                            log.LogThis(DateTime.UtcNow, "User: " + new UserInfo().userName + " removed Schedule Override: " + idstr, "Schedule Editor", Convert.ToInt16(new UserInfo().userId), "InetWeb", new UserInfo().ipAddress, ConfigurationManager.AppSettings["connInetLogs"]);
                        }
                    }
                    result = result.TrimEnd(',');
                }
                catch (Exception ex)
                {
                    result = "Error: " + ex.Message;
                }
                finally
                {
                    if (rdr != null )
                    {
                        rdr.Close();
                        rdr.Dispose();
                    }
                    conn.Close();
                    conn.Dispose();
                    comm.Dispose();
                }

            }
            catch (Exception ex)
            {
                result = "Error: " + ex.Message;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the same obj, list and ref shape as getOverrides, filtered by PointID instead; a
    /// negative id selects rows whose PointID is 0.
    /// </summary>
    public XDocument getOverridesByPointID(int id)
    {
        string SQLstr = "";
        if (id < 0)
        {
            SQLstr = "USE DradaDor " +
                                   "SELECT ID, Description, UserID, StartTime, EndTime, PointID, SeriesID " +
                                   "FROM Overrides WHERE PointID = 0";
        }
        else
        {
            SQLstr = "USE DradaDor " +
                                   "SELECT ID, Description, UserID, StartTime, EndTime, PointID, SeriesID " +
                                   "FROM Overrides WHERE PointID = " + id.ToString();
        }

        SqlDataReader rdr = null;

        XDocument doc = new XDocument();
        XElement err = new XElement("err");
        doc = XDocument.Parse("<obj href='http://inetsupevisor/schedule'/>");

        using (SqlConnection conn = new SqlConnection())
        {
            conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetSchedules"];
            SqlCommand comm = new SqlCommand(SQLstr, conn);
            try
            {
                conn.Open();
                rdr = comm.ExecuteReader();
            }
            catch (Exception ex)
            {
                err = new XElement("err", new XAttribute("display", "Error1: " + ex.Message));
                doc.Document.Root.Add(err);
            }
            try
            {
                if (rdr.HasRows)
                {
                    XElement exlist = new XElement("list", new XAttribute("name", "exception"), new XAttribute("displayName", "Exceptions"));

                    while (rdr.Read())
                    {
                        // Unlike getOverrides, displayName here is the Description alone, with no
                        // point name appended.
                        XElement ref_ = new XElement("ref", new XAttribute("of", "/exception"), new XAttribute("displayName", rdr.GetValue(1).ToString()), new XAttribute("name", rdr.GetValue(0).ToString()),
                         new XElement("int", new XAttribute("value", rdr.GetValue(0).ToString()), new XAttribute("name", "ID")), new XElement("str", new XAttribute("value", rdr.GetValue(1).ToString()), new XAttribute("name", "Description")),
                           new XElement("int", new XAttribute("value", rdr.GetValue(2).ToString()), new XAttribute("name", "UserID")), new XElement("abstime", new XAttribute("value", rdr.GetValue(3).ToString()), new XAttribute("name", "StartTime")),
                           new XElement("abstime", new XAttribute("value", rdr.GetValue(4).ToString()), new XAttribute("name", "EndTime")), new XElement("int", new XAttribute("value", rdr.GetValue(5).ToString()), new XAttribute("name", "PointID")),
                         new XElement("int", new XAttribute("value", rdr.GetValue(6).ToString()), new XAttribute("name", "SeriesID")));
                        exlist.Add(ref_);
                    }
                    doc.Document.Root.Add(exlist);
                }
            }
            catch (Exception ex)
            {
                err = new XElement("err", new XAttribute("display", "Error2: " + ex.Message));
                doc.Document.Root.Add(err);
            }
            finally
            {
                try
                {
                    if (rdr != null)
                    {
                        rdr.Dispose();
                    }
                    comm.Dispose();
                    conn.Dispose();
                }
                catch { }
            }
        }
        return doc;
    }
    /// <summary>
    /// Returns " for " plus the point's LogicName, or an empty string when id is not an integer or
    /// the lookup fails.
    /// </summary>
    private string pointIdtoLogicName(string id)
    {
        try
        {
            int pointId;
            // Non-numeric input, including the empty text a NULL column gives through ToString,
            // returns early without a lookup.
            if (!int.TryParse(id, out pointId))
            {
                return "";
            }

            XDocument points = new XDocument();

            points = XDocument.Parse(new wsPoints().getPointsByStatement("USE Dradador SELECT LogicName FROM Points WHERE ID = " + pointId.ToString()));

            // The reply must have a point child holding a LogicName child under its root; any
            // other shape throws, and the catch yields an empty string.
            return " for " + points.Root.Element("point").Element("LogicName").Value;
        }
        catch { }
        return "";
    }
}
