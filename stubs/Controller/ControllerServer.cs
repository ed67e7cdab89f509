/*
 * Runs an HTTPS server on loopback, plus an HTTP port when a client update file is set, answering
 * sign-in, second-factor, authorization, certificate, device-script, log-upload and logout
 * requests. Sign-in returns a claims token signed with the serving CA's key; later requests find
 * their user by verifying that token from the Authorization header and checking its jti against
 * the logged-out set. MFA state sits in concurrent dictionaries: one check consumes a RADIUS state
 * or FIDO2 challenge, and a push check waits at most thirty seconds for ApprovePush. The system
 * picks the update port, so both ports are read after the app starts.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ControllerStandIn;

/// <summary>
/// The stand-in controller: every request the client's ControllerFetcher sends, over TLS on
/// 127.0.0.1 with a certificate from its own CA. Bodies are snake_case JSON; the Authorization
/// header is "Bearer " + Base64 of {"ClaimsToken": ..., "UntrustedClaimsToken": ...}.
/// It never issues a Verified DNS Names token, so the client drops its device scripts.
/// </summary>
public sealed class ControllerServer : IAsyncDisposable
{
    private readonly ControllerConfig _config;
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, bool> _revoked = new();
    private readonly ConcurrentDictionary<string, bool> _authorizedUsers = new();
    private readonly ConcurrentDictionary<string, string> _radiusStates = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _pushes = new();
    private readonly ConcurrentDictionary<string, string> _fido2Challenges = new();
    private readonly ConcurrentDictionary<string, string> _fido2Keys = new();

    private ControllerServer(ControllerConfig config, CertificateAuthority ca, CertificateAuthority? nextCa, WebApplication app)
    {
        _config = config;
        Ca = ca;
        NextCa = nextCa;
        _app = app;
    }

    public CertificateAuthority Ca { get; }

    public CertificateAuthority? NextCa { get; }

    /// <summary>
    /// The CA that signs the server certificate and the tokens.
    /// </summary>
    public CertificateAuthority ServingCa => _config.ServeWithNextCa && NextCa != null ? NextCa : Ca;

    public int Port { get; private set; }

    /// <summary>
    /// The plain HTTP port of the client update.
    /// </summary>
    public int? UpdatePort { get; private set; }

    /// <summary>
    /// How often each path was asked for.
    /// </summary>
    public ConcurrentDictionary<string, int> RequestCounts { get; } = new();

    public string LogsDirectory => Path.Combine(_config.DataDirectory, "logs");

    /// <summary>
    /// The profile link of an identity provider, with the CA's fingerprint (and the next CA's).
    /// </summary>
    public string ProfileLink(string identityProvider) =>
        $"https://127.0.0.1:{Port}/?idp={Uri.EscapeDataString(identityProvider)}&fingerprint={Ca.Fingerprint}" +
        (NextCa == null ? "" : $"&nextFingerprint={NextCa.Fingerprint}");

    public static async Task<ControllerServer> StartAsync(ControllerConfig config)
    {
        var ca = CertificateAuthority.LoadOrCreate(config.DataDirectory, "ca");
        var nextCa = config.NextCa ? CertificateAuthority.LoadOrCreate(config.DataDirectory, "next-ca") : null;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var servingCa = config.ServeWithNextCa && nextCa != null ? nextCa : ca;
        var serverCertificate = servingCa.IssueServerCertificate();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, config.Port, listen => listen.UseHttps(serverCertificate));
            if (config.ClientUpdateFile != null)
            {
                kestrel.Listen(IPAddress.Loopback, 0);
            }
        });
        var app = builder.Build();
        var server = new ControllerServer(config, ca, nextCa, app);
        server.MapEndpoints();
        server.WriteUserCertificates();
        await app.StartAsync();
        server.Port = app.Urls.Select(url => new Uri(url)).First(url => url.Scheme == "https").Port;
        server.UpdatePort = app.Urls.Select(url => new Uri(url)).FirstOrDefault(url => url.Scheme == "http")?.Port;
        return server;
    }

    public string CertificatesDirectory => Path.Combine(_config.DataDirectory, "certificates");

    /// <summary>
    /// Each user of a certificate provider gets CERTIFICATES/USER.p12, protected by the user's
    /// password, unless it is there.
    /// </summary>
    private void WriteUserCertificates()
    {
        Directory.CreateDirectory(CertificatesDirectory);
        foreach (var user in _config.Users.Where(u => _config.IdentityProviders.Any(p => p.Name == u.IdentityProvider && p.Type == "Certificate")))
        {
            var path = Path.Combine(CertificatesDirectory, user.Username + ".p12");
            if (!File.Exists(path))
            {
                File.WriteAllBytes(path, ServingCa.IssueUserPkcs12(user.Username, user.Password));
            }
        }
    }

    /// <summary>
    /// Until Ctrl-C or SIGTERM.
    /// </summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        Ca.Dispose();
        NextCa?.Dispose();
    }

    private void MapEndpoints()
    {
        _app.Use(async (context, next) =>
        {
            RequestCounts.AddOrUpdate(context.Request.Path.Value ?? "", 1, (_, count) => count + 1);
            await next(context);
        });
        _app.MapGet("/client-update/{name}", (string name) =>
            name == Path.GetFileName(_config.ClientUpdateFile) && File.Exists(_config.ClientUpdateFile)
                ? Results.File(Path.GetFullPath(_config.ClientUpdateFile), "application/octet-stream")
                : Error(404, "There is no such client update."));
        _app.MapGet("/certificate-authority/ca/", () => Json(new JsonObject { ["certificate"] = Ca.Base64Pem }));
        _app.MapGet("/certificate-authority/ca/next", (HttpRequest request) => WithUser(request, _ =>
            NextCa == null ? Error(404, "There is no next CA.") : Json(new JsonObject { ["certificate"] = NextCa.Base64Pem })));
        _app.MapGet("/identity-providers/{name}", (string name) => Provider(p => p.Name == name));
        _app.MapGet("/identity-providers/by-id/{id:guid}", (Guid id) => Provider(p => p.Id == id));
        _app.MapPost("/authentication/", async (HttpRequest request) => Authenticate(await BodyAsync(request), false));
        _app.MapGet("/saml/sso", (string provider, string? username, string? password) => SingleSignOn(provider, username, password));
        // A browser sign-in is renewed only at the identity provider's page.
        _app.MapGet("/authentication/refresh-token", (HttpRequest request) =>
            WithUser(request, user => user.RenewalNeedsMfa || IsSamlUser(user) ? Json(new JsonObject()) : ClaimsTokenAnswer(user)));
        _app.MapGet("/authorization/", (HttpRequest request) => WithUser(request, Authorize));
        _app.MapPost("/authentication/on-boarding/otp/initialize/", async (HttpRequest request) => InitializeOnBoarding(await BodyAsync(request)));
        _app.MapPost("/authentication/on-boarding/otp/", async (HttpRequest request) =>
        {
            var body = await BodyAsync(request);
            return await SecondFactorAsync(body) ?? Authenticate(body, true);
        });
        _app.MapPost("/authentication/otp/initialize/", (HttpRequest request) => WithUser(request, OtpSeed));
        _app.MapGet("/authentication/otp/initialize/", (HttpRequest request) => WithUser(request, OtpSeed));
        _app.MapPost("/authentication/otp/", async (HttpRequest request) =>
        {
            var body = await BodyAsync(request);
            if (UserOf(request) is not { OtpSecret: not null } user)
            {
                return Error(401, "Not signed in.");
            }

            return await CheckSecondFactorAsync(user, (string?)body["otp"], (string?)body["state"])
                   ?? Json(ClaimsTokenBody(user, GrantedClaims(request, body)));
        });
        _app.MapPost("/authentication/enter-password", async (HttpRequest request) =>
        {
            var body = await BodyAsync(request);
            return WithUser(request, user => EnterPasswordRefusal(user, body) ?? Json(ClaimsTokenBody(user, GrantedClaims(request, body))));
        });
        _app.MapPost("/certificate-authority/csr/client/", async (HttpRequest request) =>
        {
            var body = await BodyAsync(request);
            return WithUser(request, user =>
            {
                var certificate = ServingCa.IssueClientCertificate((string)body["public_key"]!, DistinguishedName(user));
                return Json(new JsonObject { ["certificate"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(certificate)) });
            });
        });
        _app.MapGet("/device-scripts/download", (HttpRequest request) => WithUser(request, _ => Json(new JsonObject
        {
            ["data"] = new JsonArray(_config.DeviceScripts.Where(script => request.Query["name"].Contains(script.Key))
                .Select(script => (JsonNode)new JsonObject { ["name"] = script.Key, ["content"] = script.Value }).ToArray())
        })));
        _app.MapPost("/logs/{id}", async (HttpRequest request, string id) =>
        {
            if (UserOf(request) == null)
            {
                return Error(401, "Not signed in.");
            }

            Directory.CreateDirectory(LogsDirectory);
            await using var file = File.Create(Path.Combine(LogsDirectory, Path.GetFileName(id) + ".zip"));
            await request.Body.CopyToAsync(file);
            return Json(new JsonObject());
        });
        _app.MapPost("/authentication/logout/", (HttpRequest request) => WithUser(request, _ =>
        {
            _revoked[(string)ClaimsOf(request)!["jti"]!] = true;
            return Json(new JsonObject());
        }));
    }

    private IResult Provider(Func<IdentityProviderConfig, bool> match)
    {
        var provider = _config.IdentityProviders.FirstOrDefault(match);
        return provider == null
            ? Error(404, "No such identity provider.")
            : Json(new JsonObject { ["id"] = provider.Id, ["name"] = provider.Name, ["type"] = provider.Type });
    }

    /// <summary>
    /// Checks the provider and password; a user with a TOTP secret on-boards each device once with
    /// a code, after which the on-boarding cookie stands in for it.
    /// </summary>
    private IResult Authenticate(JsonObject body, bool withOtp)
    {
        var providerName = (string?)body["provider_name"];
        UserConfig? user;
        if (_config.IdentityProviders.FirstOrDefault(p => p.Name == providerName)?.Type == "Saml")
        {
            if (body["saml_response"] == null)
            {
                return SendToIdentityProvider(providerName!);
            }

            var assertion = Tokens.Verify((string?)body["saml_response"], ServingCa.Key);
            user = _config.Users.FirstOrDefault(u => u.Username == (string?)assertion?["username"] && u.IdentityProvider == providerName);
            if (user == null || (string?)assertion?["provider"] != providerName)
            {
                return Error(401, "The identity provider's response is not valid.", new JsonObject { ["failure_type"] = "Login" });
            }
        }
        else if (_config.IdentityProviders.FirstOrDefault(p => p.Name == providerName)?.Type == "Certificate")
        {
            user = CertificateUser(body, providerName!, (string?)body["device_id"]);
            if (user == null)
            {
                return Error(401, "The certificate is not accepted.", new JsonObject { ["failure_type"] = "Login" });
            }
        }
        else
        {
            user = _config.Users.FirstOrDefault(u => u.Username == (string?)body["username"] && u.IdentityProvider == providerName);
            if (user == null || user.Password != (string?)body["password"])
            {
                return Error(401, "The user name or password is not correct.", new JsonObject { ["failure_type"] = "Login" });
            }
        }

        string? cookie = null;
        if (user.OtpSecret != null)
        {
            var onBoarded = Tokens.Verify((string?)body["on_boarding_cookie"], ServingCa.Key);
            if (withOtp)
            {
                if (user.Mfa == "Totp" && !Tokens.IsValidTotp(user.OtpSecret, (string?)body["otp"]?["otp"]))
                {
                    return Error(401, "The one-time password is not correct.", new JsonObject { ["failure_type"] = "Otp" });
                }

                cookie = Tokens.Sign(new JsonObject
                {
                    ["username"] = user.Username, ["device_id"] = (string?)body["device_id"], ["exp"] = Tokens.ExpiresIn(365 * 86400)
                }, ServingCa.Key);
            }
            else if (user.RenewalNeedsMfa || (string?)onBoarded?["username"] != user.Username ||
                     (string?)onBoarded?["device_id"] != (string?)body["device_id"])
            {
                return Error(412, "This device is not on-boarded.", new JsonObject
                {
                    ["otp_required"] = true, ["otp_message"] = "Enter the code of your authenticator app.", ["username"] = user.Username
                });
            }
        }

        var answer = (JsonObject)ClaimsTokenBody(user);
        answer["on_boarding_cookie"] = cookie;
        if (user.PasswordExpiresInDays is { } days)
        {
            answer["password_warning"] = new JsonObject
            {
                ["message"] = $"Your password expires in {days} days.", ["expires"] = DateTime.UtcNow.AddDays(days).ToString("O")
            };
        }

        answer["inactivity_timeout_minutes"] = _config.InactivityTimeoutMinutes;
        answer["on_demand_claims"] = new JsonArray(_config.DeviceScripts.Keys
            .Select(name => (JsonNode)new JsonObject { ["command"] = "runScript", ["name"] = name }).ToArray());
        answer["device_script_checksums"] = new JsonArray(_config.DeviceScripts
            .Select(script => (JsonNode)new JsonObject
            {
                ["name"] = script.Key, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(script.Value)))
            }).ToArray());
        return Json(answer);
    }

    private bool IsSamlUser(UserConfig user) => _config.IdentityProviders.Any(p => p.Name == user.IdentityProvider && p.Type == "Saml");

    private IResult SendToIdentityProvider(string provider) =>
        Results.Content(new JsonObject { ["location"] = $"https://127.0.0.1:{Port}/saml/sso?provider={provider}" }.ToJsonString(),
            "application/json", statusCode: 303);

    /// <summary>
    /// A remedy's password again, proven the way the user signs in: the password, the browser's
    /// response (without one the user is sent to the identity provider's page) or the certificate's
    /// signature of "PROVIDER|CLAIM_SUFFIX|SIGNED_AT" in signed_data.
    /// </summary>
    private IResult? EnterPasswordRefusal(UserConfig user, JsonObject body)
    {
        if (body["saml_response"] is { } response)
        {
            var assertion = Tokens.Verify((string?)response, ServingCa.Key);
            return (string?)assertion?["username"] == user.Username ? null : Error(401, "The identity provider's response is not valid.");
        }

        if (body["signed_data"] is { } signedData)
        {
            return JsonNode.Parse((string)signedData!) is JsonObject proof &&
                   CertificateUser(proof, user.IdentityProvider, (string?)body["claim_suffix"])?.Username == user.Username
                ? null
                : Error(401, "The certificate is not accepted.");
        }

        if (body["password"] == null && IsSamlUser(user))
        {
            return SendToIdentityProvider(user.IdentityProvider);
        }

        return (string?)body["password"] == user.Password ? null : Error(401, "The password is not correct.");
    }

    /// <summary>
    /// The user of a certificate provider whose certificate this CA issued, when the client signed
    /// "PROVIDER|SUBJECT|SIGNED_AT" with its key within the last five minutes; the subject is the
    /// device at sign-in.
    /// </summary>
    private UserConfig? CertificateUser(JsonObject body, string providerName, string? subject)
    {
        var signedAt = (long?)body["signed_at"] ?? 0;
        if (ServingCa.CheckUserCertificate((string?)body["certificate"]) is not var (username, key) ||
            Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - signedAt) > 300)
        {
            return null;
        }

        using (key)
        {
            var signed = Encoding.UTF8.GetBytes($"{providerName}|{subject}|{signedAt}");
            try
            {
                return key.VerifyData(signed, Convert.FromBase64String((string?)body["signature"] ?? ""), HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1)
                    ? _config.Users.FirstOrDefault(u => u.Username == username && u.IdentityProvider == providerName)
                    : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The SAML identity provider's page: a user of the provider who gives the password is sent back
    /// to the client's own URL scheme with a signed response, which the client sends to
    /// /authentication/ as its saml_response.
    /// </summary>
    private IResult SingleSignOn(string provider, string? username, string? password)
    {
        var user = _config.Users.FirstOrDefault(u => u.Username == username && u.IdentityProvider == provider);
        if (user == null || user.Password != password)
        {
            return Results.Text("Unknown user or wrong password.", statusCode: 401);
        }

        var response = Tokens.Sign(new JsonObject { ["username"] = user.Username, ["provider"] = provider, ["exp"] = Tokens.ExpiresIn(300) },
            ServingCa.Key);
        return Results.Redirect($"zta-client://saml?response={Uri.EscapeDataString(response)}");
    }

    private IResult InitializeOnBoarding(JsonObject body)
    {
        var user = _config.Users.FirstOrDefault(u => u.Username == (string?)body["username"] && u.Password == (string?)body["password"]);
        if (user?.OtpSecret == null)
        {
            return Error(401, "The user name or password is not correct.");
        }

        return Seed(user, Json(new JsonObject
        {
            ["type"] = "Secret", ["secret"] = user.OtpSecret, ["input_type"] = "numeric",
            ["otp_auth_url"] = $"otpauth://totp/Stand-in:{Uri.EscapeDataString(user.Username)}?secret={user.OtpSecret}"
        }));
    }

    /// <summary>
    /// How the user's second factor is asked for; a code of the enrolled secret as totp says.
    /// </summary>
    private IResult Seed(UserConfig user, IResult totp)
    {
        switch (user.Mfa)
        {
            case "Radius":
                var state = _radiusStates[user.Username] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
                return Json(new JsonObject
                {
                    ["type"] = "RadiusChallenge", ["response_message"] = "Enter the code of your token.", ["state"] = state,
                    ["input_type"] = "numeric"
                });
            case "Fido2":
                var challenge = _fido2Challenges[user.Username] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                return Json(new JsonObject
                {
                    ["type"] = "Fido2", ["challenge"] = challenge, ["is_registration_flow"] = !_fido2Keys.ContainsKey(user.Username)
                });
            case "Push":
                _pushes[user.Username] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                return Json(new JsonObject { ["type"] = "Push", ["send_password"] = false, ["timeout"] = PushTimeoutSeconds });
            default:
                return totp;
        }
    }

    private const int PushTimeoutSeconds = 30;

    /// <summary>
    /// The answer is the challenge signed by the user's security key, "SIGNATURE[.PUBLIC-KEY]" in
    /// Base64; at enrolment it brings its public key (PEM), which is kept for the user.
    /// </summary>
    private bool IsFido2Answer(string username, string? answer)
    {
        var parts = answer?.Split('.') ?? [];
        if (!_fido2Challenges.TryRemove(username, out var challenge) || parts.Length is < 1 or > 2)
        {
            return false;
        }

        try
        {
            var publicKey = parts.Length == 2 && !_fido2Keys.ContainsKey(username)
                ? Encoding.ASCII.GetString(Convert.FromBase64String(parts[1]))
                : _fido2Keys.GetValueOrDefault(username);
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKey);
            if (!key.VerifyData(Encoding.UTF8.GetBytes(challenge), Convert.FromBase64String(parts[0]), HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence))
            {
                return false;
            }

            _fido2Keys.TryAdd(username, publicKey!);
            return true;
        }
        catch (Exception e) when (e is FormatException or ArgumentException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// A user's pending push sign-in is approved, as on the user's phone.
    /// </summary>
    public bool ApprovePush(string username) =>
        _pushes.TryGetValue(username, out var push) && (push.TrySetResult() || push.Task.IsCompletedSuccessfully);

    /// <summary>
    /// Checks the second factor of a RADIUS or push user before the usual on-boarding; null when it
    /// passes. A wrong RADIUS answer ends its challenge.
    /// </summary>
    private async Task<IResult?> SecondFactorAsync(JsonObject body)
    {
        var user = _config.Users.FirstOrDefault(u => u.Username == (string?)body["username"] && u.Password == (string?)body["password"]);
        return user == null || user.Mfa == "Totp"
            ? null
            : await CheckSecondFactorAsync(user, (string?)body["otp"]?["otp"], (string?)body["otp"]?["state"]);
    }

    /// <summary>
    /// Null when the user's second factor answers: a code (of a RADIUS challenge, with its state),
    /// an approved push or the security key's signature.
    /// </summary>
    private async Task<IResult?> CheckSecondFactorAsync(UserConfig user, string? otp, string? state)
    {
        var passed = user.Mfa switch
        {
            "Radius" => _radiusStates.TryRemove(user.Username, out var expected) && expected == state && Tokens.IsValidTotp(user.OtpSecret!, otp),
            "Fido2" => IsFido2Answer(user.Username, otp),
            "Push" => _pushes.TryGetValue(user.Username, out var push) &&
                      await Task.WhenAny(push.Task, Task.Delay(TimeSpan.FromSeconds(PushTimeoutSeconds))) == push.Task,
            _ => Tokens.IsValidTotp(user.OtpSecret!, otp)
        };
        _pushes.TryRemove(user.Username, out _);
        return passed ? null : Error(401, "The second factor was not accepted.", new JsonObject { ["failure_type"] = "Otp" });
    }

    private IResult OtpSeed(UserConfig user) =>
        user.OtpSecret == null
            ? Error(412, "The user has no second factor.")
            : Seed(user, Json(new JsonObject { ["type"] = "NoSeed", ["input_type"] = "numeric" }));

    /// <summary>
    /// One entitlement token per site of the user, beyond the licensed number of users a 402.
    /// </summary>
    private IResult Authorize(UserConfig user)
    {
        if (!_authorizedUsers.ContainsKey(user.Username) && _authorizedUsers.Count >= _config.LicensedUsers)
        {
            return Error(402, "The user licence limit is reached.");
        }

        _authorizedUsers[user.Username] = true;
        var tokens = new JsonArray();
        foreach (var site in _config.Sites.Where(site => user.Sites.Contains((string?)site["name"] ?? "")))
        {
            tokens.Add(Tokens.Sign(new JsonObject
            {
                ["jti"] = Guid.NewGuid().ToString(),
                ["exp"] = Tokens.ExpiresIn(_config.EntitlementTokenLifetimeSeconds),
                ["username"] = user.Username,
                ["site"] = site.DeepClone(),
                ["allocated_ipv4"] = $"100.64.0.{_config.Users.IndexOf(user) + 2}",
                ["entitlements"] = new JsonObject
                {
                    ["site_name"] = (string?)site["name"],
                    ["total_count"] = 1,
                    ["entitlements"] = new JsonArray(new JsonObject
                    {
                        ["name"] = $"{site["name"]} for {user.Username}", ["policy_names"] = new JsonArray("stand-in policy")
                    }),
                    ["apps"] = site["apps"]?.DeepClone() ?? new JsonObject()
                }
            }, ServingCa.Key));
        }

        return Json(new JsonObject
        {
            ["entitlement_tokens"] = tokens,
            ["client_settings"] = _config.ClientSettings?.DeepClone(),
            ["profile_settings"] = _config.ProfileSettings?.DeepClone(),
            ["message_of_the_day"] = _config.MessageOfTheDay,
            ["trusted_network_check_dns_suffix"] = _config.TrustedNetworkCheckDnsSuffix,
            ["client_update_url"] = _config.ClientUpdateFile == null
                ? null
                : $"http://127.0.0.1:{UpdatePort}/client-update/{Path.GetFileName(_config.ClientUpdateFile)}",
            ["force_client_update"] = _config.ForceClientUpdate
        });
    }

    private IResult ClaimsTokenAnswer(UserConfig user) => Json(ClaimsTokenBody(user));

    private JsonNode ClaimsTokenBody(UserConfig user, JsonArray? claims = null) => new JsonObject
    {
        ["claims_token"] = Tokens.Sign(new JsonObject
        {
            ["jti"] = Guid.NewGuid().ToString(),
            ["exp"] = Tokens.ExpiresIn(_config.ClaimsTokenLifetimeSeconds),
            ["username"] = user.Username,
            ["dn"] = DistinguishedName(user),
            ["claims"] = claims
        }, ServingCa.Key)
    };

    /// <summary>
    /// The claims of the request's claims token and the one that the remedy grants.
    /// </summary>
    private JsonArray GrantedClaims(HttpRequest request, JsonObject body)
    {
        var claims = (ClaimsOf(request)?["claims"]?.DeepClone() as JsonArray) ?? [];
        if ((string?)body["claim_suffix"] is { } suffix && claims.All(claim => (string?)claim != suffix))
        {
            claims.Add(suffix);
        }

        return claims;
    }

    private static string DistinguishedName(UserConfig user) => $"CN={user.Username},OU={user.IdentityProvider}";

    private IResult WithUser(HttpRequest request, Func<UserConfig, IResult> action)
    {
        var user = UserOf(request);
        return user == null ? Error(401, "Not signed in.") : action(user);
    }

    private UserConfig? UserOf(HttpRequest request)
    {
        var claims = ClaimsOf(request);
        if (claims == null || _revoked.ContainsKey((string?)claims["jti"] ?? ""))
        {
            return null;
        }

        return _config.Users.FirstOrDefault(u => u.Username == (string?)claims["username"]);
    }

    private JsonObject? ClaimsOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            var auth = JsonNode.Parse(Convert.FromBase64String(header["Bearer ".Length..]));
            return Tokens.Verify((string?)auth?["ClaimsToken"], ServingCa.Key);
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }

    private static async Task<JsonObject> BodyAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }

    private static IResult Json(JsonNode body) => Results.Content(body.ToJsonString(), "application/json");

    private static IResult Error(int status, string message, JsonObject? extra = null)
    {
        var body = extra ?? new JsonObject();
        body["message"] = message;
        return Results.Content(body.ToJsonString(), "application/json", Encoding.UTF8, status);
    }
}
