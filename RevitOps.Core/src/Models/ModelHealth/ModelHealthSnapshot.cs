using System.Collections.Generic;

namespace RevitOps.Core.Models.ModelHealth;

/// <summary>
/// A point-in-time read of a document's overall design health. Captured from
/// inside Revit (warnings + element counts) and marshalled to the host as part
/// of an enriched <c>model_health_report</c> message.
///
/// <para>
/// Sibling type to <see cref="Daemon.ModelDriftReport"/>: that one is a
/// <em>diff</em> computed host-side from two snapshots; this one is what a
/// single Revit session reports about itself.
/// </para>
/// </summary>
public sealed record ModelHealthSnapshot(
    System.DateTimeOffset CapturedAtUtc,
    string DocumentTitle,
    string RevitVersion,
    int TotalWarnings,
    int CriticalWarnings,
    int ModerateWarnings,
    int BenignWarnings,
    int ImportedCadCount,
    int LinkedCadCount,
    int UnplacedRoomCount,
    int OversizedFamilyCount,
    long OversizedFamilyThresholdBytes,
    IReadOnlyList<OversizedFamilyInfo> OversizedFamilies,
    IReadOnlyList<TriagedWarning> Warnings);
