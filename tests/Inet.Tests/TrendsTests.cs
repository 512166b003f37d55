/*
 * Drives the trends web service of the running site as the admin and checks its answers against
 * rows that the tests write straight into the trend databases. The constructor seeds a small live
 * data set in InetTrends0 and one archive row in InetTrends1. Each test then calls one service
 * method, parses the XML, and picks out points by their "point,site" id and records by their
 * formatted timestamp. Some tests add rows of their own, which stay in the databases for the tests
 * that run later. WebForm scrapes a WebForms page into a field dictionary so that a test can post
 * it back as a browser would.
 */
using System.Xml.Linq;
using Xunit;

namespace Inet.Tests;

/// <summary>wsTrends through the running site, on trends of points 501 and 502 in InetTrends0 and the archive InetTrends1.</summary>
[Collection("site")]
public class TrendsTests
{
    /// <summary>
    /// SOAP namespace of the trends service; the SOAP calls below use it with a trailing slash as
    /// the action base.
    /// </summary>
    static readonly XNamespace Ns = "http://www.trendviewer.example";
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so the constructor runs once per
    /// test. This static flag, read and set under the lock, lets only the first instance insert the
    /// seed rows.
    /// </summary>
    static bool seeded;
    /// <summary>
    /// The shared running site; each test takes its clients from here.
    /// </summary>
    readonly SiteFixture site;

    public TrendsTests(SiteFixture site)
    {
        this.site = site;
        lock (typeof(TrendsTests))
        {
            if (seeded) return;
            seeded = true;
            // Five live rows. Point 501 gets 10, 20 and 30 at 8:00, 8:30 and 9:00 on one day and
            // 40 at 10:00 the next day; point 502 gets a single 1 at 8:00 on the first day. The
            // grouping and statistics tests below derive their expected values from these rows.
            foreach (var (point, value, time) in new[] { (501, 10.0, "6/10/2025 8:00 AM"), (501, 20.0, "6/10/2025 8:30 AM"), (501, 30.0, "6/10/2025 9:00 AM"), (501, 40.0, "6/11/2025 10:00 AM"), (502, 1.0, "6/10/2025 8:00 AM") })
                site.Sql("InetTrends0", "INSERT INTO Trends (PointID, LogicName, PointValue, TimeStamp, SiteID) VALUES (@p, @n, @v, @t, 1)", ("@p", point), ("@n", "Point " + point), ("@v", value), ("@t", time));
            // One archive row for point 501, days before the live rows, with average 5, minimum 4,
            // maximum 6 and standard deviation 0.5. Any range that starts early enough includes
            // it.
            site.Sql("InetTrends1", "INSERT INTO TrendsArchive (PointID, LogicName, TimeStamp, SiteID, ValueAvg, ValueMin, ValueMax, ValueStdDev) VALUES (501, 'Point 501', '6/5/2025 12:00 PM', 1, 5, 4, 6, 0.5)");
        }
    }

    /// <summary>
    /// Builds the form parameters of a range query. Each id becomes its own repeated "ids" pair,
    /// followed by the start, end, precision 1 and time offset 0. For example, Range(s, e, "501,1",
    /// "502,1") gives six pairs: ids, ids, startDate, endDate, precision, timeOffset.
    /// </summary>
    static (string, object)[] Range(string start, string end, params string[] ids) =>
        ids.Select(i => ("ids", (object)i)).Concat(new (string, object)[] { ("startDate", start), ("endDate", end), ("precision", 1), ("timeOffset", 0) }).ToArray();

    /// <summary>
    /// Single throws if the answer has no point with that id or has more than one.
    /// </summary>
    static XElement Point(XElement root, string id) => root.Elements("point").Single(p => (string)p.Attribute("id") == id);
    /// <summary>
    /// Records whose value is empty are skipped. Exactly one non-empty value must be at the
    /// timestamp, or Single throws. Timestamps are compared as the exact strings the service
    /// writes.
    /// </summary>
    static string ValueAt(XElement point, string time) => point.Elements("record").Where(r => (string)r.Attribute("timestamp") == time).Select(r => (string)r.Attribute("value")).Single(v => v != "");

