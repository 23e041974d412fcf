using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SQLite;
using WashApp.RestServer;
using Xunit;
using static WashApp.AlverenRestClient;

namespace WashApp.Tests
{
    /// <summary>The client's server jobs against the server stand-in on a free loopback port.</summary>
    public class ServerJobsTests : IDisposable
    {
        readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db3");
        readonly SQLiteConnection db;
        readonly string url = "http://127.0.0.1:" + FreePort();
        readonly Server server;

        public ServerJobsTests()
        {
            server = new Server(url);
            db = new SQLiteConnection(file);
        }

        public void Dispose()
        {
            server.Dispose();
            db.Close();
            File.Delete(file);
        }

        /// <summary>
        /// Port 0 lets the system pick a free loopback port. The port is read and then released so
        /// that the server or client can use it.
        /// </summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// wash123 is alice's password in the server data. Any other password makes the server
        /// answer 401.
        /// </summary>
        AlverenRestClient Client(string password = "wash123") => new AlverenRestClient(url, "IMSI-1", "alice", password);

        [Fact]
        public async Task LoginStoresContractsAndETags()
        {
            var user = await Client().login(db);
            Assert.Equal("7", user["id"]);
            Assert.Equal("alice", user["userName"]);
            Assert.Equal("MREF-0007", user["loginToken"]);
            Assert.Equal("119", user["vendor"]);
            Assert.Equal("91", user["contract"]);
            Assert.Equal(new long[] { 91, 92 }, db.Table<Contract>().OrderBy(c => c.id).Select(c => c.id));
            // Login stores an ETag for each of the two elements that the server's login answer
            // carries.
            Assert.Equal(new[] { "userContract", "userData" }, db.Table<ETAG>().Select(e => e.resource).OrderBy(r => r));

            var refused = await Client("wrong").login(db);
            Assert.Equal("401", refused["status"]);

            // This user has no contracts. The answer then has no vendor key, and the Contract
            // table is emptied of alice's two rows from the earlier login.
            var withoutContracts = await new AlverenRestClient(url, "IMSI-1", "carl", "carl789").login(db);
            Assert.Equal("9", withoutContracts["id"]);
            Assert.False(withoutContracts.ContainsKey("vendor"));
            Assert.Empty(db.Table<Contract>());
        }

        [Fact]
        public async Task CheckForUpdatesStoresEachResourceOnceUntilItChanges()
        {
            var client = Client();
            await client.login(db);
            // login stored the contracts' ETag already; a payment changes them on the server.
            Assert.Equal("NotModified", await client.checkForUpdates(db, "userContract"));
            await client.BlueCodeAuthorization(db, "500", "120", "CB-1", "7");
            client.BlueCodeCharge(db, "123456");
            Assert.Equal($"91-{17.57m:N}-EUR\n92-{10.00m:N}-EUR\n", await client.checkForUpdates(db, "userContract"));
            Assert.Equal($"{10.00m:N}", db.Find<Contract>(92L).balanceAmount);
            Assert.Equal("NotModified", await client.checkForUpdates(db, "userContract"));

            // With the id 120, only that vendor is stored, although the result still lists all
            // three. Without the id, all three are stored.
            Assert.Equal("vendors: 119 - Clean Car Wien\n120 - Shiny Graz\n121 - Waschpark Muenchen\n", await client.checkForUpdates(db, "vendor", 120));
            Assert.Equal(120, db.Table<Vendor>().Single().id);
            await client.checkForUpdates(db, "vendor");
            Assert.Equal(3, db.Table<Vendor>().Count());

            // Only the entries with action ADD on the server are stored. The stored ETag then
            // makes the second check NotModified.
            Assert.Equal("2BD38427 - FBC88427 - ", await client.checkForUpdates(db, "whiteList"));
            Assert.Equal(new[] { "2BD38427", "FBC88427" }, db.Table<WhitelistEntry>().Select(e => e.userId));
            Assert.Equal("NotModified", await client.checkForUpdates(db, "whiteList"));
        }

        [Fact]
        public async Task GetLoginTokenAnswersTheUsersToken()
        {
            Assert.Equal("MREF-0007", (await Client().getLoginToken())["loginToken"]);
        }

        [Fact]
        public void CheckForWhitelistReplacesTheTable()
        {
            var client = Client();
            client.initWhitelist(db);
            // The defaults seeded by initWhitelist are replaced by the server's list, which
            // includes a DELETE entry.
            Assert.Equal("2BD38427 - FBC88427 - 23AEF7D7 - ", client.checkForWhitelist(db, "119"));
            Assert.Equal(new[] { "2BD38427 ADD", "FBC88427 ADD", "23AEF7D7 DELETE" },
                db.Table<WhitelistEntry>().Select(e => e.userId + " " + e.action));
            // The server's 404 status and message are passed through in the result.
            Assert.Equal("error: 404 - unknown vendor 999", client.checkForWhitelist(db, "999"));
        }

        [Fact]
        public void LoadMasterDataStoresTheUsersVendor()
        {
            var client = Client();
            db.CreateTable<MainActivity.Userdata>();
            // Without a Userdata row for alice there is no vendor to load, and the result is null.
            Assert.Null(client.loadMasterData(db));

            db.Insert(new MainActivity.Userdata { Username = "alice", VendorId = "120" });
            Assert.Equal("vendor: 120 - Shiny Graz - Wash park\n", client.loadMasterData(db));
            Assert.Equal("2", db.Table<Vendor>().Single().penv);
        }

        [Fact]
        public async Task BlueCodeChargeCreditsTheAuthorizedAmount()
        {
            var client = Client();
            var authorization = await client.BlueCodeAuthorization(db, "250", "119", "CB-1", "7");
            Assert.Equal("pending", authorization["status"]);
            // The authorization is kept in BlueCodeAuthData. That is how BlueCodeCharge, which is
            // given only a barcode, finds the order to charge.
            Assert.Equal(authorization["orderID"], db.Table<BlueCodeAuthData>().Single().orderID);

            var charge = client.BlueCodeCharge(db, "98765");
            Assert.Equal(authorization["orderID"], charge["orderID"]);
            Assert.Equal($"{20.07m:N}", charge["balance"]);

            await client.BlueCodeAuthorization(db, "250", "119", "CB-1", "7");
            // Unencoded, the '#' would end the query before the token.
            Assert.Equal("INVALID_BARCODE", client.BlueCodeCharge(db, "98#65")["errorCode"]);
            // With a wrong password, the charge gets the server's 401 instead of a payment
            // refusal.
            Assert.Equal("401", Client("wrong").BlueCodeCharge(db, "98765")["status"]);
        }

        [Fact]
        public async Task ServerCallsThrowConnectionExceptionWhenNothingListens()
        {
            // Nothing listens on the port that was just released, so the call fails to connect.
            var client = new AlverenRestClient("http://127.0.0.1:" + FreePort(), "IMSI-1", "alice", "wash123");
            await Assert.ThrowsAsync<ConnectionException>(() => client.getLoginToken());
        }
    }
}
