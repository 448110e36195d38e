/*
 * Immutable, serializable three-value struct: the constructor sets all values, First, Second and
 * Third only read them, and ToString renders "(first, second, third)".
 */
using System;

namespace Eldelin
{
	[Serializable]
	public struct Triple<TFirst, TSecond, TThird>
	{
		private TFirst _first;
		private TSecond _second;
		private TThird _third;

		public Triple(TFirst first, TSecond second, TThird third)
		{
			_first = first;
			_second = second;
			_third = third;
		}

		public TFirst First { get { return _first; } }
		public TSecond Second { get { return _second; } }
		public TThird Third { get { return _third; } }
		
		public override string ToString()
		{
			return "(" + _first.ToString() + ", " + _second.ToString() + ", " + _third.ToString() + ")";
		}
	}
}
