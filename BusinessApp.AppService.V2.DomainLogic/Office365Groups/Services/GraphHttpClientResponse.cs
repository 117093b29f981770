/*
 * Holds the result of one Graph call: a success flag, a status code, an error message and an
 * operation address, with the generic subclass adding the deserialized body.
 */
using System.Net;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
 public class GraphHttpClientResponse
 {
  /// <summary>
  /// The defaults read as a successful 200 with no message or address. Every constructor replaces
  /// Success and StatusCode, and the longer ones also replace the message and address.
  /// </summary>
  public bool Success { get; } = true;
  public string ErrorMessage { get; } = string.Empty;
  public HttpStatusCode StatusCode { get; } = HttpStatusCode.OK;
  public string AsyncOperationLocation { get; } = string.Empty;

  public GraphHttpClientResponse(bool success, HttpStatusCode statusCode)
  {
   Success = success;
   StatusCode = statusCode;
  }

  public GraphHttpClientResponse(bool success, HttpStatusCode statusCode, string errorMessage) : this(success, statusCode)
  {
   this.ErrorMessage = errorMessage;
  }

  public GraphHttpClientResponse(bool success, HttpStatusCode statusCode, string errorMessage, string asyncOperationLocation) : this(success, statusCode)
  {
   this.ErrorMessage = errorMessage;
   this.AsyncOperationLocation = asyncOperationLocation;
  }

 }

 public class GraphHttpClientResponse<T> : GraphHttpClientResponse
 {
  public T Content { get; set; }

  public GraphHttpClientResponse(bool success, HttpStatusCode statusCode, T content) : base(success, statusCode)
  {
   this.Content = content;
  }

  /// <summary>
  /// Content stays at default(T), which is null for reference types, whenever the call failed.
  /// </summary>
  public GraphHttpClientResponse(bool success, HttpStatusCode statusCode, string errorMessage) : base(success, statusCode, errorMessage)
  {
   this.Content = default(T);
  }
 }
}
