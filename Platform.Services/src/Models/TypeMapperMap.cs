/*
 * A two-way lookup between types and their mapped names. The record's generated equality compares
 * the two dictionaries by reference, not by content.
 */
using System;
using System.Collections.Generic;
using Platform.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Models
{
	public record TypeMapperMap
	{
		private readonly Dictionary<Type,string> _InfoByType;
		private readonly Dictionary<string,Type> _InfoByName;

		public Dictionary<Type,string> InfoByType => _InfoByType;
		public Dictionary<string,Type> InfoByName => _InfoByName;

		public TypeMapperMap()
		{
			_InfoByType = new();
			_InfoByName = new();
		}
	}
}
