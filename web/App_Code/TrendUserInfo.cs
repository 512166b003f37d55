/*
 * Builds a per-request snapshot of the caller's identity and trend permission from ASP.NET session
 * values. Missing values fall back to an empty name, id "0", no access and level 0.
 */
using System;

public class TrendUserInfo : System.Web.Services.WebService
{
    public bool allowedAccess;
    public int accessLevel;
    public string userName = "";
    public string userId = "";
    public string ipAddress = "";

    public TrendUserInfo()
    {

        ipAddress = Context.Request.UserHostAddress.ToString();

        if (Session["MM_Username"] == null)
        {
            userName = "";
        }
        else
        {
            userName = Session["MM_Username"].ToString();
        }
        if (Session["AG_UserName"] == null)
        {
            userId = "0";
        }
        else
        {
            userId = Session["AG_UserName"].ToString();
        }

        #region "Security Check"
        if (Session["AG_AllowTrends"] != null)
        {
            // Convert.ToBoolean accepts only "True" or "False" in any letter case, so any other
            // stored text throws and access stays denied.
            try { allowedAccess = Convert.ToBoolean(Session["AG_AllowTrends"].ToString()); }
            catch { allowedAccess = false; } //Security not granted
        }
        else { allowedAccess = false; } //Security fault or session expired
        #endregion

        if (Session["MM_UserAuthorization"] != null)
        {
            // A failed parse is swallowed, leaving accessLevel at its default of 0.
            try { accessLevel = Convert.ToInt32(Session["MM_UserAuthorization"].ToString()); }
            catch { };
        }
    }
}
