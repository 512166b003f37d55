/*
 * Lets a user holding the trends permission pick a date range, hours and one or more points, then
 * queries the Trends table of a separate database and shows the rows in GridView1. Page_Load gates
 * entry on a session flag, fills the hour and year lists and the time offset on the first request,
 * and reads the log connection string on every request. The search button and grid sorting both
 * call loadTrends, which builds a parameterised query with one parameter per selected point, binds
 * the result and records the access through qGenerics.LogThis. Sort order reaches the query only
 * through the sortingBy field set during the same request.
 */
using System;
using System.Data;
using System.Configuration;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;


public partial class QTrendsOther : System.Web.UI.Page
{
    /// <summary>
    /// Connection string for the logging database, set in Page_Load on every request and passed to
    /// LogThis by loadTrends.
    /// </summary>
    public string strConnInetLogs;
    /// <summary>
    /// Column to order by; it is not kept across postbacks, so only a value set by
    /// GridView1_Sorting in the same request reaches loadTrends, and it is null after a plain
    /// search postback.
    /// </summary>
    public string sortingBy;

    protected void Page_Load(object sender, EventArgs e)
    {


        bool blnLetIn = false;

        try
        {
            // A missing session value converts to false, and a value that cannot convert lands in
            // the catch, so only a flag that converts to true lets the user stay.
            blnLetIn = Convert.ToBoolean(Session["AG_AllowTrends"]);
        }
        catch
        {
            blnLetIn = false;
        }

        if (!blnLetIn)
        {
            // Users without the trends flag are sent to the login page instead of this one.
            Server.Transfer("QLogin.aspx");
        }

        // Calculate time offset, relative to server 
        if (!Page.IsPostBack)
        {
            // Local time minus UTC gives the server's offset in hours, e.g. -5 for a server five
            // hours behind UTC; loadTrends reads it back from the text box and passes it to
            // DateAdd to shift the returned TimeStamp values.
            System.TimeSpan difference = System.DateTime.Now - System.DateTime.UtcNow;

            txtTimeOffset.Text = difference.TotalHours.ToString();
        }

        try
        {
            // Read on every request, postbacks included, because loadTrends needs it for logging;
            // the literal below is used only if this read throws.
            strConnInetLogs = System.Configuration.ConfigurationManager.AppSettings["connInetLogs"];
        }
        catch
        {
            strConnInetLogs = "data source=(Local);initial catalog=InetLogs;persist security info=False;user id=sa;pwd=YOUR_PASSWORD;packet size=4096;";
        }
        if (!Page.IsPostBack)
        {
            // Lists and calendars are filled only on the first request, not on postbacks.
            sortingBy = "";
            StuffHours();
            StuffYears();
        }

    }

    /// <summary>
    /// Fills both year lists with eleven entries, from the current year Y down to Y-10, newest
    /// first, and selects today in both calendars so the default range is a single day.
    /// </summary>
    protected void StuffYears()
    {
        int intYear;

        intYear = System.DateTime.Now.Year;

        this.lstStartYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstStartYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstStartYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstStartYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstStartYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstStartYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstStartYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstStartYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstStartYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstStartYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstStartYear.Items.Add(Convert.ToString(intYear));

        // Restarts from the current year so the end list matches the start list entry for entry.
        intYear = System.DateTime.Now.Year;

        this.lstEndYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstEndYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstEndYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstEndYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstEndYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstEndYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstEndYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstEndYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstEndYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstEndYear.Items.Add(Convert.ToString(intYear));
        intYear = intYear - 1;
        this.lstEndYear.Items.Add(Convert.ToString(intYear));

        this.calStart.SelectedDate = System.DateTime.Now;
        this.calEnd.SelectedDate = System.DateTime.Now;

    }

