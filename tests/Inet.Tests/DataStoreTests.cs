using System.Xml.Linq;
using Xunit;

namespace Inet.Tests;

/// <summary>The SQL Server stand-in behind the jobs: rows put in through it come back from the site.</summary>
[Collection("site")]
public class DataStoreTests(SiteFixture site)
{
    [Fact]
    public async Task RemoteDevicesComeBackWithTheirLocalEventTime()
    {
        site.Sql("DradaDor", "INSERT INTO DDNS (EventTime, IpAddressPrivate, IpAddressPublic, JobID, CustomerID, URLDescription1, EnableGetTrends) VALUES ('3/4/2025 10:30:00 AM', '127.0.0.9', '127.0.0.10', 71, 70, 'Store site', 'True')");
        // A client that has not logged in is refused with this text instead of the list.
        Assert.Equal("Error 2: User not allowed to perform this operation", await site.NewClient().Call("wsDdns", "GetAllRemoteDevices"));
        var list = XElement.Parse(await (await site.Admin()).Call("wsDdns", "GetAllRemoteDevices"));
        // Job 71 picks this row out of any rows left by other tests that share the site.
        var device = list.Elements("Device").Single(d => d.Element("JobId").Value == "71");
        // The row's EventTime comes back shifted by the machine's current UTC offset and is read
        // in en-US form. With an offset of +1 hour, 10:30 AM is expected as 11:30 AM.
        Assert.Equal(new DateTime(2025, 3, 4, 10, 30, 0).Add(TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow)), DateTime.Parse(device.Element("EventTime").Value, System.Globalization.CultureInfo.GetCultureInfo("en-US")));
        Assert.Equal("True", device.Element("EnableGetTrends").Value);
        Assert.Equal("Store site", device.Element("UrlDesc1").Value);
    }

    [Fact]
    public async Task HmiUrlIsTheSitesPrivateOrPublicAddress()
    {
        site.Sql("DradaDor", "INSERT INTO DDNS (IpAddressPrivate, IpAddressPublic, JobID, CustomerID) VALUES ('127.0.0.8:81', '127.0.0.7', 81, 80)");
        var c = site.NewClient();
        Assert.Equal("http://127.0.0.8:81/", await c.Call("wsDdns", "GetHmiUrl", ("custId", 80), ("jobId", 81), ("isPrivate", true)));
        Assert.Equal("http://127.0.0.7/", await c.Call("wsDdns", "GetHmiUrl", ("custId", 80), ("jobId", 81), ("isPrivate", false)));
        // A job with no row gives an empty string, not an error.
        Assert.Equal("", await c.Call("wsDdns", "GetHmiUrl", ("custId", 80), ("jobId", 99), ("isPrivate", false)));
    }

    [Fact]
    public async Task TrendedPointsAreListedWithTheirLatestName()
    {
        site.Sql("InetTrends0", "INSERT INTO Trends (PointID, LogicName, PointValue, TimeStamp, SiteID) VALUES (901, 'Old name', 1.5, '1/1/2025 1:00 AM', 1) " +
                                "INSERT INTO Trends (PointID, LogicName, PointValue, TimeStamp, SiteID) VALUES (901, 'Zone 901 temp', 2.5, '1/1/2025 2:00 AM', 1)");
        var doc = XElement.Parse(await (await site.Admin()).Call("wsTrends", "getPointsInTrendsDatabase"));
        var point = doc.Descendants().Single(e => (string)e.Attribute("PointIdDisplay") == "901");
        // Of the two rows for point 901, the name from the later TimeStamp is the one listed.
        Assert.Equal("Zone 901 temp", (string)point.Attribute("LogicName"));
        // PointID joins the point and its SiteID: 901 and 1 give 901,1.
        Assert.Equal("901,1", (string)point.Attribute("PointID"));
    }
}
