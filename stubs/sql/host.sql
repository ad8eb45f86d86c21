-- Stand-in for the RMM host's own database objects (SQL Server database ksubscribers) that the plug-in
-- reads and writes: only the tables, columns, views and functions the code uses, in PostgreSQL form
-- (ids numeric(26,0), strings citext, bits int). The plug-in's own belnetia.* schema is not here: 004's
-- ApplySchema job creates it from Belnetia.Pridavex.Api/DBinstall.
CREATE EXTENSION IF NOT EXISTS citext;
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE SCHEMA IF NOT EXISTS hermes;
CREATE SCHEMA IF NOT EXISTS kasadmin;
CREATE SCHEMA IF NOT EXISTS tree;
CREATE SCHEMA IF NOT EXISTS agentprocedures;

-- Agents
CREATE TABLE dbo.machNameTab (
    agentGuid numeric(26,0) PRIMARY KEY,
    machName citext,
    groupName citext,
    machGroupGuid numeric(26,0),
    partitionId numeric(26,0) DEFAULT 1,
    displayName citext,
    agentGuidStr citext GENERATED ALWAYS AS (agentGuid::text) STORED
);

-- Admins and sessions
CREATE TABLE dbo.adminIdTab (adminId int PRIMARY KEY, adminName citext, partitionId numeric(26,0) DEFAULT 1);
CREATE TABLE dbo.administrators (adminName citext PRIMARY KEY, sessionExpiration timestamp, currentpartitionId numeric(26,0));
CREATE TABLE dbo.adminScope (id numeric(26,0) PRIMARY KEY, ref citext);
CREATE TABLE dbo.adminDefaults (adminName citext PRIMARY KEY, tzClientMinOffset int, langId int);
CREATE TABLE dbo.appSession (
    appSessionId int PRIMARY KEY,
    adminId int,
    partitionId numeric(26,0) DEFAULT 1,
    adminScopeFK numeric(26,0),
    sessionExpiration timestamp,
    adminGroupId numeric(26,0) DEFAULT 0,
    machineIdFil citext,
    groupIdFil citext,
    activeViewId int DEFAULT 0,
    startRow int DEFAULT 0,
    rowPerPage int DEFAULT 10
);
CREATE TABLE dbo.wsSession (sessionId numeric(26,0) PRIMARY KEY, appSessionId int, lastActivity timestamp);
CREATE TABLE dbo.siteParams (sessionPeriod int, servername citext, vsaversion int, webserveraddr citext, ostype citext, osinfo citext,
  kserverguid numeric(26,0));

-- 1 when the session's admin works in the master scope.
CREATE FUNCTION dbo.fn_CheckSuperRole(p_appSessionId numeric) RETURNS int LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.appSession a JOIN dbo.adminScope s ON s.id = a.adminScopeFK
                             WHERE a.appSessionId = p_appSessionId AND s.ref = 'Master') THEN 1 ELSE 0 END
$$;

-- Agent procedures
CREATE TABLE dbo.scriptIdTab (scriptId int PRIMARY KEY, scriptName citext);
CREATE TABLE dbo.scriptIf (scriptId int, ifIndex int, scriptDescription citext);
CREATE TABLE dbo.scriptThenElse (scriptId int, stepIndex int, teFunc int, teFuncParam1 int);

-- Agent logs, the server's user-profile folder, audit inventory
-- The host keeps its agent and Windows event logs in one table a day (errorlogYYYYMMDD, nteventlogYYYYMMDD) and
-- makes a new pair each day: createLogDayTables(lastDay, days) makes the pairs for the days up to lastDay.
CREATE FUNCTION dbo.createLogDayTables(lastDay date, days int) RETURNS void LANGUAGE plpgsql AS $$
DECLARE d text;
BEGIN
  FOR i IN 0 .. days - 1 LOOP
    d := to_char(lastDay - i, 'YYYYMMDD');
    EXECUTE format('CREATE TABLE IF NOT EXISTS dbo.errorlog%s (agentGuid numeric(26,0), eventTime timestamp, description citext)', d);
    EXECUTE format('CREATE TABLE IF NOT EXISTS dbo.nteventlog%s (agentGuid numeric(26,0), eventTime timestamp, logType int,
      eventType int, eventId citext, source citext, category citext, username citext, message citext)', d);
  END LOOP;
