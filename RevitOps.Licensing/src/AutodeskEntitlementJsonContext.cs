using System.Text.Json.Serialization;

namespace RevitOps.Licensing;

/// <summary>
/// JSON source-generation context for Autodesk entitlement HTTP responses.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.Unspecified)]
[JsonSerializable(typeof(AutodeskEntitlementWireResponse))]
internal sealed partial class AutodeskEntitlementJsonContext : JsonSerializerContext;
