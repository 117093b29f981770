/*
 * Answers Web API requests for a SharePoint page's metadata panel and records when a page is
 * opened for editing. The public GET action builds a key from list id, page id and version, and
 * runs the SharePoint read through the cache manager. The overload that takes a ClientContext
 * performs that read: it loads the list item and its text field values in one round trip, then
 * maps standard and W365_ columns onto a PageInfo. IsInEdit shares only the cache manager, storing
 * a ten-minute marker under a key derived from the page URL and module.
 */
using OfficeDevPnP.Core;
using System;
using System.Web;
using System.Web.Http;
using Branding.BLL.Models;
using Meldevia365.BLL.Attributes;
using Meldevia365.BLL.Factories;
using Meldevia365.BLL.Managers;
using Meldevia365.BLL.Models;
using Meldevia365.BLL.Utilities;
using Microsoft.SharePoint.Client.Taxonomy;

namespace Branding.BLL.Controllers
{
    [RoutePrefix("api/meldevia/branding/pageinfo")]
    public class PageInfoController : ApiController
    {
        /// <summary>
        /// Supplied by the constructor; the cache is used by both actions, the other two only while
        /// reading page info.
        /// </summary>
        private readonly ICacheManager _cacheManager;
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly ProfilePictureManager _profilePictureManager;

        public PageInfoController(
            ICacheManager cacheManager,
            ISharepointContextFactory sharepointContextFactory,
            ProfilePictureManager profilePictureManager
            )
        {
            _cacheManager = cacheManager;
            _sharepointContextFactory = sharepointContextFactory;
            _profilePictureManager = profilePictureManager;
        }

        [HttpGet]
        [Route("{pageListId}/{pageId}/{pageVersion}")]
        [ClientCache(Days = 30)]
        public PageInfo GetPageInfo(string pageListId, string pageId, string pageVersion, string webServerRelativeUrl, string SPHostUrl)
        {
            // The version is part of the key, so a new page version gets its own entry. For list
            // "A", page "5", version "3" the key is "pageinfoA_5_3".
            string cacheKey = "pageinfo" + pageListId + "_" + pageId + "_" + pageVersion;
            return _cacheManager.ExecuteCached(
               () =>
               {
                   PageInfo pageInfo = new PageInfo();
                   // The context is created only when the cache calls this delegate, and it is
                   // disposed before the result is returned.
                   using (var clientContext = _sharepointContextFactory.GetClientContext())
                   {
                       pageInfo = GetPageInfo(cacheKey, clientContext, pageListId, pageId, webServerRelativeUrl, SPHostUrl);
                   }
                   return pageInfo;
               },
               Meldevia365.BLL.Utilities.Utilities.GetCacheTimespan(pageVersion, new TimeSpan(2, 0, 0)),
               Meldevia365.BLL.Utilities.Utilities.GetCacheTimespan(pageVersion, new TimeSpan(1, 0, 0)),
               new object[] { cacheKey });
        }

        [HttpGet]
        [Route("isinedit/{pageListId}/{pageId}/{pageVersion}")]
        public DateTime IsInEdit(string pageListId, string pageId, string pageVersion, string module, string pageUrl, string SPHostUrl)
        {
            // A blank pageUrl stores nothing, but the current UTC time is still returned.
            if (!string.IsNullOrWhiteSpace(pageUrl))
            {
                // pageUrl is URL-decoded and module is lowercased and trimmed. So
                // "%2Fsites%2Fa%2FPage.aspx" with module " News " gives
                // "PageInfoIsInEdit_/sites/a/Page.aspx_wiz365module:news". A null module formats
                // as an empty string.
                string userEditingKey = string.Format("{0}_wiz365module:{1}", "PageInfoIsInEdit_" + HttpUtility.UrlDecode(pageUrl), module?.ToLower().Trim());
                string userEditingValue = string.Format("{0}_{1}_{2}_{3}", pageListId, pageId, pageVersion, DateTime.UtcNow.ToString());
                // AddOrUpdate with a ten-minute span means each repeated call overwrites the value
                // and its list, page, version and timestamp.
                _cacheManager.AddOrUpdate(userEditingKey, userEditingValue, new TimeSpan(0, 10, 0));
            }
            return DateTime.UtcNow;
        }

