/*
 * Obtains Microsoft identity tokens for the Graph calendar and mail scopes through MSAL and passes
 * each result, together with the serialized token cache, to an Office365Credentials object.
 * RefreshTokenSilentlyAsync loads the cache held by those credentials, then either signs in
 * interactively or attempts a silent refresh for the first cached account. It falls back to
 * interactive sign-in when MSAL demands user interaction. The LoadTokenCache and SaveTokenCache
 * callbacks move cache bytes between MSAL and the _tokenCache field.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{

    private readonly Office365Credentials _globalCredentials;
    private byte[]? _tokenCache;
    private const string cachePropertyVariation = "MsalV3";

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        _globalCredentials = globalCredentials;
    }

    public async Task AuthenticateAsync()
    {
        var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithRedirectUri(AuthenticationConstants.ReplyUri)
            .Build();

        // Registered before acquisition so the refreshed cache is already in _tokenCache when
        // SetGlobalCredentials reads it; no before-access hook is set, so MSAL starts here with an
        // empty cache.
        app.UserTokenCache.SetAfterAccess(SaveTokenCache);
        var result = await app.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
            .ExecuteAsync();
        
        _globalCredentials.SetGlobalCredentials(result, _tokenCache, cachePropertyVariation);

    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
    {
        try
        {
            _tokenCache = _globalCredentials.TokenCache;
            if (shouldAuthenticate)
            {
                await AuthenticateAsync().ConfigureAwait(false);
                return;
            }

            var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            // Must be set before GetAccountsAsync reads the cache. With no cached account,
            // FirstOrDefault yields null, AcquireTokenSilent throws MsalUiRequiredException, and
            // control moves to interactive sign-in.
            app.UserTokenCache.SetBeforeAccess(LoadTokenCache);

            var accounts = await app.GetAccountsAsync().ConfigureAwait(false);

            app.UserTokenCache.SetAfterAccess(SaveTokenCache);
            var result = await app.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                .ExecuteAsync();

            _globalCredentials.SetGlobalCredentials(result, _tokenCache, cachePropertyVariation);
        }
        catch (MsalUiRequiredException)
        {
            await AuthenticateAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any other failure is only logged, and the credentials are left unchanged.
            ApplicationLog.WriteError(ex);
        }
    }

    private void LoadTokenCache(TokenCacheNotificationArgs args)
    {
        if (_tokenCache is null)
        {
            return;
        }

        try
        {
            args.TokenCache.DeserializeMsalV3(_tokenCache);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            try
            {
                // When the bytes are not in MSAL v3 format, the older ADAL v3 format is tried; a
                // second failure is only logged.
                args.TokenCache.DeserializeAdalV3(_tokenCache);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }
    }

    private void SaveTokenCache(TokenCacheNotificationArgs args)
    {
        // Without a change, the previous bytes in _tokenCache are kept.
        if (!args.HasStateChanged)
        {
            return;
        }
        _tokenCache = args.TokenCache.SerializeMsalV3();
    }
}
