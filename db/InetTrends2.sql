-- The InetTrends2 (an archive of the trends) database (T-SQL as it runs on SQL Server; the SQL Server stand-in creates it from this file).
CREATE TABLE TrendsArchive (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PointID int NULL,
    LogicName nvarchar(100) NULL,
    TimeStamp datetime NULL,
    SiteID int NULL DEFAULT 1,
    ValueAvg float NULL,
    ValueMin float NULL,
    ValueMax float NULL,
    ValueStdDev float NULL
)
GO
-- @PointID is a point's ID, or 'PointID,SiteID' as wsTrends hands them out
CREATE PROCEDURE qGroupByHour @PointID nvarchar(20), @StartDate datetime, @EndDate datetime, @TimeOffset int, @Precision int
AS
SELECT DATEPART(year, DATEADD(hour, @TimeOffset, TimeStamp)) AS [Year], DATEPART(month, DATEADD(hour, @TimeOffset, TimeStamp)) AS [Month], DATEPART(day, DATEADD(hour, @TimeOffset, TimeStamp)) AS [Day],
    DATEPART(hour, DATEADD(hour, @TimeOffset, TimeStamp)) AS [Hour], ROUND(AVG(ValueAvg), @Precision) AS PointValue
FROM TrendsArchive
WHERE CAST(@PointID AS nvarchar(20)) IN (CONCAT(PointID, ''), CONCAT(PointID, ',', SiteID)) AND DATEADD(hour, @TimeOffset, TimeStamp) >= @StartDate AND DATEADD(hour, @TimeOffset, TimeStamp) < DATEADD(day, 1, @EndDate)
GROUP BY DATEPART(year, DATEADD(hour, @TimeOffset, TimeStamp)), DATEPART(month, DATEADD(hour, @TimeOffset, TimeStamp)), DATEPART(day, DATEADD(hour, @TimeOffset, TimeStamp)), DATEPART(hour, DATEADD(hour, @TimeOffset, TimeStamp))
ORDER BY [Year], [Month], [Day], [Hour]
GO
CREATE PROCEDURE qGroupByDate @PointID nvarchar(20), @StartDate datetime, @EndDate datetime, @TimeOffset int, @Precision int
AS
SELECT DATEPART(year, DATEADD(hour, @TimeOffset, TimeStamp)) AS [Year], DATEPART(month, DATEADD(hour, @TimeOffset, TimeStamp)) AS [Month], DATEPART(day, DATEADD(hour, @TimeOffset, TimeStamp)) AS [Date],
    ROUND(AVG(ValueAvg), @Precision) AS PointValue
FROM TrendsArchive
WHERE CAST(@PointID AS nvarchar(20)) IN (CONCAT(PointID, ''), CONCAT(PointID, ',', SiteID)) AND DATEADD(hour, @TimeOffset, TimeStamp) >= @StartDate AND DATEADD(hour, @TimeOffset, TimeStamp) < DATEADD(day, 1, @EndDate)
GROUP BY DATEPART(year, DATEADD(hour, @TimeOffset, TimeStamp)), DATEPART(month, DATEADD(hour, @TimeOffset, TimeStamp)), DATEPART(day, DATEADD(hour, @TimeOffset, TimeStamp))
ORDER BY [Year], [Month], [Date]
GO
