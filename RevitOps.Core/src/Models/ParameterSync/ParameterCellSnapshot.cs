/*
 * Holds one parameter value as display and raw text, with flags.
 */
namespace RevitOps.Core.Models.ParameterSync;

public sealed record ParameterCellSnapshot(
    string ParameterName,
    string DisplayValue,
    string RawValue,
    ParameterValueType ValueType,
    bool IsReadOnly,
    bool IsTypeParameter);
