/*
 * Reads agent audit data from SQL Server tables and returns it as typed result lists, either for
 * one agent or for a whole machine group. Each public method follows the same path. It builds one
 * decimal parameter and composes a SELECT whose filter depends on the type argument. It then fills
 * a DataTable through ADOGateway, projects each row into a model, and wraps the models with
 * Success and Total. Most table queries get their trailing WHERE or JOIN text from
 * GetAssetSqlWhere, while GetMachineAssetList builds its own filter. Every method catches its own
 * failures, logs them through the shared static logger, and returns a result flagged Success
 * false, so no exception reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Api.Models;
using Belnetia.Pridavex.Common;

namespace Belnetia.Pridavex.Api.Helpers
{
    /// <summary>
    /// Holds no instance state, since its one field is static. Any instance can serve any call, and
    /// the public methods need no particular call order.
    /// </summary>
    public class AuditHelper
    {
        /// <summary>
        /// One NLog logger for the class, shared by all instances. Each catch block writes its
        /// failure text here at Error level before returning the failed result.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets all machine agent assets by agent guid or machine group guid
        /// </summary>
        /// <param name="type">Asset type</param>
        /// <param name="id">Asset id</param>
        /// <returns><see cref="MachineAsset"/>Mechine Asset List<returns></returns>
        public MachineAssetList GetMachineAssetList(string type, decimal id)
        {
            // The whole body sits inside the try. A null type (NullReferenceException from
            // ToLower), a database error, or a conversion error raised while the rows are
            // projected all end in the catch below rather than at the caller.
            try
            {
                // The default filter selects machines by agent guid. Only a type equal to "group"
                // after ToLower switches to the group guid. For example, "Agent" gives " where
                // mt.agentGuid=@Id" and "GROUP" gives " where mt.machGroupGuid=@Id". string.Format
                // has no arguments here and only returns the literal text.
                string where = string.Format(" where mt.agentGuid=@Id");
                if (type.ToLower() == "group")
                    where = string.Format(" where mt.machGroupGuid=@Id");

                // The id travels as a decimal parameter and is not spliced into the SQL text. Both
                // filter variants refer to the same placeholder, so this single array serves
                // either branch.
                var parameters = new[]
                {
                    ADOGateway
                        .CreateParameter(
                            "@id",
                            DbType.Decimal,
                            id)
                };

                // The chosen filter lands at {0}, after all joins. The two LEFT OUTER JOINs keep a
                // machine that has no SMBIOS or IP row, and those columns then come back NULL. The
                // inner JOIN to dbo.users drops any machine that has no users row. groupId joins
                // machine and group name with a dot, so "pc01" and "sales" give "pc01.sales".
                // ISNULL turns a missing tzOffsetMin or agentInstGuid into 0.
                string sql = string.Format(
                    @"SELECT mt.machName + '.' + mt.groupName AS groupId, 
                        mt.agentGuid, 
                        mt.machName, 
                        mt.groupName,
                        mt.machGroupGuid, 
                        t2.manufacturer,    
                        t2.productName, 
                        t2.version, 
                        t2.sysSerialNumber, 
                        t2.chassisSerialNum, 
                        t2.chassisAssetTag, 
                        t2.extBusSpeed, 
                        t2.maxMemModSize, 
                        t2.memSlots, 
                        t2.chassisManuf, 
                        t2.chassisType, 
                        t2.chassisVer, 
                        t2.mbManf, 
                        t2.mbProduct, 
                        t2.mbVersion, 
                        t2.mbSerial, 
                        t3.computerName, 
                        t3.ipAddress, 
                        t3.subnetMask, 
                        t3.defaultGateway, 
                        t3.dnsServer1, 
                        t3.dnsServer2, 
                        t3.dnsServer3, 
                        t3.dnsServer4, 
                        t3.dhcpEnabled, 
                        t3.dhcpServer, 
                        t3.winsEnabled, 
                        t3.primaryWinsServer, 
                        t3.secondaryWinsServer, 
                        t3.connectionGatewayIp, 
                        t3.ipv6Address, 
                        t3.osType, 
                        t3.osInfo, 
                        t3.majorVersion, 
                        t3.minorVersion, 
                        t3.macAddr, 
                        t3.loginName, 
                        ISNULL(t4.tzOffsetMin, 0) AS timezoneOffset, 
                        ISNULL(t4.agentInstGuid, 0) AS agentInstGuid, 
                        mt.partitionId
                    FROM  dbo.machNameTab AS mt 
                    LEFT OUTER JOIN dbo.auditRsltSmbios AS t2 ON mt.agentGuid = t2.agentGuid 
                    LEFT OUTER JOIN dbo.userIpInfo AS t3 ON mt.agentGuid = t3.agentGuid 
                    JOIN dbo.users AS t4 ON mt.agentGuid = t4.agentGuid
                    {0} ",
                    where);

                // Runs the statement with the parameter array and returns the result set. One
                // agent can yield several rows if a joined table holds more than one row for that
                // agentGuid, because SQL joins repeat the machine row per match.
                var dt = ADOGateway.FillDataTable(sql, parameters);

                // Select is lazy, so no MachineAsset exists until Count() and ToList() below
                // enumerate it, which keeps conversion errors inside the try. DataRow name lookups
                // fall back to case-insensitive matching, which is how "groupid" finds the groupId
                // column. NULL columns arrive as DBNull, whose ToString() is "", so missing joined
                // data becomes empty strings. Convert.ToDecimal on a DBNull machGroupGuid throws,
                // and that fails the whole call.
                var list = dt.Rows.Cast<DataRow>().Select(row => new MachineAsset()
                {
                    GroupId = row["groupid"].ToString(),
                    AgentGuid = row["agentguid"].ToString(),
                    Name = row["machname"].ToString(),
                    GroupName = row["groupname"].ToString(),
                    GroupGuid = Convert.ToDecimal(row["machGroupGuid"]),
                    Manufacturer = row["manufacturer"].ToString(),
                    ProductName = row["productname"].ToString(),
                    Version = row["version"].ToString(),
                    SysSerialNumber = row["sysSerialNumber"].ToString(),
                    ChassisSerialNum = row["chassisSerialNum"].ToString(),
                    ChassisAssetTag = row["chassisAssetTag"].ToString(),
                    BusSpeed = row["extBusSpeed"].ToString(),
                    MaxMemorySize = row["maxMemModSize"].ToString(),
                    MaxMemorySlots = row["memSlots"].ToString(),
                    ChassisManufacturer = row["chassisManuf"].ToString(),
                    ChassisType = row["chassisType"].ToString(),
                    ChassisVersion = row["chassisVer"].ToString(),
                    MotherboardManufacturer = row["mbManf"].ToString(),
                    MotherboardProductCode = row["mbProduct"].ToString(),
                    MotherboardVersion = row["mbVersion"].ToString(),
                    MotherboardSerialNumber = row["mbSerial"].ToString(),
                    ComputerName = row["computerName"].ToString(),
                    IpAddress = row["ipAddress"].ToString(),
                    SubnetMask = row["subnetMask"].ToString(),
                    DefaultGateway = row["defaultGateway"].ToString(),
                    DnsServer1 = row["dnsServer1"].ToString(),
                    DnsServer2 = row["dnsServer2"].ToString(),
                    DnsServer3 = row["dnsServer3"].ToString(),
                    DnsServer4 = row["dnsServer4"].ToString(),
                    DhcpEnabled = row["dhcpEnabled"].ToString(),
                    DhcpServer = row["dhcpServer"].ToString(),
                    WinsEnabled = row["winsEnabled"].ToString(),
                    PrimaryWinsServer = row["primaryWinsServer"].ToString(),
                    SecondaryWinsServer = row["secondaryWinsServer"].ToString(),
                    ConnectionGatewayIp = row["connectionGatewayIp"].ToString(),
                    Ipv6Address = row["ipv6Address"].ToString(),
                    OsType = row["osType"].ToString(),
                    OsInfo = row["osInfo"].ToString(),
                    MajorVersion = row["majorVersion"].ToString(),
                    MinorVersion = row["minorVersion"].ToString(),
                    MacAddress = row["macAddr"].ToString(),
                    LoginName = row["loginName"].ToString(),
                    TzOffsetMin = row["timezoneOffset"].ToString(),
                    AgentInstGuid = row["agentInstGuid"].ToString(),
                    PartitionId = row["partitionid"].ToString()
                });

                // Count() and ToList() each enumerate the lazy projection, so every row is
                // converted twice. Total equals the number of Assets. An empty table gives Success
                // true, Total 0 and an empty list, not a failure.
                return new MachineAssetList
                {
                    Success = true,
                    Total = list.Count(),
                    Assets = list.ToList()
                };
            }
            catch (System.Exception e)
            {
                // Keeps only the exception message, prefixed with the method name so log lines can
                // be told apart. No stack trace goes to the log or to the result.
                string msg = $"GetMachineAssetList - Failure.  Error:[{e.Message}]";
                Logger.Error(msg);
                // The caller receives Success false, Total 0 and the same text in LogMessage.
                // Assets is not assigned on this path.
                return new MachineAssetList
                {
                    Success = false,
                    Total = 0,
                    LogMessage = msg
                };
            }
        }

        /// <summary>
        /// Gets the agents ip info by agent guid/instance guid
        /// </summary>
        /// <param name="agentGuid">Agent Guid/Instance Guid</param>
        /// <returns><see cref="IpInfo"/>Ip Info</returns>
        private IpInfo LoadAgentIpInfo(decimal agentGuid)
        {
            // Fetches the userIpInfo data for one agent guid. The filter is fixed on agentguid
            // with no group variant, which is why the parameter is named @agentGuid to match the
            // WHERE clause below. Failures are caught and returned with Success false, the same
            // way as in the public methods.
            try
            {
                var parameters = new[]{ ADOGateway
                    .CreateParameter("@agentGuid", DbType.Decimal, agentGuid) };



                var sql = @"SELECT ipAddress
                            ,subnetMask
                            ,defaultGateway
                            ,dnsServer1
                            ,dnsServer2
                            ,dnsServer3
                            ,dnsServer4
                            ,dhcpEnabled
                            ,dhcpServer
                            ,winsEnabled
                            ,primaryWinsServer
                            ,secondaryWinsServer
                            ,connectionGatewayIp
                            ,osType
                            ,osInfo
                            ,majorVersion
                            ,minorVersion
                            ,buildNumber
                            ,platformId
                            ,csdVersion
                            ,macAddr
                            ,loginName
                            ,lastLoginName
                            ,servicePackLevel
                            ,cpuArch
                            ,agentGuid
                            ,ipv6Address
                            ,defaultGatewayMACAddr
                    FROM dbo.userIpInfo where agentguid=@agentGuid";

                var dt = ADOGateway.FillDataTable(sql, parameters);
                // FirstOrDefault stops after the first row. With zero rows it yields null, and ??
                // substitutes a default IpInfo, so info is never null when Success is set on the
                // next line. The projection assigns empty strings to the listed address fields.
                var info = dt.Rows.Cast<DataRow>().Select(row => new IpInfo()
                {
                    DefaultGatewayMacAddress = "",
                    ConnectionGateway = "",
                    DefaultGateway = "",
                    DnsServer1 = "",
                    DnsServer2 = "",
                    DnsServer3 = "",
                    DnsServer4 = "",
                    IpAddress = "",
                    IpV6Address = "",
                    MacAddress = "",
                    SubnetMask = ""
                }).FirstOrDefault() ?? new IpInfo();

                // Success is true both when a row was found and when the table had none. The two
                // cases differ only in which IpInfo instance comes back.
                info.Success = true;
                return info;
            }
            catch (System.Exception e)
            {
                // Same failure pattern as the public methods: the method name prefix plus the
                // exception message, logged and returned in LogMessage.
                string msg = $"LoadAgentIpInfo - Failure.  Error:[{e.Message}]";
                Logger.Error(msg);
                return new IpInfo
                {
                    Success = false,
                    LogMessage =msg
                };
            }
        }

        /// <summary>
        /// Gets all port info by agent guid or machine group guid
        /// </summary>
        /// <param name="type">Asset type</param>
        /// <param name="id">Asset id</param>
        /// <returns><see cref="Port"/>Port List<returns></returns>
        public PortList GetPortList(string type, decimal id)
        {
            // Same flow as the other list methods. The alias "au" passed to GetAssetSqlWhere must
            // match the alias in the FROM clause, because the generated WHERE and JOIN text refers
            // to it.
            try
            {
                // One parameter covers both filter forms, because GetAssetSqlWhere places the same
                // placeholder in the agent WHERE and in the group WHERE.
                var parameters = new[]{ ADOGateway
                    .CreateParameter("@Id", DbType.Decimal, id) };

                // The helper's text goes straight after the alias. For an agent it is a WHERE on
                // au.agentGuid. For a group it adds a JOIN to machNameTab and filters on
                // machGroupGuid, which returns every port row of every machine in that group.
                var sql = $@"SELECT au.intRefDes
                                                ,au.extRefDes
                                                ,au.extConType
                                                ,au.portType
                                                ,au.agentGuid
                                            FROM dbo.auditRsltPort au {GetAssetSqlWhere(type, "au")}";

                var dt = ADOGateway.FillDataTable(sql, parameters);
                // Every Port field is a string, so NULL columns become "" and this projection
                // cannot fail on missing values.
                var list = dt.Rows.Cast<DataRow>().Select(row => new Port()
                {
                    AgentGuid = row["agentguid"].ToString(),
                    ExternalConType = row["extcontype"].ToString(),
                    ExternalRef = row["extrefdes"].ToString(),
                    InternalRef = row["intrefdes"].ToString(),
                    PortType = row["porttype"].ToString()
                });

                // Total and Ports come from two enumerations of the same lazy query, so both
                // reflect the same rows of the already filled DataTable.
                return new PortList
                {
                    Success = true,
                    Total = list.Count(),
                    Ports = list.ToList()
                };
            }
            catch (System.Exception e)
            {
                // The method name prefix lets log readers tell port failures apart from the other
                // audit lists.
                string msg = $"GetPortList - Failure.  Error:[{e.Message}]";
                Logger.Error(msg);
                return new PortList
                {
                    Success = false,
                    LogMessage = msg
                };
            }
        }

        /// <summary>
        /// Gets all cpu info by agent guid or machine group guid
        /// </summary>
        /// <param name="type">Asset type</param>
        /// <param name="id">Asset id</param>
        /// <returns><see cref="Models.Cpu"/>Cpu List<returns></returns>
        public CpuList GetCpuList(string type, decimal id)
        {
            try
            {
                // A single decimal parameter, consumed by whichever filter GetAssetSqlWhere
                // returns for the given type.
                var parameters = new[]{ ADOGateway
                    .CreateParameter("@id", DbType.Decimal, id) };

                // ISNULL maps a missing ramMBytes to 0, so the Convert.ToInt32 below never sees
                // DBNull. cpuSpeedMHz and cpuCount stay text, so a NULL in either becomes "".
                var sql = $@"SELECT au.cpuDesc,
                                au.cpuSpeedMHz,
                                au.cpuCount,
                                ISNULL(au.ramMBytes, 0) as rammbytes,
                                au.agentGuid
                            FROM [dbo].[auditRsltCpu] au {GetAssetSqlWhere(type, "au")}";

                var dt = ADOGateway.FillDataTable(sql, parameters);
                // RamMBytes is the only numeric conversion. A value above Int32.MaxValue raises
                // OverflowException during enumeration, which the catch turns into Success false.
                var list = dt.Rows.Cast<DataRow>().Select(row => new Models.Cpu()
                {
                    RamMBytes = Convert.ToInt32(row["rammbytes"]),
                    CpuCount = row["cpucount"].ToString(),
                    SpeedMhz = row["cpuspeedmhz"].ToString(),
                    Description = row["cpuDesc"].ToString(),
                    AgentGuid = row["agentguid"].ToString()
                });

                return new CpuList
                {
                    Success = true,
                    Total = list.Count(),
                    Cpus = list.ToList()
                };
            }
            catch (System.Exception e)
            {
                // Log lines from this method carry the prefix GetAssetCpuList, so a search for its
                // failures needs that text.
                string msg = $"GetAssetCpuList - Failure.  Error:[{e.Message}]";
                Logger.Error(msg);
                return new CpuList
                {
                    Success = false,
                    Total = 0,
                    LogMessage = msg
                };
            }
        }

        /// <summary>
        /// Gets all licenses assigned to an agent or machine group
        /// </summary>
        /// <param name="type">Asset type</param>
        /// <param name="id">Asset id</param>
        /// <returns><see cref="License"/>License List<returns></returns>
        public LicenseList GetLicenseList(string type, decimal id)
        {
            try
            {
                var parameters = new[]
                { ADOGateway.CreateParameter(
                    "@id",
                    DbType.Decimal, id)
                };

                // All seven columns come back as text through ToString(). installDate therefore
                // appears in whatever form ToString of the stored value produces, not as a parsed
                // date.
                var sql = $@"SELECT au.publisher,
                            au.productName,
                            au.licenseCode,
                            au.version,
                            au.installDate,
                            au.productKey,
                            au.agentGuid
                        FROM [dbo].[auditRsltLicense] au {GetAssetSqlWhere(type, "au")}";

                var dt = ADOGateway.FillDataTable(sql, parameters);
                // Every License field is a string, so rows with NULL columns still convert. The
                // product key is passed through as stored.
                var list = dt.Rows.Cast<DataRow>().Select(row => new License()
                {
                    Publisher = row["publisher"].ToString(),
                    ProductName = row["productname"].ToString(),
                    LicenseCode = row["licensecode"].ToString(),
                    InstallDate = row["installdate"].ToString(),
                    ProductKey = row["productkey"].ToString(),
                    Version = row["version"].ToString(),
                    AgentGuid = row["agentguid"].ToString()
                });

                return new LicenseList
                {
                    Success = true,
                    Total = list.Count(),
                    Licenses = list.ToList()
                };
            }
            catch (System.Exception e)
            {
                string msg = $"GetLicenseList - Failure.  Error:[{e.Message}]";
                Logger.Error(msg);
                return new LicenseList
                {
                    Success = false,
                    Total = 0,
                    LogMessage = msg
                };
            }
        }

        /// <summary>
        /// Gets all printers assigned to an agent or machine group
        /// </summary>
        /// <param name="type">Asset type</param>
        /// <param name="id">Asset id</param>
        /// <returns><see cref="Printer"/>Printer List<returns></returns>
        public PrinterList GetPrinterList(string type, decimal id)
        {
            try
            {
                var parameters = new[]
                { ADOGateway
                    .CreateParameter(
                        "@id",
                        DbType.Decimal,
                        id)
                };

                // locked, status and attributes have no ISNULL here.
                var sql = $@"SELECT au.locked,
                                au.printerName,
                                au.portName,
                                au.model,
                                au.status,
                                au.attributes,
                                au.agentguid
                            FROM [dbo].[auditRsltPrinters] au {GetAssetSqlWhere(type, "au")}";

                var dt = ADOGateway.FillDataTable(sql, parameters);
                // Three Convert.ToInt32 calls read locked, status and attributes. A NULL in any of
                // them throws InvalidCastException during enumeration, and the whole call returns
                // Success false rather than skipping that printer.
                var list = dt.Rows.Cast<DataRow>().Select(row => new Printer()
                {
                    Locked = Convert.ToInt32(row["locked"]),
                    PrinterName = row["printername"].ToString(),
                    PortName = row["portname"].ToString(),
                    Model = row["model"].ToString(),
                    Status = Convert.ToInt32(row["status"]),
                    Attributes = Convert.ToInt32(row["attributes"]),
                    AgentGuid = row["agentguid"].ToString()
                });

                // Success with Total 0 means the filter matched no printer rows, which is
                // different from the failure result below.
                return new PrinterList
                {
                    Success = true,
                    Total = list.Count(),
                    Printers = list.ToList()
                };
            }
            catch (System.Exception e)
            {
                string msg = $"GetPrinterList - Failure.  Error:[{e.Message}]";
                Logger.Error(msg);
                return new PrinterList
                {
                    Success = false,
                    Total = 0,
                    LogMessage = msg
                };
            }
        }

        /// <summary>
        /// Gets all security apps assigned to an agent or machine group
        /// </summary>
        /// <param name="type">Asset type</param>
        /// <param name="id">Asset id</param>
        /// <returns><see cref="SecurityApp"/>Security App List<returns></returns>
        public SecurityAppList GetSecurityAppList(string type, decimal id)
        {
            try
            {
                var parameters = new[]
                {
                    ADOGateway
                        .CreateParameter(
                            "@id",
                            DbType.Decimal,
                            id)
                };

                // None of the integer columns below is wrapped in ISNULL, so each row must hold
                // values in all five of them.
                var sql = $@"SELECT au.locked,
                                au.productType,
                                au.productName,
                                au.manufacturer,
                                au.version,
                                au.isActive,
                                au.isUpToDate,
                                au.productState,
                                au.agentGuid
                            FROM  [dbo].[auditRsltSecurityProducts] au {GetAssetSqlWhere(type, "au")}";

                var dt = ADOGateway.FillDataTable(sql, parameters);
                // Five columns go through Convert.ToInt32: locked, productType, isActive,
                // isUpToDate and productState. The flag-like fields stay integers holding the
                // stored value, not bools. A NULL in any of them fails the call as a whole.
                var list = dt.Rows.Cast<DataRow>().Select(row => new SecurityApp()
                {
                    Locked = Convert.ToInt32(row["locked"]),
                    ProductName = row["productname"].ToString(),
                    ProductType = Convert.ToInt32(row["producttype"]),
                    Manufacturer = row["manufacturer"].ToString(),
                    Version = row["version"].ToString(),
                    IsActive = Convert.ToInt32(row["isactive"]),
                    IsUpToDate = Convert.ToInt32(row["isuptodate"]),
                    ProductState = Convert.ToInt32(row["productstate"]),
                    AgentGuid = row["agentguid"].ToString()
                });

                return new SecurityAppList
                {
                    Success = true,
                    Total = list.Count(),
                    SecurityApps = list.ToList()
                };
            }
            catch (System.Exception e)
            {
                string msg = $"GetSecurityAppList - Failure.  Error:[{e.Message}]";
                Logger.Error(msg);
                return new SecurityAppList
                {
                    Success = false,
                    Total = 0,
                    LogMessage = msg
                };
            }
        }

        /// <summary>
        /// Gets all user accounts assigned to an agent or machine group
        /// </summary>
        /// <param name="type">Asset type</param>
        /// <param name="id">Asset id</param>
        /// <returns><see cref="UserAccount"/>User List<returns></returns>
        public UserAccountList GetUserAccountList(string type, decimal id)
        {
            try
            {
                var parameters = new[]{ ADOGateway
                    .CreateParameter("@id", DbType.Decimal, id) };

                // The five is* columns and locked are read as integers below.
                var sql = $@"SELECT au.locked,
                                au.logonName,
                                au.fullName,
                                au.description,
                                au.isDisabled,
                                au.isLockedOut,
                                au.isPasswordRequired,
                                au.isPasswordExpired,
                                au.isPasswordChangeable,
                                au.homeDir,
                                au.agentGuid
                            FROM [dbo].[auditRsltUserAccounts] au {GetAssetSqlWhere(type, "au")}";

                var dt = ADOGateway.FillDataTable(sql, parameters);
                // Six integer conversions take place. IsLocked is filled from the isLockedOut
                // column, while the separate locked column goes to Locked, so the two properties
                // hold different data.
                var list = dt.Rows.Cast<DataRow>().Select(row => new UserAccount()
                {
                    Locked = Convert.ToInt32(row["locked"]),
                    LogonName = row["logonname"].ToString(),
                    FullName = row["fullname"].ToString(),
                    Description = row["description"].ToString(),
                    IsDisabled = Convert.ToInt32(row["isdisabled"]),
                    IsLocked = Convert.ToInt32(row["islockedout"]),
                    IsPasswordChangeable = Convert.ToInt32(row["ispasswordchangeable"]),
                    IsPasswordExpired = Convert.ToInt32(row["ispasswordexpired"]),
                    IsPasswordRequired = Convert.ToInt32(row["ispasswordrequired"]),
                    HomeDirectory = row["homedir"].ToString(),
                    AgentGuid = row["agentguid"].ToString()
                });

                return new UserAccountList
                {
                    Success = true,
                    Total = list.Count(),
                    UserAccounts = list.ToList()
                };
            }
            catch (System.Exception e)
            {
                string msg = $"GetUserAccountList - Failure.  Error:[{e.Message}]";
                Logger.Error(msg);
                return new UserAccountList
                {
                    Success = false,
                    Total = 0,
                    LogMessage = msg
                };
            }
        }

        /// <summary>
        /// Gets all startup apps assigned to an agent or machine group
        /// </summary>
        /// <param name="type">Asset type</param>
        /// <param name="id">Asset id</param>
        /// <returns><see cref="StartupApp"/>Startup App List<returns></returns>
        public StartupAppList GetStartupAppList(string type, decimal id)
        {
            try
            {
                var parameters = new[]{ ADOGateway
                    .CreateParameter("@id", DbType.Decimal, id)
                };

                // locked is the only column converted to a number. The name, command and user
                // columns are text.
                var sql = $@"SELECT au.locked,
                                au.appName,
                                au.appCommand,
                                au.userName,
                                au.agentGuid
                            FROM [dbo].[auditRsltStartupApps] au {GetAssetSqlWhere(type, "au")}";

                var dt = ADOGateway.FillDataTable(sql, parameters);
                // AppName, AppCommand and UserName become "" when NULL. Locked requires a non-NULL
                // value or the call fails.
                var list = dt.Rows.Cast<DataRow>().Select(row => new StartupApp()
                {
                    AppName = row["appname"].ToString(),
                    AppCommand = row["appcommand"].ToString(),
                    UserName = row["username"].ToString(),
                    Locked = Convert.ToInt32(row["locked"]),
                    AgentGuid = row["agentguid"].ToString()
                });

                return new StartupAppList
                {
                    Success = true,
                    Total = list.Count(),
                    StartupApps = list.ToList()
                };
            }
            catch (System.Exception e)
            {
                string msg = $"GetStartupAppList - Failure.  Error:[{e.Message}]";
                Logger.Error(msg);
                return new StartupAppList
                {
                    Success = false,
                    Total = 0,
                    LogMessage = msg
                };
            }
        }

        /// <summary>
        /// Gets all disks/drives assigned to an agent or machine group
        /// </summary>
        /// <param name="type">Asset type</param>
        /// <param name="id">Asset id</param>
        /// <returns><see cref="Disk"/>Disk List<returns></returns>
        public DiskList GetDiskList(string type, decimal id)
        {
            try
            {
                var parameters = new[]{ ADOGateway
                    .CreateParameter("@id", DbType.Decimal, id) };

                // freeMBytes and totalMBytes are converted to Int32 below with no ISNULL guard.
                var sql = $@"SELECT au.locked,
                                au.driveLetter,
                                au.freeMBytes,
                                au.totalMBytes,
                                au.type,
                                au.volumeName,
                                au.formatType,
                                au.agentGuid
                            FROM [dbo].[auditRsltDisks] au {GetAssetSqlWhere(type, "au")}";

                var dt = ADOGateway.FillDataTable(sql, parameters);
                // The free and total sizes become Int32 megabyte counts. For example, 2,000,000 MB
                // fits, but anything beyond 2,147,483,647 MB overflows and fails the call. Type
                // stays a string here.
                var list = dt.Rows.Cast<DataRow>().Select(row => new Disk()
                {
                    DriveLetter = row["driveletter"].ToString(),
                    FreeMb = Convert.ToInt32(row["freembytes"]),
                    TotalMb = Convert.ToInt32(row["totalmbytes"]),
                    Type = row["type"].ToString(),
                    VolumeName = row["volumename"].ToString(),
                    FormatType = row["formattype"].ToString(),
                    Locked = Convert.ToInt32(row["locked"]),
                    AgentGuid = row["agentguid"].ToString()
                });

                return new DiskList
                {
                    Success = true,
                    Total = list.Count(),
                    Disks = list.ToList()
                };
            }
            catch (System.Exception e)
            {
                string msg = $"GetDiskList - Failure.  Error:[{e.Message}]";
                Logger.Error(msg);
                return new DiskList
                {
                    Success = false,
                    Total = 0,
                    LogMessage = msg
                };
            }
        }

        /// <summary>
        /// Gets all hardware pci devices assigned to an agent or machine group
        /// </summary>
        /// <param name="type">Asset type</param>
        /// <param name="id">Asset id</param>
        /// <returns><see cref="HwPci"/>Hardware PCI List<returns></returns>
        public HwPciList GetHwPciList(string type, decimal id)
        {
            try
            {
                var parameters = new[]
                {
                    ADOGateway
                        .CreateParameter(
                            "@id",
                            DbType.Decimal,
                            id)
                };

                // All eight PCI identifier columns plus locked are read as integers, so each must
                // be non-NULL.
                var sql = $@"SELECT au.locked,
                                    au.vendorId,
                                    au.productId,
                                    au.revision,
                                    au.baseClass,
                                    au.subclass,
                                    au.bus,
                                    au.slot,
                                    au.agentGuid
                        FROM [dbo].[auditRsltHwPci] au {GetAssetSqlWhere(type, "au")}";

                var dt = ADOGateway.FillDataTable(sql, parameters);
                // Each identifier is stored as its plain Int32 value with no formatting applied.
                // One NULL or out-of-range value among them fails the whole list.
                var list = dt.Rows.Cast<DataRow>().Select(row => new HwPci()
                {
                    VendorId = Convert.ToInt32(row["vendorid"]),
                    BaseClass = Convert.ToInt32(row["baseclass"]),
                    ProductId = Convert.ToInt32(row["productid"]),
                    Bus = Convert.ToInt32(row["bus"]),
                    Slot = Convert.ToInt32(row["slot"]),
                    SubClass = Convert.ToInt32(row["subclass"]),
                    Revision = Convert.ToInt32(row["revision"]),
                    Locked = Convert.ToInt32(row["locked"]),
                    AgentGuid = row["agentguid"].ToString()
                });

                return new HwPciList
                {
                    Success = true,
                    Total = list.Count(),
                    HwPcis = list.ToList()
                };
            }
            catch (System.Exception e)
            {
                string msg = $"GetHwPciList - Failure.  Error:[{e.Message}]";
                Logger.Error(msg);
                return new HwPciList
                {
                    Success = false,
                    Total = 0,
                    LogMessage = msg
                };
            }
        }

        /// <summary>
        /// Gets all hardware drives assigned to an agent or machine group
        /// </summary>
        /// <param name="type">Asset type</param>
        /// <param name="id">Asset id</param>
        /// <returns><see cref="HwDrive"/>Hardware Drive List<returns></returns>
        public HwDriveList GetHwDriveList(string type, decimal id)
        {
            try
            {
                var parameters = new[]{ ADOGateway
                    .CreateParameter("@id", DbType.Decimal, id) };

                // deviceType and locked are the numeric columns, and the rest are text.
                var sql = $@"SELECT au.locked,
                                au.manufacturer,
                                au.productName,
                                au.revision,
                                au.deviceType,
                                au.agentGuid
                            FROM [dbo].[auditRsltHwDrives] au {GetAssetSqlWhere(type, "au")}";

                var dt = ADOGateway.FillDataTable(sql, parameters);
                // DeviceType keeps the stored integer code. Manufacturer, ProductName and Revision
                // become "" when NULL.
                var list = dt.Rows.Cast<DataRow>().Select(row => new HwDrive()
                {
                    Manufacturer = row["manufacturer"].ToString(),
                    ProductName = row["productname"].ToString(),
                    Revision = row["revision"].ToString(),
                    DeviceType = Convert.ToInt32(row["devicetype"]),
                    Locked = Convert.ToInt32(row["locked"]),
                    AgentGuid = row["agentguid"].ToString()
                });

                return new HwDriveList
                {
                    Success = true,
                    Total = list.Count(),
                    HwDrives = list.ToList()
                };
            }
            catch (System.Exception e)
            {
                string msg =$"GetHwDriveList - Failure.  Error:[{e.Message}]";
                Logger.Error(msg);
                return new HwDriveList
                {
                    Success = false,
                    Total = 0,
                    LogMessage = msg
                };
            }
        }

        /// <summary>
        /// Gets all applications assigned to an agent or machine group
        /// </summary>
        /// <param name="type">Asset type</param>
        /// <param name="id">Asset id</param>
        /// <returns><see cref="Application"/>Application List<returns></returns>
        public ApplicationList GetApplicationList(string type, decimal id)
        {
            try
            {
                var parameters = new[]
                {
                    ADOGateway
                        .CreateParameter(
                            "@id",
                            DbType.Decimal,
                            id)
                };

                // ISNULL guards size, flags, baseAudit and lastAudit, so their Int32 conversions
                // never meet DBNull. lastaudit is aliased without AS, which T-SQL accepts as the
                // same aliasing.
                var sql = $@"SELECT au.productName,
                            au.version,
                            au.applicationName,
                            au.manufacturer,
                            au.description,
                            au.lastModifiedDate,
                            ISNULL(au.size, 0) as size,
                            au.dirPath,
                            ISNULL(au.flags, 0) as flags,
                            ISNULL(au.baseAudit, 0) as baseaudit,
                            ISNULL(au.lastAudit, 0) lastaudit,
                            au.agentGuid
                    FROM [dbo].[auditRsltApps] au {GetAssetSqlWhere(type, "au")}";

                var dt = ADOGateway.FillDataTable(sql, parameters);
                // lastModifiedDate is passed to Utility.CreateDateTime in its string form, so a
                // NULL value reaches it as "". The size column goes into AppSizeMb as read, with
                // no unit conversion here.
                var list = dt.Rows.Cast<DataRow>().Select(row => new Models.Application()
                {
                    ProductName = row["productname"].ToString(),
                    Version = row["version"].ToString(),
                    ApplicationName = row["applicationname"].ToString(),
                    Manufacturer = row["manufacturer"].ToString(),
                    Description = row["description"].ToString(),
                    LastModifiedDate = Utility.CreateDateTime(row["lastmodifieddate"].ToString()),
                    AppSizeMb = Convert.ToInt32(row["size"]),
                    DirPath = row["dirpath"].ToString(),
                    Flags = Convert.ToInt32(row["flags"]),
                    BaseAudit = Convert.ToInt32(row["baseaudit"]),
                    LastAudit = Convert.ToInt32(row["lastaudit"]),
                    AgentGuid = row["agentguid"].ToString()
                });

                return new ApplicationList
                {
                    Success = true,
                    Total = list.Count(),
                    Applications = list.ToList()
                };
            }
            catch (System.Exception e)
            {
                // Log lines from this method carry the prefix GetAssetApplicationList.
                string msg = $"GetAssetApplicationList - Failure.  Error:[{e.Message}]";
                Logger.Error(msg);
                return new ApplicationList
                {
                    Success = false,
                    Total = 0,
                    LogMessage = msg
                };
            }
        }

        /// <summary>
        /// Gets all disk partitions assigned to an agent or machine group
        /// </summary>
        /// <param name="type">Asset type</param>
        /// <param name="id">Asset id</param>
        /// <returns><see cref="DiskPartition"/>Disk Partition List<returns></returns>
        public DiskPartitionList GetDiskPartitionList(string type, decimal id)
        {
            try
            {
                var parameters = new[]
                {
                    ADOGateway
                        .CreateParameter(
                            "@id",
                            DbType.Decimal,
                            id)
                };

                // None of the numeric partition columns is wrapped in ISNULL.
                var sql = $@"SELECT au.id,
                                au.agentGuid,
                                au.partitionName,
                                au.type,
                                au.diskIndex,
                                au.partitionIndex,
                                au.size,
                                au.isPrimaryPartition,
                                au.isBootable,
                                au.isActiveBootPartition,
                                au.health,
                                au.fragmentationLevel,
                                au.agentguid
                    FROM [dbo].[auditRsltDiskPartitions] au {GetAssetSqlWhere(type, "au")}";

                var dt = ADOGateway.FillDataTable(sql, parameters);
                // Seven Convert.ToInt32 calls cover the index, flag, size, health and
                // fragmentation columns. A NULL in any of them fails the whole call. Size is
                // stored into SizeMb unchanged.
                var list = dt.Rows.Cast<DataRow>().Select(row => new DiskPartition()
                {
                    DiskIndex = Convert.ToInt32(row["diskindex"]),
                    IsActiveBootPartition = Convert.ToInt32(row["isactivebootpartition"]),
                    IsBootable = Convert.ToInt32(row["isbootable"]),
                    IsPrimary = Convert.ToInt32(row["isprimarypartition"]),
                    PartitionIndex = Convert.ToInt32(row["partitionindex"]),
                    PartitionName = row["partitionname"].ToString(),
                    Type = row["type"].ToString(),
                    SizeMb = Convert.ToInt32(row["size"]),
                    Health = Convert.ToInt32(row["health"]),
                    FragmentationLevel = Convert.ToInt32(row["fragmentationlevel"]),
                    AgentGuid = row["agentguid"].ToString()
                });

                return new DiskPartitionList
                {
                    Success = true,
                    Total = list.Count(),
                    DiskPartitions = list.ToList()
                };
            }
            catch (System.Exception e)
            {
                string msg = $"GetDiskPartitionList - Failure.  Error:[{e.Message}]";
                Logger.Error(msg);
                return new DiskPartitionList
                {
                    Success = false,
                    Total = 0,
                    LogMessage = msg
                };
            }
        }

        private string GetAssetSqlWhere(string type, string prefix)
        {
            // Only prefix is interpolated, and every caller passes the literal "au". type selects
            // the branch but never enters the SQL text.
            string where = string.Format($" where {prefix}.agentGuid=@Id");
            // The group branch joins machNameTab under the alias mt to reach machGroupGuid. The
            // callers alias their own tables au, so the two aliases do not collide.
            if (type.ToLower() == "group")
                where = string.Format($@" JOIN machNameTab mt ON {prefix}.agentGuid=mt.agentGuid
                        where machGroupGuid=@Id");

            return where;
        }
    }
}
