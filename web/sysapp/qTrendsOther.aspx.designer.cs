// The controls that qTrendsOther.aspx declares (the designer part of the page class).

public partial class QTrendsOther
{
    protected global::System.Web.UI.WebControls.Calendar calStart;
    protected global::System.Web.UI.WebControls.Calendar calEnd;
    protected global::System.Web.UI.WebControls.DropDownList lstStartYear;
    protected global::System.Web.UI.WebControls.DropDownList lstEndYear;
    protected global::System.Web.UI.WebControls.DropDownList lstStartHour;
    protected global::System.Web.UI.WebControls.DropDownList lstEndHour;
    protected global::System.Web.UI.WebControls.ListBox lstPoints;
    protected global::System.Web.UI.WebControls.TextBox txtTimeOffset;
    protected global::System.Web.UI.WebControls.TextBox txtStatus;
    protected global::System.Web.UI.WebControls.GridView GridView1;
    protected global::System.Web.UI.WebControls.Button btnSearch;
}
