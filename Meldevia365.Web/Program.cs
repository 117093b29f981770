/*
 * Serves the Web API controllers: Main starts an HttpListener on the address in the first
 * argument, or on a loopback default, and hands each request to Bridge on the thread pool. Bridge
 * copies the listener request into an HttpRequestMessage, sends it through the HttpServer that
 * CreateServer builds, and writes the status, headers and body back. CreateServer sets up
 * attribute routing and an activator that builds controllers from a map of type to factory, so one
 * cache manager and one profile picture manager are shared by all requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using Branding.BLL.Controllers;
using Meldevia365.BLL.Factories;
using Meldevia365.BLL.Managers;

namespace Meldevia365.Web
{
    // Hosts the Web API controllers: an HttpListener bridged to Web API's own HttpServer
    public static class Program
    {
        public static void Main(string[] args)
        {
            string baseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            // Sends requests straight into the server's message pipeline in this process, with no
            // network hop.
            var server = new HttpMessageInvoker(CreateServer());
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("Meldevia365.Web listening on " + baseUrl);
            while (true)
            {
                var context = listener.GetContext();
                // Not awaited: the loop goes back to GetContext at once, so requests run
                // concurrently, and Bridge handles its own failures.
                Task.Run(() => Bridge(server, context));
            }
        }

        // The attribute routes, and each controller created with one cache and one profile picture manager
        // and a SharePoint context on the request's SPHostUrl
        public static HttpServer CreateServer()
        {
            var cacheManager = new CacheManager();
            var profilePictureManager = new ProfilePictureManager();
            var controllers = new Dictionary<Type, Func<HttpRequestMessage, IHttpController>>
            {
                { typeof(PageInfoController), request => new PageInfoController(cacheManager, new SharepointContextFactory(request.GetQueryNameValuePairs().FirstOrDefault(p => p.Key == "SPHostUrl").Value), profilePictureManager) }
            };
            var configuration = new HttpConfiguration();
            configuration.MapHttpAttributeRoutes();
            // With this activator only the types in the map can be created; any other controller
            // type makes the dictionary lookup throw KeyNotFoundException.
            configuration.Services.Replace(typeof(IHttpControllerActivator), new ControllerActivator(controllers));
            // Finishes the configuration, including building the attribute routes, before the
            // server is created.
            configuration.EnsureInitialized();
            return new HttpServer(configuration);
        }

        private static async Task Bridge(HttpMessageInvoker server, HttpListenerContext context)
        {
            // The body stream is passed through unread; Web API reads it only when an action binds
            // it.
            var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url) { Content = new StreamContent(context.Request.InputStream) };
            foreach (string name in context.Request.Headers)
            {
                // Request headers refuse content headers such as Content-Type, so those are added
                // to the content instead.
                if (!request.Headers.TryAddWithoutValidation(name, context.Request.Headers.GetValues(name)))
                    request.Content.Headers.TryAddWithoutValidation(name, context.Request.Headers.GetValues(name));
            }
            try
            {
                using (var response = await server.SendAsync(request, CancellationToken.None))
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    // The body is read in full first, so its length is known before anything is
                    // written.
                    byte[] body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();
                    foreach (var header in response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers))
                    {
                        // Content-Length is left out here because ContentLength64 below sets it
                        // from the bytes that were actually read.
                        if (header.Key != "Content-Length")
                            context.Response.Headers[header.Key] = string.Join(", ", header.Value);
                    }
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                // Sends the response and ends it.
                context.Response.Close();
            }
            catch (Exception exception)
            {
                // the pipeline failed or the client went away: end the connection instead of leaving it open
                Console.WriteLine("Request " + context.Request.Url + " failed: " + exception);
                context.Response.Abort();
            }
        }

        private class ControllerActivator : IHttpControllerActivator
        {
            private readonly Dictionary<Type, Func<HttpRequestMessage, IHttpController>> _controllers;

            public ControllerActivator(Dictionary<Type, Func<HttpRequestMessage, IHttpController>> controllers)
            {
                _controllers = controllers;
            }

            public IHttpController Create(HttpRequestMessage request, HttpControllerDescriptor controllerDescriptor, Type controllerType)
            {
                // Calls the factory registered for the type with the current request, so each
                // request gets a new controller.
                return _controllers[controllerType](request);
            }
        }
    }
}
