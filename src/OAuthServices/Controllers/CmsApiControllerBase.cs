/*
 * The MVC base of the service API. It keeps the request context and the OAuth service T taken from
 * the container, saves uploaded files as temp files that each get an activity, serves downloads as
 * physical files, and after an action runs turns the two request exceptions into status codes.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Controllers;
using QuaraNo.Cms.Download;
using QuaraNo.Common.Mimetypes;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.OAuthServices.Controllers
{
    public abstract class CmsApiControllerBase<T> : Controller where T : OauthServiceBase
    {
        public readonly CmsRequestContext RequestContext;

        public readonly T OAuthService;

        protected CmsApiControllerBase(CmsRequestContext requestContext, IServiceProvider services, ICmsActivitiesService activitiesService)
        {
            RequestContext = requestContext;
            // GetRequiredService throws if T is not registered; Program registers OauthService as
            // a singleton.
            OAuthService = services.GetRequiredService<T>();
        }

        protected virtual VerboseResponseResult CreateResponse() => new();

        /// <summary>
        /// Stores each file as a temporary file with its own activity. Nothing here processes images.
        /// </summary>
        protected virtual VerboseResponseResult<List<TemporaryUploadedFileModel>> GetUploadResult(
            CmsRequestContext requestContext,
            EntityHelper entityHelper,
            List<IFormFile> files,
            string[] allowedExtensions,
            int thumbnailSize,
            int? maxWidth,
            int? maxHeight,
            bool resizeImages,
            IUrlHelper urlHelper)
        {
            // Data starts empty, so an empty file list still succeeds, with an empty list.
            var result = new VerboseResponseResult<List<TemporaryUploadedFileModel>> { Data = [] };
            foreach (var file in files)
            {
                // GetTempFileName creates an empty file with a unique name, which OpenWrite then
                // fills from its start.
                var temporaryFile = new FileInfo(Path.GetTempFileName());
                // The stream is disposed before the activity is saved, so the file is complete by
                // then.
                using (var stream = temporaryFile.OpenWrite())
                    file.CopyTo(stream);

                // Progress 100 because the upload is already finished when the activity is made.
                var activity = new TemporaryUploadedFileActivity { TemporaryFile = temporaryFile, Progress = 100 };
                // The first save assigns the id and sets Account from requestContext when none is
                // set, so Id is set before it is encrypted below.
                activity.Save(entityHelper, requestContext);
                result.Data.Add(new TemporaryUploadedFileModel
                {
                    TempFileKey = requestContext.EncryptedKey().Store(activity.Id),
                    File = temporaryFile,
                    Filename = file.FileName
                });
            }

            result.Succes = true;
            return result;
        }

        protected virtual IActionResult DownloadHandler(FileDownload handler, StringBuilder text)
        {
            // A null handler, as Peek gives for an unknown key, is answered with 404.
            if (handler is null)
                return NotFound();

            // The MIME type comes from the download name, so wordcount.txt is served as
            // text/plain, and that name is also sent as the attachment file name.
            return PhysicalFile(handler.File.FullName, MimeTypeHelper.GetMimeType(handler.Filename), handler.Filename);
        }

        public override void OnActionExecuted(ActionExecutedContext context)
        {
            // Only these two exception types are handled here; any other stays unhandled and
            // becomes a 500, as a two-file upload does in the tests.
            if (context.Exception is NotAuthorizedException or InvalidRequestException)
            {
                context.Result = context.Exception is NotAuthorizedException ? Unauthorized() : BadRequest();
                context.ExceptionHandled = true;
            }
        }
    }
}
