namespace DorriLio.Library.Models;

/// <summary>
/// Statistiques d'échelle de qualité toujours calculées — un album ou un artiste.
/// </summary>
public interface IFormatClassifiable
{
/// <summary>
/// Fréquence d'échantillonnage maximale parmi les pistes.
/// </summary>
int? MaxSampleRate { get; }

/// <summary>
/// Profondeur de bits maximale parmi les pistes.
/// </summary>
int? MaxBitDepth { get; }

/// <summary>
/// Nombre de pistes DSD.
/// </summary>
int DsdTrackCount { get; }

/// <summary>
/// Nombre de pistes lossy.
/// </summary>
int LossyTrackCount { get; }

/// <summary>
/// Nombre de pistes MQA.
/// </summary>
int MqaTrackCount { get; }
}