    /// <summary>
    /// Fills both hour lists with the same 25 labels: 00:01 AM, each whole hour from 01:00 AM to
    /// 11:00 PM, and 11:59 PM. loadTrends appends the chosen label to the date, so each entry must
    /// stay a time string the database can parse.
    /// </summary>
    protected void StuffHours()
    {

        this.lstStartHour.Items.Add("00:01 AM");
        this.lstStartHour.Items.Add("01:00 AM");
        this.lstStartHour.Items.Add("02:00 AM");
        this.lstStartHour.Items.Add("03:00 AM");
        this.lstStartHour.Items.Add("04:00 AM");
        this.lstStartHour.Items.Add("05:00 AM");
        this.lstStartHour.Items.Add("06:00 AM");
        this.lstStartHour.Items.Add("07:00 AM");
        this.lstStartHour.Items.Add("08:00 AM");
        this.lstStartHour.Items.Add("09:00 AM");
        this.lstStartHour.Items.Add("10:00 AM");
        this.lstStartHour.Items.Add("11:00 AM");
        this.lstStartHour.Items.Add("12:00 PM");
        this.lstStartHour.Items.Add("01:00 PM");
        this.lstStartHour.Items.Add("02:00 PM");
        this.lstStartHour.Items.Add("03:00 PM");
        this.lstStartHour.Items.Add("04:00 PM");
        this.lstStartHour.Items.Add("05:00 PM");
        this.lstStartHour.Items.Add("06:00 PM");
        this.lstStartHour.Items.Add("07:00 PM");
        this.lstStartHour.Items.Add("08:00 PM");
        this.lstStartHour.Items.Add("09:00 PM");
        this.lstStartHour.Items.Add("10:00 PM");
        this.lstStartHour.Items.Add("11:00 PM");
        this.lstStartHour.Items.Add("11:59 PM");

        // Index 0 is 00:01 AM, the earliest start.
        this.lstStartHour.SelectedIndex = 0;

        this.lstEndHour.Items.Add("00:01 AM");
        this.lstEndHour.Items.Add("01:00 AM");
        this.lstEndHour.Items.Add("02:00 AM");
        this.lstEndHour.Items.Add("03:00 AM");
        this.lstEndHour.Items.Add("04:00 AM");
        this.lstEndHour.Items.Add("05:00 AM");
        this.lstEndHour.Items.Add("06:00 AM");
        this.lstEndHour.Items.Add("07:00 AM");
        this.lstEndHour.Items.Add("08:00 AM");
        this.lstEndHour.Items.Add("09:00 AM");
        this.lstEndHour.Items.Add("10:00 AM");
        this.lstEndHour.Items.Add("11:00 AM");
        this.lstEndHour.Items.Add("12:00 PM");
        this.lstEndHour.Items.Add("01:00 PM");
        this.lstEndHour.Items.Add("02:00 PM");
        this.lstEndHour.Items.Add("03:00 PM");
        this.lstEndHour.Items.Add("04:00 PM");
        this.lstEndHour.Items.Add("05:00 PM");
        this.lstEndHour.Items.Add("06:00 PM");
        this.lstEndHour.Items.Add("07:00 PM");
        this.lstEndHour.Items.Add("08:00 PM");
        this.lstEndHour.Items.Add("09:00 PM");
        this.lstEndHour.Items.Add("10:00 PM");
        this.lstEndHour.Items.Add("11:00 PM");
        this.lstEndHour.Items.Add("11:59 PM");
        // Index 24 is the last entry, 11:59 PM, so start and end default to nearly the whole
        // selected day.
        this.lstEndHour.SelectedIndex = 24;


    }

    /// <summary>
    /// Returns the session's authorization level as an int, or -1 when MM_UserAuthorization is
    /// missing or cannot be converted, so -1 stands for no usable login.
    /// </summary>
    protected int CheckLogInLevel()
    {

        if (Session["MM_UserAuthorization"] == null)
        {
            return -1;
        }
        int intSession;
        try
        {
            intSession = Convert.ToInt32(Session["MM_UserAuthorization"]);
        }
        catch
        {
            return -1;
        }



        return intSession;

    }

