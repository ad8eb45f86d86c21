CREATE PROCEDURE belnetia.DeleteStale_ConfigLogs
AS
BEGIN
    DELETE FROM belnetia.ConfigLogs WHERE CreatedDateTime < DATEADD(day, -30, GETUTCDATE())
END
