/*
 * Each read of Value returns the next number starting at 0; the lock keeps concurrent reads from
 * getting the same one.
 */
using System.Runtime;
using Platform.DependencyInjection;

namespace Platform.Services
{
	[Singleton(typeof(ICounterService))]
	public class CounterService : ICounterService
	{
		private object _Lock = new object();
		private long _Counter;

		public long Value
		{
			get
			{
				lock (_Lock)
					return _Counter++;
			}
		}
	}
}