END $$;
CREATE TABLE dbo.eventlogtype (eventlogtypeid int PRIMARY KEY, displayname citext);
CREATE TABLE dbo.configlog (agentGuid numeric(26,0), eventTime timestamp, description citext);
CREATE TABLE dbo.adminNotesLog (id serial PRIMARY KEY, agentGuid numeric(26,0), eventTime timestamp, description citext, sessionAdmin citext);
CREATE TABLE dbo.rcLog (agentGuid numeric(26,0), eventTime timestamp, duration int, description citext, type int, adminName citext);
CREATE SCHEMA IF NOT EXISTS PridavexRemoteControl;
CREATE TABLE PridavexRemoteControl.vRemoteControlLog (agentGuid numeric(26,0), LastLoggedOnUser citext, startTime timestamp,
  adminName citext, lastActiveTime timestamp, sessionType citext, status citext, duration citext);
CREATE TABLE dbo.serverInfo (servername citext, userProfiles citext, activedesks int, serverip citext, listenport int, kserverpath citext,
  maxdesks int, kserverlanipaddr citext, kserverlancomputername citext, expiration timestamp);
CREATE TABLE dbo.users (agentGuid numeric(26,0) PRIMARY KEY, tzOffsetMin int, agentInstGuid numeric(26,0),
  contactName citext, contactEmail citext, contactPhone citext, contactNotes citext, firstCheckin timestamp, agentVersion int,
  primaryKServer citext, KServerPort int, secondaryKServer citext, secondaryKServerPort int, kserverFastRevisit int,
  workgroupDomainType int, workgroupDomainName citext, dnsComputerName citext, agentTempDir citext);
CREATE TABLE dbo.userIpInfo (agentGuid numeric(26,0) PRIMARY KEY, computerName citext, ipAddress citext, subnetMask citext,
  defaultGateway citext, dnsServer1 citext, dnsServer2 citext, dnsServer3 citext, dnsServer4 citext, dhcpEnabled int,
  dhcpServer citext, winsEnabled int, primaryWinsServer citext, secondaryWinsServer citext, connectionGatewayIp citext,
  ipv6Address citext, osType citext, osInfo citext, majorVersion int, minorVersion int, macAddr citext, loginName citext, lastLoginName citext);
CREATE TABLE dbo.auditRsltSmbios (agentGuid numeric(26,0) PRIMARY KEY, manufacturer citext, productName citext, version citext,
  sysSerialNumber citext, chassisSerialNum citext, chassisAssetTag citext, extBusSpeed citext, maxMemModSize citext,
  memSlots citext, chassisManuf citext, chassisType citext, chassisVer citext, mbManf citext, mbProduct citext,
  mbVersion citext, mbSerial citext, procManuf citext, procVersion citext, procCrntSpeed citext);
CREATE TABLE dbo.auditRsltCpu (agentGuid numeric(26,0), cpuDesc citext, cpuSpeedMHz int, cpuCount int, ramMBytes int, resultGroup int, locked int);
CREATE TABLE dbo.auditRsltDisks (agentGuid numeric(26,0), locked int, driveLetter citext, freeMBytes int, totalMBytes int,
  type citext, volumeName citext, formatType citext);
CREATE TABLE dbo.auditRsltHwDrives (agentGuid numeric(26,0), locked int, manufacturer citext, productName citext,
  revision citext, deviceType int);