        public PageInfo GetPageInfo(string cacheKey, Microsoft.SharePoint.Client.ClientContext clientContext, string pageListId, string pageId, string webServerRelativeUrl, string SPHostUrl)
        {
            PageInfo pageInfo = new PageInfo();
            Microsoft.SharePoint.Client.Web web;
            try
            {
                // If the host URL already contains the relative URL, the context's own web is
                // used; otherwise the web is opened by that URL after decoding it twice. An empty
                // webServerRelativeUrl gives IndexOf 0 and so uses the context web.
                if (SPHostUrl.IndexOf(webServerRelativeUrl) == -1)
                {
                    var site = HttpUtility.UrlDecode(HttpUtility.UrlDecode(webServerRelativeUrl));
                    web = clientContext.Site.OpenWeb(site);
                }
                else
                    web = clientContext.Web;

                // new Guid throws FormatException when pageListId is not in GUID form.
                var item = web.Lists.GetById(new Guid(pageListId)).GetItemById(pageId);
                var fieldsText = item.FieldValuesAsText;

                // Both loads are queued before the single ExecuteQueryRetry call, which is the
                // OfficeDevPnP.Core retrying variant. Every later read of item[...] or fieldsText
                // depends on this round trip.
                clientContext.Load(item);
                clientContext.Load(fieldsText);
                clientContext.ExecuteQueryRetry();

                // Both a missing column and a null value leave the panel shown.
                if (item.FieldValues.ContainsKey("W365_HidePageInfo"))
                    pageInfo.ShowPageinfo = !(((bool?)item["W365_HidePageInfo"] ?? false));
                else
                    pageInfo.ShowPageinfo = true;

                // A hidden page returns with only ShowPageinfo set, and that result is cached like
                // any other.
                if (!pageInfo.ShowPageinfo)
                    return pageInfo;
                
                // Editor is cast directly with no null check, unlike the optional columns below.
                var modifedByUserValue = (Microsoft.SharePoint.Client.FieldUserValue)item["Editor"];

                pageInfo.MeldeviaUser = Meldevia365.BLL.Utilities.Utilities.GetWizdomuser(modifedByUserValue.LookupId, clientContext, _profilePictureManager);
                pageInfo.ModifiedDate = (DateTime)item["Modified"];

                if (item.FieldValues.ContainsKey("W365_Contact") && item["W365_Contact"] != null)
                {
                    var contactPersonValue = (Microsoft.SharePoint.Client.FieldUserValue)item["W365_Contact"];
                    pageInfo.ContactPerson = Meldevia365.BLL.Utilities.Utilities.GetWizdomuser(contactPersonValue.LookupId, clientContext, _profilePictureManager);
                }

                // W365_Author takes priority; the built-in Author column is read only when it is
                // absent or null.
                if (item.FieldValues.ContainsKey("W365_Author") && item["W365_Author"] != null)
                {
                    var authorValue = (Microsoft.SharePoint.Client.FieldUserValue)item["W365_Author"];
                    pageInfo.Author = Meldevia365.BLL.Utilities.Utilities.GetWizdomuser(authorValue.LookupId, clientContext, _profilePictureManager);
                }
                else if (item.FieldValues.ContainsKey("Author") && item["Author"] != null)
                {
                    var authorValue = (Microsoft.SharePoint.Client.FieldUserValue)item["Author"];
                    pageInfo.Author = Meldevia365.BLL.Utilities.Utilities.GetWizdomuser(authorValue.LookupId, clientContext, _profilePictureManager);
                }

                if (item.FieldValues.ContainsKey("W365_NewsDate") && item["W365_NewsDate"] != null)
                {
                    // The text form of the date is split on '/' and its first two parts are
                    // swapped before parsing, so "d/m/y" becomes "m/d/y". Text with fewer than two
                    // slashes throws IndexOutOfRangeException.
                    var newsdatestring = (fieldsText["W365_NewsDate"]?.ToString()).Split('/');
                    pageInfo.NewsDate = Meldevia365.BLL.Utilities.Utilities.DateTimeParseUtilities((newsdatestring[1] + "/" + newsdatestring[0] + "/" + newsdatestring[2]).ToString() ?? "", null).Value;
                }

                if (item.FieldValues.ContainsKey("Created"))
                {
                    // Created is set only if the column is present; a null value becomes
                    // DateTime.MinValue.
                    pageInfo.CreatedDate = (DateTime)(item["Created"] ?? DateTime.MinValue);
                }

                if (item.FieldValues.ContainsKey("W365_RevisionDate") && item["W365_RevisionDate"] != null)
                {
                    var auditdatestring = (fieldsText["W365_RevisionDate"]?.ToString()).Split('/');
                    pageInfo.AuditDate = Meldevia365.BLL.Utilities.Utilities.DateTimeParseUtilities((auditdatestring[1] + "/" + auditdatestring[0] + "/" + auditdatestring[2]).ToString() ?? "", null).Value;
                }

                if (item.FieldValues.ContainsKey("W365_RelatedTopic") && item["W365_RelatedTopic"] != null)
                {
                    // A multi-value taxonomy column adds one label per term, in the collection's
                    // order.
                    foreach (var topic in (Microsoft.SharePoint.Client.Taxonomy.TaxonomyFieldValueCollection)item["W365_RelatedTopic"])
                    {
                        pageInfo.Terms.Add(topic.Label);
                    }
                }

                if (item.FieldValues.ContainsKey("W365_Language") && item["W365_Language"] != null)
                {
                    var language = (Microsoft.SharePoint.Client.Taxonomy.TaxonomyFieldValue)item["W365_Language"];
                    pageInfo.Language = language.Label;
                }

                if (item.FieldValues.ContainsKey("W365_Departments") && item["W365_Departments"] != null)
                {
                    // The column may hold a single term or a collection, so the runtime type name
                    // picks the branch. Any other type adds no departments.
                    if (item["W365_Departments"].GetType().Name == "TaxonomyFieldValue")
                    {
                        var departments = (Microsoft.SharePoint.Client.Taxonomy.TaxonomyFieldValue)item["W365_Departments"];
                        pageInfo.Departments.Add(departments.Label);
                    }
                    else if (item["W365_Departments"].GetType().Name == "TaxonomyFieldValueCollection")
                    {
                        foreach (var dept in (Microsoft.SharePoint.Client.Taxonomy.TaxonomyFieldValueCollection)item["W365_Departments"])
                        {
                            pageInfo.Departments.Add(dept.Label);
                        }
                    }
                }

                if (item.FieldValues.ContainsKey("W365_Locations") && item["W365_Locations"] != null)
                {
                    // This follows the same single-or-collection rule as departments.
                    if (item["W365_Locations"].GetType().Name == "TaxonomyFieldValue")
                    {
                        var locations = (Microsoft.SharePoint.Client.Taxonomy.TaxonomyFieldValue)item["W365_Locations"];
                        pageInfo.Locations.Add(locations.Label);
                    }
                    else if (item["W365_Locations"].GetType().Name == "TaxonomyFieldValueCollection")
                    {
                        foreach (var loc in (Microsoft.SharePoint.Client.Taxonomy.TaxonomyFieldValueCollection)item["W365_Locations"])
                        {
                            pageInfo.Locations.Add(loc.Label);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw; // a page info that is half read is neither answered nor cached
            }
            // This is reached only when ShowPageinfo is true and every read succeeded.
            return pageInfo;
        }
    }
}