    protected void lstStartYear_SelectedIndexChanged(object sender, EventArgs e)
    {

        string strDate;
        // Keeps today's month and day but swaps in the chosen year, e.g. month 3, day 14 and year
        // Y give "3/14/Y"; Convert.ToDateTime parses it under the current culture.
        strDate = Convert.ToString(System.DateTime.Now.Month) + "/" + Convert.ToString(System.DateTime.Now.Day) + "/" + Convert.ToString(this.lstStartYear.SelectedValue);
        calStart.SelectedDate = Convert.ToDateTime(strDate);
        // VisibleDate moves the calendar display to the new month and year, not just its
        // selection.
        calStart.VisibleDate = Convert.ToDateTime(strDate);
    }

    protected void lstEndYear_SelectedIndexChanged(object sender, EventArgs e)
    {
        string strDate;

        // Same rebuild as for the start year, applied to the end calendar.
        strDate = Convert.ToString(System.DateTime.Now.Month) + "/" + Convert.ToString(System.DateTime.Now.Day) + "/" + Convert.ToString(this.lstEndYear.SelectedValue);

        calEnd.SelectedDate = Convert.ToDateTime(strDate);
        calEnd.VisibleDate = Convert.ToDateTime(strDate);
    }

    protected void GridView1_Sorting(object sender, GridViewSortEventArgs e)
    {
        // Only these column names are accepted and anything else clears sortingBy, so the ORDER BY
        // clause built in loadTrends only ever holds one of these fixed names.
        switch (e.SortExpression)
        {
            case "PointValue":
                sortingBy = "PointValue";
                break;
            case "LogicName":
                sortingBy = "LogicName";
                break;
            case "PointID":
                sortingBy = "PointID";
                break;
            case "ID":
                sortingBy = "ID";
                break;
            case "TimeStamp":
                sortingBy = "TimeStamp";
                break;
            case "SiteID":
                sortingBy = "SiteID";
                break;
            case "SiteSampleID":
                sortingBy = "SiteSampleID";
                break;
            case "IsArchived":
                sortingBy = "IsArchived";
                break;
            default:
                sortingBy = "";
                break;

        }

        // Sorting re-queries the database; the order applies to this response only, since
        // sortingBy is not saved.
        loadTrends();
    }

    protected void btnSearch_Click(object sender, EventArgs e)
    {
        // A plain search runs with sortingBy null, so no ORDER BY is added.
        loadTrends();
    }