CREATE TABLE dbo.auditRsltLicense (agentGuid numeric(26,0), publisher citext, productName citext, licenseCode citext,
  version citext, installDate citext, productKey citext);
CREATE TABLE dbo.auditRsltStartupApps (agentGuid numeric(26,0), locked int, appName citext, appCommand citext, userName citext);
CREATE TABLE dbo.auditRsltPrinters (agentGuid numeric(26,0), locked int, printerName citext, portName citext, model citext,
  status int, attributes int);
CREATE TABLE dbo.auditRsltApps (agentGuid numeric(26,0), productName citext, version citext, applicationName citext,
  manufacturer citext, description citext, lastModifiedDate timestamp, size int, dirPath citext, flags int,
  baseAudit int, lastAudit int);
CREATE TABLE dbo.auditRsltSecurityProducts (agentGuid numeric(26,0), locked int, productType int, productName citext,
  manufacturer citext, version citext, isActive int, isUpToDate int, productState int);
CREATE TABLE dbo.auditRsltUserAccounts (agentGuid numeric(26,0), locked int, logonName citext, fullName citext,
  description citext, isDisabled int, isLockedOut int, isPasswordRequired int, isPasswordExpired int,
  isPasswordChangeable int, homeDir citext);
CREATE TABLE dbo.auditRsltPort (agentGuid numeric(26,0), intRefDes citext, extRefDes citext, extConType citext, portType citext);
CREATE TABLE dbo.auditRsltDiskPartitions (id serial PRIMARY KEY, agentGuid numeric(26,0), partitionName citext, type citext,
  diskIndex int, partitionIndex int, size int, isPrimaryPartition int, isBootable int, isActiveBootPartition int,
  health int, fragmentationLevel int);
-- Agent procedures: catalogue tree, queue, schedule, status and log
-- The functions each admin group may use (ids such as 8009 my, 8010 public, 8015 shared procedures).
CREATE TABLE dbo.adminGroupFunction (adminGroupId int, functionId int);
CREATE FUNCTION dbo.fn_CheckAccess(p_adminGroupId int, p_functionId int) RETURNS int LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.adminGroupFunction
                             WHERE adminGroupId = p_adminGroupId AND functionId = p_functionId) THEN 1 ELSE 0 END
$$;
-- The procedure tree (treePresFK 3): folder nodes named by ref; procedure nodes (treeNodeTypeFK 15101) point at
-- scriptIdTab. A root folder (parentId NULL) is private to ownerId (searchTypeFK 1), public (2) or shared (3).
CREATE TABLE tree.treeNode (
    id int PRIMARY KEY,
    parentId int,
    ref citext,
    treePresFK int,
    partitionId numeric(26,0) DEFAULT 1,
    treeNodeTypeFK int,
    treeNodeObjectFK int,
    searchTypeFK int,
    ownerId int
);
-- The procedures of one kind (1 private to the admin, 2 public, 3 shared) in the partition, with their folder path.
CREATE FUNCTION AgentProcedures.fn_SearchTree(p_searchType int, p_adminId int, p_partitionId numeric)
RETURNS TABLE (ItemName citext, ItemType int, OpenClose int, SubLevel int, AdminId int, Id int, DisplayOrder int,
               OwnerId int, FullPath text, DisplayPath text, SearchTypeId int, SearchType text)
LANGUAGE sql STABLE AS $$
    WITH RECURSIVE f AS (
        SELECT n.id, n.ref::text AS path, n.ownerId, 1 AS lvl FROM tree.treeNode n
        WHERE n.parentId IS NULL AND n.treePresFK = 3 AND n.partitionId = p_partitionId AND n.searchTypeFK = p_searchType
          AND (p_searchType <> 1 OR n.ownerId = p_adminId)
        UNION ALL
        SELECT c.id, f.path || '.' || c.ref, f.ownerId, f.lvl + 1 FROM tree.treeNode c JOIN f ON c.parentId = f.id
        WHERE c.treeNodeTypeFK IS DISTINCT FROM 15101)
    SELECT s.scriptName, 15101, 0, f.lvl, p_adminId, s.scriptId, NULL::int, f.ownerId, f.path, replace(f.path, '.', '/'),
           p_searchType, CASE p_searchType WHEN 1 THEN 'Private' WHEN 2 THEN 'Public' ELSE 'Shared' END
    FROM f JOIN tree.treeNode p ON p.parentId = f.id AND p.treeNodeTypeFK = 15101
    JOIN dbo.scriptIdTab s ON s.scriptId = p.treeNodeObjectFK
