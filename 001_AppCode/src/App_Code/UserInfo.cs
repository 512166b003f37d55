using System;
using System.Web;
using System.Web.Services;

/// <summary>
/// The logged-in user of the schedule editor, from the session that the login set.
/// </summary>
public class UserInfo : System.Web.Services.WebService
{
    public bool hasAccessToSchedules;
    public string userName = "";
    public string userId = "";
    public string ipAddress = "";

    public UserInfo()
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

        if (Session["AG_AllowSchedules"] != null)
        {
            try
            {
                hasAccessToSchedules = Convert.ToBoolean(Session["AG_AllowSchedules"].ToString());
            }
            catch
            {
                hasAccessToSchedules = false;
            }
        }
        else
            hasAccessToSchedules = false;
    }
}
