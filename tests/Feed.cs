using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

// The tests share static settings (BUFFER_CAPACITY) and the two cores, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELNODOR.VDAS.VdasPlus.Tests {
	/// <summary>Feeds raw samples the way the acquisition controller does.</summary>
	static class Feed {
		public const int Mid = 2048;

		/// <summary>A 12-bit sine about mid-scale, lowest at n = 0.</summary>
		public static int Sine(int n, int period) {
			return Mid - (int)Math.Round(1000 * Math.Cos(2 * Math.PI * n / period));
		}

		public static double Volts(int raw) {
			return 10.52 * (raw & 0x0FFF) / 4095.0;
		}

		public static void Samples(VdasPlusData data, int from, int count, Func<int, int> chA, Func<int, int> chB) {
			for(int n = from; n < from + count; n++) {
				data.AddRawChA(chA(n));
				data.AddRawChB(chB(n));
			}
			data.RawDataUpdated();
		}

		public static void WaitFor(Func<bool> condition) {
			Stopwatch watch = Stopwatch.StartNew();
			while(!condition()) {
				Assert.True(watch.ElapsedMilliseconds < 20000, "timed out");
				Thread.Sleep(5);
			}
			// The trigger scan runs just after the values are stored.
			Thread.Sleep(100);
		}
	}
}
