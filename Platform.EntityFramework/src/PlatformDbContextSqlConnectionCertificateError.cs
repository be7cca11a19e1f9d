/*
 * Scans an exception chain for a SqlException whose direct inner Win32Exception carries the
 * untrusted-certificate-chain code. If one is found, it throws a new exception with setup hints
 * that wraps the original exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;
using System.ComponentModel;

namespace Platform.EntityFramework
{
	public class PlatformDbContextSqlConnectionCertificateError : Exception
	{
		const int The_certificate_chain_was_issued_by_an_authority_that_is_not_trusted = -2146893019;

		public PlatformDbContextSqlConnectionCertificateError(Exception innerException) : base(Message, innerException) { }

		public static void ThrowOnError(Exception exception)
		{
			// Follows every InnerException link, so a SqlException nested inside wrapper
			// exceptions is still found. Returns normally when nothing matches.
			for (Exception current = exception; current != null; current = current.InnerException)
				if (current is Microsoft.Data.SqlClient.SqlException)
				{
					// Only the SqlException's immediate inner exception is checked, not the rest
					// of its chain.
					Win32Exception? win32Exception = current.InnerException as Win32Exception;
					if (win32Exception != null && win32Exception.NativeErrorCode == The_certificate_chain_was_issued_by_an_authority_that_is_not_trusted)
						throw new PlatformDbContextSqlConnectionCertificateError(exception);
				}
		}

		private const string Message = "Could not connect to SQL Server, Possible fixes:\r\n"
			+ "1. Add a valid SSL certificate to the SQL server\r\n"
			+ "2. Add `Encrypt=False;` to the connection string to disable SSL encryption\r\n"
			+ "3. Add `TrustServerCertificate=True` to the connection string to allow self-signed SSL certificates\r\n";
	}
}
