/*
 * An empty generic class with no members or behaviour.
 */
namespace Platform.OpenData;

public class OpenDataSet<T>() { }
