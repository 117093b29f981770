/*
 * Wraps an injected HttpClient so each Graph call is addressed by API version plus a relative path
 * and comes back as a GraphHttpClientResponse instead of a raw message. Each public verb method
 * builds the absolute URL through GraphApiUrl, sends the request, and hands the message to one of
 * two ParseResponseAsync overloads. The plain overload keeps only the status and an optional
 * Location header; the generic one deserializes the body with Json.NET. Failures never throw here:
 * they become Success false with a message from ReadErrorMessageAsync, and callers decide whether
 * to retry or raise.
 */
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
 public class GraphHttpClient : IDisposable
 {
  private HttpClient _httpClient;
  private string _graphApiBaseUrl;

  public string GraphApiUrl(GraphVersion graphVersion)
  {
   switch (graphVersion)
   {
    case GraphVersion.Beta:
     return _graphApiBaseUrl + "/beta";
    case GraphVersion.V1_0:
     return _graphApiBaseUrl + "/v1.0";
    default:
     throw new NotImplementedException(string.Format("Unknown graph version '{0}'", graphVersion));
   }
  }

  public GraphHttpClient(HttpClient httpClient, string graphApiBaseUrl = null)
  {
   _httpClient = httpClient;
   // A null base falls back to Graph's public host. A custom base needs no trailing slash, since
   // each version segment starts with one.
   _graphApiBaseUrl = graphApiBaseUrl ?? "https://graph.microsoft.com";
  }

  public async Task<GraphHttpClientResponse<T>> GetAsync<T>(GraphVersion graphVersion, string requestUri)
  {
   var response = await _httpClient.GetAsync(GraphApiUrl(graphVersion) + requestUri);
   return await ParseResponseAsync<T>(response);
  }

  public async Task<GraphHttpClientResponse> PostAsync(GraphVersion graphVersion, string requestUri, HttpContent content)
  {
   var response = await _httpClient.PostAsync(GraphApiUrl(graphVersion) + requestUri, content);
   return await ParseResponseAsync(response);
  }

  public async Task<GraphHttpClientResponse<T>> PostAsync<T>(GraphVersion graphVersion, string requestUri, HttpContent content)
  {
   var response = await _httpClient.PostAsync(GraphApiUrl(graphVersion) + requestUri, content);
   return await ParseResponseAsync<T>(response);
  }

  public async Task<GraphHttpClientResponse> PostAsJsonAsync<T>(GraphVersion graphVersion, string requestUri, T content)
  {
   var response = await _httpClient.PostAsJsonAsync<T>(GraphApiUrl(graphVersion) + requestUri, content);
   return await ParseResponseAsync(response);
  }

  public async Task<GraphHttpClientResponse> PutAsync(GraphVersion graphVersion, string requestUri, HttpContent content)
  {
   var response = await _httpClient.PutAsync(GraphApiUrl(graphVersion) + requestUri, content);
   return await ParseResponseAsync(response);
  }

  public async Task<GraphHttpClientResponse<T>> PutAsync<T>(GraphVersion graphVersion, string requestUri, HttpContent content)
  {
   var response = await _httpClient.PutAsync(GraphApiUrl(graphVersion) + requestUri, content);
   return await ParseResponseAsync<T>(response);
  }

  public async Task<GraphHttpClientResponse> DeleteAsync(GraphVersion graphVersion, string requestUri)
  {
   var response = await _httpClient.DeleteAsync(GraphApiUrl(graphVersion) + requestUri);
   return await ParseResponseAsync(response);
  }

  private static async Task<GraphHttpClientResponse> ParseResponseAsync(HttpResponseMessage response)
  {
   if (!response.IsSuccessStatusCode)
   {
    return new GraphHttpClientResponse(response.IsSuccessStatusCode, response.StatusCode, await ReadErrorMessageAsync(response));
   }

   // A success that carries a Location header, as a long-running operation may return, passes that
   // address on as AsyncOperationLocation with an empty error message.
   if (response.Headers.Location != null)
   {
    return new GraphHttpClientResponse(response.IsSuccessStatusCode, response.StatusCode, "", response.Headers.Location.ToString());
   }

   return new GraphHttpClientResponse(response.IsSuccessStatusCode, response.StatusCode);
  }

  private static async Task<GraphHttpClientResponse<T>> ParseResponseAsync<T>(HttpResponseMessage response)
  {
   if (!response.IsSuccessStatusCode)
   {
    return new GraphHttpClientResponse<T>(response.IsSuccessStatusCode, response.StatusCode, await ReadErrorMessageAsync(response));
   }

   // Only reached on success; the body is read as a string and mapped onto T by Json.NET.
   var content = JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
   return new GraphHttpClientResponse<T>(response.IsSuccessStatusCode, response.StatusCode, content);
  }

  // Graph's error message, or the reason phrase when the body is empty or not Graph's JSON, such as a gateway's error page
  private static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response)
  {
   try
   {
    return JsonConvert.DeserializeObject<GraphEndpointError>(await response.Content.ReadAsStringAsync())?.error?.message ?? response.ReasonPhrase;
   }
   catch (JsonException)
   {
    return response.ReasonPhrase;
   }
  }

  /// <summary>
  /// Disposes the HttpClient given to the constructor, so that client must not be used elsewhere
  /// after this wrapper is disposed.
  /// </summary>
  public void Dispose()
  {
   this._httpClient.Dispose();
  }
 }
}
