/*
 * Sends JSON requests to a server the caller names and folds every outcome, except a cancellation
 * of the caller's own token, into a ModHubVpsResult. The three public verbs differ only in method
 * and body. GET sends none, while POST and PUT serialize the payload with the shared web-style
 * options. All three go through SendAsync, which builds the URL, adds headers, sends through one
 * shared HttpClient and decodes the answer.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ModHub.Core.Networking
{
    /// <summary>
    /// Outcome of one request: the decoded body on a 2xx answer, otherwise the status and the error text.
    /// </summary>
    public sealed class ModHubVpsResult<T>
    {
        public bool Success { get; init; }
        /// <summary>The HTTP status, or 0 when no answer came (connection failure, timeout).</summary>
        public int StatusCode { get; init; }
        public T? Data { get; init; }
        public string? Error { get; init; }
    }

    /// <summary>
    /// JSON over HTTP to a mod's own server: the caller gives the base URL and, when it has one, a bearer token.
    /// </summary>
    public static class ModHubVpsClient
    {
        /// <summary>
        /// One client serves every call. Its 20-second timeout surfaces as a caught cancellation,
        /// not as the caller's.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Web defaults use camelCase names when writing and case-insensitive name matching when
        /// reading.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        public static Task<ModHubVpsResult<TResponse>> GetJsonAsync<TResponse>(string baseUrl, string relativePath, string bearerToken = null, CancellationToken cancellationToken = default) =>
            SendAsync<TResponse>(HttpMethod.Get, baseUrl, relativePath, null, bearerToken, cancellationToken);

        /// <summary>
        /// The payload is serialized here, outside SendAsync's try, so a serialization exception
        /// reaches the caller directly.
        /// </summary>
        public static Task<ModHubVpsResult<TResponse>> PostJsonAsync<TRequest, TResponse>(string baseUrl, string relativePath, TRequest payload, string bearerToken = null, CancellationToken cancellationToken = default) =>
            SendAsync<TResponse>(HttpMethod.Post, baseUrl, relativePath, JsonSerializer.Serialize(payload, Json), bearerToken, cancellationToken);

        public static Task<ModHubVpsResult<TResponse>> PutJsonAsync<TRequest, TResponse>(string baseUrl, string relativePath, TRequest payload, string bearerToken = null, CancellationToken cancellationToken = default) =>
            SendAsync<TResponse>(HttpMethod.Put, baseUrl, relativePath, JsonSerializer.Serialize(payload, Json), bearerToken, cancellationToken);

        private static async Task<ModHubVpsResult<TResponse>> SendAsync<TResponse>(HttpMethod method, string baseUrl, string relativePath, string? json, string bearerToken, CancellationToken cancellationToken)
        {
            try
            {
                // Exactly one slash joins the parts: a base ending in 'api/' and a path of '/v1'
                // give 'api/v1'. A null path yields the base plus a trailing slash.
                var url = baseUrl.TrimEnd('/') + "/" + (relativePath ?? "").TrimStart('/');
                using var request = new HttpRequestMessage(method, url);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (!string.IsNullOrEmpty(bearerToken))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                if (json != null)
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                if (!response.IsSuccessStatusCode)
                    return new ModHubVpsResult<TResponse> { StatusCode = status, Error = string.IsNullOrEmpty(body) ? response.ReasonPhrase : body };

                // A 2xx answer with an empty or whitespace body succeeds with Data at its default.
                // A body that does not decode as TResponse throws and lands in the catch below
                // with StatusCode 0.
                var data = string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<TResponse>(body, Json);
                return new ModHubVpsResult<TResponse> { Success = true, StatusCode = status, Data = data };
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
            {
                // This is reached for connection errors, timeouts, a null base URL and decoding
                // failures.
                return new ModHubVpsResult<TResponse> { Error = ex.Message };
            }
        }
    }
}
