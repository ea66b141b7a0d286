/*
 * Handles access tokens and scopes in the entity store. OauthServiceBase saves each configured
 * token under its own token string when it is built. Tokens are then checked against scopes,
 * resolved to their account and stamped with their last use. OauthService also saves each scope
 * key under itself.
 */
using Microsoft.Extensions.Configuration;
using QuaraNo.Cms.Common;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.OAuthServices
{
    public class OauthAccessToken
    {
        public string Token { get; set; }

        public string[] Scopes { get; set; } = [];

        public AccountModel Account { get; set; }

        public DateTime? LastUsed { get; set; }
    }

    public record OauthScope(string Key);

    /// <summary>
    /// The access tokens are read from the configuration's OAuth:AccessTokens; they stand in for the
    /// OAuth sign-in that issues them.
    /// </summary>
    public class OauthServiceBase
    {
        public OauthServiceBase(IConfiguration configuration)
        {
            using var entityHelper = EntityHelper.Create();
            // A missing section gives an empty array, so nothing is saved; the tokens are saved
            // again each time an instance is built, and Program registers a single one.
            foreach (var token in configuration.GetSection("OAuth:AccessTokens").Get<OauthAccessToken[]>() ?? [])
                entityHelper.Save(token.Token, token);
        }

        public virtual bool ValidateAccessToken(EntityHelper entityHelper, string token, string[] scopes)
        {
            var accessToken = entityHelper.Fetch<OauthAccessToken>(token);
            // Every requested scope must be among the token's scopes, ignoring case, so
            // "wordcount" satisfies "WordCount"; an empty scopes array accepts any known token.
            return accessToken != null && scopes.All(s => accessToken.Scopes.Contains(s, StringComparer.OrdinalIgnoreCase));
        }

        public virtual iAccountModel AccessTokenAccount(EntityHelper entityHelper, string token)
        {
            // An unknown token gives null.
            return entityHelper.Fetch<OauthAccessToken>(token)?.Account;
        }

        public virtual OauthAccessToken UpdateAccessToken(EntityHelper entityHelper, string token)
        {
            var accessToken = entityHelper.Fetch<OauthAccessToken>(token);
            // Precondition: the token must exist, since Fetch gives null for an unknown one and
            // this line then throws.
            accessToken.LastUsed = DateTime.UtcNow;
            // Saved back under the same token key, so the new LastUsed is stored.
            entityHelper.Save(token, accessToken);
            return accessToken;
        }
    }

    public class OauthService(IConfiguration configuration) : OauthServiceBase(configuration)
    {
        public virtual void RegisterScope(EntityHelper entityHelper, string key)
        {
            entityHelper.Save(key, new OauthScope(key));
        }
    }
}
