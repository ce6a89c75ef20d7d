using System.Threading;

namespace ELNODOR.VDAS.VdasPlus {
	/// <summary>
	/// A trace derived from a channel by a Savitzky-Golay filter on its own thread: the smoothed
	/// channel at derivative order 0, its derivative above that. Slot i of OutputArray holds the
	/// result centred on slot i of the channel's data.
	/// </summary>
	public class PostProcessParams : TraceParams {
		private static int count;

		private readonly int numberOfPoints;
		private readonly int derivativeOrder;
		private readonly int polynomialOrder;
		private readonly CircularArray<double> outputArray;
		private Thread thread;
		private volatile bool stopThread;

		public PostProcessParams(Channel sourceChannel, int numberOfPoints, int derivativeOrder, int polynomialOrder) {
			SourceChannel = sourceChannel;
			this.numberOfPoints = numberOfPoints;
			this.derivativeOrder = derivativeOrder;
			this.polynomialOrder = polynomialOrder;
			outputArray = new CircularArray<double>(sourceChannel.Data.Capacity);
			UniqueStr = "PP" + Interlocked.Increment(ref count);
		}

		public Channel SourceChannel { get; }
		public CircularArray<double> OutputArray { get { return outputArray; } }

		/// <summary>Empties the output and starts the thread; interval is the time between
		/// samples, which scales a derivative.</summary>
		internal void StartThread(double interval) {
			double[] coefficients = null;
			double scaleFactor = 1;
			new SavitzkyGolay(numberOfPoints, derivativeOrder, polynomialOrder, interval, ref coefficients, ref scaleFactor);
			outputArray.Clear(false);
			stopThread = false;
			thread = new Thread(() => Process(coefficients, scaleFactor));
			thread.Name = "PostProcessor " + UniqueStr;
			thread.IsBackground = true;
			thread.Start();
		}

		internal void KillThread() {
			stopThread = true;
			if(thread != null) thread.Join();
		}

		/// <summary>
		/// Filters each source slot once the half window after it has arrived. Before the source
		/// wraps, the slots left of its first value read as that value.
		/// </summary>
		private void Process(double[] coefficients, double scaleFactor) {
			CircularArray<double> source = SourceChannel.Data;
			int half = coefficients.Length / 2;
			while(!stopThread) {
				int pending = source.ValuesBetweenIndices(outputArray.NextValueIndex, source.NextValueIndex);
				for(; pending > half && !stopThread; pending--) {
					int first = outputArray.NextValueIndex - half;
					double sum = 0;
					for(int k = 0; k < coefficients.Length; k++) {
						int slot = first + k;
						if(slot < 0 && !source.HasWrapped) slot = 0;
						sum += coefficients[k] * source[slot];
					}
					outputArray.Add(sum * scaleFactor);
				}
				source.WaitForNewData(50);
			}
		}

		/// <summary>
		/// Appends the output from pts.startIndex + pts.Count up to pts.endIndex at X = startXIndex
		/// + n, shifted by YOffset; on updateMinMax the trace's range becomes this trace's.
		/// </summary>
		internal void PopulateTarget(TimedPointArray pts, bool updateMinMax) {
			for(int i = pts.startIndex + pts.Count; i <= pts.endIndex; i++)
				pts.Add(pts.startXIndex + i - pts.startIndex, outputArray[i], YOffset);
			if(updateMinMax)
				UpdateMinMax(pts.MinY, pts.MaxY);
		}
	}
}
