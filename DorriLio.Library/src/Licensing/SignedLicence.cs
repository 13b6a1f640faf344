using System.Security.Cryptography;
using System.Text.Json;

namespace DorriLio.Licensing;

/// <summary>
/// A signed licence as pasted by the user: the base64 payload, a dot, and the base64 ECDSA
/// (P-256, SHA-256) signature of the payload. The payload is JSON naming the machine code the
/// licence is bound to.
/// </summary>
public sealed class SignedLicence
{
    /// <summary>The public verification key, shipped beside the program.</summary>
    public const string KeyFileName = "licence-public.pem";

    private readonly byte[] _payload;
    private readonly byte[] _signature;

    public string MachineCode { get; }

    private SignedLicence(byte[] payload, byte[] signature, string machineCode)
    {
        _payload = payload;
        _signature = signature;
        MachineCode = machineCode;
    }

    /// <summary>
    /// Reads the licence text; empty or malformed text throws FormatException with a message
    /// for the user, before any key is read.
    /// </summary>
    public static SignedLicence Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new FormatException("Paste the signed licence first.");
        var parts = string.Concat(text.Where(c => !char.IsWhiteSpace(c))).Split('.');
        const string malformed = "This is not a signed licence. Paste the whole text you received, exactly as sent.";
        if (parts.Length != 2) throw new FormatException(malformed);
        try
        {
            var payload = Convert.FromBase64String(parts[0]);
            var signature = Convert.FromBase64String(parts[1]);
            using var json = JsonDocument.Parse(payload);
            var machine = json.RootElement.GetProperty("machineCode").GetString();
            if (string.IsNullOrEmpty(machine) || signature.Length == 0) throw new FormatException(malformed);
            return new SignedLicence(payload, signature, machine);
        }
        catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new FormatException(malformed, e);
        }
    }

    /// <summary>
    /// Checks the signature against the key at <paramref name="keyPath"/>; a missing key throws
    /// FileNotFoundException.
    /// </summary>
    public void Verify(string keyPath)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(keyPath));
        if (!key.VerifyData(_payload, _signature, HashAlgorithmName.SHA256))
            throw new CryptographicException("The licence signature is not valid. Paste the licence exactly as you received it.");
    }
}
