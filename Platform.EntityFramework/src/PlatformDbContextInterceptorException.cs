/*
 * Internal exception that carries a message and the causing exception as its inner exception,
 * adding no members.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;
using System.Collections.Concurrent;

namespace Platform.EntityFramework
{
	internal class PlatformDbContextInterceptorException : Exception
	{
		public PlatformDbContextInterceptorException(string message, Exception source) : base(message, source) { }
	}
}
