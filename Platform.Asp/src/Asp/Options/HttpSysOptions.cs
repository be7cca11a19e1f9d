/*
 * Bindable HTTP.sys server settings whose value types are all nullable, so an unset option stays
 * distinct from an explicit zero or false.
 */
using Microsoft.AspNetCore.Server.HttpSys;
namespace Platform.Asp.Options
{
	public class HttpSysOptions
	{
		public int? MaxAccepts { get; set; }
		public long? MaxConnections { get; set; }
		public long? MaxRequestBodySize { get; set; }
		public long? RequestQueueLimit { get; set; }
		public RequestQueueMode? RequestQueueMode { get; set; }
		public string RequestQueueName { get; set; }
		public bool? ThrowWriteExceptions { get; set; }
		public string[] UrlPrefixes { get; set; }
		/// <summary>
		/// Timeouts are held as strings, not TimeSpan, so converting them is left to the code
		/// applying these options.
		/// </summary>
		public string TimeoutDrainEntityBody { get; set; }
		public string TimeoutEntityBody { get; set; }
		public string TimeoutHeaderWait { get; set; }
		public string TimeoutIdleConnection { get; set; }
		public long? MinSendBytesPerSecond { get; set; }
		public string TimeoutRequestQueue { get; set; }
	}
}
