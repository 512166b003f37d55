/*
 * Drives the site's wsSchedules SOAP service with ref elements for four lists (schedule,
 * scheduledPoint, holiday and exception) and checks both the answers and the DradaDor rows behind
 * them. Field and Ref build the request XML: a ref names its list in an of attribute with a
 * leading slash, carries an op such as add, get, change, remove or getall, and holds typed fields
 * with name and value. Process wraps one ref in processScheduleObject, scheduleObject, obj and
 * list, fails on any err element and returns the single ref answered. Send uses the same wrapping
 * but returns the whole answer, so error texts can be checked. Tests seed rows directly with SQL
 * and log in as admin through the shared site fixture.
 */
using System.Xml.Linq;
using Xunit;

namespace Inet.Tests;

/// <summary>wsSchedules through the running site: schedules, scheduled points, holidays and exceptions.</summary>
[Collection("site")]
public class SchedulesTests(SiteFixture site)
{
    /// <summary>
    /// Only the method wrapper elements use this namespace; the obj, list and ref elements inside
    /// them have no namespace.
    /// </summary>
    static readonly XNamespace Ns = "http://schedules.example/";

    /// <summary>
    /// The element name is the field type (int, str, abstime, bool); with update set it adds
    /// update="true", which these tests put only on the fields a change request writes. XElement
    /// ignores null content, so other fields get no such attribute.
    /// </summary>
    static XElement Field(string type, string name, object value, bool update = false) =>
        new(type, new XAttribute("name", name), new XAttribute("value", value), update ? new XAttribute("update", "true") : null);

    /// <summary>
    /// The list name gets a leading slash here, and Process and Send strip it again to name the
    /// wrapping list element.
    /// </summary>
    static XElement Ref(string of, string op, string displayName, params XElement[] fields) =>
        new("ref", new XAttribute("of", "/" + of), new XAttribute("op", op), new XAttribute("displayName", displayName), fields);

    /// <summary>Sends one ref in its list; returns the ref that comes back.</summary>
    static async Task<XElement> Process(Client c, XElement r)
    {
        // For example, of="/schedule" gives the list name schedule.
        var list = r.Attribute("of").Value.TrimStart('/');
        var answer = XElement.Parse(await c.Soap("wsSchedules", Ns.NamespaceName, "processScheduleObject",
            new XElement(Ns + "processScheduleObject", new XElement(Ns + "scheduleObject", new XElement("obj", new XElement("list", new XAttribute("name", list), r))))));
        // Any err element anywhere in the answer fails the test, and Single then requires exactly
        // one ref in reply.
        Assert.Null(answer.Descendants("err").FirstOrDefault());
        return answer.Descendants("ref").Single();
    }

    /// <summary>
    /// Returns the value text of the one child whose name attribute matches; it throws if none or
    /// several match.
    /// </summary>
    static string Value(XElement r, string name) => r.Elements().Single(e => (string)e.Attribute("name") == name).Attribute("value").Value;

    /// <summary>
    /// Counts log rows in InetLogs whose message contains the text; callers include an id so the
    /// count covers one operation.
    /// </summary>
    long Logged(string text) => Convert.ToInt64(site.Sql("InetLogs", "SELECT COUNT(*) FROM Logs WHERE Message LIKE @m", ("@m", "%" + text + "%")));

