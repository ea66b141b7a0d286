/*
 * Creates a request context for a given account, bound to the default domain, and pushes it onto a
 * request context stack; a second overload starts from a DI scope by resolving that scope's stack.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Requests;


namespace QuaraNo.Cms.ApiService
{
    public static class CmsRequestContextStackExtensions
    {
        public static CmsRequestContext CreateLocalRequestContext(this CmsRequestContextStack stack, iAccountModel account)
        {
            // A null account is rejected before any domain lookup.
            if (account == null) throw new ArgumentNullException(nameof(account));

            // The context is bound to the default domain and its DNS entry from
            // IDomainRequestService.
            var defaultDomainResult = stack.Services.GetService<IDomainRequestService>().GetDefault();

            var domain = defaultDomainResult.Domain;

            var domainDns = defaultDomainResult.DomainDns;

            return stack.CreateLocalRequestContextAndPush(stack.Services, domain, domainDns, account);
        }

        public static CmsRequestContext CreateLocalRequestContext(this IServiceScope scope, iAccountModel account)
        {
            return scope.ServiceProvider.GetRequiredService<CmsRequestContextStack>().CreateLocalRequestContext(account);
        }
    }
}
