// Stand-in for the SharePoint client object model (Microsoft.SharePoint.Client and its Taxonomy) and for OfficeDevPnP.Core's
// ExecuteQueryRetry, with only the members that the project calls. ExecuteQuery reads the site file that the setting
// SharePointStandInFile names (relative to the program's folder) and fills what was loaded; a web, list, item or user
// that is not there throws, as the server would.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ServerException : Exception
    {
        public ServerException(string message) : base(message)
        {
        }
    }

    public abstract class ClientObject
    {
        internal abstract void Fill(JObject site);
    }

    public class ClientContext : IDisposable
    {
        private readonly List<ClientObject> _loaded = new List<ClientObject>();

        public ClientContext(string url)
        {
            Url = url.TrimEnd('/');
            Web = new Web(new Uri(Url).AbsolutePath);
        }

        public string Url { get; }
        public Web Web { get; }
        public Site Site { get; } = new Site();

        /// <summary>
        /// Takes no property selectors, so Fill sets every field the site file holds, whereas the
        /// real Load retrieves only the requested or default properties.
        /// </summary>
        public void Load(ClientObject clientObject)
        {
            _loaded.Add(clientObject);
        }

        public void ExecuteQuery()
        {
            var site = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["SharePointStandInFile"])));
            foreach (var clientObject in _loaded)
                clientObject.Fill(site);
            _loaded.Clear();
        }

        public void Dispose()
        {
        }
    }

    public class Site
    {
        public Web OpenWeb(string serverRelativeUrl)
        {
            return new Web(serverRelativeUrl);
        }
    }

    public class Web
    {
        internal Web(string serverRelativeUrl)
        {
            Lists = new ListCollection(serverRelativeUrl.TrimEnd('/'));
        }

        public ListCollection Lists { get; }
        public UserCollection SiteUsers { get; } = new UserCollection();
    }

    public class ListCollection
    {
        private readonly string _webUrl;

        internal ListCollection(string webUrl)
        {
            _webUrl = webUrl;
        }

        public List GetById(Guid id)
        {
            return new List(_webUrl, id.ToString());
        }
    }

    public class List
    {
        private readonly string _webUrl;
        private readonly string _id;

        internal List(string webUrl, string id)
        {
            _webUrl = webUrl;
            _id = id;
        }

        public ListItem GetItemById(string id)
        {
            return new ListItem(this, id);
        }

        // The site file holds webs by server relative URL, their lists by id and the lists' items by id
        internal JObject FindItem(JObject site, string id)
        {
            var web = site["webs"][_webUrl] ?? throw new ServerException($"The web '{_webUrl}' does not exist.");
            var list = web[_id] ?? throw new ServerException("List does not exist. It may have been deleted by another user.");
            return (JObject)list[id] ?? throw new ServerException("Item does not exist. It may have been deleted by another user.");
        }
    }

    public class ListItem : ClientObject
    {
        private readonly List _list;
        private readonly string _id;

        internal ListItem(List list, string id)
        {
            _list = list;
            _id = id;
            FieldValuesAsText = new FieldStringValues(this);
        }

        public Dictionary<string, object> FieldValues { get; } = new Dictionary<string, object>();
        public FieldStringValues FieldValuesAsText { get; }
        public object this[string fieldName] { get { return FieldValues[fieldName]; } }

        internal JObject Find(JObject site)
        {
            return _list.FindItem(site, _id);
        }

        internal override void Fill(JObject site)
        {
            foreach (var field in Find(site).Properties())
                FieldValues[field.Name] = ToFieldValue(field.Value);
        }

        // A user is { "LookupId": n }, a term { "Label": "..." }, several terms an array of them
        private static object ToFieldValue(JToken value)
        {
            if (value is JArray terms)
                return new TaxonomyFieldValueCollection(terms.Select(term => (TaxonomyFieldValue)ToFieldValue(term)).ToList());
            if (value is JObject lookup)
                return lookup["LookupId"] != null ? new FieldUserValue { LookupId = (int)lookup["LookupId"] } : (object)new TaxonomyFieldValue { Label = (string)lookup["Label"] };
            return ((JValue)value).Value;
        }
    }

    public class FieldStringValues : ClientObject
    {
        private readonly ListItem _item;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        internal FieldStringValues(ListItem item)
        {
            _item = item;
        }

        public string this[string fieldName] { get { return _values[fieldName]; } }

        // Dates as an en-US site shows a date-only field
        internal override void Fill(JObject site)
        {
            foreach (var field in _item.Find(site).Properties())
                _values[field.Name] = field.Value.Type == JTokenType.Date ? ((DateTime)field.Value).ToString("M/d/yyyy", CultureInfo.InvariantCulture) : field.Value.ToString();
        }
    }

    public class FieldLookupValue
    {
        public int LookupId { get; set; }
    }

    public class FieldUserValue : FieldLookupValue
    {
    }

    public class UserCollection
    {
        public User GetById(int userId)
        {
            return new User(userId);
        }
    }

    public class User : ClientObject
    {
        internal User(int id)
        {
            Id = id;
        }

        public int Id { get; }
        public string LoginName { get; private set; }
        public string Title { get; private set; }
        public string Email { get; private set; }

        internal override void Fill(JObject site)
        {
            var user = site["users"].FirstOrDefault(u => (int)u["Id"] == Id) ?? throw new ServerException("User cannot be found.");
            LoginName = (string)user["LoginName"];
            Title = (string)user["Title"];
            Email = (string)user["Email"];
        }
    }
}

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomyFieldValue
    {
        public string Label { get; set; }
    }

    public class TaxonomyFieldValueCollection : System.Collections.ObjectModel.Collection<TaxonomyFieldValue>
    {
        internal TaxonomyFieldValueCollection(IList<TaxonomyFieldValue> values) : base(values)
        {
        }
    }
}

namespace OfficeDevPnP.Core
{
    public static class ClientContextExtensions
    {
        /// <summary>
        /// Runs the query once, with no retry or delay, unlike PnP's ExecuteQueryRetry, which
        /// retries throttled requests with increasing waits.
        /// </summary>
        public static void ExecuteQueryRetry(this ClientContext clientContext)
        {
            clientContext.ExecuteQuery();
        }
    }
}
