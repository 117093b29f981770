/*
 * Contract for getting a GraphHttpClient signed in with application permissions; the factory
 * itself is disposable.
 */
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using System;
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph
{
 public interface IGraphAuthenticatedHttpClientFactory : IDisposable
 {
  Task<GraphHttpClient> GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
 }
}
