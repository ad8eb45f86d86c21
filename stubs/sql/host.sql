-- Stand-in for the RMM host's own database objects (SQL Server database ksubscribers) that the plug-in
-- reads and writes: only the tables, columns, views and functions the code uses, in PostgreSQL form
-- (ids numeric(26,0), strings citext, bits int). The plug-in's own belnetia.* schema is not here: 004's
-- ApplySchema job creates it from 004_BelnetiaPridavexApi/DBinstall.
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
CREATE TABLE dbo.administrators (adminName citext PRIMARY KEY, sessionExpiration timestamp);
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
CREATE TABLE dbo.siteParams (sessionPeriod int);

-- 1 when the session's admin works in the master scope.
CREATE FUNCTION dbo.fn_CheckSuperRole(p_appSessionId numeric) RETURNS int LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.appSession a JOIN dbo.adminScope s ON s.id = a.adminScopeFK
                             WHERE a.appSessionId = p_appSessionId AND s.ref = 'Master') THEN 1 ELSE 0 END
$$;

-- Agent procedures
CREATE TABLE dbo.scriptIdTab (scriptId int PRIMARY KEY, scriptName citext);
CREATE TABLE dbo.scriptIf (scriptId int, ifIndex int);
CREATE TABLE dbo.scriptThenElse (scriptId int, stepIndex int);

-- Agent lists, pickers and the saved machine filter (004 Agent, OrgGroup, PridavexVsa, RSession controllers)
CREATE TABLE dbo.agentState (agentGuid numeric(26,0) PRIMARY KEY, online int DEFAULT 0, currentLogin citext, toolTipNotes citext);
-- An agent's label: its name from machNameTab, its state from agentState.
CREATE VIEW dbo.vAgentLabel AS
    SELECT m.agentGuid, m.displayName, coalesce(s.online, 0) AS online, m.agentGuidStr, s.currentLogin, s.toolTipNotes
    FROM dbo.machNameTab m LEFT JOIN dbo.agentState s ON s.agentGuid = m.agentGuid;
CREATE TABLE dbo.userIpInfo (
    agentGuid numeric(26,0) PRIMARY KEY,
    computerName citext, ipAddress citext, defaultGateway citext, macAddr citext, osType citext, osInfo citext
);
CREATE TABLE kasadmin.org (id numeric(26,0) PRIMARY KEY, ref citext, partitionId numeric(26,0) DEFAULT 1);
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
        SELECT m.agentGuid FROM dbo.machNameTab m JOIN dbo.viewDef v ON v.viewId = %s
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
RETURNS TABLE (id numeric(26,0), org_ref citext) LANGUAGE sql STABLE AS $$
    SELECT o.id, o.ref FROM kasadmin.org o
    WHERE o.partitionId = p_partitionId
      AND (p_scopeName::citext = 'Master' OR EXISTS (SELECT 1 FROM dbo.fn_GetScopedMachGroupsForFilter(p_partitionId, p_scopeName, NULL) g
                                              JOIN dbo.machGroup mg ON mg.machGroupGuid = g.machGroupGuid WHERE mg.orgFK = o.id))
$$;
-- The views an admin may pick: its own and the shared ones.
CREATE FUNCTION dbo.fn_getMachineFilterViews(p_adminId numeric)
RETURNS TABLE (viewId int, viewName citext) LANGUAGE sql STABLE AS $$
    SELECT v.viewId, v.viewName FROM dbo.viewDef v WHERE v.adminId = p_adminId OR v.shareAll = 1
$$;
