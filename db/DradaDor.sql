-- The DradaDor database (T-SQL as it runs on SQL Server; the SQL Server stand-in creates it from this file).
CREATE TABLE Points (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    LonChannelName nvarchar(100) NULL,
    LonDeviceName nvarchar(100) NULL,
    LonFbName nvarchar(100) NULL,
    LonVariableIndex int NULL,
    LonPointName nvarchar(100) NULL,
    LonConfigProp nvarchar(100) NULL,
    NvProgrammaticName nvarchar(100) NULL,
    NvType nvarchar(100) NULL,
    TimeZoneId nvarchar(100) NULL,
    LonIsDigital bit NULL,
    LogicName nvarchar(100) NULL,
    PointValue nvarchar(50) NULL,
    LonDigON nvarchar(50) NULL,
    LonDigOFF nvarchar(50) NULL,
    PointAlarmLow float NULL,
    PointAlarmHigh float NULL,
    PointWarningLow float NULL,
    PointWarningHigh float NULL,
    PointIsAlarm bit NULL,
    PointAlarmDigOn nvarchar(50) NULL,
    PointAlarmDigOff nvarchar(50) NULL,
    PointAlarmInterval int NULL,
    PointAlarmLastTime datetime NULL,
    PointAlarmDescription nvarchar(255) NULL,
    PointAlarmNotify bit NULL,
    IsTrendable bit NULL,
    TrendInterval int NULL,
    LogicCampus nvarchar(100) NULL,
    LogicBuilding nvarchar(100) NULL,
    LogicFloor nvarchar(100) NULL,
    LogicGroup nvarchar(100) NULL,
    LogicGroupDetail nvarchar(100) NULL,
    UpdateRequest bit NULL,
    OverrideValue nvarchar(50) NULL,
    OverrideRequest bit NULL,
    ContOverride bit NULL,
    ReleaseOverrideRequest bit NULL,
    PointStatus nvarchar(50) NULL,
    UpdateRequestTime datetime NULL,
    UpdateDeliveredTime datetime NULL,
    UpdateType int NULL,
    Cmd int NULL,
    Schedule int NULL,
    Description nvarchar(255) NULL,
    EnableScheduling bit NULL,
    Schedule1ID int NULL DEFAULT 0,
    Schedule2ID int NULL DEFAULT 0,
    Schedule3ID int NULL DEFAULT 0,
    Schedule4ID int NULL DEFAULT 0,
    Schedule5ID int NULL DEFAULT 0,
    Schedule6ID int NULL DEFAULT 0,
    Schedule7ID int NULL DEFAULT 0,
    Schedule8ID int NULL DEFAULT 0,
    Schedule9ID int NULL DEFAULT 0,
    Schedule10ID int NULL DEFAULT 0,
    Schedule11ID int NULL DEFAULT 0,
    Schedule12ID int NULL DEFAULT 0,
    Schedule13ID int NULL DEFAULT 0,
    Schedule14ID int NULL DEFAULT 0,
    Schedule15ID int NULL DEFAULT 0,
    GatDirection int NULL,
    GatType nvarchar(10) NULL,
    GatCrossoverPoint int NULL,
    GatStr1 nvarchar(255) NULL,
    GatStr2 nvarchar(255) NULL,
    GatStr3 nvarchar(255) NULL,
    GatStr4 nvarchar(255) NULL,
    GatStr5 nvarchar(255) NULL,
    GatStr6 nvarchar(255) NULL,
    GatStr7 nvarchar(255) NULL,
    GatStr8 nvarchar(255) NULL,
    GatStr9 nvarchar(255) NULL,
    GatStr10 nvarchar(255) NULL,
    GatStr11 nvarchar(255) NULL,
    GatStr12 nvarchar(255) NULL,
    GatStr13 nvarchar(255) NULL,
    GatInt1 int NULL,
    GatInt2 int NULL,
    GatInt3 int NULL,
    GatInt4 int NULL,
    GatBool1 bit NULL,
    GatBool2 bit NULL,
    GatBool3 bit NULL,
    GatBool4 bit NULL,
    GatBool5 bit NULL,
    PointAlarmLevel int NULL,
    IsInetTEAM bit NULL,
    UseCOV bit NULL,
    COV float NULL,
    SiteID int NULL,
    SitePointID int NULL,
    IsArchivable bit NULL,
    IsActive bit NULL,
    EngUnits nvarchar(50) NULL,
    ReadArgs nvarchar(255) NULL,
    WriteArgs nvarchar(255) NULL,
    PointAlarmInterlock1 nvarchar(100) NULL,
    PointAlarmInterlockTimeStamp1 datetime NULL,
    PointAlarmInterlock2 nvarchar(100) NULL,
    PointAlarmInterlockTimeStamp2 datetime NULL,
    PointAlarmInterlock3 nvarchar(100) NULL,
    PointAlarmInterlockTimeStamp3 datetime NULL
)
GO

