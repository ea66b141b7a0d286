using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using QuaraNo.Cms.Controllers;

namespace QuaraNo.Cms.ApiService.Examples;

/// <summary>
/// An example service without a label, so its key is its full name in letters and digits: the
/// SHA-256 of an uploaded file, through its own Upload, or of a posted text.
/// </summary>
public class ChecksumService : IApiServiceBackgroundService, IApiServiceUploadService
{
    public VerboseResultBase Validate(CmsRequestContext requestContext, object model, CancellationToken cancellationToken)
    {
        return new VerboseResponseResult { Succes = true };
    }

    public VerboseResultBase Execute(CmsRequestContext requestContext, object model, CancellationToken cancellationToken)
    {
        var text = ((JObject)model).Value<string>("text") ?? "";
        return new VerboseResult<string> { Succes = true, Result = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))) };
    }

    public VerboseResponseResult Upload(CmsRequestContext requestContext, CancellationToken cancellationToken, List<IFormFile> fileUpload, IQueryCollection query, IFormCollection form)
    {
        using var stream = fileUpload[0].OpenReadStream();
        return new VerboseResponseResult { Succes = true, Data = Convert.ToHexString(SHA256.HashData(stream)) };
    }
}
