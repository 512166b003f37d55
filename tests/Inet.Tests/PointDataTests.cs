using System.Xml.Linq;
using Xunit;

namespace Inet.Tests;

/// <summary>wsInetDriverService and wsObix through the running site.</summary>
[Collection("site")]
public class PointDataTests(SiteFixture site)
{
    /// <summary>
    /// Points start with no update or override request, so the tests see only what the calls set.
    /// LonDigON and LonDigOFF make a digital 1 show as ON and ON store as 1.
    /// </summary>
    long AddPoint(string name, bool digital, string value, DateTime delivered, bool trendable, bool alarm, string status, bool scheduling) =>
        Convert.ToInt64(site.Sql("DradaDor", "INSERT INTO Points (LogicName, LonIsDigital, PointValue, LonDigON, LonDigOFF, UpdateDeliveredTime, IsTrendable, PointIsAlarm, PointStatus, EnableScheduling, UpdateRequest, OverrideRequest) " +
            "VALUES (@n, @d, @v, '1', '0', @t, @tr, @a, @s, @e, 'False', 'False') SELECT @@IDENTITY",
            ("@n", name), ("@d", digital), ("@v", value), ("@t", delivered), ("@tr", trendable), ("@a", alarm), ("@s", status), ("@e", scheduling)));

    [Fact]
    public async Task PointValuesComeWithTheirFlagsAndAskForAnUpdate()
    {
        var analog = AddPoint("Zone temp", false, "72.5", DateTime.UtcNow, true, true, "CM", false);
        var digital = AddPoint("Fan", true, "1", DateTime.UtcNow.AddHours(-1), false, false, "Normal", true);
        // Each line of inPoints has the form tag^ID.
        var answer = await site.NewClient().Call("wsInetDriverService", "GetPointValues", ("inPoints", $"a^{analog}\nb^{digital}\n"));
        // Each point answers as tag^value~~flags^ID^^. The digital 1 shows as ON, and the two
        // points' four flag digits differ in every place.
        Assert.Equal($"a^72.5~~0110^{analog}^^b^ON~~1001^{digital}^^", answer);
        // The digital point, delivered an hour ago, is asked for an update.
        Assert.Equal(true, site.Sql("DradaDor", "SELECT UpdateRequest FROM Points WHERE ID = @id", ("@id", digital)));
    }

    [Fact]
    public async Task OverridesLandOnThePointAndAnUnknownPointIsAnError()
    {
        var analog = AddPoint("Setpoint", false, "70", DateTime.UtcNow, false, false, "Normal", false);
        var digital = AddPoint("Pump", true, "0", DateTime.UtcNow, false, false, "Normal", false);
        // A client that has not logged in cannot override.
        Assert.StartsWith("Error: Your Override Failed!", await site.NewClient().Call("wsInetDriverService", "SetPointValues", ("inOvr", $"x^{analog}^74\n")));
        var c = await site.Admin();
        // Each line of inOvr has the form tag^ID^value.
        Assert.Equal("OK", await c.Call("wsInetDriverService", "SetPointValues", ("inOvr", $"x^{analog}^74\n")));
        Assert.Equal("OK", await c.Call("wsInetDriverService", "SetPointValues", ("inOvr", $"x^{digital}^ON\n")));
        // An analog override also asks for an update.
        Assert.Equal("74", site.Sql("DradaDor", "SELECT OverrideValue FROM Points WHERE ID = @id AND OverrideRequest = 1 AND UpdateRequest = 1", ("@id", analog)));
        // ON is stored as the LonDigON value, 1.
        Assert.Equal("1", site.Sql("DradaDor", "SELECT OverrideValue FROM Points WHERE ID = @id AND OverrideRequest = 1", ("@id", digital)));
        // An ID with no point gives an error, not OK.
        Assert.StartsWith("Error: No rows where updated", await c.Call("wsInetDriverService", "SetPointValues", ("inOvr", "x^999999^1\n")));
    }

