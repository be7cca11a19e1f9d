/*
 * Builds random tokens by picking characters one at a time from an alphabet. Length and alphabet
 * come from the options monitor unless the caller supplies them.
 */
using System.Text;
using Microsoft.Extensions.Options;
using Platform.DependencyInjection;
using Platform.Services.Options;

namespace Platform.Services
{
	[Singleton(typeof(IAccessCodeGeneratorService))]
	public class AccessCodeGeneratorService : IAccessCodeGeneratorService
	{
		private readonly IRandomService RandomService;
		private readonly IOptionsMonitor<AccessCodeGeneratorOptions> OptionsMonitor;

		public AccessCodeGeneratorService(IRandomService randomService, IOptionsMonitor<AccessCodeGeneratorOptions> optionsMonitor)
		{
			RandomService = randomService;
			OptionsMonitor = optionsMonitor;
		}

		public string GenerateToken()
			=> GenerateToken(OptionsMonitor.CurrentValue.Length, OptionsMonitor.CurrentValue.Characters);

		public string GenerateToken(int length)
			=> GenerateToken(length, OptionsMonitor.CurrentValue.Characters);

		public string GenerateToken(int? length, string characters)
		{
			// Null arguments fall back to CurrentValue, which is read on each call so option
			// changes apply; a length of 0 gives an empty string.
			length ??= OptionsMonitor.CurrentValue.Length;
			characters ??= OptionsMonitor.CurrentValue.Characters;

			var builder = new StringBuilder();

			for (var i = 0; i < length; i++)
			{
				var value = RandomService.Next(0, characters.Length - 1);
				builder.Append(characters[value]);
			}

			return builder.ToString();
		}
	}
}
