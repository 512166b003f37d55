/*
 * Exposes the schedule editor as two session-enabled web methods that exchange XmlDocument trees
 * of obj, list and ref elements. getScheduleObjects builds the site tree from the scheduled point,
 * schedule, holiday and exception classes, asking each for all records with -1.
 * processScheduleObject takes an edited tree back and checks the user's schedule access through
 * UserInfo. It then passes every ref to the matching class's process method and splices each
 * result into a copy of the request. Most failures come back as err elements with display text.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.Services;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;

[WebService(Namespace = "http://schedules.example/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class wsSchedules : System.Web.Services.WebService {

    public wsSchedules () {
    }

    [WebMethod(EnableSession = true)]
    public XmlDocument getScheduleObjects()
    {
        XmlDocument outDoc = new XmlDocument();
        // err serves as a template: each failure overwrites its display attribute and appends a
        // clone, so earlier errors are kept.
        XmlElement err = outDoc.CreateElement("err");
        outDoc.LoadXml("<obj href=\"http://dradador/siteScheduleObject/\" isBranch=\"true\"/>");

        try
        {
            // Sets the tree's display name from the SiteName setting; on failure the root has no
            // displayName.
            outDoc.DocumentElement.SetAttribute("displayName", new wsConfig().getMainProp("SiteName",1));
        }
        catch (Exception e)
        {
            err.SetAttribute("display", e.ToString());
            outDoc.DocumentElement.AppendChild(err.CloneNode(true));

        }

        try
        {
            XmlElement scheduledPointList = outDoc.CreateElement("list");
            scheduledPointList.SetAttribute("displayName", "Scheduled Points");
            scheduledPointList.SetAttribute("name", "scheduledPoint");
            scheduledPointList.SetAttribute("isBranch", "true");
            // The empty placeholder list is appended first, so a source with no rows or a failed
            // query still shows the section as an empty branch.
            outDoc.DocumentElement.AppendChild(scheduledPointList);
            XmlDocument scheduledPointDoc = new XmlDocument();
            // The result is passed through its string form into a separate XmlDocument because the
            // class returns LINQ to XML objects.
            scheduledPointDoc.LoadXml(new DradadorScheduledPoint().getScheduledPoints(-1).ToString());
            // Only list elements are imported, so err elements in the source document are dropped
            // here and the section stays empty.
            foreach (XmlNode n in scheduledPointDoc.SelectNodes("//list[@name='scheduledPoint']"))
            {
                // ImportNode copies the list into outDoc; ReplaceChild requires this because nodes
                // from another document cannot be inserted directly.
                outDoc.DocumentElement.ReplaceChild(outDoc.ImportNode(n, true) as XmlElement, scheduledPointList);
            }
        }
        catch (Exception e)
        {
            err.SetAttribute("display", e.ToString());
            outDoc.DocumentElement.AppendChild(err.CloneNode(true));
        }
        {
            try
            {
                XmlElement scheduleList = outDoc.CreateElement("list");
                scheduleList.SetAttribute("displayName", "Schedules");
                scheduleList.SetAttribute("isBranch", "true");
                scheduleList.SetAttribute("name", "schedule");
                outDoc.DocumentElement.AppendChild(scheduleList);
                XmlDocument scheduleDoc = new XmlDocument();
                scheduleDoc.LoadXml(new DradaDorSchedule().getSchedules(-1).ToString());
                foreach (XmlNode n in scheduleDoc.SelectNodes("//list[@name='schedule']"))
                {
                    outDoc.DocumentElement.ReplaceChild(outDoc.ImportNode(n, true) as XmlElement, scheduleList);
                }
            }
            catch (Exception e)
            {
                err.SetAttribute("display", e.ToString());
                outDoc.DocumentElement.AppendChild(err.CloneNode(true));
            }
            {
                try
                {
                    XmlElement holidayList = outDoc.CreateElement("list");
                    holidayList.SetAttribute("displayName", "Holidays");
                    holidayList.SetAttribute("isBranch", "true");
                    holidayList.SetAttribute("name", "holiday");
                    outDoc.DocumentElement.AppendChild(holidayList);
                    XmlDocument holidayDoc = new XmlDocument();
                    // getHolidays(-1) returns every holiday with an ID above zero, sorted by name.
                    holidayDoc.LoadXml(new DradaDorHoliday().getHolidays(-1).ToString());
                    foreach (XmlNode n in holidayDoc.SelectNodes("//list[@name='holiday']"))
                    {
                        outDoc.DocumentElement.ReplaceChild(outDoc.ImportNode(n, true) as XmlElement, holidayList);
                    }
                }
                catch (Exception e)
                {
                    err.SetAttribute("display", e.ToString());
                    outDoc.DocumentElement.AppendChild(err.CloneNode(true));
                }
                {
                    try
                    {
                        XmlElement exceptionList = outDoc.CreateElement("list");
                        exceptionList.SetAttribute("displayName", "Exceptions");
                        exceptionList.SetAttribute("isBranch", "true");
                        exceptionList.SetAttribute("name", "exception");
                        outDoc.DocumentElement.AppendChild(exceptionList);
                        XmlDocument exceptionDoc = new XmlDocument();
                        exceptionDoc.LoadXml(new DradaDorOverride().getOverrides(-1).ToString());
                        foreach (XmlNode n in exceptionDoc.SelectNodes("//list[@name='exception']"))
                        {
                            outDoc.DocumentElement.ReplaceChild(outDoc.ImportNode(n, true) as XmlElement, exceptionList);
                        }
                    }
                    catch (Exception e)
                    {
                        err.SetAttribute("display", e.ToString());
                        outDoc.DocumentElement.AppendChild(err.CloneNode(true));
                    }
                    // The nested blocks only group the sections, and every path reaches this
                    // single return.
                    return outDoc;

                }
            }
        }

    }
    
  
    /// <summary>
    /// Applies each ref in the submitted tree. The results are returned in the same XmlDocument
    /// object that was passed in, reloaded with the new content.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public XmlDocument processScheduleObject(XmlDocument scheduleObject)
    {
        XDocument updateDoc = new XDocument();
        XDocument outDoc = new XDocument();
        XElement err = new XElement("err");

        try
        {

            updateDoc = XDocument.Parse(scheduleObject.OuterXml);
            outDoc = XDocument.Parse("<obj />");
            // Copies the request root's attributes, except xmlns, onto the new obj root so the
            // reply root carries the same attributes.
            outDoc.Root.Add(updateDoc.Root.Attributes().Except(new[] {updateDoc.Root.Attribute("xmlns")}).ToArray());

        }
        catch (Exception e)
        {
            updateDoc = XDocument.Parse("<obj href=\"http://inetsupevisor/schedule\"/>");
            err.Add(new XAttribute("display", "Error1: " + e.Message));
            updateDoc.Document.Root.Add(err);

            // Input that cannot be parsed yields an Error1 document in place of the request.
            scheduleObject.LoadXml(updateDoc.ToString());
            return scheduleObject;

        }

        // Without schedule access nothing is processed, and only an Error3 document comes back.
        if (new UserInfo().hasAccessToSchedules)
        {
            try
            {
                // Descendants also finds nested lists, and each one is copied into the reply in
                // full.
                System.Collections.Generic.IEnumerable<XElement> listList = updateDoc.Root.Descendants().Where(obj => obj.Name.LocalName == "list");

                foreach (XElement listXML in listList)
                {
                    // AddFirst puts each later list ahead of the earlier ones, so lists come back
                    // in reverse order.
                    outDoc.Root.AddFirst(new XElement(listXML));

                    System.Collections.Generic.IEnumerable<XElement> refList = listXML.Descendants().Where(obj => obj.Name.LocalName == "ref");

                    foreach (XElement refXML in refList)
                    {

                        String refOf = refXML.Attribute("of").Value;
                        // "scheduledpoint" is tested before "schedule" because every
                        // scheduledPoint value also contains "schedule". Matching here ignores
                        // case, but the lookup below needs the exact of value, such as "/holiday".
                        if (refOf.ToLower().Contains("scheduledpoint"))
                        {
                            // The processed result replaces the first ref in the copy with the
                            // same of and displayName. If there is no such ref, FirstOrDefault
                            // returns null, the call throws, and the whole request ends as Error2.
                            outDoc.Descendants().FirstOrDefault(x => (string)x.Attribute("of") == "/scheduledPoint" && (string)x.Attribute("displayName") == refXML.Attribute("displayName").Value).ReplaceWith(new DradadorScheduledPoint().processDradaDorScheduledPoint(refXML));

                        }
                        else if (refOf.ToLower().Contains("schedule"))
                        {
                            outDoc.Descendants().FirstOrDefault(x => (string)x.Attribute("of") == "/schedule" && (string)x.Attribute("displayName") == refXML.Attribute("displayName").Value).ReplaceWith(new DradaDorSchedule().processDradaDorSchedule(refXML));

                        }
                        else if (refOf.ToLower().Contains("holiday"))
                        {
                            // processDradaDorHoliday works on its own copy of refXML, so the
                            // request tree is not changed while it is being enumerated.
                            outDoc.Descendants().FirstOrDefault(x => (string)x.Attribute("of") == "/holiday" && (string)x.Attribute("displayName") == refXML.Attribute("displayName").Value).ReplaceWith(new DradaDorHoliday().processDradaDorHoliday(refXML));

                        }
                        else if (refOf.ToLower().Contains("exception"))
                        {
                            outDoc.Descendants().FirstOrDefault(x => (string)x.Attribute("of") == "/exception" && (string)x.Attribute("displayName") == refXML.Attribute("displayName").Value).ReplaceWith(new DradaDorOverride().processDradaDorOverride(refXML));

                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure discards the results already spliced in, even though earlier refs
                // may already have been written to the database.
                updateDoc = XDocument.Parse("<obj href=\"http://inetsupevisor/schedule\"/>");
                err.Add(new XAttribute("display", "Error2: " + e.Message));
                updateDoc.Document.Root.Add(err);
                scheduleObject.LoadXml(updateDoc.ToString());
                return scheduleObject;
            }
        }
        else
        {
            updateDoc = XDocument.Parse("<obj href=\"http://inetsupevisor/schedule\"/>");
            err.Add(new XAttribute("display", "Error3: User does not have access"));
            updateDoc.Document.Root.Add(err);
            scheduleObject.LoadXml(updateDoc.ToString());
            return scheduleObject;
        }

        // Reloads the caller's XmlDocument with the reply, replacing its previous content.
        scheduleObject.LoadXml(outDoc.ToString());
        return scheduleObject;


    }

}
