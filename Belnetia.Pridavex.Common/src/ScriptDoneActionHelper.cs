/*
 * Maintains rows in the scriptDoneAction table that link a script id and an execution condition to
 * a handler id, and deletes a script's rows from its if, then/else and id tables. Each method runs
 * one database call through ADOGateway, and any exception is swallowed and reported as a false
 * return.
 */
using System;
using System.Data;
using System.Data.Common;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Commons.DynamicScript;

namespace Belnetia.Pridavex.Common
{
    public class ScriptDoneActionHelper
    {
        /// <param name="execCondition">0 Default; 1 Success; 2 Failure</param>
        public static bool RegisterScript(Script script, string consumerClassName, int execCondition)
        {
            // Builds the handler id from a fixed two-part, pipe-separated prefix and the consumer
            // class name, and stores it with the script id and the condition.
            try
            {
                // A null script or a script with no name returns false without touching the
                // database.
                if (script != null && !string.IsNullOrEmpty(script.Name))
                {
                    var handlerId = string.Format("GIDocs|GIDocsPlugin|{0}", consumerClassName);
                    // The INSERT is positional: script id, condition, handler id, then a constant
                    // 1, so the table's column order must match these four values. The id and
                    // condition are formatted into the text and only the handler id is a
                    // parameter.
                    ADOGateway.ExecuteNonQuery(String.Format("INSERT INTO scriptDoneAction VALUES ({0}, {1}, @handlerId, 1)", script.Id, execCondition),
                        new DbParameter[] { ADOGateway.CreateParameter("@handlerId", DbType.String, handlerId) });
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                // The exception is discarded without logging, so false is the only sign of
                // failure.
                return false;
            }
        }

        /// <param name="execCondition">0 Default; 1 Success; 2 Failure</param>
        public static bool UnRegisterScript(int scriptId, int execCondition)
        {
            try
            {
                // Deletes every row for this script and condition, whatever its handler id.
                ADOGateway.ExecuteNonQuery(String.Format("DELETE FROM scriptDoneAction WHERE scriptId = {0} AND execCondition = {1}", scriptId, execCondition));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <remarks>Internal use only</remarks>
        public static bool CleanUpScript(int scriptId)
        {
            try
            {
                // Runs three DELETE statements in one batch against the same @id, clearing the
                // script's if rows, then/else rows and id row together.
                ADOGateway.ExecuteNonQuery(@"delete dbo.scriptIf where scriptId=@id
                            delete dbo.scriptThenElse where scriptId=@id
                            delete dbo.scriptIdTab where scriptId=@id",
                    new DbParameter[] { ADOGateway.CreateParameter("@id", DbType.Int32, scriptId) });

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