    [Fact]
    public async Task GroupedByHourReadsTheArchives()
    {
        // Asks for hourly groups over a range that covers both the archive row and the live rows.
        var root = XElement.Parse(await (await site.Admin()).Call("wsTrends", "getTrendsGroupedByHour", Range("6/5/2025", "6/11/2025", "501,1", "502,1")));
        var p501 = Point(root, "501,1");
        // The archive row shows up as its average, 5, under a two-digit-year timestamp with no
        // space before AM or PM.
        Assert.Equal("5", ValueAt(p501, "6/5/25 12:00PM"));
        // The 8:00 and 8:30 samples share one hour, so that hour's value is (10 + 20) / 2 = 15.
        // The 9:00 sample of 30 belongs to the next hour.
        Assert.Equal("15", ValueAt(p501, "6/10/25 8:00AM"));
        Assert.Equal("40", ValueAt(p501, "6/11/25 10:00AM"));
        Assert.Equal("1", ValueAt(Point(root, "502,1"), "6/10/25 8:00AM"));
    }

    [Fact]
    public async Task GroupedByDayAveragesEachDayAndFlagsADigitalPoint()
    {
        // Adds a point flagged digital to the Points table and reads back its identity. Each run
        // of this test adds another such point.
        var fan = Convert.ToInt64(site.Sql("DradaDor", "INSERT INTO Points (LogicName, LonIsDigital) VALUES ('Fan status', 'True') SELECT @@IDENTITY"));
        site.Sql("InetTrends0", "INSERT INTO Trends (PointID, LogicName, PointValue, TimeStamp, SiteID) VALUES (@p, 'Fan status', 1, '6/11/2025 9:00 AM', 1)", ("@p", fan));
        // The digital point gets one live row of value 1 on the later day and is queried next to
        // point 501.
        var root = XElement.Parse(await (await site.Admin()).Call("wsTrends", "getTrendsGroupedByDay", Range("6/5/2025", "6/11/2025", "501,1", fan + ",1")));
        // The isdigital statistic comes from the LonIsDigital flag of the Points row, not from the
        // trend values.
        Assert.Equal("true", (string)Point(root, fan + ",1").Element("statistics").Element("isdigital").Attribute("value"));
        var p501 = Point(root, "501,1");
        Assert.Equal("5", ValueAt(p501, "6/5/25"));
        // The three samples of that day average (10 + 20 + 30) / 3 = 20. The day before shows the
        // archive average 5, and the next day shows its single sample of 40.
        Assert.Equal("20", ValueAt(p501, "6/10/25"));
        Assert.Equal("40", ValueAt(p501, "6/11/25"));
    }

    [Fact]
    public async Task RawAndStatisticsSpanTrendsAndArchive()
    {
        var admin = await site.Admin();
        // The end time of 11:59 PM keeps the 10:00 sample of the last day inside the range.
        var root = XElement.Parse(await admin.Call("wsTrends", "getTrendsRaw", Range("6/5/2025", "6/11/2025 11:59 PM", "501,1", "502,1")));
        var raw = Point(root, "501,1");
        // The archive average comes first, followed by the four live samples in time order.
        Assert.Equal(new[] { "5", "10", "20", "30", "40" }, raw.Elements("record").Select(r => (string)r.Attribute("value")));
        // The third record is the 8:30 sample. Raw timestamps use a 24-hour time with a two-digit
        // hour, unlike the grouped ones.
        Assert.Equal("6/10/25 08:30", (string)raw.Elements("record").ElementAt(2).Attribute("timestamp"));
        // For every point, the tics statistic must equal the number of records returned.
        foreach (var p in root.Elements("point"))
            Assert.Equal(p.Elements("record").Count(), (int)p.Element("statistics").Element("tics").Attribute("value"));

        var stats = Point(XElement.Parse(await admin.Call("wsTrends", "getStatistics", Range("6/5/2025", "6/11/2025 11:59 PM", "501,1"))), "501,1");
        // Maximum 40 comes from the live rows and minimum 4 from the archive's ValueMin. The
        // expected average 15 equals the mean of the archive average 5 and the live average
        // (10+20+30+40)/4 = 25. It does not equal the mean of all five values, which would be 21.
        Assert.Equal(("40", "4", "15"), ((string)stats.Attribute("max"), (string)stats.Attribute("min"), (string)stats.Attribute("avg")));
    }

