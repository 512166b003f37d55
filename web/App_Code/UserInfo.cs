using System;

/// <summary>
/// The logged-in user of the schedule editor, from the session that the login set.
/// </summary>
public class UserInfo : GuiUserInfo
{
    public bool hasAccessToSchedules;

    public UserInfo()
    {
        try
        {
            // A missing or non-boolean AG_AllowSchedules value leaves schedule access off instead
            // of throwing.
            hasAccessToSchedules = Session["AG_AllowSchedules"] != null && Convert.ToBoolean(Session["AG_AllowSchedules"].ToString());
        }
        catch
        {
            hasAccessToSchedules = false;
        }
    }
}
