using System.Xml.Linq;
using Xunit;

namespace Inet.Tests;

/// <summary>wsDevices through the running site with the driver stand-ins.</summary>
[Collection("site")]
public class DevicesTests
{
    static readonly XNamespace Ns = "http://www.webservices.example/";
    /// <summary>
    /// xUnit makes a new instance for every test, and the collection shares the site's database.
    /// The static flag and the lock in the constructor therefore seed the devices only once per
    /// run.
    /// </summary>
    static bool seeded;
    static long vav1, bacnet;
    readonly SiteFixture site;

    /// <summary>
    /// An LNS device definition with one VAV Controller block that holds the given network
    /// variables.
    /// </summary>
    static XElement Vav(string device, params XElement[] nvs) => new("Device", new XAttribute("Name", device), new XAttribute("ChannelName", "Channel1"), new XAttribute("ProgramId", "9FFFFF0501840450"),
        new XElement("Fb", new XAttribute("Name", "VAV Controller"), new XAttribute("ProgName", "VAVController"), nvs));

    /// <summary>
    /// Two variables may share a name. LonVariableIndex is what tells them apart, as 7 and 9 do for
    /// nvoSpaceTemp below.
    /// </summary>
    static XElement Nv(string device, string name, int index) => new("Nv", new XAttribute("Name", name), new XAttribute("ProgName", name), new XAttribute("TypeName", "SNVT_temp_p"), new XAttribute("TypeIndex", "105"),
        new XAttribute("CallAddress", $"Channel1.{device}.{name}"), new XAttribute("CallType", "1"), new XAttribute("LonVariableIndex", index), new XAttribute("LonFbProgName", "VAVController"));

    public DevicesTests(SiteFixture site)
    {
        this.site = site;
        lock (typeof(DevicesTests))
        {
            if (seeded) return;
            seeded = true;
            // Inserts a device row and returns its new ID through SELECT @@IDENTITY in the same
            // batch.
            long Device(string name, string type, string channel, string device, XElement definition, int handle = 0) => Convert.ToInt64(site.Sql("DradaDor",
                "INSERT INTO Devices (Name, Location, DeviceType, AddressChannelName, AddressDeviceName, AddressChannelHandle, AddressDeviceHandle, ProgramId, DeviceXmlDefinition) VALUES (@n, 'Floor 2', @t, @c, @d, 1, @h, '9FFFFF0501840450', @x) SELECT @@IDENTITY",
                ("@n", name), ("@t", type), ("@c", channel), ("@d", device), ("@h", handle), ("@x", definition.ToString())));
            vav1 = Device("VAV 1", "LNS", "Channel1", "Vav1", Vav("Vav1", Nv("Vav1", "nvoSpaceTemp", 7), Nv("Vav1", "nvoSpaceTemp", 9), Nv("Vav1", "nvoFlow", 8)));
            // VAV 2 has the same ProgramId as VAV 1, and the doAll conversion relies on that to
            // reach it.
            Device("VAV 2", "LNS", "Channel1", "Vav2", Vav("Vav2", Nv("Vav2", "nvoSpaceTemp", 7), Nv("Vav2", "nvoSpaceTemp", 9), Nv("Vav2", "nvoFlow", 8)));
            // The handle 1001 matches the Device attribute of the BACnet point.
            bacnet = Device("AHU 1", "BACnet", "BACnet IP", "1001", new XElement("Device", new XAttribute("Name", "AHU 1"),
                new XElement("Point", new XAttribute("Device", "1001"), new XAttribute("Object", "AV:1"), new XAttribute("Name", "Supply temp"))), 1001);
            // GetLnsTypes answers with these types, and LnsTypesComeFromTheSettings checks the
            // BitNames set here.
            site.Sql("DradaDor", "INSERT INTO Settings (PropertyName, PropertyXmlValue, PropertyDataType, MfgId) VALUES ('LonworksTypes', @x, 'XML', 195)",
                ("@x", "<Root><Type Name=\"SNVT_switch\" Length=\"2\" BitNames=\"value^state\" Delimiters=\" \" /></Root>"));
        }
    }

    Task<string> Soap(Client c, string method, params XElement[] args) => c.Soap("wsDevices", Ns.NamespaceName, method, new XElement(Ns + method, args));

    static XElement Doc(string name, object content) => new(Ns + name, content);
    /// <summary>How many times the driver stand-in's log holds the entry (read through wsModbus.GetMessages).</summary>
    static async Task<int> Logged(Client c, string entry) => (await c.Call("wsModbus", "GetMessages")).Split('\n').Count(l => l.EndsWith(entry));
    /// <summary>
    /// Marks a network variable as pending; ImportPoints answers with the same element set to yes.
    /// </summary>
    static XElement Pending(XElement nv) { nv.Add(new XAttribute("ImportStatus", "pending")); return nv; }

