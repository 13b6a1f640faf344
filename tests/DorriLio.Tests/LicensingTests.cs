/*
 * Exercises LicenseGate's trial, online activation and offline activation against the data folder
 * under ApplicationData, which TestLibrary's module initializer redirects through XDG_CONFIG_HOME.
 * The trial test rewrites the trial file to move its start date, and the online test launches a
 * local activation service with python3 and points the gate at it through an environment variable.
 * The trial file lasts for the whole test run, so the trial test expects to find no trial when it
 * starts.
 */
using System.Diagnostics;
using System.Globalization;
using DorriLio.App.Services;
using DorriLio.Licensing;

namespace DorriLio.Tests;

/// <summary>
/// The licence gate, in the tests' own app data folder. No licence key exists, so the player opens
/// only through the trial.
/// </summary>
public class LicensingTests
{
    /// <summary>
    /// On Linux, .NET resolves ApplicationData from XDG_CONFIG_HOME, so this lies inside the
    /// temporary folder the tests set up.
    /// </summary>
    private static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorriLio");

    [Fact]
    public void TrialStartsOnceRunsFourteenDaysAndEnds()
    {
        Assert.Equal(new Trial(TrialState.NotStarted, 14), LicenseGate.CurrentTrial());
        Assert.False(LicenseGate.MayOpenPlayer());

        Assert.True(LicenseGate.StartTrial());
        Assert.Equal(new Trial(TrialState.Active, 14), LicenseGate.CurrentTrial());
        Assert.True(LicenseGate.MayOpenPlayer());
        Assert.False(LicenseGate.StartTrial());

        // 13.5 days in leaves half a day, reported as 1 day remaining; at 14 days the trial has
        // ended.
        WriteTrialStart(DateTime.UtcNow.AddDays(-13.5));
        Assert.Equal(new Trial(TrialState.Active, 1), LicenseGate.CurrentTrial());
        WriteTrialStart(DateTime.UtcNow.AddDays(-14));
        Assert.Equal(TrialState.Ended, LicenseGate.CurrentTrial().State);
        Assert.False(LicenseGate.MayOpenPlayer());
        // A start date in the future also counts as ended.
        WriteTrialStart(DateTime.UtcNow.AddDays(30));
        Assert.Equal(TrialState.Ended, LicenseGate.CurrentTrial().State);
        // An ended trial cannot be started again.
        Assert.False(LicenseGate.StartTrial());
    }

    /// <summary>
    /// Overwrites the trial file with the start time in round-trip "o" format under the invariant
    /// culture.
    /// </summary>
    private static void WriteTrialStart(DateTime start) =>
        File.WriteAllText(Path.Combine(DataFolder, Trial.FileName), start.ToString("o", CultureInfo.InvariantCulture));

    [Fact]
    public async Task OnlineActivationIsRefusedWithTheServicesMessage()
    {
        // A key of only spaces is refused with ArgumentException.
        var empty = await Assert.ThrowsAsync<ArgumentException>(() => LicenseGate.ActivateOnlineAsync("  "));
        Assert.Equal("Enter your licence key first.", empty.Message);

        using var service = Process.Start(new ProcessStartInfo("python3", [Path.Combine(RepoRoot(), "stubs", "activation", "server.py")])
        {
            RedirectStandardOutput = true,
        })!;
        try
        {
            // The service script prints the port it listens on as its first line of output.
            var port = await service.StandardOutput.ReadLineAsync();
            Environment.SetEnvironmentVariable("DORRILIO_ACTIVATION_URL", $"http://127.0.0.1:{port}/activate");
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseGate.ActivateOnlineAsync("EVSANEX-1234"));
            Assert.Equal("This licence key was not recognised by the activation service.", refused.Message);
        }
        finally
        {
            // Killed in finally so the service process does not outlive a failing assertion.
            service.Kill();
        }
    }

    [Fact]
    public void OfflineActivationRefusesMalformedTextAndNeedsTheMissingKey()
    {
        // Empty text, text with no dot and one more dotted pair are each refused with
        // FormatException.
        Assert.Throws<FormatException>(() => LicenseGate.Activate(""));
        Assert.Throws<FormatException>(() => LicenseGate.Activate("hello world"));
        Assert.Throws<FormatException>(() => LicenseGate.Activate("e30=.c2ln"));
        // Base64 JSON with a machineCode, a dot, then a Base64 signature: the text parses, so the
        // absent key file surfaces as FileNotFoundException.
        var wellFormed = Convert.ToBase64String("""{"machineCode":"0000-1111"}"""u8) + "." + Convert.ToBase64String("sig"u8);
        Assert.Throws<FileNotFoundException>(() => LicenseGate.Activate(wellFormed));
        // A failed activation leaves no licence file behind.
        Assert.False(File.Exists(Path.Combine(DataFolder, "licence")));
    }

    private static string RepoRoot()
    {
        // Walks up from the test binaries' folder to the first ancestor that has a stubs folder.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
