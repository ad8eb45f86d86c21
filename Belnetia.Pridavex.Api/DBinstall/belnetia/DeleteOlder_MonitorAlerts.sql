CREATE PROCEDURE belnetia.DeleteOlder_MonitorAlerts
AS
BEGIN
    DELETE FROM belnetia.MonitorAlerts WHERE EventDateTime < DATEADD(day, -30, GETUTCDATE())
END
