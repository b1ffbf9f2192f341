namespace RevitOps.Core.Models.Deliverables;

/// <summary>A sheet set with its id, name and sheet count.</summary>
public sealed record SheetSetDescriptor(
    long? SheetSetId,
    string Name,
    int SheetCount);
