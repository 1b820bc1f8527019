/*
 * Holds an access token, its expiry, the account email and a serialized token cache. Values come
 * from the constructor, from an MSAL AuthenticationResult, or from values stored on an
 * ExchangeCalendarTimeline. Each setter overwrites only the fields it assigns and leaves the rest
 * unchanged.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Credentials {
	internal DateTimeOffset ValidUntilUtc { get; private set; }
	internal string AccessToken { get; private set; }
	internal string Email { get; private set; }
	internal byte[] SerializedTokenCache { get; private set; }
	internal string SerializedTokenCacheFormat { get; private set; }

	public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache) {
		ValidUntilUtc = validUntilUtc;
		Email = email;
		AccessToken = accessToken;
		SerializedTokenCache = serializedTokenCache;
	}

	public Office365Credentials() { }

	public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache,
		string serializedTokenCacheFormat) {
		// Converting ExpiresOn to UTC makes ValidUntilUtc always carry a zero offset.
		ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
		Email = authResult.Account.Username;
		AccessToken = authResult.AccessToken;
		SerializedTokenCacheFormat = serializedTokenCacheFormat;
		SerializedTokenCache = serializedTokenCache;
	}

	public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline) {
		try {
			// If the stored text fails to parse, ValidUntilUtc falls back to MinValue, the
			// earliest possible expiry.
			ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
		} catch (FormatException) {
			ValidUntilUtc = DateTimeOffset.MinValue;
		}
		AccessToken = timeline.AccessToken;
		// Each stored element is cast to a byte to rebuild the cache array. Email is not assigned
		// here, so it keeps any earlier value.
		SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
		SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
	}
}
