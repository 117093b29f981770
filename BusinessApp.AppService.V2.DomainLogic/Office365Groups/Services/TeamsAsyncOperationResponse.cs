/*
 * Describes, for Json.NET, the status of an asynchronous Teams operation: identity, type,
 * timestamps, status, attempt count, target resource and, on failure, a nested error holding a
 * code and a message.
 */
using System;
using static BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services.GraphService;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
 public class TeamsAsyncOperationResponse
 {
  public string Id { get; set; }
  public string OperationType { get; set; }
  public DateTimeOffset CreatedDateTime { get; set; }
  public string Status { get; set; }
  public DateTimeOffset LastActionDateTime { get; set; }
  public int AttemptsCount { get; set; }
  public string TargetResourceId { get; set; }
  public string TargetResourceLocation { get; set; }
  public ErrorOperation error {get;set;}
 }
 public class ErrorOperation

 {
  public string Code { get; set; }
  public string Message { get; set; }
 }
}
