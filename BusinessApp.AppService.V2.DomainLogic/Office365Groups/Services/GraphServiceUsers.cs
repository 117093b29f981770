/*
 * Looks up a single user in Graph v1.0 with application permissions, either by id or by user
 * principal name. It uses the same scheme as the group calls: retry with 5, 10 and 15 second waits
 * while HttpClientUtility.IsResponseError accepts the status, then throw a GraphException.
 */
using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph;
using BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using System.Threading;
using System.Threading.Tasks;
using Meldevia365.BLL.Managers;
using Meldevia365.BLL.Utilities;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
 public class GraphServiceUsers
 {
  private IGraphAuthenticatedHttpClientFactory _graphAuthenticatedHttpClientFactory;
  private readonly ILogger _logger;

  public GraphServiceUsers(IGraphAuthenticatedHttpClientFactory graphAuthenticatedHttpClientFactory, ILogger logger)
  {
   _graphAuthenticatedHttpClientFactory = graphAuthenticatedHttpClientFactory;
   _logger = logger;
  }

  /// <summary>
  /// Returns the user deserialized from the body; the id is appended to the path exactly as given,
  /// without encoding.
  /// </summary>
  public async Task<O365User> GetUserAsync(string userId, int retryCount = 0)
  {
   var client = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
   var response = await client.GetAsync<O365User>(GraphVersion.V1_0, "/users/" + userId);
   if (response.Success)
   {
    return response.Content;
   }
   else
   {
    if (HttpClientUtility.IsResponseError((int)response.StatusCode) & retryCount < 3)
    {
     retryCount++;

     Thread.Sleep(5000 * retryCount);

     return await GetUserAsync(userId, retryCount);
    }

    throw new GraphException(response);
   }
  }

  public async Task<O365User> GetUserByUserPrincipalNameAsync(string userPrincipalName, int retryCount = 0)
  {
   var client = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
   // The principal name is URL-encoded before it becomes a path segment, so an @ becomes %40 and a
   // space becomes a plus sign.
   var response = await client.GetAsync<O365User>(GraphVersion.V1_0, "/users/" + System.Web.HttpUtility.UrlEncode(userPrincipalName));
   if (response.Success)
   {
    return response.Content;
   }
   else
   {
    if (HttpClientUtility.IsResponseError((int)response.StatusCode) & retryCount < 3)
    {
     retryCount++;

     Thread.Sleep(5000 * retryCount);

     return await GetUserByUserPrincipalNameAsync(userPrincipalName, retryCount);
    }

    throw new GraphException(response);
   }
  }
 }
}
