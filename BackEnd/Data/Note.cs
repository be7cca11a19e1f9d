using Platform.EntityFramework;

namespace BackEnd.Data;

/// <summary>
/// The program's one entity: a line of text, stamped with its creation time by the save pipeline.
/// </summary>
public class Note : IEntityWithDateCreated
{
    public Guid Id { get; set; }

    public string Text { get; set; } = "";

    public DateTimeOffset DateCreated { get; set; }
}
