IF OBJECT_ID(N'belnetia.fnGetAgentPortalRow') IS NOT NULL DROP FUNCTION belnetia.fnGetAgentPortalRow
EXEC('CREATE FUNCTION belnetia.fnGetAgentPortalRow(@agentGuid numeric(26,0))
RETURNS TABLE
AS
RETURN (
    SELECT TOP 1 p.*
    FROM belnetia.PortalInfo p
    JOIN dbo.machNameTab m ON m.agentGuid = @agentGuid AND m.partitionId = p.PartitionId
    JOIN dbo.machGroup g ON g.machGroupGuid = m.machGroupGuid
    WHERE (ISNULL(p.InstallType, 0) = 0 AND p.OrgId = g.orgFK) OR (ISNULL(p.InstallType, 0) <> 0 AND p.OrgId = g.machGroupGuid)
    ORDER BY ISNULL(p.InstallType, 0) DESC
)')
