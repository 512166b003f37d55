/*
 * Exposes one web method that turns caller-supplied XML into a new row of the Points table.
 * MakePoint checks that the contract XML names the makePoint operation on ellalix:Point. It then
 * copies each element of the caller's pointStructure onto a full template of default column values
 * and hands that template to insertPointIntoSql. For GatType 3, 4 and 100, the insert step first
 * looks for an existing point with the same identifying columns and reports its ID instead of
 * inserting. Otherwise every template element is inserted as a column. Results and most errors
 * come back as text appended into one returned string.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Xml.Linq;
using System.Data;
using System.Data.SqlClient;

/// <summary>
/// Summary description for wsObix
/// </summary>
[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class wsObix : System.Web.Services.WebService
{
    /// <summary>
    /// Shared helper; the insert method passes it error text and the class name when opening the
    /// connection or running the insert fails.
    /// </summary>
    public QGenerics.qGenerics util = new QGenerics.qGenerics();

    /// <summary>
    /// Returns a text report: per-field copy errors, then the lookup or insert outcome, always
    /// followed by " ***End makePoint***" unless an exception escapes. Only obxContract and
    /// obxData1 are read.
    /// </summary>
    [WebMethod]
    public string MakePoint(string obxContract, string obxData1, string obxData2, string obxData3)
    {
        // Shape the contract check below expects: an obj element whose is attribute is
        // ellalix:Point, holding an op element whose name attribute is makePoint.
        XDocument contractDoc = new XDocument(
            new XComment("makePoint contract creates a new Point in the Points_table"),
            new XElement("obj",
                new XAttribute("href", "ellalix:Point"),
                new XAttribute("is", "ellalix:Point"),
                new XElement("op",
                    new XAttribute("name", "makePoint"),
                    new XAttribute("in", "ellalix:Point"),
                    new XAttribute("out", "ellalix:Point")
                )
            )
        );

        // sample obxData1 structure
        XDocument dataDoc = new XDocument(
         new XComment("ellalix:Point, this is a structure to be created in the Points_Table"),
            new XElement("obj",
                new XAttribute("href", "ellalix:Point"),
                new XAttribute("is", "ellalix:Point"),
                new XElement("pointStructure",
                    new XElement("LonIsDigital", "0"),
                    new XElement("LogicName", "?"),
                    new XElement("LonDigON", "?"),
                    new XElement("LonDigOFF", "?"),
                    new XElement("GatType", "-1"),
                    new XElement("GatStr1", ""),
                    new XElement("GatStr2", ""),
                    new XElement("GatStr3", ""),
                    new XElement("GatStr4", ""),
                    new XElement("GatStr5", ""),
                    new XElement("GatStr6", ""),
                    new XElement("GatStr7", ""),
                    new XElement("GatStr8", ""),
                    new XElement("GatStr9", ""),
                    new XElement("GatStr10", ""),
                    new XElement("GatStr11", ""),
                    new XElement("GatStr12", ""),
                    new XElement("GatStr13", ""),
                    new XElement("GatInt1", "0"),
                    new XElement("GatInt2", "0"),
                    new XElement("GatInt3", "0"),
                    new XElement("GatInt4", "0"),
                    new XElement("GatBool1", "0"),
                    new XElement("GatBool2", "0"),
                    new XElement("GatBool3", "0"),
                    new XElement("GatBool4", "0"),
                    new XElement("GatBool5", "0"),
                    new XElement("EngUnits", "myUnits"),
                    new XElement("ReadArgs", ""),
                    new XElement("WriteArgs", ""),
                    new XElement("PointAlarmInterlock1", ""),
                    new XElement("PointAlarmInterlockTimeStamp1", ""),
                    new XElement("PointAlarmInterlock2", ""),
                    new XElement("PointAlarmInterlockTimeStamp2", ""),
                    new XElement("PointAlarmInterlock3", ""),
                    new XElement("PointAlarmInterlockTimeStamp3", "")
                )
            )
        );

        // Default value for every Points column. Each element name becomes a column name in the
        // INSERT, in this order, so names here must match the table. Incoming elements are
        // accepted only if an element of the same name exists here.
        XDocument pointTemplate = new XDocument(
         new XComment("ellalix:Point, this is a structure to be created in the Points_Table"),
            new XElement("obj",
                new XAttribute("href", "ellalix:Point"),
                new XAttribute("is", "ellalix:Point"),
                new XElement("pointStructure",
                    new XElement("IsActive", "1"),
                    new XElement("LonChannelName", ""),
                    new XElement("LonDeviceName", ""),
                    new XElement("LonFbName", ""),
                    new XElement("LonVariableIndex", "-1"),
                    new XElement("LonPointName", ""),
                    new XElement("LonConfigProp", ""),
                    new XElement("LonIsDigital", "0"),
                    new XElement("LogicName", "?"),
                    new XElement("PointValue", "?"),
                    new XElement("LonDigON", "?"),
                    new XElement("LonDigOFF", "?"),
                    new XElement("PointAlarmLow", "0"),
                    new XElement("PointAlarmHigh", "0"),
                    new XElement("PointWarningLow", "0"),
                    new XElement("PointWarningHigh", "0"),
                    new XElement("PointIsAlarm", "0"),
                    new XElement("PointAlarmDigOn", "?"),
                    new XElement("PointAlarmDigOff", "?"),
                    new XElement("PointAlarmInterval", "20000"),
                    new XElement("PointAlarmLastTime", "9/11/2001"),
                    new XElement("PointAlarmDescription", "?"),
                    new XElement("PointAlarmNotify", "0"),
                    new XElement("IsTrendable", "0"),
                    new XElement("LogicCampus", "?"),
                    new XElement("LogicBuilding", "?"),
                    new XElement("LogicFloor", "?"),
                    new XElement("LogicGroup", "?"),
                    new XElement("LogicGroupDetail", "?"),
                    new XElement("UpdateRequest", "1"),
                    new XElement("OverrideValue", " "),
                    new XElement("OverrideRequest", "0"),
                    new XElement("ContOverride", "0"),
                    new XElement("ReleaseOverrideRequest", "0"),
                    new XElement("PointStatus", "Normal"),
                    new XElement("UpdateRequestTime", "9/11/2001"),
                    new XElement("UpdateDeliveredTime", "9/11/2001"),
                    new XElement("Description", "?"),
                    new XElement("EnableScheduling", "0"),
                    new XElement("Schedule1ID", "0"),
                    new XElement("Schedule2ID", "0"),
                    new XElement("Schedule3ID", "0"),
                    new XElement("Schedule4ID", "0"),
                    new XElement("Schedule5ID", "0"),
                    new XElement("Schedule6ID", "0"),
                    new XElement("Schedule7ID", "0"),
                    new XElement("Schedule8ID", "0"),
                    new XElement("Schedule9ID", "0"),
                    new XElement("Schedule10ID", "0"),
                    new XElement("Schedule11ID", "0"),
                    new XElement("Schedule12ID", "0"),
                    new XElement("Schedule13ID", "0"),
                    new XElement("Schedule14ID", "0"),
                    new XElement("Schedule15ID", "0"),
                    new XElement("GatDirection", "0"),
                    new XElement("GatType", "-1"),
                    new XElement("GatCrossoverPoint", "0"),
                    new XElement("GatStr1", ""),
                    new XElement("GatStr2", ""),
                    new XElement("GatStr3", ""),
                    new XElement("GatStr4", ""),
                    new XElement("GatStr5", ""),
                    new XElement("GatStr6", ""),
                    new XElement("GatStr7", ""),
                    new XElement("GatStr8", ""),
                    new XElement("GatStr9", ""),
                    new XElement("GatStr10", ""),
                    new XElement("GatStr11", ""),
                    new XElement("GatStr12", ""),
                    new XElement("GatStr13", ""),
                    new XElement("GatInt1", ""),
                    new XElement("GatInt2", ""),
                    new XElement("GatInt3", ""),
                    new XElement("GatInt4", ""),
                    new XElement("GatBool1", ""),
                    new XElement("GatBool2", ""),
                    new XElement("GatBool3", ""),
                    new XElement("GatBool4", ""),
                    new XElement("GatBool5", ""),
                    new XElement("PointAlarmLevel", "80"),
                    new XElement("IsInetTEAM", "0"),
                    new XElement("UseCOV", "0"),
                    new XElement("COV", "1"),
                    new XElement("SiteID", "1"),
                    new XElement("SitePointID", ""),
                    new XElement("IsArchivable", "1"),
                    new XElement("EngUnits", ""),
                    new XElement("ReadArgs", ""),
                    new XElement("WriteArgs", ""),
                    new XElement("PointAlarmInterlock1", ""),
                    new XElement("PointAlarmInterlockTimeStamp1", ""),
                    new XElement("PointAlarmInterlock2", ""),
                    new XElement("PointAlarmInterlockTimeStamp2", ""),
                    new XElement("PointAlarmInterlock3", ""),
                    new XElement("PointAlarmInterlockTimeStamp3", "")
                )
            )
        );

        // Malformed XML in either argument throws an XmlException out of the method, so no text
        // report is returned in that case.
        contractDoc = XDocument.Parse(obxContract);
        dataDoc = XDocument.Parse(obxData1);

        string sResult = "";

        // Both sides are lowercased, so "ELLALIX:POINT" and "MakePoint" also pass. A missing obj,
        // op or attribute gives a null and throws. If the check fails, nothing is inserted and
        // only the end marker is returned.
        if (contractDoc.Element("obj").Attribute("is").Value.ToLower() == "ellalix:Point".ToLower() && 
            contractDoc.Element("obj").Element("op").Attribute("name").Value.ToLower() == "makepoint")
        {
            // objPoint is the live element inside pointTemplate, so every value written to it
            // below is what gets inserted.
            XElement objPoint = pointTemplate.Element("obj").Element("pointStructure");
            XElement objRcPoint = dataDoc.Element("obj").Element("pointStructure");

            // Descendants() walks all nested levels, not only direct children. For example,
            // <LogicName>Fan1</LogicName> overwrites the template's "?" with "Fan1", and fields
            // the caller leaves out keep their defaults.
            foreach (XElement oElem in objRcPoint.Descendants())
            {
                string value = oElem.Value;
                string name = oElem.Name.ToString();
                try
                {
                    // EndOfPoint is skipped as a marker. Any other name with no matching template
                    // element makes Element return null, so setting Value throws. The catch
                    // records "Error in Name: ..." and the loop goes on with the next element.
                    if (name != "EndOfPoint")
                        objPoint.Element(name).Value = value;
                }
                catch (Exception e)
                {
                    sResult += "Error in " + name + ": " + e.ToString();
                }

            }

            // The insert runs even when some fields failed to copy; those fields keep their
            // template defaults.
            sResult += insertPointIntoSql(objPoint);
        }

        sResult += " ***End makePoint***";

        return sResult;
    }

    // Private methods
    private static void addPointParameters(SqlCommand dbCmd, XElement pointStructure, params string[] fieldNames)
    {
        // Replaces any earlier parameters with one "@Field" parameter per listed name, each bound
        // to that element's text as a string. A name missing from the structure throws.
        dbCmd.Parameters.Clear();
        foreach (string fieldName in fieldNames)
            dbCmd.Parameters.AddWithValue("@" + fieldName, pointStructure.Element(fieldName).Value);
    }

    /// <summary>
    /// Returns "Point already exists with ID: n", "Point Added to SQL database", or exception text.
    /// Errors from the duplicate lookup are rethrown instead of returned.
    /// </summary>
    private string insertPointIntoSql(XElement pointStructure)
    {
        string sResult = "";
        string sFieldNames = "";
        string sFieldValues = "";

        string sSql = "";

        // The connection string comes from the connDradaDor app setting. The using block closes
        // the connection on every exit path, including a rethrown lookup error.
        using (SqlConnection dbConn = new SqlConnection(System.Configuration.ConfigurationManager.AppSettings["connDradaDor"]) )
        {
            try
            {
                dbConn.Open();
            }
            catch (Exception connE)
            {
                // If the connection cannot be opened, the exception text is returned and logged,
                // and no lookup or insert is tried.
                sResult += connE.ToString();
                util.ws("Error insertPointIntoSQL1: " + connE.ToString(), true, System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name);
                return sResult;
            }
            SqlCommand dbCmd = new SqlCommand();
            dbCmd.Connection = dbConn;
            // Both the lookup and the insert start with this prefix so they run in DradaDor
            // whatever the connection's default database.
            sSql = "USE DradaDor ";

            // The value is compared as text. Only "3", "4" and "100" get a duplicate check. Any
            // other value, including the template default "-1", goes straight to the insert.
            switch (pointStructure.Element("GatType").Value)
            {
                case "3":
                    {
                        // GatStr1 is blanked before both the lookup and the insert, so an incoming
                        // GatStr1 of "abc" is neither matched on nor stored.
                        pointStructure.Element("GatStr1").Value = "";
                        // Every @name used in this text must be added at the addPointParameters
                        // call below. A repeated @GatStr1 uses the single parameter added for it.
                        sSql = sSql + " SELECT ID FROM Points WHERE GatType = @GatType" +
                            " AND GatStr1 = @GatStr1" +
                            " AND GatStr2 = @GatStr2" +
                            " AND GatStr3 = @GatStr3" +
                            " AND GatStr4 = @GatStr4" +
                            " AND GatStr5 = @GatStr5" +
                            " AND GatStr6 = @GatStr6" +
                            " AND GatStr7 = @GatStr7" +
                            " AND GatInt1 = @GatInt1" +
                            " AND GatInt2 = @GatInt2" +
                            " AND GatInt3 = @GatInt3" +
                            " AND GatBool1 = @GatBool1" +
                            " AND GatStr1 = @GatStr1" +
                            " AND GatStr1 = @GatStr1" +
                            " AND GatStr1 = @GatStr1" +
                            " AND ";
                        // Cuts the dangling "AND " so the WHERE clause is valid. "... = @GatStr1
                        // AND " becomes "... = @GatStr1 ".
                        if (sSql.EndsWith("AND "))
                            sSql = sSql.Substring(0, sSql.LastIndexOf("AND"));
                        dbCmd.CommandText = sSql;
                        addPointParameters(dbCmd, pointStructure, "GatType", "GatStr1", "GatStr2", "GatStr3", "GatStr4", "GatStr5", "GatStr6", "GatStr7", "GatInt1", "GatInt2", "GatInt3", "GatBool1");
                        try
                        {
                            SqlDataReader dbRdr;
                            dbRdr = dbCmd.ExecuteReader();
                            // The loop body returns on the first row, so this acts as an if and
                            // reports only the first matching ID.
                            while (dbRdr.Read()) // if a result 
                            {
                                sResult += "Point already exists with ID: " + Convert.ToString(dbRdr.GetValue(0));
                                dbRdr.Dispose();
                                dbCmd.Dispose();
                                dbConn.Dispose();
                                return sResult;

                            }

                            dbRdr.Dispose();
                        }
                        catch
                        {
                            // Lookup failures are rethrown, so they escape MakePoint as exceptions
                            // instead of being added to the text result.
                            throw;
                        }

                        break;
                    }
                // Same lookup as type 3, but GatStr6 and GatStr7 are blanked instead of GatStr1
                // before matching and storing.
                case "4":
                    {

                        pointStructure.Element("GatStr6").Value = "";
                        pointStructure.Element("GatStr7").Value = "";
                        sSql = sSql + " SELECT ID FROM Points WHERE GatType = @GatType" +
                            " AND GatStr1 = @GatStr1" +
                            " AND GatStr2 = @GatStr2" +
                            " AND GatStr3 = @GatStr3" +
                            " AND GatStr4 = @GatStr4" +
                            " AND GatStr5 = @GatStr5" +
                            " AND GatStr6 = @GatStr6" +
                            " AND GatStr7 = @GatStr7" +
                            " AND GatInt1 = @GatInt1" +
                            " AND GatInt2 = @GatInt2" +
                            " AND GatInt3 = @GatInt3" +
                            " AND GatBool1 = @GatBool1" +
                            " AND GatStr1 = @GatStr1" +
                            " AND GatStr1 = @GatStr1" +
                            " AND GatStr1 = @GatStr1" +
                            " AND ";
                        if (sSql.EndsWith("AND "))
                            sSql = sSql.Substring(0, sSql.LastIndexOf("AND"));
                        dbCmd.CommandText = sSql;
                        addPointParameters(dbCmd, pointStructure, "GatType", "GatStr1", "GatStr2", "GatStr3", "GatStr4", "GatStr5", "GatStr6", "GatStr7", "GatInt1", "GatInt2", "GatInt3", "GatBool1");
                        try
                        {
                            SqlDataReader dbRdr;
                            dbRdr = dbCmd.ExecuteReader();
                            while (dbRdr.Read()) // if a result 
                            {
                                sResult += "Point already exists with ID: " + Convert.ToString(dbRdr.GetValue(0));
                                dbRdr.Dispose();
                                dbCmd.Dispose();
                                dbConn.Dispose();
                                return sResult;

                            }

                            dbRdr.Dispose();
                        }
                        catch
                        {
                            throw;
                        }

                        break;
                    }
                // Matches only on GatType, GatInt1 to GatInt3 and GatBool1; GatStr6 and GatStr7
                // are still blanked before the insert.
                case "100":
                    {
                        pointStructure.Element("GatStr6").Value = "";
                        pointStructure.Element("GatStr7").Value = "";
                        sSql = sSql + " SELECT ID FROM Points WHERE GatType = @GatType" +
                        " AND GatInt1 = @GatInt1" +
                        " AND GatInt2 = @GatInt2" +
                        " AND GatInt3 = @GatInt3" +
                        " AND GatBool1 = @GatBool1" +
                        " AND ";
                        if (sSql.EndsWith("AND "))
                            sSql = sSql.Substring(0, sSql.LastIndexOf("AND"));
                        dbCmd.CommandText = sSql;
                        addPointParameters(dbCmd, pointStructure, "GatType", "GatInt1", "GatInt2", "GatInt3", "GatBool1");
                        try
                        {
                            SqlDataReader dbRdr;
                            dbRdr = dbCmd.ExecuteReader();
                            while (dbRdr.Read()) // if a result 
                            {
                                sResult += "Point already exists with ID: " + Convert.ToString(dbRdr.GetValue(0));
                                dbRdr.Dispose();
                                dbCmd.Dispose();
                                dbConn.Dispose();
                                return sResult;

                            }

                            dbRdr.Dispose();

                        }
                        catch
                        {
                            throw;
                        }


                        break;
                    }
            }

            // Fields of the xml of a new point structure - point_table
            sFieldNames = "";
            sFieldValues = "";

            sSql = "USE DradaDor ";

            // Drops the lookup's named parameters; the insert binds its values under positional
            // names instead.
            dbCmd.Parameters.Clear();
            int valueIndex = 0;
            // Each template element adds its name to the column list and its text as a parameter.
            // The first two produce "IsActive,LonChannelName," and "@v0,@v1," with @v0 = "1" and
            // @v1 = "". Column names are taken from the template, since unknown incoming names
            // were rejected earlier.
            foreach (XElement oElem in pointStructure.Descendants())
            {
                { 

                    sFieldNames += oElem.Name + ",";
                    sFieldValues += "@v" + valueIndex + ",";
                    dbCmd.Parameters.AddWithValue("@v" + valueIndex, oElem.Value.ToString());
                    valueIndex++;
                }
            }

            // Strips the final comma from both lists, so "IsActive,LonChannelName," becomes
            // "IsActive,LonChannelName".
            if (sFieldNames.EndsWith(","))
                sFieldNames = sFieldNames.Substring(0, sFieldNames.LastIndexOf(","));
            if (sFieldValues.EndsWith(","))
                sFieldValues = sFieldValues.Substring(0, sFieldValues.LastIndexOf(","));

            // Column names and @v placeholders line up by position, since both lists were built in
            // the same loop.
            sSql = sSql + " INSERT INTO Points(" + sFieldNames + ") " + "VALUES(" + sFieldValues + ")";
            dbCmd.CommandText = sSql;
            try
            {
                // Insert failures, such as a value the column type cannot accept, are logged and
                // returned as text rather than thrown.
                dbCmd.ExecuteNonQuery();
                sResult += "Point Added to SQL database";
            }
            catch (Exception e)
            {
                sResult += e.ToString();
                util.ws("Error insertPointIntoSQL2: " + e.ToString(), true, System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name);
            }
            finally
            {
                // Disposing here and again at the end of the using block is allowed; the second
                // call does nothing.
                dbCmd.Dispose();
                dbConn.Dispose();
            }
        }
        return sResult;
    }
}
