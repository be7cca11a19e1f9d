/*
 * Exception that carries free text or a context map in place of a stack trace. The StackTrace
 * override returns the details, and Message is "Details:" or "Context:".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Platform.Logging;

public class LoggerDetails : Exception
{
	private readonly string Details;

	public LoggerDetails(string details) : base("Details:")
	{
		Details = details;
	}

	public LoggerDetails(string details, Exception innerException) : base("Details:", innerException)
	{
		Details = details;
	}

	public LoggerDetails(IReadOnlyDictionary<string, string> details) : base("Context:")
	{
		// Each entry becomes a "* key = value" line joined by CRLF, so {User=a, Req=1} gives "*
		// User = a" and "* Req = 1" on separate lines.
		Details = string.Join("\r\n", details.Select(d => $"* {d.Key} = {d.Value}"));
	}

	public LoggerDetails(IReadOnlyDictionary<string, string> details, Exception innerException) : base("Context:", innerException)
	{
		Details = string.Join("\r\n", details.Select(d => $"* {d.Key} = {d.Value}"));
	}

	public override string StackTrace => Details;
}
