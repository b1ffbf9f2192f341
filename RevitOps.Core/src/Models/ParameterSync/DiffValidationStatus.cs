/*
 * Lists the seven statuses a parameter diff entry can get.
 */
namespace RevitOps.Core.Models.ParameterSync
{
    public enum DiffValidationStatus
    {
        Unchanged,
        Ok,
        ReadOnly,
        TypeMismatch,
        UnitParseError,
        MissingElement,
        MissingParameter
    }
}
