/*
 * The concrete controller for the api/service routes. It binds the shared controller base to the
 * OauthService singleton and adds no members.
 */
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Download;
using QuaraNo.Cms.OAuthServices;

namespace QuaraNo.Cms.ApiService.Controllers;

public class ServicesApiController(
    CmsRequestContext requestContext,
    IServiceProvider services,
    ICmsActivitiesService activitiesService,
    IDownloadRequestHelper downloadRequestHelper,
    ApiServiceExecuteService apiServiceExecuteService)
    : CmsServicesApiControllerBase<OauthService>(requestContext, services, activitiesService, downloadRequestHelper, apiServiceExecuteService)
{
}
