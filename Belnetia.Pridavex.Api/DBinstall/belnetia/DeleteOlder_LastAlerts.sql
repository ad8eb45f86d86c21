CREATE PROCEDURE belnetia.DeleteOlder_LastAlerts
AS
BEGIN
    DELETE FROM belnetia.LastAlerts WHERE AlertDateTime < DATEADD(day, -30, GETUTCDATE())
END
