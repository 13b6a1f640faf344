namespace DorriLio.Library.Import;

/// <summary>A library import progress line.</summary>
public sealed record ImportProgress(int Scanned, int Total, string CurrentFileName);

/// <summary>
/// Records a file that could not be imported, together with the reason.
/// </summary>
public sealed record ImportFailure(string FilePath, string Reason);
