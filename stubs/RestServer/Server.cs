// Stand-in for the app's REST server, which can't be had here: a small HttpListener server that
// answers each call of WashApp's AlverenRestClient in the shape its code reads. Every answer is
// computed from the request and from data.json beside it (users with their contracts, vendors and
// a whitelist per vendor), each ETag from the data it stands for. BlueCode payment is a plain
// stand-in: authorizations are remembered in memory and a charge credits the user's contract.
// Start: dotnet run --project stubs/RestServer [-- http://127.0.0.1:5080/]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace WashApp.RestServer
{
    public class Server : IDisposable
    {
        const string Api = "/api/rest/v2.0/";
        static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        readonly HttpListener listener = new HttpListener();
        readonly JsonObject data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json"))).AsObject();
        // Pending BlueCode authorizations by orderID, each charged at most once.
        readonly Dictionary<string, (JsonNode contract, string mcomToken, long cents)> authorizations = new();

        /// <summary>Starts listening on prefix (such as http://127.0.0.1:5080/) on a background thread.</summary>
        public Server(string prefix)
        {
            listener.Prefixes.Add(prefix.TrimEnd('/') + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            using var server = new Server(prefix);
            Console.WriteLine("REST server stand-in listening on " + prefix + ", Ctrl+C stops it");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() => listener.Close();

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    return; // closed
                }
                var (status, body) = Answer(context.Request);
                context.Response.StatusCode = status;
                if (body != null)
                {
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body.ToJsonString(Plain)));
                }
                context.Response.Close();
            }
        }

        (int, JsonNode) Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            var resource = path.StartsWith(Api) ? path.Substring(Api.Length) : path;
            var query = request.QueryString;
            var ifNoneMatch = request.Headers["If-None-Match"];
            var user = Authenticate(request.Headers["Authorization"]);
            if (user == null)
            {
                return Error(401, "wrong user name or password");
            }

            switch (resource)
            {
                case "login":
                    var userData = Element("userData", user["userData"]);
                    var contracts = Element("userContract", user["contracts"]);
                    return (200, new JsonObject
                    {
                        ["ETag"] = ETag((string)userData["ETag"] + contracts["ETag"]),
                        ["elements"] = new JsonArray(userData, contracts),
                    });
                case "userContractUpdates":
                    return Unless(ifNoneMatch, Element("userContract", user["contracts"]));
                case "vendorUpdates":
                    return Unless(ifNoneMatch, Element("vendor", data["vendors"]));
                case "whiteList":
                    // checkForWhitelist reads elements of {action, entry}, checkForUpdates a single
                    // element of the entries to add: the one answer carries both.
                    var list = data["whiteList"][query["vendor"] ?? ""];
                    if (list == null)
                    {
                        return Error(404, "unknown vendor " + query["vendor"]);
                    }
                    var entries = list.AsArray().Where(e => (string)e["action"] == "ADD").Select(e => (JsonNode)(string)e["entry"]).ToArray();
                    var whiteList = Element("whiteList", new JsonArray(entries));
                    whiteList["elements"] = new JsonArray(Element("whiteList", list));
                    return Unless(ifNoneMatch, whiteList);
                case "masterData":
                    var vendors = data["vendors"].AsArray().Where(v => v["country"].ToString() == query["country"]);
                    return Elements(Element("vendor", new JsonArray(vendors.Select(v => v.DeepClone()).ToArray())));
                case "blueCodeAuthorizations":
                    return Authorize(user, query, resource);
                case "blueCodeCharges":
                    return Charge(query, resource);
                default:
                    return Error(404, "unknown resource " + resource);
            }
        }

        JsonNode Authenticate(string header)
        {
            if (header == null || !header.StartsWith("Basic "))
            {
                return null;
            }
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
            return data["users"].AsArray().FirstOrDefault(u =>
                (string)u["userData"]["userName"] == pair[0] && (string)u["password"] == pair.ElementAtOrDefault(1));
        }

        (int, JsonNode) Authorize(JsonNode user, NameValueCollection query, string resource)
        {
            var contract = user["contracts"].AsArray().FirstOrDefault(c => c["vendor"].ToString() == query["vendorId"]);
            if (contract == null)
            {
                return Error(404, "no contract with vendor " + query["vendorId"]);
            }
            if (!long.TryParse(query["amount"], NumberStyles.None, CultureInfo.InvariantCulture, out var cents) || cents <= 0)
            {
                return Refusal(resource, "INVALID_AMOUNT");
            }
            var orderID = Guid.NewGuid().ToString("N");
            var mcomToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            authorizations[orderID] = (contract, mcomToken, cents);
            return Elements(Element(resource, new JsonObject
            {
                ["orderID"] = orderID,
                ["mcomToken"] = mcomToken,
                ["bluecodeMerchantID"] = "MERCHANT-" + contract["vendor"],
                ["amount"] = cents.ToString(CultureInfo.InvariantCulture),
                ["currency"] = (string)contract["balance"]["currency"],
            }));
        }

        (int, JsonNode) Charge(NameValueCollection query, string resource)
        {
            var orderID = query["orderID"] ?? "";
            if (!authorizations.TryGetValue(orderID, out var authorization))
            {
                return Refusal(resource, "UNKNOWN_ORDER");
            }
            if (authorization.mcomToken != query["mcomToken"])
            {
                return Refusal(resource, "INVALID_TOKEN");
            }
            var barcode = query["barcode"] ?? "";
            if (barcode.Length == 0 || !barcode.All(char.IsAsciiDigit))
            {
                return Refusal(resource, "INVALID_BARCODE");
            }
            authorizations.Remove(orderID);
            var balance = authorization.contract["balance"];
            var amount = (decimal)balance["amount"] + authorization.cents / 100m;
            balance["amount"] = amount;
            return Elements(Element(resource, new JsonObject
            {
                ["orderID"] = orderID,
                ["slipTAN"] = RandomNumberGenerator.GetInt32(1000000).ToString("D6"),
                ["description"] = string.Format(CultureInfo.InvariantCulture, "{0:0.00} {1} to contract {2}, slip {3}",
                    authorization.cents / 100m, balance["currency"], authorization.contract["id"], query["slip"]),
                ["balance"] = amount * 100,
                ["uuid"] = Guid.NewGuid().ToString(),
            }));
        }

        /// <summary>An element whose data is value as a JSON string, with the ETag of that string.</summary>
        static JsonObject Element(string resource, JsonNode value)
        {
            var text = value.ToJsonString(Plain);
            return new JsonObject { ["resource"] = resource, ["ETag"] = ETag(text), ["data"] = text, ["error"] = "{}" };
        }

        static string ETag(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 8);

        /// <summary>The element, or 304 with no body when the client holds its ETag already.</summary>
        static (int, JsonNode) Unless(string ifNoneMatch, JsonObject element) =>
            ifNoneMatch == (string)element["ETag"] ? (304, null) : (200, element);

        static (int, JsonNode) Elements(JsonObject element) => (200, new JsonObject { ["elements"] = new JsonArray(element) });

        static (int, JsonNode) Refusal(string resource, string code)
        {
            var element = Element(resource, new JsonObject());
            element["error"] = new JsonObject { ["code"] = code, ["type"] = "PAYMENT", ["state"] = "DECLINED" }.ToJsonString();
            return Elements(element);
        }

        /// <summary>A plain {status, message} error.</summary>
        static (int, JsonNode) Error(int status, string message) =>
            (status, new JsonObject { ["status"] = status, ["message"] = message });
    }
}
