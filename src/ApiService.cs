/*
 * Declares the contracts that a named API service can implement so the services controller can
 * drive it. Validate and Execute take a request context, a loosely typed model and a cancellation
 * token. The Get, Post, Upload and Connect interfaces are optional capabilities. The controller
 * checks for Post and Upload at run time.
 */
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Controllers;
using Microsoft.AspNetCore.Http;

namespace QuaraNo.Cms.ApiService;

public interface IApiServiceBackgroundService
{
    public VerboseResultBase Validate(CmsRequestContext requestContext, object model, CancellationToken cancellationToken);
    public VerboseResultBase Execute(CmsRequestContext requestContext, object model, CancellationToken cancellationToken);
}

public interface IApiServiceGetService
{
    public VerboseResultBase Get(CmsRequestContext requestContext, CancellationToken cancellationToken);
}

public interface IApiServicePostService
{
    public VerboseResponseResult Post(CmsRequestContext requestContext, CancellationToken cancellationToken, object model);
}

public interface IApiServiceUploadService
{
    public VerboseResponseResult Upload(CmsRequestContext requestContext, CancellationToken cancellationToken, List<IFormFile> fileUpload, IQueryCollection query, IFormCollection form);
}

public interface IApiServiceConnectService
{
    public void Connect(HttpContext httpContext, CmsRequestContext requestContext, CancellationToken cancellation);
}
