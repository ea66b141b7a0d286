using QuaraNo.Cms.OAuthServices;

namespace QuaraNo.Cms.ApiService.Controllers;

public abstract partial class CmsServicesApiControllerBase<T>
{
    /// <summary>
    /// The Poll URL on the canonical domain, carrying the token and the activity id encrypted.
    /// </summary>
    protected virtual string CreateCanonicalUrlPolling(string serviceName, uint activityId, string access_token)
    {
        var key = RequestContext.EncryptedKey().Store(activityId);
        var path = $"/api/service/{serviceName}/poll?access_token={Uri.EscapeDataString(access_token)}&key={Uri.EscapeDataString(key)}";
        return RequestContext.UrlHelper().Canonical(RequestContext, path);
    }
}
