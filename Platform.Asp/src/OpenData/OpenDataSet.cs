/*
 * Declares OpenDataSet<T>, a generic class with no members.
 */
namespace Platform.OpenData;

public class OpenDataSet<T>
{
}
