using System;
using System.IO;
using Npgsql;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// A fresh stand-in database for the test run, dropped after it: BELNETIA_DB's database name with "_test_" and the process id, rebuilt from
    /// stubs/sql/host_functions.sql and stubs/sql/host.sql, with the plug-in schema applied; BELNETIA_DB then points at it for this process.
    /// </summary>
    public sealed class Db : IDisposable
    {
        public readonly Belnetia.Pridavex.Common.Models.ResultInfo FirstApply;

        /// <summary>SQL that leaves one admin session: admin ann (7) in the Master scope (3), app session 1234 in partition 1
        /// that expires in an hour, sessions extended by 600 s.</summary>
        public const string AdminSession = @"delete from siteParams; delete from appSession; delete from wsSession; delete from adminIdTab;
            delete from administrators; delete from adminScope; delete from adminDefaults;
            insert into siteParams (sessionPeriod) values (600);
            insert into adminScope (id, ref) values (3, 'Master');
            insert into adminIdTab (adminId, adminName) values (7, 'ann');
            insert into administrators (adminName) values ('ann');
            insert into appSession (appSessionId, adminId, partitionId, adminScopeFK, sessionExpiration) values (1234, 7, 1, 3, localtimestamp + interval '1 hour');
            ";

        public Db()
        {
            var cs = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("BELNETIA_DB")
                ?? "Host=127.0.0.1;Port=5432;Database=ksubscribers;Username=postgres;Password=postgres");
            cs.Database += "_test_" + System.Diagnostics.Process.GetCurrentProcess().Id;
            var admin = new NpgsqlConnectionStringBuilder(cs.ConnectionString) { Database = "postgres", Pooling = false };
            _admin = admin.ConnectionString;
            _name = cs.Database;
            Exec(admin.ConnectionString, $"DROP DATABASE IF EXISTS \"{cs.Database}\" WITH (FORCE)");
            Exec(admin.ConnectionString, $"CREATE DATABASE \"{cs.Database}\"");
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Backend.slnx"))) dir = Path.GetDirectoryName(dir);
            foreach (var f in new[] { "host_functions.sql", "host.sql" })
            {
                var file = Path.Combine(dir, "stubs", "sql", f);
                if (File.Exists(file)) Exec(admin.ConnectionString.Replace("Database=postgres", "Database=" + cs.Database), File.ReadAllText(file));
            }
            Environment.SetEnvironmentVariable("BELNETIA_DB", cs.ConnectionString);
            // The plug-in's own schema, as the site's ApplySchema job creates it from the install folder.
            FirstApply = new Belnetia.Pridavex.Api.Helpers.PridavexHelper().ApplySchema("belnetia");
        }

        private readonly string _admin, _name;

        public void Dispose()
        {
            NpgsqlConnection.ClearAllPools();
            Exec(_admin, $"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");
        }

        static void Exec(string connectionString, string sql)
        {
            using (var conn = new NpgsqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn)) cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>Tests that use the database share it and run one at a time.</summary>
    [CollectionDefinition("db", DisableParallelization = true)]
    public class DbCollection : ICollectionFixture<Db> { }
}
