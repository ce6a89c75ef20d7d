using System.Threading;
using ZedGraph;

namespace ELNODOR.VDAS.VdasPlus {
	/// <summary>
	/// A stored trace shown beside the live ones. The renderer makes its point arrays and its
	/// curve on the first frame that sees it.
	/// </summary>
	public class ReferenceTraceParams : TraceParams {
		private static int count;

		public ReferenceTraceParams(CircularArray<double> parentDataArray) {
			ParentDataArray = parentDataArray;
			UniqueStr = "Ref" + Interlocked.Increment(ref count);
		}

		public CircularArray<double> ParentDataArray { get; }
		internal TimedPointArray PtArray;
		internal TimedPointArray PtArraySrc;
		internal LineItem ReferenceCurve;
		public bool Removed { get; set; }
		public object LockObj { get; } = new object();
		public double LastYOffset { get; set; }
	}
}
