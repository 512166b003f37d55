-- The InetLogs database (T-SQL as it runs on SQL Server; the SQL Server stand-in creates it from this file).
CREATE TABLE Logs (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EventTime datetime NULL,
    Message nvarchar(max) NULL,
    Source nvarchar(100) NULL,
    UserID int NULL,
    Application nvarchar(100) NULL,
    IpAddress nvarchar(50) NULL
)
GO
