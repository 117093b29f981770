/*
 * Asks Azure AD for a Microsoft Graph token with the client id, secret and tenant from settings,
 * then wraps a bearer-authorised HttpClient in a GraphHttpClient. The first call makes the token
 * request and keeps the result, and every later call gets that same client back. A token answer
 * without access_token becomes a GraphException carrying the response status and
 * error_description. Dispose releases the kept client if one was made.
 */
using BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using Meldevia365.BLL.Managers;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph.Services
{
 // Signs in with the app's own credentials (client credentials grant) and hands out one GraphHttpClient with that token
 public class GraphAuthenticatedHttpClientFactory : IGraphAuthenticatedHttpClientFactory
 {
  private readonly IAppSettingsManager _appSettingsManager;
  /// <summary>
  /// Set on the first successful call and reused afterwards, so the token is fetched once for each
  /// factory instance.
  /// </summary>
  private GraphHttpClient _graphHttpClient;

  public GraphAuthenticatedHttpClientFactory(IAppSettingsManager appSettingsManager)
  {
   _appSettingsManager = appSettingsManager;
  }

  public async Task<GraphHttpClient> GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync()
  {
   if (_graphHttpClient == null)
   {
    var form = new FormUrlEncodedContent(new Dictionary<string, string>
    {
     { "grant_type", "client_credentials" },
     { "client_id", _appSettingsManager.GetAppSetting("GraphClientId") },
     { "client_secret", _appSettingsManager.GetAppSetting("GraphClientSecret") },
     { "resource", "https://graph.microsoft.com/" }
    });
    string tokenUrl = string.Format("{0}/{1}/oauth2/token", _appSettingsManager.GetAppSetting("AzureAdLoginUrl") ?? "https://login.microsoftonline.com", _appSettingsManager.GetAppSetting("GraphTenantId"));
    // Only the token request uses this client, and it is disposed afterwards; the client that
    // carries the bearer token is a separate one that is kept.
    using (var tokenClient = new HttpClient())
    {
     var response = await tokenClient.PostAsync(tokenUrl, form);
     // The body is parsed as JSON whatever the status code, so an error answer still yields
     // error_description; a body that is not JSON makes JObject.Parse throw instead.
     var result = JObject.Parse(await response.Content.ReadAsStringAsync());
     if (result["access_token"] == null)
     {
      throw new GraphException(response.StatusCode, (string)result["error_description"]);
     }
     var httpClient = new HttpClient();
     httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)result["access_token"]);
     _graphHttpClient = new GraphHttpClient(httpClient, _appSettingsManager.GetAppSetting("GraphApiUrl"));
    }
   }
   return _graphHttpClient;
  }

  public void Dispose()
  {
   // Does nothing when no client was ever made.
   _graphHttpClient?.Dispose();
  }
 }
}
