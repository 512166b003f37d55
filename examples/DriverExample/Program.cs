using System;
using System.Xml.Linq;

/// <summary>
/// Shows the library calls of the site's assembly that nothing in the site makes, against the running stand-ins, with
/// the settings of DriverExample.exe.config (as in the site's Web.config):
/// clsBACnetDriverComm on the field-bus driver: an override, then a transfer that reads the overridden value back,
/// a Who-Is, a device deletion and the driver's log; clsLnsGenerics on the LNS driver: a call read, a value sent,
/// the value read back, the call list run; and the point template of com.DradaDor.Modbus.CMbPoint.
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

        LNS.clsLnsGenerics lns = new LNS.clsLnsGenerics();
        LNS.clsLnsGenerics.LnsUrlAddress call = lns.GetLnsCall("1~Channel1.Vav1.nvoSpaceTemp");
        Console.WriteLine("GetLnsCall: " + call.FullLnsAddress + " = " + call.Value);
        Console.WriteLine("SendValue: " + lns.SendValue(call, "72.5"));
        lns.GetLnsValue(call);
        Console.WriteLine("GetLnsValue: " + call.FullLnsAddress + " = " + call.Value);
        lns.RunCallList();
        Console.WriteLine("RunCallList: done");

        com.DradaDor.Modbus.CMbPoint modbus = new com.DradaDor.Modbus.CMbPoint();
        modbus.tcpIpAddress = "127.0.0.1";
        modbus.TcpPort = 502;
        modbus.ReadFunction = 4;
        Console.WriteLine("CMbPoint: " + modbus.tcpIpAddress + ":" + modbus.TcpPort + " " + modbus.obxMbPoint.Root.ToString(SaveOptions.DisableFormatting));
    }
}
