using System;
using System.Xml.Linq;

/// <summary>
/// Shows the driver calls of clsBACnetDriverComm against the running field-bus driver (DriverAddress, DriverPort and
/// DriverKey in DriverExample.exe.config, as in the site's Web.config): an override, then a transfer that reads the
/// overridden value back, a Who-Is, the driver's log and a device deletion.
/// </summary>
class Program
{
    static void Main()
    {
        XElement point = new XElement("root", new XElement("Point", new XAttribute("Device", "1001"), new XAttribute("Object", "AV:1"), new XAttribute("Value", "42.5")));
        Console.WriteLine("OverridePointValues: " + clsBACnetDriverComm.OverridePointValues(point).ToString(SaveOptions.DisableFormatting));
        point.Element("Point").SetAttributeValue("Value", null);
        Console.WriteLine("TransferPointValues: " + clsBACnetDriverComm.TransferPointValues(point).ToString(SaveOptions.DisableFormatting));
        clsBACnetDriverComm.SendWhoIs();
        Console.WriteLine("SendWhoIs: sent");
        Console.WriteLine("DeleteDevice: " + clsBACnetDriverComm.DeleteDevice(1, 1001));
        Console.WriteLine("ReadLogs:\n" + clsBACnetDriverComm.ReadLogs());
    }
}
