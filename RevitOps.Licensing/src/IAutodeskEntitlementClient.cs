using System.Threading;
using System.Threading.Tasks;

namespace RevitOps.Licensing;

/// <summary>Asks the marketplace whether a signed-in user is entitled to an app.</summary>
public interface IAutodeskEntitlementClient
{
    Task<AutodeskEntitlementResult> CheckEntitlementAsync(
        string autodeskUserId,
        string appId,
        CancellationToken cancellationToken = default);
}

/// <summary>ErrorCode is null for an answered check, entitled or not.</summary>
public sealed record AutodeskEntitlementResult(
    bool IsEntitled,
    string? ErrorCode,
    string? ErrorMessage,
    string? RawResponseBody)
{
    public string Message => IsEntitled
        ? "Autodesk App Store entitlement verified."
        : ErrorMessage ?? "No Autodesk App Store entitlement.";
}

/// <summary>Body of the entitlement endpoint's reply.</summary>
public sealed record AutodeskEntitlementWireResponse(bool IsValid, string? Message);
