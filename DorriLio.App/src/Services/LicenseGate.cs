using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DorriLio.Licensing;
using Microsoft.Win32;

namespace DorriLio.App.Services;

/// <summary>
/// Decides whether the player may open: a stored licence that verifies, or an active trial.
/// Both live in the app's data folder, beside library.sqlite and crash.log.
/// </summary>
internal static class LicenseGate
{
    /// <summary>The activation service; the setting points it elsewhere.</summary>
    private const string ActivationUrlSetting = "DORRILIO_ACTIVATION_URL";
    private const string DefaultActivationUrl = "https://activation.audioplayer.example/activate";

    private static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorriLio");
    private static string StoredLicencePath => Path.Combine(DataFolder, "licence");
    private static string KeyPath => Path.Combine(AppContext.BaseDirectory, SignedLicence.KeyFileName);

    public static bool MayOpenPlayer()
    {
        try
        {
            if (File.Exists(StoredLicencePath))
            {
                Check(File.ReadAllText(StoredLicencePath));
                return true;
            }
        }
        catch
        {
            // A stored licence that no longer verifies leaves only the trial.
        }
        return CurrentTrial().State == TrialState.Active;
    }

    public static Trial CurrentTrial() => Trial.Read(DataFolder);

    public static bool StartTrial() => Trial.Start(DataFolder);

    /// <summary>
    /// This computer's code for offline activation: its machine id, hashed, in groups of four.
    /// </summary>
    public static string MachineCode()
    {
        string? id;
        try
        {
            id = OperatingSystem.IsWindows()
                ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                : File.ReadAllText("/etc/machine-id");
        }
        catch (Exception e)
        {
            throw new InvalidOperationException("This computer's id cannot be read, so there is no machine code for offline activation.", e);
        }
        if (string.IsNullOrWhiteSpace(id))
            throw new InvalidOperationException("This computer has no id, so there is no machine code for offline activation.");
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id.Trim())))[..20];
        return string.Join("-", hex.Chunk(4).Select(group => new string(group)));
    }

    /// <summary>
    /// Checks a signed licence and stores it, so the player opens from now on.
    /// </summary>
    public static void Activate(string signedLicence)
    {
        Check(signedLicence);
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(StoredLicencePath, signedLicence.Trim());
    }

    private static void Check(string signedLicence)
    {
        var licence = SignedLicence.Parse(signedLicence);
        licence.Verify(KeyPath);
        if (licence.MachineCode != MachineCode())
            throw new InvalidOperationException("This licence was issued for another computer.");
    }

    /// <summary>
    /// Sends the key and this computer's code to the activation service; a refusal throws with
    /// the service's own message, and a signed licence that comes back is activated.
    /// </summary>
    public static async Task ActivateOnlineAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Enter your licence key first.");
        var url = Environment.GetEnvironmentVariable(ActivationUrlSetting) is { Length: > 0 } setting
            ? setting : DefaultActivationUrl;
        var request = new ActivationRequest(key.Trim(), MachineCode());
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync(url, request);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException("The activation service cannot be reached. Check the internet connection, or use offline activation.", e);
        }
        using (response)
        {
            ActivationAnswer? answer = null;
            try { answer = await response.Content.ReadFromJsonAsync<ActivationAnswer>(); }
            catch (System.Text.Json.JsonException) { }
            if (!response.IsSuccessStatusCode || answer?.Licence is not { Length: > 0 } licence)
                throw new InvalidOperationException(answer?.Message
                    ?? $"The activation service refused the key ({(int)response.StatusCode}).");
            Activate(licence);
        }
    }

    private sealed record ActivationRequest(string Key, string MachineCode);

    private sealed record ActivationAnswer(string? Licence, string? Message);
}