    [Fact]
    public async Task ScheduleObjectsListTheSiteAndItsFourLists()
    {
        // Schedule1ID 0 ties the point to no schedule; its displayName is checked only by suffix,
        // because scheduled point names start with the generated id.
        site.Sql("DradaDor", "INSERT INTO Points (LogicName, EnableScheduling, Schedule1ID) VALUES ('Lobby lights', 'True', 0)");
        site.Sql("DradaDor", "INSERT INTO Schedules (Description, StartDateTime, EndDateTime) VALUES ('Office hours', '1/1/2025 8:00 AM', '1/1/2025 5:00 PM')");
        site.Sql("DradaDor", "INSERT INTO Holidays (HolidayName, HolidayDate, StartDate, EndDate) VALUES ('New Year', '1/1/2026', '1/1/2026', '1/2/2026')");
        site.Sql("DradaDor", "INSERT INTO Overrides (Description, StartTime, EndTime, PointID) VALUES ('Late meeting', '3/3/2026 6:00 PM', '3/3/2026 9:00 PM', 0)");
        // Soap returns the result's first child element as XML text, parsed here as the root of
        // the schedule tree.
        var doc = XElement.Parse(await (await site.Admin()).Soap("wsSchedules", Ns.NamespaceName, "getScheduleObjects", new XElement(Ns + "getScheduleObjects")));
        Assert.Equal("INET", (string)doc.Attribute("displayName"));
        XElement List(string name) => doc.Elements("list").Single(l => (string)l.Attribute("name") == name);
        Assert.Contains(List("scheduledPoint").Elements("ref"), r => ((string)r.Attribute("displayName")).EndsWith("Lobby lights"));
        Assert.Contains(List("schedule").Elements("ref"), r => (string)r.Attribute("displayName") == "Office hours");
        // Holiday and exception refs are matched on their whole XML, since the test assumes no
        // displayName format for them.
        Assert.Contains(List("holiday").Elements("ref"), r => r.ToString().Contains("New Year"));
        Assert.Contains(List("exception").Elements("ref"), r => r.ToString().Contains("Late meeting"));
    }

    [Fact]
    public async Task SchedulesAreAddedChangedAndRemovedFromThePoints()
    {
        var admin = await site.Admin();
        // Sent with ID 0 and SeriesID -1; the answered ref carries the new row's ID, which every
        // later step uses.
        var added = await Process(admin, Ref("schedule", "add", "Night", Field("int", "ID", 0), Field("str", "Description", "Night"), Field("abstime", "StartDateTime", "1/1/2025 10:00:00 PM"),
            Field("abstime", "EndDateTime", "1/2/2025 6:00:00 AM"), Field("int", "SeriesID", -1), Field("bool", "EveryMo", "True")));
        var id = Value(added, "ID");
        // Exactly one log entry must mention the new id, so adding logs once.
        Assert.Equal(1, Logged("added Schedule: " + id));

        var got = await Process(admin, Ref("schedule", "get", "Night", Field("int", "ID", id)));
        // Dates come back as M/d/yyyy h:mm:ss tt, and an unset day flag such as EveryTu reads
        // False.
        Assert.Equal(("Night", "True", "False", "1/1/2025 10:00:00 PM"), (Value(got, "Description"), Value(got, "EveryMo"), Value(got, "EveryTu"), Value(got, "StartDateTime")));

        // Only EveryTu is marked update, and the row's EveryTu bit must then read true.
        await Process(admin, Ref("schedule", "change", "Night", Field("int", "ID", id), Field("int", "SeriesID", -1), Field("bool", "EveryTu", "True", update: true)));
        Assert.Equal(true, site.Sql("DradaDor", "SELECT EveryTu FROM Schedules WHERE ID = @id", ("@id", id)));

        // A point tied to the schedule through Schedule1ID, used to check what removal does to it.
        var point = site.Sql("DradaDor", "INSERT INTO Points (LogicName, EnableScheduling, Schedule1ID) VALUES ('Night fan', 'True', @s) SELECT @@IDENTITY", ("@s", id));
        var removed = await Process(admin, Ref("schedule", "remove", "Night", Field("int", "ID", id), Field("int", "SeriesID", -1)));
        Assert.Equal(id, Value(removed, "ID"));
        Assert.Null(site.Sql("DradaDor", "SELECT ID FROM Schedules WHERE ID = @id", ("@id", id)));
        // After removal the schedule row is gone and the point's Schedule1ID reads 0.
        Assert.Equal(0, site.Sql("DradaDor", "SELECT Schedule1ID FROM Points WHERE ID = @id", ("@id", point)));
    }

