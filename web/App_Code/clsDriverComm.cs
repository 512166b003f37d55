using System;
using System.Configuration;
using System.Net;

/// <summary>
/// Where the field-bus driver service listens and the key of its packets, from the appSettings
/// DriverAddress, DriverPort and DriverKey.
/// </summary>
public static class clsDriverComm
{
    /// <summary>
    /// Rebuilt from appSettings on each read. IPAddress.Parse throws unless DriverAddress is an IP
    /// literal, and a missing DriverPort converts to 0.
    /// </summary>
    public static IPEndPoint DriverAddress
    {
        get { return new IPEndPoint(IPAddress.Parse(ConfigurationManager.AppSettings["DriverAddress"]), Convert.ToInt32(ConfigurationManager.AppSettings["DriverPort"])); }
    }

    public static string KeyId
    {
        get { return ConfigurationManager.AppSettings["DriverKey"]; }
    }
}
