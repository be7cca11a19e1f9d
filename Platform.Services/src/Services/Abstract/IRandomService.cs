/*
 * Declares random integer and double generation with the same overload shapes as System.Random's
 * Next and NextDouble.
 */
namespace Platform.Services.Abstract;

public interface IRandomService
{
    int Next();
    int Next(int max);
    int Next(int min,int max);

    double NextDouble();
}
