namespace Platform;

/// <summary>
/// Other texts for an enum member, read by ToEnum, EnumEx.TryParse and EnumEx.ToString(true).
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class EnumStringAttribute : Attribute
{
    public EnumStringAttribute(params string[] stringValues)
    {
        StringValues = stringValues;
    }

    public string[] StringValues { get; }

    public bool IgnoreCase { get; set; }
}