$$;
-- Queued (schedType 2, run now) and scheduled (0) procedures per agent; execPeriod in seconds.
CREATE TABLE dbo.scriptAssignment (
    scriptId int,
    agentGuid numeric(26,0),
    execScriptTime timestamp,
    runCount int,
    execPeriod int,
    schedType int,
    runAtTime int,
    monthPeriod int,
    actionAdmin citext
);
CREATE TABLE dbo.scriptStatus (scriptId int, agentGuid numeric(26,0), lastExecTime timestamp, lastExecStatus citext, actionAdmin citext);
CREATE TABLE dbo.scriptLog (agentGuid numeric(26,0), scriptId int, scriptName citext, eventTime timestamp, description citext, actionAdmin citext);
-- The message engine's view of the next run of each procedure event, over the procedure queue.
CREATE VIEW hermes.vScriptEventStatus AS
    SELECT scriptId, agentGuid, execScriptTime AS nextRunTime, schedType, runAtTime, actionAdmin, NULL::citext AS ScheduledItemName
    FROM dbo.scriptAssignment;
-- Texts in the admin's language (adminDefaults.langId, or the given language when not 0); the text itself when none.
CREATE TABLE dbo.xlateText (langId int, source citext, translation citext);
CREATE FUNCTION dbo.xlate(p_text text, p_langId int, p_adminId int) RETURNS citext LANGUAGE sql STABLE AS $$
    SELECT COALESCE((SELECT t.translation FROM dbo.xlateText t WHERE t.source = p_text AND t.langId = COALESCE(NULLIF(p_langId, 0),
        (SELECT d.langId FROM dbo.adminIdTab a JOIN dbo.adminDefaults d ON d.adminName = a.adminName WHERE a.adminId = p_adminId))), p_text)
$$;
-- The recurrence of a procedure scheduled for an agent, as text in the admin's language.
CREATE FUNCTION dbo.fn_GetScheduledScriptLocalizedInfo(p_scriptId int, p_agentGuid numeric, p_adminId int)
RETURNS TABLE (recurrenceLstr citext) LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN schedType = 2 THEN dbo.xlate('Run Now', 0, p_adminId)
                WHEN runCount = 1 THEN dbo.xlate('Once', 0, p_adminId)
                WHEN monthPeriod <> 0 THEN monthPeriod || ' ' || dbo.xlate('Month', 0, p_adminId)
                WHEN execPeriod % 86400 = 0 THEN execPeriod / 86400 || ' ' || dbo.xlate('Day', 0, p_adminId)
                ELSE execPeriod / 3600 || ' ' || dbo.xlate('Hour', 0, p_adminId) END
    FROM dbo.scriptAssignment WHERE scriptId = p_scriptId AND agentGuid = p_agentGuid
$$;
-- The same for a scheduled item named by its procedure name.
CREATE FUNCTION dbo.fn_GetScheduledTaskLocalizedInfo(p_name text, p_agentGuid numeric, p_adminId int)
RETURNS TABLE (recurrenceLstr citext) LANGUAGE sql STABLE AS $$
    SELECT r.recurrenceLstr FROM dbo.scriptIdTab s, dbo.fn_GetScheduledScriptLocalizedInfo(s.scriptId, p_agentGuid, p_adminId) r
    WHERE s.scriptName = p_name
