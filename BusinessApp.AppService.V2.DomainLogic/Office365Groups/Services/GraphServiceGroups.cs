/*
 * Performs group operations against Graph v1.0 with application permissions: read, existence
 * check, lookup by mail nickname, create, delete, and adding, removing or listing owners and
 * members. Every method asks the factory for a client on each call and shares one retry scheme.
 * When a response fails and HttpClientUtility.IsResponseError accepts its status code, the method
 * waits and calls itself again with retryCount raised by one, for up to three retries. Any other
 * failure, or a fourth failed attempt, throws a GraphException built from the response.
 */
using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph;
using BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Meldevia365.BLL.Managers;
using Meldevia365.BLL.Utilities;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
 public class GraphServiceGroups
 {
  private IGraphAuthenticatedHttpClientFactory _graphAuthenticatedHttpClientFactory;
  private readonly ILogger _logger;

  public GraphServiceGroups(IGraphAuthenticatedHttpClientFactory graphAuthenticatedHttpClientFactory, ILogger logger)
  {
   _graphAuthenticatedHttpClientFactory = graphAuthenticatedHttpClientFactory;
   _logger = logger;
  }

  /// <summary>
  /// Retry waits grow linearly at 5000 ms times the new count: 5, 10, then 15 seconds, about 30
  /// seconds in all before the last failure throws. Thread.Sleep blocks the current thread for that
  /// time instead of yielding.
  /// </summary>
  public async Task<O365Group> GetGroupAsync(string groupId, int retryCount = 0)
  {
   var client = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
   var response = await client.GetAsync<O365Group>(GraphVersion.V1_0, "/groups/" + groupId);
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

     return await GetGroupAsync(groupId, retryCount);
    }

    throw new GraphException(response);
   }
  }

  public async Task<bool> ExistsAsync(string groupId, int retryCount = 0)
  {
   var client = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
   var response = await client.GetAsync<O365Group>(GraphVersion.V1_0, "/groups/" + groupId);
   if (response.Success)
   {
    return true;
   }
   else
   {
    if (response.StatusCode == HttpStatusCode.Forbidden) //Sometimes the graph service returns a Forbidden exception (403) on an existing group for the first call.
    {
     return true; //So we assume the group exists
    }

    // A 404 means the group is absent. Like the 403 above, it is answered at once and never
    // retried; only other failures reach the retry rule.
    if (response.StatusCode == HttpStatusCode.NotFound)
    {
     return false;
    }

    if (HttpClientUtility.IsResponseError((int)response.StatusCode) & retryCount < 3)
    {
     retryCount++;

     Thread.Sleep(5000 * retryCount);

     return await ExistsAsync(groupId, retryCount);
    }

    throw new GraphException(response);
   }
  }

  public async Task<O365Group> GetGroupByMailNicknameAsync(string mailNickname, int retryCount = 0)
  {
   var client = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
   // The nickname goes into an OData filter. A single quote is doubled so it stays inside the
   // string literal (o'neil becomes o''neil), then the whole value is percent-encoded, so a space
   // becomes %20. A null nickname becomes the empty string.
   var response = await client.GetAsync<GraphListResponse<O365Group>>(GraphVersion.V1_0, "/groups?$filter=mailNickname eq '" + Uri.EscapeDataString((mailNickname ?? string.Empty).Replace("'", "''")) + "'");
   if (response.Success)
   {
    // Only the first match is returned. If the filter yields none, a successful call still ends in
    // a GraphException with NotFound, carrying the serialized response for context.
    var group = response.Content.Value.FirstOrDefault();

    if (group == null)
    {
     throw new GraphException(HttpStatusCode.NotFound, "Could not find group with mailNickname '" + mailNickname + "': "
      + JsonConvert.SerializeObject(response.Content));
    }

    return group;
   }
   else
   {
    if (HttpClientUtility.IsResponseError((int)response.StatusCode) & retryCount < 3)
    {
     retryCount++;

     Thread.Sleep(5000 * retryCount);

     return await GetGroupByMailNicknameAsync(mailNickname, retryCount);
    }

    throw new GraphException(response);
   }
  }

  public async Task<O365Group> CreateGroupAsync(string displayName, string mailNickname, bool isPrivate, int retryCount = 0)
  {
   // Requests a Unified, mail-enabled, non-security group whose visibility follows isPrivate; the
   // description is fixed.
   var body = new
   {
    groupTypes = new string[] { "Unified" },
    displayName = displayName,
    mailNickname = mailNickname,
    mailEnabled = true,
    securityEnabled = false,
    description = "Created by Meldevia Business Application",
    visibility = isPrivate ? "Private" : "Public"
   };

   var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

   var client = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
   var response = await client.PostAsync<O365Group>(GraphVersion.V1_0, "/groups", content);
   if (response.Success)
   {
    return response.Content;
   }
   else
   {
    // Each retry runs the whole method again, building a fresh body and client.
    if (HttpClientUtility.IsResponseError((int)response.StatusCode) & retryCount < 3)
    {
     retryCount++;

     Thread.Sleep(5000 * retryCount);

     return await CreateGroupAsync(displayName, mailNickname, isPrivate, retryCount);
    }

    throw new GraphException(response);
   }
  }

  public async Task DeleteAsync(string groupId, int retryCount = 0)
  {
   var client = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
   var response = await client.DeleteAsync(GraphVersion.V1_0, "/groups/" + groupId);
   // Returns nothing on success. A retried call that finally fails throws out through every
   // enclosing call, so no step needs to follow the recursion.
   if (!response.Success)
   {
    if (HttpClientUtility.IsResponseError((int)response.StatusCode) & retryCount < 3)
    {
     retryCount++;

     Thread.Sleep(5000 * retryCount);

     await DeleteAsync(groupId, retryCount);
    }
    else
    {
     throw new GraphException(response);
    }
   }
  }

  public async Task AddOwnerAsync(string groupId, O365User user, int retryCount = 0)
  {
   var client = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
   // The body refers to the user by its full v1.0 address under the same base this client uses,
   // the @odata.id form that a $ref endpoint takes.
   var content = new StringContent("{'@odata.id': '" + client.GraphApiUrl(GraphVersion.V1_0) + "/users/" + user.Id + "'}", Encoding.UTF8, "application/json");

   var response = await client.PostAsync(GraphVersion.V1_0, "/groups/" + groupId + "/owners/$ref", content);

   if (!response.Success)
   {
    if (HttpClientUtility.IsResponseError((int)response.StatusCode) & retryCount < 3)
    {
     retryCount++;

     Thread.Sleep(5000 * retryCount);

     await AddOwnerAsync(groupId, user, retryCount);
    }
    else
    {
     throw new GraphException(response);
    }
   }
  }

  public async Task RemoveOwnerAsync(string groupId, O365User user, int retryCount = 0)
  {
   var client = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
   // A DELETE on the $ref path removes only the ownership link; the user object itself stays.
   var response = await client.DeleteAsync(GraphVersion.V1_0, "/groups/" + groupId + "/owners/" + user.Id + "/$ref");

   if (!response.Success)
   {
    if (HttpClientUtility.IsResponseError((int)response.StatusCode) & retryCount < 3)
    {
     retryCount++;

     Thread.Sleep(5000 * retryCount);

     await RemoveOwnerAsync(groupId, user, retryCount);
    }
    else
    {
     throw new GraphException(response);
    }
   }
  }

  public async Task<IEnumerable<O365User>> ListOwnersAsync(string groupId, int retryCount = 0)
  {
   var client = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();

   // Graph returns owners in pages. While a page carries @odata.nextLink, its items are collected
   // and the next page is fetched.
   var response = await client.GetAsync<GraphListResponse<O365User>>(GraphVersion.V1_0, "/groups/" + groupId + "/owners");
   var users = new List<O365User>();
   while (response.Success && response.Content.NextLink != null)
   {
    users.AddRange(response.Content.Value);
    // GetAsync prepends the versioned base again, so the absolute next link is cut by that
    // prefix's length. For example, the base plus "/v1.0/groups/g1/owners?$skiptoken=x" becomes
    // "/groups/g1/owners?$skiptoken=x".
    response = await client.GetAsync<GraphListResponse<O365User>>(GraphVersion.V1_0, response.Content.NextLink.Substring(client.GraphApiUrl(GraphVersion.V1_0).Length));
   }
   if (response.Success)
   {
    // The last page, which has no next link, is appended to the collected ones; the result is a
    // lazy Concat over the list and that page.
    return users.Concat(response.Content.Value);
   }
   else
   {
    // A failure on any page discards the pages already read, and a retry starts again from the
    // first page.
    if (HttpClientUtility.IsResponseError((int)response.StatusCode) & retryCount < 3)
    {
     retryCount++;

     Thread.Sleep(5000 * retryCount);

     return await ListOwnersAsync(groupId, retryCount);
    }

    throw new GraphException(response);
   }
  }

  public async Task AddMemberAsync(string groupId, O365User user, int retryCount = 0)
  {
   var client = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
   var content = new StringContent("{'@odata.id': '" + client.GraphApiUrl(GraphVersion.V1_0) + "/users/" + user.Id + "'}", Encoding.UTF8, "application/json");

   var response = await client.PostAsync(GraphVersion.V1_0, "/groups/" + groupId + "/members/$ref", content);
   if (!response.Success)
   {
    if (HttpClientUtility.IsResponseError((int)response.StatusCode) & retryCount < 3)
    {
     retryCount++;

     Thread.Sleep(5000 * retryCount);

     await AddMemberAsync(groupId, user, retryCount);
    }
    else
    {
     throw new GraphException(response);
    }
   }
  }

  public async Task RemoveMemberAsync(string groupId, O365User user, int retryCount = 0)
  {
   var client = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
   var response = await client.DeleteAsync(GraphVersion.V1_0, "/groups/" + groupId + "/members/" + user.Id + "/$ref");

   if (!response.Success)
   {
    if (HttpClientUtility.IsResponseError((int)response.StatusCode) & retryCount < 3)
    {
     retryCount++;

     Thread.Sleep(5000 * retryCount);

     await RemoveMemberAsync(groupId, user, retryCount);
    }
    else
    {
     throw new GraphException(response);
    }
   }
  }

  /// <summary>
  /// Uses the same paging, prefix stripping and retry-from-first-page as ListOwnersAsync, over the
  /// members collection.
  /// </summary>
  public async Task<IEnumerable<O365User>> ListMembersAsync(string groupId, int retryCount = 0)
  {
   var client = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();

   var response = await client.GetAsync<GraphListResponse<O365User>>(GraphVersion.V1_0, "/groups/" + groupId + "/members");
   var users = new List<O365User>();
   while (response.Success && response.Content.NextLink != null)
   {
    users.AddRange(response.Content.Value);
    response = await client.GetAsync<GraphListResponse<O365User>>(GraphVersion.V1_0, response.Content.NextLink.Substring(client.GraphApiUrl(GraphVersion.V1_0).Length));
   }

   if (response.Success)
   {
    return users.Concat(response.Content.Value);
   }
   else
   {
    if (HttpClientUtility.IsResponseError((int)response.StatusCode) & retryCount < 3)
    {
     retryCount++;

     Thread.Sleep(5000 * retryCount);

     return await ListMembersAsync(groupId, retryCount);
    }

    throw new GraphException(response);
   }
  }
 }
}