    [Fact]
    public async Task ASeriesIsChangedAndRemovedTogether()
    {
        // Two rows share SeriesID 77, and neither has EveryFr set.
        foreach (var d in new[] { "Week 1", "Week 2" })
            site.Sql("DradaDor", "INSERT INTO Schedules (Description, SeriesID) VALUES (@d, 77)", ("@d", d));
        var admin = await site.Admin();
        var first = site.Sql("DradaDor", "SELECT ID FROM Schedules WHERE Description = 'Week 1'");
        // A change sent through the first row alone, naming SeriesID 77, must reach both rows of
        // the series, as the count of 2 checks.
        await Process(admin, Ref("schedule", "change", "Week 1", Field("int", "ID", first), Field("int", "SeriesID", 77), Field("bool", "EveryFr", "True", update: true)));
        Assert.Equal(2L, Convert.ToInt64(site.Sql("DradaDor", "SELECT COUNT(*) FROM Schedules WHERE SeriesID = 77 AND EveryFr = 1")));
        var removed = await Process(admin, Ref("schedule", "remove", "Week 1", Field("int", "ID", first), Field("int", "SeriesID", 77)));
        Assert.Equal(2, removed.Elements("int").Count());
        // No row of series 77 may remain after one remove request naming the first row.
        Assert.Equal(0L, Convert.ToInt64(site.Sql("DradaDor", "SELECT COUNT(*) FROM Schedules WHERE SeriesID = 77")));
    }

    [Fact]
    public async Task ScheduledPointsAreReadWithTheirSchedulesAndChanged()
    {
        // ExecuteScalar returns @@IDENTITY as a decimal, so these ids are passed on as objects and
        // compared through ToString.
        var schedule = site.Sql("DradaDor", "INSERT INTO Schedules (Description) VALUES ('Weekend') SELECT @@IDENTITY");
        var point = site.Sql("DradaDor", "INSERT INTO Points (LogicName, EnableScheduling, Schedule1ID) VALUES ('Roof unit', 'True', 0) SELECT @@IDENTITY");
        site.Sql("DradaDor", "INSERT INTO Overrides (Description, PointID) VALUES ('Roof service', @p)", ("@p", point));
        var admin = await site.Admin();
        // Scheduled points are addressed by a display name made of the id, a dash and the
        // LogicName.
        var name = $"{point} - Roof unit";
        // The schedule id is sent in a bool-typed Schedule1ID field; the get below must return
        // that id.
        await Process(admin, Ref("scheduledPoint", "change", name, Field("int", "ID", point), Field("bool", "Schedule1ID", schedule, update: true)));
        var got = await Process(admin, Ref("scheduledPoint", "get", name, Field("int", "ID", point)));
        Assert.Equal(schedule.ToString(), Value(got, "Schedule1ID"));

        // The getall answer is parsed directly because its ref holds nested lists, and First picks
        // the outer ref, which comes first in document order.
        var answer = XElement.Parse(await admin.Soap("wsSchedules", Ns.NamespaceName, "processScheduleObject", new XElement(Ns + "processScheduleObject",
            new XElement(Ns + "scheduleObject", new XElement("obj", new XElement("list", new XAttribute("name", "scheduledPoint"), Ref("scheduledPoint", "getall", name, Field("int", "ID", point))))))));
        var all = answer.Descendants("ref").First();
        Assert.Contains(all.Elements("list").Single(l => (string)l.Attribute("name") == "schedule").Elements("ref"), r => (string)r.Attribute("displayName") == "Weekend");
        // The override seeded for this point must appear in its exception list.
        Assert.Contains("Roof service", all.Elements("list").Single(l => (string)l.Attribute("name") == "exception").ToString());
    }