$$;
-- Run-now favourites (sessions, admin defaults, favourites)
CREATE TABLE dbo.adminRunNow (
    id int GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    adminId int,
    scriptId int,
    displayOrder int,
    partitionId numeric(26,0)
);

-- Agent lists, pickers and the saved machine filter (004 Agent, OrgGroup, PridavexVsa, RSession controllers)
CREATE TABLE dbo.agentState (agentGuid numeric(26,0) PRIMARY KEY, online int DEFAULT 0, currentLogin citext, toolTipNotes citext,
    transitionTime timestamp, offlineTime timestamp);
-- An agent's label: its name from machNameTab, its state from agentState.
CREATE VIEW dbo.vAgentLabel AS
    SELECT m.agentGuid, m.displayName, coalesce(s.online, 0) AS online, m.agentGuidStr, s.currentLogin, s.toolTipNotes, s.transitionTime
    FROM dbo.machNameTab m LEFT JOIN dbo.agentState s ON s.agentGuid = m.agentGuid;
CREATE TABLE kasadmin.org (id numeric(26,0) PRIMARY KEY, ref citext, parentId numeric(26,0), partitionId numeric(26,0) DEFAULT 1);
CREATE TABLE dbo.machGroup (
    machGroupGuid numeric(26,0) PRIMARY KEY,
    groupName citext,
    orgFK numeric(26,0),
    parentGroupGuid numeric(26,0),
    partitionId numeric(26,0) DEFAULT 1
);
-- The machine groups a scope may see; the 'Master' scope sees every group of its partition.
CREATE TABLE dbo.scopeMachGroup (adminScopeFK numeric(26,0), machGroupGuid numeric(26,0));
CREATE TABLE dbo.adminmachfil (
    adminId int PRIMARY KEY, machineIdFil citext, groupIdFil citext, rowPerPage int DEFAULT 10, activeViewId int DEFAULT 0
);
-- Saved machine views: the filter columns the code reads (bits as int, default 0).
CREATE TABLE dbo.viewDef (
    viewId int PRIMARY KEY, adminId int, viewName citext,
    useMachFil int DEFAULT 0, overMachFil citext, useGroupFil int DEFAULT 0, groupIdFil citext,
    showCheckin int DEFAULT 0, onLineMin int DEFAULT 0, useGateway int DEFAULT 0, onlyGateway citext, useIpFil int DEFAULT 0,
    ipFil citext, useOs int DEFAULT 0, useOsVer int DEFAULT 0, osVer citext, useScriptPending int DEFAULT 0,
    scriptId int DEFAULT 0, useScriptResult int DEFAULT 0, useScriptSince int DEFAULT 0, scriptMin int DEFAULT 0,
    useColFil int DEFAULT 0, colIdFil int DEFAULT 0, readWrite int DEFAULT 0, shareAll int DEFAULT 0,
    showReboot int DEFAULT 0, rebootMin int DEFAULT 0, useAppName int DEFAULT 0, appFilter citext,
    useAppVer int DEFAULT 0, verFilter citext, advFilter int DEFAULT 0, advFilterId int DEFAULT 0,
    usePatchFil int DEFAULT 0, missingPatches int DEFAULT 0, useViewColFil int DEFAULT 0, usePatchPolicy int DEFAULT 0,
    usePatchScanPending int DEFAULT 0, usePatchScanResult int DEFAULT 0, usePatchScanSince int DEFAULT 0,
    patchScanMin int DEFAULT 0, usePatchRebootPending int DEFAULT 0, usePatchAutoUpdateConfig int DEFAULT 0,
    patchAutoUpdateConfig int DEFAULT 0, usePatchRebootConfig int DEFAULT 0, patchRebootConfig int DEFAULT 0,
    usePatchTestStatus int DEFAULT 0, patchTestStatus int DEFAULT 0, usePatchFileSrcConfig int DEFAULT 0,
    patchFileSrcConfig citext, usePatchUnscanned int DEFAULT 0, usePatchMissingKB int DEFAULT 0, patchMissingKB citext,
    showSuspended int DEFAULT 0, useAgentCredentialStatus int DEFAULT 0, agentCredentialStatus int DEFAULT 0,
    useMonsetFilter int DEFAULT 0, MonsetID int DEFAULT 0, useSNMPsetFilter int DEFAULT 0, SNMPsetID int DEFAULT 0,
    expressViewFlag int DEFAULT 0, usePatchFileShare int DEFAULT 0, usePatchFileShareSet int DEFAULT 0,
    patchFileShareAgentGuid numeric(26,0), usePatchOnlineScanFail int DEFAULT 0, useDefaultPatchScanSource int DEFAULT 0,
    usePatchInstalledKB int DEFAULT 0, patchInstalledKB citext, useWuaDisabled int DEFAULT 0,
    usePatchWuauservFailures int DEFAULT 0, usePatchInstallFailures int DEFAULT 0, andMachineLabelsFlag int DEFAULT 0
);
-- Each saved view N gets its view dbo.fvFilterViewN of the agents it selects (machine and group filters applied).
CREATE FUNCTION dbo.viewDef_filterView() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('CREATE OR REPLACE VIEW dbo.fvFilterView%s AS
        SELECT m.agentGuid, m.displayName, m.partitionId FROM dbo.machNameTab m JOIN dbo.viewDef v ON v.viewId = %s
        WHERE (v.useMachFil = 0 OR m.displayName LIKE replace(v.overMachFil, ''*'', ''%%'') || ''%%'')
          AND (v.useGroupFil = 0 OR m.groupName = v.groupIdFil OR m.groupName LIKE v.groupIdFil || ''.%%'')', NEW.viewId, NEW.viewId);
    RETURN NEW;
END $$;
CREATE TRIGGER viewDef_filterView AFTER INSERT ON dbo.viewDef FOR EACH ROW EXECUTE FUNCTION dbo.viewDef_filterView();

-- What a scope may see in a partition (the code passes NULL as the third argument; it is not used here).
CREATE FUNCTION dbo.fn_GetScopedMachGroupsForFilter(p_partitionId numeric, p_scopeName text, p_unused numeric)
RETURNS TABLE (machGroupGuid numeric(26,0), machGroup_ref citext) LANGUAGE sql STABLE AS $$
    SELECT g.machGroupGuid, g.groupName FROM dbo.machGroup g
    WHERE g.partitionId = p_partitionId
      AND (p_scopeName::citext = 'Master' OR EXISTS (SELECT 1 FROM dbo.scopeMachGroup s JOIN dbo.adminScope a ON a.id = s.adminScopeFK
                                              WHERE a.ref = p_scopeName::citext AND s.machGroupGuid = g.machGroupGuid))
$$;
CREATE FUNCTION dbo.fn_GetScopedMachinesForFilter(p_partitionId numeric, p_scopeName text, p_unused numeric)
RETURNS TABLE (agentGuid numeric(26,0)) LANGUAGE sql STABLE AS $$
    SELECT m.agentGuid FROM dbo.machNameTab m
    JOIN dbo.fn_GetScopedMachGroupsForFilter(p_partitionId, p_scopeName, p_unused) g ON g.machGroupGuid = m.machGroupGuid
    WHERE m.partitionId = p_partitionId
$$;
CREATE FUNCTION dbo.fn_GetScopedOrganizationsForFilter(p_partitionId numeric, p_scopeName text)
RETURNS TABLE (id numeric(26,0), org_ref citext, OrgName citext) LANGUAGE sql STABLE AS $$
    SELECT o.id, o.ref, o.ref FROM kasadmin.org o
    WHERE o.partitionId = p_partitionId
      AND (p_scopeName::citext = 'Master' OR EXISTS (SELECT 1 FROM dbo.fn_GetScopedMachGroupsForFilter(p_partitionId, p_scopeName, NULL) g
                                              JOIN dbo.machGroup mg ON mg.machGroupGuid = g.machGroupGuid WHERE mg.orgFK = o.id))
$$;
-- The views an admin may pick: its own and the shared ones.
CREATE FUNCTION dbo.fn_getMachineFilterViews(p_adminId numeric)
RETURNS TABLE (viewId int, viewName citext) LANGUAGE sql STABLE AS $$
    SELECT v.viewId, v.viewName FROM dbo.viewDef v WHERE v.adminId = p_adminId OR v.shareAll = 1
$$;
-- Alerts and message consumers (003, 013; machine groups above): the host's
-- default alert e-mail templates and a partition's own ones, and the host's 26-digit id generator.
CREATE TABLE dbo.alertTemplateDefault (id int PRIMARY KEY, subject citext, body citext);
CREATE TABLE dbo.alertTemplate (id int, subject citext, body citext, partitionId numeric(26,0));
CREATE FUNCTION dbo.fn_GenerateKid() RETURNS numeric(26,0) LANGUAGE sql VOLATILE AS $$
    SELECT (1e25 + floor(random() * 9e25))::numeric(26,0)
$$;
-- Web (009): machine quick view (organisations, groups, scoped functions and views above)
CREATE TABLE dbo.agentCountry (agentGuid numeric(26,0) PRIMARY KEY, gatewayCountry citext);
CREATE TABLE dbo.userLogon (agentGuid numeric(26,0) PRIMARY KEY, loginName citext, disableTicket int);
CREATE TABLE dbo.lastReboot (agentGuid numeric(26,0) PRIMARY KEY, rebootTime timestamp);
CREATE TABLE dbo.vproInventory (vProInventoryId int PRIMARY KEY, agentGuid numeric(26,0));
-- The admin's quick-view columns (comma-separated column ids; empty for all).
CREATE TABLE dbo.adminHomeDefaults (adminId int PRIMARY KEY, agentDashCol citext);
-- The data layer (006 BelnetiaHelper, SettingsHelper, PridavexDatabase; organisations, groups and scopes above): the
-- organisations and groups below one, the host's temp values, and the SQL Server built-ins sp_helpdb and SERVERPROPERTY.
CREATE TABLE dbo.tempData (tempName citext, tempValue citext, creationDate timestamp);
-- The organisation and the organisations below it.
CREATE FUNCTION dbo.fn_getchildorgs(p_orgId numeric) RETURNS TABLE (orgid numeric(26,0)) LANGUAGE sql STABLE AS $$
    WITH RECURSIVE o AS (SELECT id FROM kasadmin.org WHERE id = p_orgId
        UNION SELECT c.id FROM kasadmin.org c JOIN o ON c.parentId = o.id)
    SELECT id FROM o
$$;
-- The groups (one id or a comma list) and the groups below them.
CREATE FUNCTION dbo.fn_GetChildMachGroups(p_groups text) RETURNS TABLE (machGroupGuid numeric(26,0)) LANGUAGE sql STABLE AS $$
    WITH RECURSIVE g AS (SELECT m.machGroupGuid FROM dbo.machGroup m WHERE m.machGroupGuid::text = ANY (string_to_array(replace(p_groups, ' ', ''), ','))
        UNION SELECT c.machGroupGuid FROM dbo.machGroup c JOIN g ON c.parentGroupGuid = g.machGroupGuid)
    SELECT machGroupGuid FROM g
$$;
CREATE FUNCTION dbo.fn_GetChildMachGroups(p_group numeric) RETURNS TABLE (machGroupGuid numeric(26,0)) LANGUAGE sql STABLE AS $$
    SELECT * FROM dbo.fn_GetChildMachGroups(p_group::text)
$$;
-- sp_helpdb <name>: one cursor per result set (the database; its files), read through ADOGateway.ExecuteDbDataReader.
-- The host's database is this one; its data file is named <name>_dat, with the size in KB.
CREATE FUNCTION dbo.sp_helpdb(p_name text) RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
DECLARE db refcursor; files refcursor;
BEGIN
    OPEN db FOR SELECT p_name AS name, round(pg_database_size(current_database()) / 1048576.0, 2) || ' MB' AS db_size,
        pg_get_userbyid(d.datdba)::text AS owner, d.oid::int AS dbid, NULL::text AS created, NULL::text AS status, 150 AS compatibility_level
        FROM pg_database d WHERE d.datname = current_database();
    RETURN NEXT db;
    OPEN files FOR SELECT p_name || '_dat' AS name, 1 AS fileid, current_setting('data_directory') AS filename, 'PRIMARY' AS filegroup,
        pg_database_size(current_database()) / 1024 || ' KB' AS size, 'Unlimited' AS maxsize, '0 KB' AS growth, 'data only' AS usage;
    RETURN NEXT files;
END $$;
-- SERVERPROPERTY: the server's version stands for its product version and level.
CREATE FUNCTION dbo.serverproperty(p_name text) RETURNS text LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN lower(p_name) IN ('productversion', 'productlevel') THEN current_setting('server_version') END
$$;
-- Web (009) console API settings: the message engine's scheduled events (the endpoint it runs, every IntervalIncrement
-- of its interval type), their run instances, and the interval types.
CREATE TABLE hermes.Event (EventID serial PRIMARY KEY, EventDesc citext, EventEndpoint citext, Data citext, EventIntervalTypeID int,
    EffectiveDate timestamp, ExpirationDate timestamp, IntervalIncrement int, Active int, PartitionId numeric(26,0));
