/*
 * Declares token generation with a default length, a fixed length, or a custom length and
 * character set.
 */
namespace Platform.Services.Abstract;

public interface IAccessCodeGeneratorService
{
    string GenerateToken();
    string GenerateToken(int length);
    string GenerateToken(int? length, string characters);
}
