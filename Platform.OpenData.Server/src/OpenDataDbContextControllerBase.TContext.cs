using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.EntityFramework;

namespace Platform.OpenData.Server;

/// <summary>
/// Base for controllers working on the whole context rather than one entity set.
/// </summary>
public abstract class OpenDataDbContextControllerBase<TContext> : ODataController where TContext : DbContext {
	// Read from the request's services on first use: ASP.NET sets HttpContext after the constructor.
	// The logger may be null when no ILoggerFactory is registered; a missing context throws.
	protected ILogger  Logger      => field ??= HttpContext.RequestServices.GetService<ILoggerFactory>()?.CreateLogger(GetType());
	protected TContext DataContext => field ??= HttpContext.RequestServices.GetRequiredService<TContext>();

	public OpenDataDbContextControllerBase() {
	}

	/// <summary>
	/// Routes the work through ExecuteAsync so the action result comes from it.
	/// </summary>
	protected Task<IActionResult> ExecuteMethodAsync(Func<Task> action) => 
		this.ExecuteAsync(async () => {
			await action.Invoke();
		});

	protected Task<IActionResult> ExecuteMethodAsync<TResult>(Func<Task<TResult>> func) => 
		this.ExecuteAsync<TResult>(async () => {
			return await func.Invoke();
		});
}
