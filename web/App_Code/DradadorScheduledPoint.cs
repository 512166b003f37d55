/*
 * Reads and edits the schedule slots of DradaDor Points rows as XML, using the same request shape
 * as DradaDorSchedule. processDradaDorScheduledPoint copies the request, reads op and runs get,
 * getall or change. getScheduledPoints turns each point row into a ref with ID, LogicName and one
 * bool element per Schedule1ID to Schedule15ID column. getall also expands each non-zero slot into
 * a full schedule through DradaDorSchedule and appends override and holiday lists.
 * changeScheduledPoint writes flagged fields back one column at a time. clearScheduleFromPoints is
 * called by DradaDorSchedule after a delete to set matching slots to zero.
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

public class DradadorScheduledPoint {
    /// <summary>
    /// Replaced on each processDradaDorScheduledPoint call with the copy being worked on.
    /// </summary>
    public XElement scheduledPoint = new XElement("scheduledPoint");

    public XElement processDradaDorScheduledPoint(XElement inScheduleDoc)
    {
        XElement xError = new XElement("err");
        // Deep copy, so the caller's element stays unchanged.
        scheduledPoint = new XElement(inScheduleDoc);
        string op = "get";

        // A missing op attribute ends processing with an err element on the copy.
        try { op = scheduledPoint.Attribute("op").Value; }
        catch (Exception ex) {
            xError.Add(new XAttribute("display", "The xml is missing an 'op' attribute " + ex.Message));
            scheduledPoint.Add(xError);
            return scheduledPoint;
        }
        // An op other than get, getall or change returns the copy unchanged.
        switch (op.ToLower()) 
        {
            case "get":
                XDocument got = getScheduledPoints(Convert.ToInt32(scheduledPoint.XPathSelectElement("*[@name='ID']").Attribute("value").Value));
                // Falls back to the root obj, which may hold err elements, when no point row
                // matched.
                scheduledPoint = got.XPathSelectElement("//*[@of='/scheduledPoint']") ?? got.Root;
                break;
            case "getall":
                // got is the variable declared in the get case, since all cases share one switch
                // scope.
                got = getScheduledPoints(Convert.ToInt32(scheduledPoint.XPathSelectElement("*[@name='ID']").Attribute("value").Value));
                scheduledPoint = got.XPathSelectElement("//*[@of='/scheduledPoint']");
                // With no matching point the root is returned and no schedules, overrides or
                // holidays are attached.
                if (scheduledPoint == null) { scheduledPoint = got.Root; break; }
                //-- find schedules             
                IEnumerable<XElement> thePtSch = scheduledPoint.Descendants().Where(obj => obj.Name.LocalName == "bool" && obj.Attribute("value").Value != "0");
                XElement xPtScheduleList = new XElement("list", new XAttribute("name", "schedule"), new XAttribute("displayName", "Schedules"));
                foreach (XElement item in thePtSch) {
                    // Builds a request in the form processDradaDorSchedule reads: op="get" and a
                    // direct int child named ID. A slot holding 5 yields the ref for schedule 5.
                    XElement theSch = new XElement("ref", new XAttribute("of", "/schedule"), new XAttribute("displayName", ""), new XAttribute("op", "get"), new XElement("int", new XAttribute("value", item.Attribute("value").Value), new XAttribute("name", "ID")));
                    XElement retSch = new DradaDorSchedule().processDradaDorSchedule(theSch);
                    if (retSch != null) { xPtScheduleList.Add(retSch); }
                }
                scheduledPoint.Add(xPtScheduleList);
                // The first int child is the ID element that getScheduledPoints places first in
                // each ref.
                XDocument xOverrides = new DradaDorOverride().getOverridesByPointID(Convert.ToInt32(scheduledPoint.Element("int").Attribute("value").Value));
                // Only the first list element of the override result is attached.
                if (xOverrides != null) { scheduledPoint.Add(xOverrides.Root.Element("list")); }
                XDocument xHolidays = new DradaDorHoliday().getHolidays(-1);
                if (xHolidays != null) { scheduledPoint.Add(xHolidays.Root.Element("list")); }
                break;
            case "change":
                changeScheduledPoint(scheduledPoint);
                break;
        }

        return scheduledPoint;
    }
    //-- Get the Schedules into a document (scheduledPoint)
    /// <summary>
    /// This will return an XDocument for each point.  It expects the point ID in then query.
    /// </summary>
    public XDocument getScheduledPoints(int id)
    {
        string query = "";
        if (id < 0)
        {
            // A negative id lists every point with EnableScheduling 'TRUE', ordered by LogicName;
            // otherwise only the row with that ID.
            query = "USE DradaDor SELECT ID, LogicName, Schedule1ID, Schedule2ID, Schedule3ID, Schedule4ID, Schedule5ID, Schedule6ID, Schedule7ID, Schedule8ID, Schedule9ID, Schedule10ID, Schedule11ID, Schedule12ID, Schedule13ID, Schedule14ID, Schedule15ID FROM Points WHERE EnableScheduling = 'TRUE' ORDER BY LogicName";
        }
        else { query = "USE DradaDor SELECT ID, LogicName, Schedule1ID, Schedule2ID, Schedule3ID, Schedule4ID, Schedule5ID, Schedule6ID, Schedule7ID, Schedule8ID, Schedule9ID, Schedule10ID, Schedule11ID, Schedule12ID, Schedule13ID, Schedule14ID, Schedule15ID FROM Points WHERE ID = " + id; }
        SqlDataReader myReader = null;
        XDocument xRet = new XDocument();
        XElement xError = new XElement("err");

        xRet = XDocument.Parse("<obj href='http://inetsupevisor/schedule'/>");

        using (SqlConnection myConnection = new SqlConnection()) {
            myConnection.ConnectionString = ConfigurationManager.AppSettings["connInetSchedules"];
            SqlCommand myCommand = new SqlCommand(query, myConnection);

            try {
                myConnection.Open();
                myReader = myCommand.ExecuteReader();
            }
            catch (Exception ex) {
                // If open or execute fails, myReader stays null and the HasRows access below
                // throws, so an Error2 element is added as well.
                xError = new XElement("err", new XAttribute("display", "Error1: " + ex.Message));
                xRet.Document.Root.Add(xError);
            }
            try
            {
                if (myReader.HasRows)
                {
                    XElement newList = new XElement("list", new XAttribute("name", "scheduledPoint"), new XAttribute("displayName", "Scheduled Points"));
                    while (myReader.Read())
                    {
                        // displayName joins ID and LogicName, e.g. "42 - Pump1"; name holds the
                        // ID.
                        XElement newRef = new XElement("ref", new XAttribute("of", "/scheduledPoint"), new XAttribute("displayName", myReader.GetValue(0).ToString() + " - " + myReader.GetValue(1).ToString()), new XAttribute("name", myReader.GetValue(0).ToString()),
                            new XElement("int", new XAttribute("value", myReader.GetValue(0).ToString()), new XAttribute("name", "ID")),
                            new XElement("str", new XAttribute("value", myReader.GetValue(1).ToString()), new XAttribute("name", "LogicName")));
                        // Columns 2 to 16 are the fifteen Schedule1ID to Schedule15ID slots, each
                        // becoming an element named after its column.
                        for (int i = 2; i < myReader.FieldCount; i++)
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
                // Disposal errors are swallowed; the using block also disposes the connection.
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
    //-- Process schduledPoint Object
    public XElement changeScheduledPoint(XElement sch)
    {
        XElement xError = new XElement("err");

        using (SqlConnection conn = new SqlConnection())
        {
            try
            {
                // The // XPath finds the first element named ID anywhere in the tree.
                string idExpression = sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value;
                IEnumerable<XElement> updtNodes = sch.XPathSelectElements("//*[@update='true']");
                foreach (XElement node in updtNodes)
                {
                    string newValue = node.Attribute("value").Value;
                    string colName = node.Attribute("name").Value;
                    // Updates always target this single point by ID; there is no series form as
                    // for schedules. The column name is bracket-quoted with ] doubled.
                    string update = "USE DradaDor UPDATE Points SET [" + colName.Replace("]", "]]") + "] = @value WHERE ID = @id";
                    // conn is disposed in finally after each pass, so its connection string is set
                    // again before reopening.
                    conn.ConnectionString = ConfigurationManager.AppSettings["connInetSchedules"];
                    SqlCommand cmd = new SqlCommand(update, conn);
                    cmd.Parameters.AddWithValue("@value", newValue);
                    cmd.Parameters.AddWithValue("@id", idExpression);
                    try
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                        // Logged only after the update succeeds.
                        qGenerics log = new qGenerics();
                        //-- Log this:
                        log.LogThis(DateTime.UtcNow, "User: " + new UserInfo().userName + " changed Point: " + idExpression + " Col: " + colName + " To:" + newValue, "Schedule Editor", Convert.ToInt16(new UserInfo().userId), "InetWeb", new UserInfo().ipAddress, ConfigurationManager.AppSettings["connInetLogs"]);
                        // Clearing the flag prevents a resubmitted element from being written
                        // again; the first element with that column name is then replaced by this
                        // node.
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

    //-- this will clear any schedules that are setup in the points.  Only used if a schedule is removed.
    public bool clearScheduleFromPoints(int scheduleId)
    {
        using (SqlConnection conn = new SqlConnection())
        {
            try
            {
                conn.ConnectionString = ConfigurationManager.AppSettings["connInetSchedules"];
                // If the connection cannot open, nothing is changed and false is returned.
                try { conn.Open(); }
                catch { return false; }
                // i runs from 1 to 15, matching Schedule1ID through Schedule15ID; each statement
                // sets to 0, the value getall treats as empty, every slot holding scheduleId.
                for(int i=1; i < 16;i++)
                {
                    string update = "USE DradaDor UPDATE Points SET Schedule" + i.ToString() + "ID = 0 WHERE Schedule" + i.ToString() + "ID = " + scheduleId.ToString();
                    SqlCommand cmd = new SqlCommand(update, conn);
                    // The first failing update returns false; slots cleared before it stay
                    // cleared.
                    try { cmd.ExecuteNonQuery(); }
                    catch { return false; }
                    finally { cmd.Dispose(); }
                }
            }
            catch { return false; }
            finally { conn.Close(); conn.Dispose(); }

        }
        // True only when all fifteen updates have run.
        return true;
    }    

}
