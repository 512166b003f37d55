-- The Quest database of the dedicated-services patch (T-SQL as it runs on SQL Server; the SQL Server stand-in creates it from this file).
CREATE TABLE Sites (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    LogicName nvarchar(100) NULL,
    ReviewAlarmFlag bit NULL DEFAULT 0
)
GO
CREATE TABLE TrendSchedule (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    StartTime datetime NULL,
    EndTime datetime NULL,
    Interval int NULL,
    Sun bit NULL DEFAULT 0,
    Mon bit NULL DEFAULT 0,
    Tue bit NULL DEFAULT 0,
    Wed bit NULL DEFAULT 0,
    Thu bit NULL DEFAULT 0,
    Fri bit NULL DEFAULT 0,
    Sat bit NULL DEFAULT 0
)
GO
CREATE TABLE LocalPorts (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PortName nvarchar(100) NULL,
    Baud int NULL,
    DataBits int NULL,
    Parity nvarchar(10) NULL,
    StopBits nvarchar(10) NULL,
    Modem bit NULL,
    ModemString nvarchar(255) NULL,
    GatType int NULL,
    LocalPhone nvarchar(50) NULL,
    InOnly bit NULL,
    OutOnly bit NULL,
    DisableFlag bit NULL
)
GO
