/*
 * Adds a service of type TService to the context-bound controller base; the constructor stores it
 * in a read-only field for derived controllers.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework;
using Platform.Edm;

namespace Platform.OpenData.Server;

public abstract class OpenDataDbContextControllerBase<TContext, TService> : OpenDataDbContextControllerBase<TContext> where TContext : DbContext where TService : IDataService {
	protected readonly TService DataService;

	public OpenDataDbContextControllerBase(TService dataService) {
		DataService = dataService;
	}
}
