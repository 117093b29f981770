/*
 * Integration tests of the Graph layer against the endpoints that TestSettings names, each
 * building a new GraphService whose client factory gets a token with the app credentials from the
 * settings. They cover user lookup, creating, finding and deleting groups, owners and members, the
 * temporary ownership of the graph user, a wrong client secret, and, through a handler with preset
 * answers, how GraphHttpClient reports errors and the async operation location.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph.Services;
using BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using Meldevia365.BLL.Managers;
using Xunit;

namespace Meldevia365.Tests
{
    public class GraphTests
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so changes to Overrides in one test do
        /// not carry over to the others.
        /// </summary>
        private readonly TestSettings _settings = new TestSettings();

        private GraphService CreateGraphService()
        {
            return new GraphService(new GraphAuthenticatedHttpClientFactory(_settings), _settings, new TestLogger(), new FeatureToggleManager(_settings));
        }

        /// <summary>
        /// Sorted, so the comparisons do not depend on the order in which owners or members are
        /// listed.
        /// </summary>
        private static async Task<string[]> Names(Task<System.Collections.Generic.IEnumerable<O365User>> users)
        {
            return (await users).Select(user => user.DisplayName).OrderBy(name => name).ToArray();
        }

        [Fact]
        public async Task UsersAreFoundByIdAndUserPrincipalName()
        {
            var users = CreateGraphService().Users;
            // Looked up by user principal name first, then again by the id found, to show that
            // both kinds of lookup reach the same user.
            var anna = await users.GetUserByUserPrincipalNameAsync("anna.berg@meldevia.onmicrosoft.com");
            Assert.Equal("Anna Berg", (await users.GetUserAsync(anna.Id)).DisplayName);
            // A name that does not exist comes back as a GraphException with status 404 and
            // Graph's "Resource ... does not exist" message.
            var exception = await Assert.ThrowsAsync<GraphException>(() => users.GetUserAsync("nobody@meldevia.onmicrosoft.com"));
            Assert.Equal(HttpStatusCode.NotFound, exception.StatusCode);
            Assert.StartsWith("Resource 'nobody@meldevia.onmicrosoft.com' does not exist", exception.Message);
        }

        [Fact]
        public async Task GroupsAreCreatedFoundAndDeleted()
        {
            var groups = CreateGraphService().Groups;
            // A new GUID in each nickname keeps runs apart, since creating a second group with the
            // same nickname is refused.
            string mailNickname = "team-" + Guid.NewGuid().ToString("N");
            var group = await groups.CreateGroupAsync("Team", mailNickname, true);
            // Creating with true gives a group whose visibility reads Private.
            Assert.Equal("Private", (await groups.GetGroupAsync(group.Id)).Visibility);
            Assert.Equal(group.Id, (await groups.GetGroupByMailNicknameAsync(mailNickname)).Id);
            // The same nickname a second time fails with 400 BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, (await Assert.ThrowsAsync<GraphException>(() => groups.CreateGroupAsync("Team", mailNickname, false))).StatusCode);
            Assert.True(await groups.ExistsAsync(group.Id));
            await groups.DeleteAsync(group.Id);
            Assert.False(await groups.ExistsAsync(group.Id));
            // After deletion, a nickname lookup that matches nothing throws with status 404 rather
            // than returning null.
            Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<GraphException>(() => groups.GetGroupByMailNicknameAsync(mailNickname))).StatusCode);
        }

        [Fact]
        public async Task OwnersAndMembersAreAddedListedAndRemoved()
        {
            var graphService = CreateGraphService();
            var groups = graphService.Groups;
            var group = await groups.CreateGroupAsync("Team", "team-" + Guid.NewGuid().ToString("N"), false);
            var anna = await graphService.Users.GetUserByUserPrincipalNameAsync("anna.berg@meldevia.onmicrosoft.com");
            var jonas = await graphService.Users.GetUserByUserPrincipalNameAsync("jonas.lund@meldevia.onmicrosoft.com");
            await groups.AddOwnerAsync(group.Id, anna);
            // Anna is added as both owner and member, which shows that the two lists are kept
            // apart.
            await groups.AddMemberAsync(group.Id, anna);
            await groups.AddMemberAsync(group.Id, jonas);
            Assert.Equal(new[] { "Anna Berg" }, await Names(groups.ListOwnersAsync(group.Id)));
            Assert.Equal(new[] { "Anna Berg", "Jonas Lund" }, await Names(groups.ListMembersAsync(group.Id)));
            await groups.RemoveMemberAsync(group.Id, anna);
            await groups.RemoveOwnerAsync(group.Id, anna);
            // Removing Anna as a member leaves the owner list untouched, and removing her as owner
            // empties it.
            Assert.Empty(await groups.ListOwnersAsync(group.Id));
            Assert.Equal(new[] { "Jonas Lund" }, await Names(groups.ListMembersAsync(group.Id)));
            // Removing an owner who is not in the list throws.
            await Assert.ThrowsAsync<GraphException>(() => groups.RemoveOwnerAsync(group.Id, anna));
        }

        [Fact]
        public async Task GraphUserIsMadeTemporaryOwnerAndRemovedOnlyWhenAnotherOwnerIsLeft()
        {
            var graphService = CreateGraphService();
            var groups = graphService.Groups;
            var graphUser = await graphService.Users.GetUserByUserPrincipalNameAsync("graphuser@meldevia.onmicrosoft.com");
            var anna = await graphService.Users.GetUserByUserPrincipalNameAsync("anna.berg@meldevia.onmicrosoft.com");
            var group = await groups.CreateGroupAsync("Team", "team-" + Guid.NewGuid().ToString("N"), true);
            await groups.AddOwnerAsync(group.Id, anna);
            await groups.AddMemberAsync(group.Id, graphUser);

            // The graph user starts as a member; the next two asserts expect it to become an owner
            // next to Anna and to be gone from the members.
            Assert.True(await graphService.EnsureGraphUserHasOwnerPermissions(group.Id));
            Assert.Equal(new[] { "Anna Berg", "Meldevia Graph User" }, await Names(groups.ListOwnersAsync(group.Id)));
            Assert.Empty(await groups.ListMembersAsync(group.Id));
            // Anna is still an owner, so the graph user's ownership is removed.
            await graphService.RemoveGraphUser(group.Id);
            Assert.Equal(new[] { "Anna Berg" }, await Names(groups.ListOwnersAsync(group.Id)));

            var onlyOwned = await groups.CreateGroupAsync("Team", "team-" + Guid.NewGuid().ToString("N"), true);
            await groups.AddOwnerAsync(onlyOwned.Id, graphUser);
            // Here the graph user is the only owner, so RemoveGraphUser leaves it in place.
            await graphService.RemoveGraphUser(onlyOwned.Id);
            Assert.Equal(new[] { "Meldevia Graph User" }, await Names(groups.ListOwnersAsync(onlyOwned.Id)));

            // The override is set after the service was built; the asserts below expect the same
            // service to see the toggle as off.
            _settings.Overrides["FeatureToggle:UseGraphUser"] = "false";
            // With the toggle off, the call still reports true, but the graph user is not made an
            // owner: the group keeps only Anna.
            Assert.True(await graphService.EnsureGraphUserHasOwnerPermissions(group.Id));
            await graphService.RemoveGraphUser(onlyOwned.Id);
            Assert.Equal(new[] { "Anna Berg" }, await Names(groups.ListOwnersAsync(group.Id)));
            Assert.Equal(new[] { "Meldevia Graph User" }, await Names(groups.ListOwnersAsync(onlyOwned.Id)));
        }

        [Fact]
        public async Task AWrongClientSecretFailsWithTheTokenError()
        {
            // Every service built after this gets a new factory that requests its token with the
            // wrong secret.
            _settings.Overrides["GraphClientSecret"] = "wrong";
            var exception = await Assert.ThrowsAsync<GraphException>(() => CreateGraphService().Users.GetUserAsync("anna.berg@meldevia.onmicrosoft.com"));
            // The exception message is the token endpoint's error_description, which the factory
            // passes into GraphException.
            Assert.StartsWith("AADSTS7000215", exception.Message);
        }

        /// <summary>
        /// Returns the same preset response for every request, so each step of the test sets its
        /// answer before the call and no network is used.
        /// </summary>
        private class AnsweringHandler : HttpMessageHandler
        {
            public HttpResponseMessage Response { get; set; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
            {
                return Task.FromResult(Response);
            }
        }

        [Fact]
        public async Task ResponsesCarryGraphsErrorMessageAndTheAsyncOperationLocation()
        {
            var handler = new AnsweringHandler();
            var client = new GraphHttpClient(new HttpClient(handler));
            // A 409 whose body is Graph's error JSON.
            handler.Response = new HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent("{\"error\":{\"code\":\"Conflict\",\"message\":\"The team already exists.\"}}") };
            var failed = await client.PostAsync(GraphVersion.Beta, "/teams", new StringContent("{}"));
            Assert.False(failed.Success);
            // ErrorMessage is taken from error.message in the body.
            Assert.Equal("The team already exists.", failed.ErrorMessage);
            handler.Response = new HttpResponseMessage(HttpStatusCode.GatewayTimeout) { Content = new StringContent("<html><body>504 Gateway Time-out</body></html>") };
            // A body that is not JSON leaves the status's standard reason phrase as ErrorMessage.
            Assert.Equal("Gateway Timeout", (await client.DeleteAsync(GraphVersion.V1_0, "/groups/1")).ErrorMessage);
            handler.Response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("") };
            var unavailable = await client.GetAsync<O365Group>(GraphVersion.V1_0, "/groups/1");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, unavailable.StatusCode);
            // An empty body gives the same fallback, and the status code is kept.
            Assert.Equal("Service Unavailable", unavailable.ErrorMessage);
            handler.Response = new HttpResponseMessage(HttpStatusCode.Accepted);
            handler.Response.Headers.Location = new Uri("/teams('1')/operations('2')", UriKind.Relative);
            var accepted = await client.PostAsync(GraphVersion.Beta, "/teams", new StringContent("{}"));
            Assert.True(accepted.Success);
            // A 202 counts as success, and its Location header is returned as given, still
            // relative.
            Assert.Equal("/teams('1')/operations('2')", accepted.AsyncOperationLocation);
        }
    }
}