CREATE TABLE hermes.EventInstance (EventInstanceID serial PRIMARY KEY, EventID int);
CREATE TABLE hermes.EventInstanceHistory (EventInstanceID int, EventID int);
CREATE VIEW hermes.vEventIntervalTypes AS
    SELECT * FROM (VALUES (1, 'System'::citext, 'MINUTE'::citext), (2, 'System', 'HOUR')) t (EventIntervalTypeId, EventTypeDesc, IntervalTypeDesc);
-- EXEC Hermes.AddUpdateEvent with named arguments; EventID 0 (the plug-in's only form) adds the event.
CREATE PROCEDURE hermes.AddUpdateEvent(EventID int, EventDesc text, EventEndpoint text, Data text, DataFileSpec text,
    EventIntervalTypeID int, EffectiveDate timestamp, ExpirationDate timestamp, IntervalIncrement int,
    CreateOwnerCalendarEntries boolean, NotifyOwnerOnStartAndCompletion boolean, NotifySubscribersOnCompletion boolean,
    OwnerUserName text, OwnerCoveredPAssword text, StartNotificationNote text, CompletionNotificationNote text,
    SuspenseIntervalTypeID int, SuspenseIntervalIncrement int, SuspenseExpirationEventID int, SuspenseExpirationNote text,
    ErrorEventID int, errorNote text, PreparationEventID int, PreparationEventData text, Active boolean, UpdatedBy text,
    OrgCalendarScheduleID int, RunCount int, PartitionId numeric) LANGUAGE sql AS $$
    INSERT INTO hermes.Event (EventDesc, EventEndpoint, Data, EventIntervalTypeID, EffectiveDate, ExpirationDate, IntervalIncrement, Active, PartitionId)
    VALUES (EventDesc, EventEndpoint, Data, EventIntervalTypeID, EffectiveDate, ExpirationDate, IntervalIncrement, Active::int, PartitionId)
$$;
-- Jobs (008) product metrics: the host's partitions and their type ('client' for a customer's).
CREATE TABLE dbo.partnerPartitions (partitionId numeric(26,0) PRIMARY KEY, partitionType citext);
