using System;
using System.Collections.Generic;

namespace ELNODOR.VDAS.VdasPlus {
	public enum InterpolationFactor { interpolate_by_2, interpolate_by_5 }

	/// <summary>The _fine filters are longer, and so sharper, than the _coarse ones.</summary>
	public enum DecimationFactor { decimate_2_fine, decimate_2_coarse, decimate_10_fine, decimate_10_coarse }

	/// <summary>
	/// One stage of the resampling chain that turns decoded samples into the processed traces.
	/// This base stage passes values through unchanged. Values are queued per channel, and
	/// ProcessValues runs them through this stage and the stages after it; the last stage writes
	/// to the first stage's FinalListA and FinalListB.
	/// </summary>
	public class Resampler {
		public int CompleteInterpolationFactor;
		public int CompleteDecimationFactor;
		public int CompleteFilterDelay;
		public CircularArray<double> FinalListA;
		public CircularArray<double> FinalListB;

		private readonly Queue<double>[] queued = { new Queue<double>(), new Queue<double>() };

		public void AddValueA(double value) { queued[0].Enqueue(value); }
		public void AddValueB(double value) { queued[1].Enqueue(value); }

		public void ProcessValues() {
			for(int channel = 0; channel < 2; channel++)
				while(queued[channel].Count > 0)
					Filter(channel, queued[channel].Dequeue(), this);
		}

		/// <summary>Wakes the threads that wait for new values in the final lists.</summary>
		public void SignalNewData() {
			FinalListA.SignalNewData();
			FinalListB.SignalNewData();
		}

		protected virtual Resampler Next { get { return null; } }

		protected virtual void Filter(int channel, double value, Resampler first) {
			Emit(channel, value, first);
		}

		protected void Emit(int channel, double value, Resampler first) {
			if(Next != null) Next.Filter(channel, value, first);
			else (channel == 0 ? first.FinalListA : first.FinalListB).Add(value);
		}

		/// <summary>
		/// A linear-phase low-pass FIR by the window method (Hamming), scaled to the given gain at
		/// DC. Its delay is (taps - 1) / 2 samples.
		/// </summary>
		protected static double[] LowPass(int taps, double cutoff, double gain) {
			double[] h = new double[taps];
			double sum = 0;
			int mid = (taps - 1) / 2;
			for(int n = 0; n < taps; n++) {
				double t = n - mid;
				double sinc = t == 0 ? 1 : Math.Sin(2 * Math.PI * cutoff * t) / (2 * Math.PI * cutoff * t);
				h[n] = sinc * (0.54 - 0.46 * Math.Cos(2 * Math.PI * n / (taps - 1)));
				sum += h[n];
			}
			for(int n = 0; n < taps; n++) h[n] *= gain / sum;
			return h;
		}

		/// <summary>A channel's delay line: the newest input at position newest.</summary>
		protected sealed class DelayLine {
			private readonly double[] taps;
			private readonly double[] line;
			private int newest;

			public DelayLine(double[] taps) {
				this.taps = taps;
				line = new double[taps.Length];
			}

			public void Push(double value) {
				newest = (newest + 1) % line.Length;
				line[newest] = value;
			}

			public double Output() {
				double sum = 0;
				int n = newest;
				for(int k = 0; k < taps.Length; k++) {
					sum += taps[k] * line[n];
					if(--n < 0) n = line.Length - 1;
				}
				return sum;
			}
		}
	}

	/// <summary>
	/// Raises the rate by 2 or 5: each input is followed by zeros and the stream low-pass
	/// filtered with a gain equal to the factor. The filters have 61 taps (by 2) and 111 (by 5),
	/// so their delays are 30 and 55 output samples, which the trigger positions allow for.
	/// </summary>
	public class Interpolator : Resampler {
		public Interpolator SubResampler;

		private readonly int factor;
		private readonly DelayLine[] lines;

		public Interpolator(InterpolationFactor interpolationFactor) {
			factor = interpolationFactor == InterpolationFactor.interpolate_by_5 ? 5 : 2;
			double[] taps = LowPass(factor == 5 ? 111 : 61, 0.5 / factor, factor);
			lines = new[] { new DelayLine(taps), new DelayLine(taps) };
		}

		protected override Resampler Next { get { return SubResampler; } }

		protected override void Filter(int channel, double value, Resampler first) {
			for(int p = 0; p < factor; p++) {
				lines[channel].Push(p == 0 ? value : 0);
				Emit(channel, lines[channel].Output(), first);
			}
		}
	}

	/// <summary>
	/// Lowers the rate by 2 or 10: an anti-alias low-pass FIR of gain 1, of which every 2nd or
	/// 10th output is kept.
	/// </summary>
	public class Decimator : Resampler {
		public Decimator SubResampler;

		private readonly int factor;
		private readonly DelayLine[] lines;
		private readonly int[] phase = new int[2];

		public Decimator(DecimationFactor decimationFactor) {
			bool byTen = decimationFactor == DecimationFactor.decimate_10_fine || decimationFactor == DecimationFactor.decimate_10_coarse;
			bool fine = decimationFactor == DecimationFactor.decimate_2_fine || decimationFactor == DecimationFactor.decimate_10_fine;
			factor = byTen ? 10 : 2;
			int taps = byTen ? (fine ? 101 : 41) : (fine ? 31 : 11);
			double[] h = LowPass(taps, 0.4 / factor, 1);
			lines = new[] { new DelayLine(h), new DelayLine(h) };
		}

		protected override Resampler Next { get { return SubResampler; } }

		protected override void Filter(int channel, double value, Resampler first) {
			lines[channel].Push(value);
			if(++phase[channel] == factor) {
				phase[channel] = 0;
				Emit(channel, lines[channel].Output(), first);
			}
		}
	}
}
