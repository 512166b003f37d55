/*
 * Serves a session-gated SOAP web service that reads trended point values from a live trend
 * database and up to four archive databases, turns them into XML or CSV strings for a trend
 * viewer, and manages saved views and banding report definitions. Point ids travel as
 * "pointId,siteId" strings, the form getPointsInTrendsDatabase emits, and the site defaults to 1
 * when there is no comma. Chart requests find the oldest archive that holds the point, then read
 * from it down to the live database so records land in time order, pad empty slots and append a
 * statistics element. Most failures are folded into Error elements or strings rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Services;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Configuration;

/// <summary>
/// Every public web method reads the ASP.NET session, which is why each is marked EnableSession.
/// The class keeps no fields, so each call stands alone and shares nothing with earlier calls.
/// </summary>
[WebService(Namespace = "http://www.trendviewer.example")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class wsTrends : System.Web.Services.WebService
{
    public wsTrends()
    {
    }

    #region Base and Utilities

    /// <summary>
    /// Copies an XDocument into a new XmlDocument by streaming it through the reader the XDocument
    /// creates. The reader is disposed before the copy is returned.
    /// </summary>
    private XmlDocument ToXmlDocument(XDocument who)
    {
        XmlDocument xmlDoc = new XmlDocument();
        using (XmlReader xmlReader = who.CreateReader())
        {
            xmlDoc.Load(xmlReader);
        }
        return xmlDoc;
    }

    /// <summary>
    /// Loads an XmlDocument into a new XDocument. MoveToContent first skips any declaration or
    /// leading nodes, so the load starts at the root element.
    /// </summary>
    private XDocument ToXDocument(XmlDocument who)
    {
        using (XmlNodeReader reader = new XmlNodeReader(who))
        {
            reader.MoveToContent();
            return XDocument.Load(reader);
        }
    }

    /// <summary>
    /// Mutates and returns the same XDocument. It removes every xmlns declaration, then renames
    /// each element to its local name, so later lookups by plain names such as Element("ViewInfo")
    /// match. Only elements are renamed; other prefixed attributes keep their namespace.
    /// </summary>
    private XDocument StripNameSpace(XDocument xDoc)
    {
        //remove namespace attributes
        xDoc.Descendants()
          .Attributes()
          .Where(x => x.IsNamespaceDeclaration)
          .Remove();

        foreach (var element in xDoc.Descendants())
        {
            element.Name = element.Name.LocalName; // strip out namespace 
        }
        return xDoc;
    }

    #endregion

    /// <summary>
    /// Returns a root element holding one point element per PointID in the live Trends table.
    /// Instead of XML it returns a plain message when the session lacks trend rights, the query
    /// fails, no rows exist or a row fails to read, so a caller can tell the two outcomes apart
    /// only by whether the text is markup.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string getPointsInTrendsDatabase()
    {
        string error = "";
        // AG_AllowTrends must be present and read "true" in any letter case. Anything else,
        // including an expired session, returns the message below without touching the database.
        if (!(Session["AG_AllowTrends"] != null && Session["AG_AllowTrends"].ToString().ToLower() == "true"))
            return "You do not have the proper credentials or your sesion has expired. To view this data please re-login or see your system administrator.";

        XmlDocument doc = new XmlDocument();
        // The root is created before the query so rows can be appended as they are read.
        doc.LoadXml("<root/>");

        //logging
        QGenerics.qGenerics logging = new QGenerics.qGenerics();

        using (SqlConnection conn = new SqlConnection())
        {
            conn.ConnectionString = ConfigurationManager.AppSettings["connInetTrends0"];
            string query = "";

            // The subquery keeps the highest ID per PointID, so each point appears once, carrying
            // the SiteID and LogicName of its newest row. The USE statement pins the database
            // whatever the connection's default is, and results are sorted by LogicName.
            query = "USE InetTrends0 SELECT PointID,LogicName,SiteID FROM Trends where ID IN(SELECT MAX(ID) FROM Trends GROUP BY PointID)ORDER BY LogicName ASC";
            SqlCommand command = new SqlCommand(query, conn);
            SqlDataReader reader = null;
            // Raised to 120 seconds from the 30-second SqlCommand default, the same value the
            // other trend queries use.
            command.CommandTimeout = 120;

            // If opening or executing fails, reader stays null and the HasRows call below throws.
            // That throw is caught there, and its Error 3 text replaces the Error 1 text set in
            // this catch.
            try
            {
                conn.Open();
                reader = command.ExecuteReader();
            }
            catch (Exception ex)
            {
                error = "Error 1: " + ex.ToString();
            }

            try
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        try
                        {
                            var element = doc.CreateElement("point");
                            doc.DocumentElement.AppendChild(element);

                            // PointID is composite, "pointId,siteId", which is the id form the
                            // chart methods split on the comma, while PointIdDisplay keeps only
                            // the point number. For point 12 at site 3 named AHU, PointID is
                            // "12,3" and label is "12 - AHU".
                            element.SetAttribute("PointID", reader.GetValue(0).ToString() + "," + reader.GetValue(2).ToString());
                            element.SetAttribute("LogicName", reader.GetString(1));
                            element.SetAttribute("PointIdDisplay", reader.GetValue(0).ToString());
                            element.SetAttribute("label", reader.GetValue(0).ToString() + " - " + reader.GetString(1));

                        }
                        catch (Exception ex)
                        {
                            // A bad row records its message and the loop goes on. A null LogicName
                            // is one such case, because GetString throws on it. Since error is
                            // then non-empty, the whole reply becomes that message.
                            error = ex.Message;
                        }
                    }

                    //logging
                    string usr = "x";
                    // The logged user name falls back to empty and the id falls back to "0" when
                    // the session keys are missing.
                    if (Session["MM_Username"] == null)
                    {
                        usr = "";
                    }
                    else
                    {
                        usr = Session["MM_Username"].ToString();
                    }

                    string uid = "0";
                    if (Session["AG_UserName"] == null)
                    {
                        uid = "0";
                    }
                    else
                    {
                        uid = Session["AG_UserName"].ToString();
                    }

                    // Convert.ToInt16 needs AG_UserName to be a 16-bit integer string. If it is
                    // not, the throw is caught below and the reply becomes an Error 3 message even
                    // though every point was read.
                    logging.LogThis(DateTime.UtcNow, "User: " + usr + " retrived all trended points", "Trends", Convert.ToInt16(uid), "Trend Viewer", Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);

                }
                else
                {
                    // An empty Trends table is reported with this text, not with an empty root.
                    error = "No Trended Points Found";
                }
            }
            catch (Exception ex)
            {
                error = "Error 3: " + ex.ToString();
            }
            finally
            {
                try
                {
                    // The command and reader are disposed here by hand. The connection is also
                    // disposed again by the enclosing using block, and disposing it twice has no
                    // further effect.
                    command.Dispose();
                    if (reader != null) reader.Dispose();
                    conn.Dispose();
                }
                catch (Exception ex)
                {
                    error = "Error 4: " + ex.ToString();
                }
            }

        }


        // Any recorded error wins over the XML built so far, so the caller gets either the full
        // list or one message.
        if (error != "") return error;

        return doc.OuterXml.ToString();

    }

    /// <summary>
    /// Builds one point element per id with hourly records from the qGroupByHour procedure, read
    /// across the archives and the live database. It pads both ends of the range with empty records
    /// and appends statistics: max, min, tics and isdigital. startDate and endDate must be
    /// month/day/year strings because they are split on '/'. A failure for one point becomes an
    /// Error element and the loop moves to the next id.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string getTrendsGroupedByHour(string[] ids, string startDate, string endDate, int precision, int timeOffset)
    {
        QGenerics.qGenerics logging = new QGenerics.qGenerics();

        XmlDocument doc = new XmlDocument();
        // mainError is a single element reused for every message. Appending it again moves it, so
        // the reply carries at most one such Error element, holding the last message set.
        XmlElement mainError = doc.CreateElement("Error");

        doc.LoadXml("<root/>");

        //logging
        string usr = "x";
        // usr and uid only feed the LogThis calls. uid defaults to "0" so Convert.ToInt16 has a
        // number when the session has no user id.
        if (Session["MM_Username"] == null)
        {
            usr = "";
        }
        else
        {
            usr = Session["MM_Username"].ToString();
        }

        string uid = "0";
        if (Session["AG_UserName"] == null)
        {
            uid = "0";
        }
        else
        {
            uid = Session["AG_UserName"].ToString();
        }

        if (Session["AG_AllowTrends"] != null && Session["AG_AllowTrends"].ToString().ToLower() == "true")
        {
            foreach (var id in ids)
            {
                try
                {
                    // The point element is appended to the root before loading. loadTrendsHour and
                    // the padding code below all address it as doc.FirstChild.LastChild, the
                    // root's last child.
                    var element = doc.CreateElement("point");
                    element.SetAttribute("id", id);
                    doc.DocumentElement.AppendChild(element);

                    // oldestDatabase returns the highest archive number, 0 to 4, that holds rows
                    // for this point after startDate. A result of 0 means only the live database
                    // is read.
                    int oldestDB = oldestDatabase(startDate, id, timeOffset);

                    // Reading from the oldest archive down to the live database, for example 2, 1
                    // and then 0, appends records in time order. loadTrendsHour depends on that
                    // order because it compares each row with the last record already present.
                    for (int dbNumber = oldestDB; dbNumber >= 0; dbNumber--)
                    {
                        doc = (loadTrendsHour(doc, id, startDate, endDate, timeOffset, precision, dbNumber.ToString()));
                    }

                    // Edge padding and statistics run only when at least one record was loaded.
                    // Otherwise the point gets the no-data Error instead.
                    if (doc.FirstChild.LastChild.HasChildNodes)
                    {
                        //Start
                        int startYear = Convert.ToInt32(startDate.Split('/')[2]);
                        // startDate parts are read as month [0], day [1] and year [2]. A date in
                        // another order, or with another separator, throws and is reported by the
                        // Error8 handler.
                        int startMonth = Convert.ToInt32(startDate.Split('/')[0]);
                        DateTime start = new DateTime(startYear, startMonth, Convert.ToInt32(startDate.Split('/')[1]), 00, 00, 00);
                        // start is moved to one hour before the start day's midnight, so the span
                        // below counts from that earlier hour.
                        start = start.AddHours(-1);
                        // The first record's timestamp is parsed back from its "M/d/yy h:00tt"
                        // text, so that format must stay readable by Convert.ToDateTime.
                        DateTime firstTime = Convert.ToDateTime(doc.FirstChild.LastChild.FirstChild.Attributes["timestamp"].Value.ToString());

                        int timeSpanHours = 0;
                        TimeSpan timespanForHours = firstTime.Subtract(start);

                        // TotalHours is rounded to the nearest whole hour. Worked case: a first
                        // record at 03:00 on the start day is 4 hours after the 23:00 start, so
                        // the loop prepends records for i = 4, 3, 2 and 1, stamped 03:00, 02:00,
                        // 01:00 and 00:00. Each one is prepended, so they end up in the order
                        // 00:00 to 03:00, ahead of the first data record. A span of 0 or 1 adds
                        // nothing.
                        timeSpanHours = Convert.ToInt32(timespanForHours.TotalHours);
                        if (timeSpanHours > 1)
                        {
                            for (int i = timeSpanHours; i > 0; i--)
                            {
                                var record = doc.CreateElement("record");
                                doc.FirstChild.LastChild.PrependChild(record);

                                record.SetAttribute("value", "");
                                record.SetAttribute("timestamp", firstTime.AddHours(i - timeSpanHours).ToString("M/d/yy h:00tt"));
                            }
                        }

                        // lastTime is read after the front padding, which only touched the start
                        // of the list, so it is still the newest data record.
                        DateTime lastTime = Convert.ToDateTime(doc.FirstChild.LastChild.LastChild.Attributes["timestamp"].Value.ToString());

                        int lastYear = Convert.ToInt32(endDate.Split('/')[2]);
                        int lastMonth = Convert.ToInt32(endDate.Split('/')[0]);
                        // end is 23:00 of the end day, the last hourly slot of the range.
                        DateTime end = new DateTime(lastYear, lastMonth, Convert.ToInt32(endDate.Split('/')[1]), 23, 00, 00);

                        timespanForHours = end.Subtract(lastTime);
                        // Worked case: a last record at 20:00 gives a span of 3, so fillInTheGaps
                        // appends empty records at 21:00, 22:00 and 23:00.
                        timeSpanHours = Convert.ToInt32(timespanForHours.TotalHours);

                        if (timeSpanHours > 1)
                        {
                            doc = fillInTheGaps(doc, timeSpanHours, "hours", false, lastTime);
                        }

                        //create the stats xml
                        XmlElement statistics = doc.CreateElement("statistics");
                        // statistics is added to the point after all its records, so it becomes
                        // the point's last child. The tics count below subtracts it for that
                        // reason.
                        element.AppendChild(statistics);


                        try
                        {
                            //max
                            string value = "100";
                            // value starts at "100" and stays there when no record qualifies or
                            // the XPath fails. An all-empty series therefore reports max 100 and,
                            // below, min 0.
                            XmlElement xmlMax = doc.CreateElement("max");
                            XmlNodeList nodes = null;
                            try
                            {
                                // XPath relational operators compare numerically, so a record is
                                // selected when no sibling record holds a larger value. Empty
                                // values are excluded by the last test and never win a comparison,
                                // because they convert to NaN. Ties are all selected and the loop
                                // keeps the last one. Values 5, 9, 2, 9 select both 9s and yield
                                // "9".
                                nodes = doc.FirstChild.LastChild.SelectNodes("record[not(@value < preceding-sibling::record/@value) and not(@value < following-sibling::record/@value) and not(@value = '')]");

                                foreach (XmlNode node in nodes)
                                {
                                    value = node.Attributes["value"].Value;
                                }

                            }
                            catch { }

                            xmlMax.SetAttribute("value", value);
                            statistics.AppendChild(xmlMax);

                            //min
                            XmlElement xmlMin = doc.CreateElement("min");
                            value = "0";
                            try
                            {

                                // This is the same test mirrored: it selects records with no
                                // smaller sibling value. For 5, 9, 2, 9 only the 2 is selected.
                                nodes = doc.FirstChild.LastChild.SelectNodes("record[not(@value > preceding-sibling::record/@value) and not(@value > following-sibling::record/@value) and not(@value = '')]");

                                foreach (XmlNode node in nodes)
                                {
                                    value = node.Attributes["value"].Value;
                                }

                            }
                            catch { }

                            xmlMin.SetAttribute("value", value);
                            statistics.AppendChild(xmlMin);

                            XmlElement xmlTicNumber = doc.CreateElement("tics");
                            // At this point the point's children are its records plus the
                            // statistics element. Count - 1 is therefore the number of records,
                            // padding included, so three records give tics 3.
                            xmlTicNumber.SetAttribute("value", (doc.FirstChild.LastChild.ChildNodes.Count - 1).ToString());
                            statistics.AppendChild(xmlTicNumber);

                            //is digital
                            XmlElement xmlIsDigital = doc.CreateElement("isdigital");
                            // PointIsDigital receives only the part of the id before the comma and
                            // looks it up in the Points table, treating any failure as false. The
                            // result is written as "true" or "false".
                            xmlIsDigital.SetAttribute("value", PointIsDigital(id.Split(',')[0]).ToString().ToLower());
                            statistics.AppendChild(xmlIsDigital);

                        }
                        catch (Exception ex)
                        {
                            mainError.InnerText = "Error5: " + ex.ToString();
                            doc.DocumentElement.AppendChild(mainError);

                        }
                    }
                    else
                    {
                        // A point with no records keeps its empty point element and gets this
                        // message. No statistics element is added for it.
                        mainError.InnerText = "No data found in date range " + startDate + " to " + endDate + " for Point " + id;
                        doc.DocumentElement.AppendChild(mainError);
                    }


                    //log data
                    try
                    {
                        // Logging runs for every id, with or without data. If it fails, for
                        // example on a non-numeric AG_UserName in Convert.ToInt16, the failure is
                        // reported as Error7 and the point keeps its records.
                        logging.LogThis(DateTime.UtcNow, "User: " + usr + " downloaded trends for point " + id + ", from " + startDate + " to " + endDate, "Trend Viewer", Convert.ToInt16(uid), HttpContext.Current.Request.UserHostAddress, Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);
                    }
                    catch (Exception ex)
                    {
                        mainError.InnerText = "Error7: " + ex.ToString();
                        doc.DocumentElement.AppendChild(mainError);
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure for this id is reported, including a malformed date
                    // string, and the loop continues with the next id.
                    mainError.InnerText = "Error8: " + ex.ToString();
                    doc.DocumentElement.AppendChild(mainError);
                }


            }
        }
        else
        {
            // Unauthorized calls are logged, and the reply is a root holding only the credentials
            // Error.
            logging.LogThis(DateTime.UtcNow, "User: " + usr + " tried to download trends and failed due to unautherized access", "Trends", Convert.ToInt16(uid), "Trend Viewer", Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);

            mainError.InnerText = "You do not have the proper credentials or your sesion has expired. To view this data please re-login or see your system administrator.";
            doc.DocumentElement.AppendChild(mainError);
        }


        // The reply is the root as an XML string, even when it holds only Error elements.
        return doc.OuterXml;
    }

    /// <summary>
    /// Follows the same flow as getTrendsGroupedByHour, using daily records from qGroupByDate.
    /// Timestamps are "M/d/yy", spans are counted in whole days, and the front padding counts from
    /// the day before startDate.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string getTrendsGroupedByDay(string[] ids, string startDate, string endDate, int precision, int timeOffset)
    {
        QGenerics.qGenerics logging = new QGenerics.qGenerics();

        XmlDocument doc = new XmlDocument();
        XmlElement mainError = doc.CreateElement("Error");

        doc.LoadXml("<root/>");

        //logging
        string usr = "x";
        if (Session["MM_Username"] == null)
        {
            usr = "";
        }
        else
        {
            usr = Session["MM_Username"].ToString();
        }

        string uid = "0";
        if (Session["AG_UserName"] == null)
        {
            uid = "0";
        }
        else
        {
            uid = Session["AG_UserName"].ToString();
        }


        if (Session["AG_AllowTrends"] != null && Session["AG_AllowTrends"].ToString().ToLower() == "true")
        {
            foreach (var id in ids)
            {
                try
                {
                    var element = doc.CreateElement("point");
                    element.SetAttribute("id", id);
                    doc.DocumentElement.AppendChild(element);

                    int oldestDB = oldestDatabase(startDate, id, timeOffset);

                    // Archives are read oldest first, as in the hourly method, so each day's
                    // records land in order.
                    for (int dbNumber = oldestDB; dbNumber >= 0; dbNumber--)
                    {
                        doc = (loadTrendsDay(doc, id, startDate, endDate, timeOffset, precision, dbNumber.ToString()));
                    }

                    if (doc.FirstChild.LastChild.HasChildNodes)
                    {
                        //Start
                        int startYear = Convert.ToInt32(startDate.Split('/')[2]);
                        int startMonth = Convert.ToInt32(startDate.Split('/')[0]);
                        DateTime start = new DateTime(startYear, startMonth, Convert.ToInt32(startDate.Split('/')[1]), 00, 00, 00);
                        // start is midnight of the day before startDate.
                        start = start.AddDays(-1);
                        DateTime firstTime = Convert.ToDateTime(doc.FirstChild.LastChild.FirstChild.Attributes["timestamp"].Value.ToString());

                        int timeSpanDays = 0;
                        TimeSpan timespanForHours = firstTime.Subtract(start);

                        // TotalDays is rounded to the nearest day. Worked case: a first record on
                        // the third day of the range is 3 days after the day before the start.
                        // Records for i = 3, 2 and 1 are prepended, so they are stamped with the
                        // start day, the next day and the first record's own day, in that order.
                        timeSpanDays = Convert.ToInt32(timespanForHours.TotalDays);
                        if (timeSpanDays > 1)
                        {
                            for (int i = timeSpanDays; i > 0; i--)
                            {
                                var record = doc.CreateElement("record");
                                doc.FirstChild.LastChild.PrependChild(record);

                                record.SetAttribute("value", "");
                                record.SetAttribute("timestamp", firstTime.AddDays(i - timeSpanDays).ToString("M/d/yy"));
                            }
                        }

                        // lastTime is the newest record; its "M/d/yy" text parses to midnight.
                        DateTime lastTime = Convert.ToDateTime(doc.FirstChild.LastChild.LastChild.Attributes["timestamp"].Value.ToString());

                        int lastYear = Convert.ToInt32(endDate.Split('/')[2]);
                        int lastMonth = Convert.ToInt32(endDate.Split('/')[0]);
                        // end is 23:00 of the end day. A last record at midnight of the end day
                        // gives 23 hours, which rounds to 1 day and adds no padding.
                        DateTime end = new DateTime(lastYear, lastMonth, Convert.ToInt32(endDate.Split('/')[1]), 23, 00, 00);

                        timespanForHours = end.Subtract(lastTime);
                        timeSpanDays = Convert.ToInt32(timespanForHours.TotalDays);



                        if (timeSpanDays > 1)
                        {
                            doc = fillInTheGaps(doc, timeSpanDays, "days", false, lastTime);
                        }

                        // Statistics follow the rules of the hourly method: max defaults to 100,
                        // min defaults to 0, and tics counts records including padding.
                        XmlElement statistics = doc.CreateElement("statistics");
                        element.AppendChild(statistics);


                        try
                        {
                            //max

                            string value = "100";
                            XmlElement xmlMax = doc.CreateElement("max");
                            XmlNodeList nodes = null;
                            try
                            {
                                nodes = doc.FirstChild.LastChild.SelectNodes("record[not(@value < preceding-sibling::record/@value) and not(@value < following-sibling::record/@value) and not(@value = '')]");

                                foreach (XmlNode node in nodes)
                                {
                                    value = node.Attributes["value"].Value;
                                }

                            }
                            catch { }

                            xmlMax.SetAttribute("value", value);
                            statistics.AppendChild(xmlMax);

                            //min
                            XmlElement xmlMin = doc.CreateElement("min");
                            value = "0";
                            try
                            {

                                nodes = doc.FirstChild.LastChild.SelectNodes("record[not(@value > preceding-sibling::record/@value) and not(@value > following-sibling::record/@value) and not(@value = '')]");

                                foreach (XmlNode node in nodes)
                                {
                                    value = node.Attributes["value"].Value;
                                }

                            }
                            catch { }

                            xmlMin.SetAttribute("value", value);
                            statistics.AppendChild(xmlMin);

                            XmlElement xmlTicNumber = doc.CreateElement("tics");
                            xmlTicNumber.SetAttribute("value", (doc.FirstChild.LastChild.ChildNodes.Count - 1).ToString());
                            statistics.AppendChild(xmlTicNumber);

                            //is digital
                            XmlElement xmlIsDigital = doc.CreateElement("isdigital");
                            xmlIsDigital.SetAttribute("value", PointIsDigital(id.Split(',')[0]).ToString().ToLower());
                            statistics.AppendChild(xmlIsDigital);
                        }
                        catch (Exception ex)
                        {
                            mainError.InnerText = "Error5: " + ex.ToString();
                            doc.DocumentElement.AppendChild(mainError);

                        }
                    }
                    else
                    {
                        mainError.InnerText = "No data found in date range " + startDate + " to " + endDate + " for Point " + id;
                        doc.DocumentElement.AppendChild(mainError);
                    }


                    //log data
                    try
                    {
                        logging.LogThis(DateTime.UtcNow, "User: " + usr + " downloaded trends for point " + id + ", from " + startDate + " to " + endDate, "Trend Viewer", Convert.ToInt16(uid), HttpContext.Current.Request.UserHostAddress, Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);
                    }
                    catch (Exception ex)
                    {
                        mainError.InnerText = "Error7: " + ex.ToString();
                        doc.DocumentElement.AppendChild(mainError);
                    }
                }
                catch (Exception ex)
                {
                    mainError.InnerText = "Error8: " + ex.ToString();
                    doc.DocumentElement.AppendChild(mainError);
                }


            }
        }
        else
        {
            logging.LogThis(DateTime.UtcNow, "User: " + usr + " tried to download trends and failed due to unautherized access", "Trends", Convert.ToInt16(uid), "Trend Viewer", Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);

            mainError.InnerText = "You do not have the proper credentials or your sesion has expired. To view this data please re-login or see your system administrator.";
            doc.DocumentElement.AppendChild(mainError);
        }


        return doc.OuterXml;
    }

    /// <summary>
    /// Returns stored samples per id with no grouping and no edge padding. Archive averages and
    /// live values are rounded to precision, shifted by timeOffset hours and stamped "M/d/yy
    /// HH:mm", oldest archive first. Statistics are added as in the grouped methods.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string getTrendsRaw(string[] ids, string startDate, string endDate, int precision, int timeOffset)
    {
        QGenerics.qGenerics logging = new QGenerics.qGenerics();

        XmlDocument doc = new XmlDocument();
        XmlElement mainError = doc.CreateElement("Error");

        doc.LoadXml("<root/>");

        //logging
        string usr = "x";
        if (Session["MM_Username"] == null)
        {
            usr = "";
        }
        else
        {
            usr = Session["MM_Username"].ToString();
        }

        string uid = "0";
        if (Session["AG_UserName"] == null)
        {
            uid = "0";
        }
        else
        {
            uid = Session["AG_UserName"].ToString();
        }


        if (Session["AG_AllowTrends"] != null && Session["AG_AllowTrends"].ToString().ToLower() == "true")
        {
            foreach (var id in ids)
            {
                try
                {
                    var element = doc.CreateElement("point");

                    element.SetAttribute("id", id);
                    doc.DocumentElement.AppendChild(element);

                    int oldestDB = oldestDatabase(startDate, id, timeOffset);

                    for (int dbNumber = oldestDB; dbNumber >= 0; dbNumber--)
                    {
                        // site defaults to "1" for ids without a comma. The point number and the
                        // site are passed to loadTrendsRaw separately.
                        string site = "1";



                        try
                        {
                            if (id.Contains(','))
                            {
                                site = id.Split(',')[1];
                            }

                        }
                        catch { }
                        // Only the point number goes in as pointID; the site is filtered through
                        // the SiteID column.
                        doc = (loadTrendsRaw(doc, id.Split(',')[0], startDate, endDate, timeOffset, precision, dbNumber, site));
                    }

                    // No padding is done here, so tics below is the number of stored samples in
                    // the range.
                    if (doc.FirstChild.LastChild.HasChildNodes)
                    {

                        XmlElement statistics = doc.CreateElement("statistics");
                        element.AppendChild(statistics);


                        try
                        {
                            //max
                            string value = "100";
                            XmlElement xmlMax = doc.CreateElement("max");
                            XmlNodeList nodes = null;
                            try
                            {
                                nodes = doc.FirstChild.LastChild.SelectNodes("record[not(@value < preceding-sibling::record/@value) and not(@value < following-sibling::record/@value) and not(@value = '')]");

                                foreach (XmlNode node in nodes)
                                {
                                    value = node.Attributes["value"].Value;
                                }

                            }
                            catch { }

                            xmlMax.SetAttribute("value", value);
                            statistics.AppendChild(xmlMax);

                            //min
                            XmlElement xmlMin = doc.CreateElement("min");
                            value = "0";
                            try
                            {

                                nodes = doc.FirstChild.LastChild.SelectNodes("record[not(@value > preceding-sibling::record/@value) and not(@value > following-sibling::record/@value) and not(@value = '')]");

                                foreach (XmlNode node in nodes)
                                {
                                    value = node.Attributes["value"].Value;
                                }

                            }
                            catch { }

                            xmlMin.SetAttribute("value", value);
                            statistics.AppendChild(xmlMin);

                            XmlElement xmlTicNumber = doc.CreateElement("tics");
                            xmlTicNumber.SetAttribute("value", (doc.FirstChild.LastChild.ChildNodes.Count - 1).ToString());
                            statistics.AppendChild(xmlTicNumber);

                            //is digital
                            XmlElement xmlIsDigital = doc.CreateElement("isdigital");
                            xmlIsDigital.SetAttribute("value", PointIsDigital(id.Split(',')[0]).ToString().ToLower());
                            statistics.AppendChild(xmlIsDigital);
                        }
                        catch (Exception ex)
                        {
                            mainError.InnerText = "Error5: " + ex.ToString();
                            doc.DocumentElement.AppendChild(mainError);

                        }
                    }
                    else
                    {

                        mainError.InnerText = "No data found in date range " + startDate + " to " + endDate + " for Point " + id;
                        doc.DocumentElement.AppendChild(mainError);
                    }


                    //log data
                    try
                    {
                        logging.LogThis(DateTime.UtcNow, "User: " + usr + " downloaded trends for point " + id + ", from " + startDate + " to " + endDate, "Trend Viewer", Convert.ToInt16(uid), HttpContext.Current.Request.UserHostAddress, Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);
                    }
                    catch (Exception ex)
                    {
                        mainError.InnerText = "Error7: " + ex.ToString();
                        doc.DocumentElement.AppendChild(mainError);
                    }
                }
                catch (Exception ex)
                {
                    mainError.InnerText = "Error8: " + ex.ToString();
                    doc.DocumentElement.AppendChild(mainError);
                }


            }
        }
        else
        {
            logging.LogThis(DateTime.UtcNow, "User: " + usr + " tried to download trends and failed due to unautherized access", "Trends", Convert.ToInt16(uid), "Trend Viewer", Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);

            mainError.InnerText = "You do not have the proper credentials or your sesion has expired. To view this data please re-login or see your system administrator.";
            doc.DocumentElement.AppendChild(mainError);
        }


        return doc.OuterXml;
    }

    /// <summary>
    /// Returns one point element per id with max, min and avg attributes computed in SQL over the
    /// requested range and rounded to precision. Archive tables supply ValueMax, ValueMin and
    /// ValueAvg, while the live Trends table supplies PointValue. A refusal returns a root with an
    /// err element carrying a display attribute, a different shape from the Error elements the
    /// other methods return.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string getStatistics(string[] ids, string startDate, string endDate, int precision, int timeOffset)
    {

        XmlDocument doc = new XmlDocument();
        XmlElement error = doc.CreateElement("Error");

        doc.LoadXml("<root/>");

        try
        {
            // A missing session value makes ToString throw, which the catch reports as no
            // logged-in user. A value other than "true" or "false" also lands there, because
            // Convert.ToBoolean throws on it.
            bool allowTrends = Convert.ToBoolean(Session["AG_AllowTrends"].ToString());
            if (!allowTrends)
            {
                XmlElement errorAlert = doc.CreateElement("err");
                errorAlert.SetAttribute("display", "Error: The current User is not allowed this action.");
                doc.DocumentElement.AppendChild(errorAlert);
                return doc.OuterXml;
            }
        }
        catch
        {
            XmlElement errorAlert = doc.CreateElement("err");
            errorAlert.SetAttribute("display", "Error: No user is logged in please login first.");
            doc.DocumentElement.AppendChild(errorAlert);
            return doc.OuterXml;
        }

        foreach (var id in ids)
        {
            try
            {
                var element = doc.CreateElement("point");
                element.SetAttribute("id", id);

                // max, min and the list of per-database averages start fresh for each id and are
                // combined across databases below.
                double max = 0;
                double min = 0;
                ArrayList avgs = new ArrayList();

                int oldestDB = oldestDatabase(startDate, id, timeOffset);

                // One connection and one command serve every database for this id. The parameters
                // are added once, and each pass swaps the connection string and the SQL text.
                using (System.Data.SqlClient.SqlConnection SqlDBconn = new System.Data.SqlClient.SqlConnection())
                {
                    System.Data.SqlClient.SqlCommand queryCommand = new System.Data.SqlClient.SqlCommand();
                    SqlDataReader sqlDBreader = null;
                    queryCommand.Connection = SqlDBconn;
                    queryCommand.CommandTimeout = 120;
                    try
                    {
                        string site = "1";

                        try
                        {
                            if (id.Contains(','))
                            {
                                site = id.Split(',')[1];
                            }
                        }
                        catch { }

                        // Dates are passed as strings, so SQL Server converts them when comparing
                        // against the shifted TimeStamp.
                        queryCommand.Parameters.Add(new SqlParameter("@TimeOffset", timeOffset));
                        queryCommand.Parameters.Add(new SqlParameter("@StartDate", startDate));
                        queryCommand.Parameters.Add(new SqlParameter("@EndDate", endDate));
                        queryCommand.Parameters.Add(new SqlParameter("@PointID", id.Split(',')[0]));
                        queryCommand.Parameters.Add(new SqlParameter("@Site", site));

                        //trend sql db
                        for (int i = oldestDB; i >= 0; i--)
                        {
                            try
                            {
                                // ConnectionString can only be set while the connection is closed,
                                // which is why each pass ends with SqlDBconn.Close() below.
                                SqlDBconn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetTrends" + i.ToString()];

                                // Database 0 holds raw samples in Trends. Archives hold per-period
                                // summaries in TrendsArchive, so the query takes the max of their
                                // maxima, the min of their minima and the average of their
                                // averages.
                                if (i == 0)
                                {
                                    queryCommand.CommandText = "SELECT MAX(PointValue)AS Max, MIN(PointValue) AS Min, AVG(PointValue) AS Avg FROM Trends WHERE (DATEADD(hour,@TimeOffset,TimeStamp) BETWEEN @StartDate AND @EndDate) AND PointID = @PointID AND SiteID = @Site";
                                }
                                else
                                {
                                    queryCommand.CommandText = "SELECT MAX(ValueMax) AS Max, MIN(ValueMin) AS Min, AVG(ValueAvg) AS Avg FROM TrendsArchive WHERE (DATEADD(hour,@TimeOffset,TimeStamp) BETWEEN @StartDate AND @EndDate) AND PointID = @PointID AND SiteID = @Site";
                                }


                                SqlDBconn.Open();

                                sqlDBreader = queryCommand.ExecuteReader();
                            }
                            catch
                            {

                            }
                            // If open or execute failed, sqlDBreader still holds its earlier
                            // value: null on the first pass, or the previous pass's closed reader.
                            // HasRows then throws and the catch below breaks out of the scan.
                            try
                            {
                                if (sqlDBreader.HasRows)
                                {
                                    while (sqlDBreader.Read())
                                    {
                                        // An aggregate over no rows still returns one row of
                                        // nulls. Skipping the row when Avg, column 2, is null
                                        // keeps a database with no data from resetting max and
                                        // min.
                                        if (sqlDBreader.IsDBNull(2))
                                            continue;
                                        // The first database with data seeds max and min, and
                                        // later ones fold in through Math.Max and Math.Min. Worked
                                        // case: archive 2 gives max 40 and min 5, the live table
                                        // gives max 55 and min 8, and the result is max 55, min 5.
                                        if (avgs.Count == 0)
                                        {
                                            max = sqlDBreader.GetDouble(0);
                                            min = sqlDBreader.GetDouble(1);
                                            avgs.Add(sqlDBreader.GetDouble(2));
                                        }
                                        else
                                        {
                                            max = Math.Max(max, sqlDBreader.GetDouble(0));
                                            min = Math.Min(min, sqlDBreader.GetDouble(1));
                                            avgs.Add(sqlDBreader.GetDouble(2));
                                        }
                                    }
                                }
                                SqlDBconn.Close();
                                sqlDBreader.Close();
                            }
                            catch
                            {
                                // Any failure while reading or closing stops the scan of newer
                                // databases. The values gathered so far are still written below.
                                break;
                            }
                        }

                        // max and min stay 0 when no database had data.
                        element.SetAttribute("max", Math.Round(max, precision).ToString());
                        element.SetAttribute("min", Math.Round(min, precision).ToString());

                        // max is reused here as the running sum. The average is the plain mean of
                        // the per-database averages, not weighted by row counts, so averages 10
                        // and 20 give 15 whatever each database's sample count. With no averages
                        // the division is 0 / 0, which gives NaN, and the avg attribute holds its
                        // rounded text.
                        max = 0;
                        foreach (double num in avgs)
                        {
                            max += num;
                        }
                        max /= avgs.ToArray().Length;
                        element.SetAttribute("avg", Math.Round(max, precision).ToString());

                        // The point element is attached only after all three attributes are set.
                        // An id that fails earlier leaves no point element, only the Error.
                        doc.DocumentElement.AppendChild(element);
                    }
                    catch (Exception ex)
                    {
                        // error is one element reused for every message, so the reply keeps only
                        // the latest message, placed at the end of the root.
                        error.InnerText = "Error1: " + ex.ToString();
                        doc.DocumentElement.AppendChild(error);
                    }
                    finally
                    {
                        try
                        {
                            queryCommand.Dispose();
                            if (sqlDBreader != null) sqlDBreader.Dispose();
                            SqlDBconn.Dispose();
                        }
                        catch (Exception ex)
                        {
                            error.InnerText = "Error2: " + ex.ToString();
                            doc.DocumentElement.AppendChild(error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error.InnerText = "Error3: " + ex.ToString();
                doc.DocumentElement.AppendChild(error);
            }
        }

        return doc.OuterXml;
    }

    /// <summary>
    /// Adds records with value "" to the root's last child, the point being built, and returns the
    /// same document. With isRetroactive false it appends gap records at dateTime + 1 through
    /// dateTime + gap units. With isRetroactive true it appends gap - 1 records at dateTime - (gap
    /// - 1) through dateTime - 1, the slots strictly between the previous record and dateTime; the
    /// caller adds dateTime's own record afterwards. Any unit other than days or hours leaves the
    /// document unchanged.
    /// </summary>
    private XmlDocument fillInTheGaps(XmlDocument doc, int gap, string daysORhours, bool isRetroactive, DateTime dateTime)
    {
        switch (daysORhours.ToLower())
        {
            case "days":
                try
                {
                    if (!isRetroactive)
                    {
                        // Worked case: a gap of 3 after a last record on day D appends D+1, D+2
                        // and D+3.
                        for (int i = 0; i < gap; i++)
                        {
                            var record = doc.CreateElement("record");
                            doc.FirstChild.LastChild.AppendChild(record);

                            record.SetAttribute("value", "");
                            record.SetAttribute("timestamp", dateTime.AddDays(i + 1).ToString("M/d/yy"));
                        }
                    }
                    else
                    {

                        // Worked case: a gap of 4 before day D appends D-3, D-2 and D-1; the
                        // caller then adds D itself.
                        for (int i = 1; i < gap; i++)
                        {

                            var record = doc.CreateElement("record");
                            doc.FirstChild.LastChild.AppendChild(record);

                            record.SetAttribute("value", "");
                            record.SetAttribute("timestamp", dateTime.AddDays(i - gap).ToString("M/d/yy"));
                        }
                    }

                }
                catch
                {
                    // A failure part way keeps the records already appended.
                    return doc;
                }
                break;
            case "hours":
                try
                {
                    if (!isRetroactive)
                    {
                        for (int i = 0; i < gap; i++)
                        {
                            var record = doc.CreateElement("record");
                            doc.FirstChild.LastChild.AppendChild(record);

                            record.SetAttribute("value", "");
                            // Hour slots use the same "M/d/yy h:00tt" text as loadTrendsHour,
                            // because the last record is later parsed back from that text.
                            record.SetAttribute("timestamp", dateTime.AddHours(i + 1).ToString("M/d/yy h:00tt"));
                        }
                    }
                    else
                    {
                        for (int i = 1; i < gap; i++)
                        {
                            var record = doc.CreateElement("record");
                            doc.FirstChild.LastChild.AppendChild(record);

                            record.SetAttribute("value", "");
                            record.SetAttribute("timestamp", dateTime.AddHours(i - gap).ToString("M/d/yy h:00tt"));
                        }
                    }

                }
                catch
                {
                    return doc;
                }
                break;
        }

        return doc;

    }


    private double getMaxValue(string id, string startDateTime, string endDateTime, int timeOffset, int dbNumber)
    {
        double MaxVal = 0;

        using (System.Data.SqlClient.SqlConnection SqlDBconn = new System.Data.SqlClient.SqlConnection())
        {
            SqlDBconn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetTrends" + dbNumber];
            string query = "SELECT MAX(PointValue) FROM Trends WHERE (DATEADD(hour,@TimeOffset,TimeStamp) BETWEEN @StartDate AND @EndDate) AND PointID = @PointID";
            if (dbNumber > 0)
            {
                query = "SELECT MAX(ValueMax) FROM TrendsArchive WHERE (DATEADD(hour,@TimeOffset,TimeStamp) BETWEEN @StartDate AND @EndDate) AND PointID = @PointID";
            }

            System.Data.SqlClient.SqlCommand queryCommand = new System.Data.SqlClient.SqlCommand(query, SqlDBconn);
            queryCommand.Parameters.Add(new SqlParameter("@TimeOffset", timeOffset));
            queryCommand.Parameters.Add(new SqlParameter("@StartDate", startDateTime));
            queryCommand.Parameters.Add(new SqlParameter("@EndDate", endDateTime));
            queryCommand.Parameters.Add(new SqlParameter("@PointID", id));
            SqlDataReader sqlDBreader = null;

            try
            {
                SqlDBconn.Open();
                sqlDBreader = queryCommand.ExecuteReader();
            }
            catch
            {
                SqlDBconn.Dispose();
                queryCommand.Dispose();
                return MaxVal;
            }

            try
            {
                if (sqlDBreader.HasRows)
                {
                    while (sqlDBreader.Read())
                    {
                        MaxVal = Convert.ToDouble(sqlDBreader.GetValue(0));
                    }
                }
            }
            catch (Exception ex)
            {
                string test = "Error 3: " + ex.ToString();
            }
            finally
            {
                try
                {
                    queryCommand.Dispose();
                    if (sqlDBreader != null) sqlDBreader.Dispose();
                    SqlDBconn.Dispose();
                }
                catch (Exception ex)
                {
                    string test = "Error 4: " + ex.ToString();
                }
            }

        }

        return MaxVal;
    }

    /// <summary>
    /// Returns MIN(PointValue), or MIN(ValueMin) for an archive, for the point over the range. On
    /// any failure it returns 1 instead of a minimum. Failures include a connection or query error
    /// and a NULL result, which makes GetDouble throw and sets error.
    /// </summary>
    private double getMinValue(string id, string startDateTime, string endDateTime, int timeOffset, int dbNumber)
    {
        string error = "";
        double val = 0;

        using (System.Data.SqlClient.SqlConnection SqlDBconn = new System.Data.SqlClient.SqlConnection())
        {
            SqlDBconn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetTrends" + dbNumber];
            string query = "SELECT MIN(PointValue) FROM Trends WHERE (DATEADD(hour,@TimeOffset,TimeStamp) BETWEEN @StartDate AND @EndDate) AND PointID = @PointID";
            if (dbNumber > 0)
            {
                query = "SELECT MIN(ValueMin) FROM TrendsArchive WHERE (DATEADD(hour,@TimeOffset,TimeStamp) BETWEEN @StartDate AND @EndDate) AND PointID = @PointID";
            }

            System.Data.SqlClient.SqlCommand queryCommand = new System.Data.SqlClient.SqlCommand(query, SqlDBconn);
            queryCommand.Parameters.Add(new SqlParameter("@TimeOffset", timeOffset));
            queryCommand.Parameters.Add(new SqlParameter("@StartDate", startDateTime));
            queryCommand.Parameters.Add(new SqlParameter("@EndDate", endDateTime));
            queryCommand.Parameters.Add(new SqlParameter("@PointID", id));
            SqlDataReader sqlDBreader = null;

            try
            {
                SqlDBconn.Open();
                sqlDBreader = queryCommand.ExecuteReader();
            }
            catch
            {
                SqlDBconn.Dispose();
                queryCommand.Dispose();
                // A failure to open or execute returns 1 at once, before the reader is used.
                return 1;
            }

            try
            {
                if (sqlDBreader.HasRows)
                {
                    while (sqlDBreader.Read())
                    {
                        val = sqlDBreader.GetDouble(0);
                    }
                }
                else
                {
                    error = "No value found";
                }
            }
            catch (Exception ex)
            {
                error = "Error 3: " + ex.ToString();
            }
            finally
            {
                try
                {
                    queryCommand.Dispose();

                    if (sqlDBreader != null) sqlDBreader.Dispose();

                    SqlDBconn.Dispose();
                }
                catch (Exception ex)
                {
                    error = "Error 4: " + ex.ToString();
                }
            }

        }



        // Any recorded error, including the NULL aggregate of an empty range, turns the result
        // into 1.
        if (error != "") return 1;
        return val;
    }

    /// <summary>
    /// Follows the getMinValue pattern for the average: AVG(PointValue) on the live table,
    /// AVG(ValueAvg) on an archive, and 1 on any failure or empty range.
    /// </summary>
    private double getAvgValue(string id, string startDateTime, string endDateTime, int timeOffset, int dbNumber)
    {
        string error = "";
        double val = 0;

        using (System.Data.SqlClient.SqlConnection SqlDBconn = new System.Data.SqlClient.SqlConnection())
        {
            SqlDBconn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetTrends" + dbNumber];
            string query = "SELECT AVG(PointValue) FROM Trends WHERE (DATEADD(hour,@TimeOffset,TimeStamp) BETWEEN @StartDate AND @EndDate) AND PointID = @PointID";
            if (dbNumber > 0)
            {
                query = "SELECT AVG(ValueAvg) FROM TrendsArchive WHERE (DATEADD(hour,@TimeOffset,TimeStamp) BETWEEN @StartDate AND @EndDate) AND PointID = @PointID";
            }

            System.Data.SqlClient.SqlCommand queryCommand = new System.Data.SqlClient.SqlCommand(query, SqlDBconn);
            queryCommand.Parameters.Add(new SqlParameter("@TimeOffset", timeOffset));
            queryCommand.Parameters.Add(new SqlParameter("@StartDate", startDateTime));
            queryCommand.Parameters.Add(new SqlParameter("@EndDate", endDateTime));
            queryCommand.Parameters.Add(new SqlParameter("@PointID", id));
            SqlDataReader sqlDBreader = null;

            try
            {
                SqlDBconn.Open();
                sqlDBreader = queryCommand.ExecuteReader();
            }
            catch
            {
                SqlDBconn.Dispose();
                queryCommand.Dispose();
                return 1;
            }

            try
            {
                if (sqlDBreader.HasRows)
                {
                    while (sqlDBreader.Read())
                    {
                        val = sqlDBreader.GetDouble(0);
                    }
                }
                else
                {
                    error = "No value found";
                }
            }
            catch (Exception ex)
            {
                error = "Error 3: " + ex.ToString();
            }
            finally
            {
                try
                {
                    queryCommand.Dispose();

                    if (sqlDBreader != null) sqlDBreader.Dispose();

                    SqlDBconn.Dispose();
                }
                catch (Exception ex)
                {
                    error = "Error 4: " + ex.ToString();
                }
            }

        }



        if (error != "") return 1;
        return val;
    }

    /// <summary>
    /// Counts how many archive databases, from 1 upward, hold rows for the point newer than
    /// startDate, stopping at the first that holds none; it returns 0 when archive 1 has none.
    /// Worked case: archives 1 and 2 have rows and archive 3 has none. The loop records 1, then 2,
    /// then at 3 sets the result to 3 - 1 = 2 and ends, and callers then read 2, 1 and 0. Only the
    /// point part of the id is used, and no site filter applies.
    /// </summary>
    private int oldestDatabase(string startDate, string id, int timeOffset)
    {


        // numVals first receives each count read and is then overwritten with the archive number,
        // so it ends holding the result.
        int numVals = 0;

        using (System.Data.SqlClient.SqlConnection SqlDBconn = new System.Data.SqlClient.SqlConnection())
        {
            //trend sql db
            for (int i = 1; i < 5; i++)
            {
                // The archives are connInetTrends1 through connInetTrends4. One connection object
                // is reused, with its ConnectionString reset on each pass.
                SqlDBconn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetTrends" + i.ToString()];

                // The time offset is applied to the stored TimeStamp before comparing, the same
                // shift the loaders use.
                string query = "SELECT COUNT(*) AS count FROM TrendsArchive WHERE PointID = @PointID AND DATEADD(hour,@TimeOffset,TimeStamp) > @StartDate";

                SqlCommand queryCommand = new SqlCommand(query, SqlDBconn);
                queryCommand.Parameters.Add(new SqlParameter("@PointID", id.Split(',')[0]));
                queryCommand.Parameters.Add(new SqlParameter("@TimeOffset", timeOffset));
                queryCommand.Parameters.Add(new SqlParameter("@StartDate", startDate));
                SqlDataReader sqlDBreader = null;

                try
                {

                    SqlDBconn.Open();

                    sqlDBreader = queryCommand.ExecuteReader();
                }
                catch { }

                try
                {
                    // If opening or executing failed, sqlDBreader is null and HasRows throws. The
                    // empty catch then skips the decision for this pass, so the loop goes on to
                    // the next archive with numVals unchanged.
                    if (sqlDBreader.HasRows)
                    {
                        while (sqlDBreader.Read())
                        {
                            numVals = sqlDBreader.GetInt32(0);
                        }
                    }

                    // Setting i to 5 ends the for loop after this pass.
                    if (i == 1 && numVals == 0)
                    {
                        i = 5;
                    }
                    else if (numVals == 0)
                    {
                        numVals = i - 1;
                        i = 5;
                    }
                    else
                    {
                        numVals = i;
                    }
                }
                catch
                {

                }
                finally
                {
                    try
                    {
                        queryCommand.Dispose();

                        if (sqlDBreader != null) sqlDBreader.Dispose();

                        SqlDBconn.Dispose();
                    }
                    catch
                    {

                    }
                }

            }

        }
        return numVals;

    }

    /// <summary>
    /// Appends hourly records for one point from one database's qGroupByHour procedure to the point
    /// element at doc.FirstChild.LastChild, then returns the same document. The gap logic needs the
    /// rows in ascending time with Year, Month, Day, Hour and PointValue columns. Missing hours
    /// between the previous record and each row are padded, and a row in the same hour as the last
    /// record is averaged into it. Every failure is swallowed, leaving the document as far as it
    /// got.
    /// </summary>
    private XmlDocument loadTrendsHour(XmlDocument xmlDoc, string pointID, string startDate, string endDate, int timeOffset, int precision, string dbNumber)
    {


        using (System.Data.SqlClient.SqlConnection SqlDBconn = new System.Data.SqlClient.SqlConnection())
        {
            // dbNumber picks the connInetTrends setting by its number, where "0" is the live
            // database.
            SqlDBconn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetTrends" + dbNumber];

            // The same procedure name is called for every database number, so qGroupByHour must
            // exist in each database read.
            SqlCommand command = new SqlCommand("qGroupByHour", SqlDBconn);
            SqlDataReader reader = null;
            command.CommandTimeout = 120;

            try
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@PointID", pointID));
                command.Parameters.Add(new SqlParameter("@StartDate", startDate));
                command.Parameters.Add(new SqlParameter("@EndDate", endDate));
                command.Parameters.Add(new SqlParameter("@TimeOffset", timeOffset));
                command.Parameters.Add(new SqlParameter("@Precision", precision));
            }
            catch
            { }

            try
            {
                SqlDBconn.Open();
                reader = command.ExecuteReader();
            }
            catch
            { }

            try
            {
                if (reader.HasRows)
                {
                    // With no records yet, priorTime is the current time, so the first row's span
                    // is negative and nothing is padded. Otherwise priorTime is the last record,
                    // which may come from an older database read earlier.
                    DateTime priorTime = DateTime.Now;
                    if (xmlDoc.FirstChild.LastChild.HasChildNodes)
                    {
                        priorTime = Convert.ToDateTime(xmlDoc.FirstChild.LastChild.LastChild.Attributes["timestamp"].Value.ToString());
                    }

                    while (reader.Read())
                    {
                        // The row's hour becomes a DateTime at minute 0. Year, Month, Day and Hour
                        // must convert to valid integers.
                        DateTime currentTime = new DateTime(Convert.ToInt32(reader["Year"]), Convert.ToInt32(reader["Month"]), Convert.ToInt32(reader["Day"]), Convert.ToInt32(reader["Hour"]), 00, 00);

                        TimeSpan timespanForHours = currentTime.Subtract(priorTime);
                        // Worked case: a last record at 03:00 and a row at 07:00 give a span of 4.
                        // fillInTheGaps adds 04:00, 05:00 and 06:00 before the 07:00 record is
                        // appended.
                        int timespanHours = Convert.ToInt32(timespanForHours.TotalHours);
                        if (timespanHours > 1)
                        {
                            xmlDoc = fillInTheGaps(xmlDoc, timespanHours, "hours", true, currentTime);
                        }

                        // Equal times occur when a row falls in the hour already held by the last
                        // record, for example an hour present in two databases. The stored value
                        // becomes the mean of the two, so 10 then 20 gives 15. priorTime is not
                        // moved, so a third row in that hour averages again, giving the newest
                        // value half the weight.
                        if (priorTime == currentTime)
                        {
                            double tempVal = Convert.ToDouble(xmlDoc.FirstChild.LastChild.LastChild.Attributes["value"].Value.ToString());
                            tempVal = (tempVal + Convert.ToDouble(reader["PointValue"].ToString())) / 2;
                            xmlDoc.FirstChild.LastChild.LastChild.Attributes["value"].Value = tempVal.ToString();
                        }
                        else
                        {
                            //create and add new xml node
                            var record = xmlDoc.CreateElement("record");
                            xmlDoc.FirstChild.LastChild.AppendChild(record);

                            // PointValue is stored as the reader's text, so any rounding comes
                            // from the procedure, which receives precision.
                            record.SetAttribute("value", reader["PointValue"].ToString());
                            record.SetAttribute("timestamp", currentTime.ToString("M/d/yy h:00tt"));

                            //update prior time for next loop
                            priorTime = currentTime;
                        }
                    }
                }
            }
            catch
            {

            }
            finally
            {
                command.Dispose();
                SqlDBconn.Dispose();
                if (reader != null) reader.Dispose();
            }
        }

        return xmlDoc;
    }

    /// <summary>
    /// Works as the daily counterpart of loadTrendsHour, using qGroupByDate rows that carry Year,
    /// Month, Date and PointValue. Spans are in whole days, rows on the same day are averaged, and
    /// records are stamped "M/d/yy".
    /// </summary>
    private XmlDocument loadTrendsDay(XmlDocument xmlDoc, string pointID, string startDate, string endDate, int timeOffset, int precision, string dbNumber)
    {


        using (System.Data.SqlClient.SqlConnection SqlDBconn = new System.Data.SqlClient.SqlConnection())
        {
            SqlDBconn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetTrends" + dbNumber];

            SqlCommand command = new SqlCommand("qGroupByDate", SqlDBconn);
            SqlDataReader reader = null;
            command.CommandTimeout = 120;

            try
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@PointID", pointID));
                command.Parameters.Add(new SqlParameter("@StartDate", startDate));
                command.Parameters.Add(new SqlParameter("@EndDate", endDate));
                command.Parameters.Add(new SqlParameter("@TimeOffset", timeOffset));
                command.Parameters.Add(new SqlParameter("@Precision", precision));
            }
            catch
            { }

            try
            {
                SqlDBconn.Open();
                reader = command.ExecuteReader();
            }
            catch
            { }

            try
            {
                if (reader.HasRows)
                {
                    DateTime priorTime = DateTime.Now;
                    if (xmlDoc.FirstChild.LastChild.HasChildNodes)
                    {
                        priorTime = Convert.ToDateTime(xmlDoc.FirstChild.LastChild.LastChild.Attributes["timestamp"].Value.ToString());
                    }

                    while (reader.Read())
                    {
                        // The Date column supplies the day of the month; the time is midnight.
                        DateTime currentTime = new DateTime(Convert.ToInt32(reader["Year"]), Convert.ToInt32(reader["Month"]), Convert.ToInt32(reader["Date"]), 00, 00, 00);

                        TimeSpan timespanForHours = currentTime.Subtract(priorTime);
                        // Worked case: a last record on day D and a row on D+3 give a span of 3,
                        // so D+1 and D+2 are padded before D+3.
                        int timespanHours = Convert.ToInt32(timespanForHours.TotalDays);
                        if (timespanHours > 1)
                        {
                            xmlDoc = fillInTheGaps(xmlDoc, timespanHours, "days", true, currentTime);
                        }

                        if (priorTime == currentTime)
                        {
                            double tempVal = Convert.ToDouble(xmlDoc.FirstChild.LastChild.LastChild.Attributes["value"].Value.ToString());
                            tempVal = (tempVal + Convert.ToDouble(reader["PointValue"].ToString())) / 2;
                            xmlDoc.FirstChild.LastChild.LastChild.Attributes["value"].Value = tempVal.ToString();
                        }
                        else
                        {
                            //create and add new xml node
                            var record = xmlDoc.CreateElement("record");
                            xmlDoc.FirstChild.LastChild.AppendChild(record);

                            record.SetAttribute("value", reader["PointValue"].ToString());
                            record.SetAttribute("timestamp", currentTime.ToString("M/d/yy"));

                            //update prior time for next loop
                            priorTime = currentTime;
                        }
                    }
                }
            }
            catch
            {

            }
            finally
            {
                command.Dispose();
                SqlDBconn.Dispose();
                if (reader != null) reader.Dispose();
            }
        }

        return xmlDoc;
    }

    private XmlDocument loadTrendsRaw(XmlDocument xmlDoc, string pointID, string startDate, string endDate, int timeOffset, int precision, int dbNumber, string site)
    {

        using (System.Data.SqlClient.SqlConnection SqlDBconn = new System.Data.SqlClient.SqlConnection())
        {
            SqlDBconn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetTrends" + dbNumber];
            // BETWEEN includes both ends, and endDate is used exactly as the caller passed it.
            string query = "SELECT ROUND(PointValue, @Precision) AS PointValue, DATEADD(hour, @TimeOffset, TimeStamp) AS Time FROM Trends WHERE (PointID = @PointID) AND (SiteID = @Site) AND (DATEADD(hour, @TimeOffset, TimeStamp) BETWEEN @StartDate AND @EndDate) ORDER BY Time";
            if (dbNumber > 0)
            {
                query = "SELECT ROUND(ValueAvg, @Precision) AS PointValue, DATEADD(hour, @TimeOffset, TimeStamp) AS Time FROM TrendsArchive WHERE (PointID = @PointID) AND (SiteID = @Site) AND (DATEADD(hour, @TimeOffset, TimeStamp) BETWEEN @StartDate AND @EndDate) ORDER BY Time";
            }

            SqlCommand command = new SqlCommand(query, SqlDBconn);
            command.Parameters.Add(new SqlParameter("@Precision", precision));
            command.Parameters.Add(new SqlParameter("@TimeOffset", timeOffset));
            command.Parameters.Add(new SqlParameter("@PointID", pointID));
            command.Parameters.Add(new SqlParameter("@Site", site));
            command.Parameters.Add(new SqlParameter("@StartDate", startDate));
            command.Parameters.Add(new SqlParameter("@EndDate", endDate));
            SqlDataReader reader = null;
            command.CommandTimeout = 120;

            try
            {
                SqlDBconn.Open();

                reader = command.ExecuteReader();
            }
            catch
            { }

            try
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        //create and add new xml node
                        var record = xmlDoc.CreateElement("record");
                        xmlDoc.FirstChild.LastChild.AppendChild(record);

                        record.SetAttribute("value", reader["PointValue"].ToString());

                        // Column 1 is the shifted Time. "HH:mm" keeps minutes, unlike the hourly
                        // and daily formats.
                        DateTime tempTime = reader.GetDateTime(1);

                        record.SetAttribute("timestamp", tempTime.ToString("M/d/yy HH:mm"));
                    }
                }
            }
            catch { }
            finally
            {
                try
                {
                    command.Dispose();

                    if (reader != null) reader.Dispose();

                    SqlDBconn.Dispose();
                }
                catch { }
            }


        }

        return xmlDoc;
    }

    /// <summary>
    /// Looks up the LonIsDigital flag of a point by ID in the Points table of the connDradaDor
    /// database. It returns false when the connection fails, no row matches or reading fails. If
    /// several rows match, the last one read wins.
    /// </summary>
    private bool PointIsDigital(string id)
    {
        bool isDigital = false;
        using (System.Data.SqlClient.SqlConnection SqlDBconn = new System.Data.SqlClient.SqlConnection())
        {
            SqlDBconn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];
            string query = "SELECT LonIsDigital FROM Points WHERE ID = @id";

            System.Data.SqlClient.SqlCommand queryCommand = new System.Data.SqlClient.SqlCommand(query, SqlDBconn);
            queryCommand.Parameters.Add(new SqlParameter("@id", id));
            System.Data.SqlClient.SqlDataReader sqlDBreader = null;

            try
            {
                SqlDBconn.Open();
                sqlDBreader = queryCommand.ExecuteReader();
            }
            catch
            {
                return isDigital;
            }

            try
            {
                if (sqlDBreader.HasRows)
                {
                    while (sqlDBreader.Read())
                    {
                        isDigital = sqlDBreader.GetBoolean(0);
                    }
                }
            }
            catch { }
            finally
            {
                try
                {
                    queryCommand.Dispose();
                    if (sqlDBreader != null) sqlDBreader.Dispose();
                    SqlDBconn.Dispose();
                }
                catch { }
            }

        }

        return isDigital;
    }

    #region get data XML

    /// <summary>
    /// Builds a root of point elements by calling getTrends for each id, using site 1 when the id
    /// has no comma. endDate gets " 11:59 PM" appended so the whole last day is included. A failure
    /// for one id adds an Error element and the loop continues.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string getTrendsGroupedByMin(string[] ids, string startDate, string endDate, int precision, int timeOffset, int interval)
    {
        QGenerics.qGenerics logging = new QGenerics.qGenerics();

        XDocument resultDoc = new XDocument();
        resultDoc = XDocument.Parse("<root/>");

        //logging
        string usr = "x";
        if (Session["MM_Username"] == null)
        {
            usr = "";
        }
        else
        {
            usr = Session["MM_Username"].ToString();
        }

        string uid = "";
        if (Session["AG_UserName"] == null)
        {
            uid = "0";
        }
        else
        {
            uid = Session["AG_UserName"].ToString();
        }

        if (Session["AG_AllowTrends"] != null && Session["AG_AllowTrends"].ToString().ToLower() == "true")
        {
            string site = "1";
            foreach (var id in ids)
            {
                try
                {
                    // site is reset for every id, so a site from an earlier id cannot carry over.
                    site = "1";
                    if (id.Contains(','))
                    {
                        site = id.Split(',')[1];
                    }

                    // getTrends reads only the live database, unlike the hourly and daily methods,
                    // which also read the archives.
                    resultDoc.Root.Add(getTrends(id.Split(',')[0], startDate, endDate + " 11:59 PM", precision, timeOffset , interval, site));

                    // If this log call fails, the catch below adds a "6:" Error for the id, but
                    // the point element added just above stays.
                    logging.LogThis(DateTime.UtcNow, "User: " + usr + " tried download trends for point " + id.Split(',')[0], "Trends", Convert.ToInt16(uid), "Trend Viewer", Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);

                }
                catch (Exception ex)
                {
                    resultDoc.Root.Add(new XElement("Error", "6: " + ex.Message));
                }
            }
        }
        else
        {
            logging.LogThis(DateTime.UtcNow, "User: " + usr + " tried to download trends and failed due to unautherized access", "Trends", Convert.ToInt16(uid), "Trend Viewer", Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);

            resultDoc.Root.Add(new XElement("Error", "You do not have the proper credentials or your sesion has expired. To view this data please re-login or see your system administrator."));
        }



        return resultDoc.ToString();
    }

    /// <summary>
    /// Reads interval-grouped values for one point and site from qGroupByMinutes on the live
    /// database only. It returns a point element whose records are spaced interval minutes apart
    /// from startDate to endDate, empty where the procedure returned nothing, then a statistics
    /// element with isdigital, max, min, avg and tics. Column 0 of each row is a time and column 1
    /// its value.
    /// </summary>
    public XElement getTrends(string pointID, string startDate, string endDate, int precision, int timeOffset, int interval, string siteID)
    {
        string timeFormat = "M/d/yy HH:mm";
        if (interval > 720)
        {
            //more than 12 hours (720 min) just show date
            timeFormat = "M/d/yy";
        }

        // The id attribute rebuilds the "pointId,siteId" form that the caller split.
        XElement doc = new XElement("point",
                                    new XAttribute("id", pointID + "," + siteID));
                                    

        try
        {
            using (SqlConnection conn = new SqlConnection())
            {


                conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetTrends0"];
                SqlCommand command = new SqlCommand("qGroupByMinutes", conn);
                SqlDataReader reader = null;
                command.CommandTimeout = 120;

                try
                {
                    
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@PointID", pointID));
                    command.Parameters.Add(new SqlParameter("@StartDate", startDate));
                    command.Parameters.Add(new SqlParameter("@EndDate", endDate));
                    command.Parameters.Add(new SqlParameter("@TimeOffset", timeOffset));
                    command.Parameters.Add(new SqlParameter("@Precision", precision));
                    command.Parameters.Add(new SqlParameter("@Interval", interval));
                    command.Parameters.Add(new SqlParameter("@Site", siteID));
                }
                catch (Exception ex)
                {
                    // The number in each message marks the stage that failed: 1 parameters, 2 open
                    // or execute, 3 statistics, 4 reading, 5 anything else.
                    doc.Add(new XElement("Error", "1:" + ex.Message));
                }

                try
                {
                    conn.Open();
                    reader = command.ExecuteReader();
                }
                catch (Exception ex)
                {
                    doc.Add(new XElement("Error", "2:" + ex.Message));
                }



                try
                {
                    if (reader.HasRows)
                    {
                        // startOfBlock tracks the time of the last record written, starting at
                        // startDate. Gaps are measured from it.
                        DateTime startOfBlock = System.DateTime.Parse(startDate);
                        // max and min start at the extremes of double, so the first row sets both.
                        double max = Double.MinValue;
                        double min = Double.MaxValue;
                        double avg = 0;
                        int avgCount = 0;
                        XElement stats = null;

                        // Only points at site 1 are looked up in Points. Points at any other site
                        // are reported as not digital.
                        if (siteID == "1")
                        {
                            stats = new XElement("statistics",
                                                  new XElement("isdigital",
                                                              new XAttribute("value", PointIsDigital(pointID).ToString())));
                        }
                        else
                        {
                            stats = new XElement("statistics",
                                                  new XElement("isdigital",
                                                              new XAttribute("value", "False")));
                        }


                        while (reader.Read())
                        {

                            // The value is written as the reader's text, so the procedure's
                            // rounding to precision shows as it is.
                            string lastPointRead = reader.GetValue(1).ToString();
                            DateTime currentTime = reader.GetDateTime(0);
                            // Each record is stamped one second after its column 0 time, so a row
                            // at 00:44:59 becomes the 00:45 record.
                            DateTime endOfBlocks = currentTime.AddSeconds(1);

                            max = Math.Max(max, reader.GetDouble(1));
                            min = Math.Min(min, reader.GetDouble(1));

                            try
                            {
                                // avg holds the running sum until the division in the statistics
                                // below.
                                avg += reader.GetDouble(1);
                                avgCount++;
                            }
                            catch { }

                            // A row whose stamp equals the last record's stamp is moved one
                            // interval later, except while startOfBlock is still the start. After
                            // a 01:00 record, another 00:59:59 row is stamped 01:15.
                            if (endOfBlocks == startOfBlock && startOfBlock != System.DateTime.Parse(startDate))
                            {
                                endOfBlocks = endOfBlocks.AddMinutes(interval);
                            }
                            else
                            {
                                TimeSpan tempTimeSpan = endOfBlocks - startOfBlock;
                                // Gap slots are the whole minutes since the last record divided by
                                // interval, rounded to the nearest integer by Convert.ToInt32.
                                // Worked case with interval 15 and a 00:00 start: a first row at
                                // 00:44:59 gives 45 / 15 = 3, so the loop runs for ii = 1 and 2.
                                int tempTimeSpanMin = Convert.ToInt32(Math.Floor(tempTimeSpan.TotalMinutes) / interval);

                                Boolean AddingBeginning = false;

                                for (int ii = 1; ii < tempTimeSpanMin; ii++)
                                {
                                    // Before the very first gap record, one empty record at
                                    // startDate itself is added. Continuing the case above, the
                                    // records become 00:00, 00:15 and 00:30 empty, then 00:45 with
                                    // the value. A first row exactly one interval after the start
                                    // runs no loop, so no start record is added.
                                    if (startOfBlock == System.DateTime.Parse(startDate) && AddingBeginning == false)
                                    {
                                        XElement rec = new XElement("record",
                                                new XAttribute("timestamp", startOfBlock.ToString(timeFormat)),
                                                new XAttribute("value", ""));

                                        doc.Add(rec);
                                        AddingBeginning = true;
                                    }

                                    XElement gapRec = new XElement("record",
                                                                    new XAttribute("timestamp", startOfBlock.AddMinutes(ii * interval).ToString(timeFormat)),
                                                                    new XAttribute("value", ""));

                                    doc.Add(gapRec);
                                }
                            }

                            XElement newRec = new XElement("record",
                                                           new XAttribute("timestamp", endOfBlocks.ToString(timeFormat)),
                                                           new XAttribute("value", lastPointRead));

                            doc.Add(newRec);

                            // The data record's stamp becomes the base for the next gap.
                            startOfBlock = endOfBlocks;

                        }

                        // Tail padding measures to endDate, which callers pass with 11:59 PM
                        // appended. Worked case: a last record at 22:00 with interval 15 gives 119
                        // / 15 = 7.93, rounded to 8, so empty records at 22:15 through 23:45 are
                        // added.
                        TimeSpan tempTimeSpan2 = System.DateTime.Parse(endDate) - startOfBlock;
                        int tempTimeSpanMin2 = Convert.ToInt32(tempTimeSpan2.TotalMinutes / interval);

                        for (int ii = 1; ii < tempTimeSpanMin2; ii++)
                        {
                            XElement gapRec = new XElement("record",
                                                            new XAttribute("timestamp", startOfBlock.AddMinutes(ii * interval).ToString(timeFormat)),
                                                            new XAttribute("value", ""));

                            doc.Add(gapRec);
                        }

                        try
                        {
                            stats.Add(new XElement("max",
                                                    new XAttribute("value", max.ToString())));

                            stats.Add(new XElement("min",
                                                    new XAttribute("value", min.ToString())));

                            // avg is the plain mean of every row value read. avgCount is at least
                            // 1 here, because a row that cannot be read as a double already threw
                            // above.
                            stats.Add(new XElement("avg",
                                                    new XAttribute("value", Math.Round(avg / avgCount, precision).ToString())));

                            // tics counts every descendant element of the point at this moment:
                            // all records plus any Error elements added earlier. It excludes
                            // statistics, which is added on the next line.
                            XElement xmlTicNumber = new XElement("tics",
                                                                    new XAttribute("value", doc.Descendants().LongCount().ToString()));
                            stats.Add(xmlTicNumber);

                            doc.Add(stats);
                        }
                        catch (Exception ex)
                        {
                            doc.Add(new XElement("Error", "3:" + ex.Message));
                        }
                    }
                    else
                    {
                        // With no rows, the point still gets one empty record stamped with the
                        // current time, the no-data Error and statistics that are all zero.
                        doc.Add(new XElement("record",
                                            new XAttribute("timestamp", System.DateTime.Now.ToString(timeFormat)),
                                            new XAttribute("value", "")));

                        doc.Add(new XElement("Error", "No data found in date range " + startDate + " to " + endDate + " for Point " + pointID));
                        XElement statistics = new XElement("statistics",
                                                            new XElement("isdigital",
                                                                        new XAttribute("value", "False")));

                        statistics.Add(new XElement("max",
                                                    new XAttribute("value", "0")));

                        statistics.Add(new XElement("min",
                                                    new XAttribute("value", "0")));

                        statistics.Add(new XElement("avg",
                                                    new XAttribute("value", "0")));

                        XElement xmlTicNumber = new XElement("tics",
                                                                new XAttribute("value", "0"));
                        statistics.Add(xmlTicNumber);

                        doc.Add(statistics);
                    }
                }
                catch (Exception ex)
                {
                    doc.Add(new XElement("Error", "4:" + ex.Message));

                }
                finally
                {
                    command.Dispose();
                    conn.Dispose();
                    if (reader != null) reader.Dispose();
                }
            }
            //end point
        }

        catch (Exception ex)
        {
            doc.Add(new XElement("Error", "5:" + ex.Message));
        }


        return doc;
    }





    /// <summary>
    /// Takes a batch request whose XML arrives as the text content of inDoc, and returns a root
    /// with one point element per request. Each request element must carry id, startDate, endDate,
    /// valuePrecision, timeOffset and interval attributes. A positive interval uses getTrends;
    /// otherwise getTrendsStraight returns stored samples. A missing attribute or bad number ends
    /// the whole batch, adding one Error element after the points already built.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string getTrendedPointValues(XmlDocument inDoc)
    {
        QGenerics.qGenerics logging = new QGenerics.qGenerics();

        XDocument resultDoc = new XDocument();
        resultDoc = XDocument.Parse("<root/>");

        //logging
        string usr = "x";
        if (Session["MM_Username"] == null)
        {
            usr = "";
        }
        else
        {
            usr = Session["MM_Username"].ToString();
        }

        string uid = "";
        if (Session["AG_UserName"] == null)
        {
            uid = "0";
        }
        else
        {
            uid = Session["AG_UserName"].ToString();
        }

        if (Session["AG_AllowTrends"] != null && Session["AG_AllowTrends"].ToString().ToLower() == "true")
        {
            try
            {
                // InnerText joins the text of inDoc, so the request must come as escaped XML text,
                // not as child elements.
                XDocument doc = XDocument.Parse(inDoc.InnerText);

                foreach (XElement tp in doc.Root.Elements("point").ToList())
                {
                    string site = "1";
                    string id = tp.Attribute("id").Value;
                    string startDate = tp.Attribute("startDate").Value;
                    string endDate = tp.Attribute("endDate").Value;
                    int precision = Convert.ToInt32(tp.Attribute("valuePrecision").Value);
                    int timeOffset = Convert.ToInt32(tp.Attribute("timeOffset").Value);
                    int interval = Convert.ToInt32(tp.Attribute("interval").Value);

                    if (id.Contains(','))
                    {
                        site = id.Split(',')[1];
                    }

                    // An interval of 0 or below selects the ungrouped reader.
                    if (interval > 0)
                    {
                        resultDoc.Root.Add(getTrends(id.Split(',')[0], startDate, endDate + " 11:59 PM", precision, timeOffset, interval, site));
                    }
                    else
                    {
                        resultDoc.Root.Add(getTrendsStraight(id.Split(',')[0], startDate, endDate + " 11:59 PM", precision, timeOffset, site));
                    }

                    // Logging runs after each point. A failure here, such as a non-numeric
                    // AG_UserName, ends the batch like any other error.
                    logging.LogThis(DateTime.UtcNow, "User: " + usr + " viewed trends for point " + id.Split(',')[0], "Trends", Convert.ToInt16(uid), "Trend Viewer", Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);

                }
            }
            catch (Exception ex)
            {
                resultDoc.Root.Add(new XElement("Error", "6: " + ex.Message));
            }
        }
        else
        {
            logging.LogThis(DateTime.UtcNow, "User: " + usr + " tried to download trends and failed due to unautherized access", "Trend Viewer", Convert.ToInt16(uid), HttpContext.Current.Request.UserHostAddress, Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);

            resultDoc.Root.Add(new XElement("Error", "You do not have the proper credentials or your sesion has expired. To view this data please re-login or see your system administrator."));
        }



        return resultDoc.ToString();
    }

    /// <summary>
    /// Returns every stored sample for the point and site between the dates. It reads the live
    /// Trends table, then the TrendsArchive tables of InetTrends1 to InetTrends4, through
    /// three-part names on the single connInetTrends0 connection, so all five databases must be
    /// reachable from that server. Statistics are placeholders of 0 except isdigital, which
    /// valueIsDigital computes from the live table.
    /// </summary>
    public XElement getTrendsStraight(string pointID, string startDate, string endDate, int precision, int timeOffset, string siteID)
    {

        string timeFormat = "M/d/yy HH:mm";
        XElement doc = new XElement("point", new XAttribute("id", pointID + "," + siteID));

        // other is the start as a DateTime. It is used to stop once a database already reaches
        // back to the start.
        DateTime other = Convert.ToDateTime(startDate);

        try
        {
            #region Working Query
            using (SqlConnection conn = new SqlConnection())
            {

                conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetTrends0"];

                //foreach database provide a query to union the results...
                for (int i = 0; i < 5; i++)
                {
                    string val = "";
                    // time starts at MaxValue, so a database with no rows never triggers the stop
                    // check below.
                    DateTime time = DateTime.MaxValue;
                    string temp_qry = "";
                    //basic query
                    if (i == 0)
                    {
                        // Rows come newest first and each is added with AddFirst, so within a
                        // database they end up oldest first. The live database is read before the
                        // archives, so each archive's rows are prepended ahead of newer data,
                        // giving ascending order provided each archive holds older data than the
                        // one before it.
                        temp_qry = "SELECT DATEADD(hour, @TimeOffset, TimeStamp) AS TimeStamp, ROUND(PointValue, @Precision) AS val FROM InetTrends0.dbo.Trends WHERE (InetTrends0.dbo.Trends.PointID = @PointID) AND DATEADD(hour, @TimeOffset, InetTrends0.dbo.Trends.TimeStamp) BETWEEN @StartDate AND @EndDate AND(InetTrends0.dbo.Trends.SiteID = @Site) Order BY TimeStamp desc";
                    }
                    else
                    {
                        temp_qry = "SELECT DATEADD(hour, @TimeOffset, TimeStamp) AS TimeStamp, ROUND(ValueAvg, @Precision) AS val FROM InetTrends" + i.ToString() + ".dbo.TrendsArchive WHERE (InetTrends" + i.ToString() + ".dbo.TrendsArchive.PointID = @PointID) AND DATEADD(hour, @TimeOffset, InetTrends" + i.ToString() + ".dbo.TrendsArchive.TimeStamp) BETWEEN @StartDate AND @EndDate AND(InetTrends" + i.ToString() + ".dbo.TrendsArchive.SiteID = @Site) Order BY TimeStamp desc";
                    }

                    SqlCommand command = new SqlCommand(temp_qry, conn);
                    SqlDataReader reader = null;
                    command.CommandTimeout = 120;

                    #region Command Parameters
                    try
                    {
                        command.Parameters.Add(new SqlParameter("@PointID", pointID));
                        command.Parameters.Add(new SqlParameter("@StartDate", startDate));
                        command.Parameters.Add(new SqlParameter("@EndDate", endDate));
                        command.Parameters.Add(new SqlParameter("@TimeOffset", timeOffset));
                        command.Parameters.Add(new SqlParameter("@Precision", precision));
                        command.Parameters.Add(new SqlParameter("@Site", siteID));
                    }
                    catch (Exception ex)
                    {
                        doc.Add(new XElement("Error", "1:" + ex.Message));
                    }
                    #endregion
                    #region Open Connection
                    try
                    {
                        // The connection is opened once and reused for all five queries. Each
                        // command and reader is disposed per pass, and the reader must be closed
                        // before the next ExecuteReader on this connection.
                        if (conn.State != ConnectionState.Open)
                        {
                            conn.Open();
                        }
                        reader = command.ExecuteReader();
                    }
                    catch (Exception ex)
                    {
                        doc.Add(new XElement("Error", "2:" + ex.Message));
                    }
                    #endregion

                    #region Doc Add Record
                    try
                    {
                        if (reader.HasRows)
                        {

                            while (reader.Read())
                            {
                                //storing for incase there is an error so there is a value in the doc.
                                val = reader.GetValue(1).ToString();
                                time = reader.GetDateTime(0);

                                //create and add new xml node
                                XElement rec = new XElement("record",
                                        new XAttribute("timestamp", time.ToString(timeFormat)),
                                        new XAttribute("value", val)
                                        );

                                doc.AddFirst(rec);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        doc.Add(new XElement("Error", "4:" + ex.Message));
                    }
                    #endregion
                    finally
                    {
                        command.Dispose();
                        if (reader != null) reader.Dispose();
                    }

                    // After the loop, time holds the oldest row read from this database. Since the
                    // query only returns rows at or after the start, the stop fires when that row
                    // sits exactly at the start, and older archives are then skipped.
                    if (time.Ticks <= other.Ticks)
                    {
                        break;
                    }


                }
            }
            #endregion

            try
            {
                // An empty result still gets two empty records, one at the start and one at the
                // end, which is 11:59 PM of the end day as callers pass it.
                if (doc.Elements("record").Count() < 1)
                {
                    doc.Add(new XElement("record",
                                            new XAttribute("timestamp", Convert.ToDateTime(startDate).ToString(timeFormat)),
                                            new XAttribute("value", "")));

                    doc.Add(new XElement("record",
                                            new XAttribute("timestamp", Convert.ToDateTime(endDate).ToString(timeFormat)),
                                            new XAttribute("value", "")));

                }

                XElement statistics = new XElement("statistics");
                statistics.Add(new XElement("max",
                                            new XAttribute("value", "0")));
                // isdigital is the only computed statistic; max, min, avg and tics are written as
                // 0.
                statistics.Add(new XElement("isdigital",
                                            new XAttribute("value", valueIsDigital(pointID.ToString(), siteID.ToString()).ToString())));
                statistics.Add(new XElement("min",
                                            new XAttribute("value", "0")));

                statistics.Add(new XElement("avg",
                                            new XAttribute("value", "0")));

                XElement xmlTicNumber = new XElement("tics",
                                                        new XAttribute("value", "0"));
                statistics.Add(xmlTicNumber);

                doc.Add(statistics);
            }
            catch (Exception ex)
            {
                doc.Add(new XElement("Error", "3:" + ex.Message));
            }
        }

        catch (Exception ex)
        {
            doc.Add(new XElement("Error", "5:" + ex.Message));
        }


        return doc;
    }

    /// <summary>
    /// Treats a point as digital when the live Trends table holds no value for it at that site
    /// other than 0 or 1. Values 0, 1, 1 count zero non-binary rows and give true, while 0, 1, 0.5
    /// count one and give false. A point with no rows also gives true, and any failure gives false.
    /// </summary>
    private bool valueIsDigital(string pid, string sid)
    {
        bool isDigital = false;
        try
        {
            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetTrends0"];
                SqlCommand command = new SqlCommand("select count(PointValue) from Trends where PointID = @pid and SiteID = @sid and PointValue <> 1 and PointValue <> 0", conn);
                SqlDataReader reader = null;

                command.Parameters.Add(new SqlParameter("@pid", pid));
                command.Parameters.Add(new SqlParameter("@sid", sid));

                conn.Open();
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // The count comes back as a single row, and a count below 1 means every
                        // stored value is 0 or 1.
                        isDigital = Convert.ToInt32(reader.GetValue(0)) < 1;
                    }
                }

                command.Dispose();
                if (reader != null) reader.Dispose();
            }
        }
        catch { }

        return isDigital;
    }
    #endregion

    /// <summary>
    /// Returns CSV text of every stored row for one point and site in the range, under a fixed
    /// nine-column header. Rows come from the live database and then the four archives via
    /// three-part names, each database newest first. If access is refused or any step fails, the
    /// reply is a single message instead of the CSV.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string getTrendCsvFile(string pointID, string startDate, string endDate, int timeOffset, string siteID)
    {
        QGenerics.qGenerics logging = new QGenerics.qGenerics();

        string firstLogicName = "";
        string error = "";

        List<string> csvLines = new List<string>();
        csvLines.Add("PointID,SiteID,LogicName,TimeStamp,PointValue,ValueAvg,ValueMin,ValueMax,ValueStdDev");


        // Access here is decided by TrendUserInfo rather than by the AG_AllowTrends session key
        // that the chart methods read.
        using (TrendUserInfo tui = new TrendUserInfo())
        {
            if (tui.allowedAccess == true)
            {
                try
                {
                    using (SqlConnection conn = new SqlConnection())
                    {
                        conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetTrends0"];
                        for (int i = 0; i < 5; i++)
                        {
                            string temp_qry = "";
                            //basic query
                            if (i == 0)
                            {
                                // Every column is selected, so each CSV row reflects whatever
                                // columns its table has, mapped by name below.
                                temp_qry = "Select * from InetTrends0.dbo.Trends where InetTrends0.dbo.Trends.PointID = @PointID AND InetTrends0.dbo.Trends.SiteID = @SiteID AND DATEADD(hour,@TimeOffset,InetTrends0.dbo.Trends.TimeStamp) BETWEEN @StartDate AND @EndDate order by InetTrends0.dbo.Trends.TimeStamp DESC";

                            }
                            else
                            {
                                temp_qry = "Select * from InetTrends" + i.ToString() + ".dbo.TrendsArchive where InetTrends" + i.ToString() + ".dbo.TrendsArchive.PointID = @PointID AND InetTrends" + i.ToString() + ".dbo.TrendsArchive.SiteID = @SiteID AND DATEADD(hour,@TimeOffset,InetTrends" + i.ToString() + ".dbo.TrendsArchive.TimeStamp) BETWEEN @StartDate AND @EndDate order by InetTrends" + i.ToString() + ".dbo.TrendsArchive.TimeStamp DESC";
                            }

                            SqlCommand command = new SqlCommand(temp_qry, conn);
                            SqlDataReader reader = null;
                            // The timeout is 900 seconds for these full-row exports, longer than
                            // the 120 used by the chart queries.
                            command.CommandTimeout = 900;
                            command.CommandType = System.Data.CommandType.Text;

                            command.Parameters.Add(new SqlParameter("@PointID", pointID));
                            command.Parameters.Add(new SqlParameter("@StartDate", startDate));
                            command.Parameters.Add(new SqlParameter("@EndDate", endDate));
                            command.Parameters.Add(new SqlParameter("@TimeOffset", timeOffset));
                            command.Parameters.Add(new SqlParameter("@SiteID", siteID));

                            try
                            {
                                if (conn.State != ConnectionState.Open)
                                {
                                    conn.Open();
                                }
                                reader = command.ExecuteReader();
                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        string[] tempLine = new string[9] { "", "", "", "", "", "", "", "", "" };
                                        // Columns are matched by name in any letter case and
                                        // placed in fixed slots. A table missing a column, or
                                        // holding extra ones, still yields nine fields, and
                                        // unmatched slots stay empty.
                                        for (int ii = 0; ii < reader.FieldCount; ii++)
                                        {
                                            switch (reader.GetName(ii).ToString().ToLower())
                                            {
                                                case "pointid":
                                                    tempLine[0] = reader.GetValue(ii).ToString();
                                                    break;
                                                case "siteid":
                                                    tempLine[1] = reader.GetValue(ii).ToString();
                                                    break;
                                                case "logicname":
                                                    tempLine[2] = reader.GetValue(ii).ToString();
                                                    // firstLogicName holds the logic name of the most
                                                    // recent row that had a LogicName column. It fills
                                                    // rows whose LogicName slot stays empty.
                                                    firstLogicName = reader.GetValue(ii).ToString();
                                                    break;
                                                case "timestamp":
                                                    DateTime ttime = reader.GetDateTime(ii);
                                                    // The timestamp is shifted by timeOffset hours,
                                                    // matching the SQL filter, and written in the
                                                    // server's default DateTime text.
                                                    ttime = ttime.AddHours(timeOffset);
                                                    tempLine[3] = ttime.ToString();
                                                    break;
                                                case "pointvalue":
                                                    tempLine[4] = reader.GetValue(ii).ToString();
                                                    break;
                                                case "valueavg":
                                                    tempLine[5] = reader.GetValue(ii).ToString();
                                                    break;
                                                case "valuemin":
                                                    tempLine[6] = reader.GetValue(ii).ToString();
                                                    break;
                                                case "valuemax":
                                                    tempLine[7] = reader.GetValue(ii).ToString();
                                                    break;
                                                case "valuestddev":
                                                    tempLine[8] = reader.GetValue(ii).ToString();
                                                    break;
                                            }

                                        }
                                        // Worked case: rows from the live table set the name, and
                                        // later rows with an empty LogicName slot are written with
                                        // that name.
                                        if (string.IsNullOrEmpty(tempLine[2]))
                                        {
                                            tempLine[2] = firstLogicName;
                                        }
                                        // Fields are joined with commas in slot order, matching
                                        // the header.
                                        csvLines.Add(string.Join(",", tempLine));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure in one database is recorded and the loop moves on.
                                // Because error is then non-empty, the reply is only that message.
                                error = "Error 2:" + ex.Message;
                            }
                            finally
                            {
                                command.Dispose();
                                if (reader != null) reader.Dispose();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = "Error 3:" + ex.Message;
                }
            }
            else
            {
                // A refused request is logged with user id -1, since no user is known.
                logging.LogThis(DateTime.UtcNow, "Illegal user access download trends and failed due to unautherized access", "Trend Viewer", -1, HttpContext.Current.Request.UserHostAddress, Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);

                error = "Error 1: You do not have the proper credentials or your sesion has expired. To view this data please re-login or see your system administrator.";
            }
        }

        // Lines are joined with Environment.NewLine. The reply is the CSV only when no error was
        // recorded.
        if (string.IsNullOrEmpty(error))
        {
            error = string.Join(Environment.NewLine, csvLines.ToArray());
        }

        return error;

    }

    #region Trends Favorites

    ///Trend Favorite DB Management
    [WebMethod(EnableSession = true)]
    public string getTrendViews()
    {

        // Lists the saved trend views of the session's user from TrendViews. For each row it
        // returns the ViewInfo child of the stored ViewDefinition XML, with the Id and Name
        // attributes overwritten from the row's ID and Name columns. Without trend rights the
        // reply is an empty root, and with no saved views it holds an Error3 element.
        QGenerics.qGenerics logging = new QGenerics.qGenerics();

        XDocument resultDoc = new XDocument();
        resultDoc = XDocument.Parse("<root/>");

        //logging
        if (Session["MM_Username"] != null)
        {
            Session["MM_Username"].ToString();
        }

        string uid = "";
        if (Session["AG_UserName"] == null)
        {
            uid = "0";
        }
        else
        {
            uid = Session["AG_UserName"].ToString();
        }

        if (Session["AG_AllowTrends"] != null && Session["AG_AllowTrends"].ToString().ToLower() == "true")
        {
            try
            {
                using (SqlConnection conn = new SqlConnection())
                {
                    conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];
                    SqlCommand command = new SqlCommand();
                    command.Connection = conn;
                    // uid is a string, but the parameter is typed Int, so the session value must
                    // hold digits; the default is "0".
                    command.Parameters.Add("@user", SqlDbType.Int).Value = uid.ToString();

                    string temp_qry = "Select ID,ViewDefinition,Name From TrendViews Where WebUser = @user";

                    command.CommandText = temp_qry;

                    SqlDataReader reader = null;

                    try
                    {
                        conn.Open();
                        reader = command.ExecuteReader();
                    }
                    catch (Exception ex)
                    {
                        // If opening fails, reader stays null and HasRows below throws into the
                        // Error4 handler, so both errors appear in the reply.
                        resultDoc.Root.Add(new XElement("Error2", ex.ToString()));
                    }

                    try
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                XElement returnee = null;

                                using (XmlReader xr = reader.GetSqlXml(1).CreateReader())
                                {
                                    // Only the first ViewInfo under the stored root is returned. A
                                    // definition without one leaves returnee null, and the next
                                    // line throws into Error4, ending the list.
                                    returnee = XDocument.Load(xr).Root.Element("ViewInfo");
                                }

                                if (returnee.Attribute("Id") == null)
                                {
                                    returnee.Add(new XAttribute("Id", reader.GetValue(0).ToString()));
                                }
                                else
                                {
                                    returnee.Attribute("Id").Value = reader.GetValue(0).ToString();
                                }

                                if (returnee.Attribute("Name") == null)
                                {
                                    returnee.Add(new XAttribute("Name", reader.GetValue(2).ToString()));
                                }
                                else
                                {
                                    returnee.Attribute("Name").Value = reader.GetValue(2).ToString();
                                }
                                resultDoc.Root.Add(returnee);
                            }
                        }
                        else
                        {
                            resultDoc.Root.Add(new XElement("Error3", "No Template"));
                        }
                    }
                    catch (Exception ex)
                    {
                        resultDoc.Root.Add(new XElement("Error4", ex.ToString()));
                    }
                    finally
                    {
                        try
                        {
                            reader.Dispose();
                            command.Dispose();
                            conn.Dispose();
                        }
                        catch { }
                    }

                }
            }
            catch (Exception ex)
            {
                resultDoc.Root.Add(new XElement("Error", "6: " + ex.Message));
            }

        }

        return resultDoc.ToString();
    }

    /// <summary>
    /// Stores a view definition that arrives as escaped XML text in view, after stripping
    /// namespaces the same way StripNameSpace does. It returns the new row ID as text, or an empty
    /// string when access is refused or anything fails. The name comes from ViewInfo's Name
    /// attribute, and the whole document goes into ViewDefinition.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string saveTrendView(XmlDocument view)
    {
        QGenerics.qGenerics logging = new QGenerics.qGenerics();

        XDocument resultDoc = new XDocument(new XElement("Root"));

        string newId = "";

        //logging
        string usr = "x";
        if (Session["MM_Username"] == null)
        {
            usr = "";
        }
        else
        {
            usr = Session["MM_Username"].ToString();
        }

        string uid = "";
        if (Session["AG_UserName"] == null)
        {
            uid = "0";
        }
        else
        {
            uid = Session["AG_UserName"].ToString();
        }

        if (Session["AG_AllowTrends"] != null && Session["AG_AllowTrends"].ToString().ToLower() == "true")
        {
            try
            {
                // The incoming view replaces the placeholder Root document.
                resultDoc = XDocument.Parse(view.InnerText);

                resultDoc.Descendants()
              .Attributes()
              .Where(x => x.IsNamespaceDeclaration)
              .Remove();

                foreach (var element in resultDoc.Descendants())
                {
                    element.Name = element.Name.LocalName; // strip out namespace 
                }

                // Creates the TrendViews table first if the database lacks it, so the INSERT has a
                // target.
                testForTrendViewExist();

                using (System.Data.SqlClient.SqlConnection SqlDBconn = new System.Data.SqlClient.SqlConnection())
                {
                    string nameOfView = string.Empty;

                    try
                    {
                        // A view without ViewInfo or Name is saved with an empty name.
                        nameOfView = resultDoc.Root.Element("ViewInfo").Attribute("Name").Value;
                    }
                    catch { }

                    SqlDBconn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];
                    System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand();
                    command.Connection = SqlDBconn;
                    command.Parameters.Add("@name", System.Data.SqlDbType.NVarChar).Value = nameOfView;
                    command.Parameters.Add("@user", System.Data.SqlDbType.Int).Value = uid;
                    command.Parameters.Add("@def", System.Data.SqlDbType.Xml).Value = resultDoc.ToString();

                    // The SELECT after the INSERT returns the generated ID as the only row of the
                    // first result set, which is read below.
                    string temp_qry = "INSERT into TrendViews (Name,WebUser,ViewDefinition) values (@name,@user,@def) SELECT @@IDENTITY AS ID";
                    command.CommandText = temp_qry;

                    SqlDataReader reader = null;

                    try
                    {
                        SqlDBconn.Open();
                        reader = command.ExecuteReader();
                        reader.Read();
                        newId = reader.GetValue(0).ToString();
                    }
                    catch { }
                    finally
                    {
                        try
                        {
                            command.Dispose();
                            SqlDBconn.Dispose();
                        }
                        catch { }
                    }

                    logging.LogThis(DateTime.UtcNow, "User: " + usr + " save a new favorite view", "Trend Viewer", Convert.ToInt16(uid), HttpContext.Current.Request.UserHostAddress, Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);
                }
            }
            catch { }
        }

        return newId;
    }

    /// <summary>
    /// Deletes a saved view only when its ID matches and it belongs to the session's user id, so an
    /// id owned by another user removes nothing. Failures are swallowed, and the method returns
    /// nothing in either case.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public void deleteTrendView(int id)
    {
        QGenerics.qGenerics logging = new QGenerics.qGenerics();

        //logging
        string usr = "x";
        if (Session["MM_Username"] == null)
        {
            usr = "";
        }
        else
        {
            usr = Session["MM_Username"].ToString();
        }

        string uid = "";
        if (Session["AG_UserName"] == null)
        {
            uid = "0";
        }
        else
        {
            uid = Session["AG_UserName"].ToString();
        }

        if (Session["AG_AllowTrends"] != null && Session["AG_AllowTrends"].ToString().ToLower() == "true")
        {
            try
            {

                using (System.Data.SqlClient.SqlConnection SqlDBconn = new System.Data.SqlClient.SqlConnection())
                {
                    SqlDBconn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];
                    System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand();
                    command.Connection = SqlDBconn;
                    command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                    command.Parameters.Add("@user", System.Data.SqlDbType.Int).Value = uid;

                    string temp_qry = "DELETE from TrendViews Where ID = @id AND WebUser = @user";

                    command.CommandText = temp_qry;

                    try
                    {
                        SqlDBconn.Open();
                        command.ExecuteNonQuery();
                    }
                    catch { }
                    finally
                    {
                        try
                        {
                            command.Dispose();
                            SqlDBconn.Dispose();
                        }
                        catch { }
                    }

                    logging.LogThis(DateTime.UtcNow, "User: " + usr + " delete a favorite view", "Trend Viewer", Convert.ToInt16(uid), HttpContext.Current.Request.UserHostAddress, Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);
                }
            }
            catch { }
        }


    }

    /// <summary>
    /// Creates the TrendViews table, with an identity ID, Name, WebUser and an XML ViewDefinition,
    /// when INFORMATION_SCHEMA shows no table of that name. Every failure is swallowed.
    /// </summary>
    private void testForTrendViewExist()
    {

        try
        {
            using (System.Data.SqlClient.SqlConnection SqlDBconn = new System.Data.SqlClient.SqlConnection())
            {
                SqlDBconn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand();
                command.Connection = SqlDBconn;

                string temp_qry = "IF NOT(EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'TrendViews')) BEGIN  CREATE TABLE[dbo].[TrendViews]( [ID] [int] IDENTITY(1,1) NOT NULL, [Name] [nvarchar](100) NULL, [WebUser] [int] NOT NULL, [ViewDefinition] [xml] NULL ) ON[PRIMARY] TEXTIMAGE_ON[PRIMARY] END";

                command.CommandText = temp_qry;

                try
                {
                    SqlDBconn.Open();
                    command.ExecuteNonQuery();
                }
                catch { }
                finally
                {
                    command.Dispose();
                }


            }
        }
        catch { }

    }

    #endregion

    #region Banding Reports
    /// <summary>
    /// Runs a stored banding report. It first writes the date range into SFDateRangeCriteria for
    /// reportID, updating the row or inserting one, then runs qGenerateBandingReport and returns a
    /// report element with one record per result set. A refused user, and any failure that escapes
    /// the inner handlers, is logged and answered with the credentials Error.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string runBandingReport(int reportID, int timeOffset, string startDate, string endDate)
    {
        QGenerics.qGenerics logging = new QGenerics.qGenerics();

        XDocument resultDoc = new XDocument();
        resultDoc = XDocument.Parse("<root/>");


        try
        {
            using (TrendUserInfo tui = new TrendUserInfo())
            {
                if (tui.allowedAccess == true)
                {
                    try
                    {
                        // Appending 11:59 PM makes the end date cover its whole day.
                        endDate += " 11:59 PM";

                        XElement doc = new XElement("report",
                                                    new XAttribute("id", reportID.ToString()));


                        using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection())
                        {
                            conn.ConnectionString = ConfigurationManager.AppSettings["connInetReports"];
                            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand();

                            command.CommandTimeout = 120;
                            command.Connection = conn;

                            try
                            {

                                // Update-then-insert on @@ROWCOUNT keeps one date-range row per
                                // report. A failure here is ignored, and the report then runs with
                                // whatever range is already stored.
                                command.CommandText = "UPDATE SFDateRangeCriteria SET StartDate=@start,EndDate=@end WHERE ReportID=@rid IF @@ROWCOUNT=0 INSERT INTO SFDateRangeCriteria (ReportID,StartDate,StartDateComparativeOperator,EndDate,EndDateComparativeOperator,RepeatType) VALUES (@rid,@start,1,@end,4,0)";

                                command.Parameters.Add(new SqlParameter("@start", startDate));
                                command.Parameters.Add(new SqlParameter("@end", endDate));
                                command.Parameters.Add(new SqlParameter("@rid", reportID));

                                conn.Open();
                                command.ExecuteNonQuery();
                                conn.Close();
                            }
                            catch (Exception)
                            { }

                            // A new command replaces the first one for the procedure call, with
                            // its own 300-second timeout.
                            command = new System.Data.SqlClient.SqlCommand("qGenerateBandingReport", conn);
                            command.CommandTimeout = 300;

                            System.Data.DataSet ds = new DataSet();

                            try
                            {
                                command.CommandType = System.Data.CommandType.StoredProcedure;
                                command.Parameters.Add(new SqlParameter("@RunReportID", reportID));
                                command.Parameters.Add(new SqlParameter("@TimeOffset", timeOffset));
                                // The procedure's own date parameters are passed as NULL. The
                                // caller's range reaches the database only through the row written
                                // above.
                                command.Parameters.Add(new SqlParameter("@StartDate", DBNull.Value));
                                command.Parameters.Add(new SqlParameter("@EndDate", DBNull.Value));
                            }
                            catch (Exception ex)
                            {
                                doc.Add(new XElement("Error", "1:" + ex.Message));
                            }

                            try
                            {
                                conn.Open();

                                System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter(command);
                                // Fill adds one DataTable per result set the procedure returns.
                                adapter.Fill(ds);
                                conn.Close();

                            }
                            catch (Exception ex)
                            {
                                doc.Add(new XElement("Error", "2:" + ex.Message));
                            }


                            try
                            {
                                if (ds.Tables.Count > 0)
                                {
                                    for (int i = 0; i < ds.Tables.Count; i++)
                                    {

                                        // Each record takes its attributes from the first row of
                                        // its result set only. A set with no rows throws at
                                        // Rows[0], which adds a "4:" error and skips the remaining
                                        // sets.
                                        XElement row = new XElement("record");

                                        for (int j = 0; j < ds.Tables[i].Columns.Count; j++)
                                        {
                                            XAttribute ats = new XAttribute(ds.Tables[i].Columns[j].ColumnName, ds.Tables[i].Rows[0][ds.Tables[i].Columns[j].ColumnName].ToString());

                                            row.Add(ats);
                                        }
                                        doc.Add(row);
                                    }
                                }
                                else
                                {
                                    doc.Add(new XElement("Error", "No data found in report."));
                                }

                            }
                            catch (Exception ex)
                            {
                                doc.Add(new XElement("Error", "4:" + ex.Message));
                            }
                            finally
                            {
                                command.Dispose();
                                conn.Dispose();
                            }
                        }


                        resultDoc.Root.Add(doc);
                        // Convert.ToInt16 needs the TrendUserInfo user id to fit in 16 bits. If it
                        // fails, the catch below adds a "6:" error after the report element was
                        // already added.
                        logging.LogThis(DateTime.UtcNow, "User: " + tui.userName + " viewed report " + reportID.ToString(), "Trend Viewer", Convert.ToInt16(tui.userId), "Trend Viewer", Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);

                    }
                    catch (Exception ex)
                    {
                        resultDoc.Root.Add(new XElement("Error", "6: " + ex.Message));
                    }
                }
                else
                {
                    // A refusal is signalled by throwing, so the outer catch logs it and adds the
                    // credentials message.
                    throw new Exception();
                }
            }
        }
        catch
        {
            logging.LogThis(DateTime.UtcNow, "Illegal user access download trends and failed due to unautherized access", "Trend Viewer", -1, HttpContext.Current.Request.UserHostAddress, Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);

            resultDoc.Root.Add(new XElement("Error", "You do not have the proper credentials or your sesion has expired. To view this data please re-login or see your system administrator."));
        }



        return resultDoc.ToString();
    }

    /// <summary>
    /// With a positive reportID, deletes that report's criteria rows from the SF tables and its
    /// SFReportSortCriteria row, then returns reportID. Otherwise it inserts a new
    /// SFReportSortCriteria row named reportName with sort point sortPointID and returns the new
    /// ID. It returns -1 when access is refused or a step fails.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public int makeOrDeleteBandingReport(int reportID, string reportName, int sortPointID)
    {
        QGenerics.qGenerics logging = new QGenerics.qGenerics();

        int returnee = -1;


        try
        {
            using (TrendUserInfo tui = new TrendUserInfo())
            {
                if (tui.allowedAccess == true)
                {
                    using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection())
                    {
                        conn.ConnectionString = ConfigurationManager.AppSettings["connInetReports"];

                        System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand();

                        command.CommandTimeout = 60;
                        command.Connection = conn;

                        if (reportID > 0)
                        {

                            // Criteria rows keyed by ReportID are deleted first, then the
                            // SFReportSortCriteria row keyed by ID.
                            command.CommandText = "DELETE FROM SFSecondaryCriteria WHERE ReportID = @rid DELETE FROM SFDayStartStopCriteria WHERE ReportID = @rid DELETE FROM SFDateRangeCriteria WHERE ReportID = @rid DELETE FROM SFPrimaryCriteria WHERE ReportID = @rid DELETE FROM SFPrimaryCriteriaGroup WHERE ReportID = @rid DELETE FROM SFReportSortCriteria WHERE ID = @rid";

                            command.Parameters.Add(new SqlParameter("@rid", reportID));

                            conn.Open();
                            command.ExecuteNonQuery();
                            conn.Close();
                            logging.LogThis(DateTime.UtcNow, tui.userName + " deleted report #" + reportID.ToString(), "Trend Viewer", Convert.ToInt32(tui.userId), HttpContext.Current.Request.UserHostAddress, Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);
                            returnee = reportID;

                        }
                        else
                        {
                            System.Data.SqlClient.SqlDataReader reader = null;

                            // Interval, SortBandSize and AndOr start at fixed values, which
                            // saveBandReport can later overwrite from the root attributes.
                            command.CommandText = "INSERT INTO SFReportSortCriteria (Description,SFSortPoint,Interval,SortBandSize,AndOr) VALUES (@dec,@pid,15,1,0) SELECT @@IDENTITY AS ID";
                            command.Parameters.Add(new SqlParameter("@dec", reportName));
                            command.Parameters.Add(new SqlParameter("@pid", sortPointID));

                            conn.Open();
                            reader = command.ExecuteReader();

                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // The ID from SELECT @@IDENTITY becomes the return value.
                                    returnee = Convert.ToInt32(reader.GetValue(0));
                                }
                            }

                            conn.Close();

                            logging.LogThis(DateTime.UtcNow, tui.userName + " created report #" + returnee.ToString(), "Trend Viewer", Convert.ToInt32(tui.userId), HttpContext.Current.Request.UserHostAddress, Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);

                        }
                    }


                }
            }
        }
        catch (Exception)
        {
            logging.LogThis(DateTime.UtcNow, "Illegal user access to make or delete report and failed due to unautherized access", "Trend Viewer", -1, HttpContext.Current.Request.UserHostAddress, Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);
            returnee = -1;
        }


        return returnee;
    }

    /// <summary>
    /// Saves a whole banding report sent as XML. The root's attributes update its
    /// SFReportSortCriteria row, then each primaryCriteriaGroup, primaryCriteria, secondaryCriteria
    /// and dayStartStopCriteria child is applied by its cmd attribute: a negative cmd deletes, any
    /// other value updates or, when nothing matched, inserts. The reply is an empty string on
    /// success or the exception message. Statements run one at a time with no transaction, so a
    /// failure part way leaves the earlier ones applied.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string saveBandReport(string report)
    {
        QGenerics.qGenerics logging = new QGenerics.qGenerics();
        XDocument doc = new XDocument();

        string error;
        SqlCommand command;


        try
        {
            // The report is parsed before access is checked, so malformed XML returns its parse
            // message even to a refused user.
            doc = XDocument.Parse(report);
            using (TrendUserInfo tui = new TrendUserInfo())
            {
                if (tui.allowedAccess == true)
                {
                    using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection())
                    {
                        conn.ConnectionString = ConfigurationManager.AppSettings["connInetReports"];

                        command = new System.Data.SqlClient.SqlCommand();
                        command.Connection = conn;

                        //Save main report
                        command.CommandText = "UPDATE SFReportSortCriteria SET Description=@desc,SFSortPoint=@sfPoint,Interval=@interval,SortBandSize=@sortBand,AndOr=@andOr WHERE ID=@rid";

                        // Parameters are cleared before each statement because the same command is
                        // reused for every row.
                        command.Parameters.Clear();


                        // Every attribute read here must exist; a missing one throws, and its
                        // message becomes the reply.
                        command.Parameters.Add(new SqlParameter("@rid", doc.Root.Attribute("ID").Value));
                        command.Parameters.Add(new SqlParameter("@sfPoint", doc.Root.Attribute("SFSortPoint").Value));
                        command.Parameters.Add(new SqlParameter("@interval", doc.Root.Attribute("Interval").Value));
                        command.Parameters.Add(new SqlParameter("@desc", doc.Root.Attribute("Description").Value));
                        command.Parameters.Add(new SqlParameter("@sortBand", doc.Root.Attribute("SortBandSize").Value));
                        command.Parameters.Add(new SqlParameter("@andOr", doc.Root.Attribute("AndOr").Value));

                        conn.Open();
                        command.ExecuteNonQuery();

                        //commands
                        command.CommandText = "IF @cmd < 0 BEGIN DELETE FROM SFPrimaryCriteria WHERE ReportID=@rid AND GroupID=@gid; DELETE FROM SFPrimaryCriteriaGroup WHERE ReportID=@rid AND GroupID=@gid END " +
                                                "ELSE BEGIN UPDATE SFPrimaryCriteriaGroup SET Description=@desc,StatFunction=@stat WHERE ReportID=@rid AND GroupID=@gid IF @@ROWCOUNT=0 " +
                                                "INSERT INTO SFPrimaryCriteriaGroup(ReportID,GroupID,StatFunction,Description) " +
                                                "VALUES (@rid,@gid,@stat,@desc) END";

                        // Groups are applied before the criteria that reference them. Deleting a
                        // group also removes its SFPrimaryCriteria rows.
                        foreach (var pcg in doc.Root.Elements("primaryCriteriaGroup").ToList())
                        {

                            command.Parameters.Clear();
                            command.Parameters.Add(new SqlParameter("@cmd", pcg.Attribute("cmd").Value));
                            command.Parameters.Add(new SqlParameter("@rid", pcg.Attribute("ReportID").Value));
                            command.Parameters.Add(new SqlParameter("@gid", pcg.Attribute("GroupID").Value));
                            command.Parameters.Add(new SqlParameter("@stat", pcg.Attribute("StatFunction").Value));
                            command.Parameters.Add(new SqlParameter("@desc", pcg.Attribute("Description").Value));
                            command.ExecuteNonQuery();
                        }

                        //commands
                        command.CommandText = "IF @cmd < 0 DELETE FROM SFPrimaryCriteria WHERE ID=@id ELSE BEGIN UPDATE SFPrimaryCriteria " +
                                                "SET GroupID=@gid,SFPointID=@pid WHERE ID=@id IF @@ROWCOUNT=0 INSERT INTO SFPrimaryCriteria " +
                                                "(ReportID,GroupID,SFPointID) VALUES (@rid,@gid,@pid) END";

                        // Criteria rows are matched by their own ID; ReportID is used only when
                        // inserting.
                        foreach (var pc in doc.Root.Elements("primaryCriteria").ToList())
                        {

                            command.Parameters.Clear();
                            command.Parameters.Add(new SqlParameter("@cmd", pc.Attribute("cmd").Value));
                            command.Parameters.Add(new SqlParameter("@rid", pc.Attribute("ReportID").Value));
                            command.Parameters.Add(new SqlParameter("@id", pc.Attribute("ID").Value));
                            command.Parameters.Add(new SqlParameter("@gid", pc.Attribute("GroupID").Value));
                            command.Parameters.Add(new SqlParameter("@pid", pc.Attribute("SFPointID").Value));
                            command.ExecuteNonQuery();
                        }

                        //commands
                        command.CommandText = "IF @cmd < 0 DELETE FROM SFSecondaryCriteria WHERE ID=@id ELSE BEGIN UPDATE SFSecondaryCriteria " +
                                                "SET SFPointID=@pid,LowLimit=@lowLimit,LowLimitComparativeOperator=@llC,LowHighLimitDifference=@lld" +
                                                ",HighLimitComparativeOperator=@hlc, LowLimitPtID=@lptid,HighLimitPtID=@hptid " +
                                                "WHERE ID=@id IF @@ROWCOUNT=0 INSERT INTO SFSecondaryCriteria(ReportID,SFPointID,LowLimit" +
                                                ",LowLimitComparativeOperator,LowHighLimitDifference,HighLimitComparativeOperator,LowLimitPtID" +
                                                ",HighLimitPtID) VALUES (@rid,@pid,@lowLimit,@llc,@lld,@hlc,@lptid,@hptid) END";

                        foreach (var sc in doc.Root.Elements("secondaryCriteria").ToList())
                        {

                            command.Parameters.Clear();
                            command.Parameters.Add(new SqlParameter("@cmd", sc.Attribute("cmd").Value));
                            command.Parameters.Add(new SqlParameter("@rid", sc.Attribute("ReportID").Value));
                            command.Parameters.Add(new SqlParameter("@id", sc.Attribute("ID").Value));
                            command.Parameters.Add(new SqlParameter("@pid", sc.Attribute("SFPointID").Value));
                            command.Parameters.Add(new SqlParameter("@lowLimit", sc.Attribute("LowLimit").Value));
                            command.Parameters.Add(new SqlParameter("@llc", sc.Attribute("LowLimitComparativeOperator").Value));
                            command.Parameters.Add(new SqlParameter("@lld", sc.Attribute("LowHighLimitDifference").Value));
                            command.Parameters.Add(new SqlParameter("@hlc", sc.Attribute("HighLimitComparativeOperator").Value));
                            command.Parameters.Add(new SqlParameter("@lptid", sc.Attribute("LowLimitPtID").Value));
                            command.Parameters.Add(new SqlParameter("@hptid", sc.Attribute("HighLimitPtID").Value));
                            command.ExecuteNonQuery();
                        }

                        //commands
                        command.CommandText = "IF @cmd < 0 DELETE FROM SFDayStartStopCriteria WHERE ID=@id ELSE BEGIN UPDATE " +
                                                "SFDayStartStopCriteria SET StartDayHrMinFactor=@startF,StartComparativeOperator=@startC" +
                                                ",EndComparativeOperator=@endC,MinuteDifference=@minDif " +
                                                "WHERE ID=@id IF @@ROWCOUNT=0 INSERT INTO SFDayStartStopCriteria" +
                                                "(ReportID,StartDayHrMinFactor,StartComparativeOperator,EndComparativeOperator,MinuteDifference)" +
                                                " VALUES (@rid,@startF,@startC,@endC,@minDif) END";

                        foreach (var ds in doc.Root.Elements("dayStartStopCriteria").ToList())
                        {

                            command.Parameters.Clear();
                            command.Parameters.Add(new SqlParameter("@cmd", ds.Attribute("cmd").Value));
                            command.Parameters.Add(new SqlParameter("@rid", ds.Attribute("ReportID").Value));
                            command.Parameters.Add(new SqlParameter("@id", ds.Attribute("ID").Value));
                            command.Parameters.Add(new SqlParameter("@startF", ds.Attribute("StartDayHrMinFactor").Value));
                            command.Parameters.Add(new SqlParameter("@startC", ds.Attribute("StartComparativeOperator").Value));
                            command.Parameters.Add(new SqlParameter("@endC", ds.Attribute("EndComparativeOperator").Value));
                            command.Parameters.Add(new SqlParameter("@minDif", ds.Attribute("MinuteDifference").Value));
                            command.ExecuteNonQuery();
                        }

                        command.Dispose();

                        // The log entry uses -1 as the user id rather than the TrendUserInfo id.
                        logging.LogThis(DateTime.UtcNow, "User modified Report " + doc.Root.Attribute("ID").Value + " - " + doc.Root.Attribute("Description").Value, "Trend Viewer", -1, HttpContext.Current.Request.UserHostAddress, Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);
                    }
                    

                }
                else
                {
                    // This message is what the caller receives when access is refused.
                    throw new Exception("User is not allowed to save reports");
                }


            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return error;
        }
        return "";
    }

    /// <summary>
    /// Returns every SFPointsList row as a point element inside a points element. Each attribute is
    /// a column, named exactly as the database names it.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string getPointGrouping()
    {
        QGenerics.qGenerics logging = new QGenerics.qGenerics();

        XDocument resultDoc = new XDocument();
        resultDoc = XDocument.Parse("<root/>");

        try
        {
            using (TrendUserInfo tui = new TrendUserInfo())
            {
                if (tui.allowedAccess == true)
                {
                    try
                    {
                        using (SqlConnection conn = new SqlConnection())
                        {
                            conn.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connInetReports"];
                            SqlCommand command = new SqlCommand();
                            command.Connection = conn;
                            command.CommandText = "Select * From SFPointsList";

                            SqlDataReader reader = null;
                            conn.Open();
                            reader = command.ExecuteReader();
                            XElement returnee = new XElement("points");
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    XElement rtn = new XElement("point");
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        // Attribute names come straight from column names, so a
                                        // column whose name is not a valid XML name throws into
                                        // Error3.
                                        rtn.Add(new XAttribute(reader.GetName(i).ToString(), reader.GetValue(i).ToString()));
                                    }
                                    returnee.Add(rtn);
                                }
                            }

                            resultDoc.Root.Add(returnee);
                            reader.Close();
                            reader.Dispose();
                            command.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        resultDoc.Root.Add(new XElement("Error3", ex.Message));
                    }
                }
                else
                {
                    throw new Exception();
                }
            }
        }
        catch
        {
            logging.LogThis(DateTime.UtcNow, "Illegal user access download report points, failed due to unautherized access", "Trend Viewer", -1, HttpContext.Current.Request.UserHostAddress, Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);

            resultDoc.Root.Add(new XElement("Error", "You do not have the proper credentials or your sesion has expired. To view this data please re-login or see your system administrator."));
        }


        return resultDoc.ToString();
    }

    /// <summary>
    /// Applies a point list sent as XML to SFPointsList, keyed by PointID and SiteID. A negative
    /// PointTypeID deletes the pair; any other value updates it, or inserts it when absent. A
    /// failure for one point is ignored and the rest continue. The reply is an empty string, or the
    /// message of a parse failure or refusal.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string savePointGrouping(string pointList)
    {
        QGenerics.qGenerics logging = new QGenerics.qGenerics();
        XDocument doc = new XDocument();

        string error = "";


        try
        {
            // The list is parsed before access is checked, so malformed XML returns its parse
            // message even to a refused user.
            doc = XDocument.Parse(pointList);
            using (TrendUserInfo tui = new TrendUserInfo())
            {
                if (tui.allowedAccess == true)
                {
                    using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection())
                    {
                        conn.ConnectionString = ConfigurationManager.AppSettings["connInetReports"];

                        System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand();
                        command.Connection = conn;


                        //commands
                        command.CommandText = "IF @pointType < 0 DELETE FROM SFPointsList WHERE PointID=@pid AND SiteID=@sid ELSE BEGIN UPDATE SFPointsList" +
                                                " SET FunctionType=@funcType,PointTypeID=@pointType,Description=@desc " +
                                                "WHERE PointID=@pid AND SiteID=@sid IF @@ROWCOUNT=0 INSERT INTO SFPointsList (PointID,FunctionType,PointTypeID,Description,SiteID) " +
                                                "VALUES (@pid,@funcType,@pointType,@desc,@sid) END";

                        foreach (var ptg in doc.Root.Elements("point").ToList())
                        {
                            try
                            {
                                command.Parameters.Clear();
                                command.Parameters.Add(new SqlParameter("@pid", ptg.Attribute("PointID").Value));
                                command.Parameters.Add(new SqlParameter("@funcType", ptg.Attribute("FunctionType").Value));
                                command.Parameters.Add(new SqlParameter("@pointType", ptg.Attribute("PointTypeID").Value));
                                command.Parameters.Add(new SqlParameter("@desc", ptg.Attribute("Description").Value));
                                command.Parameters.Add(new SqlParameter("@sid", ptg.Attribute("SiteID").Value));


                                // The connection opens on the first point and stays open for the
                                // rest.
                                if (conn.State != ConnectionState.Open)
                                {
                                    conn.Open();
                                }
                                command.ExecuteNonQuery();
                            }
                            catch { }
                        }

                        command.Dispose();
                    }
                }
                else
                {
                    // A refusal comes back as the default message of a plain Exception.
                    throw new Exception();
                }
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }


        return error;
    }

    /// <summary>
    /// Returns every SFReportSortCriteria row as a sortCriteria element, with all columns as
    /// attributes. Under each it nests the SFPrimaryCriteria, SFPrimaryCriteriaGroup,
    /// SFSecondaryCriteria and SFDayStartStopCriteria rows whose ReportID matches the row's ID
    /// attribute.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public string getReportList()
    {
        QGenerics.qGenerics logging = new QGenerics.qGenerics();

        XDocument resultDoc = new XDocument();
        resultDoc = XDocument.Parse("<root/>");

        try
        {
            using (TrendUserInfo tui = new TrendUserInfo())
            {
                if (tui.allowedAccess == true)
                {
                    try
                    {
                        using (SqlConnection conn = new SqlConnection())
                        {
                            conn.ConnectionString = ConfigurationManager.AppSettings["connInetReports"];
                            SqlCommand command = new SqlCommand();
                            command.Connection = conn;
                            command.CommandText = "Select * From SFReportSortCriteria";

                            SqlDataReader reader = null;
                            conn.Open();
                            reader = command.ExecuteReader();
                            XElement returnee = new XElement("reports");
                            if (reader.HasRows)
                            {

                                while (reader.Read())
                                {
                                    XElement rtn = new XElement("sortCriteria");
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        rtn.Add(new XAttribute(reader.GetName(i).ToString(), reader.GetValue(i).ToString()));
                                    }
                                    returnee.Add(rtn);
                                }
                                // SqlConnection allows one open reader at a time unless multiple
                                // active result sets are enabled, so each reader is closed before
                                // the next ExecuteReader. The four passes each cover one table
                                // across all reports, so children appear grouped by table.
                                reader.Close();
                                foreach (XElement ele in returnee.Elements())
                                {
                                    command.CommandText = "Select * From SFPrimaryCriteria where ReportID = @rid";
                                    command.Parameters.Clear();
                                    // ele.Attribute("ID") requires SFReportSortCriteria to have an
                                    // ID column; without it this throws into Error3.
                                    command.Parameters.Add(new SqlParameter("@rid", ele.Attribute("ID").Value));
                                    reader = command.ExecuteReader();
                                    if (reader.HasRows)
                                    {
                                        while (reader.Read())
                                        {
                                            XElement rtn = new XElement("primaryCriteria");
                                            for (int i = 0; i < reader.FieldCount; i++)
                                            {
                                                rtn.Add(new XAttribute(reader.GetName(i).ToString(), reader.GetValue(i).ToString()));
                                            }
                                            ele.Add(rtn);
                                        }
                                    }
                                    reader.Close();
                                }

                                foreach (XElement ele in returnee.Elements())
                                {
                                    command.CommandText = "Select * From SFPrimaryCriteriaGroup where ReportID = @rid";
                                    command.Parameters.Clear();
                                    command.Parameters.Add(new SqlParameter("@rid", ele.Attribute("ID").Value));
                                    reader = command.ExecuteReader();
                                    if (reader.HasRows)
                                    {
                                        while (reader.Read())
                                        {
                                            XElement rtn = new XElement("primaryCriteriaGroup");
                                            for (int i = 0; i < reader.FieldCount; i++)
                                            {
                                                rtn.Add(new XAttribute(reader.GetName(i).ToString(), reader.GetValue(i).ToString()));
                                            }
                                            ele.Add(rtn);
                                        }
                                    }
                                    reader.Close();
                                }

                                foreach (XElement ele in returnee.Elements())
                                {
                                    command.CommandText = "Select * From SFSecondaryCriteria where ReportID = @rid";
                                    command.Parameters.Clear();
                                    command.Parameters.Add(new SqlParameter("@rid", ele.Attribute("ID").Value));
                                    reader = command.ExecuteReader();
                                    if (reader.HasRows)
                                    {
                                        while (reader.Read())
                                        {
                                            XElement rtn = new XElement("secondaryCriteria");
                                            for (int i = 0; i < reader.FieldCount; i++)
                                            {
                                                rtn.Add(new XAttribute(reader.GetName(i).ToString(), reader.GetValue(i).ToString()));
                                            }
                                            ele.Add(rtn);
                                        }
                                    }
                                    reader.Close();
                                }

                                foreach (XElement ele in returnee.Elements())
                                {
                                    command.CommandText = "Select * From SFDayStartStopCriteria where ReportID = @rid";
                                    command.Parameters.Clear();
                                    command.Parameters.Add(new SqlParameter("@rid", ele.Attribute("ID").Value));
                                    reader = command.ExecuteReader();
                                    if (reader.HasRows)
                                    {
                                        while (reader.Read())
                                        {
                                            XElement rtn = new XElement("dayStartStopCriteria");
                                            for (int i = 0; i < reader.FieldCount; i++)
                                            {
                                                rtn.Add(new XAttribute(reader.GetName(i).ToString(), reader.GetValue(i).ToString()));
                                            }
                                            ele.Add(rtn);
                                        }
                                    }
                                    reader.Close();
                                }
                            }

                            resultDoc.Root.Add(returnee);
                            reader.Dispose();
                            command.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        resultDoc.Root.Add(new XElement("Error3", ex.Message));
                    }
                }
                else
                {
                    throw new Exception();
                }
            }
        }
        catch
        {
            logging.LogThis(DateTime.UtcNow, "Illegal user access download reports and failed due to unautherized access", "Trend Viewer", -1, HttpContext.Current.Request.UserHostAddress, Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);

            resultDoc.Root.Add(new XElement("Error", "You do not have the proper credentials or your sesion has expired. To view this data please re-login or see your system administrator."));
        }


        return resultDoc.ToString();
    }

    #endregion
}
