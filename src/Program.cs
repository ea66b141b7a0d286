/*
 * Wires the web app: controllers with Newtonsoft JSON, Data Protection for the encrypted keys,
 * singletons for the broker, OAuth, activities, downloads, domains and the execute service, and a
 * scoped request context on the default domain with no account. One listener instance also runs as
 * a hosted service. Service scopes are registered before serving, and one route sends
 * api/service/{service_name}/{action} to ServicesApi.
 */
using Microsoft.AspNetCore.DataProtection;
using QuaraNo.Cms;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.ApiService;
using QuaraNo.Cms.Download;
using QuaraNo.Cms.OAuthServices;
using QuaraNo.Cms.Requests;
using QuaraNo.Common.MessageBroker;

var builder = WebApplication.CreateBuilder(args);

// With the Newtonsoft formatters, object-typed models arrive as JObject, which the services cast
// to.
builder.Services.AddControllers().AddNewtonsoftJson();
builder.Services.AddDataProtection();
builder.Services.AddSingleton<IMessageBroker, InProcessMessageBroker>();
builder.Services.AddSingleton<OauthService>();
builder.Services.AddSingleton<ICmsActivitiesService, CmsActivitiesService>();
builder.Services.AddSingleton<IDownloadRequestHelper, DownloadRequestHelper>();
builder.Services.AddSingleton<IDomainRequestService, DomainRequestService>();
builder.Services.AddSingleton<ApiServiceExecuteService>();
builder.Services.AddScoped<CmsRequestContextStack>();
// One context per DI scope, so each request gets its own; it has no account at this point.
builder.Services.AddScoped<CmsRequestContext>(s =>
{
    var domain = s.GetRequiredService<IDomainRequestService>().GetDefault();
    return s.GetRequiredService<CmsRequestContextStack>().CreateLocalRequestContext(domain.Domain, domain.DomainDns, null);
});
builder.Services.AddSingleton<ApiServicesExecuteMessageListener>();
// Resolving the same singleton makes the hosted service and the injected listener one object.
builder.Services.AddHostedService(s => s.GetRequiredService<ApiServicesExecuteMessageListener>());

var app = builder.Build();

// Runs before app.Run, so every service scope is stored before the first request.
app.Services.GetRequiredService<ApiServiceExecuteService>().RegisterServiceScopes();

app.MapControllerRoute("service", "api/service/{service_name}/{action}", new { controller = "ServicesApi" });

app.Run();

public partial class Program;
