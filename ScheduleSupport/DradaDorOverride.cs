/*
 * Reads and writes rows of an Overrides table in SQL Server and represents each row as an XML
 * element whose children carry name and value attributes. processDradaDorOverride is the entry
 * point: it copies the incoming element into the exception field, reads its op attribute and
 * dispatches to getOverrides, changeOverride, addOverride or removeOverride, then returns the
 * field. Each database method opens its own connection from the connection string passed to it.
 * Failures are reported by adding an err element with a display attribute instead of throwing.
 * getOverrides and getOverridesByPointID build the same list-of-ref document and differ only in
 * their WHERE clause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Data.SqlClient;
using System.Data;

namespace ScheduleSupport
{
    internal class DradaDorOverride
    {
        /// <summary>
        /// Working element for the current request; it starts as an empty override element and is
        /// replaced on every call to processDradaDorOverride, so it only reflects the most recent
        /// call.
        /// </summary>
        public XElement exception = new XElement("override");

        /// <summary>
        /// The connection string given here is not stored; every method takes its own connection
        /// string argument instead.
        /// </summary>
        public DradaDorOverride(string strSqlConnection)
            : base()
        {

        }

        /// <summary>
        /// Processes an exception xml back to the server and returns the xml.
        /// </summary>
        public XElement processDradaDorOverride(XElement inScheduleDoc, string strDradaDorDbConn)
        {
            XElement err = new XElement("err");
            // The XElement copy constructor makes a deep copy, so the changes made below (new err
            // children, removed descendants, an overwritten ID value) never touch the caller's
            // inScheduleDoc.
            exception = new XElement(inScheduleDoc);
            string oper = "get";

            try
            {
                // A missing op attribute makes Attribute return null, and reading Value then
                // throws, which lands in the catch below and returns the copy with an err child.
                oper = exception.Attribute("op").Value;
            }
            catch (Exception exep)
            {
                err.Add(new XAttribute("display", "The xml is missing an 'op' attribute " + exep.Message));
                exception.Add(err);
                return exception;
            }

            // Matching ignores case, so "GET" or "Remove" also work. Any other op value matches no
            // case, and the copy is returned unchanged.
            switch (oper.ToLower())
            {
                case "get":
                    // The ID comes from a direct child whose name is ID. A negative value lists
                    // every row with ID > 0. A missing child or non-numeric value throws here and
                    // is not caught in this method.
                    XDocument got = getOverrides(Convert.ToInt32(exception.XPathSelectElement("*[@name='ID']").Attribute("value").Value), strDradaDorDbConn);
                    // Only the first ref with of='/exception' is returned, so for a negative ID
                    // just one row comes back. If no row matched or the query failed, the obj root
                    // is returned instead, carrying any err elements.
                    exception = got.XPathSelectElement("//*[@of='/exception']") ?? got.Root;
                    break;
                case "change":
                    // changeOverride edits the element it is given and returns that same element,
                    // so exception already holds the result and the return value is not needed.
                    changeOverride(exception, strDradaDorDbConn);
                    break;
                case "add":
                    addOverride(exception, strDradaDorDbConn);
                    break;
                case "remove":
                    // removeOverride returns deleted IDs such as "12,13", an empty string, or text
                    // starting with "Error". "12,13" splits into two entries. Both "" and an error
                    // give zero entries, so deleting no rows is also reported as not deleted.
                    string removed = removeOverride(exception, strDradaDorDbConn);
                    string[] result = removed.StartsWith("Error") ? new string[0] : removed.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (result.Length > 0)
                    {
                        // All nested elements are dropped, and one int ID element is added per
                        // deleted row. Attributes on exception itself, such as op, stay.
                        exception.Descendants().Remove();
                        for (int i = 0; i < result.Length; i++)
                        {
                            exception.Add(new XElement("int"
                                , new XAttribute("value", result[i])
                                , new XAttribute("name", "ID")
                                )
                            );
                        }
                    }
                    else
                    {
                        err.Add(new XAttribute("display", "The Exception was not deleted, please see your system administrator for help."));
                        exception.Add(err);
                    }
                    break;
            }

            return exception;

        }

        /// <summary>
        /// Returns an obj document holding one list of ref elements, one per matching row. A
        /// negative id selects every row with ID &gt; 0; otherwise it selects the row with that ID.
        /// Because id is an int, only digits and a sign are concatenated into the SQL.
        /// </summary>
        public XDocument getOverrides(int id, string strDradaDorDbConn)
        {
            string strSql = "";
            if (id < 0) //all exceptions
            {
                strSql = "USE DradaDor "
                    + "SELECT ID, Description, UserID, StartTime, EndTime, PointID, SeriesID "
                    + "FROM Overrides WHERE ID > 0";
            }
            else
            {
                strSql = "USE DradaDor "
                    + "SELECT ID, Description, UserID, StartTime, EndTime, PointID, SeriesID "
                    + "FROM Overrides WHERE ID = " + id;
            }

            SqlDataReader tblReader = null;
            XDocument retObj = new XDocument();
            XElement err = new XElement("err");
            // This replaces the empty document created above. List or err elements are appended
            // under this root.
            retObj = XDocument.Parse("<obj href='http://inetsupevisor/schedule'/>");

            using (SqlConnection myConnection = new SqlConnection())
            {
                myConnection.ConnectionString = strDradaDorDbConn;
                SqlCommand myCommand = new SqlCommand(strSql, myConnection);
                // If opening or executing fails, an Error1 element is added and tblReader stays
                // null. The HasRows check below then throws too, so that case yields both an
                // Error1 and an Error2 element.
                try
                {
                    myConnection.Open();
                    tblReader = myCommand.ExecuteReader();
                }
                catch (Exception exep)
                {
                    err = new XElement("err", new XAttribute("display", "Error1: "
                        + exep.Message
                        )
                    );
                    retObj.Document.Root.Add(err);
                }
                try

                {
                    // When no row matches, no list element is added, and the root stays empty with
                    // no err.
                    if (tblReader.HasRows)
                    {
                        //Write these to your xml
                        XElement list = new XElement("list"
                            , new XAttribute("name", "exception")
                            , new XAttribute("displayName", "Exceptions")
                        );

                        while (tblReader.Read())
                        {
                            // Ordinals follow the SELECT list: 0 ID, 1 Description, 2 UserID, 3
                            // StartTime, 4 EndTime, 5 PointID, 6 SeriesID. The ref takes its name
                            // from ID and its displayName from Description. A NULL column becomes
                            // an empty string through DBNull.ToString. Times use DateTime.ToString
                            // in the current culture.
                            XElement exc = new XElement("ref"
                                , new XAttribute("of", "/exception")
                                , new XAttribute("displayName", tblReader.GetValue(1).ToString())
                                , new XAttribute("name", tblReader.GetValue(0).ToString())
                                , new XElement("int"
                                    , new XAttribute("value", tblReader.GetValue(0).ToString())
                                    , new XAttribute("name", "ID")
                                )
                                , new XElement("str"
                                    , new XAttribute("value", tblReader.GetValue(1).ToString())
                                    , new XAttribute("name", "Description")
                                )
                                , new XElement("int"
                                   , new XAttribute("value", tblReader.GetValue(2).ToString())
                                   , new XAttribute("name", "UserID")
                                )
                                , new XElement("abstime"
                                    , new XAttribute("value", tblReader.GetValue(3).ToString())
                                    , new XAttribute("name", "StartTime")
                                )
                                , new XElement("abstime"
                                    , new XAttribute("value", tblReader.GetValue(4).ToString())
                                    , new XAttribute("name", "EndTime")
                                )
                                , new XElement("int"
                                    , new XAttribute("value", tblReader.GetValue(5).ToString())
                                    , new XAttribute("name", "PointID")
                                )
                                , new XElement("int"
                                    , new XAttribute("value", tblReader.GetValue(6).ToString())
                                    , new XAttribute("name", "SeriesID")
                                )
                            );

                            list.Add(exc);

                        }
                        retObj.Document.Root.Add(list);
                    }
                }
                catch (Exception exep)
                {
                    err = new XElement("err", new XAttribute("display", "Error2: "
                        + exep.Message
                        )
                    );
                    retObj.Document.Root.Add(err);
                }
                finally
                {
                    // Errors during disposal are swallowed so they cannot replace the document
                    // being returned.
                    try
                    {
                        if (tblReader != null)
                            tblReader.Dispose();
                        myCommand.Dispose();
                        myConnection.Dispose();
                    }
                    catch
                    {
                    }
                }
            }


            return retObj;
        }

        /// <summary>
        /// Writes every element marked update='true' to the column named by its name attribute,
        /// using one UPDATE per element. SeriesID sets the scope. A negative SeriesID updates only
        /// the row whose ID matches. Otherwise every row in that series is updated: with SeriesID
        /// 7, a changed Description is written to all rows where SeriesID = 7.
        /// </summary>
        public XElement changeOverride(XElement sch, string strDradaDorDbConn)
        {
            XElement err = new XElement("err");
            using (SqlConnection myConnection = new SqlConnection())
            {
                try
                {
                    // If the ID or SeriesID element is missing, or SeriesID is not numeric, this
                    // throws. The outer catch then adds an Error2 element, and no update runs.
                    string eid = sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value;
                    int sid = Convert.ToInt32(sch.XPathSelectElement("//*[@name='SeriesID']").Attribute("value").Value);

                    IEnumerable<XElement> outData = sch.XPathSelectElements("//*[@update='true']");
                    foreach (XElement el in outData)
                    {
                        string val = el.Attribute("value").Value;
                        string name = el.Attribute("name").Value;
                        // The column name is wrapped in brackets with any ] doubled, so it is read
                        // as a single identifier. The new value travels as the @value parameter.
                        // sid is an int, so only digits and a sign are concatenated.
                        string strSql = "USE DradaDor UPDATE Overrides SET [" + name.Replace("]", "]]") + "] = @value WHERE ";
                        if (sid < 0)
                        {
                            strSql = strSql + "ID = @id";
                        }
                        else
                        {
                            strSql = strSql + "SeriesID = " + sid;
                        }
                        myConnection.ConnectionString = strDradaDorDbConn;
                        SqlCommand myCommand = new SqlCommand(strSql, myConnection);
                        myCommand.Parameters.AddWithValue("@value", val);
                        if (sid < 0)
                        {
                            myCommand.Parameters.AddWithValue("@id", eid);
                        }
                        try
                        {
                            myConnection.Open();
                            myCommand.ExecuteNonQuery();
                            // After a successful write the flag is set to false, so sending the
                            // returned document again does not repeat this update.
                            el.Attribute("update").Value = "false";
                            sch.XPathSelectElement("//*[@name='" + name + "']").ReplaceWith(el);
                        }
                        catch (Exception exep)
                        {
                            err = new XElement("err", new XAttribute("display", "Error1: "
                                + exep.Message
                                )
                            );
                            sch.Add(err);
                        }
                        finally
                        {
                            myConnection.Dispose();
                            myCommand.Dispose();
                        }
                    }
                }
                catch (Exception exep)
                {
                    err = new XElement("err", new XAttribute("display", "Error2: "
                        + exep.Message
                        )
                    );
                    sch.Add(err);
                }
            }
            return sch;
        }

        /// <summary>
        /// Inserts one row built from every named descendant except ID. It forces UserID to -1,
        /// then reads the new identity back into the ID element so the caller receives the new key.
        /// </summary>
        public XElement addOverride(XElement sch, string strDradaDorDbConn)
        {
            XElement err = new XElement("err");
            using (SqlConnection myConnection = new SqlConnection())
            {
                try
                {
                    string val = "";
                    // The empty column and value lists are filled by text replacement in the loop
                    // below. The trailing SELECT @@IDENTITY returns the identity value produced by
                    // the INSERT.
                    string strSql = "USE DradaDor INSERT INTO Overrides() VALUES() SELECT @@IDENTITY AS ID";
                    List<SqlParameter> parms = new List<SqlParameter>();
                    int pIndex = 0;

                    // This is set before the descendants are collected, so -1 is the UserID value
                    // that gets inserted. A missing UserID element throws and becomes an Error2.
                    sch.XPathSelectElement("//*[@name='UserID']").Attribute("value").Value = "-1";
                    // The filter reads Attribute("name").Value lazily, so a descendant without a
                    // name attribute throws during the foreach and is reported as Error2.
                    IEnumerable<XElement> outData = sch.Descendants().Where(obj => obj.Attribute("name").Value != "ID");



                    foreach (XElement el in outData)
                    {
                        // Parameters are named @p0, @p1 and so on. Each Replace inserts at the
                        // front of both lists, so columns and values stay paired. For Description
                        // then StartTime the text becomes "Overrides([StartTime],[Description],)
                        // VALUES(@p1,@p0,)".
                        string pName = "@p" + pIndex;
                        pIndex++;

                        strSql = strSql.Replace("Overrides(", "Overrides(["
                            + el.Attribute("name").Value.Replace("]", "]]")
                            + "],"
                            );

                        strSql = strSql.Replace("VALUES(", "VALUES("
                            + pName
                            + ","
                            );

                        // Every value is sent as a string parameter, and SQL Server converts it to
                        // the column's type.
                        parms.Add(new SqlParameter(pName, el.Attribute("value").Value));
                    }

                    // This removes the trailing comma left inside each list, turning
                    // "[Description],)" into "[Description])".
                    strSql = strSql.Replace(",)", ")");

                    myConnection.ConnectionString = strDradaDorDbConn;
                    SqlCommand myCommand = new SqlCommand(strSql, myConnection);
                    myCommand.Parameters.AddRange(parms.ToArray());
                    SqlDataReader rdr = null;
                    using (rdr)
                        try
                        {
                            myConnection.Open();
                            rdr = myCommand.ExecuteReader();
                            // The INSERT produces no result set, so the first row read belongs to
                            // the SELECT @@IDENTITY. Its value is written into the ID element.
                            rdr.Read();
                            val = rdr.GetValue(0).ToString();
                            sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value = val;
                        }
                        catch (Exception exep)
                        {
                            err = new XElement("err", new XAttribute("display", "Error1: "
                                + exep.Message
                                )
                            );
                            sch.Add(err);
                        }
                        finally
                        {
                            myConnection.Close();
                            myConnection.Dispose();
                            if (rdr != null)
                            {
                                rdr.Close();
                                rdr.Dispose();
                            }
                            myCommand.Dispose();
                        }
                }

                catch (Exception exep)
                {
                    err = new XElement("err", new XAttribute("display", "Error2: "
                        + exep.Message
                        )
                    );
                    sch.Add(err);
                }
            }

            return sch;
        }

        /// <summary>
        /// Returns a string rather than XML: the comma-separated IDs from OUTPUT deleted.ID, an
        /// empty string when no row was deleted, or text starting with "Error: " on failure. The
        /// scope rule matches changeOverride: a negative SeriesID deletes by ID, otherwise the
        /// whole series is deleted.
        /// </summary>
        public string removeOverride(XElement sch, string strDradaDorDbConn)
        {
            string val = "";
            using (SqlConnection myConnection = new SqlConnection())
            {
                try
                {
                    string eid = sch.XPathSelectElement("//*[@name='ID']").Attribute("value").Value;
                    // A missing ID or SeriesID element, or a non-numeric SeriesID, throws here and
                    // ends in the outer catch as an "Error: " result.
                    int sid = Convert.ToInt32(sch.XPathSelectElement("//*[@name='SeriesID']").Attribute("value").Value);

                    string strSql = "USE DradaDor DELETE FROM Overrides OUTPUT deleted.ID WHERE ";
                    if (sid < 0)
                    {
                        strSql = strSql + "ID = @id";
                    }
                    else
                    {
                        strSql = strSql + "SeriesID = " + sid;
                    }
                    myConnection.ConnectionString = strDradaDorDbConn;
                    SqlCommand myCommand = new SqlCommand(strSql, myConnection);
                    if (sid < 0)
                    {
                        myCommand.Parameters.AddWithValue("@id", eid);
                    }
                    SqlDataReader rdr = null;
                    using (rdr)
                        try
                        {
                            myConnection.Open();
                            rdr = myCommand.ExecuteReader();
                            if (rdr.HasRows)
                            {
                                while (rdr.Read())
                                {
                                    // For deleted rows 4 and 9 this builds "4,9,". The TrimEnd
                                    // below turns it into "4,9".
                                    val = val + rdr.GetValue(0).ToString() + ",";
                                }
                            }
                            val = val.TrimEnd(',');
                        }

                        catch (Exception exep)
                        {
                            // Both catches use the "Error" prefix, which processDradaDorOverride
                            // checks with StartsWith to tell failures from ID lists.
                            val = "Error: " + exep.Message;
                        }
                        finally
                        {
                            if (rdr != null)
                            {
                                rdr.Close();
                                rdr.Dispose();
                            }
                            myConnection.Close();
                            myConnection.Dispose();
                            myCommand.Dispose();
                        }
                }
                catch (Exception exep)
                {
                    val = "Error: " + exep.Message;
                }
            }
            return val;
        }

        /// <summary>
        /// Same query and document shape as getOverrides, filtered on PointID instead. A negative
        /// id selects rows whose PointID is 0, and any other id selects rows with that PointID.
        /// </summary>
        public XDocument getOverridesByPointID(int id, string strDradaDorDbConn)
        {
            string strSql = "";
            if (id < 0)
            {
                strSql = "USE DradaDor "
                    + "SELECT ID, Description, UserID, StartTime, EndTime, PointID, SeriesID "
                    + "FROM Overrides WHERE PointID = 0";
            }
            else
            {
                strSql = "USE DradaDor "
                    + "SELECT ID, Description, UserID, StartTime, EndTime, PointID, SeriesID "
                    + "FROM Overrides WHERE PointID = " + id;
            }

            SqlDataReader tblReader = null;
            XDocument retObj = new XDocument();
            XElement err = new XElement("err");
            retObj = XDocument.Parse("<obj href='http://inetsupevisor/schedule'/>");

            using (SqlConnection myConnection = new SqlConnection())
            {
                myConnection.ConnectionString = strDradaDorDbConn;
                SqlCommand myCommand = new SqlCommand(strSql, myConnection);
                try
                {
                    myConnection.Open();
                    // As in getOverrides, a failure here leaves tblReader null, so the next block
                    // also adds an Error2 element.
                    tblReader = myCommand.ExecuteReader();
                }
                catch (Exception exep)
                {
                    err = new XElement("err", new XAttribute("display", "Error1: "
                        + exep.Message
                        )
                    );
                    retObj.Document.Root.Add(err);
                }
                try

                {
                    // When no row matches, the root obj stays empty with no list and no err.
                    if (tblReader.HasRows)
                    {
                        //Write these to your xml
                        XElement list = new XElement("list"
                            , new XAttribute("name", "exception")
                            , new XAttribute("displayName", "Exceptions")
                        );

                        while (tblReader.Read())
                        {
                            // The element layout is identical to getOverrides, so callers can read
                            // both documents the same way.
                            XElement exc = new XElement("ref"
                                , new XAttribute("of", "/exception")
                                , new XAttribute("displayName", tblReader.GetValue(1).ToString())
                                , new XAttribute("name", tblReader.GetValue(0).ToString())
                                , new XElement("int"
                                    , new XAttribute("value", tblReader.GetValue(0).ToString())
                                    , new XAttribute("name", "ID")
                                )
                                , new XElement("str"
                                    , new XAttribute("value", tblReader.GetValue(1).ToString())
                                    , new XAttribute("name", "Description")
                                )
                                , new XElement("int"
                                   , new XAttribute("value", tblReader.GetValue(2).ToString())
                                   , new XAttribute("name", "UserID")
                                )
                                , new XElement("abstime"
                                    , new XAttribute("value", tblReader.GetValue(3).ToString())
                                    , new XAttribute("name", "StartTime")
                                )
                                , new XElement("abstime"
                                    , new XAttribute("value", tblReader.GetValue(4).ToString())
                                    , new XAttribute("name", "EndTime")
                                )
                                , new XElement("int"
                                    , new XAttribute("value", tblReader.GetValue(5).ToString())
                                    , new XAttribute("name", "PointID")
                                )
                                , new XElement("int"
                                    , new XAttribute("value", tblReader.GetValue(6).ToString())
                                    , new XAttribute("name", "SeriesID")
                                )
                            );

                            list.Add(exc);

                        }
                        retObj.Document.Root.Add(list);
                    }
                }
                catch (Exception exep)
                {
                    err = new XElement("err", new XAttribute("display", "Error2: "
                        + exep.Message
                        )
                    );
                    retObj.Document.Root.Add(err);
                }
                finally
                {
                    // Disposal errors are swallowed so the returned document is not replaced by an
                    // exception.
                    try
                    {
                        if (tblReader != null)
                            tblReader.Dispose();
                        myCommand.Dispose();
                        myConnection.Dispose();
                    }
                    catch
                    {
                    }
                }
            }


            return retObj;
        }

    }
}
