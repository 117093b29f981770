using System.Collections.Generic;
using Newtonsoft.Json;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
 public class GraphListResponse<T>
 {
  /// <summary>
  /// Items of this page only; later pages follow NextLink.
  /// </summary>
  public List<T> Value { get; set; }

  // The address of the next page, absent on the last one
  [JsonProperty("@odata.nextLink")]
  public string NextLink { get; set; }
 }
}
