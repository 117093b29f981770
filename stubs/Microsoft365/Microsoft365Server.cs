// Stand-in for Azure AD sign-in, the Application Insights query API and Microsoft Graph: one HttpListener on loopback
// with the accounts, app credentials, users and telemetry tables of tenant.json. `mono Microsoft365.exe [port]`
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Microsoft365
{
    public class Microsoft365Server
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _tenant;
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly List<JObject> _groups = new List<JObject>();
        private readonly Dictionary<string, List<JToken>> _links = new Dictionary<string, List<JToken>>();

        // Graph answers owners and members in pages of 100, each but the last with @odata.nextLink
        public int PageSize { get; set; } = 100;

        public static void Main(string[] args)
        {
            string baseUrl = $"http://127.0.0.1:{(args.Length > 0 ? args[0] : "5800")}/";
            new Microsoft365Server(baseUrl, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tenant.json"));
            Console.WriteLine("Microsoft 365 stand-in listening on " + baseUrl);
            Thread.Sleep(Timeout.Infinite);
        }

        public Microsoft365Server(string baseUrl, string tenantFile)
        {
            _tenant = JObject.Parse(File.ReadAllText(tenantFile));
            _listener.Prefixes.Add(baseUrl);
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        private void Handle(HttpListenerContext context)
        {
            int status;
            JToken body;
            try
            {
                string[] path = context.Request.RawUrl.Split('?')[0].Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                string requestBody = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (_tenant)
                {
                    status = Route(context.Request.HttpMethod, path, context.Request, requestBody, out body);
                }
            }
            catch (Exception exception)
            {
                status = 500;
                body = Error("InternalServerError", exception.Message);
            }
            context.Response.StatusCode = status;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body.ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        private int Route(string method, string[] path, HttpListenerRequest request, string requestBody, out JToken body)
        {
            // Any tenant segment is accepted here, while Azure AD rejects an unknown tenant.
            if (method == "POST" && path.Length == 3 && path[1] == "oauth2" && path[2] == "token")
            {
                var form = HttpUtility.ParseQueryString(requestBody);
                bool known = form["grant_type"] == "password"
                    ? _tenant["accounts"].Any(a => (string)a["username"] == form["username"] && (string)a["password"] == form["password"])
                    : form["grant_type"] == "client_credentials" && _tenant["apps"].Any(a => (string)a["clientId"] == form["client_id"] && (string)a["clientSecret"] == form["client_secret"]);
                if (!known)
                {
                    body = form["grant_type"] == "password"
                        ? new JObject { ["error"] = "invalid_grant", ["error_description"] = "AADSTS50126: Error validating credentials due to invalid username or password." }
                        : new JObject { ["error"] = "invalid_client", ["error_description"] = "AADSTS7000215: Invalid client secret is provided." };
                    return 400;
                }
                // The token is a random GUID string, not the signed JWT that Azure AD issues; it
                // never expires, although expires_in says 3600, and the form's resource value is
                // ignored.
                string token = Guid.NewGuid().ToString("N");
                _tokens.Add(token);
                body = new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["access_token"] = token };
                return 200;
            }
            string authorization = request.Headers["Authorization"] ?? "";
            // Only a bearer token is accepted, also on the query path, whereas the Application
            // Insights query API can also take an API key header.
            if (!authorization.StartsWith("Bearer ") || !_tokens.Contains(authorization.Substring(7)))
            {
                body = Error("InvalidAuthenticationToken", "Access token is empty or was not issued by this tenant.");
                return 401;
            }
            if (method == "GET" && path.Length > 2 && path[path.Length - 2] == "api" && path[path.Length - 1] == "query")
            {
                // Application Insights: the rows of the table that the query names first
                string tableName = Regex.Match(request.QueryString["query"] ?? "", @"^\s*(\w+)").Groups[1].Value;
                var table = _tenant["tables"][tableName];
                if (table == null)
                {
                    body = Error("BadArgumentError", $"'{tableName}' is not a known table.");
                    return 400;
                }
                body = new JObject { ["Tables"] = new JArray(new JObject { ["TableName"] = "Table_0", ["Columns"] = table["Columns"], ["Rows"] = table["Rows"] }) };
                return 200;
            }
            // Only v1.0 paths are served; a request to Graph's beta endpoint gets a 400 here.
            if (path[0] == "v1.0" && path.Length > 1)
                return Graph(method, path.Skip(1).ToArray(), request, requestBody, out body);
            body = Error("BadRequest", $"Unsupported request {method} /{string.Join("/", path)}.");
            return 400;
        }

        // Microsoft Graph: users, groups, and their owners and members
        private int Graph(string method, string[] path, HttpListenerRequest request, string requestBody, out JToken body)
        {
            body = null;
            if (path[0] == "users" && path.Length == 2 && method == "GET")
                return Found(FindUser(path[1]), path[1], out body);
            if (path[0] == "groups" && path.Length == 1 && method == "GET")
            {
                string filter = request.QueryString["$filter"];
                // Only an exact "mailNickname eq '...'" filter matches; any other filter gives an
                // empty list, whereas Graph evaluates the filter or rejects it.
                body = new JObject { ["value"] = new JArray(_groups.Where(g => filter == null || filter == $"mailNickname eq '{((string)g["mailNickname"]).Replace("'", "''")}'")) };
                return 200;
            }
            if (path[0] == "groups" && path.Length == 1 && method == "POST")
            {
                var created = JObject.Parse(requestBody);
                if (_groups.Any(g => (string)g["mailNickname"] == (string)created["mailNickname"]))
                {
                    body = Error("Request_BadRequest", "Another object with the same value for property mailNickname already exists.");
                    return 400;
                }
                created["id"] = Guid.NewGuid().ToString();
                _groups.Add(created);
                _links[created["id"] + "/owners"] = new List<JToken>();
                _links[created["id"] + "/members"] = new List<JToken>();
                body = created;
                return 201;
            }
            var group = path[0] == "groups" ? _groups.FirstOrDefault(g => (string)g["id"] == path[1]) : null;
            if (group == null)
                return Found(null, path[1], out body);
            if (path.Length == 2 && method == "GET")
                return Found(group, path[1], out body);
            if (path.Length == 2 && method == "DELETE")
            {
                _groups.Remove(group);
                return 204;
            }
            if (!_links.TryGetValue(path[1] + "/" + path[2], out List<JToken> links))
                return Found(null, path[2], out body);
            if (path.Length == 3 && method == "GET")
            {
                // $skiptoken is a plain offset here, e.g. 100 for the second page, whereas Graph's
                // skip tokens are opaque values.
                int skip = int.TryParse(request.QueryString["$skiptoken"], out int skipToken) ? skipToken : 0;
                body = new JObject { ["value"] = new JArray(links.Skip(skip).Take(PageSize)) };
                if (links.Count > skip + PageSize)
                    body["@odata.nextLink"] = $"{request.Url.GetLeftPart(UriPartial.Authority)}/v1.0/groups/{path[1]}/{path[2]}?$skiptoken={skip + PageSize}";
                return 200;
            }
            if (path.Length == 4 && path[3] == "$ref" && method == "POST")
            {
                string userId = Regex.Match((string)JObject.Parse(requestBody)["@odata.id"] ?? "", @"/users/([^/]+)$").Groups[1].Value;
                var user = FindUser(userId);
                if (user == null)
                    return Found(null, userId, out body);
                if (links.Contains(user))
                {
                    body = Error("Request_BadRequest", $"One or more added object references already exist for the following modified properties: '{path[2]}'.");
                    return 400;
                }
                links.Add(user);
                return 204;
            }
            if (path.Length == 5 && path[4] == "$ref" && method == "DELETE")
            {
                var linked = links.FirstOrDefault(u => (string)u["id"] == path[3]);
                if (linked == null)
                    return Found(null, path[3], out body);
                links.Remove(linked);
                return 204;
            }
            body = Error("BadRequest", $"Unsupported request {method} /v1.0/{string.Join("/", path)}.");
            return 400;
        }

        private JToken FindUser(string idOrUserPrincipalName)
        {
            return _tenant["users"].FirstOrDefault(u => string.Equals((string)u["id"], idOrUserPrincipalName, StringComparison.OrdinalIgnoreCase)
                || string.Equals((string)u["userPrincipalName"], idOrUserPrincipalName, StringComparison.OrdinalIgnoreCase));
        }

        private static int Found(JToken resource, string id, out JToken body)
        {
            body = resource ?? Error("Request_ResourceNotFound", $"Resource '{id}' does not exist or one of its queried reference-property objects are not present.");
            return resource == null ? 404 : 200;
        }

        private static JObject Error(string code, string message)
        {
            return new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } };
        }
    }
}
