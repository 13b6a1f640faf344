using System.Globalization;

namespace DorriLio.Licensing;

/// <summary>
/// The 14-day trial, kept as its start time in a file in the app's data folder. It ends on day 14;
/// DaysRemaining is 14 on the day it starts.
/// </summary>
public sealed record Trial(TrialState State, int DaysRemaining)
{
    public const int Days = 14;
    public const string FileName = "trial";

    public static Trial Read(string dataFolder)
    {
        var path = Path.Combine(dataFolder, FileName);
        if (!File.Exists(path)) return new Trial(TrialState.NotStarted, Days);
        // A start that cannot be read counts as an ended trial, never as a new one.
        if (!DateTime.TryParse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var start))
            return new Trial(TrialState.Ended, 0);
        // A start later than now (a clock set back) does not lengthen the trial.
        var elapsed = (DateTime.UtcNow - start.ToUniversalTime()).TotalDays;
        return elapsed < 0 || elapsed >= Days
            ? new Trial(TrialState.Ended, 0)
            : new Trial(TrialState.Active, Days - (int)elapsed);
    }

    /// <summary>
    /// Writes the start time, only for a trial that was never started. False when the trial was
    /// already started or the file cannot be written.
    /// </summary>
    public static bool Start(string dataFolder)
    {
        if (Read(dataFolder).State != TrialState.NotStarted) return false;
        try
        {
            Directory.CreateDirectory(dataFolder);
            File.WriteAllText(Path.Combine(dataFolder, FileName), DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
