-- The InetReports database: banding reports (T-SQL as it runs on SQL Server; the SQL Server stand-in creates it from this file).
CREATE TABLE SFReportSortCriteria (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Description nvarchar(255) NULL,
    SFSortPoint int NULL,
    Interval int NULL,
    SortBandSize float NULL,
    AndOr int NULL
)
GO
CREATE TABLE SFPrimaryCriteriaGroup (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ReportID int NULL,
    GroupID int NULL,
    StatFunction int NULL,
    Description nvarchar(255) NULL
)
GO
CREATE TABLE SFPrimaryCriteria (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ReportID int NULL,
    GroupID int NULL,
    SFPointID int NULL
)
GO
CREATE TABLE SFSecondaryCriteria (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ReportID int NULL,
    SFPointID int NULL,
    LowLimit float NULL,
    LowLimitComparativeOperator int NULL,
    LowHighLimitDifference float NULL,
    HighLimitComparativeOperator int NULL,
    LowLimitPtID int NULL,
    HighLimitPtID int NULL
)
GO
CREATE TABLE SFDayStartStopCriteria (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ReportID int NULL,
    StartDayHrMinFactor int NULL,
    StartComparativeOperator int NULL,
    EndComparativeOperator int NULL,
    MinuteDifference int NULL
)
GO
CREATE TABLE SFDateRangeCriteria (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ReportID int NULL,
    StartDate datetime NULL,
    StartDateComparativeOperator int NULL,
    EndDate datetime NULL,
    EndDateComparativeOperator int NULL,
    RepeatType int NULL
)
GO
CREATE TABLE SFPointsList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PointID int NULL,
    FunctionType int NULL,
    PointTypeID int NULL,
    Description nvarchar(255) NULL,
    SiteID int NULL
)
GO
-- The report over its date range (the report's SFDateRangeCriteria row unless dates are given): first the report and
-- its sort point's samples, then one result per primary criteria group with the group's statistic over the trends of
-- its points (StatFunction 0 average, 1 minimum, 2 maximum, 3 sum).
CREATE PROCEDURE qGenerateBandingReport @RunReportID int, @TimeOffset int, @StartDate datetime = NULL, @EndDate datetime = NULL
AS
IF @StartDate IS NULL
    SELECT @StartDate = StartDate, @EndDate = EndDate FROM SFDateRangeCriteria WHERE ReportID = @RunReportID
SELECT r.ID AS ReportID, r.Description, @StartDate AS StartDate, @EndDate AS EndDate, r.SFSortPoint,
    COUNT(t.ID) AS SortPointSamples, AVG(t.PointValue) AS SortPointAverage
FROM SFReportSortCriteria r
LEFT JOIN InetTrends0.dbo.Trends t ON t.PointID = r.SFSortPoint AND DATEADD(hour, @TimeOffset, t.TimeStamp) BETWEEN @StartDate AND @EndDate
WHERE r.ID = @RunReportID
GROUP BY r.ID, r.Description, r.SFSortPoint
DECLARE @Group int
SELECT @Group = MIN(GroupID) FROM SFPrimaryCriteriaGroup WHERE ReportID = @RunReportID
WHILE @Group IS NOT NULL
BEGIN
    SELECT g.GroupID, g.Description, g.StatFunction, COUNT(t.ID) AS Samples,
        CASE g.StatFunction WHEN 1 THEN MIN(t.PointValue) WHEN 2 THEN MAX(t.PointValue) WHEN 3 THEN SUM(t.PointValue) ELSE AVG(t.PointValue) END AS Value
    FROM SFPrimaryCriteriaGroup g
    JOIN SFPrimaryCriteria c ON c.ReportID = g.ReportID AND c.GroupID = g.GroupID
    LEFT JOIN InetTrends0.dbo.Trends t ON t.PointID = c.SFPointID AND DATEADD(hour, @TimeOffset, t.TimeStamp) BETWEEN @StartDate AND @EndDate
    WHERE g.ReportID = @RunReportID AND g.GroupID = @Group
    GROUP BY g.GroupID, g.Description, g.StatFunction
    SELECT @Group = MIN(GroupID) FROM SFPrimaryCriteriaGroup WHERE ReportID = @RunReportID AND GroupID > @Group
END
GO
