/*
 * Copies Application Insights query results into SQL Server tables on a timer. Execute reads
 * analytics settings from the XML configuration and app settings and returns quietly if any is
 * missing. Otherwise it runs ImportAIData once per configured query. ImportAIData gets a bearer
 * token through GetAIRESTData and GetAccessToken, calls the Azure management query endpoint and
 * deserializes the JSON into AIResultObject. It then opens one SqlConnection, which EnsureDBSchema
 * and AddRowToDB share, creates the table and columns if needed, and merges each row on itemId.
 * The static authContext must be assigned before GetAIRESTData runs, because an Unauthorized
 * response clears its token cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meldevia365.BLL;
using Meldevia365.BLL.Managers;
using System.Net.Http;
using Newtonsoft.Json;
using System.Web;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Data.SqlClient;
using System.Data.Entity.Core.EntityClient;
using System.Globalization;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;
using System.Xml.XPath;

namespace Analytics.BLL.TimerJobs
{
    public class ApplicationInsightsDataImport : IMeldeviaTimerJob
    {
        #region Fields
        private readonly ILogger _logger;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly IConfigurationManager _configurationManager;
        #endregion

        #region Public Members
        /// <summary>
        /// Fixed values exposed through the timer job interface: a 15 minute interval, the class
        /// name as the job name and a 2 hour timeout default.
        /// </summary>
        public int DefaultIntervalInMinutes { get { return 15; } }
        public string Name { get { return GetType().Name; } }
        public int TimeoutAfterHoursDefaultValue { get { return 2; } }
        #endregion

        #region Constructors
        public ApplicationInsightsDataImport(ILogger logger, IAppSettingsManager appSettingsManager, IConfigurationManager configurationManager)
        {
            _logger = logger;
            _appSettingsManager = appSettingsManager;
            _configurationManager = configurationManager;
        }
        #endregion

        #region IMeldeviaTimerJob Implementation
        /// <summary>
        /// Every exception thrown inside is caught and logged here and is not rethrown. A failure
        /// in one query therefore also skips every query after it in the list.
        /// </summary>
        void IMeldeviaTimerJob.Execute()
        {
            try
            {
                _logger.Info("Initializing settings");
                if (string.IsNullOrEmpty(_appSettingsManager.GetAppSetting("ApplicationInsightsInstrumentationKey"))) return;
                // Analytics must be explicitly enabled. A missing element returns early, "false"
                // returns early, and a value that Convert.ToBoolean cannot parse throws a
                // FormatException, which the outer catch logs.
                if (_configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Analytics/AnalyticsEnabled")?.Value is null || !Convert.ToBoolean(_configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Analytics/AnalyticsEnabled").Value)) return;

                string sSubscriptionID = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Analytics/SubscriptionID")?.Value;
                string sResourceGroup = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Analytics/ResourceGroup")?.Value;
                string sAIInstanceName = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Analytics/AIInstanceName")?.Value;
                List<Query> lQueries = new List<Query>();
                try
                {
                    // The Query element holds a JSON array of objects with QueryText and
                    // TableName. If the element is missing, the null value makes deserialization
                    // throw; that is logged, and the list stays empty, so the Count check below
                    // stops the run.
                    lQueries = JsonConvert.DeserializeObject<List<Query>>(_configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Analytics/Query")?.Value);
                }
                catch (Exception oExp) { _logger.Error("The configured queries could not be read", oExp); }
                string sUsername = _appSettingsManager.GetAppSetting("ApplicationInsightsUsername");
                string sPassword = _appSettingsManager.GetAppSetting("ApplicationInsightsPassword");
                string sConnectionString = null;
                // The dedicated connection string is optional. Any exception from the lookup is
                // swallowed, so a missing entry falls through to the shared container string.
                try
                {
                    sConnectionString = _appSettingsManager.GetConnectionString("ApplicationInsightsDataImport");
                }
                catch (Exception) { }
                if (string.IsNullOrEmpty(sConnectionString))
                {
                    sConnectionString = _appSettingsManager.GetConnectionString("MeldeviaContainer");
                    // The container string is an Entity Framework connection string. Only its
                    // inner provider part is a plain SQL Server string that SqlConnection accepts.
                    sConnectionString = new EntityConnectionStringBuilder(sConnectionString).ProviderConnectionString;
                }
                _logger.Info("All settings initialized");
                // If we lack any config settings, exit early
                if (string.IsNullOrEmpty(sSubscriptionID)) return;
                if (string.IsNullOrEmpty(sResourceGroup)) return;
                if (string.IsNullOrEmpty(sAIInstanceName)) return;
                if (string.IsNullOrEmpty(sUsername)) return;
                if (string.IsNullOrEmpty(sPassword)) return;
                if (string.IsNullOrEmpty(sConnectionString)) return;
                if (lQueries.Count == 0) return;

                foreach (Query oQuery in lQueries)
                {
                    ImportAIData(sSubscriptionID, sResourceGroup, sAIInstanceName, oQuery.QueryText, oQuery.TableName, sUsername, sPassword, sConnectionString);
                }

                _logger.Info("DONE");
            }
            catch (Exception oExp)
            {
                _logger.Error(oExp.Message, oExp);
            }
        }
        #endregion

        #region public class
        public class AIResultObject
        {
            public Table[] Tables { get; set; }
        }

        public class Table
        {
            public string TableName { get; set; }
            public Column[] Columns { get; set; }
            public object[][] Rows { get; set; }
        }

        public class Column
        {
            public string ColumnName { get; set; }
            public string DataType { get; set; }
            public string ColumnType { get; set; }
        }

        public class Query
        {
            public string QueryText { get; set; }
            public string TableName { get; set; }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The whole query result lands in one table. Rows whose itemId already exists are skipped,
        /// so rerunning the same query every interval adds only new rows. The query output must
        /// therefore include an itemId column, because the MERGE in AddRowToDB joins on it.
        /// </summary>
        private void ImportAIData(string sSubscriptionID, string sResourceGroup, string sAIInstanceName, string sQuery, string sTableName, string sUsername, string sPassword, string sConnectionString)
        {
            _logger.Info($"Importing AI data from query: {sQuery} to table: {sTableName}");

            // Google search for: method: apps/query (Azure REST API Reference)
            string url = $"{_appSettingsManager.GetAppSetting("AzureManagementUrl") ?? "https://management.azure.com"}/subscriptions/{sSubscriptionID}/resourcegroups/{sResourceGroup}/providers/microsoft.insights/components/{sAIInstanceName}/api/query?api-version=2014-12-01-preview&query={HttpUtility.UrlEncode(sQuery)}";

            _logger.Info("Authenticating");
            // This assignment must happen before GetAIRESTData, which clears authContext's token
            // cache on a 401 and would otherwise dereference null.
            authContext = new AuthenticationContext(authority);
            _logger.Info("Getting AI REST data");
            // GetAIRESTData returns an empty string on any non-success status, and Json.NET turns
            // an empty string into null. The row count below then becomes 0 and nothing is
            // written.
            AIResultObject oDecodedResult = JsonConvert.DeserializeObject<AIResultObject>(GetAIRESTData(url, sUsername, sPassword));
            var intRowCount = oDecodedResult?.Tables[0]?.Rows?.Count() ?? 0;
            _logger.Info($"Got {intRowCount} rows");
            if (intRowCount == 0) return;

            _logger.Info("Connecting to destination database");
            using (SqlConnection oConn = new SqlConnection(sConnectionString))
            {
                oConn.Open();
                _logger.Info($"Ensuring database schema on table {sTableName}");
                // The schema is ensured before the first insert, so every column name used in the
                // MERGE exists in the table.
                EnsureDBSchema(oDecodedResult.Tables[0].Columns, sTableName, oConn);

                _logger.Info("Adding missing rows to DB");
                // Each row is turned into a name-to-value map in column order. For example,
                // columns [itemId, name] and row ["x", 5] give {itemId: "x", name: "5"}. Two
                // columns with the same name would make Dictionary.Add throw.
                for (int i = 0; i < oDecodedResult.Tables[0].Rows.Count(); i++)
                {
                    Dictionary<string, object> dRow = new Dictionary<string, object>();
                    for (int j = 0; j < oDecodedResult.Tables[0].Columns.Count(); j++)
                    {
                        var oColumn = oDecodedResult.Tables[0].Columns[j];
                        var objColValues = oDecodedResult.Tables[0].Rows[i];
                        string sColKey = oColumn.ColumnName;
                        // Values of datetime columns are passed through as deserialized so they
                        // can bind to the DATETIME column. Every other value is converted to a
                        // string to match NVARCHAR(MAX). A null stays null in either case and
                        // becomes DBNull in AddRowToDB.
                        object objColValue = oColumn.DataType.ToLower() == "datetime" ? objColValues[j] : objColValues[j]?.ToString();
                        dRow.Add(sColKey, objColValue);
                    }
                    AddRowToDB(dRow, sTableName, oConn);
                }
                _logger.Info("All rows added to DB");
            }
        }

        /// <summary>
        /// Creates the table with an itemId uniqueidentifier primary key and a timestamp column if
        /// it is absent, then adds each result column that COL_LENGTH reports missing. Columns that
        /// already exist are left alone, even if the result now reports a different data type.
        /// </summary>
        private void EnsureDBSchema(Column[] columns, string sTableName, SqlConnection oConn)
        {
            string sSqlStmt = $@"IF OBJECT_ID(N'{sTableName}', N'U') IS NULL
                                  BEGIN 
                                    CREATE TABLE {sTableName} ([itemId] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, [timestamp] DATETIME)
                                  END";
            // Create table if not exists
            SqlCommand oCmd = new SqlCommand("", oConn);
            oCmd.CommandText = sSqlStmt;
            oCmd.ExecuteNonQuery();
            // Add new rows if not exists
            foreach (var oColumn in columns)
            {
                _logger.Info("Ensuring field exists: " + oColumn.ColumnName);
                string strSQLDataType = oColumn.DataType.ToLower() == "datetime" ? "DATETIME" : "NVARCHAR(MAX)";
                // The column name travels as a parameter and is bracket-quoted by QUOTENAME inside
                // the dynamic EXEC. Only the SQL type keyword is spliced into the text, and it is
                // always one of two fixed values.
                sSqlStmt = $@"IF COL_LENGTH('{sTableName}', @column) IS NULL
                                       BEGIN
                                         EXEC ('ALTER TABLE {sTableName} ADD ' + QUOTENAME(@column) + ' {strSQLDataType}')
                                       END";
                oCmd.CommandText = sSqlStmt;
                // The same command object is reused for every column. Without clearing, a second
                // @column parameter would be added on the next pass and the command would fail.
                oCmd.Parameters.Clear();
                oCmd.Parameters.AddWithValue("column", oColumn.ColumnName);
                oCmd.ExecuteNonQuery();
            }
        }

        private void AddRowToDB(Dictionary<string, object> dRow, string sTableName, SqlConnection oConn)
        {
            List<string> lKeys = dRow.Keys.ToList();
            string sInsertStmt = $@"MERGE {sTableName} T
                             USING (SELECT {string.Join(",", lKeys.Select((k, i) => $"@p{i} AS [{k.Replace("]", "]]")}]"))}) S
                             ON (T.itemId = S.itemId)
                             WHEN NOT MATCHED BY TARGET THEN
                                 INSERT ({string.Join(",", lKeys.Select(k => $"[{k.Replace("]", "]]")}]"))})
                                 VALUES ({string.Join(",", lKeys.Select(k => $"S.[{k.Replace("]", "]]")}]"))});";
            SqlCommand oCmd = new SqlCommand(sInsertStmt, oConn);
            for (int i = 0; i < lKeys.Count; i++)
            {
                // A null value is sent as DBNull, because a parameter whose value is null is not
                // sent to SQL Server.
                oCmd.Parameters.AddWithValue("p" + i, dRow[lKeys[i]] ?? DBNull.Value);
            }
            oCmd.ExecuteNonQuery();
        }

        private enum httpMethod { GET, PUT, POST, DELETE }

        /// <summary>
        /// A fresh token is requested for every call. The method returns the body only on a success
        /// status; on Unauthorized and on any other failure it logs the body and returns an empty
        /// string. Only GET is used in this class.
        /// </summary>
        private string GetAIRESTData(string url, string sUserId, string sPassword, httpMethod method = httpMethod.GET, HttpContent content = null)
        {
            _logger.Info("Get AIREST Data Method invoked");

            string strResponseData = "";
            using (HttpClient oHttpClient = new HttpClient())
            {
                _logger.Info("Building the header autorization Baerer");
                // If GetAccessToken failed, the token is null or empty. The request is still sent
                // and the resulting failure status is handled below.
                oHttpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GetAccessToken(sUserId, sPassword));
                // List data response.
                HttpResponseMessage response;
                switch (method)
                {
                    case httpMethod.PUT: response = oHttpClient.PutAsync(url, content).Result; break;
                    case httpMethod.POST: response = oHttpClient.PostAsync(url, content).Result; break;
                    case httpMethod.DELETE: response = oHttpClient.DeleteAsync(url).Result; break;
                    default: response = oHttpClient.GetAsync(url).Result; break;
                }
                if (response.IsSuccessStatusCode)
                {
                    strResponseData = response.Content.ReadAsStringAsync().Result;
                }
                else if (response?.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    _logger.Error("Access denied! Check parameters, try again");
                    _logger.Error(response.Content.ReadAsStringAsync().Result);
                    authContext.TokenCache.Clear();
                }
                else
                {
                    _logger.Error($"Error getting REST data: {response.StatusCode}");
                    _logger.Error(response.Content.ReadAsStringAsync().Result);
                }
            }

            return strResponseData;
        }
      
        /// <summary>
        /// authority is built from aadInstance and tenant and is used only to construct
        /// authContext. resourceId and clientId are sent in the token request.
        /// </summary>
        private static string aadInstance = "https://login.windows.net/{0}";
        private static string tenant = "common";
        private static string clientId = "00000000-0000-0000-0000-000000000000";
        private static string resourceId = "https://management.azure.com/";
        private static string authority = String.Format(CultureInfo.InvariantCulture, aadInstance, tenant);
        private static AuthenticationContext authContext = null;

        /// <summary>
        /// Requests a token with the OAuth2 password grant, using the configured username and
        /// password. It returns null when the response has no access_token and an empty string when
        /// any exception occurs; neither case throws to the caller.
        /// </summary>
        private string GetAccessToken(string UserId, string Password)
        {
            _logger.Info("Getting Access Token method invoked");

            try
            {
                _logger.Info("Building the post data to require the token from microsoft login portal");
                // These are the post parameters required to authenticate
                // More information about these values at: https://docs.microsoft.com/en-us/azure/azure-monitor/app/automate-custom-reports
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                list.Add(new KeyValuePair<string, string>("resource", resourceId));
                list.Add(new KeyValuePair<string, string>("grant_type", "password"));
                list.Add(new KeyValuePair<string, string>("username", UserId));
                list.Add(new KeyValuePair<string, string>("password", Password));
                list.Add(new KeyValuePair<string, string>("client_id", clientId));

                // Call the REST method to try to get the access token.
                using (HttpClient httpClient = new HttpClient())
                {
                    string tenantSpecificURL = string.Format("{0}/{1}/oauth2/token?api-version=1.0", _appSettingsManager.GetAppSetting("AzureAdLoginUrl") ?? "https://login.microsoftonline.com", tenant);
                    httpClient.BaseAddress = new Uri(tenantSpecificURL);
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    _logger.Info("Calling the microsof login api to require the token");
                    FormUrlEncodedContent formUrlEncodedContent = new FormUrlEncodedContent(list);
                    // The relative reference "token" replaces the last path segment of the base
                    // address, which is also "token", so the post goes to the same oauth2/token
                    // path. Because the reference has no query, the api-version part of the base
                    // is not sent.
                    HttpResponseMessage message = httpClient.PostAsync("token", formUrlEncodedContent).Result;
                    dynamic results = JToken.Parse(message.Content.ReadAsStringAsync().Result);

                    _logger.Info("Validating api token result");
                    // Reading a missing property through dynamic on a JObject gives null rather
                    // than throwing, so an error response without access_token ends up here.
                    if (results.access_token == null)
                    {
                        _logger.Info("API token is invalid - It may cause issues in the API call that the token is necessary - Check the following values in the config file [ApplicationInsightsUsername] and [ApplicationInsightsPassword]. Check also the permissions.");
                        _logger.Info("API token result error description:");
                        if (results.error_description != null)
                            _logger.Info(Convert.ToString((object)results.error_description));
                        else
                            _logger.Info(Convert.ToString((object)results));
                    }
                    else
                    {
                        _logger.Info("A valid API token had been returned from the api call");
                    }

                    return (string)results.access_token;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Fail to get the access token - It may cause issues in the API call that the token is necessary.", ex);
                return "";
            }
        }
        #endregion
    }
}
