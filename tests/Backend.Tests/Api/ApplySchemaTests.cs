using Belnetia.Pridavex.Api.Controllers;
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Api
{
    [Collection("db")]
    public class ApplySchemaTests
    {
        private readonly Db _db;
        public ApplySchemaTests(Db db) { _db = db; }

        [Fact]
        public void FreshDatabaseGetsSchemaAndSecondRunSucceeds()
        {
            Assert.True(_db.FirstApply.Success);
            Assert.DoesNotContain("***Failed", _db.FirstApply.LogMessage);
            Assert.Contains("Execute TYPE: Table", _db.FirstApply.LogMessage);
            Assert.Equal(1, ADOGateway.ExecuteScalarInt(
                "select count(*) from information_schema.tables where table_schema = 'belnetia' and table_name = 'clients'"));

            var again = new PridavexVsaController().ApplySchema("Belnetia");
            Assert.True(again.Success);
            Assert.DoesNotContain("***Failed", again.LogMessage);
            Assert.Contains("not found", new PridavexVsaController().ApplySchema("other").LogMessage);
        }
    }
}
