/*
 * Builds a password one random character at a time. It picks from the full alphabet while there is
 * room to spare, then only from classes with unmet minimums once the remaining length no longer
 * exceeds their sum. Each chosen character lowers the minimum of its own class; the four classes
 * share no characters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Platform.DependencyInjection;

namespace Platform.Services
{
	[Singleton(typeof(IPasswordGenerator))]
	public class PasswordGenerator : IPasswordGenerator
	{
		private const string PASSWORD_CHARS_LCASE = "abcdefgjkmnpqrstwxyz";
		private const string PASSWORD_CHARS_UCASE = "ABCDEFGHJKLMNPQRSTWXYZ";
		private const string PASSWORD_CHARS_NUMERIC = "23456789";
		private const string PASSWORD_CHARS_SPECIAL = "*$-+?_&=!%{}/";

		private readonly IRandomService RandomService;

		public PasswordGenerator(IRandomService randomService)
		{
			RandomService = randomService;
		}

		public string Generate(int minLength = 4, int maxLength = 4, int minNumeric = 4, int minSpecial = 0, int minUpper = 0, int minLower = 0, int unique = 1)
		{
			var length = RandomService.Next(minLength, maxLength);
			var used = new List<char>();
			var sb = new StringBuilder();

			var allChars = PASSWORD_CHARS_LCASE + PASSWORD_CHARS_UCASE + PASSWORD_CHARS_NUMERIC + PASSWORD_CHARS_SPECIAL;

			while (length > 0)
			{
				var chars = new List<char>();

				// With the defaults, if length comes out as 4 it equals minNumeric 4, so every
				// pick is a digit.
				if (length > (minNumeric + minSpecial + minUpper + minLower))
				{
					chars.AddRange(allChars);
				}
				else
				{
					if (minNumeric > 0)
						chars.AddRange(PASSWORD_CHARS_NUMERIC);

					if (minSpecial > 0)
						chars.AddRange(PASSWORD_CHARS_SPECIAL);

					if (minUpper > 0)
						chars.AddRange(PASSWORD_CHARS_UCASE);

					if (minLower > 0)
						chars.AddRange(PASSWORD_CHARS_LCASE);
				}

				// Once the remaining positions are at most the remaining unique count, characters
				// already used are removed from the candidates.
				if (length <= unique)
				{
					foreach (var used_char in used)
					{
						if (chars.Contains(used_char))
							chars.Remove(used_char);
					}
				}

				// With non-negative minimums, the list can only become empty after used characters
				// are removed.
				if (chars.Count == 0)
					throw new ApplicationException("Unale to fulfill password requirements");

				var ch = chars[RandomService.Next(0, chars.Count - 1)];

				sb.Append(ch);
				length--;

				if (PASSWORD_CHARS_LCASE.IndexOf(ch) != -1)
				{
					if (minLower > 0)
						minLower--;
				}

				if (PASSWORD_CHARS_UCASE.IndexOf(ch) != -1)
				{
					if (minUpper > 0)
						minUpper--;
				}
				if (PASSWORD_CHARS_SPECIAL.IndexOf(ch) != -1)
				{
					if (minSpecial > 0)
						minSpecial--;
				}

				if (PASSWORD_CHARS_NUMERIC.IndexOf(ch) != -1)
				{
					if (minNumeric > 0)
						minNumeric--;
				}

				// used collects new distinct characters while unique lasts, and unique drops by
				// one for each.
				if (!used.Contains(ch) && unique > 0)
				{
					used.Add(ch);
					unique--;
				}
			}

			return sb.ToString();
		}
	}
}
