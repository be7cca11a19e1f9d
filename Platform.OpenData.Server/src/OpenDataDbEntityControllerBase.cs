/*
 * Adds a service of type TService to the two-parameter entity controller base; the constructor
 * keeps the instance in a read-only field for derived controllers.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework;
using Platform.Edm;

namespace Platform.OpenData.Server;

public abstract class OpenDataDbEntityControllerBase<TContext, TEntity, TService> : OpenDataDbEntityControllerBase<TContext, TEntity> where TContext : DbContext where TEntity : class where TService : IDataService {
	protected readonly TService DataService;

	public OpenDataDbEntityControllerBase(TService dataService) {
		DataService = dataService;
	}
}
