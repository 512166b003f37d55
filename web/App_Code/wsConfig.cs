using System;
using System.Configuration;
using System.Data.SqlClient;

/// <summary>
/// The site's main properties, kept in the DradaDor Config table.
/// </summary>
public class wsConfig
{
    /// <summary>The value of the n-th (1-based) Config row named name; "" when there is none.</summary>
    public string getMainProp(string name, int n)
    {
        using (SqlConnection conn = new SqlConnection(ConfigurationManager.AppSettings["connDradaDor"]))
        using (SqlCommand cmd = new SqlCommand("USE DradaDor SELECT PropertyValue FROM Config WHERE PropertyName = @name ORDER BY ID", conn))
        {
            cmd.Parameters.AddWithValue("@name", name);
            conn.Open();
            using (SqlDataReader rdr = cmd.ExecuteReader())
            {
                // Counts rows in ID order. An n of 0 or less, or past the last row, reads every
                // row and falls through to "".
                for (int i = 1; rdr.Read(); i++)
                    if (i == n)
                        return rdr.GetValue(0).ToString();
            }
        }
        return "";
    }
}
