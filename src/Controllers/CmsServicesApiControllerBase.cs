/*
 * Exposes per-service API endpoints that all follow the same sequence. Each one reads the service
 * name from the route, opens a disposable EntityHelper, turns the OAuth access token into a
 * disposable local request context for the token's account, and resolves the service instance.
 * Upload and Post hand the request straight to the service when it implements the matching
 * interface. Execute validates the model, stores an ApiServicesExecuteActivity at progress 0,
 * queues a message carrying its id and returns a polling redirect. Poll turns an encrypted key
 * back into that activity id and reports its state from Progress.
 */
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Controllers;
using QuaraNo.Cms.OAuthServices;
using QuaraNo.Cms.OAuthServices.Controllers;
using QuaraNo.Cms.Requests;
using QuaraNo.Orm.Entities;
using QuaraNo.Common.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using QuaraNo.Common.Mimetypes;
using QuaraNo.Cms.Download;
using QuaraNo.Cms.Common;

namespace QuaraNo.Cms.ApiService.Controllers;

public abstract partial class CmsServicesApiControllerBase<T> : CmsApiControllerBase<T> where T : OauthServiceBase
{
    public readonly ICmsActivitiesService ActivitiesService;
    public readonly ApiServiceExecuteService ServiceExecuteService;
    public readonly IDownloadRequestHelper DownloadRequestHelper;
    
    /// <summary>
    /// Must match the {service_name} segment of the route templates, as in the Post route below.
    /// </summary>
    public const string ServiceNameRouteKey = "service_name";
    
    public CmsServicesApiControllerBase(
        CmsRequestContext requestContext,
        IServiceProvider services,
        ICmsActivitiesService activitiesService,
        IDownloadRequestHelper downloadRequestHelper,
        ApiServiceExecuteService apiServiceExecuteService
        ) : base(requestContext, services, activitiesService)
    {
        ActivitiesService = activitiesService;
        ServiceExecuteService = apiServiceExecuteService;
        DownloadRequestHelper = downloadRequestHelper;
    }
    
    /// <summary>
    /// Looks up the type for the route name and throws if it is unknown. It takes the instance from
    /// the request context first and otherwise builds one with the parameterless constructor. The
    /// `as` cast returns null when the type does not implement IApiServiceBackgroundService, so
    /// callers check for null.
    /// </summary>
    protected virtual IApiServiceBackgroundService GetRequestedApiService()
    {
        var serviceName = GetServiceName();
        var serviceType = ServiceExecuteService.GetRequestedServiceType(serviceName);
        if (serviceType is null) throw new Exception("Invalid service");
        var service = RequestContext.GetService(serviceType)
                      ?? Activator.CreateInstance(serviceType);
        return service as IApiServiceBackgroundService;
    }

    protected virtual string GetServiceName()
    {
        // Throws when the route value is absent or is not a string.
        return RouteData.Values[ServiceNameRouteKey] as string ?? throw new Exception("Servicename is missing");
    }

    protected virtual CmsRequestContext GetOauthRequestContext(EntityHelper entityHelper, string scopeKey, string access_token)
    {
        return GetOauthRequestContext(entityHelper, [scopeKey], access_token);
    }

    /// <summary>
    /// The checks run in a fixed order. The token must be valid for every required scope, or
    /// NotAuthorizedException is thrown. Its account must exist and be active, or
    /// InvalidRequestException is thrown. Only then is the token updated and a local context
    /// created for the same domain and DNS, bound to that account, with the update result stored in
    /// it.
    /// </summary>
    protected virtual CmsRequestContext GetOauthRequestContext(EntityHelper entityHelper, string[] requiredScopeKey, string access_token)
    {
        if (!OAuthService.ValidateAccessToken(entityHelper, access_token, requiredScopeKey))
        {
            throw new NotAuthorizedException();
        }
        
        var account = OAuthService.AccessTokenAccount(entityHelper, access_token);

        // A null IsActive is rejected as well as false.
        if (account is null or { IsActive: not true })
        {
            throw new InvalidRequestException();
        }

        var update =  OAuthService.UpdateAccessToken(entityHelper, access_token);
        var request = RequestContext.Stack.CreateLocalRequestContext(RequestContext.Domain, RequestContext.DomainDns, account);
        request.Storage(update);
        
        return request;
    }

    [DebuggerStepThrough]
    [DisableRequestSizeLimit]
    public virtual JsonResult Upload(List<IFormFile> fileUpload, [FromQuery]string access_token)
    {
        var serviceName = GetServiceName();
        // The token needs both the upload scope and the service's own scope. The HashSet collapses
        // them into one if the name equals the upload scope constant.
        HashSet<string> scopes = [ApiServiceExecuteService.ScopeApiServiceUpload, serviceName];
        // A missing or empty list is rejected before the token is checked, and the next check
        // allows exactly one file.
        if (fileUpload is null || fileUpload.IsEmpty())
        {
            throw new InvalidRequestException();
        }
        
        if (fileUpload.Count > 1)
        {
            throw new Exception("Upload maximum of 1 file at the time");
        }

        using var helper = EntityHelper.Create();
        using var request = GetOauthRequestContext(helper, [..scopes], access_token);
        // A service without IApiServiceUploadService falls back to the generic upload. In that
        // case the response carries only the first file's temporary key.
        if (GetRequestedApiService() is IApiServiceUploadService service)
        {
            return Json(service.Upload(request, HttpContext.RequestAborted, fileUpload, Request.Query, Request.Form));
        }
        else
        {
             // Fallback on traditional request type
            var result = GetUploadResult(request, helper, fileUpload, null, 250, null, null, false, Url);
            var response = CreateResponse();
            response.Succes = result.Succes;
            if (response.Succes)
            {
                response.Data = result.Data.FirstOrDefault().TempFileKey;   
            }

            return Json(response); 
        }

    }
    
