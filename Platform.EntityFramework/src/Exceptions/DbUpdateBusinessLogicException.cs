/*
 * Built from a message and an optional inner exception rather than by wrapping a source
 * DbUpdateException. It therefore derives directly from DbUpdateException and not from the wrapper
 * base.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Exceptions;

public class DbUpdateBusinessLogicException : DbUpdateException
{
	public DbUpdateBusinessLogicException(string message) : base(message) { }
	public DbUpdateBusinessLogicException(string message, string interceptorName) : base(message) => InterceptorName = interceptorName;
	public DbUpdateBusinessLogicException(string message, Exception innerException) : base(message, innerException ) { }
	public DbUpdateBusinessLogicException(string message, string interceptorName, Exception innerException) : base(message, innerException) => InterceptorName = interceptorName;

	/// <summary>
	/// Null when a constructor without an interceptor name is used.
	/// </summary>
	public string InterceptorName { get; }
}
