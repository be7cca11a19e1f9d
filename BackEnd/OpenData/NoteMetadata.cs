using Platform.DependencyInjection;
using Platform.Metadata.Models;
using BackEnd.Data;

namespace BackEnd.OpenData;

/// <summary>
/// The metadata (Platform.Metadata.Reflection) of the program's entity, which the metadata service builds at start.
/// </summary>
[Singleton]
public class NoteMetadata : MetadataEntity<Note>
{
}
