/*
 * Immutable, serializable two-value struct: the constructor sets both values, the properties only
 * read them, and ToString renders them as "(first, second)".
 */
using System;

namespace Eldelin
{
	[Serializable]
	public struct Pair<TFirst, TSecond>
	{
		private TFirst _first;
		private TSecond _second;

		public Pair(TFirst first, TSecond second)
		{
			_first = first;
			_second = second;
		}

		public TFirst First { get { return _first; } }
		public TSecond Second { get { return _second; } }

		public override string ToString()
		{
			return "(" + _first.ToString() + ", " + _second.ToString() + ")";
		}

	}
}
