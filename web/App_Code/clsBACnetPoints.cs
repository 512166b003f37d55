using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// Imports BACnet points into the Points table.
/// </summary>
public class clsBACnetPoints
{
    /// <summary>
    /// The Points row of the BACnet point, whose attributes are Points columns: the existing row, or a new one that the
    /// attributes (elements named after Points columns) are then applied to. Returns the row's ID, -1 when it fails.
    /// </summary>
    public int ConvertBACnetToSqlPoint(XElement pointToImport, List<XElement> attributes, bool doAll)
    {
        // Stays -1 when no result set yields a row.
        int id = -1;
        List<XAttribute> columns = pointToImport.Attributes().ToList();
        using (SqlConnection conn = new SqlConnection(ConfigurationManager.AppSettings["connDradaDor"]))
        using (SqlCommand cmd = new SqlCommand())
        {
            cmd.Connection = conn;
            foreach (XAttribute column in columns)
                cmd.Parameters.AddWithValue("@" + column.Name.LocalName, column.Value);
            // Attributes Name and Dev give "SELECT ID FROM Points WHERE [Name] = @Name AND [Dev] =
            // @Dev IF @@ROWCOUNT = 0 BEGIN INSERT ... SELECT @@IDENTITY AS ID END". Only the
            // INSERT path returns a second result set.
            cmd.CommandText = "SELECT ID FROM Points WHERE " + string.Join(" AND ", columns.Select(c => "[" + c.Name.LocalName + "] = @" + c.Name.LocalName))
                + " IF @@ROWCOUNT = 0 BEGIN INSERT INTO Points (" + string.Join(",", columns.Select(c => "[" + c.Name.LocalName + "]")) + ") VALUES ("
                + string.Join(",", columns.Select(c => "@" + c.Name.LocalName)) + ") SELECT @@IDENTITY AS ID END";
            conn.Open();
            // Walks every result set, so id ends as the last value read: the new identity, or the
            // last matching row when several match.
            using (SqlDataReader rdr = cmd.ExecuteReader())
                do
                    while (rdr.Read())
                        id = Convert.ToInt32(rdr.GetValue(0));
                while (rdr.NextResult());

            List<XElement> changes = attributes.SelectMany(a => a.Elements()).ToList();
            if (id > 0 && changes.Count > 0)
            {
                // Cleared so the SELECT parameters cannot collide with the change names.
                cmd.Parameters.Clear();
                foreach (XElement change in changes)
                    cmd.Parameters.AddWithValue("@" + change.Name.LocalName, change.Value);
                cmd.Parameters.AddWithValue("@pointId", id);
                cmd.CommandText = "UPDATE Points SET " + string.Join(",", changes.Select(c => "[" + c.Name.LocalName + "] = @" + c.Name.LocalName)) + " WHERE ID = @pointId";
                cmd.ExecuteNonQuery();
            }
        }
        return id;
    }
}
