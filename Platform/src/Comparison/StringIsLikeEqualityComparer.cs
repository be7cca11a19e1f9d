using System;
using System.Collections.Generic;

namespace Platform.Comparison
{
	/// <summary>
	/// Compares strings the way IsLike does: trimmed, ignoring case in the current culture.
	/// </summary>
	public class StringIsLikeEqualityComparer : IEqualityComparer<string>
	{
		public bool Equals(string? x, string? y)
			=> x.IsLike(y);

		public int GetHashCode(string obj)
			=> StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj.Trim());
	}
}
