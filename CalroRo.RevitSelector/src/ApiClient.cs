/*
 * Talks to an HTTPS JSON API for one installation. It gets short-lived bearer tokens by exchanging
 * a stored refresh token, or else the installation id and secret, and keeps the refresh token in a
 * connection store. Requests are resent once after a 401 and up to twice after a short 429.
 * ConnectAsync must succeed first so Identity and Capabilities are set. Selection calls then fetch
 * and check results, and the two download methods verify file hashes and identity headers before
 * writing atomically into a cache folder. A per-authority semaphore shared by all instances
 * serializes token work, and a store lock guards the persisted state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CalroRo.RevitSelector
{
    public sealed class ApiClient : IDisposable
    {
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new ConcurrentDictionary<string, SemaphoreSlim>();
        private readonly HttpClient http;
        private readonly Settings settings;
        private readonly Uri baseUri;
        private readonly IConnectionStore store;
        private readonly SemaphoreSlim gate;
        /// <summary>
        /// Set by any 403 response in SendAsync. While it is true, ConnectAsync and AccessAsync
        /// throw a 403 before any network call and Connected reports false. Only
        /// RetryConnectionAsync clears it.
        /// </summary>
        private bool disabled;
        private string installationId;
        /// <summary>
        /// The in-memory bearer token. expires starts at MinValue so the first AccessAsync call
        /// always fetches a token.
        /// </summary>
        private string access;
        private DateTimeOffset expires = DateTimeOffset.MinValue;
        public JsonElement Identity { get; private set; }
        public JsonElement Capabilities { get; private set; }
        /// <summary>
        /// A default JsonElement has ValueKind Undefined. This is therefore true only after
        /// ConnectAsync finished and no ResetMemory has run since.
        /// </summary>
        public bool Connected { get { return Identity.ValueKind == JsonValueKind.Object && !disabled; } }
        /// <summary>
        /// Redirects and cookies are off, so a 3xx reaches SendAsync as a non-success status and
        /// ends in an ApiException.
        /// </summary>
        public ApiClient(Settings value) : this(value, new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, null) { }
        public ApiClient(Settings value, HttpMessageHandler handler, IConnectionStore connectionStore)
        {
            value.Validate(); settings = value; baseUri = new Uri(value.api_url + "/");
            // The 120-second client timeout matches the linked timeouts that JsonAsync and
            // FileAsync turn into a 408 ApiException.
            http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(120) };
            store = connectionStore ?? new ProtectedConnectionStore(value.api_url);
            gate = Gates.GetOrAdd(new Uri(value.api_url).GetLeftPart(UriPartial.Authority), _ => new SemaphoreSlim(1, 1));
            http.DefaultRequestHeaders.UserAgent.ParseAdd("CalroRo.RevitSelector/1.3.5");
        }
        public Uri Resolve(string path)
        {
            Uri value = new Uri(baseUri, path);
            if (value.Scheme != Uri.UriSchemeHttps || value.Host != baseUri.Host || value.Port != baseUri.Port || value.UserInfo != "" || value.Fragment != "" || !value.AbsolutePath.StartsWith(baseUri.AbsolutePath, StringComparison.Ordinal)) throw new InvalidOperationException("Onverwacht downloadadres van de API.");
            return value;
        }
        public async Task ConnectAsync(CancellationToken cancellation)
        {
            ConnectionState state = null;
            // The gate is released before the network calls below. AccessAsync takes the same
            // non-reentrant semaphore and would deadlock if it were still held.
            await gate.WaitAsync(cancellation);
            try {
                if (disabled) throw new ApiException(403, "Deze installatie heeft geen toegang. Neem contact op met GP Technics of controleer de verbinding opnieuw.");
                using (await StoreLock(cancellation))
                {
                    // A missing state is created and persisted under the store lock, so the
                    // installation id exists before any token request.
                    state = store.Read(); if (state == null) { state = ConnectionState.Create(); store.Write(state); } state.Validate();
                    installationId = state.installation_id;
                }
            } finally { gate.Release(); }
            // Health is fetched without a token and must report both expected values before any
            // credentials are sent.
            JsonElement health = await JsonAsync("health", null, false, null, cancellation); if (Text(health, "status") != "ready" || Text(health, "authentication") != "automatic_installation") throw new InvalidOperationException("De API is niet beschikbaar voor automatische verbinding.");
            // The "me" call is the first authenticated request, so it triggers AccessAsync and the
            // token exchange.
            JsonElement identity = await JsonAsync("me", null, true, null, cancellation), capabilities = await JsonAsync("capabilities", null, true, null, cancellation);
            // The API must echo the installation id read from the store. A missing "installation"
            // object throws from GetProperty.
            if (Text(identity, "access_mode") != "installation" || Text(identity.GetProperty("installation"), "id") != installationId) throw new InvalidOperationException("De API bevestigde de installatie-identiteit niet.");
            // GetInt32 throws on a non-integer entry. An empty list fails the Any check.
            if (!capabilities.GetProperty("supported_revit_versions").EnumerateArray().Any(v => v.GetInt32() == 2027)) throw new InvalidOperationException("Deze API ondersteunt Revit 2027 niet.");
            // The final cancellation check means a cancelled connect never publishes Identity and
            // Capabilities. They are set only after every check has passed.
            cancellation.ThrowIfCancellationRequested(); Identity = identity; Capabilities = capabilities;
        }
        /// <summary>
        /// Clears the disabled flag and in-memory token but keeps the stored refresh token, then
        /// runs the full connect sequence.
        /// </summary>
        public async Task RetryConnectionAsync(CancellationToken cancellation)
        {
            await gate.WaitAsync(cancellation);
            try { disabled = false; ResetMemory(); }
            finally { gate.Release(); }
            await ConnectAsync(cancellation);
        }
        public async Task RevokeConnectionAsync(CancellationToken cancellation)
        {
            await gate.WaitAsync(cancellation);
            try {
                using (await StoreLock(cancellation))
                {
                    ConnectionState state = store.Read();
                    // This unauthenticated call never enters AccessAsync, so running it while
                    // holding the gate does not deadlock.
                    try { if (state?.refresh_token != null) await JsonAsync("auth/revoke", new { client_id = "gp-revit", refresh_token = state.refresh_token }, false, null, cancellation); }
                    finally { if (state != null) { state.refresh_token = null; store.Write(state); } ResetMemory(); }
                }
            } finally { gate.Release(); }
        }
        /// <summary>
        /// Polls store.Lock every 100 ms for up to 15 seconds while it throws IOException; other
        /// exceptions propagate. A lock freed after 3 seconds takes about 30 attempts. Cancellation
        /// is checked on each round and during the delay.
        /// </summary>
        private async Task<IDisposable> StoreLock(CancellationToken cancellation)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(15);
            while (true) { cancellation.ThrowIfCancellationRequested(); try { return store.Lock(); } catch (IOException) { if (DateTime.UtcNow > until) throw new InvalidOperationException("Een andere Revit-sessie vernieuwt de verbinding. Probeer opnieuw."); await Task.Delay(100, cancellation); } }
        }
        /// <summary>
        /// Clears only memory, so Connected turns false; the persisted state is left alone.
        /// </summary>
        private void ResetMemory() { access = null; expires = DateTimeOffset.MinValue; Identity = new JsonElement(); Capabilities = new JsonElement(); }
        /// <summary>
        /// Both tokens must be exactly 43 characters of the URL-safe base64 alphabet, and
        /// expires_in must be an integer from 1 to 3600. Otherwise it throws, and AccessAsync
        /// treats an InvalidOperationException on the refresh path as a dead refresh token. The
        /// rotated refresh token is persisted before the access token is cached. For example,
        /// expires_in 900 sets expires to now plus 900 s.
        /// </summary>
        private void SetTokens(JsonElement tokens, ConnectionState state)
        {
            string token = Text(tokens, "access_token"), refresh = Text(tokens, "refresh_token");
            if (Text(tokens, "token_type") != "Bearer" || Text(tokens, "access_mode") != "installation" || !Regex.IsMatch(token ?? "", "^[A-Za-z0-9_-]{43}$") || !Regex.IsMatch(refresh ?? "", "^[A-Za-z0-9_-]{43}$")) throw new InvalidOperationException("Ongeldige verbindingsrespons.");
            int lifetime = tokens.GetProperty("expires_in").GetInt32();
            if (lifetime < 1 || lifetime > 3600) throw new InvalidOperationException("Ongeldige geldigheid van de verbinding.");
            state.refresh_token = refresh; store.Write(state); access = token; expires = DateTimeOffset.UtcNow.AddSeconds(lifetime);
        }
        /// <summary>
        /// Reuses the cached token only if more than 60 s remain and it is not the token just
        /// rejected. A token expiring in 45 s is renewed. SendAsync passes the 401'd token as
        /// rejected, so an unexpired but refused token is bypassed.
        /// </summary>
        private async Task<string> AccessAsync(string rejected, CancellationToken cancellation)
        {
            await gate.WaitAsync(cancellation);
            try {
                if (disabled) throw new ApiException(403, "Deze installatie heeft geen toegang. Neem contact op met GP Technics of controleer de verbinding opnieuw.");
                if (access != null && expires > DateTimeOffset.UtcNow.AddSeconds(60) && access != rejected) return access;
                using (await StoreLock(cancellation))
                {
                    // State is read again under the store lock because another holder of the lock
                    // may have rotated the refresh token since the last read.
                    ConnectionState state = store.Read(); if (state == null) { state = ConnectionState.Create(); store.Write(state); }
                    state.Validate(); installationId = state.installation_id;
                    if (state.refresh_token != null)
                    {
                        // Errors listed in these catches drop the stored refresh token and fall
                        // through to the installation-secret grant, among them 400, 401, 408, 5xx,
                        // network errors, bad responses and a JSON parse error mapped to 503.
                        // Other statuses such as 403 or 429 propagate with the refresh token kept.
                        try { SetTokens(await JsonAsync("auth/token", new { client_id = "gp-revit", grant_type = "refresh_token", refresh_token = state.refresh_token }, false, null, cancellation), state); return access; }
                        catch (ApiException error) when (error.Status == 400 || error.Status == 401 || error.Status >= 500 || error.Status == 408) { state.refresh_token = null; store.Write(state); ResetMemory(); }
                        catch (HttpRequestException) { state.refresh_token = null; store.Write(state); ResetMemory(); }
                        catch (InvalidOperationException) { state.refresh_token = null; store.Write(state); ResetMemory(); }
                        catch (OperationCanceledException) { state.refresh_token = null; store.Write(state); ResetMemory(); throw; }
                    }
                    // A cancellation that arrived during a failed refresh stops here instead of
                    // starting the installation grant.
                    cancellation.ThrowIfCancellationRequested();
                    SetTokens(await JsonAsync("auth/installation", new { client_id = "gp-revit", installation_id = state.installation_id, installation_secret = state.installation_secret }, false, null, cancellation), state);
                    return access;
                }
            } finally { gate.Release(); }
        }
        /// <summary>
        /// A null body means GET, otherwise a JSON POST. The token is fetched once up front, and
        /// the loop handles at most one 401 re-authentication and two 429 waits.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(String path, Object body, Boolean authenticated, String key, CancellationToken cancellation)
        {
            String payload = body == null ? null : JsonSerializer.Serialize(body);
            String token = authenticated ? await AccessAsync(null, cancellation) : null;
            Int32 refreshes = 0, retries = 0;
            while (true)
            {
                // The request is rebuilt on every pass because an HttpRequestMessage cannot be
                // sent twice.
                using (HttpRequestMessage request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, Resolve(path)))
                {
                    if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    if (key != null) request.Headers.Add("Idempotency-Key", key);
                    if (payload != null) request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                    // ResponseHeadersRead lets Bounded enforce a size limit while streaming. A
                    // successful response is returned undisposed, and the caller owns it.
                    HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
                    // The post-increment runs only when the first two conditions hold, so only the
                    // first 401 is retried; a second one falls to the error path.
                    if (authenticated && response.StatusCode == HttpStatusCode.Unauthorized && refreshes++ == 0) { response.Dispose(); token = await AccessAsync(token, cancellation); continue; }
                    // A 429 is retried for GETs, for POSTs carrying an idempotency key, and for
                    // auth/installation, never for auth/token. The wait comes from Retry-After as
                    // a delta or a date, defaulting to 2 s, and is at least 1 s. Retry-After 5
                    // waits 5 s; Retry-After 45 exceeds 30 and throws at once.
                    if (response.StatusCode == (HttpStatusCode)429 && path != "auth/token" && (body == null || key != null || path == "auth/installation"))
                    {
                        Double delay = response.Headers.RetryAfter?.Delta?.TotalSeconds ?? (response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow)?.TotalSeconds ?? 2.0;
                        if (delay <= 30.0 && retries++ < 2)
                        {
                            response.Dispose();
                            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1.0, delay)), cancellation);
                            continue;
                        }
                    }
                    if (response.IsSuccessStatusCode) return response;
                    using (response)
                    {
                        // Error bodies are limited to 1 MiB (1048576 bytes). A larger one throws
                        // InvalidOperationException instead of ApiException.
                        String text = Encoding.UTF8.GetString(await Bounded(response.Content, 1048576, cancellation));
                        Int32? retryAfter = null;
                        // A delta is rounded up, so 2.3 s becomes 3. A date becomes the seconds
                        // from now, at least 1.
                        if (response.Headers.RetryAfter?.Delta != null) retryAfter = (Int32)Math.Ceiling(response.Headers.RetryAfter.Delta.Value.TotalSeconds);
                        else if (response.Headers.RetryAfter?.Date != null) retryAfter = Math.Max(1, (Int32)Math.Ceiling((response.Headers.RetryAfter.Date.Value - DateTimeOffset.UtcNow).TotalSeconds));
                        String message = "GP Technics API: HTTP " + ((Int32)response.StatusCode).ToString() + ".";
                        try
                        {
                            using (JsonDocument json = JsonDocument.Parse(text))
                            {
                                JsonElement detail;
                                // If error_description exists but is not a string, detail is not
                                // consulted, and the generic status message stays.
                                if ((json.RootElement.TryGetProperty("error_description", out detail) || json.RootElement.TryGetProperty("detail", out detail)) && detail.ValueKind == JsonValueKind.String) message = detail.GetString();
                            }
                        }
                        catch (JsonException) { }
                        if (retryAfter.HasValue) message = message + " Probeer opnieuw over " + retryAfter.ToString() + " seconden.";
                        // Any 403, even on an unauthenticated call, disables the client and clears
                        // tokens and identity.
                        if (response.StatusCode == HttpStatusCode.Forbidden) { disabled = true; ResetMemory(); message = "Deze installatie heeft geen toegang. Neem contact op met GP Technics."; }
                        throw new ApiException((Int32)response.StatusCode, message, retryAfter);
                    }
                }
            }
        }
        /// <summary>
        /// A linked 120-second timeout separates the client's own timeout, reported as a 408
        /// ApiException, from caller cancellation, which propagates as OperationCanceledException.
        /// MediaType ignores parameters, so "application/json; charset=utf-8" passes but
        /// "application/problem+json" does not. Bodies are limited to 4 MiB. Clone keeps the
        /// element valid after the document is disposed.
        /// </summary>
        private async Task<JsonElement> JsonAsync(String path, Object body, Boolean authenticated, String key, CancellationToken cancellation)
        {
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(120));
                try
                {
                    using (HttpResponseMessage response = await SendAsync(path, body, authenticated, key, timeout.Token))
                    {
                        if (response.Content.Headers.ContentType?.MediaType != "application/json")
                            throw new ApiException(503, "Dit adres geeft geen GP Technics API terug. Controleer het API-adres en de Odoo-installatie.");
                        Byte[] bytes = await Bounded(response.Content, 4194304, timeout.Token);
                        using (JsonDocument json = JsonDocument.Parse(bytes)) { return json.RootElement.Clone(); }
                    }
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                { throw new ApiException(408, "De server reageert niet binnen twee minuten. Probeer dezelfde berekening opnieuw."); }
                catch (JsonException) { throw new ApiException(503, "De server gaf een ongeldige API-respons terug."); }
            }
        }
        /// <summary>
        /// retryKey goes out as the Idempotency-Key, which lets SendAsync resend this POST after a
        /// 429 with the same key.
        /// </summary>
        public async Task<JsonElement> CalculateAsync(object inputs, Guid retryKey, CancellationToken cancellation)
        {
            JsonElement result = await JsonAsync("selections", inputs, true, retryKey.ToString(), cancellation); ValidateSelection(result); return result;
        }
        public async Task<JsonElement> SelectionAsync(string id, CancellationToken cancellation)
        {
            // Rebuilding the path from the parsed Guid keeps it to one canonical path segment.
            Guid parsed; if (!Guid.TryParse(id, out parsed)) throw new InvalidOperationException("Ongeldig selectie-ID.");
            JsonElement result = await JsonAsync("selections/" + parsed.ToString(), null, true, null, cancellation); ValidateSelection(result); return result;
        }
        /// <summary>
        /// Accepts only schema 1.0 or 1.1, and changeover mode needs 1.1. Other modes get only the
        /// version check. Missing properties throw KeyNotFoundException, and wrongly typed values
        /// throw from GetDouble or GetBoolean.
        /// </summary>
        public static void ValidateSelection(JsonElement selection)
        {
            string version = Text(selection, "schema_version"), mode = Text(selection.GetProperty("inputs"), "mode");
            if ((version != "1.0" && version != "1.1") || (mode == "changeover" && version != "1.1")) throw new InvalidOperationException("Niet-ondersteunde selectieversie.");
            foreach (JsonElement result in selection.GetProperty("results").EnumerateArray())
            {
                if (mode == "changeover")
                {
                    if (!new[] { "ACK", "CC-W" }.Contains(Text(result, "family"))) throw new InvalidOperationException("Changeover vereist een koelermodel.");
                    JsonElement duties = result.GetProperty("duties");
                    double cooling = duties.GetProperty("cooling").GetProperty("performance").GetProperty("medium_flow_l_h").GetDouble();
                    double heating = duties.GetProperty("heating").GetProperty("performance").GetProperty("medium_flow_l_h").GetDouble();
                    // The tolerance is 0.01% of the larger flow plus 0.01 l/h. For 1000 and 1000.1
                    // it is 0.11, so a difference of 0.1 passes; 1000 and 1000.2 fails.
                    if (cooling <= 0 || heating <= 0 || Math.Abs(cooling - heating) > Math.Max(cooling, heating) * 0.0001 + 0.01) throw new InvalidOperationException("De changeover debieten zijn niet gelijk.");
                    double air = selection.GetProperty("inputs").GetProperty("air").GetProperty("flow_m3_h").GetDouble();
                    foreach (String side in new[] { "cooling", "heating" })
                        if (Math.Abs(duties.GetProperty(side).GetProperty("performance").GetProperty("air_flow_m3_h").GetDouble() - air) > 0.01) throw new InvalidOperationException("De changeover luchtdebieten zijn niet gelijk.");
                    Boolean both = duties.GetProperty("cooling").GetProperty("meets_requirements").GetBoolean() && duties.GetProperty("heating").GetProperty("meets_requirements").GetBoolean();
                    // The stored flags must agree with the duties. meets_both_duties must equal
                    // the AND of both sides, and meets_requirements must equal the flag of the
                    // duty named by primary_duty.
                    if (result.GetProperty("meets_both_duties").GetBoolean() != both || duties.GetProperty(Text(selection.GetProperty("inputs"), "primary_duty")).GetProperty("meets_requirements").GetBoolean() != result.GetProperty("meets_requirements").GetBoolean()) throw new InvalidOperationException("Onverenigbare changeover beoordeling.");
                    if (Text(selection.GetProperty("inputs"), "selection_policy") == "require_both" && !result.GetProperty("meets_both_duties").GetBoolean()) throw new InvalidOperationException("Beide bedrijfspunten moeten voldoen.");
                }
            }
        }
        /// <summary>
        /// Requires accepted geometry, a listed series, a lowercase 64-hex sha256 and a non-blank
        /// release. The download path must be exactly base plus "families/" plus that hash with no
        /// query, so the URL is tied to the expected content.
        /// </summary>
        public async Task<String> DownloadFamilyAsync(JsonElement product, CancellationToken cancellation)
        {
            JsonElement bim = product.GetProperty("bim");
            if (Text(bim, "status") != "accepted_geometry") throw new InvalidOperationException("Revit-model niet beschikbaar: " + Text(bim, "unavailable_reason"));
            String series = Text(product, "family"), expected = Text(bim, "sha256"), release = Text(bim, "release");
            if (!new[] { "AHK", "ACK", "CH-W", "CC-W" }.Contains(series) || !Regex.IsMatch(expected ?? "", "^[a-f0-9]{64}$") || String.IsNullOrWhiteSpace(release)) throw new InvalidOperationException("Ongeldige modelrelease.");
            Uri uri = Resolve(Text(bim, "download_url"));
            if (uri.AbsolutePath != baseUri.AbsolutePath + "families/" + expected || uri.Query != "") throw new InvalidOperationException("Onverwacht modeladres.");
            String directory = Path.Combine(settings.family_cache, expected), file = Path.Combine(directory, series + ".rfa");
            Directory.CreateDirectory(directory);
            // Files are cached as family_cache/<hash>/<series>.rfa. An existing file is reused
            // only if its current bytes still hash to the expected value.
            if (File.Exists(file) && Hash(File.ReadAllBytes(file)) == expected) return file;
            FilePayload payload = await FileAsync(uri.AbsoluteUri, "X-GP-Family-Release", cancellation);
            // The header hash, the release header and the computed hash must all match before
            // anything is written.
            if (payload.Hash != expected || payload.Identity != release || Hash(payload.Bytes) != expected) throw new InvalidOperationException("De modelchecksum of release klopt niet.");
            cancellation.ThrowIfCancellationRequested(); Atomic(file, payload.Bytes); return file;
        }
        /// <summary>
        /// The id must parse as a Guid and lang must be one of two values. The product code is
        /// hashed, so its characters never reach the file name; the result is
        /// family_cache/datasheets/&lt;guid&gt;/&lt;64 hex&gt;-&lt;lang&gt;. It creates the
        /// directory even on a cache lookup.
        /// </summary>
        private String PdfPrefix(String id, String code, String lang)
        {
            Guid selection;
            if (!Guid.TryParse(id, out selection) || !new[] { "nl_NL", "en_US" }.Contains(lang)) throw new InvalidOperationException("Ongeldige datasheetaanvraag.");
            String directory = Path.Combine(settings.family_cache, "datasheets", selection.ToString());
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, Hash(Encoding.UTF8.GetBytes(code)) + "-" + lang);
        }
        public String CachedDatasheet(String id, String code, String lang)
        {
            String prefix = PdfPrefix(id, code, lang);
            if (!File.Exists(prefix + ".json")) return null;
            // A manifest without a string sha256 gives null, which never equals a hash, so it
            // counts as a miss. Only JSON errors are caught; IO errors propagate.
            try { using (JsonDocument manifest = JsonDocument.Parse(File.ReadAllText(prefix + ".json"))) { String pdf = prefix + ".pdf"; return File.Exists(pdf) && Hash(File.ReadAllBytes(pdf)) == Text(manifest.RootElement, "sha256") ? pdf : null; } }
            catch (JsonException) { return null; }
        }
        public async Task<String> DownloadDatasheetAsync(JsonElement selection, JsonElement product, String lang, CancellationToken cancellation)
        {
            String id = Text(selection, "selection_id"), code = Text(product, "product_code"), prefix = PdfPrefix(id, code, lang);
            String cached = CachedDatasheet(id, code, lang); if (cached != null) return cached;
            Uri uri = Resolve(product.GetProperty("documents").GetProperty("datasheet_url").GetString());
            Dictionary<string, string> query = StrictQuery.Parse(uri.Query);
            string suppliedCode;
            // The datasheet URL must point at this selection's datasheet path and carry a
            // product_code equal to the product's own code.
            if (uri.AbsolutePath != baseUri.AbsolutePath + "selections/" + id + "/datasheet" || !query.TryGetValue("product_code", out suppliedCode) || suppliedCode != code) throw new InvalidOperationException("Onverwacht datasheetadres.");
            // The request path is rebuilt from checked parts: the code escaped and the caller's
            // lang. Any other query values from the supplied URL are dropped.
            String path = uri.AbsolutePath + "?product_code=" + Uri.EscapeDataString(code) + "&lang=" + lang;
            FilePayload payload = await FileAsync(path, "X-GP-Selection-Id", cancellation);
            Byte[] bytes = payload.Bytes;
            String hash = payload.Hash;
            // The selection header, a 64-hex hash header, the computed hash and the "%PDF" magic
            // bytes must all agree.
            if (payload.Identity != id || !Regex.IsMatch(hash ?? "", "^[a-f0-9]{64}$") || Hash(bytes) != hash || bytes.Length < 4 || Encoding.ASCII.GetString(bytes, 0, 4) != "%PDF") throw new InvalidOperationException("De datasheetchecksum of selectie klopt niet.");
            // The PDF is written before its manifest. An interruption between the two leaves a PDF
            // without a manifest, which CachedDatasheet treats as a miss.
            cancellation.ThrowIfCancellationRequested(); Atomic(prefix + ".pdf", bytes);
            Atomic(prefix + ".json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { selection_id = id, product_code = code, lang, sha256 = hash })));
            return prefix + ".pdf";
        }
        /// <summary>
        /// Returns null when the header is absent; SingleOrDefault throws if it has several values.
        /// </summary>
        private static string Header(HttpResponseMessage response, string name) { IEnumerable<string> values; return response.Headers.TryGetValues(name, out values) ? values.SingleOrDefault() : null; }
        private sealed class FilePayload { public byte[] Bytes; public string Hash; public string Identity; }
        /// <summary>
        /// Sends an authenticated GET with the same timeout mapping as JsonAsync but no
        /// content-type check. Bodies may reach 25 MiB (26214400 bytes).
        /// </summary>
        private async Task<FilePayload> FileAsync(String path, String identityHeader, CancellationToken cancellation)
        {
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(120));
                try { using (HttpResponseMessage response = await SendAsync(path, null, true, null, timeout.Token)) return new FilePayload { Bytes = await Bounded(response.Content, 26214400, timeout.Token), Hash = Header(response, "X-Content-SHA256"), Identity = Header(response, identityHeader) }; }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new ApiException(408, "Het downloaden duurde langer dan twee minuten. Probeer opnieuw."); }
            }
        }
        /// <summary>
        /// Content-Length is checked up front when declared. The running count still matters
        /// because the header may be absent or wrong. With a 1 MiB limit, 128 full 8192-byte reads
        /// reach exactly 1048576, and the next non-empty read throws.
        /// </summary>
        private static async Task<Byte[]> Bounded(HttpContent content, Int32 maximum, CancellationToken cancellation)
        {
            if (content.Headers.ContentLength > maximum) throw new InvalidOperationException("Het API-bestand is te groot.");
            using (Stream input = await content.ReadAsStreamAsync(cancellation)) using (MemoryStream output = new MemoryStream())
            {
                Byte[] buffer = new Byte[8192]; Int32 count;
                while ((count = await input.ReadAsync(buffer, cancellation)) > 0) { if (output.Length + count > maximum) throw new InvalidOperationException("Het API-bestand is te groot."); await output.WriteAsync(buffer, 0, count, cancellation); }
                return output.ToArray();
            }
        }
        /// <summary>
        /// Lowercase hex without separators, 64 characters, the form the hash regexes and
        /// comparisons expect.
        /// </summary>
        public static String Hash(Byte[] bytes) { return BitConverter.ToString(SHA256.HashData(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Returns null instead of throwing when the item is not an object or the property is
        /// missing or not a string, so callers can compare directly.
        /// </summary>
        public static String Text(JsonElement item, String name) { JsonElement value; return item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null; }
        /// <summary>
        /// Writes to a uniquely named temp file beside the target, then renames it over the target.
        /// A failed write leaves the previous file in place, and the finally block removes any
        /// leftover temp file.
        /// </summary>
        private static void Atomic(String file, Byte[] bytes)
        {
            String temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, file, true); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Only the HttpClient is released; the shared gate stays in the static dictionary for
        /// later clients.
        /// </summary>
        public void Dispose() { http.Dispose(); }
    }
}
