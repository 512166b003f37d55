/*
 * Stores and edits schedule rows in the DradaDor Schedules table, exchanged as XML elements.
 * processDradaDorSchedule copies the request element into the schedule field, reads its op
 * attribute and dispatches to getSchedules, changeSchedule, addSchedule or removeSchedule, which
 * all work on that copy and return it. getSchedules turns each selected row into a ref element
 * with typed children; changeSchedule writes each element flagged update='true'; addSchedule
 * inserts every non-ID element as a new row; removeSchedule deletes and reports the deleted IDs.
 * After a removal each deleted ID is also cleared from point schedule slots through
 * DradadorScheduledPoint. Database failures are reported by appending err elements carrying a
 * display message.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using QGenerics;

public class DradaDorSchedule {
    /// <summary>
    /// Holds the element being processed; processDradaDorSchedule replaces it on every call, so one
    /// instance keeps only the latest request or response.
    /// </summary>
    public XElement schedule = new XElement("schedule");

    public XElement processDradaDorSchedule(XElement inScheduleDoc)
    {
        XElement xError = new XElement("err");
        // The XElement copy constructor makes a deep copy, so the caller's element is never
        // altered by the edits below.
        schedule = new XElement(inScheduleDoc);
        string op = "get";
 
        // A missing op attribute makes Attribute return null and Value throw; the copy is returned
        // at once with an err element.
        try { op = schedule.Attribute("op").Value; }
        catch (Exception ex)
        {
            xError.Add(new XAttribute("display", "The xml is missing an 'op' attribute " + ex.Message));
            schedule.Add(xError);
            return schedule;
        }
        // Matching ignores case; an op outside these four leaves the copy untouched and returns it
        // as received.
        switch (op.ToLower())
        {
            case "get":
                // The XPath looks only at direct children for the element named ID; a negative
                // value makes getSchedules return every schedule with ID > 0.
                XDocument got = getSchedules(Convert.ToInt32(schedule.XPathSelectElement("*[@name='ID']").Attribute("value").Value));
                // Takes the first ref element of the result; when no row matched or the query
                // failed, the root obj element, possibly holding err children, is returned
                // instead.
                schedule = got.XPathSelectElement("//*[@of='/schedule']") ?? got.Root;
                break;
            case "change":
                // changeSchedule and addSchedule modify the element they are given in place, so
                // their return values are not needed here.
                changeSchedule(schedule);
                break;
            case "add":
                addSchedule(schedule);
                break;
            case "remove":
                string removed = removeSchedule(schedule);
                // removeSchedule returns either text starting with "Error" or a comma list such as
                // "12,13", which splits into ["12","13"]; an empty result gives a zero-length
                // array and so takes the error branch.
                string[] id = removed.StartsWith("Error") ? new string[0] : removed.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (id.Length > 0) //-- this takes the 'id' of the delete and sets it as the 'id' from the ajaxCall.
                {
                    // Clears all child content so the reply lists only the deleted IDs; attributes
                    // of the request element, such as op, stay.
                    schedule.Descendants().Remove();
                    for (int i=0;i<id.Length;i++)
                    {
                        try { 
                            // One int element named ID per deleted row, for example two elements
                            // with values 12 and 13.
                            schedule.Add(new XElement("int", new XAttribute("value", id[i]), new XAttribute("name", "ID")));
                            // Zeroes every point slot that referenced this schedule; a failure
                            // here, or a false return, is ignored and the loop moves on.
                            new DradadorScheduledPoint().clearScheduleFromPoints(Convert.ToInt32(id[i])); //-- clear the deleted schedules from any points --//
                        }
                        catch { }
                    }
                }
                else { 
                    // Reached when nothing matched the delete or removeSchedule reported an error.
                    xError.Add(new XAttribute("display", "The Schedule was not deleted, please see your system administrator for help."));
                    schedule.Add(xError);
                }
                break;
        }
        return schedule;
    }
    /// <summary>
    /// This will return an XDocument for each schedule.  It expects the schedule ID in then query.
    /// </summary>
    public XDocument getSchedules(int id)
    {
        string query = "";
        // The column order in both queries fixes the GetValue indexes used below: 0 ID, 1
        // Description, 2 SiteID, 3 SiteScheduleID, 4 and 5 the date times, 6 SeriesID, 7 onward
        // the flags.
        if (id < 0) { query = "USE DradaDor SELECT ID, Description, SiteID, SiteScheduleID,  StartDateTime, EndDateTime, SeriesID, IsHoliday, IsActive, EveryMo, EveryTu, EveryWe, EveryTh, EveryFr, EverySa, EverySu FROM Schedules WHERE ID > 0 ORDEr BY Description"; }
        else { query = "USE DradaDor SELECT ID, Description, SiteID, SiteScheduleID,  StartDateTime, EndDateTime, SeriesID, IsHoliday, IsActive, EveryMo, EveryTu, EveryWe, EveryTh, EveryFr, EverySa, EverySu FROM Schedules WHERE ID = " + id; }
        SqlDataReader myReader = null;
        XDocument xRet = new XDocument();
        XElement xError = new XElement("err");

        // Root element that the list or any err elements are attached to.
        xRet = XDocument.Parse("<obj href='http://inetsupevisor/schedule'/>");

        using (SqlConnection myConnection = new SqlConnection())
        {
            myConnection.ConnectionString = ConfigurationManager.AppSettings["connInetSchedules"];
            SqlCommand myCommand = new SqlCommand(query, myConnection);

            try
            {
                myConnection.Open();
                myReader = myCommand.ExecuteReader();
            }
            catch (Exception ex)
            {
                // If open or execute fails, myReader stays null, so the HasRows access in the next
                // block throws and adds an Error2 element as well.
                xError = new XElement("err", new XAttribute("display", "Error1: " + ex.Message));
                xRet.Document.Root.Add(xError);
            }
            try
            {
                // With no rows no list is added and the root is returned empty.
                if (myReader.HasRows)
                {
                    XElement newList = new XElement("list", new XAttribute("name", "schedule"), new XAttribute("displayName", "Schedules"));
                    while (myReader.Read())
                    {
                        // The name attribute carries the row ID, and the same ID is repeated as an
                        // int child named ID, which the get, change and remove paths look up.
                        XElement newRef = new XElement("ref", new XAttribute("of", "/schedule"), new XAttribute("name", myReader.GetValue(0).ToString()), new XAttribute("displayName", myReader.GetValue(1).ToString()),
                            new XElement("int", new XAttribute("value", myReader.GetValue(0).ToString()), new XAttribute("name", "ID")),
                            new XElement("str", new XAttribute("value", myReader.GetValue(1).ToString()), new XAttribute("name", "Description")),
                            new XElement("int", new XAttribute("value", myReader.GetValue(2).ToString()), new XAttribute("name", "SiteID")),
                            new XElement("int", new XAttribute("value", myReader.GetValue(3).ToString()), new XAttribute("name", "SiteScheduleID")),
                            new XElement("abstime", new XAttribute("value", myReader.GetValue(4).ToString()), new XAttribute("name", "StartDateTime")),
                            new XElement("abstime", new XAttribute("value", myReader.GetValue(5).ToString()), new XAttribute("name", "EndDateTime")));
                        // The raw column value is passed, and XAttribute turns it into text.
                        newRef.Add(new XElement("int", new XAttribute("name", "SeriesID"), new XAttribute("value", myReader.GetValue(6))));
                        // The nine columns from IsHoliday to EverySu become bool elements named
                        // after their columns, holding the reader's text form of each value.
                        for (int i = 7; i < myReader.FieldCount; i++)
                        {
                            newRef.Add(new XElement("bool", new XAttribute("value", myReader.GetValue(i).ToString()), new XAttribute("name", myReader.GetName(i))));
                        }
                        newList.Add(newRef);
                    }
                    xRet.Document.Root.Add(newList);
                }
            }
            catch (Exception ex)
            {
                xError = new XElement("err", new XAttribute("display", "Error2: " + ex.Message));
                xRet.Document.Root.Add(xError);
            }
            finally
            {
                // Disposal errors are swallowed; the using block disposes the connection again on
                // exit.
                try
                {
                    if (myReader != null) myReader.Dispose();
                    myCommand.Dispose();
                    myConnection.Dispose();
                }
                catch { }
            }
        }
        return xRet;
    }
    //-- Process schedule Object
    public XElement changeSchedule(XElement sch)
    {
        XElement xError = new XElement("err");

        using (SqlConnection conn = new SqlConnection()) {
            try {
                // The // XPath searches the whole tree, so the ID and SeriesID elements may sit at
                // any depth.
                string idExpression = sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value;
                // A missing or non-numeric SeriesID throws here, the outer catch adds Error2, and
                // no update runs.
                int seriesId = Convert.ToInt32(sch.XPathSelectElement("//*[@name='SeriesID']").Attribute("value").Value);
                // Only elements flagged update='true' are written, one UPDATE per element.
                IEnumerable<XElement> updtNodes = sch.XPathSelectElements("//*[@update='true']");
                foreach (XElement node in updtNodes) {
                    string newValue = node.Attribute("value").Value;
                    string colName = node.Attribute("name").Value;
                    // The column name comes from the element's name attribute, bracket-quoted with
                    // ] doubled; the new value goes in as a parameter.
                    string update = "USE DradaDor UPDATE Schedules SET [" + colName.Replace("]", "]]") + "] = @value WHERE ";
                    // A negative SeriesID updates just this ID; otherwise every row in the series
                    // gets the value, e.g. SeriesID 7 changes all rows whose SeriesID is 7.
                    if (seriesId < 0)
                        update = update + "ID = @id";
                    else
                        update = update + "SeriesID = " + seriesId.ToString();
                    // The finally block disposes conn after every pass, so the connection string
                    // is set again before the next open.
                    conn.ConnectionString = ConfigurationManager.AppSettings["connInetSchedules"];
                    SqlCommand cmd = new SqlCommand(update, conn);
                    cmd.Parameters.AddWithValue("@value", newValue);
                    // @id is bound even when the series branch leaves it unused in the SQL.
                    cmd.Parameters.AddWithValue("@id", idExpression);
                    try {
                        conn.Open(); cmd.ExecuteNonQuery();
                        // Logged only after ExecuteNonQuery succeeds, recording the user, schedule
                        // ID, column and new value.
                        qGenerics log = new qGenerics();
                        //-- Log this:
                        log.LogThis(DateTime.UtcNow, "User: " + new UserInfo().userName + " changed Schedule: " + idExpression + " Col: " + colName + " To:" + newValue, "Schedule Editor", Convert.ToInt16(new UserInfo().userId), "InetWeb", new UserInfo().ipAddress, ConfigurationManager.AppSettings["connInetLogs"]);
                        // Resetting the flag stops a returned element from being written again
                        // when resubmitted; the first element with that name is then replaced by
                        // this node.
                        node.Attribute("update").Value = "false";
                        sch.XPathSelectElement("//*[@name='" + colName + "']").ReplaceWith(node);
                    }
                    catch (Exception ex) { xError = new XElement("err", new XAttribute("display", "Error1: " + ex.Message)); sch.Add(xError); }
                    finally { conn.Dispose(); cmd.Dispose(); }
                }
            }
            catch (Exception ex) { xError = new XElement("err", new XAttribute("display", "Error2: " + ex.Message)); sch.Add(xError); }
        }
        return sch;
    }
    //-- Adding a schedule is a little tricky: ---//
    //-- No checkboxes are turned on so we cannot rely on an 'isDirty', 'isChange' or even on the 'update' attribute
    public XElement addSchedule(XElement sch)
    {
        // Every descendant except ID becomes a column, since an add cannot rely on update flags.
        XElement xError = new XElement("err");
        using (SqlConnection conn = new SqlConnection())
        {
            try
            {
                string addRes = "";
                // A template whose empty column and value lists are filled by the loop; SELECT
                // @@IDENTITY then returns the new row's ID as the first result.
                string update = "USE DradaDor INSERT INTO Schedules() VALUES() SELECT @@IDENTITY AS ID";
                // An element without a name attribute throws here, and the outer catch reports
                // Error2.
                IEnumerable<XElement> fieldNames = sch.Descendants().Where(obj => obj.Attribute("name").Value != "ID");
                List<SqlParameter> addParams = new List<SqlParameter>();
                int paramIndex = 0;
                foreach (XElement item in fieldNames)
                {
                    string paramName = "@p" + paramIndex.ToString();
                    paramIndex++;
                    // Each pass inserts at the front of both lists, so columns and parameters stay
                    // paired in reverse order: Description then SiteID gives
                    // "Schedules([SiteID],[Description],) VALUES(@p1,@p0,)".
                    update = update.Replace("Schedules(", "Schedules([" + item.Attribute("name").Value.Replace("]", "]]") + "],");
                    update = update.Replace("VALUES(", "VALUES(" + paramName + ",");
                    addParams.Add(new SqlParameter(paramName, item.Attribute("value").Value));
                }
                // Removes the trailing comma left inside both lists; with no fields, "Schedules()
                // VALUES()" stays as it is.
                update = update.Replace(",)", ")");
                conn.ConnectionString = ConfigurationManager.AppSettings["connInetSchedules"];
                SqlCommand cmd = new SqlCommand(update, conn);
                // All values are sent as string parameters, and SQL Server converts them to the
                // column types.
                cmd.Parameters.AddRange(addParams.ToArray());
                SqlDataReader myReader = null;
                try {
                    conn.Open();
                    myReader = cmd.ExecuteReader();
                    // Moves to the single row produced by the identity select.
                    myReader.Read();
                    addRes = myReader.GetValue(0).ToString();
                    qGenerics log = new qGenerics();
                    //-- Log this:
                    log.LogThis(DateTime.UtcNow, "User: " + new UserInfo().userName + " added Schedule: " + addRes, "Schedule Editor", Convert.ToInt16(new UserInfo().userId), "InetWeb", new UserInfo().ipAddress, ConfigurationManager.AppSettings["connInetLogs"]);
                    // Writes the new ID back into the ID element, so the returned copy identifies
                    // the inserted row.
                    sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value = addRes;
                }
                catch (Exception ex) { xError = new XElement("err", new XAttribute("display", "Error1: " + ex.Message)); sch.Add(xError); }
                finally { conn.Dispose(); cmd.Dispose(); }
            }
            catch (Exception ex) { xError = new XElement("err", new XAttribute("display", "Error2: " + ex.Message)); sch.Add(xError); }
        }
        return sch;
    }

    //-- this will delete all schedules in a series by default.
    public string removeSchedule(XElement sch)
    {
        // Stays empty when no row is deleted; processDradaDorSchedule treats that as an error.
        string retVal = "";
        using (SqlConnection conn = new SqlConnection())
        {
            try
            {
                string id = sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value;
                int seriesId = Convert.ToInt32(sch.XPathSelectElement("//*[@name='SeriesID']").Attribute("value").Value);
                // OUTPUT deleted.ID yields one row per deleted row, which the reader below
                // collects.
                string update = "USE DradaDor DELETE FROM Schedules OUTPUT deleted.ID WHERE ";
                // A negative SeriesID deletes only this ID; otherwise the whole series is deleted,
                // e.g. SeriesID 7 removes every row in that series.
                if (seriesId < 0)
                    update = update + "ID = @id";
                else
                    update = update + "SeriesID = " + seriesId.ToString();
                conn.ConnectionString = ConfigurationManager.AppSettings["connInetSchedules"];
                SqlCommand cmd = new SqlCommand(update, conn);
                cmd.Parameters.AddWithValue("@id", id);
                SqlDataReader myReader = null;
                try {
                    conn.Open();
                    myReader = cmd.ExecuteReader();
                    if (myReader.HasRows) {
                        while (myReader.Read()) {
                            // Builds "12,13," one ID at a time and writes one log entry per
                            // deleted row.
                            retVal = retVal + myReader.GetValue(0).ToString() + ",";
                            qGenerics log = new qGenerics();
                            //-- Log this:
                            log.LogThis(DateTime.UtcNow, "User: " + new UserInfo().userName + " removed Schedule: " + myReader.GetValue(0).ToString(), "Schedule Editor", Convert.ToInt16(new UserInfo().userId), "InetWeb", new UserInfo().ipAddress, ConfigurationManager.AppSettings["connInetLogs"]);
                        }
                    }
                    // Drops the final comma, giving "12,13".
                    retVal = retVal.TrimEnd(',');
                }
                catch (Exception ex) { retVal = "Error: " + ex.Message; }
                finally { if (myReader != null) { myReader.Close(); myReader.Dispose(); } conn.Close(); conn.Dispose(); cmd.Dispose(); }
            }
            catch (Exception ex) { retVal = "Error: " + ex.Message; }
        }
        // Failures return "Error: " plus the message, which the caller detects with
        // StartsWith("Error").
        return retVal;
    }
}
