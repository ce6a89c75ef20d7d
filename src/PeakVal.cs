using System;

namespace ELNODOR.VDAS.VdasPlus {
	/// <summary>
	/// Holds a peak's point index together with its value.
	/// </summary>
	internal struct PeakVal {
		private int i;
		private double val;

		public int Index { get { return i; } set { i = value; } }
		public double Value { get { return val; } set { val = value; } }

		public PeakVal(int index, double value) {
			this.i = index;
			this.val = value;
		}

	}
}
