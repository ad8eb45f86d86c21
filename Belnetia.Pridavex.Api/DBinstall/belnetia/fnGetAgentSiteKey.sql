IF OBJECT_ID(N'belnetia.fnGetAgentSiteKey') IS NOT NULL
    DROP FUNCTION belnetia.fnGetAgentSiteKey
GO
-- The site key of the agent's site (fnGetAgentPortalRow).
CREATE FUNCTION belnetia.fnGetAgentSiteKey(@agentGuid numeric(26,0))
RETURNS nvarchar(250)
AS
BEGIN
    RETURN (SELECT PortalKey FROM belnetia.fnGetAgentPortalRow(@agentGuid))
END
