/*
 * Stores the Graph client factory and logger passed to its constructor, unchecked for null; the
 * factory field can be reassigned, while the logger field is readonly.
 */
using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph;
using Meldevia365.BLL.Managers;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
 public class GraphServiceTeams
 {
  private IGraphAuthenticatedHttpClientFactory _graphAuthenticatedHttpClientFactory;
  private readonly ILogger _logger;

  public GraphServiceTeams(IGraphAuthenticatedHttpClientFactory graphAuthenticatedHttpClientFactory, ILogger logger)
  {
   _graphAuthenticatedHttpClientFactory = graphAuthenticatedHttpClientFactory;
   _logger = logger;
  }
 }
}
