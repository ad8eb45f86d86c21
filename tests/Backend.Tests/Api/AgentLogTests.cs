/*
 * Exercises the agent log endpoints of AgentController against the test database. Each test clears
 * and fills its log tables with raw SQL, calls one endpoint with session "1234", and checks the
 * rows, totals and times that come back. The constructor gives admin ann a -60 minute client
 * offset, so most expected times are the stored time one hour earlier, given as Unix seconds by T.
 * Searches match text without regard to case, and results come newest first, paged by Page and
 * PageSize. The last test builds a temporary profile tree on disk and checks that deletes succeed
 * only for an agent in ann's partition.
 */
using System;
using System.IO;
using Belnetia.Pridavex.Api.Controllers;
using Belnetia.Pridavex.Api.Models;
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Api
{
    /// <summary>One agent's logs, paged with search, and deleting from its user-profile folder (004 AgentController).</summary>
    [Collection("db")]
    public class AgentLogTests
    {
        /// <summary>
        /// A twenty-four digit agent id. It is interpolated unquoted into the SQL, so the rows get
        /// it as a numeric literal, while the search models carry it as a string.
        /// </summary>
        const string Agent = "123456789012345678901234";
        /// <summary>
        /// Search start time. Rows later than 23:00 on 2024-03-10, such as the 23:30 row below,
        /// fall outside the window.
        /// </summary>
        static readonly DateTime Day = new DateTime(2024, 3, 10, 23, 0, 0);
        readonly AgentController _c = new AgentController();

        public AgentLogTests()
        {
            // admin ann, 60 minutes behind the server; day tables 2024-03-03..10 (the lookup takes 04..10)
            ADOGateway.ExecuteNonQuery(Db.AdminSession + @"delete from serverInfo; update siteParams set servername = 'srv';
                insert into adminDefaults (adminName, tzClientMinOffset, langId) values ('ann', -60, 2);
                select createLogDayTables('2024-03-10', 8)");
        }

        /// <summary>
        /// Seconds since 1970-01-01 for a March 2024 time taken as UTC. For T(10, 11), midnight of
        /// the 10th is 1710028800, plus 39600 for eleven hours gives 1710068400.
        /// </summary>
        static long T(int day, int hour, int min = 0) => (long)(new DateTime(2024, 3, day, hour, min, 0) - new DateTime(1970, 1, 1)).TotalSeconds;
        /// <summary>
        /// Page size 1 puts exactly one row on each page, so Total and the page contents can be
        /// checked apart.
        /// </summary>
        static AgentLogSearch Search(string s) => new AgentLogSearch { AgentGuid = Agent, StartTime = Day, Search = s, Page = 1, PageSize = 1 };

        [Fact]
        public void AgentLogFromTheSevenLatestDayTablesPagedWithSearch()
        {
            // Of the six rows only two count: 'backup done' misses the search, agent 5 is another
            // agent, 23:30 is past the start, and the 2024-03-03 table is older than the seven
            // tables the lookup reads.
            ADOGateway.ExecuteNonQuery($@"delete from errorlog20240310; delete from errorlog20240306; delete from errorlog20240303;
                insert into errorlog20240310 values ({Agent}, '2024-03-10 12:00', 'Disk full'), ({Agent}, '2024-03-10 12:30', 'backup done'),
                    (5, '2024-03-10 12:00', 'disk of another agent'), ({Agent}, '2024-03-10 23:30', 'disk later than the start');
                insert into errorlog20240306 values ({Agent}, '2024-03-06 08:00', 'disk check');
                insert into errorlog20240303 values ({Agent}, '2024-03-03 08:00', 'disk beyond seven days')");
            var r = _c.GetAgentLog(Search("disk"), "1234");
            Assert.True(r.Success, r.LogMessage);
            Assert.Equal(2, r.Total);
            Assert.Equal("Disk full", Assert.Single(r.Data).Info);
            // The stored 12:00 comes back as 11:00 in UTC seconds, moved by ann's -60 minute
            // offset.
            Assert.Equal(T(10, 11), r.Data[0].EventTime);
            var p2 = Search("disk"); p2.Page = 2;
            // Page 2 holds the older match, the 2024-03-06 08:00 row, shifted to 07:00.
            Assert.Equal(T(6, 7), Assert.Single(_c.GetAgentLog(p2, "1234").Data).EventTime);
        }

        [Fact]
        public void LogSearchWithNoMatchIsEmpty()
        {
            // With nothing matching, the call still succeeds, with Total 0 and an empty page.
            var s = Search("no such text"); s.StartTime = new DateTime(2024, 3, 10);
            var r = _c.GetAgentLog(s, "1234");
            Assert.True(r.Success, r.LogMessage);
            Assert.Equal(0, r.Total);
            Assert.Empty(r.Data);
        }

        [Fact]
        public void WindowsEventLogWithFieldSearchAndTypeFilter()
        {
            // The third value is the log type joined to eventlogtype, where 2 is Security, and the
            // fourth is the category that EventLogCategory filters on.
            ADOGateway.ExecuteNonQuery($@"delete from eventlogtype; delete from nteventlog20240310; delete from nteventlog20240309;
                insert into eventlogtype values (1, 'Application'), (2, 'Security');
                insert into nteventlog20240310 values ({Agent}, '2024-03-10 09:00', 2, 8, '4624', 'Security-Auditing', 'Logon', 'ann', 'logged on'),
                    ({Agent}, '2024-03-10 09:30', 1, 1, '1000', 'App', 'None', 'bob', 'app crashed');
                insert into nteventlog20240309 values ({Agent}, '2024-03-09 09:00', 2, 16, '4625', 'Security-Auditing', 'Logon', 'bob', 'failed')");
            // 'Source:security' limits the search to the source field, which 'Security-Auditing'
            // matches. The type and category filters take comma lists, and PageSize 10 keeps both
            // matches on one page.
            var s = new AgentEventLogSearch { AgentGuid = Agent, StartTime = Day, Search = "Source:security", EventLogType = "1,2", EventLogCategory = "8,16", Page = 1, PageSize = 10 };
            var r = _c.GetAgentWindowsEventLogLog(s, "1234");
            Assert.True(r.Success, r.LogMessage);
            // Both Security-Auditing rows match, the 2024-03-10 row before the 2024-03-09 row.
            Assert.Equal(new[] { "4624", "4625" }, new[] { r.Data[0].EventId, r.Data[1].EventId });
            Assert.Equal("Security", r.Data[0].LogTypeName);
            Assert.Equal(T(10, 8), r.Data[0].EventTime);
            // An empty category list drops that filter, so the Application row with category 1 is
            // found by its 'app crashed' text.
            s.Search = "crash"; s.EventLogCategory = "";
            Assert.Equal("bob", Assert.Single(_c.GetAgentWindowsEventLogLog(s, "1234").Data).UserName);
        }

        [Fact]
        public void ConfigurationLogWithSearch()
        {
            // configlog is one table rather than a day table. Only the first row matches
            // 'check-in', and its 10:00 time is expected as 09:00.
            ADOGateway.ExecuteNonQuery($@"delete from configlog; insert into configlog values ({Agent}, '2024-03-09 10:00', 'Check-in period set'),
                ({Agent}, '2024-03-09 11:00', 'Proxy changed')");
            var r = _c.GetAgentConfigurationLog(Search("check-in"), "1234");
            Assert.True(r.Success, r.LogMessage);
            Assert.Equal("Check-in period set", Assert.Single(r.Data).Info);
            Assert.Equal(T(9, 9), r.Data[0].EventTime);
        }

        [Fact]
        public void RemoteControlLogWithSearch()
        {
            ADOGateway.ExecuteNonQuery($@"delete from PridavexRemoteControl.vRemoteControlLog;
                insert into PridavexRemoteControl.vRemoteControlLog values ({Agent}, 'joe', '2024-03-10 08:00', 'ann', '2024-03-10 08:20', 'Shared', 'Ended', '00:20:00'),
                    ({Agent}, 'joe', '2024-03-10 09:00', 'bob', '2024-03-10 09:05', 'Private', 'Ended', '00:05:00')");
            // Upper-case 'ANN' still matches the row whose admin column holds 'ann', and does not
            // match bob's row.
            var r = _c.GetAgentRemoteControlLog(Search("ANN"), "1234");
            Assert.True(r.Success, r.LogMessage);
            var l = Assert.Single(r.Data);
            // LastActiveTime is expected as exactly 08:20, with no shift by ann's offset, unlike
            // the day-table logs.
            Assert.Equal(("Shared", "00:20:00", "joe", T(10, 8, 20)), (l.Type, l.Duration, l.LastLoggedOnUser, l.LastActiveTime));
        }

        [Fact]
        public void LegacyRemoteControlLogWithAndWithoutDuration()
        {
            // The first row's 65000 read as milliseconds is 65 seconds. That gives
            // FormattedDuration 00:01:05, and the expected start is 08:01:05 less that, which is
            // 08:00. The refused row has 0 and gets start 0.
            ADOGateway.ExecuteNonQuery($@"delete from rcLog; insert into rcLog values ({Agent}, '2024-03-10 08:01:05', 65000, 'remote session', 1, 'ann'),
                ({Agent}, '2024-03-10 09:00', 0, 'remote session refused', 2, 'bob')");
            var s = Search("session"); s.PageSize = 10;
            var r = _c.GetAgentLegacyRemoteControlLog(s, "1234");
            Assert.True(r.Success, r.LogMessage);
            // Data[0] is the newer 09:00 row, which has no duration.
            Assert.Equal((0L, "00:00:00"), (r.Data[0].StartTime, r.Data[0].FormattedDuration));
            Assert.Equal((T(10, 8), "00:01:05", 1), (r.Data[1].StartTime, r.Data[1].FormattedDuration, r.Data[1].Type));
        }

        [Fact]
        public void AdminNotesOfOthersAreReadOnly()
        {
            // ann, the session's admin, wrote the older note and bob the newer one.
            ADOGateway.ExecuteNonQuery($@"delete from adminNotesLog; insert into adminNotesLog (agentGuid, eventTime, description, sessionAdmin)
                values ({Agent}, '2024-03-10 10:00', 'replaced disk', 'ann'), ({Agent}, '2024-03-10 11:00', 'disk ordered', 'bob')");
            var s = Search("disk"); s.PageSize = 10;
            var r = _c.GetAgentAdminNotes(s, "1234");
            Assert.True(r.Success, r.LogMessage);
            // bob's note is newest and read-only for ann. Her own note can be edited, and its
            // 10:00 time is expected shifted to 09:00.
            Assert.Equal(("bob", true), (r.Data[0].AdminName, r.Data[0].ReadOnly));
            Assert.Equal(("replaced disk", false, T(10, 9)), (r.Data[1].Note, r.Data[1].ReadOnly, r.Data[1].EventTime));
        }

        [Fact]
        public void DeleteFileAndFolderInUserProfileOfAnAgentInScope()
        {
            // A fresh folder under the temp path for each run, so nothing left by another run is
            // touched.
            var root = Path.Combine(Path.GetTempPath(), "profiles" + Guid.NewGuid().ToString("N"));
            var docs = Path.Combine(root, Agent, "docs");
            Directory.CreateDirectory(Path.Combine(docs, "old", "sub"));
            File.WriteAllText(Path.Combine(docs, "a.txt"), "a");
            File.WriteAllText(Path.Combine(docs, "old", "sub", "b.txt"), "b");
            // Maps the server name 'srv', set in siteParams by the constructor, to the temporary
            // root, under which the profile folders are named by agent id.
            ADOGateway.ExecuteNonQuery("insert into serverInfo values ('srv', @p)", ADOGateway.CreateParameter("@p", System.Data.DbType.String, root));
            // The agent in ann's partition 1, agent 555 in partition 2.
            ADOGateway.ExecuteNonQuery($@"delete from machGroup; delete from machNameTab; insert into machGroup (machGroupGuid, partitionId) values (100, 1), (200, 2);
                insert into machNameTab (agentGuid, machGroupGuid, partitionId) values ({Agent}, 100, 1), (555, 200, 2)");
            var other = Path.Combine(root, "555", "docs", "c.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(other));
            File.WriteAllText(other, "c");
            try
            {
                var file = _c.DeleteUserProfileItem(new AgentDeleteFile { AgentGuid = Agent, RelativePath = "docs", ItemToDelete = "a.txt" }, "1234");
                Assert.True(file.Success, file.LogMessage);
                // Deleting a folder removes it together with its subfolder and file, leaving docs
                // empty.
                var dir = _c.DeleteUserProfileItem(new AgentDeleteFile { AgentGuid = Agent, RelativePath = "docs", ItemToDelete = "old" }, "1234");
                Assert.True(dir.Success, dir.LogMessage);
                Assert.Empty(Directory.GetFileSystemEntries(docs));
                // A second delete of the same folder fails because it is gone.
                Assert.False(_c.DeleteUserProfileItem(new AgentDeleteFile { AgentGuid = Agent, RelativePath = "docs", ItemToDelete = "old" }, "1234").Success);
                // Agent 555 is outside ann's partition, so the delete fails and its file stays.
                Assert.False(_c.DeleteUserProfileItem(new AgentDeleteFile { AgentGuid = "555", RelativePath = "docs", ItemToDelete = "c.txt" }, "1234").Success);
                Assert.True(File.Exists(other));
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
