using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph;
using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph.Services;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Meldevia365.BLL.Managers;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
 /// <summary>
 /// Dispose disposes the client factory, which the Users, Groups, Teams and Apps helpers share.
 /// None of them should be used after disposal.
 /// </summary>
 public class GraphService : IDisposable
 {
  private IGraphAuthenticatedHttpClientFactory _graphAuthenticatedHttpClientFactory;
  private HttpClient _hHttpClientAppPermissions;
  private HttpClient _hHttpClientDelegatePermissions;
  private readonly IAppSettingsManager _appSettingsManager;
  private readonly ILogger _logger;
  private readonly IFeatureToggleManager _featureToggleManager;

  public GraphService(IGraphAuthenticatedHttpClientFactory graphAuthenticatedHttpClientFactory, IAppSettingsManager appSettingsManager, ILogger logger, IFeatureToggleManager featureToggleManager)
  {
   _graphAuthenticatedHttpClientFactory = graphAuthenticatedHttpClientFactory;
   _appSettingsManager = appSettingsManager;
   _logger = logger;
   _featureToggleManager = featureToggleManager;
  }

  public string GraphUserPrincipalNameForDelegatedPermissions
  {
   get
   {
    return _appSettingsManager.GetAppSetting("GraphUser");
   }
  }

  public string GraphUserPassword
  {
   get
   {
    return _appSettingsManager.GetAppSetting("GraphUserPassword");
   }
  }

  private GraphServiceUsers _users;
  /// <summary>
  /// Created on first access, then reused for the life of this service. Groups, Teams and Apps
  /// follow the same pattern.
  /// </summary>
  public GraphServiceUsers Users
  {
   get
   {
    if (_users == null)
    {
     _users = new GraphServiceUsers(_graphAuthenticatedHttpClientFactory, _logger);
    }
    return _users;
   }
  }

  private GraphServiceGroups _groups;
  public GraphServiceGroups Groups
  {
   get
   {
    if (_groups == null)
    {
     _groups = new GraphServiceGroups(_graphAuthenticatedHttpClientFactory, _logger);
    }
    return _groups;
   }
  }

  private GraphServiceTeams _teams;
  public GraphServiceTeams Teams
  {
   get
   {
    if (_teams == null)
    {
     _teams = new GraphServiceTeams(_graphAuthenticatedHttpClientFactory, _logger);
    }

    return _teams;
   }
  }

  private GraphServiceApps _apps;
  public GraphServiceApps Apps
  {
   get
   {
    if (_apps == null)
    {
     _apps = new GraphServiceApps(_graphAuthenticatedHttpClientFactory, _logger);
    }
    return _apps;
   }
  }

  /// <summary>
  /// Returns true without calling Graph when "UseGraphUser" is off. Otherwise GraphUser is first
  /// dropped as a member and then made owner. Every path that returns gives true.
  /// </summary>
  public async Task<bool> EnsureGraphUserHasOwnerPermissions(string groupId)
  {
   if (!_featureToggleManager.IsActive("UseGraphUser"))
   {
    return true; //We don't use the GraphUser
   }

   _logger.Info("Ensure GraphUser is owner of group '" + groupId + "'.");

   O365User graphUser = await Users.GetUserByUserPrincipalNameAsync(this.GraphUserPrincipalNameForDelegatedPermissions);
   //Remove GraphUser as a member
   var groupMembers = await this.Groups.ListMembersAsync(groupId);
   // Ids are lowered on both sides, so the match ignores case.
   if (groupMembers.Any(x => x.Id.ToLower() == graphUser.Id.ToLower()))
   {
    _logger.Info("Removing GraphUser as member of group '" + groupId + "'.");

    //First remove GraphUser from the group if he is member. By default he is in the group when creating it via the Graph API.
    await Groups.RemoveMemberAsync(groupId, graphUser);

    //Folks experienced replication issue where the change of group membership is not visible right way in Graph, the change is not visible.
    System.Threading.Thread.Sleep(5000);
   }

   // Owners are listed only after the member removal and its wait, so the check sees the updated
   // membership.
   var wasGraphUserOwner = (await Groups.ListOwnersAsync(groupId)).Any(x => x.Id.ToLower() == graphUser.Id.ToLower());

   if (!wasGraphUserOwner)
   {
    _logger.Info("Adding GraphUser as temporary owner of group '" + groupId + "'.");

    //Now make sure GraphUser is owner of the group
    await Groups.AddOwnerAsync(groupId, graphUser);

    // Reports ownership even though the earlier listing did not show GraphUser as owner.
    wasGraphUserOwner = true;

    //Folks experienced replication issue where the change of group ownership is not visible right way in Graph, 
    //the change is not visible and the code in RemoveGraphUser removes the GraphUser as group admin.
    System.Threading.Thread.Sleep(5000);
   }
   else
   {
    _logger.Info("GraphUser is already owner of group '" + groupId + "'.");
   }

   return wasGraphUserOwner;
  }

  /// <summary>
  /// Counterpart of EnsureGraphUserHasOwnerPermissions. It does nothing when "UseGraphUser" is off.
  /// </summary>
  public async Task RemoveGraphUser(string groupId)
  {
   if (!_featureToggleManager.IsActive("UseGraphUser"))
   {
    return; //We don't use the GraphUser
   }

   _logger.Info("Checking if GraphUser should be removed as owner of group '" + groupId + "'.");

   O365User graphUser = await Users.GetUserByUserPrincipalNameAsync(this.GraphUserPrincipalNameForDelegatedPermissions);

   var groupMembers = await Groups.ListMembersAsync(groupId);

   if (groupMembers.Any(x => x.Id.ToLower() == graphUser.Id.ToLower())) //The GraphUser is automatically a member of the groups created via the MS Graph API, so we remove it
   {
    _logger.Info("Removing GraphUser as member on group '" + groupId + "'.");

    await Groups.RemoveMemberAsync(groupId, graphUser);
    
    System.Threading.Thread.Sleep(5000);
   }

   var groupOwners = await Groups.ListOwnersAsync(groupId);
   var wasGraphUserOwner = groupOwners.Any(x => x.Id.ToLower() == graphUser.Id.ToLower());

   // The count includes GraphUser itself. Owners [GraphUser, A] give 2, so GraphUser is removed.
   // Owners [GraphUser] give 1, so it stays.
   if (groupOwners.Count() > 1 & wasGraphUserOwner) //Make sure there are more owners left after removing GraphUser
   {
    _logger.Info("Removing GraphUser as owner on group '" + groupId + "'.");

    //Now restore the original ownership.
    await Groups.RemoveOwnerAsync(groupId, graphUser);

    //Folks experienced replication issue where the change of group ownership is not visible right way in Graph, the change is not visible.
    System.Threading.Thread.Sleep(5000);
   }
   else
   {
    // Also reached when GraphUser is not an owner at all.
    _logger.Info("We cannot remove GraphUser because it is the only owner of group '" + groupId + ".");
   }
  }

  public void Dispose()
  {
   _graphAuthenticatedHttpClientFactory.Dispose();
  }

 }
}
