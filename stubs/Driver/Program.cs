// Stand-in for the field-bus driver service (no BACnet or Modbus devices can be had here): a device stand-in.
// It listens on 127.0.0.1 for the frames of DriverComm.AsynchronousDriverClient (byte 0 = 0x80 | driver type,
// the payload length, the command, the payload), answers one request per connection, and reads and writes the
// payload with the project's own System.IO.BACnet.BACnetEncryption and the driver key, as the site does.
// It keeps an in-memory point table and a log of the commands it received; every answer comes from those.
// Usage: mono Driver.exe --port <DriverPort> --key <DriverKey>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.BACnet;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using DriverComm;

class DriverStandIn
{
    static readonly Dictionary<string, string> points = new Dictionary<string, string>();
    static readonly List<string> log = new List<string>();

    static void Main(string[] args)
    {
        int port = Convert.ToInt32(args[Array.IndexOf(args, "--port") + 1]);
        string key = args[Array.IndexOf(args, "--key") + 1];
        byte[] unused = new byte[0];
        BACnetEncryption.EncryptPacket(ref unused, new byte[0], 0, 0, key); // the key that requests are read with
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("Driver stand-in on 127.0.0.1:" + port);
        while (true)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                try { Serve(client.GetStream(), key); }
                catch (Exception ex) { Console.WriteLine("Driver stand-in: " + ex.Message); }
            }
        }
    }

    static void Serve(NetworkStream stream, string key)
    {
        byte first = Read(stream, 1)[0];
        DriverTypes type = (DriverTypes)(first & 0x0f);
        int length = Read(stream, 1)[0];
        if (length == 0x7E) { byte[] b = Read(stream, 2); length = (b[0] << 8) | b[1]; }
        else if (length == 0x7F) length = BitConverter.ToInt32(Read(stream, 4), 0);
        byte cmd = Read(stream, 1)[0];
        byte[] payload = Read(stream, length);

        byte[] clear = new byte[0];
        string answer = BACnetEncryption.DecryptPacket(ref clear, payload)
            ? Answer(type, cmd, Encoding.ASCII.GetString(clear))
            : "The request does not decrypt with the driver key";

        byte[] reply = new byte[0];
        byte[] text = Encoding.ASCII.GetBytes(answer);
        BACnetEncryption.EncryptPacket(ref reply, text, 0, text.Length, key);
        List<byte> frame = new List<byte> { (byte)(0x80 | (byte)type) };
        if (reply.Length < 126) frame.Add((byte)reply.Length);
        else if (reply.Length < 65536) { frame.Add(0x7E); frame.Add((byte)(reply.Length >> 8)); frame.Add((byte)reply.Length); }
        else { frame.Add(0x7F); frame.AddRange(BitConverter.GetBytes(reply.Length)); }
        frame.Add(cmd);
        frame.AddRange(reply);
        stream.Write(frame.ToArray(), 0, frame.Count);
    }

    static byte[] Read(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        for (int read = 0; read < count;)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0) throw new EndOfStreamException("the client closed the connection");
            read += n;
        }
        return buffer;
    }

    static string Answer(DriverTypes type, byte cmd, string request)
    {
        lock (points)
        {
            log.Add(DateTime.Now.ToString("M/d/yyyy h:mm:ss tt") + " " + type + " command " + cmd);
            if (type == DriverTypes.DRIVER_BACNET)
                switch (cmd)
                {
                    case 1: return ReadPoints(request);
                    case 2: return WritePoints(request);
                    case 5: return "Who-Is sent";
                    case 8: return string.Join("\n", log);
                    case 9:
                        string[] address = request.Split(',');
                        return "Device " + address[1] + " on channel " + address[0] + " deleted";
                }
            else if (type == DriverTypes.DRIVER_MODBUS)
                switch (cmd)
                {
                    case 1: return string.Join(",", SerialPort.GetPortNames());
                    case 2: return ReadPoints(request);
                    case 4: return "Driver restarted";
                    case 8: return string.Join("\n", log);
                }
            return "Unknown command " + cmd + " for " + type;
        }
    }

    /// <summary>A point is known by its name and attributes, its value aside.</summary>
    static string KeyOf(XElement point)
    {
        return point.Name.LocalName + string.Concat(point.Attributes().Where(a => a.Name != "Value").OrderBy(a => a.Name.LocalName).Select(a => " " + a.Name + "=" + a.Value));
    }

    /// <summary>Every point with the value that the device holds for it (0 until one is written).</summary>
    static string ReadPoints(string request)
    {
        XElement root = XElement.Parse(request);
        foreach (XElement point in root.Elements())
        {
            string value;
            point.SetAttributeValue("Value", points.TryGetValue(KeyOf(point), out value) ? value : "0");
        }
        return root.ToString();
    }

    /// <summary>Stores the value of every point.</summary>
    static string WritePoints(string request)
    {
        XElement root = XElement.Parse(request);
        foreach (XElement point in root.Elements())
            points[KeyOf(point)] = (string)point.Attribute("Value") ?? "";
        return root.ToString();
    }
}
