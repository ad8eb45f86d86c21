IF OBJECT_ID(N'belnetia.Clients') IS NULL
CREATE TABLE belnetia.Clients (
    Id numeric(26,0) NOT NULL PRIMARY KEY,
    PartitionId numeric(26,0),
    PortalId uniqueidentifier,
    StatusId int,
    Status nvarchar(max),
    InstallDate datetime,
    StatusUpdateDate datetime DEFAULT (getutcdate()),
    LastStatusDate datetime,
    ThreatCount int,
    InstanceMID nvarchar(250),
    DeviceMID nvarchar(250)
)

IF OBJECT_ID(N'belnetia.ClientStatus') IS NULL
CREATE TABLE belnetia.ClientStatus (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    ClientId numeric(26,0),
    GroupGuid numeric(26,0),
    EventDate datetime,
    DaysRemaining int,
    ExpirationDate datetime,
    IsExpired int,
    ProtectionEnabled int,
    IDShieldEnabled int,
    PhishingShieldEnabled int,
    WebThreatShieldEnabled int,
    RootkitShieldEnabled int,
    USBShieldEnabled int,
    OfflineShieldEnabled int,
    FirewallEnabled int,
    RemediationEnabled int,
    LastScan datetime,
    LastScanDuration int,
    LastScanCount int,
    ScanCount int,
    ThreatsRemoved int,
    ActiveThreats int,
    NumBlockedURLs int,
    ScheduledScansEnabled int,
    ScheduledScanTime nvarchar(250),
    WasJustInfected int,
    Infected int,
    ThreatBlocked int,
    AttentionRequired int,
    UpdateTime datetime,
    InternalIP nvarchar(250),
    HostName nvarchar(250),
    Version nvarchar(250),
    Managed int,
    PolicyId nvarchar(250),
    PolicyName nvarchar(250),
    LatestThreat nvarchar(max),
    LastThreatSeen datetime,
    LastDeepScan datetime,
    InstanceMID nvarchar(250),
    DeviceMID nvarchar(250),
    DataStatus int
)

IF OBJECT_ID(N'belnetia.ThreatHistory') IS NULL
CREATE TABLE belnetia.ThreatHistory (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    ClientId numeric(26,0),
    EventTime datetime,
    FileName nvarchar(max),
    Infection nvarchar(max)
)

IF OBJECT_ID(N'belnetia.PortalInfo') IS NULL
CREATE TABLE belnetia.PortalInfo (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    PortalKey nvarchar(250),
    SiteId nvarchar(250),
    Name nvarchar(250),
    CreateDate datetime,
    PartitionId numeric(26,0),
    OrgId numeric(26,0),
    AutoInstall int,
    InstallType int,
    IsValid int
)

IF OBJECT_ID(N'belnetia.PortalApiSettings') IS NULL
CREATE TABLE belnetia.PortalApiSettings (
    PartitionId numeric(26,0) NOT NULL PRIMARY KEY,
    ClientId nvarchar(250),
    ClientSecret nvarchar(max),
    UserName nvarchar(max),
    Password nvarchar(max),
    ApiEnabled int,
    GsmKey nvarchar(250),
    ApiLastStatusCall datetime
)

IF OBJECT_ID(N'belnetia.PortalSsoSettings') IS NULL
CREATE TABLE belnetia.PortalSsoSettings (
    PridavexAdminId int NOT NULL PRIMARY KEY,
    UserName nvarchar(max),
    Password nvarchar(max),
    SsoEnabled int
)

IF OBJECT_ID(N'belnetia.ExclusionRules') IS NULL
CREATE TABLE belnetia.ExclusionRules (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    Name nvarchar(250),
    Description nvarchar(max),
    ViewId int,
    CreateDate datetime,
    ModifyDate datetime,
    ModifyUserId int,
    PartitionId numeric(26,0),
    IsActive int
)

IF OBJECT_ID(N'belnetia.AlertJobQueue') IS NULL
CREATE TABLE belnetia.AlertJobQueue (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    AgentGuid numeric(26,0),
    PartitionId numeric(26,0),
    AlertId int,
    CreateDate datetime,
    TemplateParameters nvarchar(max)
)

IF OBJECT_ID(N'belnetia.DuplicatedMidEndPoints') IS NULL
CREATE TABLE belnetia.DuplicatedMidEndPoints (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    EndpointAgentGuid numeric(26,0),
    PartitionId numeric(26,0),
    CreatedAlert int DEFAULT (0)
)

IF OBJECT_ID(N'belnetia.Notifications') IS NULL
CREATE TABLE belnetia.Notifications (
    KeyName nvarchar(250),
    KeyValue nvarchar(250),
    ExpireDate datetime,
    Message nvarchar(1000),
    Viewed int DEFAULT (0)
)

IF OBJECT_ID(N'belnetia.ConfigLogs') IS NULL
CREATE TABLE belnetia.ConfigLogs (
    PartitionId numeric(26,0),
    CreatedDateTime datetime,
    AdminId int,
    TableName nvarchar(250),
    OldValue nvarchar(max),
    NewValue nvarchar(max)
)

