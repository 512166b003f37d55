/*
 * Reads BACnet devices from the Devices table of the database named by the connDradaDor app
 * setting and returns them as XML for the web pages. Channels are listed first, then the devices
 * of one channel, then one device's stored XML definition. With refresh, the BACnet driver fills
 * present values into that definition. Each method opens and closes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Xml.Linq;

/// <summary>
/// The BACnet devices of the Devices table (DeviceType BACnet) and their XML definitions.
/// </summary>
public class clsBACnetDevices
{
    /// <summary>
    /// Read from the app settings on every access, so each call picks up the configured connection
    /// string.
    /// </summary>
    private string connectionString
    {
        get { return ConfigurationManager.AppSettings["connDradaDor"]; }
    }

    /// <summary>One Channel element (AddressChannelName, Name) per channel that holds BACnet devices.</summary>
    public List<XElement> GetBACnetChannels()
    {
        List<XElement> channels = new List<XElement>();
        using (SqlConnection conn = new SqlConnection(connectionString))
        using (SqlCommand cmd = new SqlCommand("Select AddressChannelName From Devices Where DeviceType = 'BACnet' GROUP BY AddressChannelName ORDER BY AddressChannelName asc", conn))
        {
            conn.Open();
            using (SqlDataReader rdr = cmd.ExecuteReader())
                while (rdr.Read())
                    channels.Add(new XElement("Channel", new XAttribute("AddressChannelName", rdr.GetValue(0).ToString()), new XAttribute("Name", rdr.GetValue(0).ToString())));
        }
        return channels;
    }

    /// <summary>One Device element (ID, Name, Location, AddressDeviceName) per BACnet device of the channel.</summary>
    public List<XElement> GetBACnetDevices(string channel)
    {
        List<XElement> devices = new List<XElement>();
        using (SqlConnection conn = new SqlConnection(connectionString))
        using (SqlCommand cmd = new SqlCommand("Select ID,Name,Location,AddressDeviceName From Devices Where AddressChannelName = @chan AND DeviceType = 'BACnet' order by AddressDeviceName asc", conn))
        {
            cmd.Parameters.AddWithValue("@chan", channel);
            conn.Open();
            using (SqlDataReader rdr = cmd.ExecuteReader())
                while (rdr.Read())
                {
                    XElement device = new XElement("Device");
                    // Each selected column becomes an attribute of the same name: ID, Name,
                    // Location and AddressDeviceName. A NULL column becomes an empty string,
                    // because DBNull.ToString() returns "".
                    for (int x = 0; x < rdr.FieldCount; x++)
                        device.Add(new XAttribute(rdr.GetName(x), rdr.GetValue(x).ToString()));
                    devices.Add(device);
                }
        }
        return devices;
    }

    /// <summary>The device's stored XML definition; with refresh, its points carry the present values that the BACnet driver reads.</summary>
    public XDocument GetBACnetDeviceXml(int id, bool refresh)
    {
        // Stays the answer when no row has this id. If several rows matched, the loop would keep
        // the last one.
        XDocument definition = new XDocument(new XElement("Root", new XElement("Error3", "No Device")));
        using (SqlConnection conn = new SqlConnection(connectionString))
        using (SqlCommand cmd = new SqlCommand("Select DeviceXmlDefinition From Devices Where ID = @id", conn))
        {
            cmd.Parameters.AddWithValue("@id", id);
            conn.Open();
            using (SqlDataReader rdr = cmd.ExecuteReader())
                while (rdr.Read())
                    definition = XDocument.Parse(rdr.GetSqlXml(0).Value);
        }
        // Refresh applies only when a definition was found, so the Error3 document is never sent
        // to the driver.
        if (refresh && definition.Root.Element("Error3") == null)
            definition = new XDocument(clsBACnetDriverComm.TransferPointValues(definition.Root));
        // The id is stamped on the root of both a found definition and the error document.
        definition.Root.SetAttributeValue("ID", id.ToString());
        return definition;
    }
}