    [Fact]
    public async Task HolidaysAreAddedReadChangedAndRemoved()
    {
        var admin = await site.Admin();
        var added = await Process(admin, Ref("holiday", "add", "Labor Day", Field("int", "ID", 0), Field("str", "HolidayName", "Labor Day"), Field("abstime", "HolidayDate", "9/7/2026"),
            Field("abstime", "StartDate", "9/7/2026"), Field("abstime", "EndDate", "9/8/2026"), Field("int", "SeriesID", -1)));
        // The new holiday's id, taken from the add answer, identifies it in each later request.
        var id = Value(added, "ID");
        // After the rename, later requests pass the new name as their displayName.
        await Process(admin, Ref("holiday", "change", "Labor Day", Field("int", "ID", id), Field("int", "SeriesID", -1), Field("str", "HolidayName", "Workers' Day", update: true)));
        var got = await Process(admin, Ref("holiday", "get", "Workers' Day", Field("int", "ID", id)));
        // A date-only HolidayDate comes back with a midnight time.
        Assert.Equal(("Workers' Day", "9/7/2026 12:00:00 AM"), (Value(got, "HolidayName"), Value(got, "HolidayDate")));
        await Process(admin, Ref("holiday", "remove", "Workers' Day", Field("int", "ID", id), Field("int", "SeriesID", -1)));
        Assert.Null(site.Sql("DradaDor", "SELECT ID FROM Holidays WHERE ID = @id", ("@id", id)));
    }

    [Fact]
    public async Task ExceptionsAreNamedAfterTheirPointAndLogged()
    {
        var point = site.Sql("DradaDor", "INSERT INTO Points (LogicName) VALUES ('Gym AHU') SELECT @@IDENTITY");
        var admin = await site.Admin();
        var added = await Process(admin, Ref("exception", "add", "Tournament", Field("int", "ID", 0), Field("str", "Description", "Tournament"), Field("int", "UserID", 0),
            Field("abstime", "StartTime", "5/1/2026 8:00 AM"), Field("abstime", "EndTime", "5/1/2026 8:00 PM"), Field("int", "PointID", point), Field("int", "SeriesID", -1)));
        // The answered displayName joins the Description and the point's LogicName with the word
        // for.
        Assert.Equal("Tournament for Gym AHU", (string)added.Attribute("displayName"));
        var id = Value(added, "ID");
        // UserID was sent as 0 but is stored as 1; CONCAT turns the column into text for the
        // comparison.
        Assert.Equal("1", site.Sql("DradaDor", "SELECT CONCAT(UserID, '') FROM Overrides WHERE ID = @id", ("@id", id)));

        await Process(admin, Ref("exception", "change", "Tournament for Gym AHU", Field("int", "ID", id), Field("int", "SeriesID", -1), Field("abstime", "EndTime", "5/1/2026 10:00 PM", update: true)));
        var got = await Process(admin, Ref("exception", "get", "Tournament for Gym AHU", Field("int", "ID", id)));
        Assert.Equal("5/1/2026 10:00:00 PM", Value(got, "EndTime"));
        await Process(admin, Ref("exception", "remove", "Tournament for Gym AHU", Field("int", "ID", id), Field("int", "SeriesID", -1)));
        Assert.Null(site.Sql("DradaDor", "SELECT ID FROM Overrides WHERE ID = @id", ("@id", id)));
        // Removing an exception logs it under the Schedule Override wording with its id.
        Assert.Equal(1, Logged("removed Schedule Override: " + id));
    }

    /// <summary>Sends one ref in its list; returns the answer's root, errors included.</summary>
    static async Task<XElement> Send(Client c, XElement r) => XElement.Parse(await c.Soap("wsSchedules", Ns.NamespaceName, "processScheduleObject",
        new XElement(Ns + "processScheduleObject", new XElement(Ns + "scheduleObject", new XElement("obj", new XElement("list", new XAttribute("name", r.Attribute("of").Value.TrimStart('/')), r))))));

    /// <summary>
    /// Collects the display text of each err element and is empty when the answer has none.
    /// </summary>
    static string[] Errors(XElement answer) => answer.Descendants("err").Select(e => (string)e.Attribute("display")).ToArray();

