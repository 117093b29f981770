/*
 * Web API action filter that, once an action has produced a response, marks it public with a
 * max-age of Days days. When there is no response it does nothing, and Days of 0 gives max-age 0.
 */
using System;
using System.Net.Http.Headers;
using System.Web.Http.Filters;

namespace Meldevia365.BLL.Attributes
{
    // Lets clients and proxies keep the answer for Days days
    public class ClientCacheAttribute : ActionFilterAttribute
    {
        public int Days { get; set; }

        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            if (actionExecutedContext.Response != null)
                actionExecutedContext.Response.Headers.CacheControl = new CacheControlHeaderValue { Public = true, MaxAge = TimeSpan.FromDays(Days) };
        }
    }
}