    [Fact]
    public async Task LnsDevicesAreListedAndTheirDefinitionShowsWhatIsImported()
    {
        var admin = await site.Admin();
        var channel = XElement.Parse(await Soap(admin, "GetAllLnsDevices")).Elements("Channel").Single(c => (string)c.Attribute("Name") == "Channel1");
        // Devices are listed under their channel in the order Vav1, Vav2.
        Assert.Equal(new[] { "Vav1", "Vav2" }, channel.Elements("Device").Select(d => (string)d.Attribute("AddressDeviceName")));

        var imported = XElement.Parse(await Soap(admin, "ImportPoints", Doc("pointsToImport", new XElement("Points", Pending(Nv("Vav1", "nvoFlow", 8))))));
        var id = (string)imported.Element("Nv").Attribute("ID");
        Assert.Equal("yes", (string)imported.Element("Nv").Attribute("ImportStatus"));
        // The new point's LogicName is the device name and the variable name joined by a space.
        Assert.Equal("Vav1 nvoFlow", site.Sql("DradaDor", "SELECT LogicName FROM Points WHERE ID = @id", ("@id", id)));

        var definition = XElement.Parse(await Soap(admin, "GetLnsDeviceXml", new XElement(Ns + "id", vav1)));
        var flow = definition.Descendants("Nv").Single(n => (string)n.Attribute("Name") == "nvoFlow");
        // The stored definition records the import status and the Points ID of the imported
        // variable.
        Assert.Equal(("yes", id), ((string)flow.Attribute("ImportStatus"), (string)flow.Attribute("InetId")));
    }

    [Fact]
    public async Task LnsTypesComeFromTheSettings()
    {
        var types = XElement.Parse(await Soap(await site.Admin(), "GetLnsTypes"));
        Assert.Equal("value^state", (string)types.Element("Type").Attribute("BitNames"));
    }

    [Fact]
    public async Task AnLnsPointIsConvertedOnItsDeviceAndEveryDeviceOfItsProgram()
    {
        var admin = await site.Admin();
        var point = Doc("pointToImport", new XElement("Root", new XElement("Point", new XAttribute("PointUrl", "1~Channel1.Vav1.nvoSpaceTemp"), new XAttribute("IsStruct", "0"), new XAttribute("LonVariableIndex", "7"))));
        var attributes = Doc("attributes", new XElement("Root", new XElement("Attributes", new XElement("EngUnits", "degF"))));
        var id = await Soap(admin, "ConvertLnsToSqlPoint", point, attributes, new XElement(Ns + "doAll", "true"));
        Assert.Equal("Vav1 nvoSpaceTemp", site.Sql("DradaDor", "SELECT LogicName FROM Points WHERE ID = @id AND EngUnits = 'degF'", ("@id", id)));
        // With doAll set to true, the point was also made on Vav2, with the same units.
        Assert.Equal("degF", site.Sql("DradaDor", "SELECT EngUnits FROM Points WHERE LogicName = 'Vav2 nvoSpaceTemp'"));

        // the same point through its Points row: the address comes from the row
        var again = Doc("pointToImport", new XElement("Root", new XElement("Point", new XAttribute("PointUrl", "ID=" + id), new XAttribute("IsStruct", "0"), new XAttribute("LonVariableIndex", "7"))));
        // The row is found again by ID, so no second point is made and the same ID comes back.
        Assert.Equal(id, await Soap(admin, "ConvertLnsToSqlPoint", again, attributes, new XElement(Ns + "doAll", "false")));
    }

    [Fact]
    public async Task DeviceDefinitionsAreRequestedUntilTheyAreMade()
    {
        var admin = await site.Admin();
        await Soap(admin, "MakeDeviceDefinitions");
        Assert.Equal("false", await Soap(admin, "IsMakeDeviceDefinitionsDone"));
        // Nothing here clears the request, so the test sets UpdateDeviceDefinitions to 0 by hand.
        // Until then the definitions are reported as not done.
        site.Sql("DradaDor", "UPDATE Config SET PropertyValue = '0' WHERE PropertyName = 'UpdateDeviceDefinitions'");
        Assert.Equal("true", await Soap(admin, "IsMakeDeviceDefinitionsDone"));
    }

