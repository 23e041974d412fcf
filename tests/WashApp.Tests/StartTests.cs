using System;
using System.IO;
using System.Linq;
using SQLite;
using WashApp.RestServer;
using Xunit;
using static WashApp.AlverenRestClient;

namespace WashApp.Tests
{
    /// <summary>MainActivity launched through the Android host stand-in, against the server stand-in.</summary>
    public class StartTests : IDisposable
    {
        readonly string home = Directory.CreateTempSubdirectory().FullName;
        readonly string savedHome = Environment.GetEnvironmentVariable("HOME");
        readonly string url = "http://127.0.0.1:" + ServerJobsTests.FreePort();
        readonly Server server;

        public StartTests()
        {
            server = new Server(url);
            // The personal folder, where the app keeps washapp.db3.
            Environment.SetEnvironmentVariable("HOME", home);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", savedHome);
            server.Dispose();
            Directory.Delete(home, true);
        }

        SQLiteConnection Start(string password, params string[] extras)
        {
            var args = new[] { "serverUrl=" + url, "imsi=IMSI-ALICE", "username=alice", "password=" + password };
            // Main returns 1 when OnCreate ends with an exception, so 0 shows that the run
            // completed without one.
            Assert.Equal(0, Android.App.Host.Main(args.Concat(extras).ToArray()));
            return new SQLiteConnection(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "washapp.db3"));
        }

        [Fact]
        public void StartSyncsTheUserAndPays()
        {
            using var db = Start("wash123", "amount=500", "cbId=CB-7", "barcode=1234567890");
            var user = db.Table<MainActivity.Userdata>().Single();
            Assert.Equal(("alice", "119"), (user.Username, user.VendorId));
            Assert.Equal(2, db.Table<Contract>().Count());
            Assert.Equal(3, db.Table<Vendor>().Count());
            Assert.Equal(new[] { "2BD38427", "FBC88427", "23AEF7D7" }, db.Table<WhitelistEntry>().Select(e => e.userId));
            Assert.Equal("CB-7", db.Table<BlueCodeAuthData>().Single().cbId);
            // paymentEnvironment is static, so it keeps the value from the last start in this
            // process.
            Assert.Equal("1", MainActivity.paymentEnvironment);
        }

        [Fact]
        public void StartStopsAfterRefusedCredentials()
        {
            using var db = Start("wrong");
            // The three rows are the defaults seeded before the login token is asked for. Userdata
            // and ETAG were never created, so GetTableInfo finds no columns.
            Assert.Equal(3, db.Table<WhitelistEntry>().Count());
            Assert.Empty(db.GetTableInfo("Userdata"));
            Assert.Empty(db.GetTableInfo("ETAG"));
        }
    }
}
