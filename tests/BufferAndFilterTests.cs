/*
 * Pushes known values through the buffers and resamplers and checks the results. A ten-slot
 * CircularArray is checked before and after it wraps, and a FIFOBuffer is filled past the size it
 * was built with. Interpolators and Decimators are fed an impulse, a constant or a tone through
 * the Run helper.
 */
using System.Linq;
using Xunit;

namespace ELNODOR.VDAS.VdasPlus.Tests {
	public class BufferAndFilterTests {
		[Fact]
		public void CircularArray_IndexArithmetic() {
			CircularArray<double> ring = new CircularArray<double>(10);
			Assert.Equal(0, ring.LastValueIndex);
			for(int n = 0; n < 4; n++) ring.Add(n);
			Assert.Equal(3, ring.LastValueIndex);
			// With the last value in slot 3, counting from slot 5 gives 3 − 5 = −2, and from −1 to
			// 3 gives 4. Index −11 maps to slot 9, and slot 3 is raised by the ten slots to 13 so
			// that it passes 5.
			Assert.Equal(-2, ring.ValuesSinceIndex(5));
			Assert.Equal(4, ring.ValuesBetweenIndices(-1, 3));
			Assert.Equal(9, ring.GetActualIndex(-11));
			Assert.Equal(13, ring.EnsureGreaterIndex(3, 5));

			for(int n = 4; n < 13; n++) ring.Add(n);
			Assert.True(ring.HasWrapped);
			Assert.Equal(10, ring.ValueCount);
			// Thirteen values in ten slots leave value n in slot n mod 10, so the oldest value (3)
			// sits in slot 3 and the newest (12) in slot 2. Slot 7 to slot 2 is 2 + 10 − 7 = 5
			// values, 8 + 3 wraps to 1, and slots 8 up to 2 read 8, 9, 10 and 11.
			Assert.Equal(3, ring.StartIndex);
			Assert.Equal(2, ring.LastValueIndex);
			Assert.Equal(5, ring.ValuesSinceIndex(7));
			Assert.Equal(1, ring.AdjustIndex(8, 3));
			Assert.Equal(new double[] { 8, 9, 10, 11 }, ring.RequestData(8, 2));
			Assert.Equal(12, ring[12]);
		}

		[Fact]
		public void FIFOBuffer_GrowsPastItsSlotsInOrder() {
			FIFOBuffer<int> fifo = new FIFOBuffer<int>(4);
			for(int n = 0; n < 10; n++) fifo.Add(n);
			Assert.Equal(10, fifo.ValueCount);
			Assert.Equal(Enumerable.Range(0, 10), Enumerable.Range(0, 10).Select(n => fifo.Remove()));
		}

		static double[] Run(Resampler resampler, double[] input) {
			// At 100000 slots these lists do not wrap in these runs, so indices 0 up to
			// NextValueIndex hold every output.
			resampler.FinalListA = new CircularArray<double>(100000);
			resampler.FinalListB = new CircularArray<double>(100000);
			foreach(double v in input) {
				resampler.AddValueA(v);
				resampler.AddValueB(1);
				resampler.ProcessValues();
			}
			return resampler.FinalListA.RequestData(0, resampler.FinalListA.NextValueIndex);
		}

		static int PeakAt(double[] values) {
			return System.Array.IndexOf(values, values.Max());
		}

		[Fact]
		public void Interpolators_DelayMatchesTriggerOffsetsAndGainIsOne() {
			double[] impulse = new double[100];
			impulse[3] = 1;

			double[] by5 = Run(new Interpolator(InterpolationFactor.interpolate_by_5), impulse);
			Assert.Equal(500, by5.Length);
			// The impulse at input 3 maps to output 3 × 5 = 15, and the peak at 70 lies 55 outputs
			// later. Chaining ×2 after ×5 puts the peak 140 outputs past 30.
			Assert.Equal(3 * 5 + 55, PeakAt(by5));

			Interpolator by10 = new Interpolator(InterpolationFactor.interpolate_by_5);
			by10.SubResampler = new Interpolator(InterpolationFactor.interpolate_by_2);
			double[] out10 = Run(by10, impulse);
			Assert.Equal(1000, out10.Length);
			Assert.Equal(3 * 10 + 140, PeakAt(out10));
			Assert.Equal(1, by10.FinalListB[999], 3);
		}

		[Fact]
		public void Decimators_KeepEveryNthWithGainOne_FineIsSharper() {
			double[] dc = Enumerable.Repeat(2.0, 1000).ToArray();
			foreach(DecimationFactor f in new[] { DecimationFactor.decimate_2_fine, DecimationFactor.decimate_2_coarse, DecimationFactor.decimate_10_fine, DecimationFactor.decimate_10_coarse }) {
				double[] output = Run(new Decimator(f), dc);
				int factor = f == DecimationFactor.decimate_2_fine || f == DecimationFactor.decimate_2_coarse ? 2 : 10;
				Assert.Equal(1000 / factor, output.Length);
				Assert.Equal(2, output.Last(), 6);
			}

			// A tone just past the output's Nyquist is let through less by the fine filter.
			double[] tone = Enumerable.Range(0, 1000).Select(n => System.Math.Cos(2 * System.Math.PI * 0.3 * n)).ToArray();
			// Halving leaves a Nyquist of 0.25 cycles per input sample, below the tone's 0.3. The
			// first 100 outputs are left out of the peak.
			double fine = Run(new Decimator(DecimationFactor.decimate_2_fine), tone).Skip(100).Max(System.Math.Abs);
			double coarse = Run(new Decimator(DecimationFactor.decimate_2_coarse), tone).Skip(100).Max(System.Math.Abs);
			Assert.True(fine < 0.02 && fine < coarse, "fine " + fine + " coarse " + coarse);
		}
	}
}
