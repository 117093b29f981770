/*
 * Exception for failed Graph or token calls that keeps the HTTP status code next to the message;
 * one constructor takes both from a GraphHttpClientResponse.
 */
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using System;
using System.Net;

namespace BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph
{
 public class GraphException : Exception
 {
  public HttpStatusCode StatusCode { get; }

  public GraphException(GraphHttpClientResponse response) : this(response.StatusCode, response.ErrorMessage)
  {
  }

  public GraphException(HttpStatusCode statusCode, string message) : base(message)
  {
   StatusCode = statusCode;
  }
 }
}
