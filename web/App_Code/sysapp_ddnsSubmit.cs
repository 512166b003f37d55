using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using QGenerics;


public class sysapp_ddnsSubmit : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        string _custid = "";
        string _jobid = "";
        string _siteDescription = "";
        QGenerics.qGenerics _myHelpers = new QGenerics.qGenerics();
        string userHost1 = "";
        string userIp1 = "";

        _custid = Request.Params["CustID"];
        _jobid = Request.Params["JobID"];
        _siteDescription = Request.Params["SiteName"];
        userIp1 = Request.UserHostAddress;

        userHost1 = Request.UserHostName;


        if ((_custid != null && _jobid != null))
        {

            int _rowT = 0;
            using (SqlConnection conn = new SqlConnection(System.Configuration.ConfigurationManager.AppSettings["connDradaDor"]))
            {
                SqlCommand cmdTitle = null;
                try
                {

                    string strSQLDDNS = null;
                    if (userIp1.StartsWith("127.0.0.1") || userIp1.StartsWith("192.168.") || System.Text.RegularExpressions.Regex.IsMatch(userIp1, @"^172\.(1[6-9]|2[0-9]|3[01])\.") || userIp1.StartsWith("10."))
                    {
                        strSQLDDNS = "Use DradaDor UPDATE DDNS Set EventTime = @eventTime,IpAddressPrivate = @userIp,UrlDescription1=@UrlDescription1 WHERE JobID = @JobID and CustomerID = @CustomerID";
                    }
                    else
                    {
                        strSQLDDNS = "Use DradaDor UPDATE DDNS Set EventTime = @eventTime,IpAddressPublic = @userIp,UrlDescription1=@UrlDescription1 WHERE JobID = @JobID and CustomerID = @CustomerID";
                    }
                    String dtNow = DateTime.UtcNow.ToString("M/d/yyyy hh:mm tt");
                    cmdTitle = new SqlCommand(strSQLDDNS, conn);
                    cmdTitle.Parameters.Clear();
                    cmdTitle.Parameters.Add(new SqlParameter("@JobID", _jobid));
                    cmdTitle.Parameters.Add(new SqlParameter("@CustomerID", _custid));
                    cmdTitle.Parameters.Add(new SqlParameter("@UrlDescription1", _siteDescription));
                    cmdTitle.Parameters.Add(new SqlParameter("@userIp", userIp1));
                    cmdTitle.Parameters.Add(new SqlParameter("@eventTime", dtNow));
                    conn.Open();
                    _rowT = cmdTitle.ExecuteNonQuery();
                }
                catch 
                {
                }
                finally
                {
                    cmdTitle.Dispose();
                    if (conn.State != ConnectionState.Closed) { conn.Close(); }
                    conn.Dispose();
                }

            }

            Response.Write(_rowT + "okIP:" + userIp1);

        }//IF cust jobid
        else
        {
            Response.Write("IP:" + userIp1);
        }
    }//page load

}
