// Stand-in for the endpoint-security vendor's cloud console API (the base URL of 007 UnityApi): answers, on
// 127.0.0.1, the paths the plug-in calls, from a JSON data file that a try or a test fills; it is read again on
// every request. The data file holds:
//   Accounts:  [{ClientId, ClientSecret, UserName, Password, GsmKeys: [..]}]   who may get a token, and for which GSM keys
//   Sites:     [{GsmKey, SiteId, SiteName, AccountKeyCode, ...}]
//   Endpoints: [{SiteId, EndpointId, HostName, MachineId, PolicyId, PolicyName, ..., Status: {BasicInfo, ExtendedInfo, ...}}]
//   Threats:   [{SiteId, EndpointId, HostName, FileName, MalwareGroup, FirstSeen, LastSeen, ...}]
//   TokenSeconds: lifetime of a token (default 3600)
// Paths: POST /auth/token (password and refresh_token grants); with a bearer token of an account of the GSM key,
// GET service/api/console/gsm/{gsm}/sites, .../sites/{site}/endpoints (PageNr, pageSize, type=active, any other
// parameter filters on that endpoint field), .../endpoints/{id}, .../sites/{site}/threathistory and
// .../endpoints/{id}/threathistory (startDate, endDate, pageNr, pageSize), and gsm/{gsm}/sso (the web console link).
// A wrong credential or token is refused with 401, a GSM key of another account with 403.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belnetia.Console.Stubs
{
    public class ConsoleServer : LoopbackServer
    {
        private class Token
        {
            public JObject Account;
            public string Refresh;
            public DateTime Expires;
        }

        private readonly string _dataFile;
        private readonly Dictionary<string, Token> _tokens = new Dictionary<string, Token>();

        /// <summary>The grant types of the tokens given, in order.</summary>
        public List<string> Grants { get; } = new List<string>();

        public ConsoleServer(int port, string dataFile) : base(port)
        {
            _dataFile = dataFile;
        }

        /// <summary>Forgets every token given, as the console does when it revokes them.</summary>
        public void RevokeTokens()
        {
            lock (_tokens) { _tokens.Clear(); }
        }

        protected override (int, string) Answer(HttpListenerRequest request)
        {
            int status;
            object body;
            try
            {
                var data = JObject.Parse(File.ReadAllText(_dataFile));
                var path = request.Url.AbsolutePath.Trim('/').Split('/');
                if (request.HttpMethod == "POST" && string.Join("/", path) == "auth/token")
                {
                    string form;
                    using (var reader = new StreamReader(request.InputStream)) { form = reader.ReadToEnd(); }
                    (status, body) = GrantToken(data, HttpUtility.ParseQueryString(form));
                }
                else
                {
                    (status, body) = Get(data, path, request);
                }
            }
            catch (Exception ex)
            {
                (status, body) = (500, Error(500, ex.Message));
            }

            return (status, JsonConvert.SerializeObject(body));
        }

        private (int, object) GrantToken(JObject data, System.Collections.Specialized.NameValueCollection form)
        {
            var grant = form["grant_type"];
            JObject account = null;
            lock (_tokens)
            {
                var accounts = data["Accounts"].Children<JObject>()
                    .Where(a => (string)a["ClientId"] == form["Client_id"] && (string)a["ClientSecret"] == form["Client_secret"]);
                if (grant == "password")
                {
                    account = accounts.FirstOrDefault(a => (string)a["UserName"] == form["Username"] && (string)a["Password"] == form["Password"]);
                }
                else if (grant == "refresh_token")
                {
                    var old = _tokens.FirstOrDefault(t => t.Value.Refresh == form["refresh_token"]);
                    if (old.Value != null && accounts.Any(a => (string)a["UserName"] == (string)old.Value.Account["UserName"]))
                    {
                        account = old.Value.Account;
                        _tokens.Remove(old.Key);
                    }
                }
                if (account == null)
                {
                    return (401, Error(401, "invalid_grant"));
                }

                var seconds = (int?)data["TokenSeconds"] ?? 3600;
                var token = new Token { Account = account, Refresh = Guid.NewGuid().ToString("N"), Expires = DateTime.UtcNow.AddSeconds(seconds) };
                var access = Guid.NewGuid().ToString("N");
                _tokens[access] = token;
                Grants.Add(grant);
                return (200, new JObject
                {
                    ["access_token"] = access, ["token_type"] = "bearer", ["expires_in"] = seconds,
                    ["refresh_token"] = token.Refresh, ["Scope"] = "*"
                });
            }
        }

        private (int, object) Get(JObject data, string[] path, HttpListenerRequest request)
        {
            var auth = request.Headers["Authorization"] ?? "";
            Token token;
            lock (_tokens)
            {
                _tokens.TryGetValue(auth.StartsWith("Bearer ") ? auth.Substring(7) : "", out token);
            }
            if (token == null || token.Expires < DateTime.UtcNow)
            {
                return (401, Error(401, "invalid_token"));
            }

            // service/api/console/gsm/{gsm}/...
            if (path.Length < 6 || string.Join("/", path.Take(4)) != "service/api/console/gsm")
            {
                return (404, Error(404, "not_found"));
            }
            var gsm = path[4];
            if (!token.Account["GsmKeys"].Values<string>().Contains(gsm, StringComparer.OrdinalIgnoreCase))
            {
                return (403, Error(403, "forbidden"));
            }
            var sites = data["Sites"].Children<JObject>().Where(s => string.Equals((string)s["GsmKey"], gsm, StringComparison.OrdinalIgnoreCase)).ToList();
            if (path.Length == 6 && path[5] == "sso")
            {
                return (200, new JObject { ["WebConsoleUrl"] = $"{Url}/console/{gsm}?user={HttpUtility.UrlEncode((string)token.Account["UserName"])}&code={Guid.NewGuid():N}" });
            }
            if (path[5] != "sites")
            {
                return (404, Error(404, "not_found"));
            }
            if (path.Length == 6)
            {
                return (200, new JObject { ["TotalCount"] = sites.Count, ["Sites"] = new JArray(sites) });
            }

            var siteId = path[6];
            if (!sites.Any(s => (string)s["SiteId"] == siteId))
            {
                return (404, Error(404, "site_not_found"));
            }
            var endpoints = data["Endpoints"].Children<JObject>().Where(e => (string)e["SiteId"] == siteId).ToList();
            var threats = data["Threats"].Children<JObject>().Where(t => (string)t["SiteId"] == siteId).ToList();
            var query = request.QueryString;
            var rest = string.Join("/", path.Skip(7));

            if (rest == "endpoints")
            {
                var filters = query.AllKeys.Where(k => !new[] { "PageNr", "pageSize", "type" }.Contains(k, StringComparer.OrdinalIgnoreCase));
                var found = endpoints
                    .Where(e => query["type"] != "active" || !string.Equals((string)e["Deactivate"], "true", StringComparison.OrdinalIgnoreCase))
                    .Where(e => filters.All(k => string.Equals((string)e.GetValue(k, StringComparison.OrdinalIgnoreCase), query[k], StringComparison.OrdinalIgnoreCase)))
                    .Select(e => { var summary = (JObject)e.DeepClone(); summary.Remove("Status"); return summary; })
                    .ToList();
                int pageNr = int.Parse(query["PageNr"] ?? "1"), pageSize = int.Parse(query["pageSize"] ?? "500");
                return (200, new JObject
                {
                    ["TotalAvailable"] = found.Count, ["PageNr"] = pageNr, ["PageSize"] = pageSize,
                    ["Endpoints"] = new JArray(found.Skip((pageNr - 1) * pageSize).Take(pageSize))
                });
            }
            if (path.Length >= 9 && path[7] == "endpoints")
            {
                var endpoint = endpoints.FirstOrDefault(e => (string)e["EndpointId"] == path[8]);
                if (endpoint == null)
                {
                    return (404, Error(404, "endpoint_not_found"));
                }
                if (path.Length == 9)
                {
                    return (200, endpoint["Status"]);
                }
                threats = threats.Where(t => (string)t["EndpointId"] == path[8]).ToList();
                rest = string.Join("/", path.Skip(9));
            }
            if (rest == "threathistory")
            {
                DateTime start = DateTime.Parse(query["startDate"]).ToUniversalTime(), end = DateTime.Parse(query["endDate"]).ToUniversalTime();
                int pageNr = int.Parse(query["pageNr"] ?? "1"), pageSize = int.Parse(query["pageSize"] ?? "500");
                var found = threats.Where(t => (DateTime)t["LastSeen"] >= start && (DateTime)t["LastSeen"] <= end).ToList();
                return (200, new JObject
                {
                    ["MoreAvailable"] = found.Count > pageNr * pageSize, ["PageNr"] = pageNr, ["PageSize"] = pageSize,
                    ["StartDate"] = start, ["EndDate"] = end,
                    ["ThreatRecords"] = new JArray(found.Skip((pageNr - 1) * pageSize).Take(pageSize))
                });
            }
            return (404, Error(404, "not_found"));
        }

        private static JObject Error(int status, string error)
        {
            return new JObject { ["StatusCode"] = status, ["Error"] = error };
        }
    }
}
