namespace RevitOps.Licensing;

[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Licensing.LicenseLeaseRequest))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.Licensing.SignedLicenseLease))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Licensing.LeaseServerErrorBody))]
internal sealed partial class LicensingWireJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
