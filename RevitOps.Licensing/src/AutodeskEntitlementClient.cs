/*
 * Sends a trimmed user id and app id as a JSON POST to the configured endpoint and turns the reply
 * into an AutodeskEntitlementResult. A non-success status gives HTTP_ plus the status number, a
 * body that deserializes to null gives PARSE_FAILED, transport errors give NETWORK, other
 * exceptions give EXCEPTION, and cancellation is rethrown. On success the entitlement flag is the
 * response's IsValid. The HttpClient is disposed only when the constructor was told this instance
 * owns it.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace RevitOps.Licensing;

/// <summary>
/// Queries Autodesk Exchange entitlement for a user and app identifier over HTTPS.
/// </summary>
public sealed class AutodeskEntitlementClient : IAutodeskEntitlementClient, IDisposable
{
    /// <summary>Default Exchange entitlement endpoint when not overridden by configuration.</summary>
    public const string DefaultEndpointUrl = "https://apps.exchange.autodesk.com/webservices/checkentitlement";

    private readonly HttpClient _httpClient;
    private readonly bool _ownsHttpClient;
    private readonly string _endpointUrl;

    /// <summary>
    /// Initializes a new instance of the <see cref="AutodeskEntitlementClient"/> class.
    /// </summary>
    /// <param name="httpClient">Preconfigured client.</param>
    /// <param name="ownsHttpClient">When true, disposes <paramref name="httpClient"/> when this instance is disposed.</param>
    /// <param name="endpointUrl">Entitlement endpoint URL; empty or whitespace uses <see cref="DefaultEndpointUrl"/>.</param>
    public AutodeskEntitlementClient(HttpClient httpClient, bool ownsHttpClient = false, string? endpointUrl = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _ownsHttpClient = ownsHttpClient;
        // A value with surrounding spaces is stored trimmed; null, empty or whitespace falls back
        // to DefaultEndpointUrl.
        _endpointUrl = string.IsNullOrWhiteSpace(endpointUrl) ? DefaultEndpointUrl : endpointUrl.Trim();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // A caller-supplied client stays open unless ownership was passed in, so a shared
        // HttpClient keeps working after this instance is disposed.
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    /// <inheritdoc />
    public async Task<AutodeskEntitlementResult> CheckEntitlementAsync(
        string autodeskUserId,
        string appId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(autodeskUserId))
        {
            throw new ArgumentException("Autodesk user id is required.", nameof(autodeskUserId));
        }

        if (string.IsNullOrWhiteSpace(appId))
        {
            throw new ArgumentException("App id is required.", nameof(appId));
        }

        // Trimming makes " u1 " and "u1" produce the same request body.
        var normalizedUserId = autodeskUserId.Trim();
        var normalizedAppId = appId.Trim();

        try
        {
            var requestJson = JsonSerializer.Serialize(new { userId = normalizedUserId, appId = normalizedAppId });
            using var response = await _httpClient
                .PostAsync(
                    _endpointUrl,
                    new StringContent(requestJson, Encoding.UTF8, "application/json"),
                    cancellationToken)
                .ConfigureAwait(false);

            // The body is read before the status check so failed replies still carry it in
            // RawResponseBody.
            var payload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Example: a 403 reply gives ErrorCode "HTTP_403", with the reason phrase or a
                // fixed fallback as the message.
                return new AutodeskEntitlementResult(
                    IsEntitled: false,
                    ErrorCode: "HTTP_" + ((int)response.StatusCode).ToString(),
                    ErrorMessage: response.ReasonPhrase ?? "Entitlement request failed.",
                    RawResponseBody: payload);
            }

            // A body of literal JSON null yields null here, while malformed JSON throws
            // JsonException, which the general catch reports as EXCEPTION.
            var wire = JsonSerializer.Deserialize(payload, AutodeskEntitlementJsonContext.Default.AutodeskEntitlementWireResponse);
            if (wire is null)
            {
                return new AutodeskEntitlementResult(
                    false,
                    "PARSE_FAILED",
                    "Entitlement response could not be parsed.",
                    payload);
            }

            // ErrorCode stays null even when not entitled, so callers tell a denial from a failure
            // by ErrorCode.
            return new AutodeskEntitlementResult(
                wire.IsValid,
                ErrorCode: null,
                ErrorMessage: wire.IsValid ? null : wire.Message,
                RawResponseBody: payload);
        }
        catch (HttpRequestException ex)
        {
            return new AutodeskEntitlementResult(false, "NETWORK", ex.Message, null);
        }
        catch (TaskCanceledException)
        {
            // This catch must stay above the general catch, or cancellation, including HttpClient
            // timeouts on .NET Framework, would become an EXCEPTION result.
            throw;
        }
        catch (Exception ex)
        {
            return new AutodeskEntitlementResult(false, "EXCEPTION", ex.Message, null);
        }
    }
}
