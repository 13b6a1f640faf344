/*
 * Counts from one import run, with the details of only the first file that failed, or null when
 * none did.
 */
namespace DorriLio.Library.Import;

public sealed record ImportSummary(
        int Imported,
        int SkippedDuplicates,
        int Failed,
        ImportFailure FirstFailure = null);
