/*
 * Wraps an IRestFetcher to call a controller's REST API and map its replies into client types.
 * Each public method usually builds a bearer header from a claims token, sends a location string
 * that starts with the HTTP verb as a "VERB:" prefix, and unwraps the response contract.
 * Authentication replies pass through RequestAuthenticationResponseAsync, which drops device
 * script checksums and "runScript" claims unless a JWT verified against the embedded key, or a
 * short-lived test key, lists the controller hostname or its SHA-256 hash. An HTTP 406 from
 * RequestAsync becomes ControllerApiVersionIncompatibleException, and _oldController remembers
 * that POST-based OTP seed initialization was refused.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Controller;

public class ControllerFetcher : IControllerFetcher
{
	/// <summary>
	/// Shared by every request and disposed by Dispose, so this instance owns it.
	/// </summary>
	private IRestFetcher _fetcher;
	/// <summary>
	/// Compared against the names in verified DNS names JWTs, both as plain text and as its SHA-256
	/// hash.
	/// </summary>
	private string _hostname;

	/// <summary>
	/// Paths are joined with a "GET:" or "POST:" prefix at each call site; the two with
	/// placeholders are filled by string.Format, the OTP GET one with the provider id and the logs
	/// one with id and hostname.
	/// </summary>
	private const string UriAuthentication = "/authentication/";
	private const string UriAuthenticationRefresh = "/authentication/refresh-token";
	private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
	private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
	private const string UriOtpAuthentication = "/authentication/otp/";
	private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
	private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
	private const string UriAuthorization = "/authorization/";
	private const string UriEnterPassword = "/authentication/enter-password";
	private const string UriSignCertificate = "/certificate-authority/csr/client/";
	private const string UriCaCertificate = "/certificate-authority/ca/";
	private const string UriNextCaCertificate = "/certificate-authority/ca/next";
	private const string UriProviderNames = "/identity-providers/";
	private const string UriProviderNamesId = "/identity-providers/by-id/";
	private const string UriDeviceScriptsDownload = "/device-scripts/download";
	private const string UriUploadLogs = "/logs/{0}?hostname={1}";
	private const string UriLogout = "/authentication/logout/";

	/// <summary>
	/// Tried first when verifying verified DNS names JWTs; tokens it verifies are not held to the
	/// 7-day limit applied to test keys.
	/// </summary>
	private const string LicensePublicKey =
		"-----BEGIN PUBLIC KEY-----\nMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\nny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\nsAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\nj6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\nLGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\nZ/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\nh+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\nd/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\nh/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\nMrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\nF4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n-----END PUBLIC KEY-----";

	/// <summary>
	/// Command value of on-demand claims that are removed whenever script checksums are discarded.
	/// </summary>
	private const string RunScriptCommand = "runScript";

	/// <summary>
	/// Set once the controller answers the POST OTP initialization with HttpNotAllowedException;
	/// nothing here clears it, so the rest of this instance's life uses the GET path.
	/// </summary>
	private bool _oldController;

	public ControllerFetcher(IRestFetcher fetcher, string hostname)
	{
		_fetcher = fetcher;
		_hostname = hostname;
	}

	public Task ConnectAsync()
	{
		return _fetcher.ConnectAsync();
	}

	public void Dispose()
	{
		_fetcher.Dispose();
	}

	/// <summary>
	/// A null claims token becomes an empty token string rather than an error; the device claims
	/// token, when given, travels alongside it as UntrustedClaimsToken.
	/// </summary>
	private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken,
		DeviceClaimsToken? deviceClaimsToken = null)
	{
		AuthTokenContract auth;
		if (deviceClaimsToken != null)
		{
			auth = new()
			{
				ClaimsToken = claimsToken?.Token ?? "",
				UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
			};
		}
		else
		{
			auth = new()
			{
				ClaimsToken = claimsToken?.Token ?? "",
			};
		}

		var header = new AuthorizationHeader
		{
			Authorization = CreateAuthorizationBearer(auth)
		};

		// Logs only the header length, keeping token contents out of the log.
		Log.Debug($"AuthorizationHeader size={header.Authorization.Length}");
		return header;
	}
		
	/// <summary>
	/// The contract is serialized to UTF-8 JSON, base64-encoded and prefixed with "Bearer ", so the
	/// header value is the whole JSON contract, not a raw token.
	/// </summary>
	private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
	{
		var bytes = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
		return "Bearer " + Convert.ToBase64String(bytes);
	}

	/// <summary>
	/// Passes location, body, header and extra timeout straight to the fetcher; only
	/// HttpNotAcceptableException is translated, and every other exception reaches the caller
	/// unchanged.
	/// </summary>
	private async Task<TOut> RequestAsync<TOut, TIn>(string location, TIn data,
		AuthorizationHeader? header = null, int extraTimeout = 0) where TOut : new()
	{
		try
		{
			return await _fetcher.FetchAsync<TOut, TIn>(location, data, header, extraTimeout).ConfigureAwait(false);
		}
		catch (HttpNotAcceptableException fe)
		{
			// The 406 body is parsed and attached to the new exception so callers can inspect the
			// controller's error details.
			var rest = NotAcceptableRestErrorContract.FromBody(fe.Body);
			throw new ControllerApiVersionIncompatibleException(fe.Message, fe, rest);
		}
	}

	public void ResetConnection()
	{
		_fetcher.ResetConnection();
	}

	/// <summary>
	/// Returns the parsed contract and whether a test key verified it. The embedded key is tried
	/// first, then each test key in order, and the first key that verifies wins. If all keys fail
	/// with CryptographicException, or the token is malformed (FormatException), the result is
	/// (null, false); other exceptions propagate.
	/// </summary>
	private static (VerifiedDnsNamesContract?, bool?) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
	{
		try
		{
			try
			{
				return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, LicensePublicKey), false);
			}
			catch (CryptographicException e)
			{
				// Test keys are accepted as a fallback; tokens signed by them are limited further by the caller.
				Log.Warn($"Failed to verify Verified DNS Names JWT. {e.Message}. Will try with the test keys.");
				foreach (var pubKey in LicensePublicKeys.LicenseTestPublicKeys)
				{
					try
					{
						return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, pubKey), true);
					}
					catch (CryptographicException)
					{
						// Try next key.
					}
				}

				// Reached only when every test key failed; control falls through to the (null,
				// false) result.
				Log.Warn($"Failed to verify Verified DNS Names JWT with the test keys as well. {e.Message}. Ignoring it.");
			}
		}
		catch (FormatException e)
		{
			Log.Warn($"Format error on Verified DNS Names JWT. {e.Message}. Ignoring it.");
		}

		return (null, false);
	}

	/// <summary>
	/// Returns true at the first JWT that verifies, has not expired, and either came from the
	/// embedded key or expires within 7 days, and that lists the hostname in Names or its hash in
	/// Hashes. An empty list returns false. Example: a test-key JWT expiring in 10 days is skipped,
	/// but one expiring in 3 days naming the hostname returns true.
	/// </summary>
	private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
	{
		var controllerHostnameHash = Crypto.ComputeSha256Hash(_hostname);
		Log.Debug("Validating Verified DNS Names JWTs for Controller Hostname. " +
		          $"Hostname: {_hostname}, Hash: {controllerHostnameHash}");

		// Simply try to find at least one JWT that contains the Controller hostname.
		foreach (var jwt in verifiedDnsNamesJwts)
		{
			var (verifiedDnsNames, isTestKey) = VerifyAndParseVerifiedDnsNamesJwt(jwt);
			if (verifiedDnsNames != null)
			{
				Log.Debug("Successfully verified Verified DNS Names JWT. " +
				          $"Expiration: {verifiedDnsNames.Expiration}, " +
				          $"Names: {verifiedDnsNames.Names.ToArrayString()}, Hashes: {verifiedDnsNames.Hashes.ToArrayString()}");
				// Expiration is compared with DateTime.UtcNow, so an expired token is skipped even
				// if it names the hostname.
				if (verifiedDnsNames.Expiration < DateTime.UtcNow)
				{
					Log.Warn("Verified DNS Names JWT is expired. Ignoring it.");
					continue;
				}
				if (isTestKey == true && (verifiedDnsNames.Expiration - DateTime.UtcNow).TotalDays > 7)
				{
					Log.Warn("Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
					continue;
				}
				// The == true comparisons make a null Names or Hashes list count as no match
				// instead of throwing.
				if (verifiedDnsNames.Names?.Contains(_hostname) == true
					|| verifiedDnsNames.Hashes?.Contains(controllerHostnameHash) == true)
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Posts the contract to the given path, then parses the claims token. A null response raises
	/// ErrorMessageException with the internal error message. Script filtering runs only when
	/// checksums are present, so with an empty checksum list the on-demand claims are returned
	/// exactly as received.
	/// </summary>
	private async Task<AuthenticationData> RequestAuthenticationResponseAsync<TContract>(TContract authenticationContract,
		AuthorizationHeader? authorizationHeader, string location, int extraTimeout = 0)
	{
		var authenticationResponse =
			await RequestAsync<AuthenticationResponseContract, TContract>($"POST:{location}", authenticationContract,
				authorizationHeader, extraTimeout).ConfigureAwait(false);

		if (authenticationResponse == null)
		{
			throw new ErrorMessageException(DisplayMessages.InternalError);
		}

		var claimsToken = TokenParser.ParseClaimsToken(authenticationResponse.ClaimsToken);
		var onDemandClaims = authenticationResponse.OnDemandClaims;
		var deviceScriptChecksums = authenticationResponse.DeviceScriptChecksums;
		if (deviceScriptChecksums.Count > 0)
		{
			if (authenticationResponse.VerifiedDnsNamesJwts.Count == 0)
			{
				// We cannot verify the Device Scripts, so do not try to download them.
				Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");
				// Checksums and runScript claims are dropped together so no script command is left
				// pointing at scripts that were not verified.
				onDemandClaims =
					onDemandClaims.Where(claim => claim.Command != RunScriptCommand).ToList();
				deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
			}
			else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(authenticationResponse.VerifiedDnsNamesJwts))
			{
				// We must verify that the Verified DNS Names JWTs contain the Controller hostname.
				Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. " +
				          "Scripts will be ignored.");
				onDemandClaims =
					onDemandClaims.Where(claim => claim.Command != RunScriptCommand).ToList();
				deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
			}
		}

		// Apart from the possibly filtered claims and checksums, every response field is passed
		// through unchanged.
		return new AuthenticationData(
			claimsToken,
			onDemandClaims,
			deviceScriptChecksums,
			authenticationResponse.OnBoardingCookie,
			authenticationResponse.DnsServers,
			authenticationResponse.DnsSearchDomains,
			authenticationResponse.BlockLocalDnsRequests,
			authenticationResponse.EnforceWindowsNetworkProfileAsDomain,
			authenticationResponse.PasswordWarning,
			authenticationResponse.InactivityTimeoutMinutes,
			authenticationResponse.NetworkInactivityTimeoutEnabled);
	}

	/// <summary>
	/// The POST form sends the password and provider id in the body; a null response gives a null
	/// seed through ?. instead of an exception.
	/// </summary>
	public async Task<IOtpSeed?> InitializeOtpSeedAsync(ClaimsToken claimsToken, Guid providerId, string password)
	{
		if (_oldController)
		{
			return await OldInitializeOtpSeedAsync(claimsToken, providerId);
		}

		Log.Trace("[InitializeOtpSeed]");
		var header = CreateAuthorizationHeader(claimsToken);
		try
		{
			return (await RequestAsync<OtpInitializationResponseContract, object>(
				"POST:" + UriInitializeOtpSeedPost,
				new OtpInitializeRequestContract
				{
					UserPassword = password,
					ProviderId = providerId.ToString(),
				},
				header).ConfigureAwait(false))?.ToSeed();
		}
		catch (HttpNotAllowedException)
		{
			// Setting the flag before falling back means later calls on this instance skip the
			// failing POST attempt.
			_oldController = true;
			Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
			return await OldInitializeOtpSeedAsync(claimsToken, providerId).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// GET form used for controllers that refuse the POST: the provider id goes in the query string
	/// and no password is sent.
	/// </summary>
	private async Task<IOtpSeed?> OldInitializeOtpSeedAsync(ClaimsToken claimsToken, Guid providerId)
	{
		Log.Trace("[InitializeOtpSeed]");
		var header = CreateAuthorizationHeader(claimsToken);
		var contract = await RequestAsync<OtpInitializationResponseContract, object?>(
			"GET:" + string.Format(UriInitializeOtpSeedGet, providerId), null,
			header).ConfigureAwait(false);
		return contract.ToSeed();
	}

	/// <summary>
	/// The header is added only when an existing claims token is supplied, and the onboarding
	/// cookie is copied into the login contract before it is sent.
	/// </summary>
	public async Task<AuthenticationData> GetClaimsTokenAsync(IdentityProvider provider, DeviceInfo deviceInfo,
		ClaimsToken? claimsToken, string? onBoardingCookie)
	{
		Log.Debug($"Credentials '{provider}'");
		var contract = provider.CreateAuthenticationContract(deviceInfo);
		contract.OnBoardingCookie = onBoardingCookie;

		AuthorizationHeader? header = null;
		if (claimsToken != null)
		{
			header = CreateAuthorizationHeader(claimsToken);
		}

		return await RequestAuthenticationResponseAsync(contract, header, UriAuthentication).ConfigureAwait(false);
	}

	/// <summary>
	/// Sends a GET with no body; a null response passes a null token string on to
	/// TokenParser.ParseClaimsToken.
	/// </summary>
	public async Task<ClaimsToken?> RefreshClaimsTokenAsync(ClaimsToken claimsToken)
	{
		Log.Debug("Refreshing ClaimsToken");
		var header = CreateAuthorizationHeader(claimsToken);

		var authenticationResponse =
			await RequestAsync<AuthenticationResponseContract, AuthTokenContract>(
					"GET:" + UriAuthenticationRefresh, null, header)
				.ConfigureAwait(false);

		var responseToken = authenticationResponse?.ClaimsToken;
		return TokenParser.ParseClaimsToken(responseToken);
	}

	/// <summary>
	/// Both tokens go into one bearer header. An ArgumentNullException is logged together with the
	/// device claims token and then rethrown unchanged.
	/// </summary>
	public async Task<AuthorizationData> AuthorizeAsync(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken)
	{
		// Handed to the fetcher as extraTimeout for the authorization request.
		var timeout = 5;
		try
		{
			var header = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);

			var authenticationContract =
				await RequestAsync<AuthorizationResponseContract, AuthTokenContract>($"GET:{UriAuthorization}", null,
					header, timeout).ConfigureAwait(false);
			return TokenParser.ParseAuthorizationData(authenticationContract);
		}
		catch (ArgumentNullException)
		{
			Log.Error($"System.Text.Json claims there is a null key. {deviceClaimsToken?.ToString()}");
			throw;
		}
	}

	/// <summary>
	/// No authorization header is sent; the request relies only on the login contract built from
	/// the provider and device information.
	/// </summary>
	public async Task<IOtpSeed?> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider, DeviceInfo deviceInfo)
	{
		Log.Trace("[InitializeOnBoardingOtpSeed]");
		var contract = provider.CreateAuthenticationContract(deviceInfo);
		return (await RequestAsync<OtpInitializationResponseContract, LoginContract>(
			"POST:" + UriInitializeOnBoardingOtpSeed,
			contract).ConfigureAwait(false)).ToSeed();
	}

	/// <summary>
	/// The OTP and RADIUS state are attached to the login contract, and extraTimeout is forwarded
	/// to the authentication request.
	/// </summary>
	public async Task<AuthenticationData> OnBoardWithOtpAsync(IdentityProvider provider, ClaimsToken? claimsToken,
		DeviceInfo deviceInfo, string otp, string? onBoardingRadiusState, int extraTimeout)
	{
		Log.Trace("[OnBoardWithOtp]");
		var contract = provider.CreateAuthenticationContract(deviceInfo);
		contract.Otp = new OnBoardingOtp
		{
			Otp = otp,
			State = onBoardingRadiusState,
		};
		AuthorizationHeader? header = null;
		if (claimsToken != null)
		{
			header = CreateAuthorizationHeader(claimsToken);
		}

		return await RequestAuthenticationResponseAsync(contract, header, UriOnBoardingOtpAuthentication, extraTimeout)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Only the claims token is returned, but the response still passes through the same script
	/// filtering as the other authentication calls.
	/// </summary>
	public async Task<ClaimsToken?> GetOtpAuthenticationClaimsTokenAsync(ClaimsToken claimsToken,
		OtpRequestInformation info)
	{
		Log.Debug($"'{info}'");

		var header = CreateAuthorizationHeader(claimsToken);
		OtpContract? otpContract;
		// A non-null State selects the RADIUS contract so the state is sent back; otherwise the
		// plain OTP contract is used. info.Timeout is passed as the extra timeout.
		if (info.State != null)
		{
			otpContract = new RadiusOtpContract
			{
				ClaimSuffix = info.RemedyProperties.ClaimSuffix,
				Otp = info.Otp,
				ProviderId = info.RemedyProperties.ProviderId,
				State = info.State
			};
		}
		else
		{
			otpContract = new OtpContract
			{
				ClaimSuffix = info.RemedyProperties.ClaimSuffix,
				Otp = info.Otp,
				ProviderId = info.RemedyProperties.ProviderId,
			};
		}

		var claimsTokenContract =
			await RequestAuthenticationResponseAsync(otpContract, header, UriOtpAuthentication, info.Timeout)
				.ConfigureAwait(false);

		return claimsTokenContract.ClaimsToken;
	}

	public async Task<ClaimsToken?> GetEnterPasswordClaimsTokenAsync(ClaimsToken claimsToken,
		EnterPasswordInfo info)
	{
		Log.Debug($"'{info}'");

		var header = CreateAuthorizationHeader(claimsToken);
		// ProviderId is sent as null both when RemedyProperties is null and when the id is
		// Guid.Empty; otherwise it is sent as the Guid string.
		var enterPasswordContract = new EnterPasswordContract
		{
			ClaimSuffix = info.RemedyProperties?.ClaimSuffix,
			SamlResponse = info.SamlToken,
			IdToken = info.IdToken,
			SignedData = info.SignedData,
			Password = info.Password,
			ProviderId = info.RemedyProperties?.ProviderId == Guid.Empty
				? null
				: info.RemedyProperties?.ProviderId.ToString(),
		};

		var claimsTokenContract =
			await RequestAuthenticationResponseAsync(enterPasswordContract, header, UriEnterPassword)
				.ConfigureAwait(false);

		return claimsTokenContract.ClaimsToken;
	}

	/// <summary>
	/// Posts the public key and returns the signed certificate string, or null when the response is
	/// null.
	/// </summary>
	public async Task<string?> SignVpnCertificateAsync(ClaimsToken claimsToken, string publicKey)
	{
		var header = CreateAuthorizationHeader(claimsToken);
		var publicKeyContract = new PublicKeyContract
		{
			PublicKey = publicKey
		};
		var certificateContract =
			await RequestAsync<CertificateContract, PublicKeyContract>("POST:" + UriSignCertificate,
				publicKeyContract, header).ConfigureAwait(false);
		return certificateContract?.Certificate;
	}

	/// <summary>
	/// Sent without an authorization header, unlike the next CA certificate request, which needs a
	/// claims token.
	/// </summary>
	public async Task<string?> GetCaCertificateAsync()
	{
		Log.Debug("Retrieve CaCertificate");
		var certificateContract =
			await RequestAsync<CertificateContract, object?>("GET:" + UriCaCertificate, null).ConfigureAwait(false);
		return certificateContract?.Certificate;
	}

	public async Task<string?> GetNextCaCertificateAsync(ClaimsToken claimsToken)
	{
		Log.Debug("Retrieve next CaCertificate");
		var header = CreateAuthorizationHeader(claimsToken);
		var certificateContract =
			await RequestAsync<CertificateContract, object?>("GET:" + UriNextCaCertificate, null, header)
				.ConfigureAwait(false);
		return certificateContract?.Certificate;
	}

	/// <summary>
	/// The name is escaped as a path segment; a 404 becomes a null result rather than an exception.
	/// </summary>
	public async Task<ProviderNameObject?> GetProviderByNameAsync(string name)
	{
		try
		{
			return await RequestAsync<ProviderNameObject, object?>(
				"GET:" + UriProviderNames + Uri.EscapeDataString(name), null).ConfigureAwait(false);
		}
		catch (HttpNotFoundException)
		{
			return null;
		}
	}

	/// <summary>
	/// Besides 404, an IOException also yields null here, so a transport failure looks the same as
	/// an unknown id.
	/// </summary>
	public async Task<ProviderNameObject?> GetProviderByIdAsync(Guid id)
	{
		try
		{
			return await RequestAsync<ProviderNameObject, object?>(
				"GET:" + UriProviderNamesId + Uri.EscapeDataString(id.ToString()), null).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is HttpNotFoundException or System.IO.IOException)
		{
			return null;
		}
	}

	public async Task<List<DeviceScriptFileContract>?> DownloadScriptsAsync(ClaimsToken claimsToken,
		IEnumerable<string> scriptsToDownload)
	{
		Log.Debug("Downloading scripts");
		var header = CreateAuthorizationHeader(claimsToken);
		// Each name is URL-encoded and joined into repeated name parameters. Example: ["a b", "c"]
		// gives "?name=a+b&name=c"; an empty sequence gives "?name=".
		var scriptNames = string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode));
		var location = $"GET:{UriDeviceScriptsDownload}?name={scriptNames}";
		var filesContract =
			await RequestAsync<DeviceScriptFilesContract, object?>(location, null, header)
				.ConfigureAwait(false);
		return filesContract?.Data;
	}

	public async Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
	{
		Log.Debug("Uploading logs");
		var header = CreateAuthorizationHeader(claimsToken);
		var location = string.Format(UriUploadLogs, id, controllerHostname);
		// The upload calls the fetcher directly, bypassing RequestAsync, so a 406 here is not
		// turned into ControllerApiVersionIncompatibleException.
		await _fetcher.UploadAsync(location, filePath, header).ConfigureAwait(false);
	}

	public async Task LogOutAsync(ClaimsToken claimsToken)
	{
		var header = CreateAuthorizationHeader(claimsToken);
		// The response body is read as a plain object and discarded; only exceptions from the
		// request reach the caller.
		await RequestAsync<object, object?>("POST:" + UriLogout, null, header).ConfigureAwait(false);
	}
}
