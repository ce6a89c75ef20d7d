/*
 * Holds one value together with the integer index it belongs to, as a small mutable value type.
 */
using System;

namespace ELNODOR.VDAS.VdasPlus {
	internal struct PeakVal {
		private int index;
		private double val;

		public int Index { get { return index; } set { index = value; } }
		public double Value { get { return val; } set { val = value; } }

		public PeakVal(int index, double value) {
			this.index = index;
			this.val = value;
		}

	}
}
