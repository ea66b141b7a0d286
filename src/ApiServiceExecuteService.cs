/*
 * Builds a lazy index of every type implementing IApiServiceBackgroundService, then uses it to map
 * service names and types to OAuth scope names. RegisterServiceScopes writes one scope per index
 * key, GetScope maps a type back to its key, and GetRequestedServiceType resolves a requested name
 * to the type to run. The remaining helpers support service calls: they locate a temporary
 * uploaded file, publish it as a download URL, and turn JSON postback bodies into typed models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaraNo.Common;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Controllers;
using QuaraNo.Cms.Download;
using QuaraNo.Cms.OAuthServices;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.ApiService
{
    public class ApiServiceExecuteService
    {
        public readonly IDownloadRequestHelper DownloadRequestHelper;

        public readonly OauthService OauthService;

        public const string ScopeApiServiceUpload = "ApiServiceUpload";

        /// <summary>
        /// Each type is keyed by its attribute Label when present, otherwise by its FullName passed
        /// through LettersDigitsOnly. ToDictionary throws if two types produce the same key. The
        /// scan runs once, on first access to Value.
        /// </summary>
        public virtual Lazy<Dictionary<string, Type>> ApiServiceIndex { get; } =
            new Lazy<Dictionary<string, Type>>(() => Types.FindTypesWithInterface(typeof(IApiServiceBackgroundService)).ToDictionary(
                    k => k.GetCustomAttribute<ApiServiceBackgroundServiceAttribute>(false)?.Label ?? k.FullName.LettersDigitsOnly(),
                    t => t));

        public ApiServiceExecuteService(IDownloadRequestHelper downloadRequestHelper, OauthService oauthService)
        {
            OauthService = oauthService;
            DownloadRequestHelper = downloadRequestHelper;
        }

        /// <summary>
        /// All scopes are registered inside a single entity context, which is disposed after the
        /// loop.
        /// </summary>
        public virtual void RegisterServiceScopes()
        {
            var index = ApiServiceIndex.Value;

            using (var entity = EntityHelper.Create())
            {
                foreach (var kvp in index)
                    OauthService.RegisterScope(entity, kvp.Key);
            }
        }

        /// <summary>
        /// Returns null unless exactly one index entry maps to the given type, so unregistered
        /// types yield no scope.
        /// </summary>
        public virtual string GetScope(Type modelType)
        {
            var found = ApiServiceIndex.Value.Where(s => s.Value == modelType);

            return found.Count() == 1 ? found.First().Key : null;
        }

        /// <summary>
        /// The match ignores case, so "myservice" and "MyService" resolve to the same type; if two
        /// keys differ only by case, the first one enumerated wins.
        /// </summary>
        public virtual Type GetRequestedServiceType(string serviceName)
        {
            var found = ApiServiceIndex.Value.Where(k => string.Equals(k.Key, serviceName, StringComparison.OrdinalIgnoreCase));

            if (!found.Any())
                throw new Exception($"Service {serviceName} not found");

            return found.First().Value;
        }

        /// <summary>
        /// The file is reached through the activity tied to the temporary key. A missing file on
        /// disk throws instead of returning a FileInfo that doesn't exist.
        /// </summary>
        public virtual System.IO.FileInfo GetTemporaryFile(CmsRequestContext requestContext, string temporaryFileKey)
        {
            var activity = new TemporaryUploadedFileModel { TempFileKey = temporaryFileKey }.GetActivity(requestContext);

            var file = activity.TemporaryFile;

            if (!file.Exists)
                throw new Exception("File not found");

            return file;
        }

        public virtual string GetTemporaryFileDownloadUrl(CmsRequestContext requestContext, IApiServiceBackgroundService service, TemporaryUploadedFileModel fileModel)
        {
            var urlHelper = requestContext.UrlHelper();
            var download = new FileDownload(requestContext.Session, fileModel.File, fileModel.Filename);

            // The download must be registered with the helper before the URL is handed out,
            // otherwise its key would not resolve.
            DownloadRequestHelper.Add(download);

            // The filename is escaped as one path segment, so "a b.pdf" becomes "a%20b.pdf".
            var tempUrl = "/api/service/download/" + download.Key + "/" + Uri.EscapeDataString(fileModel.Filename);

            return urlHelper.Canonical(requestContext, tempUrl);
        }

        /// <summary>
        /// Success depends only on whether deserialization produced a non-null object; exceptions
        /// from ToObject propagate to the caller.
        /// </summary>
        public virtual VerboseResponseResult<T> GetRequiredModel<T>(JObject model) where T : class
        {
            var result = new VerboseResponseResult<T> { Data = ToObject<T>(model) };

            result.Succes = result.Data != null;

            if (!result.Succes)
            {
                result.Error = $"Postback model doesn't seem to be of type {typeof(T).Name}";

                return result;
            }

            return result;
        }


        /// <summary>
        /// Non-generic overload for callers that only know the target type at runtime.
        /// </summary>
        public static object ToObject(Type toObjectType, JObject model)
        {
            return model.ToObject(toObjectType);
        }

        public static T ToObject<T>(JObject model)
        {
            return model.ToObject<T>();
        }
    }
}
