/*
 * Compares doubles with a fixed margin of 1E-06 so that small rounding errors don't flip results.
 */
using System;

namespace Scheduling {
	/// <summary>
	/// Routines for comparing values with a small tolerance.
	/// </summary>
	internal class Tolerance {
		internal const double Epsilon = 1E-06;
		internal const double NegativeEpsilon = -1E-06;

		internal static bool AreEqual(double first, double second) {
			return Math.Abs(first - second) < Epsilon;
		}

		internal static bool AreNotEqual(double first, double second) {
			return !Tolerance.AreEqual(first, second);
		}

		internal static bool IsLess(double first, double second) {
			// Strict forms need the difference to exceed Epsilon: IsLess(1.0, 1.0000005) is false.
			return first < second - Epsilon;
		}

		internal static bool IsGreater(double first, double second) {
			return first > second + Epsilon;
		}

		internal static bool IsLessOrEqual(double first, double second) {
			// Inclusive forms accept near-equal values, so IsLessOrEqual(1.0000005, 1.0) is true.
			return first < second || Tolerance.AreEqual(first, second);
		}

		internal static bool IsGreaterOrEqual(double first, double second) {
			return first > second || Tolerance.AreEqual(first, second);
		}

		internal static double Abs(double value) {
			if (value >= 0) {
				return value;
			}
			return -value;
		}
	}
}
