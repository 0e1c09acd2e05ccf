/*
 * Immutable record bundling timing results, pattern occurrences and performance, note counts and
 * feedback lines.
 */
namespace Soltanix.Core;

public sealed record CoachingReport(
    string Version,
    RobustTimingReport Timing,
    PatternOccurrence[] Occurrences,
    PatternPerformance[] Patterns,
    int ObservedNotes,
    int MatchedNotes,
    bool ContinuousEvidence,
    string[] Feedback);
