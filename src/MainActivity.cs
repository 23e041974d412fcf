/*
 * Runs the app's start-up sync against the REST server named in the launching intent and keeps the
 * results in washapp.db3 in the personal folder. OnCreate first seeds the whitelist and lists
 * stored CDRs, then asks for a login token. If that answer is a refusal it stops; otherwise it
 * logs in and records the user with the vendor of their contract. It then loads master data and
 * checks for contract, vendor and whitelist updates, syncs the whitelist and sends CDRs. If the
 * intent also carries amount, cbId and barcode, it finally authorizes a BlueCode payment and
 * charges it. Every result is only written to the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Util;
using SQLite;

namespace WashApp
{
    /// <summary>
    /// MainLauncher marks this as the activity started when the app is launched.
    /// </summary>
    [Activity(Label = "WashApp", MainLauncher = true)]
    public class MainActivity : Activity
    {
        const string Tag = "WASHAPP";

        // Payment environment of the user's vendor (its penv), sent with the payment calls.
        public static String paymentEnvironment;

        /// <summary>
        /// The local user and the vendor of the user's contract, read by loadMasterData.
        /// </summary>
        [Table("Userdata")]
        public class Userdata
        {
            /// <summary>
            /// Username is the key, so the InsertOrReplace in OnCreate keeps one row per user and
            /// overwrites its vendor on each start.
            /// </summary>
            [PrimaryKey]
            [MaxLength(50)]
            public string Username { get; set; }
            [MaxLength(20)]
            public string VendorId { get; set; }
        }

        /// <summary>
        /// Being async void, this returns to its caller at the first await. An exception other than
        /// ConnectionException is not caught here and is raised on the synchronization context
        /// instead.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // SpecialFolderOption.Create makes the personal folder if it does not exist yet, so
            // the database file can be opened on a first start.
            var personal = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolderOption.Create);
            var db = new SQLiteConnection(System.IO.Path.Combine(personal, "washapp.db3"));
            var username = Intent.GetStringExtra("username");
            var client = new AlverenRestClient(Intent.GetStringExtra("serverUrl"), Intent.GetStringExtra("imsi"), username, Intent.GetStringExtra("password"));

            try
            {
                // The whitelist is seeded before any server call, so these rows exist even when
                // the credentials are refused or the server cannot be reached.
                client.initWhitelist(db);
                Log.Info(Tag, "whitelist: " + db.Table<AlverenRestClient.WhitelistEntry>().Count() + " entries");
                Log.Info(Tag, "CDRs: " + client.initCDR(db));

                var token = await client.getLoginToken();
                // A refused answer has the server's {status, message} shape. Returning here skips
                // the Userdata row and the whole sync.
                if (token.ContainsKey("status"))
                {
                    Log.Info(Tag, "credentials refused: " + Show(token));
                    return;
                }
                Log.Info(Tag, "login token: " + Show(token));

                var user = await client.login(db);
                Log.Info(Tag, "login: " + Show(user));
                // GetValueOrDefault gives null when the key is missing, and a null VendorId is
                // then stored.
                var vendor = user.GetValueOrDefault("vendor"); // none for a user without contracts
                db.CreateTable<Userdata>();
                // loadMasterData reads this row, so it must be written before that call.
                db.InsertOrReplace(new Userdata { Username = username, VendorId = vendor });

                Log.Info(Tag, "master data: " + client.loadMasterData(db));
                // Find gives null when no vendor row has that id, and ?. then leaves
                // paymentEnvironment null.
                paymentEnvironment = db.Find<AlverenRestClient.Vendor>(client.currentVendorId)?.penv;
                Log.Info(Tag, "payment environment: " + paymentEnvironment);

                Log.Info(Tag, "contract update: " + await client.checkForUpdates(db, "userContract"));
                Log.Info(Tag, "vendor update: " + await client.checkForUpdates(db, "vendor"));
                Log.Info(Tag, "whitelist update: " + await client.checkForUpdates(db, "whiteList"));
                Log.Info(Tag, "whitelist: " + client.checkForWhitelist(db, vendor));
                Log.Info(Tag, "CDRs to send: " + client.sendCDR(db));

                var amount = Intent.GetStringExtra("amount");
                var cbId = Intent.GetStringExtra("cbId");
                var barcode = Intent.GetStringExtra("barcode");
                if (amount != null && cbId != null && barcode != null)
                {
                    var authorization = await client.BlueCodeAuthorization(db, amount, vendor, cbId, user["id"]);
                    Log.Info(Tag, "BlueCode authorization: " + Show(authorization));
                    // The charge is made only when the authorization carries no errorCode.
                    // BlueCodeCharge is called without await and returns the dictionary directly.
                    if (!authorization.ContainsKey("errorCode"))
                    {
                        Log.Info(Tag, "BlueCode charge: " + Show(client.BlueCodeCharge(db, barcode)));
                    }
                }
            }
            catch (AlverenRestClient.ConnectionException e)
            {
                Log.Error(Tag, e.Message);
            }
        }

        /// <summary>
        /// Joins the pairs as key=value with ", ". For example, {status: 401, message: x} gives
        /// "status=401, message=x", and an empty dictionary gives "".
        /// </summary>
        static string Show(Dictionary<String, String> values) => string.Join(", ", values.Select(v => v.Key + "=" + v.Value));
    }
}
