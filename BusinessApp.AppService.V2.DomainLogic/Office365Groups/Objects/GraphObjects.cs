/*
 * Types for Graph data: which API version to call, the error body Graph returns, and the user and
 * group fields the code reads.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects
{
 public enum GraphVersion
 {
  V1_0,
  Beta
 }

 // Graph's error body: { "error": { "code": "...", "message": "..." } }
 public class GraphEndpointError
 {
  /// <summary>
  /// Named in lower case, like the keys of the error body.
  /// </summary>
  public GraphError error { get; set; }

  public class GraphError
  {
   public string code { get; set; }
   public string message { get; set; }
  }
 }

 public class O365User
 {
  public string Id { get; set; }
  public string DisplayName { get; set; }
  public string UserPrincipalName { get; set; }
  public string Mail { get; set; }
 }

 public class O365Group
 {
  public string Id { get; set; }
  public string DisplayName { get; set; }
  public string MailNickname { get; set; }
  public string Visibility { get; set; }
 }
}
