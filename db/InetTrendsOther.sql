-- The InetTrendsOther (the trends of other sites) database (T-SQL as it runs on SQL Server; the SQL Server stand-in creates it from this file).
CREATE TABLE Trends (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PointID int NULL,
    LogicName nvarchar(100) NULL,
    PointValue float NULL,
    TimeStamp datetime NULL,
    SiteID int NULL DEFAULT 1,
    SiteSampleID int NULL,
    IsArchived bit NULL DEFAULT 0
)
GO