    [Fact]
    public async Task EveryArchiveIsReadAndOneWithoutRowsInTheRangeIsPassedOver()
    {
        // Writes one archive row for point 503 into each of InetTrends1 to InetTrends4, on
        // consecutive days, with value db × 10. Database 3, for example, gets 30 on the third day.
        for (int db = 1; db <= 4; db++)
            site.Sql("InetTrends" + db, "INSERT INTO TrendsArchive (PointID, LogicName, TimeStamp, SiteID, ValueAvg, ValueMin, ValueMax, ValueStdDev) VALUES (503, 'Point 503', @t, 1, @v, @v, @v, 0)", ("@t", $"7/{db}/2025 12:00 PM"), ("@v", db * 10));
        var admin = await site.Admin();
        var hours = Point(XElement.Parse(await admin.Call("wsTrends", "getTrendsGroupedByHour", Range("6/30/2025", "7/4/2025", "503,1"))), "503,1");
        // Each day's noon hour must show its own database's value, so all four archives take part
        // in the hourly answer.
        Assert.Equal(new[] { "10", "20", "30", "40" }, new[] { 1, 2, 3, 4 }.Select(d => ValueAt(hours, $"7/{d}/25 12:00PM")));

        // archive 4 has rows after the start but none in the range
        var stats = Point(XElement.Parse(await admin.Call("wsTrends", "getStatistics", Range("6/30/2025", "7/3/2025 11:59 PM", "503,1"))), "503,1");
        // The range ends on the third day, so archive 4's 40 is outside it. Maximum 30, minimum
        // 10, average (10 + 20 + 30) / 3 = 20.
        Assert.Equal(("30", "10", "20"), ((string)stats.Attribute("max"), (string)stats.Attribute("min"), (string)stats.Attribute("avg")));
    }

    [Fact]
    public async Task GroupedByMinutesAveragesEachInterval()
    {
        // A 60-minute interval over the one day that has the three samples of point 501.
        var root = XElement.Parse(await (await site.Admin()).Call("wsTrends", "getTrendsGroupedByMin", Range("6/10/2025", "6/10/2025", "501,1").Append(("interval", 60)).ToArray()));
        // Only one point was asked for, so the first point element is the one to check.
        // Empty-valued records are dropped before comparing.
        var values = root.Element("point").Elements("record").Select(r => (string)r.Attribute("value")).Where(v => v != "").ToList();
        // 8:00 and 8:30 fall into one interval averaging 15; 9:00 forms its own interval of 30.
        Assert.Equal(new[] { "15", "30" }, values);
        Assert.Equal("30", (string)root.Element("point").Element("statistics").Element("max").Attribute("value"));
    }

    [Fact]
    public async Task TrendedPointValuesWithAndWithoutInterval()
    {
        // Three point requests: 501 with a 60-minute interval, 502 without an interval, and 501
        // over days that only the archive row covers.
        var request = new XElement("root",
            new XElement("point", new XAttribute("id", "501,1"), new XAttribute("startDate", "6/10/2025"), new XAttribute("endDate", "6/10/2025"), new XAttribute("valuePrecision", 1), new XAttribute("timeOffset", 0), new XAttribute("interval", 60)),
            new XElement("point", new XAttribute("id", "502,1"), new XAttribute("startDate", "6/10/2025"), new XAttribute("endDate", "6/10/2025"), new XAttribute("valuePrecision", 1), new XAttribute("timeOffset", 0), new XAttribute("interval", 0)),
            new XElement("point", new XAttribute("id", "501,1"), new XAttribute("startDate", "6/5/2025"), new XAttribute("endDate", "6/6/2025"), new XAttribute("valuePrecision", 1), new XAttribute("timeOffset", 0), new XAttribute("interval", 0)));
        // The request travels as escaped text inside a doc element of inDoc, not as nested XML.
        // The answer is parsed as an XML document of its own.
        var answer = XElement.Parse(await (await site.Admin()).Soap("wsTrends", Ns.NamespaceName + "/", "getTrendedPointValues",
            new XElement(Ns + "getTrendedPointValues", new XElement(Ns + "inDoc", new XElement("doc", request.ToString())))));
        var points = answer.Elements("point").ToList();
        // The test reads the answer by position, so it expects one point element per request, in
        // request order.
        Assert.Equal(3, points.Count);
        // With the interval, the 8:00 and 8:30 samples come back averaged as 15. Without one,
        // point 502's raw sample 1 comes back.
        Assert.Contains(points[0].Elements("record"), r => (string)r.Attribute("value") == "15");
        Assert.Contains(points[1].Elements("record"), r => (string)r.Attribute("value") == "1");
        Assert.Contains(points[2].Elements("record"), r => (string)r.Attribute("value") == "5"); // only in the archive
    }