    /// <summary>
    /// Succes is true only when the service type resolves to an IApiServiceBackgroundService. An
    /// invalid token or an unknown name throws instead of returning false.
    /// </summary>
    public virtual JsonResult ValidateAccess([FromQuery]string access_token)
    {
        var serviceName = GetServiceName();
        using var helper = EntityHelper.Create();
        using var request = GetOauthRequestContext(helper, serviceName, access_token);

        var service = GetRequestedApiService();
        var response = CreateResponse();
        response.Succes = service is not null;
        return Json(response);
    }
    
    public virtual JsonResult Validate([FromBody]object model, [FromQuery]string access_token, CancellationToken cancellationToken)
    {
        var serviceName = GetServiceName();
        using var helper = EntityHelper.Create();
        using var request = GetOauthRequestContext(helper, serviceName, access_token);

        var service = GetRequestedApiService() ?? throw new Exception("Service not available");
        var validate = service.Validate(request, model,cancellationToken);
        var response = CreateResponse();
        response.Succes = validate.Succes;
        // The service's error is copied only on failure, so a successful response carries no
        // error.
        if (!response.Succes)
        {
            response.Error = validate.Error;
        }

        return Json(response);
    }    
    
    [HttpPost]
    [Route("/api/service/{service_name}/post")]
    public virtual JsonResult Post([FromBody]object model, [FromQuery]string access_token)
    {
        var serviceName = GetServiceName();
        using var helper = EntityHelper.Create();
        using var request = GetOauthRequestContext(helper, serviceName, access_token);
        // The base lookup already casts to IApiServiceBackgroundService, so a service has to
        // implement both that interface and IApiServicePostService to be reached here.
        var service = (GetRequestedApiService() as IApiServicePostService) ?? throw new Exception("Service not available");
        var execute = service.Post(request, HttpContext.RequestAborted, model);
        
        return Json(execute);
    }    
    
    /// <summary>
    /// When validation fails, the method returns without creating an activity or queuing any work.
    /// </summary>
    public virtual JsonResult Execute([FromBody]object model, string access_token)
    {
        var serviceName = GetServiceName();
        using var helper = EntityHelper.Create();
        using var request = GetOauthRequestContext(helper, serviceName, access_token);

        var service = GetRequestedApiService() ?? throw new Exception("Service not available");
        var validate = service.Validate(request, model, HttpContext.RequestAborted);
        var response = CreateResponse();
        
        if (!validate.Succes)
        {
            response.Error = validate.Error;
            response.Succes = false;
            return Json(response);
        }

        var activity = new ApiServicesExecuteActivity()
        {
            ServiceType = service.GetType(),
            Input = model,
            Progress = 0
        };
        // The activity has to be saved before the push so that the message carries a stored id.
        if (!activity.Save(helper, request))
        {
            throw new Exception("Can't create activity");
        }
        
        ApiServicesExecuteMessageListener.Push(request, new ApiServicesExecuteMessage()
        {
            FkActivity = activity.Id
        });
        // The polling URL is built from the service name, the saved activity id and the same
        // access token.
        response.Redirect = CreateCanonicalUrlPolling(serviceName, activity.Id.Value, access_token);
        response.Succes = true;
        return Json(response);
    }

    public virtual JsonResult Poll([FromQuery]string access_token, [FromQuery]string key)
    {
        var serviceName = GetServiceName();
        using var helper = EntityHelper.Create();
        using var request = GetOauthRequestContext(helper, serviceName, access_token);
        // The key is decrypted through the request context. A key that cannot be read to a uint
        // yields null and is rejected.
        var activityId = request.EncryptedKey().Retrieve<uint?>(key);
        if (activityId is null)
        {
            throw new InvalidRequestException();
        }

        var activity = ActivitiesService.FetchById<ApiServicesExecuteActivity>(helper, activityId.Value)
                    ?? throw new InvalidRequestException();
        
        var response = CreateResponse();

        // Only 100 counts as success and returns Output. -1 reports the stored Error, 0 means
        // pending, and any other value, such as 40, reports running.
        switch (activity.Progress)
        {
            case -1:
                response.Succes = false;
                response.Data = "error";
                response.Error = activity.Error;
                break;
            case 0:
                response.Succes = false;
                response.Data = "pending";
                break;
            case 100:
                response.Succes = true;
                response.Data = activity.Output;
                break;
            default:
                response.Succes = false;
                response.Data = "running";
                break;
        }
        
        return Json(response);
    }
    
    /// <summary>
    /// This endpoint takes no access token. The handler is looked up by key in the controller's own
    /// RequestContext.
    /// </summary>
    [Route("/api/service/download/{key}/{filename?}")]
    public virtual IActionResult Download(string key, string filename)
    {

        // The filename may be null because its route segment is optional. The line uses local
        // server time.
        var text = new StringBuilder().Append($"Downloading {key} ({filename}) at {DateTime.Now}").AppendLine();
        var handler = DownloadRequestHelper.Peek(RequestContext, key);
        return DownloadHandler(handler, text);
    }
}
