// Stand-in for the EWS managed API (Microsoft.Exchange.WebServices) + an Exchange server: the service's Url is a
// file:// folder holding <root>/<mailbox address>/<folder>/<name>.eml; ids are paths relative to that root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2010_SP2, Exchange2013 }

    public enum ConflictResolutionMode { AlwaysOverwrite }

    public abstract class ExchangeCredentials { }

    public class WebCredentials : ExchangeCredentials
    {
        internal readonly string User;
        public WebCredentials(string username, string password) { User = username; }
    }

    public class ExchangeService
    {
        // every version is served alike
        public ExchangeService(ExchangeVersion requestedServerVersion) { }

        public Uri Url { get; set; }
        public ExchangeCredentials Credentials { get; set; }
        public bool UseDefaultCredentials { get; set; }

        internal string Root
        {
            get
            {
                if (Url == null || !Url.IsFile)
                    throw new InvalidOperationException("This Exchange stand-in serves only file:// mailbox folders.");
                return Path.GetFullPath(Url.LocalPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
        }

        // the mailbox that ids without a mailbox resolve to: the signed-in user's
        internal string Me => UseDefaultCredentials ? Environment.UserName : (Credentials as WebCredentials)?.User;

        internal string PathOf(string uniqueId)
        {
            string root = Root, path = Path.GetFullPath(Path.Combine(root, uniqueId.Replace('/', Path.DirectorySeparatorChar)));
            if (!(path + Path.DirectorySeparatorChar).StartsWith(root))
                throw new ArgumentException("Id is malformed.", nameof(uniqueId));
            return path;
        }

        internal string IdOf(string path) => path.Substring(Root.Length).Replace(Path.DirectorySeparatorChar, '/');

        // mailbox folders match the address whatever its case
        internal string MailboxPath(string address)
        {
            string root = Root;
            return Directory.Exists(root) ? Directory.GetDirectories(root).FirstOrDefault(d => string.Equals(Path.GetFileName(d), address, StringComparison.OrdinalIgnoreCase)) ?? PathOf(address) : PathOf(address);
        }

        public ServiceResponseCollection<GetItemResponse> BindToItems(IEnumerable<ItemId> itemIds, PropertySet propertySet)
        {
            var responses = new ServiceResponseCollection<GetItemResponse>();
            foreach (ItemId id in itemIds)
            {
                string path = PathOf(id.UniqueId);
                responses.Add(new GetItemResponse { Item = File.Exists(path) ? new EmailMessage(this, path, propertySet) : null });
            }
            return responses;
        }
    }

    public class ServiceResponseCollection<TResponse> : List<TResponse> { }

    // Item is null when the item is no longer in the store.
    public class GetItemResponse
    {
        public Item Item { get; internal set; }
    }

    public enum BasePropertySet { IdOnly, FirstClassProperties }

    // First-class properties always come from the .eml file; MimeContent only when asked for.
    public class PropertySet
    {
        internal readonly List<PropertyDefinitionBase> Properties;
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) { Properties = additionalProperties.ToList(); }
        public PropertySet(params PropertyDefinitionBase[] additionalProperties) : this(BasePropertySet.IdOnly, additionalProperties) { }
    }
}
