namespace Platform.OpenData.Server;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Used to execute methods.
/// </summary>
public static class OpenDataControllerExtensions
{
    /// <summary>
    /// Executes a function that returns a void result and handles typical exceptions.
    /// </summary>
    /// <param name="action">The function that will be executed</param>
    public static async Task<IActionResult> ExecuteAsync(this ODataController controller, Func<Task> action)
    {
        // Catch order matters: the ArgumentNullException and ArgumentOutOfRangeException derive
        // from ArgumentException, so the more specific cases must come first.
        try
        {
            await action();

            return controller.Ok();
        }
        catch (ArgumentNullException e)
        {
            return controller.BadRequest(e.Message);
        }
        catch (ArgumentOutOfRangeException e)
        {
            return controller.BadRequest(e.Message);
        }
        catch (ArgumentException e)
        {
            return controller.BadRequest(e.Message);
        }
        catch (KeyNotFoundException e)
        {
            return controller.NotFound(e.Message);
        }
        catch (ActionResultException e)
        {
            // Lets an action end early with any custom response rather than an error.
            return e.Result;
        }
    }

    /// <summary>
    /// Executes a function and returns a result, that can be null, and handles typical exceptions.
    /// </summary>
    /// <param name="func">The function that will be executed</param>
    public static async Task<IActionResult> ExecuteAsync<TResult>(this ODataController controller, Func<Task<TResult>> func)
    {
        // A null result is still passed to Ok, so it answers 200 rather than 404.
        try
        {
            TResult result = await func();

            // Return ok
            return controller.Ok(result);
        }
        catch (ArgumentNullException e)
        {
            return controller.BadRequest(e.Message);
        }
        catch (ArgumentOutOfRangeException e)
        {
            return controller.BadRequest(e.Message);
        }
        catch (ArgumentException e)
        {
            return controller.BadRequest(e.Message);
        }
        catch (KeyNotFoundException e)
        {
            // A missing entity maps to 404 with the exception message as the body.
            return controller.NotFound(e.Message);
        }
        catch (ActionResultException e)
        {
            return e.Result;
        }
    }
}