    [Fact]
    public async Task CsvFileHasTheOffsetTimesAndTheArchiveColumns()
    {
        // Lines are split on '\n' and trimmed, which removes any trailing '\r'. A time offset of 2
        // moves every timestamp two hours later.
        var csv = (await (await site.Admin()).Call("wsTrends", "getTrendCsvFile", ("pointID", "501"), ("startDate", "6/5/2025"), ("endDate", "6/12/2025"), ("timeOffset", 2), ("siteID", "1"))).Split('\n').Select(l => l.Trim()).ToList();
        Assert.Equal("PointID,SiteID,LogicName,TimeStamp,PointValue,ValueAvg,ValueMin,ValueMax,ValueStdDev", csv[0]);
        // The live 10:00 sample is written at 12:00:00 PM, and the four archive columns are left
        // empty.
        Assert.Contains("501,1,Point 501,6/11/2025 12:00:00 PM,40,,,,", csv);
        // The archive's noon row is written at 2:00:00 PM with PointValue empty and its average,
        // minimum, maximum and standard deviation filled in.
        Assert.Contains("501,1,Point 501,6/5/2025 2:00:00 PM,,5,4,6,0.5", csv);
    }

    [Fact]
    public async Task TrendViewsAreSavedListedAndDeleted()
    {
        var admin = await site.Admin();
        // With no saved views, the list is an Error3 element. It is compared without formatting so
        // that whitespace does not matter.
        Assert.Equal("<root><Error3>No Template</Error3></root>", XElement.Parse(await admin.Call("wsTrends", "getTrendViews")).ToString(SaveOptions.DisableFormatting));
        var view = new XElement("view", new XElement("ViewInfo", new XAttribute("Name", "Supply temps")), new XElement("point", new XAttribute("id", "501,1")));
        // saveTrendView sends the view as escaped text inside doc and answers with the new view's
        // id as plain text.
        var id = await admin.Soap("wsTrends", Ns.NamespaceName + "/", "saveTrendView", new XElement(Ns + "saveTrendView", new XElement(Ns + "view", new XElement("doc", view.ToString()))));
        var views = XElement.Parse(await admin.Call("wsTrends", "getTrendViews"));
        // The saved view must be listed somewhere below the root with its Name and the same Id.
        Assert.Equal(id, (string)views.Descendants().Single(e => (string)e.Attribute("Name") == "Supply temps").Attribute("Id"));
        await admin.Call("wsTrends", "deleteTrendView", ("id", id));
        Assert.DoesNotContain("Supply temps", await admin.Call("wsTrends", "getTrendViews"));

        // Adds a view owned by another web user and reads back its identity.
        var others = site.Sql("DradaDor", "INSERT INTO TrendViews (Name, WebUser, ViewDefinition) VALUES ('Not mine', 999, '<view/>') SELECT @@IDENTITY");
        await admin.Call("wsTrends", "deleteTrendView", ("id", others));
        // Deleting another user's view through the admin's session must leave the row in place.
        Assert.Equal("Not mine", site.Sql("DradaDor", "SELECT Name FROM TrendViews WHERE ID = @id", ("@id", others)));
    }

