/*
 * Checks schema installation in four ways: the first run made by the shared Db fixture, a repeat
 * run through PridavexVsaController, a rejected unknown schema name, and a one-file schema folder
 * whose function script only creates the function yet must still install on a second run.
 */
using System.IO;
using Belnetia.Pridavex.Api.Controllers;
using Belnetia.Pridavex.Api.Helpers;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Commons.Utility.Paths;
using Xunit;

namespace Backend.Tests.Api
{
    [Collection("db")]
    public class ApplySchemaTests
    {
        /// <summary>
        /// The db collection's shared fixture, whose FirstApply result is checked as the first run
        /// on a fresh database.
        /// </summary>
        private readonly Db _db;
        public ApplySchemaTests(Db db) { _db = db; }

        [Fact]
        public void FreshDatabaseGetsSchemaAndSecondRunSucceeds()
        {
            Assert.True(_db.FirstApply.Success);
            Assert.DoesNotContain("***Failed", _db.FirstApply.LogMessage);
            // 'Execute TYPE: Table' in the log shows that tables were created, and
            // belnetia.clients must exist afterwards.
            Assert.Contains("Execute TYPE: Table", _db.FirstApply.LogMessage);
            Assert.Equal(1, ADOGateway.ExecuteScalarInt(
                "select count(*) from information_schema.tables where table_schema = 'belnetia' and table_name = 'clients'"));

            var again = new PridavexVsaController().ApplySchema("Belnetia");
            Assert.True(again.Success);
            Assert.DoesNotContain("***Failed", again.LogMessage);
            // An unknown schema name fails with 'not found' in the message.
            var other = new PridavexVsaController().ApplySchema("other");
            Assert.False(other.Success);
            Assert.Contains("not found", other.LogMessage);
        }

        [Fact]
        public void FunctionFileThatOnlyCreatesItIsInstalledFirstTimeAndAgain()
        {
            // A schema folder of the install whose function file does not drop the function itself.
            var dir = Path.Combine(PridavexPaths.GetPathPridavexRoot(), "DBinstall", "createonly");
            Directory.CreateDirectory(dir);
            // map.xml lists one Function object and its file. The script holds only CREATE
            // FUNCTION, with no drop.
            File.WriteAllText(Path.Combine(dir, "map.xml"), "<map><File ObjType=\"Function\" ObjName=\"belnetia.fnTwice\">fnTwice.sql</File></map>");
            File.WriteAllText(Path.Combine(dir, "fnTwice.sql"), "CREATE FUNCTION belnetia.fnTwice(@n int)\nRETURNS int\nAS\nBEGIN\n    RETURN @n * 2\nEND\n");
            try
            {
                foreach (var run in new[] { "first", "second" })
                {
                    // Runs twice. The second run, with the function already present, must also log
                    // no failure and leave fnTwice(4) returning 8.
                    var r = new PridavexHelper().ApplySchemaCore("createonly", "none.xml", false);
                    Assert.DoesNotContain("***Failed", r.LogMessage);
                    Assert.Equal(8, ADOGateway.ExecuteScalarInt("select belnetia.fnTwice(4)"));
                }
            }
            finally
            {
                // Removes the folder and the function so that later runs start without them.
                Directory.Delete(dir, true);
                ADOGateway.ExecuteNonQuery("IF OBJECT_ID(N'belnetia.fnTwice') IS NOT NULL DROP FUNCTION belnetia.fnTwice");
            }
        }
    }
}