    [Fact]
    public async Task TrendAndAlarmSamplesAfterTheGivenId()
    {
        // Only samples after this ID come back.
        var last = Convert.ToInt64(site.Sql("InetTrends0", "INSERT INTO Trends (PointID, LogicName, PointValue, TimeStamp) VALUES (1, 'Before', 1, '1/2/2025 3:04 AM') SELECT @@IDENTITY"));
        site.Sql("InetTrends0", "INSERT INTO Trends (PointID, LogicName, PointValue, TimeStamp) VALUES (2, 'Zone<2>', 2.5, '1/2/2025 3:05 AM')");
        var trends = XElement.Parse(await site.NewClient().Call("wsInetDriverService", "GetTrendValues", ("siteId", 1), ("lastSampleId", last)));
        var sample = Assert.Single(trends.Elements("Point"));
        // The angle brackets in the name come back as hyphens, and the time comes back with
        // seconds.
        Assert.Equal(("2.5", "Zone-2-", "1/2/2025 3:05:00 AM"), (sample.Element("PointValue").Value, sample.Element("LogicName").Value, sample.Element("UpdateDeliveredTime").Value));

        site.Sql("InetAlarms", "INSERT INTO Alarms (PointValue, PointTimeStamp, PointLogicName, PointID, AlarmDescription, Status, Severity, PointName, EngUnits, AlarmClass) VALUES ('95', '1/2/2025 4:00 AM', 'Boiler', 9, 'Too hot', 'CM', 90, 'BLR', 'F', 'Critical')");
        // With 0 every alarm comes back, so Single holds only while this is the only row in
        // InetAlarms.
        var alarms = XElement.Parse(await site.NewClient().Call("wsInetDriverService", "GetAlarmValues", ("siteId", 1), ("lastSampleId", 0)));
        var alarm = Assert.Single(alarms.Elements("Alarm"));
        Assert.Equal(("Too hot", "90", "Critical"), (alarm.Element("AlarmDescription").Value, alarm.Element("Severity").Value, alarm.Element("AlarmClass").Value));
    }

    [Fact]
    public async Task ObixMakePointAddsAPointOnce()
    {
        const string contract = "<obj href=\"ellalix:Point\" is=\"ellalix:Point\"><op name=\"makePoint\" in=\"ellalix:Point\" out=\"ellalix:Point\" /></obj>";
        var data = "<obj><pointStructure><LogicName>Obix point</LogicName><GatType>100</GatType><GatInt1>7</GatInt1><GatInt2>8</GatInt2><GatInt3>9</GatInt3><EndOfPoint /></pointStructure></obj>";
        var c = site.NewClient();
        // The contract's makePoint op is what makes the point.
        Assert.Equal("Point Added to SQL database ***End makePoint***", await c.Call("wsObix", "MakePoint", ("obxContract", contract), ("obxData1", data), ("obxData2", ""), ("obxData3", "")));
        // The new point is placed on site 1.
        var id = site.Sql("DradaDor", "SELECT ID FROM Points WHERE LogicName = 'Obix point' AND GatInt2 = 8 AND SiteID = 1");
        // A second call finds the existing point and makes no new one.
        Assert.Equal($"Point already exists with ID: {id} ***End makePoint***", await c.Call("wsObix", "MakePoint", ("obxContract", contract), ("obxData1", data), ("obxData2", ""), ("obxData3", "")));

        var other = contract.Replace("makePoint", "readPoint");
        // Any other op adds nothing and answers only the closing text.
        Assert.Equal(" ***End makePoint***", await c.Call("wsObix", "MakePoint", ("obxContract", other), ("obxData1", data.Replace("Obix point", "Other")), ("obxData2", ""), ("obxData3", "")));
        Assert.Null(site.Sql("DradaDor", "SELECT ID FROM Points WHERE LogicName = 'Other'"));
    }
}
