/*
 * Posts JSON lease requests to a remote license server to check out, renew or return a floating
 * seat, and turns HTTP results and transport failures into values instead of exceptions. Checkout
 * and heartbeat share SendLeaseRequestAsync. On a success status it deserializes a signed lease;
 * otherwise it sorts the status code into seat-exhausted, invalid-key or server-error outcomes,
 * using the server's own error message when the body has one. Release reports only a bool.
 * Endpoints are relative paths resolved against the HttpClient's BaseAddress, and Dispose releases
 * that client only when this instance owns it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RevitOps.Core.Models.Licensing;

namespace RevitOps.Licensing;

public sealed class FloatingLicenseClient : IFloatingLicenseTransport, IDisposable
{
    public const string DefaultServerBaseUrl = "https://licensing.example";
    public const string CheckoutEndpoint = "v1/leases/checkout";
    public const string HeartbeatEndpoint = "v1/leases/heartbeat";
    public const string ReleaseEndpoint = "v1/leases/release";

    private readonly HttpClient _httpClient;
    /// <summary>
    /// True on the baseUrl constructor path or when a caller passes true; Dispose checks it before
    /// disposing the client.
    /// </summary>
    private readonly bool _ownsHttpClient;

    public FloatingLicenseClient(string baseUrl, TimeSpan? timeout = null)
        : this(CreateDefaultHttpClient(baseUrl, timeout), ownsHttpClient: true)
    {
    }

    /// <summary>
    /// An injected client is not disposed by default, so a caller may share it; it must carry a
    /// BaseAddress ending in '/' for the relative endpoints to resolve.
    /// </summary>
    public FloatingLicenseClient(HttpClient httpClient, bool ownsHttpClient = false)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _ownsHttpClient = ownsHttpClient;
    }

    public Task<LeaseServerResponse> CheckoutAsync(LicenseLeaseRequest request, CancellationToken cancellationToken = default)
        => SendLeaseRequestAsync(CheckoutEndpoint, request, cancellationToken);

    public Task<LeaseServerResponse> HeartbeatAsync(LicenseLeaseRequest request, CancellationToken cancellationToken = default)
        => SendLeaseRequestAsync(HeartbeatEndpoint, request, cancellationToken);

    /// <summary>
    /// Best-effort return of a seat: a null request, a non-2xx status and any thrown exception,
    /// including cancellation, all yield false.
    /// </summary>
    public async Task<bool> ReleaseAsync(LicenseLeaseRequest request, CancellationToken cancellationToken = default)
    {
        if (request is null)
        {
            return false;
        }

        try
        {
            using HttpContent content = SerializePrivacySafeRequest(request);
            using HttpResponseMessage response = await _httpClient.PostAsync(ReleaseEndpoint, content, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private async Task<LeaseServerResponse> SendLeaseRequestAsync(
        string relativeEndpoint,
        LicenseLeaseRequest request,
        CancellationToken cancellationToken)
    {
        // A null request becomes an InvalidOrRevokedKey result rather than an exception, matching
        // the no-throw contract of the rest of the method.
        if (request is null)
        {
            return new LeaseServerResponse(LeaseServerOutcome.InvalidOrRevokedKey, null, "License request cannot be null.");
        }

        try
        {
            using HttpContent content = SerializePrivacySafeRequest(request);
            using HttpResponseMessage response = await _httpClient
                .PostAsync(relativeEndpoint, content, cancellationToken)
                .ConfigureAwait(false);

            // The body is read even on failure because TryExtractErrorMessage needs it; null
            // content is treated as an empty string.
            string responseText = response.Content is null
                ? string.Empty
                : await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                try
                {
                    // A 2xx status alone is not enough. The body must parse into a lease, and a
                    // literal JSON null comes back as null and is reported as an empty lease. The
                    // lease signature is not checked here.
                    SignedLicenseLease? lease = JsonSerializer.Deserialize(
                        responseText,
                        LicensingWireJsonContext.Default.SignedLicenseLease);

                    return lease is null
                        ? new LeaseServerResponse(
                            LeaseServerOutcome.ServerError,
                            null,
                            "License server returned an empty lease.")
                        : new LeaseServerResponse(LeaseServerOutcome.Success, lease, null);
                }
                catch (JsonException)
                {
                    return new LeaseServerResponse(
                        LeaseServerOutcome.ServerError,
                        null,
                        "License server returned malformed lease JSON.");
                }
            }

            // When the server sends a message, it replaces the default text in each failure branch
            // below.
            string? serverMessage = TryExtractErrorMessage(responseText);
            int statusCode = (int)response.StatusCode;

            // 409 and 429 both mean no seat is free; 429 is compared as a number rather than as a
            // named enum member.
            if (response.StatusCode == HttpStatusCode.Conflict || statusCode == 429)
            {
                return new LeaseServerResponse(
                    LeaseServerOutcome.SeatPoolExhausted,
                    null,
                    serverMessage ?? "All floating seats are currently in use.");
            }

            // 401, 403 and 404 all map to a bad or revoked key.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                || response.StatusCode == HttpStatusCode.NotFound)
            {
                return new LeaseServerResponse(
                    LeaseServerOutcome.InvalidOrRevokedKey,
                    null,
                    serverMessage ?? "License key is invalid or has been revoked.");
            }

            // Any other status, for example 503 with no server message, yields "License server
            // responded with HTTP 503.".
            return new LeaseServerResponse(
                LeaseServerOutcome.ServerError,
                null,
                serverMessage ?? $"License server responded with HTTP {statusCode}.");
        }
        catch (HttpRequestException ex)
        {
            // Covers failures to connect or resolve the host.
            return new LeaseServerResponse(
                LeaseServerOutcome.ServerUnreachable,
                null,
                "Unable to reach license server: " + ex.Message);
        }
        catch (OperationCanceledException)
        {
            // When HttpClient.Timeout elapses it surfaces as a TaskCanceledException, which
            // derives from OperationCanceledException, so a timeout and a caller cancellation land
            // here alike.
            return new LeaseServerResponse(
                LeaseServerOutcome.ServerUnreachable,
                null,
                "License server request timed out or was cancelled.");
        }
        catch (Exception ex)
        {
            // Catches anything else, such as a relative endpoint used on an injected client that
            // has no BaseAddress.
            return new LeaseServerResponse(
                LeaseServerOutcome.ServerError,
                null,
                "Unexpected licensing transport error: " + ex.Message);
        }
    }

    /// <summary>
    /// A fresh content object is built for each call because the caller disposes it after the
    /// request.
    /// </summary>
    private static StringContent SerializePrivacySafeRequest(LicenseLeaseRequest request)
    {
        string json = JsonSerializer.Serialize(request, LicensingWireJsonContext.Default.LicenseLeaseRequest);
        return new StringContent(json, Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Returns null for a blank body, a non-JSON body or a body without a message, so callers fall
    /// back to their default text. Any parse exception is swallowed.
    /// </summary>
    private static string? TryExtractErrorMessage(string responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText))
        {
            return null;
        }

        try
        {
            LeaseServerErrorBody? error = JsonSerializer.Deserialize(
                responseText,
                LicensingWireJsonContext.Default.LeaseServerErrorBody);

            return string.IsNullOrWhiteSpace(error?.Message) ? null : error.Message;
        }
        catch
        {
            return null;
        }
    }

    private static HttpClient CreateDefaultHttpClient(string? baseUrl, TimeSpan? timeout)
    {
        // Trailing slash is required so relative endpoints resolve under the base path
        // (e.g. https://licensing.example/v1/leases/checkout).
        string normalizedBaseUrl = string.IsNullOrWhiteSpace(baseUrl)
            ? DefaultServerBaseUrl + "/"
            : baseUrl!.EndsWith("/", StringComparison.Ordinal)
                ? baseUrl
                : baseUrl + "/";

        // The Uri constructor throws UriFormatException for a relative or malformed baseUrl, and
        // that exception escapes from the FloatingLicenseClient constructor. The default timeout
        // is 10 seconds.
        HttpClient client = new()
        {
            BaseAddress = new Uri(normalizedBaseUrl, UriKind.Absolute),
            Timeout = timeout ?? TimeSpan.FromSeconds(10)
        };

        return client;
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }
}
