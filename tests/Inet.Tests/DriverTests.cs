using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

namespace Inet.Tests;

/// <summary>wsModbus through the running site and the field-bus driver stand-in.</summary>
[Collection("site")]
public class DriverTests(SiteFixture site)
{
    static readonly XNamespace Ns = "http://webservices.example/";

    /// <summary>
    /// The ports GetPortNames should give: the serial device files under /dev, sorted and joined
    /// with commas. On a machine without any, this is empty.
    /// </summary>
    static string MachinePorts() => string.Join(",", new[] { "ttyS", "ttyUSB", "ttyACM" }.SelectMany(p => Directory.GetFiles("/dev", p + "*")).Order());

    /// <summary>Replaces the site's driver stand-in with one that uses the given key.</summary>
    void RestartDriver(string key)
    {
        // The pid file of the running driver. It is rewritten below so that the next restart finds
        // the new process.
        var pidFile = Path.Combine(SiteFixture.Root, ".run", site.Port.ToString(), "driver.pid");
        // Kill(true) also ends the process's children.
        Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())).Kill(true);
        var driver = Process.Start(new ProcessStartInfo("mono", new[] { Path.Combine(SiteFixture.Root, "stubs/Driver/bin/Debug/net48/Driver.exe"), "--port", site.DriverPort.ToString(), "--key", key }) { RedirectStandardOutput = true });
        driver.StandardOutput.ReadLine(); // listening
        File.WriteAllText(pidFile, driver.Id.ToString());
    }

    [Fact]
    public async Task ModbusDriverJobs()
    {
        var admin = await site.Admin();
        Assert.Equal(MachinePorts(), await admin.Call("wsModbus", "GetPortNames"));

        var point = new XElement("Root", new XElement("Point", new XAttribute("GatStr1", "TCP:127.0.0.1"), new XAttribute("GatInt2", 3), new XAttribute("GatInt3", 40001)));
        var read = XElement.Parse(await admin.Soap("wsModbus", Ns.NamespaceName, "TestPoint", new XElement(Ns + "TestPoint", new XElement(Ns + "point", point))));
        Assert.Equal("0", (string)read.Element("Point").Attribute("Value"));
        Assert.Equal("40001", (string)read.Element("Point").Attribute("GatInt3"));

        // A restart shows in the log as commands 2 and 4.
        await admin.Call("wsModbus", "RestartDriver");
        var messages = await admin.Call("wsModbus", "GetMessages");
        Assert.Contains("DRIVER_MODBUS command 2", messages);
        Assert.Contains("DRIVER_MODBUS command 4", messages);
    }

    [Fact]
    public async Task RefusalsAndADriverThatIsOffOrUsesAnotherKey()
    {
        var visitor = site.NewClient();
        // GetPortNames puts a colon after Error1; the other two calls don't.
        Assert.Equal("Error1: The user is not logged in.", await visitor.Call("wsModbus", "GetPortNames"));
        Assert.Equal("Error1 The user is not logged in.", await visitor.Call("wsModbus", "GetMessages"));
        Assert.Equal("Error1 The user is not logged in.", await visitor.Call("wsModbus", "RestartDriver"));

        var admin = await site.Admin();
        try
        {
            // With a key the site doesn't share, the site gets nothing from the driver: no logs
            // and no ports.
            RestartDriver("another key");
            Assert.Equal("No Logs", await admin.Call("wsModbus", "GetMessages"));
            Assert.Equal("", await admin.Call("wsModbus", "GetPortNames"));
        }
        finally
        {
            // Puts back the key from the DriverKey setting in Web.config, the text between value="
            // and the next quote. Later tests in the collection then reach a driver that accepts
            // the site.
            RestartDriver(File.ReadAllText(Path.Combine(SiteFixture.Root, "site/Web.config")).Split("key=\"DriverKey\" value=\"")[1].Split('"')[0]);
        }
        // Once the shared key is back, the log holds command 8.
        Assert.Contains("DRIVER_MODBUS command 8", await admin.Call("wsModbus", "GetMessages"));
    }
}

/// <summary>The example program of the driver and LNS calls that nothing in the site makes.</summary>
[Collection("site")]
public class DriverExampleTests(SiteFixture site)
{
    [Fact]
    public void ValuesWrittenThroughTheDriversAreTheValuesRead()
    {
        var output = ScheduleServerTests.RunProgram(c => c.Replace("\"47808\"", $"\"{site.DriverPort}\"").Replace(":8733/", $":{site.LnsPort}/"), "examples/DriverExample/bin/Debug/net48", "DriverExample.exe");
        Assert.Contains("TransferPointValues: <root><Point Device=\"1001\" Object=\"AV:1\" Value=\"42.5\" /></root>", output);
        // Takes the lines between ReadLogs: and GetLnsCall, each cut to start at DRIVER_. A line
        // without DRIVER_ stays whole, because IndexOf gives -1 and the slice starts at 0.
        var logged = output.Split("ReadLogs:\n")[1].Split("\nGetLnsCall")[0].Split('\n').Select(l => l[(l.IndexOf(" DRIVER_") + 1)..]);
        // Only the last five lines are checked, because the driver log also holds entries from
        // other tests.
        Assert.Equal(new[] { "DRIVER_BACNET command 2", "DRIVER_BACNET command 1", "DRIVER_BACNET command 5", "DRIVER_BACNET command 9", "DRIVER_BACNET command 8" }, logged.TakeLast(5));
        Assert.Contains("SendValue: 72.5", output);
        Assert.Contains("GetLnsValue: 1~Channel1.Vav1.nvoSpaceTemp = 72.5", output);
        Assert.Contains("<GatStr4>4,0,0</GatStr4>", output);
    }
}
