using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Xml.Linq;

/// <summary>
/// Point queries on the DradaDor database.
/// </summary>
public class wsPoints
{
    /// <summary>Runs the statement; each row comes back as a point element holding one element per column.</summary>
    public string getPointsByStatement(string sql)
    {
        XElement root = new XElement("root");
        using (SqlConnection conn = new SqlConnection(ConfigurationManager.AppSettings["connDradaDor"]))
        using (SqlCommand cmd = new SqlCommand(sql, conn))
        {
            conn.Open();
            using (SqlDataReader rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    // Each row becomes one point element with one child per column. Column names
                    // become element names, so a column or alias that is not a valid XML name
                    // makes XElement throw. NULL values become empty text.
                    XElement point = new XElement("point");
                    for (int i = 0; i < rdr.FieldCount; i++)
                        point.Add(new XElement(rdr.GetName(i), rdr.GetValue(i).ToString()));
                    root.Add(point);
                }
            }
        }
        return root.ToString();
    }
}
