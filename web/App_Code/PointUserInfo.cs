using System;
using System.Web.SessionState;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web.Services;

/// <summary>
/// Each instance copies the caller's address and session values into public fields once, when it is
/// constructed.
/// </summary>
public class PointUserInfo : System.Web.Services.WebService {

    public bool allowedAccess = false;
    public String userName = "";
    public String userId = "";
    public String ipAddress = "";

    public PointUserInfo () {
        ipAddress = Context.Request.UserHostAddress.ToString();

        if (Session["MM_Username"] == null)
            userName = "";
        else
            userName = Session["MM_Username"].ToString();
        // A missing AG_UserName entry leaves userId as "0", while a missing MM_Username entry
        // leaves userName as an empty string.
        if (Session["AG_UserName"] == null)
            userId = "0";
        else
            userId = Session["AG_UserName"].ToString();

        // If the session has no flag, allowedAccess stays false. A stored value whose text is not
        // "true" or "false" (in any case) makes Convert.ToBoolean throw.
        if (Session["AG_AllowPointEdit"] != null)
        {
            allowedAccess = Convert.ToBoolean(Session["AG_AllowPointEdit"].ToString());
        }
    }
}
