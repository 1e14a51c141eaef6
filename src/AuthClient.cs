/*
 * Wraps a JSON-over-HTTP account service in typed calls, and each call resolves to an AuthResult
 * instead of throwing. Every public call goes through Send, which checks the machine id and
 * session, adds fixed headers, and enforces a per-request deadline and a byte cap before passing
 * the raw bytes to Parse. Parse decodes the JSON and turns error envelopes into failures. It then
 * checks the required keys named by the call's expected-status spec, copies the common envelope
 * fields, and either runs the call's fill delegate or reads the character roster. Transport
 * errors, redirects, oversized bodies and off-contract answers all end in the same Unavailable
 * result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DaldaRia {
// Client for the LanveBex account service.
// Responses carry a challenge/session. Login sessions live in memory only;
// logout revokes the authenticated server session without changing the ticket contract.
internal sealed class AuthClient : IDisposable {
    /// <summary>
    /// Default per-request deadline. The CancellationTokenSource in Send applies it to waiting for
    /// headers and to downloading the body together.
    /// </summary>
    static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Send reads this when each request starts, so a change affects only requests sent afterwards.
    /// </summary>
    public TimeSpan RequestTimeout = DefaultTimeout;

    /// <summary>
    /// Every Unavailable result carries this text, whatever the underlying cause.
    /// </summary>
    public const string UnavailableMessage = "Serviço indisponível. Tente de novo em instantes.";
    /// <summary>
    /// Default response cap of 65536 bytes. It is checked against the declared Content-Length and
    /// against the bytes actually read.
    /// </summary>
    const int MaximumBytes = 64 * 1024;

    // HTTPS always. Plain HTTP is limited to loopback so tests and the local
    // auth server work without a certificate. Rejects embedded userinfo, which
    // would otherwise read as scheme://host@origin in both Uri and UI-side checks.
    public static bool IsAllowed(string baseUrl) {
        Uri url;
        // TryCreate rejects relative or malformed strings, and any non-empty userinfo part fails
        // the check outright.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out url) || url.UserInfo.Length > 0) return false;
        // The loopback exception matches only the literal host string 127.0.0.1. Any other host
        // needs HTTPS.
        return url.Scheme == Uri.UriSchemeHttps ||
            (url.Scheme == Uri.UriSchemeHttp && url.Host == "127.0.0.1");
    }

    readonly string root;
    readonly string machine;
    readonly HttpClient http;

    public AuthClient(string baseUrl) {
        if (!IsAllowed(baseUrl))
            throw new ArgumentException("O serviço de contas deve usar HTTPS (HTTP apenas em 127.0.0.1, em testes locais).");
        // Only scheme, host and port are kept. Any path in the base URL is dropped, and each
        // call's path is appended to the bare origin.
        root = new Uri(baseUrl).GetLeftPart(UriPartial.Authority);
        // A null id is not rejected here. Send checks it and fails every call before any network
        // traffic.
        machine = MachineId.Read();
        // ServicePointManager settings are process-wide in .NET Framework, so this also applies to
        // other HTTP clients in the same process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Every request gets its own CancellationTokenSource, so the client
        // itself never times out.
        http = new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false
        });
        // Replaces HttpClient's default 100-second timeout, so only the per-request token in Send
        // ends a request.
        http.Timeout = Timeout.InfiniteTimeSpan;
    }

    public void Dispose() { http.Dispose(); }

    /// <summary>
    /// Builds a JSON object from alternating key, value arguments. A trailing key without a value
    /// is ignored, and a repeated key keeps its last value.
    /// </summary>
    static Dictionary<string, object> Body(params object[] pairs) {
        var body = new Dictionary<string, object>();
        for (int i = 0; i + 1 < pairs.Length; i += 2)
            body[(string)pairs[i]] = pairs[i + 1];
        return body;
    }

    /// <summary>
    /// Unauthenticated POST. Success is accepted only as a verify status carrying a non-empty
    /// challenge, which Confirm then completes.
    /// </summary>
    public Task<AuthResult> Register(string account, string email, string password) {
        return Send(HttpMethod.Post, "/v1/accounts",
            Body("account", account, "email", email, "password", password, "accept_rules", true), null, "verify=challenge");
    }

    /// <summary>
    /// The device token is added to the body only when non-empty. Either a session with account
    /// (ok) or a challenge (verify) is accepted.
    /// </summary>
    public Task<AuthResult> Login(string account, string password, string deviceToken) {
        var body = Body("account", account, "password", password);
        if (!String.IsNullOrEmpty(deviceToken)) body["device_token"] = deviceToken;
        return Send(HttpMethod.Post, "/v1/login", body, null, "ok=session,account;verify=challenge");
    }

    /// <summary>
    /// A confirmed challenge must come back with session, device token and account all present and
    /// non-empty.
    /// </summary>
    public Task<AuthResult> Confirm(string challenge, string code) {
        return Send(HttpMethod.Post, "/v1/challenges/confirm",
            Body("challenge", challenge, "code", code), null, "ok=session,device_token,account");
    }

    /// <summary>
    /// The spec "sent=" names no keys, so any response with status sent is accepted.
    /// </summary>
    public Task<AuthResult> Resend(string challenge) {
        return Send(HttpMethod.Post, "/v1/challenges/resend",
            Body("challenge", challenge), null, "sent=");
    }

    public Task<AuthResult> StartRecovery(string account) {
        return Send(HttpMethod.Post, "/v1/recovery", Body("account", account), null, "sent=challenge");
    }

    public Task<AuthResult> FinishRecovery(string challenge, string code, string newPassword) {
        return Send(HttpMethod.Post, "/v1/recovery/confirm",
            Body("challenge", challenge, "code", code, "new_password", newPassword),
            null, "ok=session,device_token,account");
    }

    /// <summary>
    /// As a GET this is always treated as authenticated. With no fill delegate, the roster is read
    /// by Parse's characters branch.
    /// </summary>
    public Task<AuthResult> Characters(string session) {
        return Send(HttpMethod.Get, "/v1/characters", null, session, "ok=characters");
    }

    /// <summary>
    /// The created character must come back as an object; Parse turns it into Character and rejects
    /// a missing or invalid name.
    /// </summary>
    public Task<AuthResult> CreateCharacter(string session, string name, string sex) {
        return Send(HttpMethod.Post, "/v1/characters",
            Body("name", name, "sex", sex), session, "ok=character:object");
    }

    // The ticket is the authority (the launcher relays it to the game), so the
    // host and port are validated before anything can start.
    public async Task<AuthResult> Play(string session, string character) {
        // No fill delegate is passed, so the ticket, world, host and port come from Parse's
        // generic field copy.
        var result = await Send(HttpMethod.Post, "/v1/play",
            Body("character", character), session, "ok=ticket,character,world,host,port",
            null, MaximumBytes).ConfigureAwait(false);
        // Parse sets Port to 0 when the value is missing or not numeric, so that case fails the 1
        // to 65535 range here. Any failed check returns Unavailable rather than a result that
        // could start the game.
        if (result.IsOk &&
            (!ClientSessions.ValidTicket(result.Ticket) || result.Port < 1 || result.Port > 65535 ||
             !ClientSessions.ValidHost(result.Host) || !ClientSessions.ValidWorld(result.World) ||
             !ClientSessions.ValidCharacter(result.CharacterName)))
            return Unavailable();
        return result;
    }

    public Task<AuthResult> Logout(string session) {
        // Sends no body. The path is in Send's authenticated set, so an empty session fails
        // locally with session_expired.
        return Send(HttpMethod.Post, "/v1/logout", null, session, "ok=");
    }

    public Task<AuthResult> Account(string session) {
        return Send(HttpMethod.Get, "/v1/account", null, session, "ok=account:object",
            delegate(Dictionary<string, object> data, AuthResult result) {
                // Runs inside Parse after the envelope checks. A WireException here becomes
                // Unavailable instead of partial account data.
                result.Overview = AccountParser.Overview(Wire.Obj(data, "account"));
            });
    }

    public Task<AuthResult> CharacterDetail(string session, string name) {
        // An invalid name fails locally with character_not_found and no request is made.
        if (!ClientSessions.ValidCharacter(name))
            return Task.FromResult(AuthResult.Fail(AuthKind.Error, "character_not_found", "Personagem não encontrado nesta conta."));
        // The name is percent-encoded so characters such as spaces or '&' cannot change the query.
        return Send(HttpMethod.Get, "/v1/characters/detail?name=" + Uri.EscapeDataString(name),
            null, session, "ok=character:object",
            delegate(Dictionary<string, object> data, AuthResult result) {
                result.Detail = AccountParser.Detail(Wire.Obj(data, "character"));
                // The returned detail must name exactly the requested character, compared
                // ordinally. A mismatch throws so Parse answers Unavailable.
                if (result.Detail.Name != name) throw new WireException();
            });
    }

    // Response cap for the Pokémon list, larger than the default one.
    public const int PokemonBytes = 1024 * 1024;

    /// <summary>
    /// Uses the same local name check as CharacterDetail but raises the response cap to
    /// PokemonBytes (1048576 bytes) for this call only.
    /// </summary>
    public Task<AuthResult> CharacterPokemon(string session, string name) {
        if (!ClientSessions.ValidCharacter(name))
            return Task.FromResult(AuthResult.Fail(AuthKind.Error, "character_not_found", "Personagem não encontrado nesta conta."));
        return Send(HttpMethod.Get, "/v1/characters/pokemon?name=" + Uri.EscapeDataString(name),
            null, session, "ok=pokemon",
            delegate(Dictionary<string, object> data, AuthResult result) {
                result.Pokemon = AccountParser.Pokemon(Wire.List(data, "pokemon"));
                result.PokemonTruncated = Wire.Bool(data, "truncated");
            }, PokemonBytes);
    }

    /// <summary>
    /// A successful password change must return a session.
    /// </summary>
    public Task<AuthResult> ChangePassword(string session, string current, string next) {
        return Send(HttpMethod.Post, "/v1/account/password",
            Body("current_password", current, "new_password", next), session, "ok=session");
    }

    /// <summary>
    /// A verify answer must include challenge, step and email_masked. Parse copies them into
    /// Challenge, Step and EmailMasked.
    /// </summary>
    public Task<AuthResult> StartEmailChange(string session, string password, string email) {
        return Send(HttpMethod.Post, "/v1/account/email",
            Body("password", password, "new_email", email), session,
            "verify=challenge,step,email_masked");
    }

    /// <summary>
    /// Two outcomes are accepted: another verify round with the same three keys, or ok with the
    /// masked email and a session.
    /// </summary>
    public Task<AuthResult> ConfirmEmailChange(string session, string challenge, string code) {
        return Send(HttpMethod.Post, "/v1/account/email/confirm",
            Body("challenge", challenge, "code", code), session,
            "verify=challenge,step,email_masked;ok=email_masked,session");
    }

    public Task<AuthResult> ResendEmailChange(string session, string challenge) {
        return Send(HttpMethod.Post, "/v1/account/email/resend",
            Body("challenge", challenge), session, "sent=");
    }

    public Task<AuthResult> Devices(string session) {
        return Send(HttpMethod.Get, "/v1/account/devices", null, session, "ok=devices",
            delegate(Dictionary<string, object> data, AuthResult result) {
                result.Devices = AccountParser.Devices(data);
            });
    }

    /// <summary>
    /// The id goes into the JSON body as a number, not a string.
    /// </summary>
    public Task<AuthResult> RemoveDevice(string session, int id, string password) {
        return Send(HttpMethod.Post, "/v1/account/devices/remove",
            Body("id", id, "password", password), session, "ok=",
            delegate(Dictionary<string, object> data, AuthResult result) {
                // The server answers {"ok": true, "signed_out": bool}; a missing or
                // non-bool value is rejected.
                if (!data.ContainsKey("signed_out") || !(data["signed_out"] is bool)) throw new WireException();
                // The cast cannot fail, because the check above already required a bool.
                result.SignedOut = (bool)data["signed_out"];
            });
    }

    public Task<AuthResult> SignOutOthers(string session, string password) {
        return Send(HttpMethod.Post, "/v1/account/devices/others",
            Body("password", password), session, "ok=session",
            delegate(Dictionary<string, object> data, AuthResult result) {
                result.Removed = Wire.Int(data, "removed");
            });
    }

    public Task<AuthResult> Activity(string session) {
        return Send(HttpMethod.Get, "/v1/account/activity", null, session, "ok=events",
            delegate(Dictionary<string, object> data, AuthResult result) {
                result.Events = AccountParser.Events(data);
            });
    }

    // fill materializes the expected payload before the result is returned, so a
    // malformed object becomes "unavailable" instead of an exception on the UI thread.
    // limit is this request's response cap; only Pokemon raises it.
    async Task<AuthResult> Send(HttpMethod method, string path, Dictionary<string, object> body,
                                string session, string expected,
                                Action<Dictionary<string, object>, AuthResult> fill = null,
                                int limit = MaximumBytes) {
        // Checked before the session, so a missing machine id takes precedence over a missing
        // session.
        if (machine == null) return AuthResult.Fail(AuthKind.Error, "machine_unknown", "Não foi possível identificar este computador.");
        // Any GET, the three listed paths and anything under /v1/account/ count as authenticated.
        // For example, POST /v1/account/email/resend sends a bearer token, but POST
        // /v1/challenges/resend never does.
        var authenticated = method == HttpMethod.Get || path == "/v1/logout" ||
            path == "/v1/play" || path == "/v1/characters" || path.StartsWith("/v1/account/", StringComparison.Ordinal);
        if (authenticated && String.IsNullOrEmpty(session))
            return AuthResult.Fail(AuthKind.Error, "session_expired", "Sua sessão expirou. Entre de novo.");
        try {
            // The token source starts counting when it is created, so one deadline covers sending,
            // headers and body download.
            using (var operation = new CancellationTokenSource(RequestTimeout))
            using (var request = new HttpRequestMessage(method, root + path)) {
                request.Headers.Add("X-LanveBex-Machine", machine);
                request.Headers.Add("User-Agent", "DaldaRia/1");
                request.Headers.Add("Accept", "application/json");
                if (authenticated) request.Headers.Add("Authorization", "Bearer " + session);
                // The body dictionary is serialized with JavaScriptSerializer and sent as UTF-8
                // JSON.
                if (body != null) request.Content = new StringContent(new global::System.Web.Script.Serialization.JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
                // ResponseHeadersRead returns once headers arrive, leaving the body unbuffered so
                // ReadLimited can enforce the cap while reading.
                using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, operation.Token).ConfigureAwait(false)) {
                    // Redirects are not followed: an auth or token server has no
                    // reason to send the client anywhere else.
                    int httpStatus = (int)response.StatusCode;
                    // Only 3xx codes end here. Other non-2xx codes still reach Parse so their
                    // error envelopes can be read.
                    if (httpStatus >= 300 && httpStatus < 400) return Unavailable();
                    var declared = response.Content.Headers.ContentLength;
                    // A declared length above the cap is rejected before reading. A response with
                    // no length falls through to the counted read.
                    if (declared.HasValue && declared.Value > limit) return Unavailable();
                    // A timeout during the download disposes the response, which
                    // aborts the read in flight.
                    Action abortResponse = () => {
                        try { response.Dispose(); } catch (Exception) { }
                    };
                    // Disposing the registration when the read ends keeps a deadline that fires
                    // later from touching the response.
                    using (operation.Token.Register(abortResponse)) {
                        var raw = await ReadLimited(response.Content, limit, operation.Token).ConfigureAwait(false);
                        // The cancellation check discards a body whose read finished just as the
                        // deadline fired.
                        if (raw == null || operation.IsCancellationRequested) return Unavailable();
                        return Parse(httpStatus, raw, expected, fill);
                    }
                }
            }
        } catch (Exception) {
            // Any exception from the request, cancellation, Parse, or a fill delegate that is not
            // a WireException becomes Unavailable.
            return Unavailable();
        }
    }

    static AuthResult Unavailable() { return AuthResult.Fail(AuthKind.Unavailable, "unavailable", UnavailableMessage); }

    // Stops reading as soon as the body would exceed limit, so an oversized body
    // is rejected before the deserializer sees it and cannot consume unbounded memory.
    static async Task<byte[]> ReadLimited(HttpContent content, int limit, CancellationToken token) {
        using (var stream = await content.ReadAsStreamAsync().ConfigureAwait(false))
        using (var buffered = new MemoryStream()) {
            var chunk = new byte[8192];
            for (;;) {
                // The token lets a pending read stop when the deadline fires.
                int count = await stream.ReadAsync(chunk, 0, chunk.Length, token).ConfigureAwait(false);
                if (count == 0) return buffered.ToArray();
                // With the 65536-byte cap, eight full 8192-byte chunks fill it exactly, and the
                // body is accepted if the next read returns 0. One more byte makes the sum exceed
                // the cap and returns null.
                if (buffered.Length + count > limit) return null;
                buffered.Write(chunk, 0, count);
            }
        }
    }

    // Anything off-contract or malformed is "unavailable"; the service never decides the UI.
    static AuthResult Parse(int httpStatus, byte[] raw, string expected, Action<Dictionary<string, object>, AuthResult> fill) {
        Dictionary<string, object> data;
        try {
            // UTF8Encoding with throwOnInvalidBytes set makes malformed UTF-8 throw, so it lands
            // in the catch below like malformed JSON does.
            data = new global::System.Web.Script.Serialization.JavaScriptSerializer()
                .DeserializeObject(new UTF8Encoding(false, true).GetString(raw)) as Dictionary<string, object>;
        } catch (Exception) {
            return Unavailable();
        }
        // A top-level array, string, number or JSON null is not a dictionary and is rejected.
        if (data == null) return Unavailable();
        // Text returns "" for a missing or non-string status, so status is never null.
        string status = Text(data, "status");
        bool httpOk = httpStatus >= 200 && httpStatus < 300;
        if (status == "error") {
            // An error status on a 2xx response is off-contract.
            if (httpOk) return Unavailable();
            string code = Text(data, "code");
            // A 503 with code unavailable gets the generic unavailable answer.
            if (code.Length == 0 || (httpStatus == 503 && code == "unavailable")) return Unavailable();
            AuthResult failure = AuthResult.Fail(AuthKind.Error, code, ServiceText.Clean(Text(data, "message"), 300));
            // Wait and AttemptsLeft stay null when absent or not numeric. Field is "" when absent.
            failure.Wait = Number(data, "wait");
            failure.AttemptsLeft = Number(data, "attempts_left");
            failure.Field = Text(data, "field");
            return failure;
        }
        // A non-2xx response without an error status is off-contract.
        if (!httpOk) return Unavailable();
        // The spec is a list of status=keys entries separated by ';'. Take
        // "ok=session,account;verify=challenge" and a response
        // {"status":"verify","challenge":"x"}: the ok entry is skipped, the verify entry matches,
        // challenge is non-empty, and the result is Verify.
        string[] parts = expected.Split(';');
        foreach (string part in parts) {
            string[] sides = part.Split('=');
            if (sides[0] != status) continue;
            // RemoveEmptyEntries makes an empty key list, as in "sent=" or "ok=", require nothing.
            string[] keys = sides[1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string key in keys) {
                bool asObject = key.EndsWith(":object");
                object value;
                // A ":object" suffix (7 characters) is stripped to find the real key, which must
                // be present and not null.
                if (!data.TryGetValue(asObject ? key.Substring(0, key.Length - 7) : key, out value) || value == null) return Unavailable();
                // Empty strings count as missing. Numbers, lists and other types pass unless
                // ":object" was requested.
                if (value is string && ((string)value).Length == 0) return Unavailable();
                if (asObject && !(value is Dictionary<string, object>)) return Unavailable();
            }
            // Every matched status other than "ok" and "verify" maps to Sent, including "sent".
            AuthResult result = new AuthResult { Kind = status == "ok" ? AuthKind.Ok : status == "verify" ? AuthKind.Verify : AuthKind.Sent };
            result.Wait = Number(data, "wait");
            result.Session = Text(data, "session");
            result.DeviceToken = Text(data, "device_token");
            result.Account = Text(data, "account");
            result.EmailMasked = ServiceText.Clean(Text(data, "email_masked"), 120);
            result.Step = Text(data, "step");
            // A present account name must pass ValidAccount. An absent one stays "" and is
            // allowed.
            if (result.Account.Length > 0 && !ValidAccount(result.Account)) return Unavailable();
            result.Challenge = Text(data, "challenge");
            result.Reason = Text(data, "reason");
            result.CharacterName = Text(data, "character");
            result.Ticket = Text(data, "ticket");
            result.World = Text(data, "world");
            result.Host = Text(data, "host");
            // Port and Limit default to 0 when missing or not convertible to an int.
            result.Port = Number(data, "port") ?? 0;
            result.Limit = Number(data, "limit") ?? 0;
            // The envelope's vocabulary is not the payload's: a missing, empty or
            // wrongly-shaped detail/devices/account object is a service bug and
            // must reject the whole response, never render as an empty page.
            if (fill != null) {
                // Returning here skips the characters and character branches for calls with a fill
                // delegate. Only WireException is caught, and other exceptions reach Send's catch.
                try { fill(data, result); } catch (WireException) { return Unavailable(); }
                return result;
            }
            object list;
            if (data.TryGetValue("characters", out list)) {
                var entries = list as System.Collections.IEnumerable;
                // A string is an IEnumerable of chars, so it is excluded explicitly to require a
                // real list.
                if (entries == null || list is string) return Unavailable();
                foreach (object entry in entries) {
                    CharacterInfo info = Character(entry as Dictionary<string, object>);
                    // An entry that is not an object, has no name, or fails a Wire reader rejects
                    // the whole response. An entry whose name fails ValidCharacter is only
                    // dropped.
                    if (info == null) return Unavailable();
                    if (ClientSessions.ValidCharacter(info.Name)) result.Characters.Add(info);
                }
            }
            object picked;
            // Only an object-valued "character" fills Character. A string value, as in the Play
            // answer, was already copied into CharacterName above.
            if (data.TryGetValue("character", out picked) && picked is Dictionary<string, object>) {
                result.Character = Character((Dictionary<string, object>)picked);
                if (result.Character == null || !ClientSessions.ValidCharacter(result.Character.Name)) return Unavailable();
            }
            return result;
        }
        // No spec entry matched the status, including a missing status, so the response is
        // off-contract.
        return Unavailable();
    }

    /// <summary>
    /// Counts code points rather than UTF-16 units, so a surrogate pair counts once: 32 emoji (64
    /// chars) pass, but 33 letters fail. Lone surrogates, control characters, U+2028, U+2029 and
    /// format-category characters are refused.
    /// </summary>
    public static bool ValidAccount(string text) {
        if (String.IsNullOrEmpty(text)) return false;
        int characters = 0;
        for (int index = 0; index < text.Length; index++) {
            char symbol = text[index];
            if (Char.IsHighSurrogate(symbol)) {
                if (index + 1 >= text.Length || !Char.IsLowSurrogate(text[index + 1])) return false;
                index++;
            } else {
                if (Char.IsLowSurrogate(symbol) || Char.IsControl(symbol) || symbol == '\u2028' || symbol == '\u2029') return false;
                if (CharUnicodeInfo.GetUnicodeCategory(symbol) == UnicodeCategory.Format) return false;
            }
            characters++;
        }
        return characters <= 32;
    }

    static CharacterInfo Character(Dictionary<string, object> data) {
        // The name is the only required field, and a missing or empty one yields null.
        if (data == null || Text(data, "name").Length == 0) return null;
        // Every field except the name is optional, so roster entries and details
        // parse through the same null-tolerant Wire readers.
        try {
            return new CharacterInfo {
                Name = Text(data, "name"),
                Level = Number(data, "level") ?? 0,
                Sex = Text(data, "sex"),
                Look = AccountParser.LookOf(Wire.Obj(data, "look")),
                Online = Wire.Bool(data, "online"),
                LastLogin = Wire.Long(data, "last_login"),
                Lead = AccountParser.Lead(Wire.Obj(data, "lead")),
                Profession = AccountParser.Brief(Wire.Obj(data, "profession"))
            };
        } catch (WireException) {
            return null;
        }
    }

    /// <summary>
    /// A missing, null or non-string value reads as "", never null, so callers can use Length
    /// directly.
    /// </summary>
    static string Text(Dictionary<string, object> data, string key) {
        object value;
        return data.TryGetValue(key, out value) && value is string ? (string)value : "";
    }

    /// <summary>
    /// Strings and booleans are refused rather than converted, so "5" or true never become numbers.
    /// A value outside the Int32 range makes Convert throw and reads as null.
    /// </summary>
    static int? Number(Dictionary<string, object> data, string key) {
        object value;
        if (!data.TryGetValue(key, out value) || value == null || value is string || value is bool) return null;
        try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); } catch (Exception) { return null; }
    }
}
}