    protected void loadTrends()
    {

        string strConnArchived;
        try
        {
            // Connection string for the trends database; the catch writes the exception to
            // txtStatus and falls back to the literal below.
            strConnArchived = System.Configuration.ConfigurationManager.AppSettings["connInetTrendsOther"];
        }
        catch (Exception ex)
        {
            this.txtStatus.Text = "\nError in Web.Config: " + ex.ToString();
            
            strConnArchived = "data source=(Local);initial catalog=InetTrendsOther;persist security info=False;user id=sa;pwd=YOUR_PASSWORD;packet size=4096;";
        }

        string strStartDateRange;
        string strFinishDateRange;

        string strSQL;

        // Builds strings like "3/14/Y 01:00 AM" from the calendar date and the hour label; they
        // are sent as parameters and converted by the database.
        strStartDateRange = this.calStart.SelectedDate.Month.ToString() + "/" + this.calStart.SelectedDate.Day.ToString() + "/" + this.calStart.SelectedDate.Year.ToString() + " " + this.lstStartHour.SelectedValue;
        strFinishDateRange = this.calEnd.SelectedDate.Month.ToString() + "/" + this.calEnd.SelectedDate.Day.ToString() + "/" + this.calEnd.SelectedDate.Year.ToString() + " " + this.lstEndHour.SelectedValue;

        double timeOffset;
        // An unparsable offset leaves timeOffset at 0, so timestamps come back unshifted.
        double.TryParse(this.txtTimeOffset.Text, out timeOffset);

         // Ends with an open "(( " that the point loop extends; the strict > and < exclude rows
         // stamped exactly at either boundary.
         strSQL = "USE InetTrendsOther SELECT PointID, LogicName, PointValue, DateAdd(Hour,@TimeOffset,TimeStamp) as TimeStamp,  SiteID,ID " +
            " FROM Trends WHERE  (([TimeStamp] > @StartDate) AND ([TimeStamp] < @EndDate)) AND (( ";

        ArrayList pointValues = new ArrayList();

        foreach (System.Web.UI.WebControls.ListItem myItem in lstPoints.Items)
        {
            if (myItem.Selected)
            {
                // Each selected point adds a numbered placeholder, @Point0, @Point1 and so on,
                // matching its index in pointValues, so the parameter loop binds values in the
                // same order.
                strSQL = strSQL + "PointID = @Point" + pointValues.Count.ToString() + ") or (";
                pointValues.Add(myItem.Value);

            }

        }

        // Drops the trailing "or (" and closes the group: with two points "(( PointID = @Point0)
        // or (PointID = @Point1) or (" becomes "(( PointID = @Point0) or (PointID = @Point1) )".
        // With no point selected the trim leaves "AND)", which the database rejects.
        strSQL = strSQL.Substring(0, strSQL.Length - 4);
        strSQL = strSQL + ")";

        // Length > 1 skips both null and empty; every accepted column name is at least two
        // characters long.
        if (sortingBy != null && sortingBy.Length > 1)
        {
            // Descending order, e.g. newest TimeStamp first.
            strSQL = strSQL + " ORDER BY " + sortingBy + " DESC";
        }



        SqlDataAdapter myDataAdapter = new SqlDataAdapter(strSQL, strConnArchived );
        // Offset, date bounds and point IDs all go in as parameters; only the fixed SELECT text
        // and the checked column name are concatenated.
        myDataAdapter.SelectCommand.Parameters.AddWithValue("@TimeOffset", timeOffset);
        myDataAdapter.SelectCommand.Parameters.AddWithValue("@StartDate", strStartDateRange);
        myDataAdapter.SelectCommand.Parameters.AddWithValue("@EndDate", strFinishDateRange);
        for (int pointIndex = 0; pointIndex < pointValues.Count; pointIndex++)
        {
            myDataAdapter.SelectCommand.Parameters.AddWithValue("@Point" + pointIndex.ToString(), pointValues[pointIndex]);
        }
        DataSet myDataSet = new DataSet();

        try
        {
            // A failed query leaves the DataSet without a Trends table and puts the error text in
            // txtStatus.
            myDataAdapter.Fill(myDataSet, "Trends");
        }
        catch (Exception ex)
        {
            this.txtStatus.Text = "\nError in DB access: " + ex.ToString();
        }

        GridView1.DataSource = myDataSet;
        GridView1.DataMember = "Trends";
        try
        {
            // Binding to a missing Trends table throws, so after a failed query the status is
            // replaced by the prompt to select a point.
            GridView1.DataBind();
        }
        catch
        {
            this.txtStatus.Text = "Select a point to trend first";
        }



        string takenBy;
        string takenByID;

        // Missing session values fall back to an empty name and user id "0".
        if (Session["MM_Username"] == null)
        {
            takenBy = "";
        }
        else
        {
            takenBy = Session["MM_Username"].ToString();
        }

        if (Session["AG_UserName"] == null)
        {
            takenByID = "0";
        }
        else
        {
            takenByID = Session["AG_UserName"].ToString();
        }

        QGenerics.qGenerics myGenerics;
        myGenerics = new QGenerics.qGenerics();

        // Logged after every search or sort, even when the query failed, with the UTC time, the
        // client address and the log connection read in Page_Load; AG_UserName must convert to a
        // 16-bit integer or Convert.ToInt16 throws here.
        myGenerics.LogThis(System.DateTime.UtcNow, takenBy + " reviewed Trend Data", "Trends", Convert.ToInt16(takenByID),"InetWeb", Request.UserHostAddress, strConnInetLogs);
 
    }
}
