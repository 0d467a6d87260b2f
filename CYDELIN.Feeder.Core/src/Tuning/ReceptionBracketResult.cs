/*
 * Records holding the result of a readiness bracket: readiness, reasons, before and after weights,
 * and which reception groups are usable or unavailable.
 */
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core.Tuning;

public sealed record ReceptionUnavailableGroup(ReceptionGroup Group,bool HasBaselineEvidence,ImmutableArray<string> Reasons);

public sealed record ReceptionBracketResult(bool Ready,ImmutableArray<string> Reasons,double? BeforeWeight,double? AfterWeight,ImmutableArray<ReceptionGroup> UsableGroups,ImmutableArray<ReceptionUnavailableGroup> UnavailableGroups);