    [Fact]
    public async Task BandingReportIsMadeSavedListedRunAndDeleted()
    {
        var admin = await site.Admin();
        var id = int.Parse(await admin.Call("wsTrends", "makeOrDeleteBandingReport", ("reportID", 0), ("reportName", "Supply report"), ("sortPointID", 502)));
        Assert.True(id > 0);
        var report = new XElement("report", new XAttribute("ID", id), new XAttribute("SFSortPoint", 502), new XAttribute("Interval", 15), new XAttribute("Description", "Supply report"), new XAttribute("SortBandSize", 1), new XAttribute("AndOr", 0),
            new XElement("primaryCriteriaGroup", new XAttribute("cmd", 1), new XAttribute("ReportID", id), new XAttribute("GroupID", 1), new XAttribute("StatFunction", 2), new XAttribute("Description", "Peak supply")),
            new XElement("primaryCriteria", new XAttribute("cmd", 1), new XAttribute("ReportID", id), new XAttribute("ID", 0), new XAttribute("GroupID", 1), new XAttribute("SFPointID", 501)),
            new XElement("secondaryCriteria", new XAttribute("cmd", -1), new XAttribute("ReportID", id), new XAttribute("ID", 0), new XAttribute("SFPointID", 502), new XAttribute("LowLimit", 0),
                new XAttribute("LowLimitComparativeOperator", 1), new XAttribute("LowHighLimitDifference", 1), new XAttribute("HighLimitComparativeOperator", 1), new XAttribute("LowLimitPtID", 0), new XAttribute("HighLimitPtID", 0)));
        // saveBandReport answers with an empty string when it succeeds.
        Assert.Equal("", await admin.Call("wsTrends", "saveBandReport", ("report", report.ToString())));
        // The secondary criterion, sent with cmd -1, must leave no SFSecondaryCriteria row for the
        // report.
        Assert.Equal(0L, Convert.ToInt64(site.Sql("InetReports", "SELECT COUNT(*) FROM SFSecondaryCriteria WHERE ReportID = @r", ("@r", id))));

        // The saved report must be listed as a sortCriteria element with its ID, holding the
        // primary criterion for point 501.
        var listed = XElement.Parse(await admin.Call("wsTrends", "getReportList")).Descendants("sortCriteria").Single(r => (int)r.Attribute("ID") == id);
        Assert.Equal("501", (string)listed.Element("primaryCriteria").Attribute("SFPointID"));

        var run = XElement.Parse(await admin.Call("wsTrends", "runBandingReport", ("reportID", id), ("timeOffset", 0), ("startDate", "6/10/2025"), ("endDate", "6/10/2025")));
        var records = run.Descendants("record").ToList();
        // The sort point 502 has one sample on the requested day, so the first record counts one
        // sample.
        Assert.Equal("1", (string)records[0].Attribute("SortPointSamples"));
        Assert.Equal("Peak supply", (string)records[1].Attribute("Description"));
        // The second record belongs to the criteria group; 30 is the largest of point 501's
        // samples 10, 20 and 30 on that day.
        Assert.Equal("30", (string)records[1].Attribute("Value"));

        Assert.Equal(id.ToString(), await admin.Call("wsTrends", "makeOrDeleteBandingReport", ("reportID", id), ("reportName", ""), ("sortPointID", 0)));
        Assert.DoesNotContain("Supply report", await admin.Call("wsTrends", "getReportList"));
    }

    [Fact]
    public async Task PointGroupingIsSavedAndRemoved()
    {
        var admin = await site.Admin();
        var list = new XElement("points", new XElement("point", new XAttribute("PointID", 501), new XAttribute("FunctionType", 1), new XAttribute("PointTypeID", 2), new XAttribute("Description", "Supply"), new XAttribute("SiteID", 1)));
        Assert.Equal("", await admin.Call("wsTrends", "savePointGrouping", ("pointList", list.ToString())));
        var saved = XElement.Parse(await admin.Call("wsTrends", "getPointGrouping")).Descendants("point").Single(p => (string)p.Attribute("PointID") == "501");
        Assert.Equal("Supply", (string)saved.Attribute("Description"));

        // Saving the same point with PointTypeID -1 removes it from the grouping.
        list.Element("point").Attribute("PointTypeID").Value = "-1";
        await admin.Call("wsTrends", "savePointGrouping", ("pointList", list.ToString()));
        Assert.DoesNotContain(XElement.Parse(await admin.Call("wsTrends", "getPointGrouping")).Descendants("point"), p => (string)p.Attribute("PointID") == "501");
    }

    [Fact]
    public async Task EveryMethodRefusesAVisitorWithoutTheTrendsRight()
    {
        // A fresh client has no session. Each method refuses in its own way: with a message, a
        // prefixed error, or -1.
        var visitor = site.NewClient();
        const string expired = "You do not have the proper credentials or your sesion has expired. To view this data please re-login or see your system administrator.";
        Assert.Contains(expired, await visitor.Call("wsTrends", "getTrendsGroupedByHour", Range("6/5/2025", "6/11/2025", "501,1")));
        Assert.Contains("Error: No user is logged in please login first.", await visitor.Call("wsTrends", "getStatistics", Range("6/5/2025", "6/11/2025", "501,1")));
        Assert.StartsWith("Error 1: You do not have the proper credentials", await visitor.Call("wsTrends", "getTrendCsvFile", ("pointID", "501"), ("startDate", "6/5/2025"), ("endDate", "6/12/2025"), ("timeOffset", 0), ("siteID", "1")));
        Assert.Equal("-1", await visitor.Call("wsTrends", "makeOrDeleteBandingReport", ("reportID", 0), ("reportName", "x"), ("sortPointID", 1)));
        Assert.Contains(expired, await visitor.Call("wsTrends", "getPointGrouping"));
    }

