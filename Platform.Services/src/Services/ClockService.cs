/*
 * Exposes the system's current local time together with its UTC offset.
 */
using System;
using Platform.DependencyInjection;

namespace Platform.Services
{
	[Singleton(typeof(IClockService))]
	public class ClockService : IClockService
	{
		public DateTimeOffset Now => DateTimeOffset.Now;
	}
}
