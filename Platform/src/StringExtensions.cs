/*
 * String helpers for case conversion, C-style unescaping, URI percent coding, JSON string
 * escaping, file-name cleaning, null-tolerant comparisons, wildcard matching, line and key/value
 * splitting, StringBuilder searches, truncation and placeholder substitution. The four case
 * converters run SplitForCase and differ only in how they join and capitalize its lowercase words.
 * The comparison overloads funnel into a few core methods, and IsContainedAfterTrim reuses
 * IsEqualToAfterTrim. Every method works only on its arguments, with no state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Platform
{
	public static class StringExtensions
	{
		#region Case Convertions

		/// <summary>
		/// Yields lowercase words split at spaces, underscores and hyphens, or at uppercase letters
		/// when the text mixes cases and has no separators. Example: "fooBar" yields "foo" and
		/// "bar", "FOO_BAR" yields "foo" and "bar", and "HTTP" yields "http".
		/// </summary>
		private static IEnumerable<string> SplitForCase(this string source)
		{
			if (source == null)
				yield break;

			// Pairs of spaces are collapsed only once, so three spaces in a row still leave two
			// adjacent separators, and those yield an empty word.
			source = source.Replace("  ", " ").Trim();

			// Lowercasing first when there are separators, or when the text is all one case, keeps
			// uppercase letters from becoming word breaks. Otherwise "SNAKE_CASE" would split into
			// single letters.
			if (source.IndexOfAny(new[] { ' ', '_', '-' }) != -1 || (!source.Any(s => Char.IsLower(s)) || !source.Any(s => Char.IsUpper(s))))
				source = source.ToLower();


			var start = 0;

			for (int i = 0; i <source.Length; i++)
			{
				// A separator ends the current word and is itself dropped.
				if(source[i] == ' ' || source[i] == '_' || source[i]=='-')
				{
					yield return source.Substring(start, i - start).ToLower();
					start = i+1;
				}
				else if (Char.IsUpper(source[i]) && i != 0)
				{
						// An uppercase letter ends the previous word and starts the next one.
						// Index 0 is excluded so that a leading capital does not yield an empty
						// word.
						yield return source.Substring(start, i - start).ToLower();
					start = i;
				}
			}

			// Emits the last word unless the text ended with a separator. Empty text yields
			// nothing.
			if (start != source.Length)
				yield return source.Substring(start).ToLower();

		}

		private static string Capitalize(this string source)
		{
			if (source == null)
				return null;
			if (source.Length == 0)
				return "";

			return $"{Char.ToUpper(source[0])}{source.Substring(1)}";
		}

		public static string ToCamelCase(this string source)
		{
			if (source == null)
				return null;

			var parts = source.SplitForCase().ToArray();

			// The first word stays lowercase and later words are capitalized, so "hello_world"
			// gives "helloWorld".
			return String.Join("", parts.Select((part, index) =>  index == 0 ? part : part.Capitalize()));
	   }

		public static string ToPascalCase(this string source)
		{
			if (source == null)
				return null;

			var parts = source.SplitForCase().ToArray();

			// Every word is capitalized, so "hello world" gives "HelloWorld".
			return String.Join("",parts.Select(part => part.Capitalize()));
		}

			public static string ToSnakeCase(this string source)
		{
				if (source == null)
					return null;

				var parts = source.SplitForCase().ToArray();

				// The words arrive already lowercased, so "HelloWorld" gives "hello_world".
				return String.Join("_", parts);
		}

			public static string ToKebabCase(this string source)
			{
				source = source.Replace("  "," ");
				// "Hello World" splits into "hello" and "world", giving "hello-world".
				var parts = source.SplitForCase().ToArray();
				return String.Join("-", parts);
			}
		#endregion

		#region Escape and Unescape

		/// <summary>
		/// Writes at most one output char per input char, so a buffer of the input's length is
		/// enough. Strings of length 0 or 1 are returned unchanged.
		/// </summary>
		public static string UnEscape(this String input)
		{
			if (input.Length <= 1)
				return input;
			var buf = new char[input.Length];
			var bufPos = 0;

			for (int i = 0; i < input.Length; i++)
			{
				var c = input[i];
				if (c == '\\' && i < input.Length - 1)
				{
					// Every octal digit that follows is read as one number, with no length limit,
					// so "\101" gives 'A'.
					if (input[i + 1] >= '0' && input[i + 1] <= '7')
					{
						i++;
						var start = i;
						while (i < input.Length && (input[i] >= '0' && input[i] <= '7'))
							i++;

						buf[bufPos++] = (char)Convert.ToInt32(input.Substring(start, i - start), 8);
						// i stops on the first non-octal character; stepping back lets the loop's
						// increment land on it.
						i--;
					}
					else
					{
						// Each named escape consumes its letter as well (i++) and emits one
						// control character.
						switch (input[i + 1])
						{
							case 'a':
								buf[bufPos++] = '\a';
								i++;
								break;
							case 'b':
								buf[bufPos++] = '\b';
								i++;
								break;
							case 'f':
								buf[bufPos++] = '\f';
								i++;
								break;
							case 'n':
								buf[bufPos++] = '\n';
								i++;
								break;
							case 'r':
								buf[bufPos++] = '\r';
								i++;
								break;
							case 't':
								buf[bufPos++] = '\t';
								i++;
								break;
							case 'v':
								buf[bufPos++] = '\v';
								i++;
								break;
							case 'u':
								// i <= Length-6 means the four hex digits at i+2 to i+5 exist. If
								// the text is too short, only the backslash is emitted and the 'u'
								// is copied on the next pass.
								if (i <= input.Length - 6)
								{
									buf[bufPos++] = (char)Convert.ToInt32(input.Substring(i + 2, 4), 16);
									i += 5;
								}
								else
								{
									buf[bufPos++] = c;
								}
								break;
							case 'U':
								if (i <= input.Length - 10)
								{
									// Eight hex digits are read and cast to one char, so
									// "\U00000041" gives 'A'.
									buf[bufPos++] = (char)Convert.ToInt32(input.Substring(i + 2, 8), 16);
									i += 9;
								}
								else
								{
									buf[bufPos++] = c;
								}
								break;
							case 'x':
								{
									// Reads every following character that IsHex accepts; if there
									// are none, the substring is empty and Convert.ToInt32 throws.
									i += 2;
									var start = i;
									while (i < input.Length && input[i].IsHex())
										i++;

									buf[bufPos++] = (char)Convert.ToInt32(input.Substring(start, i - start), 16);
									i--;
								}
								break;
							default:
								// Any other escaped character keeps its backslash, and because i
								// is not advanced, the character itself is copied on the next
								// pass. So "\q" stays "\q" and two backslashes stay two.
								buf[bufPos++] = c;
								break;

						}
					}
				}
				else
				{
					buf[bufPos++] = c;
				}
			}

			return new string(buf, 0, bufPos);
		}

		/// <summary>
		/// Decodes %XX pairs and, in form mode, '+' as a space. Each pair becomes one char of that
		/// value, so a multi-byte UTF-8 sequence comes out as separate chars.
		/// </summary>
		public static string UriDecode(this string source, bool isformencoded)
		{
			if (source == null)
				return null;

			var stringBuilder = new StringBuilder();
			for (var i = 0; i < source.Length; ++i)
			{
				if (isformencoded && source[i] == '+')
				{
					stringBuilder.Append(' ');
				}
				else if (source[i] != '%')
				{
					stringBuilder.Append(source[i]);
				}
				else
				{
					// Two characters must follow '%', so "%4" or a trailing "%" throws.
					if (i + 2 >= source.Length)
						throw new Exception("Invalid Uri Format");

					var charVal = source.Substring(i + 1, 2).ToInt32(16, -1);
					// A -1 from the ToInt32 extension is treated as a bad hex pair.
					if (charVal == -1)
						throw new Exception("Invalid Uri Format");

					stringBuilder.Append((char)charVal);
					// Skips the two hex digits, so "a%20b" gives "a b".
					i += 2;
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Characters listed in plainset are copied as they are; any other character is cast to a
		/// byte and written as '%' plus two uppercase hex digits, so '!' gives "%21" when not in
		/// plainset.
		/// </summary>
		public static string UriEncode(this string source, string plainset, bool useformencoding)
		{
			if (source == null)
				return null;

			// In form mode '+' is removed from plainset, so a literal plus is always encoded as
			// "%2B" and cannot be mistaken for an encoded space.
			if (useformencoding)
				plainset = plainset.Replace("+", "");

			var stringBuilder = new StringBuilder();
			for (var i = 0; i < source.Length; ++i)
			{
				if (useformencoding && source[i] == ' ')
				{
					stringBuilder.Append('+');
				}
				else if (plainset.IndexOf(source[i]) != -1)
				{
					stringBuilder.Append(source[i]);
				}
				else
				{
					stringBuilder.AppendFormat("%{0:X2}", (byte)source[i]);
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Flags characters that JSON text must escape, plus unpaired UTF-16 surrogates, U+2028,
		/// U+2029, and a '/' that directly follows '&lt;'.
		/// </summary>
		private static bool NeedEscape(this string src, int i)
		{
			char c = src[i];
			return c < 32 || c == '"' || c == '\\'
				// Broken lead surrogate
				|| (c >= '\uD800' && c <= '\uDBFF' && (i == src.Length - 1 || src[i + 1] < '\uDC00' || src[i + 1] > '\uDFFF'))

				// Broken tail surrogate
				|| (c >= '\uDC00' && c <= '\uDFFF' && (i == 0 || src[i - 1] < '\uD800' || src[i - 1] > '\uDBFF'))

			|| c == '\u2028' || c == '\u2029' || (c == '/' && i > 0 && src[i - 1] == '<');
		}

		/// <summary>
		/// Copies each run of unflagged characters in one Append and escapes only the flagged ones;
		/// start marks the first character not yet copied. No surrounding quotes are added.
		/// </summary>
		public static string EncodeJsonString(this string src)
		{
			var sb = new StringBuilder();
			int start = 0;

			for (int i = 0; i < src.Length; i++)
			{
				if (src.NeedEscape(i))
				{
					sb.Append(src, start, i - start);
					switch (src[i])
					{
						case '\b': sb.Append("\\b"); break;
						case '\f': sb.Append("\\f"); break;
						case '\n': sb.Append("\\n"); break;
						case '\r': sb.Append("\\r"); break;
						case '\t': sb.Append("\\t"); break;
						case '\"': sb.Append("\\\""); break;
						case '\\': sb.Append("\\\\"); break;
						// Encode </ as <\/ so the text can be embedded into <script></script>

						case '/': sb.Append("\\/"); break;
						default:

							sb.Append("\\u");
							sb.Append(((int)src[i]).ToString("x04"));
							break;
					}
					start = i + 1;
				}
			}
			// Appends the tail after the last escape, or the whole string when nothing needed
			// escaping.
			sb.Append(src, start, src.Length - start);
			return sb.ToString();

		}

		public static string ReplaceNewLines(this String source, string replacement = " ")
		{
			// CRLF is replaced first so that it yields one replacement rather than two.
			return source
				.Replace("\r\n", replacement)
				.Replace("\r", replacement)
				.Replace("\n", replacement);
		}

		#endregion

		#region File Extensions

		public static string MakeValidFileName(this string source, char replacementChar = '_')
		{
			var invalidChars = new HashSet<char>(Path.GetInvalidFileNameChars());

			// Each character the platform forbids in file names is swapped for replacementChar, so
			// the length does not change.
			return new string(source.Select((c) => invalidChars.Contains(c) ? replacementChar : c).ToArray());
		}
		public static string MakeValidFilePath(this string source, char replacementChar = '_')
		{
			// Uses the invalid path character set, which does not include directory separators, so
			// they are kept.
			var invalidChars = new HashSet<char>(Path.GetInvalidPathChars());

			return new string(source.Select((c) => invalidChars.Contains(c) ? replacementChar : c).ToArray());
		}

		#endregion

		#region Same value checks

		/// <summary>
		/// Returns false for a null or empty text and for a null or empty search.
		/// </summary>
		public static bool Contains(this string text, string search, StringComparison comparison)
		{
			if (text == null || search == null)
				return false;

			if (String.IsNullOrEmpty(text))
				return false;

			if (String.IsNullOrEmpty(search))
				return false;

			return text.IndexOf(search, comparison) >= 0;
		}

		public static bool IsEqualTo(this string source, string target)
		{
			// Defaults to a case-insensitive comparison under the current culture.
			return source.IsEqualTo(target, StringComparison.CurrentCultureIgnoreCase);
		}
		public static bool IsEqualTo(this string source, string target, bool ignoreCase)
		{
			return ignoreCase ? source.IsEqualTo(target, StringComparison.CurrentCultureIgnoreCase) : source.IsEqualTo(target, StringComparison.CurrentCulture);
		}
		/// <summary>
		/// Two nulls are equal and a single null is not; otherwise culture-aware String.Compare
		/// decides.
		/// </summary>
		public static bool IsEqualTo(this string source, string target, StringComparison comparison)
		{
			if (source == null && target == null)
				return true;
			if (source == null && target != null)
				return false;
			if (source != null && target == null)
				return false;

			return String.Compare(source, target, comparison) == 0;
		}

		public static bool IsEqualToAfterTrim(this string source, string target)
		{
			// A null on either side reaches String.Compare unchanged, which treats two nulls as
			// equal and a null as less than any string.
			return String.Compare(source?.Trim(), target?.Trim(), StringComparison.CurrentCultureIgnoreCase) == 0;
		}
		public static bool IsLike(this string source, string target)
		{
			// The same test as IsEqualToAfterTrim.
			return String.Compare(source?.Trim(), target?.Trim(), StringComparison.CurrentCultureIgnoreCase) == 0;
		}
		/// <summary>
		/// Trims only the start of source but both ends of target, then compares with the invariant
		/// culture, ignoring case. A null source or target gives false.
		/// </summary>
		public static bool StartsLike(this string source, string target)
		{
			if (target == null)
				return false;

			return source?.TrimStart().StartsWith(target.Trim(), StringComparison.InvariantCultureIgnoreCase) ?? false;
		}

		public static bool EndsLike(this string source, string target)
		{
			if (target == null)
				return false;

			return source?.TrimEnd().EndsWith(target.Trim(), StringComparison.InvariantCultureIgnoreCase) ?? false;
		}
		public static bool ContainsLike(this string source, string target)
		{
			if (target == null)
				return false;

			return source?.Contains(target.Trim(), StringComparison.InvariantCultureIgnoreCase) ?? false;
		}

		public static bool IsContainedAfterTrim(this string source, IEnumerable<string> target)
		{
			if (target == null)
				return false;

			// True when any element equals source after trimming both, ignoring case; an empty
			// sequence gives false.
			return target.Any(t => t.IsEqualToAfterTrim(source));
		}

		/// <summary>
		/// Compares only the overlapping prefix, so "abc" and "ab" count as equal and an empty
		/// string matches anything.
		/// </summary>
		public static bool StartEquals(this string source, string target, bool ignorecase)
		{
			var size = Math.Min(source.Length, target.Length);

			if (ignorecase)
			{
				for (int i = 0; i < size; ++i)
					if (char.ToUpper(source[i]) != char.ToUpper(target[i]))
						return false;
			}
			else
			{
				for (int i = 0; i < size; ++i)
					if (source[i] != target[i])
						return false;
			}
			return true;
		}

		#endregion

		#region Reading distinguishable strings


		/// <summary>
		/// Lines are produced lazily as the caller enumerates, and a null message yields none.
		/// </summary>
		public static IEnumerable<string> SplitLines(this string message, bool ignoreEmptyLines)
		{
			if (message == null) yield break;
			using (StringReader reader = new StringReader(message))
			{
				while (true)
				{
					var line = reader.ReadLine();
					if (line == null)
						break;
					line = line.Replace("\r", "").Replace("\n", "");

					// Uses the non-short-circuit |, so a line is yielded when it has content or
					// when empty lines are kept.
					if(!IsNullOrWhiteSpace(line) | !ignoreEmptyLines)
						yield return line;
				}
			}
		}

		/// <summary>
		/// Normalizes line endings to LF, then trims each line and puts prefix in front. AppendLine
		/// adds a newline after every line, including the last, so "a\n  b" with "&gt; " gives
		/// "&gt; a" and "&gt; b" on two lines.
		/// </summary>
		public static string BlockFormat(this string source, string prefix)
		{
			source = source.Replace("\r\n", "\n").Replace("\r","\n");
			var result = new StringBuilder();
			foreach (var part in source.Split('\n'))
				result.AppendLine(part.Trim('\r', '\n', '\t', ' ').Insert(0, prefix));

			return result.ToString();
		}

		/// <summary>
		/// Splits at the first separator. The key is trimmed but the value is not, so "a = b" gives
		/// ("a", " b"); with no separator the whole untrimmed text becomes the key.
		/// </summary>
		public static KeyValuePair<string, string> SplitKeyAndValue(this string source, char seperator)
		{
			var index = source.IndexOf(seperator);
			if (index == -1)
				return new KeyValuePair<string, string>(source, "");

			return new KeyValuePair<string, string>(source.Substring(0, index).Trim(), source.Substring(index + 1));
		}

		/// <summary>
		/// Single pass with no backtracking: '?' matches any one character and other characters
		/// must be equal. An empty source matches only an empty pattern.
		/// </summary>
		public static bool PatternMatch(this string source, string pattern, bool ignorecase)
		{
			if (source == null || pattern == null)
				return false;


			// Uppercasing both with the current culture makes the later char comparisons
			// case-insensitive.
			if (ignorecase)
			{
				source = source.ToUpper();
				pattern = pattern.ToUpper();
			}

			int i = 0;
			int j = 0;

			for (; j < source.Length && i < pattern.Length; ++j)
			{
				switch (pattern[i])
				{
					case '*':
						// '*' consumes characters until the next one matches the pattern character
						// after it (which then matches it), or until the last source character;
						// there is no backtracking.
						if (i + 1 < pattern.Length && source[j] == pattern[i + 1])
							i += 2;
						else if (j == source.Length - 1)
							++i;
						break;
					case '?':
						++i;
						break;
					default:
						if (source[j] != pattern[i])
							return false;
						++i;
						break;
				}
			}
			// Both strings must be used up. For example, "abc" against "a*c" matches 'a', lets '*'
			// pass over 'b', then matches 'c' through i += 2, ending with j=3 and i=3.
			return j == source.Length && i == pattern.Length;
		}

		/// <summary>
		/// Always returns two elements, drops the separator and trims neither part, so "a:b:c" with
		/// ':' gives "a" and "b:c".
		/// </summary>
		public static string[] SplitOnce(this string source, params char[] seperators)
		{
			var seperatorIndex = source.IndexOfAny(seperators);
			if (seperatorIndex == -1)
				return new[] { source, "" };
			else
			{
				return new[] { source.Substring(0, seperatorIndex), source.Substring(seperatorIndex + 1) };
			}
		}

		#endregion

		#region Working with multi character

		/// <summary>
		/// The overloads without a start index begin at 0, and every overload ends in the char[]
		/// version with startIndex.
		/// </summary>
		public static int IndexOfOther(this string source, string chars)
		{
			return source.IndexOfOther(chars.ToCharArray());
		}
		public static int IndexOfOther(this string source, char[] chars)
		{
			return source.IndexOfOther(chars, 0);
		}
		public static int IndexOfOther(this string source, string chars, int startIndex)
		{
			return source.IndexOfOther(chars.ToCharArray(), startIndex);
		}

		/// <summary>
		/// Removes every character listed in chars and keeps the rest in order.
		/// </summary>
		public static string Filter(this string source, params char[] chars)
		{
			var buf = new StringBuilder();

			foreach (var ch in source)
			{
				if (Array.IndexOf(chars, ch) == -1)
					buf.Append(ch);
			}

			return buf.ToString();
		}

		/// <summary>
		/// Returns the first index at or after startIndex whose character is not in chars, or
		/// source.Length (not -1) when none is found, so "  x" with " " gives 2.
		/// </summary>
		public static int IndexOfOther(this string source, char[] chars, int startIndex)
		{
			for (int i = startIndex; i < source.Length; i++)
			{
				if (!chars.Contains(source[i]))
					return i;
			}
			return source.Length;
		}

		#endregion
		#region StringBuilder:

		/// <summary>
		/// Consumes the builder up to and including the first separator and returns the part before
		/// it, so "a,b" with "," returns "a" and leaves "b". With no separator it returns
		/// everything and empties the builder.
		/// </summary>
		public static string TakePart(this StringBuilder source, string seperator)
		{
			var all = source.ToString();
			var index = all.IndexOf(seperator);
			if (index == -1)
			{
				source.Length = 0;
				return all;
			}

			source.Remove(0, index + seperator.Length);

			return all.Substring(0, index);

		}

		#endregion

		/// <summary>
		/// True for null, for empty, and for text made only of Char.IsWhiteSpace characters.
		/// </summary>
		public static bool IsNullOrWhiteSpace(this string text)
		{
			if (String.IsNullOrEmpty(text))
				return true;

			foreach (var c in text)
			{
				if (!Char.IsWhiteSpace(c))
					return false;
			}

			return true;
		}

		#region StringBuilder

		public static int SearchAfter(this StringBuilder source, string search)
		{
			return source.SearchAfter(0, search);
		}
		/// <summary>
		/// Ordinal character-by-character scan that returns the index just past the match, so
		/// "xxab" searching "ab" gives 4. It returns -1 for no match, an empty search, or too
		/// little text after offset.
		/// </summary>
		public static int SearchAfter(this StringBuilder source, int offset, string search)
		{
			if (search.Length == 0)
				return -1;

			if (source.Length - offset < search.Length)
				return -1;

			for (int i = offset; i <= source.Length - search.Length; ++i)
			{
				int j = 0;

				for (; (j < search.Length) && (source[i + j] == search[j]); ++j)
				{ }

				if (j == search.Length)
					return i + search.Length;
			}
			return -1;
		}

		public static int IndexOfEnd(this StringBuilder source, string search)
		{
			return source.IndexOfEnd(search, 0);
		}
		/// <summary>
		/// Gives the same result as SearchAfter, computed as IndexOf plus the search length.
		/// </summary>
		public static int IndexOfEnd(this StringBuilder source, string search, int offset)
		{
			var result = source.IndexOf(search, offset);
			if (result != -1)
				result += search.Length;
			return result;
		}

		public static int IndexOf(this StringBuilder source, string search)
		{
			return source.IndexOf(search, 0);
		}
		public static int IndexOf(this StringBuilder source, string search, int offset)
		{
			if (search.Length == 0)
				return -1;

			if (source.Length - offset < search.Length)
				return -1;

			// The outer bound stops where the text left is shorter than search, so source[i + j]
			// stays in range.
			for (int i = offset; i <= source.Length - search.Length; ++i)
			{
				int j = 0;

				for (; (j < search.Length) && (source[i + j] == search[j]); ++j)
				{ }

				if (j == search.Length)
					return i;
			}
			return -1;
		}

		#endregion

		public static string Truncate(this string source, int length, string trim="...")
		{
			if (source == null)
				return null;

			if (source.Length <= length)
				return source;

			// Text longer than length is cut so that, with trim appended, it is exactly length
			// characters long, so "abcdefgh" at 5 gives "ab...".
			return source.Substring(0, length - trim.Length) + trim;
		}

		/// <summary>
		/// Each key is wrapped in prefix and suffix, so with "{" and "}" key "name" replaces
		/// "{name}". Passes repeat until one changes nothing, so values may themselves contain
		/// keys. A value that always reproduces a key throws after 100 changing passes.
		/// </summary>
		public static string ReplaceAll(this string source, Dictionary<string, string> replacements, string prefix="", string suffix = "")
		{
			for (var i = 0; i < 100; i++)
			{
				var before = source;
				foreach (var kvp in replacements)
				{
					source = source.Replace(prefix + kvp.Key + suffix, kvp.Value);
				}

				if (before == source)
					return source;
			}

			throw new ApplicationException("ReplaceAll possible infinite recursion detected");
		}

		public static string ReplaceVariables(this string source, Dictionary<string, string> replacements, string @default = "")
		{
			// A key missing from the dictionary maps to null, so @default is used in its place.
			return source.ReplaceVariables(s => replacements.TryGetValue(s, out var result) ? result : null, @default);
		}
		/// <summary>
		/// Expands {name} placeholders left to right by splicing each replacement back into source,
		/// so placeholders inside a replacement are expanded next, while finished text moves to
		/// buffer. Example: with a→"{b}" and b→"x", "{a}" becomes "{b}" and then "x".
		/// </summary>
		public static string ReplaceVariables(this string source, Func<string, string?> replacements, string? @default = "")
		{
			var buffer = new StringBuilder();
			// The text before index expanded came from replacements; only a placeholder found there
			// is a recursion, and 100 of them in a row are taken to be cycling.
			var expanded = 0;
			for (var i = 0; ; )
			{
				var start = source.IndexOf('{');
				if (start < 0)
					break;

				// A '{' with a backslash before it is literal: everything through the brace moves
				// to buffer unscanned, and the final Replace turns "\{" into "{".
				if (start > 0 && source[start - 1] == '\\')
				{
					buffer.Append(source.Substring(0, start + 1));
					source = source.Substring(start + 1);
					// The consumed characters leave source, so the replaced prefix shrinks by the
					// same amount, but never below zero.
					expanded = Math.Max(expanded - start - 1, 0);
				}
				else
				{
					var end = source.IndexOf('}', start);
					// An unclosed '{' ends the scan, and the rest of the text is kept as it is.
					if (end < 0)
						break;

					var replacement = replacements(source.Substring(start + 1, end - start - 1)) ?? @default;
					if (replacement != null)
					{
						// Counts expansions in a row that land inside replaced text and resets
						// when a placeholder comes from the original text, so a template with many
						// placeholders never reaches the limit.
						i = start < expanded ? i + 1 : 0;
						if (i == 100)
							throw new ApplicationException("ReplaceVariables possible infinite recursion detected");
						// Everything up to the end of the inserted text now counts as replaced,
						// plus any replaced text that lay past the closing brace. For example,
						// expanded 3, start 0, end 2 and replacement "x" give 0+1+0=1.
						expanded = start + replacement.Length + Math.Max(expanded - end - 1, 0);
						source = source.Substring(0, start)+ replacement+ (end==source.Length-1?"":source.Substring(end+1));
					}
					else
					{
						// When the lookup and @default are both null, the placeholder and the text
						// before it move to buffer unchanged, so it is not looked up again.
						buffer.Append(source.Substring(0, end + 1));
						source = source.Substring(end+1);
						expanded = Math.Max(expanded - end - 1, 0);
					}
				}
			}

			// Unescaping runs once on the joined text, so a doubled backslash becomes one
			// everywhere, including inside replacement values.
			return buffer.Append(source).ToString().Replace("\\{", "{").Replace("\\\\", "\\");
		}

		/// <summary>
		/// Reads one leading token after trimming: either a double-quoted string or the text up to
		/// the first space, and stripped gets whatever follows. For example, "a\"b" followed by "
		/// rest" returns a"b with stripped " rest", whose leading space is kept.
		/// </summary>
		public static string ReadQuotedString(this string source, out string stripped)
		{
			source = source.Trim();
			if (source[0] == '"')
			{
				var builder = new StringBuilder();

				for (var i = 1; i < source.Length; ++i)
				{
					if (source[i] == '"')
					{
						stripped = source.Substring(i+1);
						return builder.ToString();
					}

					// A backslash makes the next character literal, even a quote; a backslash at
					// the very end is kept as it is.
					if (source[i] == '\\' && i < (source.Length - 1))
					{
						++i;
					}

					builder.Append(source[i]);
				}

				// With no closing quote, everything after the opening quote is returned and
				// stripped is null.
				stripped = null;
				return builder.ToString();
			}
			else
			{
				var space = source.IndexOf(' ');
				if (space == -1)
				{
					stripped = null;
					return source;
				}

				stripped = source.Substring(space + 1);
				return source.Substring(0, space);
			}
		}
	}
}
