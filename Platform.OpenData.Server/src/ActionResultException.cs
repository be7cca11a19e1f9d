namespace Platform.OpenData.Server;

using Microsoft.AspNetCore.Mvc;
using System;

/// <summary>
/// Exception that can be used to immediately cut the execution of the action with an <see cref="IActionResult"/>
/// </summary>
public class ActionResultException : Exception
{
    /// <summary>
    /// Default constructor
    /// </summary>
    public ActionResultException(IActionResult result)
    {
        // Returned unchanged by ExecuteAsync, so it must be a complete response such as a status
        // code result.
        Result = result;
    }

    /// <summary>
    /// Action
    /// </summary>
    public IActionResult Result { get; }
}
