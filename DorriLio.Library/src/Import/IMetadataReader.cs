namespace DorriLio.Library.Import;

using Models;

/// <summary>
/// Lit les balises et propriétés techniques d'un fichier audio.
/// </summary>
public interface IMetadataReader
{
/// <summary>
/// Extrait les métadonnées d'un fichier audio.
/// </summary>
/// <param name="filePath">Chemin absolu du fichier.</param>
TrackMetadata Read(string filePath);

/// <summary>
/// Extrait la pochette embarquée, ou <see langword="null"/> si absente.
/// </summary>
/// <param name="filePath">Chemin absolu du fichier.</param>
byte[]? ReadArtwork(string filePath);
}
