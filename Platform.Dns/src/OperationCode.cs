/*
 * DNS opcodes, written into bits 11-14 of the header flags word.
 */
namespace Platform.Dns
{
    public enum OperationCode
    {
        Query = 0,
        Status = 2,
        Notify = 4,
        Update = 5
    }
}