    [Fact]
    public async Task OtherSitesTrendsPageSearchesAndSorts()
    {
        var browser = site.NewClient();
        // Without a login, the page shows a login form, recognised by its password field.
        var (_, refused) = await browser.Get("sysapp/qTrendsOther.aspx");
        Assert.Contains("name=\"password\"", refused);

        // Two rows for point 7 of site 4, stamped at noon and 1 PM today. The form is posted back
        // with the date fields the page already holds.
        site.Sql("InetTrendsOther", "INSERT INTO Trends (PointID, LogicName, PointValue, TimeStamp, SiteID) VALUES (7, 'Remote AHU b', 55.5, @t, 4)", ("@t", DateTime.Now.Date.AddHours(12)));
        site.Sql("InetTrendsOther", "INSERT INTO Trends (PointID, LogicName, PointValue, TimeStamp, SiteID) VALUES (7, 'Remote AHU a', 66.5, @t, 4)", ("@t", DateTime.Now.Date.AddHours(13)));
        var admin = await site.Admin();
        var (_, page) = await admin.Get("sysapp/qTrendsOther.aspx");
        Assert.Contains("Remote AHU a", page);
        // Starts from the page's own fields so that the view state and defaults are posted back
        // unchanged.
        var form = WebForm.Fields(page);
        form["lstPoints"] = "7";
        form["btnSearch"] = "Search";
        form["txtTimeOffset"] = "0";
        var result = await admin.Post("sysapp/qTrendsOther.aspx", form);
        Assert.Contains("55.5", result);
        // The search result lists the earlier 55.5 before 66.5.
        Assert.True(result.IndexOf("55.5") < result.IndexOf("66.5"));

        // Mimics a click on a GridView column header. It sets __EVENTTARGET and a "Sort$" argument
        // and returns only the part of the page from the grid onward, so text elsewhere on the
        // page does not affect the index checks. Both sorts start from the search result's form.
        async Task<string> SortBy(string column)
        {
            var sortForm = WebForm.Fields(result);
            sortForm["lstPoints"] = "7";
            sortForm["__EVENTTARGET"] = "GridView1";
            sortForm["__EVENTARGUMENT"] = "Sort$" + column;
            var page = await admin.Post("sysapp/qTrendsOther.aspx", sortForm);
            return page.Substring(page.IndexOf("id=\"GridView1\""));
        }
        var byValue = await SortBy("PointValue");
        // Sorting by value is expected to put 66.5 before 55.5, and sorting by name to put "b"
        // before "a".
        Assert.True(byValue.IndexOf("66.5") < byValue.IndexOf("55.5"));
        var byName = await SortBy("LogicName");
        Assert.True(byName.IndexOf("Remote AHU b") < byName.IndexOf("Remote AHU a"));
    }
}

/// <summary>The fields a WebForms page posts back: hidden inputs, text boxes and the selected options.</summary>
static class WebForm
{
    /// <summary>
    /// Reads an attribute by name from a single tag and HTML-decodes it. The \b keeps, for example,
    /// "name" from matching inside "classname". A missing attribute yields an empty string, because
    /// a failed match has an empty group.
    /// </summary>
    static string Attr(string tag, string name) => System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(tag, $"\\b{name}=\"([^\"]*)\"").Groups[1].Value);

    public static Dictionary<string, string> Fields(string html)
    {
        var fields = new Dictionary<string, string>();
        // Submit buttons are left out, so only the button the test sets itself is posted. Inputs
        // that share a name overwrite one another, so the last one wins.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(html, "<input[^>]*>"))
            if (Attr(m.Value, "type") != "submit") fields[Attr(m.Value, "name")] = Attr(m.Value, "value");
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(html, "(<select[^>]*>)(.*?)</select>", System.Text.RegularExpressions.RegexOptions.Singleline))
        {
            var options = System.Text.RegularExpressions.Regex.Matches(m.Groups[2].Value, "<option[^>]*>").Select(o => o.Value).ToList();
            // Takes the option marked selected or, failing that, the first option, as a browser
            // posts a single-choice list. The check looks for "selected" anywhere in the raw
            // option tag.
            var chosen = options.FirstOrDefault(o => o.Contains("selected")) ?? options.FirstOrDefault();
            // A select element without any option adds no field.
            if (chosen != null) fields[Attr(m.Groups[1].Value, "name")] = Attr(chosen, "value");
        }
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(html, "(<textarea[^>]*>)(.*?)</textarea>", System.Text.RegularExpressions.RegexOptions.Singleline))
            fields[Attr(m.Groups[1].Value, "name")] = System.Net.WebUtility.HtmlDecode(m.Groups[2].Value).Trim();
        return fields;
    }
}
