/*
 * Presents one proposed parameter change for binding in a preview grid, passing most values
 * straight through from the wrapped item. Approval is stored only on the item and gated on
 * validation status being Valid. A write that actually changes the stored flag raises the change
 * notification and then calls the callback given at construction; a write that changes nothing
 * does neither.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using RevitOps.Core.Models.ParameterSync;

namespace RevitOps.Revit.UI.ViewModels;

/// <summary>
/// Wraps a pure-POCO <see cref="ParameterDiffItem"/> for preview-grid consumption.
/// Delegates read-only state and exposes approval as a two-way bindable property that
/// syncs back to the underlying model on every toggle.
/// </summary>
public sealed class ParameterDiffRowViewModel : ObservableObject
{
    /// <summary>
    /// Called once after each effective approval change, never on a write that leaves the stored
    /// flag as it was.
    /// </summary>
    private readonly Action _onApprovalChanged;

    public ParameterDiffRowViewModel(ParameterDiffItem model, Action onApprovalChanged)
    {
        Model = model ?? throw new ArgumentNullException(nameof(model));
        _onApprovalChanged = onApprovalChanged ?? throw new ArgumentNullException(nameof(onApprovalChanged));

        // Defensive: if the source list ever hands us a non-approvable row that is
        // still flagged approved, clear the flag once at construction so downstream
        // gates never see a stale approval for a row that cannot produce a change.
        if (!CanApprove && Model.IsApproved)
        {
            Model.IsApproved = false;
        }
    }

    public ParameterDiffItem Model { get; }

    public long ElementId => Model.ElementId;

    public string UniqueId => Model.UniqueId;

    public string Category => Model.Category;

    public string FamilyAndType => Model.FamilyAndType;

    public string ParameterName => Model.ParameterName;

    public ParameterValueType ExpectedType => Model.ExpectedType;

    public bool IsTypeParameter => Model.IsTypeParameter;

    /// <summary>
    /// For example, a type parameter reads "Type" and an instance parameter reads "Instance".
    /// </summary>
    public string ScopeLabel => Model.IsTypeParameter ? "Type" : "Instance";

    public string OldValue => Model.OldValue;

    public string NewValue => Model.NewValue;

    public DiffValidationStatus ValidationStatus => Model.ValidationStatus;

    public string ValidationMessage => Model.ValidationMessage;

    /// <summary>True only when validation has produced a non-empty proposal. Drives the
    /// approval checkbox's enabled state: unchanged, blocked, and missing rows stay disabled.</summary>
    public bool CanApprove => Model.ValidationStatus == DiffValidationStatus.Ok;

    /// <summary>
    /// Unchanged rows are neither approvable nor blocked, so they sit outside both groups.
    /// </summary>
    public bool IsBlocked => Model.ValidationStatus is not DiffValidationStatus.Ok and not DiffValidationStatus.Unchanged;

    /// <summary>
    /// Approval toggle. The setter forces the value to false when validation status is not
    /// <see cref="DiffValidationStatus.Ok"/>, so a blocked row can never be approved.
    /// </summary>
    public bool IsApproved
    {
        // Reads false whenever status is not Valid, whatever the stored flag holds.
        get => Model.IsApproved && CanApprove;
        set
        {
            var coerced = CanApprove && value;
            // Compares against the stored flag, not the getter: setting true on a blocked row
            // coerces to false, and if the flag is already false nothing is raised or reported.
            if (Model.IsApproved == coerced)
            {
                return;
            }

            Model.IsApproved = coerced;
            OnPropertyChanged(nameof(IsApproved));
            // Runs after the model and notification are updated, so the owner sees the new value.
            _onApprovalChanged();
        }
    }
}
