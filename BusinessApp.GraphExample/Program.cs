/*
 * Command-line walk through the Graph group operations: it looks up the user named by args[1],
 * creates a group passing args[0] for both of its first two arguments, and makes that user owner
 * and member. It then calls EnsureGraphUserHasOwnerPermissions and RemoveGraphUser on the group,
 * printing owners and members after each step. Finally it fetches the group again by the mail
 * nickname args[0]. Every call goes through one GraphService, built from config-file settings and
 * disposed when the run ends.
 */
using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph.Services;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using Meldevia365.BLL.Managers;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BusinessApp.GraphExample
{
 // mono BusinessApp.GraphExample.exe <mailNickname> <userPrincipalName>
 public static class Program
 {
  public static async Task Main(string[] args)
  {
   var appSettingsManager = new AppSettingsManager();
   using (var graphService = new GraphService(new GraphAuthenticatedHttpClientFactory(appSettingsManager), appSettingsManager, new Logger(), new FeatureToggleManager(appSettingsManager)))
   {
    // args[1] is read before args[0], so a run with fewer than two arguments fails here, before
    // any group exists.
    var user = await graphService.Users.GetUserByUserPrincipalNameAsync(args[1]);
    var group = await graphService.Groups.CreateGroupAsync(args[0], args[0], true);
    Console.WriteLine($"Created group {group.DisplayName} ({group.Id}, {group.Visibility})");
    await graphService.Groups.AddOwnerAsync(group.Id, user);
    await graphService.Groups.AddMemberAsync(group.Id, user);
    await Print(graphService, group.Id, "After adding " + user.DisplayName + " as owner and member");
    await graphService.EnsureGraphUserHasOwnerPermissions(group.Id);
    await Print(graphService, group.Id, "After EnsureGraphUserHasOwnerPermissions");
    await graphService.RemoveGraphUser(group.Id);
    await Print(graphService, group.Id, "After RemoveGraphUser");
    group = await graphService.Groups.GetGroupByMailNicknameAsync(args[0]);
    Console.WriteLine($"Found group {group.DisplayName} ({group.Id}) by its mailNickname {group.MailNickname}");
   }
  }

  private static async Task Print(GraphService graphService, string groupId, string step)
  {
   Console.WriteLine(step);
   Console.WriteLine("  Owners: " + string.Join(", ", (await graphService.Groups.ListOwnersAsync(groupId)).Select(u => u.DisplayName)));
   Console.WriteLine("  Members: " + string.Join(", ", (await graphService.Groups.ListMembersAsync(groupId)).Select(u => u.DisplayName)));
  }
 }
}
