/*
 * Holds a version string and a map of named features. The dictionary starts empty rather than
 * null.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;

namespace Platform.OpenData.Server
{
    public class VersionInfo
    {
        public string? Version { get; set; }

        public IDictionary<string, Object?> Features { get; set; } = new Dictionary<string, Object?>();
    }
}
