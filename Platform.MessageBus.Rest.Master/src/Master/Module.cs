/*
 * Declares Module, an empty public class in the master namespace.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.Rest.Master;
using Platform.MessageBus.Rest.Queryable;

namespace Platform.MessageBus.Rest.Master
{
	public class Module
	{
	}
}
