/*
 * Signs the user in to a Microsoft account through MSAL and keeps the token cache in step with the
 * shared Office365Credentials. Interactive sign-in shows the account prompt. Silent refresh first
 * restores the saved cache blob into a new client, then asks for a token without prompting. Two
 * cache callbacks move the blob in and out through the _serializedTokenCache field, so the field
 * is loaded before the client is built and is read only after token acquisition finishes.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
	private const string SerializationFormat = "MsalV3";
	private readonly Office365Credentials _credentials;
	/// <summary>
	/// This field is shared by the refresh path and both cache callbacks; null means there is no
	/// saved cache to restore.
	/// </summary>
	private byte[]? _serializedTokenCache;

	public Office365Authentication(Office365Credentials globalCredentials)
	{
		_credentials = globalCredentials;
	}

	public async Task AuthenticateAsync(CancellationToken cancellationToken)
	{
		var publicClientApp = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
			.WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount)
			.WithRedirectUri(AuthenticationConstants.ReplyUri)
			.Build();
		// The callback is registered before the token request so that the updated cache is
		// serialized into the field before it is passed to the credentials.
		publicClientApp.UserTokenCache.SetAfterAccess(CacheUpdatedCallback);

		var authenticationResult = await publicClientApp
			.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
			.ExecuteAsync(cancellationToken);

		_credentials.SetGlobalCredentials(authenticationResult, _serializedTokenCache, SerializationFormat);
	}

	public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
	{
		// The blob is loaded first so the before-access callback has it to deserialize, and so an
		// unchanged cache is passed back as it was.
		_serializedTokenCache = _credentials.SerializedTokenCache;

		try
		{
			if (shouldAuthenticate)
			{
				await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
				return;
			}

			var publicClientApp = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
				.WithRedirectUri(AuthenticationConstants.ReplyUri)
				.Build();
			publicClientApp.UserTokenCache.SetBeforeAccess(CacheBeforeAccessCallback);
			var accounts = await publicClientApp.GetAccountsAsync().ConfigureAwait(false);

			publicClientApp.UserTokenCache.SetAfterAccess(CacheUpdatedCallback);
			// If no account was restored, FirstOrDefault yields null and MSAL raises
			// MsalUiRequiredException, which falls back to interactive sign-in below.
			var result = await publicClientApp.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
				.ExecuteAsync();

			_credentials.SetGlobalCredentials(result, _serializedTokenCache, SerializationFormat);
		}
		catch (MsalUiRequiredException)
		{
			// Re-try authenticating
			await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception e)
		{
			ApplicationLog.WriteError(e);
			// Any other failure is logged and rethrown unchanged to the caller.
			throw;
		}
	}

	private void CacheBeforeAccessCallback(TokenCacheNotificationArgs notification)
	{
		// Perform deserialization only if the entry exists
		if (_serializedTokenCache != null)
		{
			// A blob that fails MSAL v3 parsing is logged and retried as ADAL v3. If both attempts
			// fail, the cache stays empty and silent refresh will need sign-in.
			try
			{
				notification.TokenCache.DeserializeMsalV3(_serializedTokenCache);
			}
			catch (Exception e)
			{
				ApplicationLog.WriteError(e);
				try
				{
					// Fall back to AdalV3 deserialization
					notification.TokenCache.DeserializeAdalV3(_serializedTokenCache);
				}
				catch (Exception e2)
				{
					ApplicationLog.WriteError(e2);
				}
			}
		}
	}

	private void CacheUpdatedCallback(TokenCacheNotificationArgs notification)
	{
		// If there's been a change to the token cache, serialize the new cache and save this blob
		if (notification.HasStateChanged)
		{
			// The cache is always written back as MSAL v3, matching SerializationFormat, whatever
			// format it was read in.
			_serializedTokenCache = notification.TokenCache.SerializeMsalV3();
		}
	}
}