    [Fact]
    public async Task BACnetDevicesAreListedReadThroughTheDriverAndImported()
    {
        var admin = await site.Admin();
        var channel = XElement.Parse(await Soap(admin, "GetAllBACnetDevices")).Elements("Channel").Single();
        Assert.Equal(("BACnet IP", "AHU 1"), ((string)channel.Attribute("Name"), (string)channel.Element("Device").Attribute("Name")));

        var stored = XElement.Parse(await Soap(admin, "GetBACnetDeviceXml", new XElement(Ns + "id", bacnet), new XElement(Ns + "refresh", "false")));
        Assert.Null(stored.Element("Point").Attribute("Value"));
        var read = XElement.Parse(await Soap(admin, "GetBACnetDeviceXml", new XElement(Ns + "id", bacnet), new XElement(Ns + "refresh", "true")));
        Assert.Equal("0", (string)read.Element("Point").Attribute("Value"));

        // GatInt2 and GatStr4 carry the device and object of the seeded AHU point.
        var point = Doc("pointToImport", new XElement("Root", new XElement("Point", new XAttribute("LogicName", "AHU 1 supply"), new XAttribute("GatType", "5"), new XAttribute("GatInt2", "1001"), new XAttribute("GatStr4", "AV:1"))));
        var attributes = Doc("attributes", new XElement("Root", new XElement("Attributes", new XElement("EngUnits", "degF"))));
        var id = await Soap(admin, "ConvertBACnetToSqlPoint", point, attributes, new XElement(Ns + "doAll", "false"));
        Assert.Equal("degF", site.Sql("DradaDor", "SELECT EngUnits FROM Points WHERE ID = @id AND LogicName = 'AHU 1 supply'", ("@id", id)));
        // Converting the same point a second time returns the first ID.
        Assert.Equal(id, await Soap(admin, "ConvertBACnetToSqlPoint", point, attributes, new XElement(Ns + "doAll", "false")));
    }

    [Fact]
    public async Task AModbusPointIsImportedOnceAndTheDriverIsTold()
    {
        var admin = await site.Admin();
        var point = Doc("pointToImport", new XElement("Root", new XElement("Point", new XAttribute("LogicName", "Meter kW"), new XAttribute("GatType", "3"), new XAttribute("GatStr1", "TCP:127.0.0.1:502"),
            new XAttribute("GatStr4", "4,0,2"), new XAttribute("GatStr5", ""), new XAttribute("GatStr6", ""), new XAttribute("GatStr7", ""), new XAttribute("GatInt1", "0"), new XAttribute("GatInt2", "7"),
            new XAttribute("GatInt3", "40010"), new XAttribute("GatInt4", "0"), new XAttribute("GatBool1", "False"))));
        var attributes = Doc("attributes", new XElement("Root", new XElement("Attributes")));
        // Taken before the import, since other tests also write to the driver log.
        var told = await Logged(admin, "DRIVER_MODBUS command 1");
        var id = await Soap(admin, "ConvertModbusToSqlPoint", point, attributes, new XElement(Ns + "doAll", "false"));
        // A new Modbus point gets a trend interval of 15 minutes, stored in milliseconds: 900000.
        Assert.Equal(15L * 60 * 1000, Convert.ToInt64(site.Sql("DradaDor", "SELECT TrendInterval FROM Points WHERE ID = @id AND LogicName = 'Meter kW'", ("@id", id))));
        Assert.Equal(id, await Soap(admin, "ConvertModbusToSqlPoint", point, attributes, new XElement(Ns + "doAll", "false")));
        // Only the first import tells the driver; the repeated call sends no command.
        Assert.Equal(told + 1, await Logged(admin, "DRIVER_MODBUS command 1"));

        // a new point that lacks an attribute is refused with the cause
        var incomplete = new XElement(point);
        // A different register, so the copy is not the point imported above.
        incomplete.Descendants("Point").Single().Attribute("GatInt3").Value = "40011";
        incomplete.Descendants("Point").Single().Attribute("GatInt1").Remove();
        Assert.StartsWith("Error2 The point lacks an attribute", await Soap(admin, "ConvertModbusToSqlPoint", incomplete, attributes, new XElement(Ns + "doAll", "false")));
    }

    [Fact]
    public async Task RemovingABACnetDeviceAlsoDeletesItInTheDriver()
    {
        var admin = await site.Admin();
        var id = site.Sql("DradaDor", "INSERT INTO Devices (Name, DeviceType, AddressChannelName, AddressDeviceName, AddressChannelHandle, AddressDeviceHandle) VALUES ('Old AHU', 'BACnet', 'BACnet IP', '2002', 1, 2002) SELECT @@IDENTITY");
        var deletions = await Logged(admin, "DRIVER_BACNET command 9");
        // RemoveLnsDeviceXml also removes BACnet devices, and for them it sends command 9 to the
        // driver.
        await Soap(admin, "RemoveLnsDeviceXml", new XElement(Ns + "id", id));
        Assert.Null(site.Sql("DradaDor", "SELECT ID FROM Devices WHERE ID = @id", ("@id", id)));
        Assert.Equal(deletions + 1, await Logged(admin, "DRIVER_BACNET command 9"));
    }

    [Fact]
    public async Task AVisitorIsRefused()
    {
        var visitor = site.NewClient();
        // Methods that answer XML report the refusal in an Error1 element. Methods that answer
        // text start the answer with Error1.
        Assert.Equal("User is not logged in", XElement.Parse(await Soap(visitor, "GetAllLnsDevices")).Element("Error1").Value);
        Assert.Equal("Error1 User is not logged in", await Soap(visitor, "ConvertBACnetToSqlPoint", Doc("pointToImport", new XElement("Root")), Doc("attributes", new XElement("Root")), new XElement(Ns + "doAll", "false")));
        Assert.Equal("User is not logged in", XElement.Parse(await Soap(visitor, "GetLnsTypes")).Element("Error1").Value);
    }
}
