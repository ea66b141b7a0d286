/*
 * Holds the per-request state: the services, the domain, the account and a random session id.
 * Disposing a context removes it from the stack that made it. EncryptedKeyStore turns any value
 * into a JSON string protected with ASP.NET Core Data Protection and back again, giving default
 * when that fails. CmsUrlHelper joins the DNS domain and a path into an absolute URL. The
 * extension methods build a new helper on each call.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Requests;

namespace QuaraNo.Cms
{
    public class CmsRequestContext : IDisposable
    {
        readonly List<object> storage = [];

        public CmsRequestContextStack Stack { get; init; }

        public IServiceProvider Services { get; init; }

        public string Domain { get; init; }

        public string DomainDns { get; init; }

        public iAccountModel Account { get; init; }

        /// <summary>
        /// A new Guid for each context object; FileDownload records it as its Session.
        /// </summary>
        public Guid Session { get; } = Guid.NewGuid();

        public object GetService(Type serviceType) => Services.GetService(serviceType);

        public T GetService<T>() => Services.GetService<T>();

        public void Storage(object value) => storage.Add(value);

        public void Dispose() => Stack.Pop(this);
    }

    public class EncryptedKeyStore(IDataProtector protector)
    {
        /// <summary>
        /// For example, Store of activity id 5 protects the JSON text 5.
        /// </summary>
        public string Store(object value) => protector.Protect(JsonConvert.SerializeObject(value));

        public T Retrieve<T>(string key)
        {
            try
            {
                // Unprotect throws on a tampered or foreign payload, and the catch turns that and
                // any JSON error into default, so Retrieve<uint?> gives null.
                return JsonConvert.DeserializeObject<T>(protector.Unprotect(key));
            }
            catch
            {
                return default;
            }
        }
    }

    public class CmsUrlHelper
    {
        /// <summary>
        /// Only a trailing slash of DomainDns is removed, so path must begin with '/': a DomainDns
        /// ending in ":5080/" with path "/api/x" gives ":5080/api/x".
        /// </summary>
        public string Canonical(CmsRequestContext requestContext, string path) => requestContext.DomainDns.TrimEnd('/') + path;
    }

    public static class CmsRequestContextExtensions
    {
        public static EncryptedKeyStore EncryptedKey(this CmsRequestContext requestContext)
        {
            // The purpose string is the same on every call, so a key stored through one helper can
            // be retrieved through another.
            return new EncryptedKeyStore(requestContext.GetService<IDataProtectionProvider>().CreateProtector("QuaraNo.Cms.EncryptedKey"));
        }

        public static CmsUrlHelper UrlHelper(this CmsRequestContext requestContext) => new();
    }
}
