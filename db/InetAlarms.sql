-- The InetAlarms database (T-SQL as it runs on SQL Server; the SQL Server stand-in creates it from this file).
CREATE TABLE Alarms (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PointValue nvarchar(50) NULL,
    PointTimeStamp datetime NULL,
    PointLogicName nvarchar(100) NULL,
    PointID int NULL,
    AlarmDescription nvarchar(255) NULL,
    Status nvarchar(50) NULL,
    Severity int NULL,
    PointName nvarchar(100) NULL,
    EngUnits nvarchar(50) NULL,
    AlarmClass nvarchar(50) NULL
)
GO
