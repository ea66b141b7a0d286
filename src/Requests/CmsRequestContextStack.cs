/*
 * Creates request contexts and tracks them in a list that lives in one DI scope until each context
 * is disposed. The default domain is read once from configuration, and the scope extension makes
 * contexts for a system account.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.ApiService;
using QuaraNo.Cms.Common;

namespace QuaraNo.Cms.Requests
{
    public class CmsRequestContextStack(IServiceProvider services)
    {
        /// <summary>
        /// Program registers the stack as scoped, so each DI scope keeps its own list.
        /// </summary>
        readonly List<CmsRequestContext> contexts = [];

        public IServiceProvider Services { get; } = services;

        public CmsRequestContext CreateLocalRequestContextAndPush(IServiceProvider services, string domain, string domainDns, iAccountModel account)
        {
            // Setting Stack to this makes the context's Dispose call Pop on this same list.
            var context = new CmsRequestContext { Stack = this, Services = services, Domain = domain, DomainDns = domainDns, Account = account };
            contexts.Add(context);
            return context;
        }

        public CmsRequestContext CreateLocalRequestContext(string domain, string domainDns, iAccountModel account)
        {
            // Uses the provider of the scope that created the stack.
            return CreateLocalRequestContextAndPush(Services, domain, domainDns, account);
        }

        internal void Pop(CmsRequestContext context)
        {
            // CmsRequestContext does not override Equals, so this removes by reference, and a
            // second Dispose of the same context changes nothing.
            contexts.Remove(context);
        }
    }

    public class DomainRequestResult
    {
        public string Domain { get; set; }

        public string DomainDns { get; set; }
    }

    public interface IDomainRequestService
    {
        DomainRequestResult GetDefault();
    }

    public class DomainRequestService(IConfiguration configuration) : IDomainRequestService
    {
        /// <summary>
        /// Bound once when the singleton is built; if the section is missing, Get gives null and
        /// GetDefault returns null.
        /// </summary>
        readonly DomainRequestResult defaultDomain = configuration.GetSection("DefaultDomain").Get<DomainRequestResult>();

        public DomainRequestResult GetDefault() => defaultDomain;
    }

    public static class ServiceScopeExtensions
    {
        public static CmsRequestContext CreateLocalRequestSystemAccountContext(this IServiceScope scope)
        {
            // The system account is named "system" and is active.
            return scope.CreateLocalRequestContext(new AccountModel { Name = "system", IsActive = true });
        }
    }
}