IF OBJECT_ID(N'belnetia.WrTempData') IS NULL
CREATE TABLE belnetia.WrTempData (
    Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TempName nvarchar(250),
    TempValue nvarchar(max),
    TempValue2 nvarchar(max),
    ExpireDate datetime,
    CreationDate datetime DEFAULT (getutcdate()),
    PartitionId numeric(26,0)
)

IF OBJECT_ID(N'belnetia.AppConfig') IS NULL
CREATE TABLE belnetia.AppConfig (
    KeyId nvarchar(250) NOT NULL PRIMARY KEY,
    Value nvarchar(max)
)

IF OBJECT_ID(N'belnetia.LastAlerts') IS NULL
CREATE TABLE belnetia.LastAlerts (
    AgentGuid numeric(26,0),
    AlertId int,
    PartitionId numeric(26,0),
    AlertDateTime datetime
)

IF OBJECT_ID(N'belnetia.MonitorAlerts') IS NULL
CREATE TABLE belnetia.MonitorAlerts (
    EventDateTime datetime,
    AgentGuid numeric(26,0),
    PartitionId numeric(26,0),
    AlertId int,
    CreateAlarm bit,
    CreateTicket bit,
    CreateEmail bit,
    RunScript bit,
    ScriptId int,
    EmailAddresses nvarchar(max),
    AlertSubject nvarchar(max),
    AlertBody nvarchar(max)
)

IF OBJECT_ID(N'belnetia.MonitorAlertProfile') IS NULL
CREATE TABLE belnetia.MonitorAlertProfile (
    Id numeric(26,0) NOT NULL PRIMARY KEY,
    OwnerId int,
    ModifyUserId int,
    ShareType int,
    CreateDate datetime,
    ModifyDate datetime,
    CreateAlarm bit DEFAULT (0),
    CreateTicket bit DEFAULT (0),
    RunScript bit DEFAULT (0),
    ScriptId int DEFAULT (0),
    SendEmail bit DEFAULT (0),
    EmailAddresses nvarchar(max),
    ScriptMachineId numeric(26,0),
    PartitionId numeric(26,0),
    ModuleId int,
    ProfileName nvarchar(250)
)

IF OBJECT_ID(N'belnetia.MonitorAlertConfig') IS NULL
CREATE TABLE belnetia.MonitorAlertConfig (
    Id numeric(26,0) NOT NULL PRIMARY KEY,
    MonitorAlertProfileId numeric(26,0),
    InstallFailed bit DEFAULT (0),
    UninstallFailed bit DEFAULT (0),
    ActiveThreats bit DEFAULT (0),
    ScanRegistryFailed bit DEFAULT (0),
    BelnetiaUninstalled bit DEFAULT (0),
    MidCollision bit DEFAULT (0),
    UnityApiFailed bit DEFAULT (0),
    LicensesUsed bit DEFAULT (0),
    ActiveThreatsRearmMinutes int DEFAULT (0),
    ScanRegistryFailedRearmMinutes int DEFAULT (0),
    BelnetiaUninstalledRearmMinutes int DEFAULT (0),
    MidCollisionRearmMinutes int DEFAULT (0),
    UnityApiFailedRearmMinutes int DEFAULT (0),
    SystemAlertRearmMinutes int
)

IF OBJECT_ID(N'belnetia.RSession') IS NULL
CREATE TABLE belnetia.RSession (
    AdminId numeric(26,0) NOT NULL PRIMARY KEY,
    SessionId numeric(26,0),
    PartitionId numeric(26,0),
    FilterName nvarchar(max),
    FilterGroupId numeric(26,0),
    FilterViewId numeric(26,0),
    RowsPerPage int
)

IF OBJECT_ID(N'belnetia.AppAdminDefaults') IS NULL
CREATE TABLE belnetia.AppAdminDefaults (
    AdminId numeric(26,0) NOT NULL PRIMARY KEY,
    ThemeId int,
    ThemeSkinId int
)

IF OBJECT_ID(N'belnetia.AppAdminWebDefaults') IS NULL
CREATE TABLE belnetia.AppAdminWebDefaults (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    AdminId numeric(26,0),
    Application nvarchar(250),
    Page nvarchar(250),
    KeyName nvarchar(250),
    KeyValue nvarchar(max),
    PartitionId numeric(26,0)
)

IF OBJECT_ID(N'belnetia.DashboardStats') IS NULL
CREATE TABLE belnetia.DashboardStats (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    StatId int,
    EventTime datetime,
    Value int,
    PartitionId numeric(26,0),
    GroupGuid numeric(26,0)
)

IF OBJECT_ID(N'belnetia.ProductInfo') IS NULL
CREATE TABLE belnetia.ProductInfo (
    Id int,
    PartitionId numeric(26,0),
    KeyName nvarchar(250),
    KeyLic nvarchar(250),
    KeyType nvarchar(250),
    LatestVersion nvarchar(250),
    EffectiveDate datetime,
    ExpirationDate datetime,
    LicenseType int
)
