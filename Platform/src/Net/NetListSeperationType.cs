/*
 * Declares three list separation kinds as enum values numbered zero to two.
 */
namespace Platform.Net
{
    using System.Runtime;

    public enum NetListSeperationType
    {
        Editable,
        Prefixed,
        Seperated,
    }
}
