/*
 * Tests the client's jobs that work only on the local database. xUnit builds a new instance for
 * each test, so every test gets its own temporary SQLite file, which Dispose closes and deletes.
 */
using System;
using System.IO;
using System.Linq;
using SQLite;
using Xunit;
using static WashApp.AlverenRestClient;

namespace WashApp.Tests
{
    /// <summary>The client's jobs that need no server, each on a temporary SQLite file.</summary>
    public class LocalJobsTests : IDisposable
    {
        /// <summary>
        /// The GUID name keeps the files of tests that run in parallel apart.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db3");
        readonly SQLiteConnection db;
        readonly AlverenRestClient client = new AlverenRestClient("http://127.0.0.1:9", "IMSI-1", "alice", "secret");

        public LocalJobsTests() => db = new SQLiteConnection(file);

        public void Dispose()
        {
            db.Close();
            File.Delete(file);
        }

        [Fact]
        public void InitWhitelistSeedsDefaultsOnlyIntoAnEmptyTable()
        {
            // On an empty table, three default entries are inserted, and the last of them is a
            // DELETE.
            client.initWhitelist(db);
            var rows = db.Table<WhitelistEntry>().OrderBy(e => e.id).ToList();
            Assert.Equal(new[] { "IMSI-1", "23AEF7D7", "04D8847AFE3880" }, rows.Select(e => e.userId));
            Assert.Equal(new[] { "ADD", "ADD", "DELETE" }, rows.Select(e => e.action));

            // The table now holds one row that is not a default, and the second call must leave it
            // alone.
            db.DeleteAll<WhitelistEntry>();
            db.Insert(new WhitelistEntry { userId = "SYNCED", action = "ADD" });
            client.initWhitelist(db);
            Assert.Equal("SYNCED", db.Table<WhitelistEntry>().Single().userId);
        }

        [Fact]
        public void InitCdrListsStoredRecords()
        {
            // With no records the result is only the separator "---". Each record then adds
            // cbId-sessionId followed by "---".
            Assert.Equal("---", client.initCDR(db));
            db.Insert(new ChargeDetailRecord { cbId = "cb1", sessionId = "s1" });
            db.Insert(new ChargeDetailRecord { cbId = "cb2", sessionId = "s2" });
            Assert.Equal("---cb1-s1---cb2-s2---", client.initCDR(db));
        }

        [Fact]
        public void SendCdrBuildsOneDocumentPerPendingChargeBox()
        {
            client.initCDR(db);
            Assert.Equal("no CDR to send", client.sendCDR(db));
            db.Insert(new ChargeDetailRecord { cbId = "cb1", cdrData = "{\"a\":1}" });
            db.Insert(new ChargeDetailRecord { cbId = "cb1", cdrData = "{\"b\":2}" });
            // Rows that are already sent or confirmed are left out. The two pending cb1 rows are
            // joined into one document and cb2 gets its own.
            db.Insert(new ChargeDetailRecord { cbId = "cb1", cdrData = "{\"sent\":1}", sentToETS = 1 });
            db.Insert(new ChargeDetailRecord { cbId = "cb2", cdrData = "{\"c\":3}" });
            db.Insert(new ChargeDetailRecord { cbId = "cb3", cdrData = "{\"confirmed\":1}", confirmedFromETS = 1 });

            Assert.Equal("no CDR to send"
                + "{\"chargeDetailRecords\":[{\"a\":1},{\"b\":2} ]}\n--"
                + "{\"chargeDetailRecords\":[{\"c\":3} ]}\n--", client.sendCDR(db));
        }
    }
}
