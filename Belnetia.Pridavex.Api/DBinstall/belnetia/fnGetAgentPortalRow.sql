IF OBJECT_ID(N'belnetia.fnGetAgentPortalRow') IS NOT NULL
    DROP FUNCTION belnetia.fnGetAgentPortalRow
GO
-- The site (PortalInfo row) of an agent: the row of its machine group or a group above it (install type 1),
-- else the row of its organisation or an organisation above it (install type 0).
CREATE FUNCTION belnetia.fnGetAgentPortalRow(@agentGuid numeric(26,0))
RETURNS TABLE
AS
RETURN (
    SELECT TOP 1 p.Id, p.PortalKey, p.SiteId, p.Name, p.OrgId, p.InstallType, p.AutoInstall, p.IsValid, p.PartitionId
    FROM belnetia.PortalInfo p
    JOIN dbo.machNameTab mt ON mt.agentGuid = @agentGuid AND mt.partitionId = p.PartitionId
    JOIN dbo.machGroup mg ON mg.machGroupGuid = mt.machGroupGuid
    WHERE (ISNULL(p.InstallType, 0) <> 0 AND mt.machGroupGuid IN (SELECT machGroupGuid FROM dbo.fn_GetChildMachGroups(p.OrgId)))
       OR (ISNULL(p.InstallType, 0) = 0 AND mg.orgFK IN (SELECT orgid FROM dbo.fn_getchildorgs(p.OrgId)))
    ORDER BY ISNULL(p.InstallType, 0) DESC
)
