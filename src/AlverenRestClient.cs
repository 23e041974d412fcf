/*
 * Talks to a REST API under /api/rest/v2.0 through one RestSharp client with HTTP basic
 * authentication, and mirrors the replies into a local SQLite database through the nested table
 * classes. Every request carries the imsi field as an appId header. Replies come as an Element, or
 * a wrapper holding a list of them, whose data and error fields are JSON text that SimpleJson
 * parses a second time, and the code branches on each element's resource name. login resets the
 * ETAG and Contract tables and sets currentVendorId, which checkForUpdates then uses for its
 * whitelist URL while sending stored ETags as If-None-Match. BlueCodeAuthorization leaves one
 * pending BlueCodeAuthData row that BlueCodeCharge later reads to build its charge query. Failures
 * come back as strings or dictionaries holding the server's status and message, and most methods
 * throw ConnectionException when no HTTP reply completed.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using RestSharp.Serialization.Json;
using Android.Support.V4.App;
using Android.Graphics;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using SQLite;
using RestSharp.Authenticators;
using RestSharp.Extensions.MonoHttp;


namespace WashApp
{
	/// <summary>
	/// One instance owns one RestClient. The server URL and credentials are read when init runs,
	/// while imsi, apiUsername, apiPassword and currentVendorId are read again each time a request
	/// is built.
	/// </summary>
	class AlverenRestClient
	{
		/// <summary>
		/// Also copied into each stored BlueCodeAuthData row as restUrl.
		/// </summary>
		public String alverenServerUrl;
		/// <summary>
		/// Used for basic authentication, sent as a plain username header by the two BlueCode
		/// methods, and used by loadMasterData as the key of its Userdata lookup.
		/// </summary>
		public String apiUsername;
		public String apiPassword;
		/// <summary>
		/// Sent as the appId header on every request, seeded as the first whitelist entry by
		/// initWhitelist, and stored in BlueCodeAuthData rows.
		/// </summary>
		public String imsi;

		/// <summary>
		/// Created only in init. Every method that sends a request uses it, so init must have run,
		/// which the constructor ensures.
		/// </summary>
		private RestClient client;
		/// <summary>
		/// Stays 0 until login reads a user with at least one contract. checkForUpdates puts this
		/// value into the whiteList URL.
		/// </summary>
		public long currentVendorId;

        public AlverenRestClient(String alverenServerUrl, String imsi, String apiUsername, String apiPassword)
        {
            this.alverenServerUrl = alverenServerUrl;
            this.apiUsername = apiUsername;
            this.apiPassword = apiPassword;
            this.imsi = imsi;

            // Called last, so that the RestClient is built from the values assigned just above.
            this.init();

        }

        public void init()
        {
            // Builds the client from the current fields. After alverenServerUrl or the
            // credentials change, init must be called again for them to take effect.
            client = new RestClient(alverenServerUrl);
            // The authenticator adds the basic credentials to every request executed by this
            // client, including the BlueCode calls that also send them as headers.
            client.Authenticator = new HttpBasicAuthenticator(this.apiUsername, this.apiPassword);
        }

        /// <summary>
        /// Synchronous fetch of the server whitelist for one vendor, which replaces all local
        /// WhitelistEntry rows. On success it returns the entries joined as "A - B - " for entries
        /// A and B, or "" when the reply has no whiteList element. A non-200 reply gives "error:
        /// status - message", and a transport failure gives RestSharp's error message. This method
        /// never throws ConnectionException.
        /// </summary>
        public string checkForWhitelist(SQLiteConnection db, string vendorId)
        {
            var retValue = "";
            // Create the request for whitelisted/blocked imsi's
            var request = new RestRequest("/api/rest/v2.0/whiteList?vendor="+vendorId, Method.GET);
            request.AddHeader("appId", imsi);
            // Execute fills only the wrapper. Each element's data field is still JSON text that is
            // parsed below.
            IRestResponse<AlverenResponse> response = client.Execute<AlverenResponse>(request);

            // Completed means an HTTP reply arrived, whatever its status code. Timeouts and
            // connection failures land in the else branch.
            if (response.ResponseStatus == ResponseStatus.Completed)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    foreach (Element e in response.Data.elements)
                    {
                        if (e.resource == "whiteList")
                        {
                            // Creates the table if it is missing, so the DELETE below has a target
                            // on first run.
                            db.CreateTable<WhitelistEntry>();

                            var whitelist = RestSharp.SimpleJson.DeserializeObject<List<WhitelistData>>(e.data);
                            // Rows are cleared only after the new list has been deserialized, so a
                            // malformed payload throws before the old whitelist is lost. Each
                            // entry is stored with the action the server sent.
                            db.Execute("DELETE FROM "+nameof(WhitelistEntry));

                            foreach (var single in whitelist)
                            {
                                var entry = new WhitelistEntry();
                                entry.userId = single.entry;
                                entry.action = single.action;
                                db.Insert(entry);
                                retValue += single.entry + " - ";
                            }
                        }
                    }
                }
                else
                {
                    // A non-200 body is read as {status, message}. For example, 404 with message
                    // "not found" yields "error: 404 - not found".
                    var jsonObject = RestSharp.SimpleJson.DeserializeObject<MyHttpError>(response.Content);
                    retValue = "error: " + jsonObject.status.ToString() + " - " + jsonObject.message;
                }
            }
            else
            {
                // Returns the transport error text directly and skips the shared return at the
                // end.
                retValue = response.ErrorMessage;
                return retValue;
            }

            return retValue;
        }

        /// <summary>
        /// Local copy of a user's contract. id is the server's contract id and is not
        /// auto-incremented, so login can insert it and checkForUpdates can update the same row by
        /// that key. The balance is stored already formatted as text.
        /// </summary>
        [Table("Contract")]
        public class Contract
        {
            [PrimaryKey]
            public long id { get; set; }
            public long userId { get; set; }
            public long vendorId { get; set; }
            public String balanceAmount { get; set; }
            public String balanceCurrency { get; set; }
        }

        /// <summary>
        /// One row per resource name, holding the last ETag received for it. checkForUpdates reads
        /// the first row for a resource and later updates it by resource name.
        /// </summary>
        [Table("ETAG")]
        public class ETAG
        {
            [PrimaryKey]
            [AutoIncrement]
            public long id { get; set; }

            public string resource { get; set; }
            public string ETag { get; set; }
        }

        /// <summary>
        /// sentToETS and confirmedFromETS are used as 0/1 flags, and sendCDR selects rows where
        /// both are 0. cdrData holds one JSON object as text, and sendCDR joins these objects into
        /// an array per cbId.
        /// </summary>
        [Table("ChargeDetailRecord")]
        public class ChargeDetailRecord
        {
            [PrimaryKey]
            [AutoIncrement]
            public long id { get; set; }
            [MaxLength(50)]
            public string cbId { get; set; }
            [MaxLength(80)]
            public string sessionId { get; set; }
            public int sentToETS { get; set; }
            public int confirmedFromETS { get; set; }

            [MaxLength(1000)]
            public string cdrData { get; set; }
        }

        /// <summary>
        /// initWhitelist writes "ADD" or "DELETE" into action, checkForWhitelist the server's action.
        /// </summary>
        [Table("WhitelistEntry")]
        public class WhitelistEntry
        {
            [PrimaryKey]
            [AutoIncrement]
            public long id { get; set; }
            [MaxLength(50)]
            public string userId { get; set; }
            [MaxLength(50)]
            public string action { get; set; }
        }

        /// <summary>
        /// id is the server's vendor id and serves as the primary key, so Update in checkForUpdates
        /// and loadMasterData finds the row by that id.
        /// </summary>
        [Table("Vendor")]
        public class Vendor
        {
            [PrimaryKey]
            public long id { get; set; }
            public long country { get; set; }
            [MaxLength(50)]
            public string name { get; set; }
            [MaxLength(50)]
            public string description { get; set; }
            [MaxLength(100)]
            public string logoURL { get; set; }
            [MaxLength(50)]
            public string ETag { get; set; }
            [MaxLength(20)]
            public string penv { get; set; } // env = 1-TEST / 2-LIVE for Payment
        }

        /// <summary>
        /// address is marked Ignore, so it is not a column. Only the flat fields of a Site are
        /// persisted.
        /// </summary>
        [Table("Site")]
        public class Site
        {
            [PrimaryKey]
            public long id { get; set; }
            public long vendor { get; set; }
            [MaxLength(100)]
            public string timeProfile { get; set; }
            [MaxLength(50)]
            public string name { get; set; }
            [MaxLength(50)]
            public string description { get; set; }
            [MaxLength(100)]
            public string imageURL { get; set; }
            [MaxLength(50)]
            public string contactEmail { get; set; }
            [MaxLength(20)]
            public string contactPhone { get; set; }
            [MaxLength(20)]
            public string status { get; set; }

            [Ignore]
            public Address address { get; set; }
        }

        /// <summary>
        /// Carries no PrimaryKey attribute. Here it appears only as the ignored Site.address
        /// property.
        /// </summary>
        [Table("Address")]
        public class Address
        {
            public long id { get; set; }
            [MaxLength(50)]
            public string street { get; set; }
            [MaxLength(20)]
            public string houseNumber { get; set; }
            [MaxLength(10)]
            public string zipCode { get; set; }
            [MaxLength(30)]
            public string city { get; set; }
            [MaxLength(30)]
            public string country { get; set; }
        }

        /// <summary>
        /// Shape of the JSON body that non-200 replies are parsed into throughout this class.
        /// </summary>
        public class MyHttpError
        {
            public long status { get; set; }
            public String message { get; set; }
        }

        /// <summary>
        /// Thrown by the request methods when RestSharp reports that no HTTP reply completed. The
        /// message includes RestSharp's error text.
        /// </summary>
        public class ConnectionException : Exception
        {
            public ConnectionException(string msg)
                : base(msg)
            {
            }
        }

        /// <summary>
        /// resource is expected to be "userContract", "vendor" or "whiteList", since each selects
        /// its endpoint. askForId 0 stores every vendor in the reply, and any other value stores
        /// only the vendor with that id. The result is a readable summary of what was stored,
        /// "NotModified" after a 304, "error:status-message" for other HTTP errors, or RestSharp's
        /// error text. This method does not throw ConnectionException.
        /// </summary>
        public async Task<string> checkForUpdates(SQLiteConnection db, string resource, long askForId = 0)
        {
            var retStr = "";
            String ETag = null;

            var sql = "SELECT * FROM "+ nameof(ETAG) + " WHERE resource = ?";
            string apiUri = null;
            if (resource == "userContract")
            {
                apiUri = "/api/rest/v2.0/userContractUpdates";
            }
            else if (resource == "vendor")
            {
                apiUri = "/api/rest/v2.0/vendorUpdates";
            }
            else if (resource == "whiteList")
            {
                // Uses currentVendorId, so before login has found a contract this asks for
                // vendor=0.
                apiUri = "/api/rest/v2.0/whiteList?vendor=" + currentVendorId.ToString();
            }

            // Only the first stored row for the resource is used. When there is no row, ETag stays
            // null, which later decides between insert and update.
            var returnValues = db.Query<ETAG>(sql, resource);

            if (returnValues.Count > 0)
            {
                ETag = returnValues[0].ETag;
            }

            var request = new RestRequest(apiUri, Method.GET);
            request.AddHeader("appId", imsi);
            // Tells the server which payment environment to use. The value comes from
            // MainActivity.paymentEnvironment when the request is built.
            request.AddHeader("penv", MainActivity.paymentEnvironment);            

            if ((ETag != null) && (resource != "vendor")) // Vendor Data should not be cached for tariff changes
            {
                request.AddHeader("If-None-Match", ETag);
            }
            // This endpoint answers with a single Element, not the AlverenResponse wrapper the
            // other calls use.
            var response = await Task.Run(() => client.Execute<Element>(request));

            // RestSharp reports a 304 as Completed; it is handled with the transport errors below.
            if (response.ResponseStatus == ResponseStatus.Completed && response.StatusCode != System.Net.HttpStatusCode.NotModified)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // The branch follows the resource name in the reply, not the resource
                    // argument. The ETag row written below is also keyed by the reply's name.
                    if (response.Data.resource == "vendor")
                    {
                        db.CreateTable<Vendor>();

                        // data holds the JSON text of a vendor array, so it is parsed separately
                        // from the outer Element.
                        var vendors = RestSharp.SimpleJson.DeserializeObject<List<Vendor>>(response.Data.data);
                        retStr = "vendors: ";
                        foreach (var vendor in vendors)
                        {
                            // Example: with askForId 7, only vendor 7 is written to the table, but
                            // the returned text still lists every vendor in the reply.
                            if ((askForId == 0) || (askForId == vendor.id))
                            {
                                Android.Util.Log.Debug("REST-Client", "SELECT ... " + vendor.id);
                                // The lookup decides between Update and Insert, because Insert
                                // with an existing primary key would fail.
                                var vendorTable = db.Query<Vendor>("SELECT * FROM "+nameof(Vendor)+" WHERE id = ?", vendor.id);
                                try
                                {

                                    if (vendorTable.Count > 0)
                                    {
                                        db.Update(vendor);
                                    }
                                    else
                                    {
                                        db.Insert(vendor);
                                    }
                                }
                                catch (SQLiteException)
                                {
                                    // re-initialize the table if the stored schema does not fit
                                    db.DropTable<Vendor>();
                                    // Dropping the table removes every stored vendor. Afterwards
                                    // the table holds only this vendor and the vendors processed
                                    // later in the loop.
                                    db.CreateTable<Vendor>();
                                    db.Insert(vendor);
                                }
                            }

                            retStr += vendor.id + " - " + vendor.name + "\n";
                        }
                    }
                    else if (response.Data.resource == "userContract")
                    {
                        db.CreateTable<Contract>();
                        var userContract = RestSharp.SimpleJson.DeserializeObject<List<UserContract>>(response.Data.data);
                        foreach (var c in userContract)
                        {
                            Contract con = new Contract();
                            con.id = c.id;
                            con.vendorId = c.vendor;
                            if (c.balance != null)
                            {
                                // {0:N} uses the current culture with two decimals. An amount of
                                // 1234.5 becomes "1,234.50" under en-US and "1.234,50" under
                                // de-DE.
                                con.balanceAmount = String.Format("{0:N}", c.balance.amount);
                                con.balanceCurrency = c.balance.currency;
                            }
                            // Update writes onto the row with the same contract id. Those rows are
                            // inserted by login.
                            db.Update(con);
                            retStr += con.id.ToString() + "-" + con.balanceAmount + "-" + con.balanceCurrency + "\n";
                        }
                    }
                    else if (response.Data.resource == "whiteList")
                    {
                        db.CreateTable<WhitelistEntry>();
                        // Here the whitelist arrives as plain strings, unlike the action/entry
                        // objects that checkForWhitelist reads. Each string is stored with action
                        // "ADD".
                        var whitelist = RestSharp.SimpleJson.DeserializeObject<List<String>>(response.Data.data);
                        // Clearing happens after parsing, so malformed data throws before the old
                        // rows are removed.
                        db.Execute("DELETE FROM " + nameof(WhitelistEntry));

                        foreach (var single in whitelist)
                        {
                            var entry = new WhitelistEntry();
                            entry.userId = single;
                            entry.action = "ADD";
                            db.Insert(entry);
                            retStr += single + " - ";
                        }
                    }
                    // Runs after any 200 reply, whatever its resource, so the next call for this
                    // resource can send the new ETag as If-None-Match.
                    var etag = new ETAG();
                    etag.ETag = response.Data.ETag;
                    etag.resource = response.Data.resource;

                    // A null ETag means no row existed for the requested resource, so a new row is
                    // inserted. Otherwise the existing row is updated by resource name.
                    if (ETag == null)
                    {
                        db.Insert(etag);
                    }
                    else
                    {
                        db.Execute("UPDATE " + nameof(ETAG) + " SET ETag=? WHERE resource=?", etag.ETag, etag.resource);
                    }
                }
                else
                {
                    var jsonObject = RestSharp.SimpleJson.DeserializeObject<MyHttpError>(response.Content);
                    // Same content as the error string in checkForWhitelist, but without spaces,
                    // for example "error:404-not found".
                    retStr = "error:" + jsonObject.status.ToString() + "-" + jsonObject.message;
                }
                return retStr;
            }
            else
            {
                if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
                {
                    retStr = "NotModified";
                }
                else
                {
                    // Covers transport failures, where no HTTP status was received.
                    retStr = response.ErrorMessage;
                }
                return retStr;
            }
        }

        /// <summary>
        /// Collects unsent, unconfirmed records per cbId into JSON batches and returns them as one
        /// string. The result starts with the initial text of sendCDRcount, and each batch is
        /// followed by a newline and "--". The flags of the records are left as they are.
        /// </summary>
        public String sendCDR(SQLiteConnection db)
        {
            // Only cbId is selected, grouped so that each distinct cbId appears once. The other
            // fields of these rows keep their default values.
            var cdrsToSend = db.Query<ChargeDetailRecord>("SELECT cbId FROM "+nameof(ChargeDetailRecord)+" WHERE sentToETS = 0 AND confirmedFromETS = 0 GROUP BY cbId");

            var cdrText = "";
            var sendCDRcount = "no CDR to send";
            foreach (ChargeDetailRecord c in cdrsToSend)
            {
                // Fetches every pending record of this cbId, with the same flag filter as the
                // grouping query.
                var cdrs = db.Query<ChargeDetailRecord>("SELECT * FROM " + nameof(ChargeDetailRecord) + " WHERE cbId = ? AND sentToETS = 0 AND confirmedFromETS = 0", c.cbId);

                cdrText = "{\"chargeDetailRecords\":[";
                foreach (ChargeDetailRecord cdr in cdrs)
                {
                    cdrText += cdr.cdrData + ",";
                }
                // Example: records {"a":1} and {"b":2} give
                // {"chargeDetailRecords":[{"a":1},{"b":2} ]} once the trailing comma is dropped.
                cdrText = cdrText.Remove(cdrText.Length - 1, 1); // remove last "," in string
                cdrText += " ]}";
                sendCDRcount = sendCDRcount + cdrText + "\n--";
            }

            return sendCDRcount;
        }

        /// <summary>
        /// Performs the charge for the authorization that BlueCodeAuthorization stored, adding the
        /// scanned barcode. On a 200 reply it returns BlueCodeChargeResponse.toDict or
        /// BlueCodeError.toDict. Other statuses return the element's error fields or the plain
        /// status and message. A transport failure throws ConnectionException.
        /// </summary>
        public System.Collections.Generic.Dictionary<String, String> BlueCodeCharge(SQLiteConnection db, String barcode)
        {

            System.Collections.Generic.Dictionary<String, String> returnValues = new System.Collections.Generic.Dictionary<String, String>();

            String mcomToken = null; // token from BlueCode QR-Code/Barcode
            String amount = null;
            String currency = null;
            String cbId = null;
            String vendorId = null;
            String orderId = null;
            String userId = null;
            // Reads the row left by BlueCodeAuthorization. With no row, every value below stays
            // null.
            var bluecodeAuthVars = db.Query<BlueCodeAuthData>("SELECT * FROM " + nameof(BlueCodeAuthData));
            if (bluecodeAuthVars.Count > 0)
            { // currently only one allowed in table
                mcomToken = bluecodeAuthVars[0].mcomToken;
                amount = bluecodeAuthVars[0].amount;
                currency = bluecodeAuthVars[0].currency;
                cbId = bluecodeAuthVars[0].cbId;
                vendorId = bluecodeAuthVars[0].vendorId;
                orderId = bluecodeAuthVars[0].orderID;
                userId = bluecodeAuthVars[0].userId;
            }

            // Milliseconds since local midnight. For example, 10:00:00.250 gives 36000250.
            double ts = new TimeSpan(DateTime.Now.Ticks - DateTime.Today.Ticks).TotalMilliseconds;

            // With userId "42" at that time, slipId is "42_36000250". The value repeats for the
            // same user at the same millisecond on another day.
            String slipId = userId + "_" + Math.Round(ts).ToString();
            // 'T' is not a format specifier and is copied literally, and zzz appends the local UTC
            // offset such as "+02:00".
            String slipDateTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

            var addVars = "vendorId=" + vendorId + "&amount=" + amount + "&currency=" + currency;
            addVars = addVars + "&orderID=" + orderId + "&barcode=" + HttpUtility.UrlEncode(barcode) + "&mcomToken=" + HttpUtility.UrlEncode(mcomToken);
            // slipDateTime is URL-encoded because its zzz offset, e.g. "+02:00", can start with
            // '+', which a query string reads as a space. The scanned barcode and the token are
            // encoded so that no character of theirs ends or splits the query.
            addVars = addVars + "&slip=" + slipId + "&slipDateTime=" + HttpUtility.UrlEncode(slipDateTime);

            var request = new RestRequest("/api/rest/v2.0/blueCodeCharges?" + addVars, Method.GET);
            // The credentials go out as plain headers here, in addition to the
            // basic-authentication header added by the client.
            request.AddHeader("username", this.apiUsername);
            request.AddHeader("password", this.apiPassword);
            request.AddHeader("appId", imsi);
            request.AddHeader("penv", MainActivity.paymentEnvironment);
            request.AddHeader("device", "Android - WashApp 1.4.1");

            var response = client.Execute<AlverenResponse>(request);
            if (response.ResponseStatus == ResponseStatus.Completed)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // When several elements match, the last one decides the returned dictionary.
                    foreach (Element el in response.Data.elements)
                    {
                        if ((el.resource == "blueCodeAuthorizations") || (el.resource == "blueCodeCharges"))
                        {
                            var blueCodeResult = RestSharp.SimpleJson.DeserializeObject<BlueCodeChargeResponse>(el.data);
                            // el.error is its own JSON text. A null code after parsing means the
                            // element reports no error.
                            var blueCodeError = RestSharp.SimpleJson.DeserializeObject<BlueCodeError>(el.error);
                            if (blueCodeError.code == null)
                            {
                                returnValues = blueCodeResult.toDict();
                            }
                            else
                            {
                                returnValues = blueCodeError.toDict();
                            }
                        }
                    }
                    return returnValues;
                }
                else
                {
                    // An error body without elements is read as a plain {status, message} below.
                    if (response.Data?.elements?.FirstOrDefault()?.error != null)
                    {
                        var blueCodeErrorResult = RestSharp.SimpleJson.DeserializeObject<BlueCodeError>(response.Data.elements[0].error);

                        return blueCodeErrorResult.toDict();
                    }
                    else
                    {
                        // Keys here are "status" and "message", while BlueCodeAuthorization uses
                        // "errorStatus" for the same value, so callers must check the key of the
                        // method they called.
                        var jsonObject = RestSharp.SimpleJson.DeserializeObject<MyHttpError>(response.Content);
                        returnValues.Add("status", jsonObject.status.ToString());
                        returnValues.Add("message", jsonObject.message);
                        return returnValues;
                    }
                }
            }
            else
            {
                // No HTTP reply was received, so the caller gets an exception instead of a
                // dictionary.
                throw new AlverenRestClient.ConnectionException(string.Format("could not connect to server {0}", response.ErrorMessage));
            }
        }

        /// <summary>
        /// Requests an authorization for an amount and vendor and stores the result as the single
        /// pending BlueCodeAuthData row. On success it returns that row's toDict. On an error
        /// element it returns errorCode, errorType and errorState. On another HTTP status it
        /// returns errorStatus and message, and a transport failure throws ConnectionException.
        /// </summary>
        public async Task<System.Collections.Generic.Dictionary<String, String>> BlueCodeAuthorization(
            SQLiteConnection db, String amount, String vendorId, String cbId, String userId) {
            System.Collections.Generic.Dictionary<String, String> retValues = new System.Collections.Generic.Dictionary<String, String>();

            db.CreateTable<BlueCodeAuthData>();
            // The previous row is removed before the request is sent, so an error or a failed
            // request leaves the table empty for a later BlueCodeCharge.
            db.Execute("DELETE FROM " + nameof(BlueCodeAuthData));

            var request = new RestRequest("/api/rest/v2.0/blueCodeAuthorizations?vendorId=" + vendorId + "&amount=" + amount, Method.GET);
            request.AddHeader("username", this.apiUsername);
            request.AddHeader("password", this.apiPassword);
            request.AddHeader("appId", imsi);
            request.AddHeader("penv", MainActivity.paymentEnvironment);
            request.AddHeader("device", "Android - WashApp 1.4.1");

            // Task.Run moves the blocking Execute call off the calling thread, and the await
            // resumes this method when the reply is in.
            var response = await Task.Run(() => client.Execute<AlverenResponse>(request));
            if (response.ResponseStatus == ResponseStatus.Completed)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    foreach (Element el in response.Data.elements)
                    {
                        if (el.resource == "blueCodeAuthorizations")
                        {
                            var data = RestSharp.SimpleJson.DeserializeObject<BlueCodeAuthData>(el.data);
                            var blueCodeError = RestSharp.SimpleJson.DeserializeObject<BlueCodeError>(el.error);

                            if (blueCodeError.code == null)
                            { // Response without Error
                                // The server reply lacks these fields, so they are filled from the
                                // arguments and this client's state before the row is stored.
                                data.cbId = cbId;
                                data.userId = userId;
                                data.vendorId = vendorId;
                                data.status = "pending";
                                data.restUrl = this.alverenServerUrl;
                                data.imsi = this.imsi;

                                db.Insert(data);
                                retValues = data.toDict();
                            }
                            else
                            {
                                retValues = blueCodeError.toDict();
                            }
                        }
                    }
                    return retValues;
                }
                else
                {
                    var jsonObject = RestSharp.SimpleJson.DeserializeObject<AlverenRestClient.MyHttpError>(response.Content);
                    // This key is "errorStatus", unlike the "status" key used by the other
                    // methods' error dictionaries.
                    retValues.Add("errorStatus", jsonObject.status.ToString());
                    retValues.Add("message", jsonObject.message);
                    return retValues;
                }
            }
            else
            {
                throw new AlverenRestClient.ConnectionException(string.Format("could not connect to server {0}", response.ErrorMessage));
            }
        }

        /// <summary>
        /// Calls the same login endpoint as login but touches no table. It returns UserData.toDict,
        /// which exposes mref as loginToken, an empty dictionary if no userData element arrives,
        /// status and message for non-200 replies, or throws ConnectionException.
        /// </summary>
        public async Task<System.Collections.Generic.Dictionary<String, String>> getLoginToken()
        {
            var request = new RestRequest("/api/rest/v2.0/login", Method.GET);
            request.AddHeader("appId", imsi);
            request.AddHeader("device", "Android - WashApp 1.4.1");

            System.Collections.Generic.Dictionary<String, String> retValues = new System.Collections.Generic.Dictionary<String, String>();

            var response = await Task.Run(() => client.Execute<AlverenResponse>(request));
            if (response.ResponseStatus == ResponseStatus.Completed)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    foreach (Element el in response.Data.elements)
                    {
                        if (el.resource == "userData")
                        {
                            var data = RestSharp.SimpleJson.DeserializeObject<UserData>(el.data);
                            retValues = data.toDict();
                        }
                    }
                    return retValues;
                }
                else
                {
                    var jsonObject = RestSharp.SimpleJson.DeserializeObject<AlverenRestClient.MyHttpError>(response.Content);
                    retValues.Add("status", jsonObject.status.ToString());
                    retValues.Add("message", jsonObject.message);
                    return retValues;
                }
            }
            else
            {
                throw new AlverenRestClient.ConnectionException(string.Format("could not connect to server {0}", response.ErrorMessage));
            }
        }

        /// <summary>
        /// Signs in and rebuilds local state. It clears and refills the ETAG and Contract tables,
        /// sets currentVendorId, and returns the user fields plus vendor and contract of the first
        /// contract. Non-200 replies return status and message, and transport failures throw
        /// ConnectionException.
        /// </summary>
        public async Task<System.Collections.Generic.Dictionary<String, String>> login(SQLiteConnection db)
        {
            var request = new RestRequest("/api/rest/v2.0/login", Method.GET);
            request.AddHeader("appId", imsi);
            request.AddHeader("device", "Android - WashApp 1.4.1");

            System.Collections.Generic.Dictionary<String, String> retValues = new System.Collections.Generic.Dictionary<String, String>();

            var response = await Task.Run(() => client.Execute<AlverenResponse>(request));
            // Tables are created before the status checks, so they exist even when login fails.
            db.CreateTable<ETAG>();
            db.CreateTable<Contract>();
            
            if (response.ResponseStatus == ResponseStatus.Completed)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // The ETag cache is cleared only after a 200 reply, so a failed login keeps
                    // the earlier ETags.
                    db.Execute("DELETE FROM " + nameof(ETAG));

                    foreach (Element el in response.Data.elements)
                    {
                        // Stores the ETag of every element, including userData, so checkForUpdates
                        // can later send If-None-Match for each resource.
                        var etag = new ETAG();
                        etag.ETag = el.ETag;
                        etag.resource = el.resource;
                        db.Insert(etag);

                        if (el.resource == "userData")
                        {
                            var data = RestSharp.SimpleJson.DeserializeObject<UserData>(el.data);
                            // Reassigning retValues discards keys added earlier, so vendor and
                            // contract survive only when the userContract element comes after
                            // userData.
                            retValues = data.toDict();
                        }

                        if (el.resource == "userContract")
                        {
                            // Old contracts are removed here, inside this element's branch, so a
                            // reply without a userContract element leaves the stored contracts
                            // untouched.
                            db.Execute("DELETE FROM " + nameof(Contract));

                            var userContract = RestSharp.SimpleJson.DeserializeObject<List<UserContract>>(el.data);
                            foreach (var c in userContract)
                            {
                                Contract con = new Contract();
                                con.id = c.id;
                                con.vendorId = c.vendor;
                                if (c.balance != null)
                                {
                                    con.balanceAmount = String.Format("{0:N}", c.balance.amount);
                                    con.balanceCurrency = c.balance.currency;
                                }

                                db.Insert(con);
                            }
                            // A user without contracts gets no vendor and contract entries.
                            if (userContract.Count > 0)
                            {
                                var latestContract = userContract.ElementAt(0); // hier im Moment nur den ersten Vertrag nehmen
                                currentVendorId = latestContract.vendor;
                                retValues.Add("vendor", latestContract.vendor.ToString());
                                retValues.Add("contract", latestContract.id.ToString());
                            }
                        }
                    }
                    return retValues;
                }
                else
                {
                    var jsonObject = RestSharp.SimpleJson.DeserializeObject<AlverenRestClient.MyHttpError>(response.Content);
                    retValues.Add("status", jsonObject.status.ToString());
                    retValues.Add("message", jsonObject.message);
                    return retValues;
                }
            }
            else
            {                
                throw new AlverenRestClient.ConnectionException(string.Format("could not connect to server {0}", response.ErrorMessage));
            }
        }

        public class LoginException : Exception
        {
            public LoginException(string msg)
                : base(msg)
            {
            }
        }

        /// <summary>
        /// Seeds the table only when it has no rows at all. After a server list has replaced the
        /// rows, the seeds return only if that list was empty and the table is left with no rows.
        /// </summary>
        public void initWhitelist(SQLiteConnection db)
        {
            db.CreateTable<WhitelistEntry>();
            if (db.Table<WhitelistEntry>().Count() == 0) // Check if table `WhitelistEntry` has any rows at all.
            {
                // Table is empty
                var entry = new WhitelistEntry();
                // The device's own imsi is the first entry allowed.
                entry.userId = this.imsi;
                entry.action = "ADD";
                db.Insert(entry);

                var entry2 = new WhitelistEntry();
                entry2.userId = "23AEF7D7";
                entry2.action = "ADD";
                db.Insert(entry2);

                var entry3 = new WhitelistEntry();
                entry3.userId = "04D8847AFE3880";
                entry3.action = "DELETE";
                db.Insert(entry3);
            }
        }

        /// <summary>
        /// Ensures the record table exists and returns a listing of its rows. Records cb1/s1 and
        /// cb2/s2 give "---cb1-s1---cb2-s2---", and an empty table gives "---".
        /// </summary>
        public string initCDR(SQLiteConnection db)
        {
            db.CreateTable<ChargeDetailRecord>();
            var records = db.Query<ChargeDetailRecord>("SELECT * FROM " + nameof(ChargeDetailRecord));

            var retText = "---";
            if (records.Count > 0)
            {
                foreach (ChargeDetailRecord record in records)
                {
                    retText = retText + record.cbId + "-" + record.sessionId;
                    retText += "---";
                }
            }
            return retText;
        }

        /// <summary>
        /// Loads master data for the vendor stored in the Userdata row of apiUsername and stores
        /// only that vendor. It returns null when no such row exists, "" when the reply lacks that
        /// vendor, a "vendor: id - name - description" line on success, or an error string for
        /// non-200 replies. A transport failure throws ConnectionException.
        /// </summary>
        public string loadMasterData(SQLiteConnection db)
        {
            var retValue = "";
            String vendorId = null;

            var userdata = db.Query<MainActivity.Userdata>("SELECT * FROM Userdata WHERE Username = ?", apiUsername);
            if (userdata.Count > 0)
            {
                vendorId = userdata[0].VendorId;
            }
            else
            {
                return null;
            }

            var request = new RestRequest("/api/rest/v2.0/masterData?country=2&vendor=" + vendorId, Method.GET);
            request.AddHeader("appId", imsi);
            var response = client.Execute<AlverenResponse>(request);

            if (response.ResponseStatus == ResponseStatus.Completed)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    foreach (Element el in response.Data.elements)
                    {
                        if (el.resource == "vendor")
                        {
                            db.CreateTable<Vendor>();
                            var vendors = RestSharp.SimpleJson.DeserializeObject<List<Vendor>>(el.data);

                            Vendor currentVendor = null;
                            foreach (var vendor in vendors)
                            {
                                // Compares as text, so vendorId "119" matches id 119, but "0119"
                                // would not.
                                if (vendor.id.ToString() == vendorId)
                                {
                                    currentVendor = vendor;
                                    break;
                                }
                            }

                            if (currentVendor != null)
                            {
                                retValue = "vendor: " + currentVendor.id.ToString() + " - " + currentVendor.name + " - " + currentVendor.description + "\n";
                                Android.Util.Log.Info("WASHAPP", retValue);

                                // The existence check picks Update or Insert, because Insert with
                                // an existing id would fail on the primary key.
                                if (db.Query<Vendor>("SELECT * FROM " + nameof(Vendor) + " WHERE id = ?", currentVendor.id).Count > 0)
                                {
                                    db.Update(currentVendor);
                                }
                                else
                                {
                                    db.Insert(currentVendor);
                                }
                            }
                        }
                    }
                }
                else
                {
                    var jsonObject = RestSharp.SimpleJson.DeserializeObject<MyHttpError>(response.Content);
                    retValue = "error: " + jsonObject.status.ToString() + " - " + jsonObject.message;
                }
                return retValue;
            }
            else
            {
                throw new AlverenRestClient.ConnectionException(string.Format("could not connect to server {0}", response.ErrorMessage));
            }
        }

        /// <summary>
        /// Parses an embedded sample contract array into UserContract to check the mapping of
        /// nested tariff, balance and idTags. A parse failure throws, and otherwise the method
        /// returns its fixed text.
        /// </summary>
        public string ParseTest()
        {
            var testJson = "\r\n[ {\r\n                    \"action\": \"read\",\r\n                    \"id\": 91,\r\n                    \"vendor\": 119,\r\n                    \"status\": \"status_complete\",\r\n                    \"tariff\": {\r\n                                \"name\": \"Studententarif\",\r\n                        \"description\": \"Tarif f\\u00fcr Studenten\"\r\n                    },\r\n                    \"balance\": {\r\n                                \"amount\": 17.57,\r\n                        \"currency\": \"EUR\"\r\n                    },\r\n                    \"idTags\": [\r\n                        {\r\n                            \"uuid\": \"2BD38427\",\r\n                            \"printedNumber\": \"735282215\"\r\n                        },\r\n                        {\r\n                            \"uuid\": \"FBC88427\",\r\n                            \"printedNumber\": \"FBC88427\"\r\n                        }\r\n                    ]\r\n                }\r\n]\r\n";

            var userContract = RestSharp.SimpleJson.DeserializeObject<List<UserContract>>(testJson);
            // ElementAt(0) throws if the parse produced an empty list. The element itself is
            // discarded.
            userContract.ElementAt(0);

            return "ERROR!";
        }

        /// <summary>
        /// Outer shape of most replies. Each element in the list carries its own resource name and
        /// ETag.
        /// </summary>
        public class AlverenResponse
        {
            public String ETag { get; set; }
            public List<Element> elements { get; set; }
        }

        /// <summary>
        /// data and error hold JSON text, not objects, which is why every caller runs SimpleJson on
        /// them a second time.
        /// </summary>
        public class Element
        {
            public String resource { get; set; }
            public String ETag { get; set; }
            public String data { get; set; }
            public String error { get; set; }
        }

        /// <summary>
        /// Parsed from the data of the userData element. toDict returns only part of the fields and
        /// renames mref to loginToken.
        /// </summary>
        public class UserData
        {
            public long id { get; set; }
            public String userName { get; set; }
            public String salutation { get; set; }
            public String name { get; set; }
            public String surname { get; set; }
            public string countryId { get; set; }
            public String street { get; set; }
            public string houseNumber { get; set; }
            public string zip { get; set; }
            public string city { get; set; }
            public string phoneNumber { get; set; }
            public string appId { get; set; }
            public string mref { get; set; }

            public System.Collections.Generic.Dictionary<String, String> toDict()
            {
                System.Collections.Generic.Dictionary<String, String> retValues = new System.Collections.Generic.Dictionary<String, String>();

                retValues.Add("id", String.Format("{0}", this.id));
                retValues.Add("userName", this.userName);
                retValues.Add("name", this.name);
                retValues.Add("surname", this.surname);
                retValues.Add("appId", this.appId);
                retValues.Add("loginToken", this.mref);

                return (retValues);
            }
        }

        public class BlueCodeChargeResponse
        {
            public String orderID { get; set; }
            public String slipTAN { get; set; }
            public String description { get; set; }
            public Decimal balance { get; set; }
            public String uuid { get; set; }

            public System.Collections.Generic.Dictionary<String, String> toDict()
            {
                System.Collections.Generic.Dictionary<String, String> retValues = new System.Collections.Generic.Dictionary<String, String>();

                retValues.Add("orderID", this.orderID);
                retValues.Add("slipTAN", this.slipTAN);
                retValues.Add("description", this.description);
                // The balance arrives in minor units. For example, 1757 becomes 17.57 and is
                // formatted with two decimals as "17.57" under en-US.
                retValues.Add("balance", string.Format("{0:N}", this.balance/100));
                retValues.Add("uuid", this.uuid);

                return (retValues);
            }
        }

        /// <summary>
        /// Holds at most one row at a time, because BlueCodeAuthorization deletes all rows before
        /// inserting. The status is set to "pending" when the row is written, and toDict leaves out
        /// userId, restUrl and imsi.
        /// </summary>
        [Table("BlueCodeAuthData")]
        public class BlueCodeAuthData
        {
            [PrimaryKey]
            [AutoIncrement]
            public long id { get; set; }
            [MaxLength(100)]
            public String orderID { get; set; }
            [MaxLength(900)]
            public String mcomToken { get; set; }
            [MaxLength(100)]
            public String bluecodeMerchantID { get; set; }
            [MaxLength(20)]
            public string amount { get; set; }
            [MaxLength(10)]
            public string currency { get; set; }
            [MaxLength(20)]
            public string cbId { get; set; }
            [MaxLength(20)]
            public string vendorId { get; set; }
            [MaxLength(20)]
            public string userId { get; set; }
            [MaxLength(100)]
            public string restUrl { get; set; }
            [MaxLength(50)]
            public string imsi { get; set; }
            [MaxLength(20)]
            public string status { get; set; }

            public System.Collections.Generic.Dictionary<String, String> toDict()
            {
                System.Collections.Generic.Dictionary<String, String> retValues = new System.Collections.Generic.Dictionary<String, String>();

                retValues.Add("orderID", this.orderID);
                retValues.Add("mcomToken", this.mcomToken);
                retValues.Add("bluecodeMerchantID", this.bluecodeMerchantID);
                retValues.Add("amount", this.amount);
                retValues.Add("currency", this.currency);
                retValues.Add("cbId", this.cbId);
                retValues.Add("vendorId", this.vendorId);
                retValues.Add("status", this.status);

                return (retValues);
            }
        }

        /// <summary>
        /// The error part of a BlueCode element. A null code marks a successful element, and toDict
        /// renames the fields with an "error" prefix.
        /// </summary>
        public class BlueCodeError {
              public String code { get; set; }
            public String type { get; set; }
            public String state { get; set; }

            public System.Collections.Generic.Dictionary<String, String> toDict()
            {
                System.Collections.Generic.Dictionary<String, String> retValues = new System.Collections.Generic.Dictionary<String, String>();

                retValues.Add("errorCode", this.code);
                retValues.Add("errorType", this.type);
                retValues.Add("errorState", this.state);

                return (retValues);
            }
        }

        /// <summary>
        /// A contract as the server sends it. Only id, vendor and balance are copied into the local
        /// Contract table.
        /// </summary>
        public class UserContract
        {
            public String action { get; set; }
            public long id { get; set; }
            public long vendor { get; set; }
            public String status { get; set; }
            public Balance balance { get; set; }
            public Tariff tariff { get; set; }
            public List<IdTag> idTags { get; set; }
        }

        public class Tariff
        {
            public string name { get; set; }
            public string description { get; set; }
        }

        public class Balance
        {
            /// <summary>
            /// Parsed as decimal, so an amount such as 17.57 is kept exactly before being
            /// formatted.
            /// </summary>
            public decimal amount { get; set; }
            public string currency { get; set; }
        }

        public class IdTag
        {
            public string uuid { get; set; }
            public string printedNumber { get; set; }
        }

        /// <summary>
        /// Item shape of the whitelist that checkForWhitelist reads. entry becomes
        /// WhitelistEntry.userId, and action is stored unchanged.
        /// </summary>
        public class WhitelistData
        {
            public string action { get; set; }
            public string entry { get; set; }
        }
    }
}
