/*
 * Declares a single parameterless operation for implementers to generate code.
 */
namespace Platform.MessageBus
{
    public interface IGenerateCode
    {
        void GenerateCode();
    }
}
