/*
 * Writes event rows to a Logs table, looks up a customer job's host in a DDNS table to build a
 * site URL, and sends messages to the trace listeners. Each database method opens and disposes its
 * own connection from the passed connection string, so calls share no state.
 */
using System;
using System.Data.SqlClient;

namespace QGenerics
{
    /// <summary>
    /// Helpers shared by the web services and pages: the event log, the enterprise site address and the trace output.
    /// </summary>
    public class qGenerics
    {
        public void LogThis(DateTime when, string message, string source, int userId, string application, string ip, string connString)
        {
            using (SqlConnection conn = new SqlConnection(connString))
            using (SqlCommand cmd = new SqlCommand("INSERT INTO Logs (EventTime, Message, Source, UserID, Application, IpAddress) VALUES (@when, @message, @source, @userId, @application, @ip)", conn))
            {
                cmd.Parameters.AddWithValue("@when", when);
                // Null text arguments are stored as empty strings.
                cmd.Parameters.AddWithValue("@message", message ?? "");
                cmd.Parameters.AddWithValue("@source", source ?? "");
                cmd.Parameters.AddWithValue("@userId", userId);
                cmd.Parameters.AddWithValue("@application", application ?? "");
                cmd.Parameters.AddWithValue("@ip", ip ?? "");
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public string GetHmiURL(int custId, int jobId, bool isPrivate, string connString)
        {
            using (SqlConnection conn = new SqlConnection(connString))
            using (SqlCommand cmd = new SqlCommand("USE DradaDor SELECT IpAddressPrivate, IpAddressPublic FROM DDNS WHERE CustomerID = @custId AND JobID = @jobId", conn))
            {
                cmd.Parameters.AddWithValue("@custId", custId);
                cmd.Parameters.AddWithValue("@jobId", jobId);
                conn.Open();
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    // No matching row gives an empty string rather than null; if several rows
                    // match, only the first is used.
                    if (!rdr.Read())
                        return "";
                    // Column 0 is IpAddressPrivate and 1 is IpAddressPublic, following the SELECT
                    // order; a database null becomes an empty host.
                    return "http://" + rdr.GetValue(isPrivate ? 0 : 1).ToString() + "/";
                }
            }
        }

        public void ws(string message, bool isError, string source)
        {
            // Errors get an "Error " prefix, giving "Error source: message".
            System.Diagnostics.Trace.WriteLine((isError ? "Error " : "") + source + ": " + message);
        }
    }
}
