/*
 * A random number source mirroring System.Random's members, implemented by RandomService.
 */
namespace Platform.Services
{
    public interface IRandomService
    {
        int Next();
        int Next(int max);
        int Next(int min, int max);
        double NextDouble();
    }
}
