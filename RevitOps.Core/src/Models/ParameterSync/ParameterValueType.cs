/*
 * Lists the five kinds of value a synced parameter can hold.
 */
namespace RevitOps.Core.Models.ParameterSync
{
    public enum ParameterValueType
    {
        Text,
        WholeNumber,
        RealNumber,
        ElementId,
        YesNo
    }
}
