/*
 * Declares password generation from length bounds and per-character-class counts, each with a
 * default.
 */
namespace Platform.Services.Abstract;

public interface IPasswordGeneratorService
{
    string Generate(int minLength = 4, int maxLength = 4, int numeric = 4, int special = 0, int upper = 0, int lower = 0, int unique = 1);
}
