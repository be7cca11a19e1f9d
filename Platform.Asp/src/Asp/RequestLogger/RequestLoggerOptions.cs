using Platform.DependencyInjection;

namespace Platform.Asp.RequestLogger;

/// <summary>
/// Bound from the ":Logging:Options" configuration section.
/// </summary>
[OptionsRegistration(":Logging:Options")]
public class RequestLoggerOptions
{
	/// <summary>
	/// Sensitive data is logged unobfuscated, regardless whether PII is present.
	/// </summary>
	/// <remark>
	/// Security: If this is set to true, sensitive personal data (if present) will be written to the log files which is a security issue.
	/// </remark>
	public bool IncludeSensitiveData { get; set; }
	
	public bool IncludeHttpBody { get; set; }
	public bool IncludeHttpHeaders { get; set; }

	/// <summary>
	/// Byte limits handed to the request and response logging streams; they apply only when
	/// IncludeHttpBody is set.
	/// </summary>
	public int MaxRequestBodySize { get; set; }
	public int MaxResponseBodySize { get; set; }
}
