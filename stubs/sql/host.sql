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
    partitionId numeric(26,0) DEFAULT 1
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
    sessionExpiration timestamp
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

-- The console API client (006 BelnetiaApiHelper, EndpointRemediationHelper): the agent's audit (computer name,
-- OS) and its label with the online state.
CREATE TABLE dbo.userIpInfo (agentGuid numeric(26,0) PRIMARY KEY, computerName citext, ipAddress citext, macAddr citext, osType citext, osInfo citext);
CREATE TABLE dbo.vAgentLabel (agentGuid numeric(26,0) PRIMARY KEY, agentGuidStr citext, displayName citext, online int, currentLogin citext, transitionTime timestamp);
