using System;
using System.Configuration;
using System.Data.SqlClient;

/// <summary>
/// The LNS address of the points imported from LonWorks devices.
/// </summary>
public class wsGui
{
    /// <summary>
    /// The LNS address (CallType~channel.device.X[.Y], see LNS.clsLnsGenerics.LnsUrlAddress) of a Points row, from the
    /// columns its import set: a variable (1), a variable's config property (2), a functional block's (3) or the device's (4).
    /// </summary>
    public string GetLnsUrlFromSql(string pointId, string channel, string device)
    {
        using (SqlConnection conn = new SqlConnection(ConfigurationManager.AppSettings["connDradaDor"]))
        using (SqlCommand cmd = new SqlCommand("Select NvProgrammaticName, LonConfigProp, LonFbName From Points Where ID = @pointId", conn))
        {
            cmd.Parameters.AddWithValue("@pointId", pointId);
            conn.Open();
            using (SqlDataReader rdr = cmd.ExecuteReader())
            {
                // An unknown ID returns an empty string.
                if (!rdr.Read())
                    return "";
                // DBNull columns become empty strings, so a row with no marker falls through to
                // type 2.
                string nv = rdr.GetValue(0).ToString(), cp = rdr.GetValue(1).ToString(), fb = rdr.GetValue(2).ToString();
                string address = channel + "." + device + ".";
                // LonConfigProp holds "variable" for a plain variable whatever NvProgrammaticName
                // says, so this test must run first; e.g. "C1", "D2" and "nvoTemp" give
                // "1~C1.D2.nvoTemp".
                if (cp == "variable")
                    return "1~" + address + nv;
                if (nv == "Fb ConfigProp")
                    return "3~" + address + fb + "." + cp;
                if (nv == "Device ConfigProp")
                    return "4~" + address + cp;
                return "2~" + address + nv + "." + cp;
            }
        }
    }
}