    [Fact]
    public async Task FailedChangesRemovesAndReadsAreReported()
    {
        var admin = await site.Admin();
        // A holiday whose two date fields the change below sets to text that is not a date.
        var holiday = site.Sql("DradaDor", "INSERT INTO Holidays (HolidayName, HolidayDate, StartDate, EndDate, SeriesID) VALUES ('Bad dates', '1/1/2020', '1/1/2020', '1/1/2020', -1) SELECT @@IDENTITY");
        var answer = await Send(admin, Ref("holiday", "change", "Bad dates", Field("int", "ID", holiday), Field("int", "SeriesID", -1),
            Field("abstime", "StartDate", "soon", update: true), Field("abstime", "EndDate", "later", update: true)));
        // Each bad field gives its own Error1 entry, so two bad fields give two; the same holds
        // for the other three lists below.
        Assert.Equal(2, Errors(answer).Count(e => e.StartsWith("Error1: ")));
        var schedule = site.Sql("DradaDor", "INSERT INTO Schedules (Description, SeriesID) VALUES ('Bad times', -1) SELECT @@IDENTITY");
        answer = await Send(admin, Ref("schedule", "change", "Bad times", Field("int", "ID", schedule), Field("int", "SeriesID", -1),
            Field("abstime", "StartDateTime", "soon", update: true), Field("abstime", "EndDateTime", "later", update: true)));
        Assert.Equal(2, Errors(answer).Count(e => e.StartsWith("Error1: ")));
        var exception = site.Sql("DradaDor", "INSERT INTO Overrides (Description, SeriesID) VALUES ('Bad hours', -1) SELECT @@IDENTITY");
        answer = await Send(admin, Ref("exception", "change", "Bad hours", Field("int", "ID", exception), Field("int", "SeriesID", -1),
            Field("abstime", "StartTime", "soon", update: true), Field("abstime", "EndTime", "later", update: true)));
        Assert.Equal(2, Errors(answer).Count(e => e.StartsWith("Error1: ")));
        var point = site.Sql("DradaDor", "INSERT INTO Points (LogicName) VALUES ('Bad links') SELECT @@IDENTITY");
        // For scheduled points, the bad values go into the two schedule link fields.
        answer = await Send(admin, Ref("scheduledPoint", "change", "Bad links", Field("int", "ID", point), Field("bool", "Schedule1ID", "soon", update: true), Field("bool", "Schedule2ID", "later", update: true)));
        Assert.Equal(2, Errors(answer).Count(e => e.StartsWith("Error1: ")));

        // Removing a missing id gives one message specific to the list, while getall on a missing
        // point gives no error at all.
        Assert.Equal(new[] { "The Schedule was not deleted, please see your system administrator for help." },
            Errors(await Send(admin, Ref("schedule", "remove", "Gone", Field("int", "ID", 999999), Field("int", "SeriesID", -1)))));
        Assert.Equal(new[] { "The Exception could not be deleted, please see your system administrator for help." },
            Errors(await Send(admin, Ref("exception", "remove", "Gone", Field("int", "ID", 999999), Field("int", "SeriesID", -1)))));
        Assert.Empty(Errors(await Send(admin, Ref("scheduledPoint", "getall", "Gone", Field("int", "ID", 999999)))));
    }

    [Fact]
    public async Task AUserWithoutTheSchedulesRightIsRefused()
    {
        // NewClient has not logged in, so it lacks the schedules right; the HTTP call still
        // succeeds, and the refusal comes back as an err element at the root of the result.
        var answer = await site.NewClient().Soap("wsSchedules", Ns.NamespaceName, "processScheduleObject", new XElement(Ns + "processScheduleObject",
            new XElement(Ns + "scheduleObject", new XElement("obj", new XElement("list", new XAttribute("name", "schedule"), Ref("schedule", "get", "x", Field("int", "ID", 1)))))));
        Assert.Equal("Error3: User does not have access", (string)XElement.Parse(answer).Element("err").Attribute("display"));
    }
}
