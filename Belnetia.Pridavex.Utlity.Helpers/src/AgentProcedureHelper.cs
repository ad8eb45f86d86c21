/*
 * Deletes an agent procedure's rows from three script tables, taking either its id or a name that
 * is first resolved to an id.
 */
using System.Data;

using Pridavex.Commons.DataAccess.ADO;

namespace Belnetia.Pridavex.Utlity.Helpers
{
    public class AgentProcedureHelper
    {
        public void DeleteAgentProcedureIfExists( string name )
        {
            var id=ADOGateway.ExecuteScalarInt(
                    "select scriptId from scriptIdTab where scriptName=@name",
                    ADOGateway.CreateParameter("@name", DbType.String, name )
                );

            DeleteAgentProcedureIfExists( id );
        }

        public void DeleteAgentProcedureIfExists( int scriptId )
        {
            // An id of zero or less skips every delete, so a name lookup that yields 0 does
            // nothing.
            if ( scriptId > 0 )
            {
                // Rows in scriptThenElse and scriptIf go first; the scriptIdTab row, which the
                // name lookup reads, is deleted last.
                ADOGateway.ExecuteNonQuery( $"delete from scriptThenElse where scriptId = {scriptId}" );
                ADOGateway.ExecuteNonQuery( $"delete from scriptIf where scriptId = {scriptId}" );
                ADOGateway.ExecuteNonQuery( $"delete from scriptIdTab where scriptId = {scriptId}" );
            }
        }
    }
}
