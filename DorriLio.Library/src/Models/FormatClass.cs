namespace DorriLio.Library.Models;

/// <summary>
/// Famille qualité/format, toujours calculée — jamais saisie.
/// </summary>
public enum FormatClass
{
HiRes,

Mqa,

Dsd,

Cd,

Lossy,
}
