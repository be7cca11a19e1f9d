namespace Platform.OpenData.Server;

using Microsoft.AspNetCore.OData.Abstracts;

/// <summary>
/// Used to identify batch requests.
/// </summary>
public static class IODataFeatureExtension
{
    /// <summary>
    /// Always reports a non-batch request, so callers always save immediately.
    /// </summary>
    public static bool IsBatchRequest(this IODataFeature feature)
    {
        return false;
    }
}
