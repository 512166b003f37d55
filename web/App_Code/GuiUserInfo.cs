/*
 * Reads the client address and several session values into public fields when constructed, so
 * callers can check who is signed in and what they may edit. A missing session value gives an
 * empty name, an id of "0" or no edit permission, and accessLevel stays 0 when it is absent or not
 * a number.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Data.SqlClient;
using System.Web.SessionState;

/// <summary>
/// Summary description for GuiUserInfo
/// </summary>
public class GuiUserInfo : System.Web.Services.WebService
{
    public bool allowedAccess;
    public int accessLevel;
    public string userName = "";
    public string userId = "";
    public string ipAddress = "";

    public GuiUserInfo()
    {
        ipAddress = Context.Request.UserHostAddress.ToString();
        if (Session["MM_Username"] == null)
            userName = "";
        else
            userName = Session["MM_Username"].ToString();
        if (Session["AG_UserName"] == null)
            userId = "0";
        else
            userId = Session["AG_UserName"].ToString();

        if (Session["AG_AllowGuiEdit"] != null)
        {
            try
            {
                // Convert.ToBoolean accepts only "True" or "False" in any case; text such as "1"
                // throws, and the catch turns that into false.
                allowedAccess = Convert.ToBoolean(Session["AG_AllowGuiEdit"].ToString());
            }
            catch
            {
                allowedAccess = false;
            }
        }
        else
            allowedAccess = false;

        if (Session["MM_UserAuthorization"] != null)
        {
            try
            {
                // A non-numeric value throws here and is swallowed, leaving accessLevel at its
                // default 0.
                accessLevel = Convert.ToInt32(Session["MM_UserAuthorization"].ToString());
            }
            catch
            {
                
            }               
        }
    }
}
