/// <summary>
/// Sends requests to a BACnet driver and returns its replies. Every method follows the same path:
/// build a payload, encrypt it with clsDriverComm.KeyId, and pass it to
/// AsynchronousDriverClient.CallDriver with its own pair of numbers. It then decrypts
/// AsynchronousDriverClient.Response in place into the same buffer. Failures come back as text
/// rather than exceptions, "Driver Off" when the call fails and "Security Problem" when decryption
/// fails. SendWhoIs is the exception to this.
/// </summary>
public class clsBACnetDriverComm
{
    /// <summary>
    /// The payload is the whole transfer element serialized as ASCII. On success the driver's
    /// decrypted reply replaces it entirely and must itself be well-formed XML; otherwise Parse
    /// throws and the catch below returns the input.
    /// </summary>
    public static System.Xml.Linq.XElement TransferPointValues(System.Xml.Linq.XElement transfer)  // out is the modified transfer
    {
        try
        {
            System.Xml.Linq.XElement Response = new System.Xml.Linq.XElement("root");
            byte[] OutData = System.Text.Encoding.ASCII.GetBytes(transfer.ToString());
            byte[] EncData = new byte[0]; // init empty
            string ErrText = "";

            System.IO.BACnet.BACnetEncryption.EncryptPacket(ref EncData, OutData, 0, OutData.Length, clsDriverComm.KeyId);

            // Call the driver
            if (DriverComm.AsynchronousDriverClient.CallDriver(clsDriverComm.DriverAddress, DriverComm.DriverTypes.DRIVER_BACNET, EncData, 1, 10000))
            {
                if (System.IO.BACnet.BACnetEncryption.DecryptPacket(ref EncData, DriverComm.AsynchronousDriverClient.Response))
                {
                    return System.Xml.Linq.XElement.Parse(System.Text.Encoding.ASCII.GetString(EncData));
                }
                ErrText = "Security Problem";
            }
            else
            {
                ErrText = "Driver Off";
            }

            // Loop on transfer if there is error from the driver
            foreach (var POINT in transfer.Elements())
            {
                try
                {
                    // SetAttributeValue changes the caller's element too, and Add copies an
                    // element that already has a parent. As a result, both the returned root and
                    // transfer carry the error text in each child's Value attribute.
                    POINT.SetAttributeValue("Value", ErrText);
                    Response.Add(POINT);
                }
                catch { }
            }
            return Response;
        }
        catch { }
        // Reached when encryption, the driver call, decryption or parsing throws. The loop has not
        // run yet at that point, so transfer comes back unmodified.
        return transfer;
    }


    /// <summary>
    /// Same flow as TransferPointValues, differing only in the two numbers passed to CallDriver (2
    /// and 2000 instead of 1 and 10000).
    /// </summary>
    public static System.Xml.Linq.XElement OverridePointValues(System.Xml.Linq.XElement transfer)  // out is the modified transfer
    {
        try
        {
            System.Xml.Linq.XElement Response = new System.Xml.Linq.XElement("root");
            byte[] OutData = System.Text.Encoding.ASCII.GetBytes(transfer.ToString());
            byte[] EncData = new byte[0]; // init empty
            string ErrText = "";

            System.IO.BACnet.BACnetEncryption.EncryptPacket(ref EncData, OutData, 0, OutData.Length, clsDriverComm.KeyId);

            // Call the driver
            if (DriverComm.AsynchronousDriverClient.CallDriver(clsDriverComm.DriverAddress, DriverComm.DriverTypes.DRIVER_BACNET, EncData, 2, 2000))
            {
                if (System.IO.BACnet.BACnetEncryption.DecryptPacket(ref EncData, DriverComm.AsynchronousDriverClient.Response))
                {
                    return System.Xml.Linq.XElement.Parse(System.Text.Encoding.ASCII.GetString(EncData));
                }
                ErrText = "Security Problem";
            }
            else
            {
                ErrText = "Driver Off";
            }

            // Loop on transfer if there is error from the driver
            foreach (var POINT in transfer.Elements())
            {
                try
                {
                    // As in TransferPointValues, the error text lands both on the copies in
                    // Response and on the caller's own elements.
                    POINT.SetAttributeValue("Value", ErrText);
                    Response.Add(POINT);
                }
                catch { }
            }
            return Response;
        }
        catch { }
        return transfer;
    }


    /// <summary>
    /// Fire-and-forget: the CallDriver result is ignored and there is no try/catch, so exceptions
    /// from encryption or the call reach the caller.
    /// </summary>
    public static void SendWhoIs()
    {
        byte[] EncData = new byte[0]; // init empty     
        System.IO.BACnet.BACnetEncryption.EncryptPacket(ref EncData, new byte[] { 1 }, 0, 1, clsDriverComm.KeyId); // 1=do whois

        // Call the driver
        DriverComm.AsynchronousDriverClient.CallDriver(clsDriverComm.DriverAddress, DriverComm.DriverTypes.DRIVER_BACNET, EncData, 5, 1000);
    }

    public static string ReadLogs()
    {
        string Res = "";
        try
        {
            byte[] EncData = new byte[0]; // init empty     
            // The one-byte payload is the same as SendWhoIs; the request differs only in the
            // numbers passed to CallDriver (8 and 10000).
            System.IO.BACnet.BACnetEncryption.EncryptPacket(ref EncData, new byte[] { 1 }, 0, 1, clsDriverComm.KeyId);

            // Call the driver
            if (DriverComm.AsynchronousDriverClient.CallDriver(clsDriverComm.DriverAddress, DriverComm.DriverTypes.DRIVER_BACNET, EncData, 8, 10000))
            {
                if (System.IO.BACnet.BACnetEncryption.DecryptPacket(ref EncData, DriverComm.AsynchronousDriverClient.Response))
                {
                    // The decrypted reply is returned as ASCII text with no further checks.
                    return System.Text.Encoding.ASCII.GetString(EncData);
                }
                Res = "Security Problem";
            }
            else
            {
                Res = "Driver Off";
            }
            return Res;
        }
        catch { }
        // An exception leaves Res empty, so callers get "" rather than an error message.
        return Res;
    }

    public static string DeleteDevice(int channel, uint device)
    {
        string Res = "";
        try
        {
            byte[] EncData = new byte[0]; // init empty     
            // The payload is "channel,device" in ASCII; for example, channel 2 and device 1001
            // send "2,1001".
            byte[] OutData = System.Text.Encoding.ASCII.GetBytes(channel.ToString() + "," + device.ToString());
            System.IO.BACnet.BACnetEncryption.EncryptPacket(ref EncData, OutData, 0, OutData.Length, clsDriverComm.KeyId);

            // Call the driver
            if (DriverComm.AsynchronousDriverClient.CallDriver(clsDriverComm.DriverAddress, DriverComm.DriverTypes.DRIVER_BACNET, EncData, 9, 2000))
            {
                if (System.IO.BACnet.BACnetEncryption.DecryptPacket(ref EncData, DriverComm.AsynchronousDriverClient.Response))
                {
                    // Whatever text the driver sends back, once decrypted, is the result; callers
                    // must tell it apart from the two fixed error strings.
                    return System.Text.Encoding.ASCII.GetString(EncData);
                }
                Res = "Security Problem";
            }
            else
            {
                Res = "Driver Off";
            }
            return Res;
        }
        catch { }
        // As in ReadLogs, a thrown exception yields an empty string.
        return Res;
    }
}