CREATE TABLE Devices (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(100) NULL,
    Location nvarchar(100) NULL,
    DeviceType nvarchar(20) NULL,
    AddressChannelName nvarchar(100) NULL,
    AddressDeviceName nvarchar(100) NULL,
    AddressChannelHandle int NULL,
    AddressDeviceHandle int NULL,
    ProgramId nvarchar(50) NULL,
    DeviceXmlDefinition xml NULL
)
GO
CREATE TABLE Config (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PropertyName nvarchar(100) NULL,
    PropertyValue nvarchar(255) NULL
)
GO
CREATE TABLE Settings (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PropertyName nvarchar(100) NULL,
    PropertyXmlValue xml NULL,
    PropertyDataType nvarchar(20) NULL,
    MfgId int NULL,
    ProductId int NULL
)
GO
CREATE TABLE WebUsers (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    UserName nvarchar(50) NULL,
    Password nvarchar(100) NULL,
    AccessLevel int NULL,
    AuthorizedPoints nvarchar(255) NULL,
    Email nvarchar(100) NULL,
    Fax nvarchar(50) NULL,
    ReceiveAlarmsLevelGT int NULL,
    ReceiveAlarmsLevelLT int NULL,
    AllowOverrides bit NULL,
    AllowTrends bit NULL,
    AllowAlarms bit NULL,
    AllowSchedules bit NULL,
    AllowAlarmDelivery bit NULL,
    AllowAlarmsStartTime datetime NULL,
    AllowAlarmEndTime datetime NULL,
    AllowPointEdit bit NULL,
    AllowDesktop bit NULL,
    AlarmEmailVerbose bit NULL,
    AllowEditUsers bit NULL,
    TreeFileName nvarchar(100) NULL
)
GO
CREATE TABLE DDNS (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EventTime datetime NULL,
    IpAddressPrivate nvarchar(100) NULL,
    IpAddressPublic nvarchar(100) NULL,
    JobID int NULL,
    CustomerID int NULL,
    URL1 nvarchar(255) NULL,
    URLDescription1 nvarchar(255) NULL,
    URL2 nvarchar(255) NULL,
    URLDescription2 nvarchar(255) NULL,
    URL3 nvarchar(255) NULL,
    URLDescription3 nvarchar(255) NULL,
    URL4 nvarchar(255) NULL,
    URLDescription4 nvarchar(255) NULL,
    InetAdminPassword nvarchar(100) NULL,
    EnableGetTrends bit NULL,
    EnableGetAlarms bit NULL,
    UseInternalSlaveIP bit NULL
)
GO
CREATE TABLE Schedules (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Description nvarchar(255) NULL,
    SiteID int NULL DEFAULT 1,
    SiteScheduleID int NULL DEFAULT 0,
    StartDateTime datetime NULL,
    EndDateTime datetime NULL,
    SeriesID int NULL DEFAULT -1,
    IsHoliday bit NULL DEFAULT 0,
    IsActive bit NULL DEFAULT 1,
    EveryMo bit NULL DEFAULT 0,
    EveryTu bit NULL DEFAULT 0,
    EveryWe bit NULL DEFAULT 0,
    EveryTh bit NULL DEFAULT 0,
    EveryFr bit NULL DEFAULT 0,
    EverySa bit NULL DEFAULT 0,
    EverySu bit NULL DEFAULT 0
)
GO
CREATE TABLE Holidays (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    HolidayName nvarchar(255) NULL,
    HolidayDate datetime NULL,
    StartDate datetime NULL,
    EndDate datetime NULL,
    SeriesID int NULL DEFAULT -1
)
GO
CREATE TABLE Overrides (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Description nvarchar(255) NULL,
    UserID int NULL DEFAULT 0,
    StartTime datetime NULL,
    EndTime datetime NULL,
    PointID int NULL DEFAULT 0,
    SeriesID int NULL DEFAULT -1
)
GO
CREATE TABLE TrendViews (
    ID int IDENTITY(1,1) NOT NULL,
    Name nvarchar(100) NULL,
    WebUser int NOT NULL,
    ViewDefinition xml NULL
)
GO
-- The administrator of a fresh install: user admin, password admin (change it at the first login).
INSERT INTO WebUsers (UserName, Password, AccessLevel, AuthorizedPoints, Email, Fax, ReceiveAlarmsLevelGT, ReceiveAlarmsLevelLT,
    AllowOverrides, AllowTrends, AllowAlarms, AllowSchedules, AllowAlarmDelivery, AllowAlarmsStartTime, AllowAlarmEndTime,
    AllowPointEdit, AllowDesktop, AlarmEmailVerbose, AllowEditUsers, TreeFileName)
VALUES ('admin', 'PPIZsHJklr8u38lyk6ol5Grs2yLZQchcDkm8A6oj7tY=', 100, '*', '', '', 80, 80, 'True', 'True', 'True', 'True', 'True', '1/1/1901 12:00:00 AM', '1/1/2079 11:59:00 PM',
    'True', 'True', 'False', 'True', 'QTreeNodes.xml')
GO
INSERT INTO Config (PropertyName, PropertyValue) VALUES ('SiteName', 'INET')
GO
INSERT INTO Config (PropertyName, PropertyValue) VALUES ('Trend0Interval', '15')
GO
INSERT INTO Config (PropertyName, PropertyValue) VALUES ('UpdateDeviceDefinitions', '0')
GO
