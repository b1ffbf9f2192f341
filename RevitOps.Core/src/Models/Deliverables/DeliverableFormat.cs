/*
 * Lists the three export formats: PDF, DWG and IFC.
 */
namespace RevitOps.Core.Models.Deliverables
{
    public enum DeliverableFormat
    {
        Pdf,
        Dwg,
        Ifc
    }
}
