/*
 * Checks traces other than the raw channels by feeding samples and reading the painted bitmap. It
 * covers a stored reference trace with its own scale and cursor reading, two post-processors fed
 * from channels A and B, a polynomial fitted curve on channel B, and the persistence display. The
 * post-processor test also compares their outputs with the ramp and the clean sine they were
 * computed from.
 */
using System;
using System.Drawing;
using System.Linq;
using Xunit;

namespace ELNODOR.VDAS.VdasPlus.Tests {
	public class TraceTests {
		[Fact]
		public void ReferenceTrace_DrawnOnItsOwnScale_ReadsUnderTheMouse_HiddenOnceRemoved() {
			using(BitmapScope scope = new BitmapScope(p => { })) {
				Feed.Samples(scope.Data, 0, 1000, n => Feed.Sine(n, 250), n => 100);
				Feed.WaitFor(() => scope.Data.plChA.ValueCount == 1000);
				// A stored copy of channel A's values, as the user keeps it.
				CircularArray<double> stored = new CircularArray<double>(1000);
				for(int n = 0; n < 1000; n++) stored.Add(scope.Data.plChA[n]);
				ReferenceTraceParams reference = new ReferenceTraceParams(stored) { Color = Color.Magenta, ValuePerVerticalDiv = 2, YOffset = 2 };
				lock(scope.Data.Parameters.ReferenceTraces.SyncObj)
					scope.Data.Parameters.ReferenceTraces.Add(reference);

				scope.Renderer.MouseMoved((int)scope.Pixel(400, 0, 1).X);
				Bitmap frame = scope.Frame();
				scope.AssertTrace(frame, i => stored[i] + 2, 999, 2, Color.Magenta);
				// The copy reads what channel A reads under the mouse, at the first column too.
				Assert.Equal(scope.Data.Parameters.ChannelA.CursorY, reference.CursorY, 4);
				scope.Renderer.MouseMoved((int)Math.Round(scope.Pixel(0, 0, 1).X));
				scope.Frame();
				Assert.Equal(0, scope.Renderer.MouseIndexX);
				Assert.Equal((float)stored[0], reference.CursorY, 4);

				reference.Removed = true;
				Assert.Equal(0, BitmapScope.CountNear(scope.Frame(), Color.Magenta));
			}
		}

		[Fact]
		public void PostProcessors_FillAlignedOutput_DrawnLiveAndStopped() {
			// A fixed seed makes the noise on channel B the same on every run.
			Random random = new Random(1);
			PostProcessParams slope = null, smooth = null;
			using(BitmapScope scope = new BitmapScope(p => {
				p.Trigger.TriggerSrc = Trigger.TriggerSource.LevelB;
				p.ChannelB.LevelThreshold = Feed.Volts(Feed.Mid);
				p.Sampling.SampleInterval = 0.001;
				slope = new PostProcessParams(p.ChannelA, 11, 1, 2) { Color = Color.Magenta };
				smooth = new PostProcessParams(p.ChannelB, 25, 0, 2) { Color = Color.Lime };
				p.PostProcessors.Add(slope);
				p.PostProcessors.Add(smooth);
			})) {
				Feed.Samples(scope.Data, 0, 3000, n => 500 + n, n => Feed.Sine(n, 250) + random.Next(-150, 150));
				// The wait asks for at least 2990 and 2980 outputs rather than 3000, and the later
				// checks stay within those counts.
				Feed.WaitFor(() => slope.OutputArray.ValueCount >= 2990 && smooth.OutputArray.ValueCount >= 2980);

				// One count a millisecond is 10.52 / 4095 V a millisecond.
				Assert.Equal(10.52 / 4095 / 0.001, slope.OutputArray[1500], 6);
				Func<int, double> clean = n => Feed.Volts(Feed.Sine(n, 250));
				// Averages the absolute error from the clean sine over samples 100 to 2899, once
				// for the raw channel and once for the smoothed output.
				double noisy = Enumerable.Range(100, 2800).Average(n => Math.Abs(scope.Data.plChB[n] - clean(n)));
				double smoothed = Enumerable.Range(100, 2800).Average(n => Math.Abs(smooth.OutputArray[n] - clean(n)));
				Assert.True(smoothed < noisy / 3, "smoothed " + smoothed + " noisy " + noisy);

				scope.Data.AcquiringData = true;
				Bitmap frame = scope.Frame();
				int x = scope.Renderer.ScrollPoint;
				scope.AssertTrace(frame, i => smooth.OutputArray[x + i], Math.Min(1000, 2980 - x), 1, Color.Lime);
				// The newest sweep is partial; past the end of its traces they read nothing.
				Assert.True(2980 - x < 990, "sweep from " + x + " fills the screen");
				scope.Renderer.MouseMoved((int)scope.Pixel(10, 0, 1).X);
				scope.Frame();
				Assert.Equal((float)smooth.OutputArray[x + scope.Renderer.MouseIndexX], smooth.CursorY, 4);
				// Column 995 lies past 2980 − x, the end of the outputs in this sweep, so both
				// readings are float.MaxValue.
				scope.Renderer.MouseMoved((int)scope.Pixel(995, 0, 1).X);
				scope.Frame();
				Assert.Equal(float.MaxValue, smooth.CursorY);
				Assert.Equal(float.MaxValue, slope.CursorY);
				// The mouse leaves, so no cursor line covers the traces checked below.
				scope.Renderer.MouseMoved(-1);

				scope.Data.AcquiringData = false;
				// Stopped and scrolled to 200, the 1000 columns reach sample 1199, within both
				// outputs.
				scope.Renderer.GraphScrolled(200);
				frame = scope.Frame();
				scope.AssertTrace(frame, i => slope.OutputArray[200 + i], 1000, 1, Color.Magenta);
				scope.AssertTrace(frame, i => smooth.OutputArray[200 + i], 1000, 1, Color.Lime);
			}
		}

		[Fact]
		public void FittedCurve_ShownInTheStoppedView() {
			using(BitmapScope scope = new BitmapScope(p => {
				p.Sampling.SampleInterval = 0.001;
				p.ChannelB.FitType = TraceParams.FitTypes.Polynomial;
				p.ChannelB.FitCoefficients = new[] { 2.0, 3.0 };
			})) {
				Feed.Samples(scope.Data, 0, 1000, n => Feed.Sine(n, 200), n => 200);
				Feed.WaitFor(() => scope.Data.plChB.ValueCount == 1000);
				Bitmap frame = scope.Frame();
				// With coefficients {2, 3} and 1 ms samples, column i is expected at 2 + 3t with t
				// = 0.001 i seconds. The curve rises from 2 to about 5 across the screen.
				scope.AssertTrace(frame, i => 2 + 3 * 0.001 * i, 1000, 1, scope.Data.Parameters.ChannelB.FittedCurveColor(0));
			}
		}

		[Fact]
		public void Persistence_AcquiringFillsTheBins_PaintsGradientPoints() {
			using(BitmapScope scope = new BitmapScope(p => {
				p.Trigger.TriggerSrc = Trigger.TriggerSource.LevelA;
				// The threshold is Volts(1000) = 10.52 × 1000 / 4095 ≈ 2.569 V. On the scale
				// checked below, 64 + 64 × 2.569 / 5 ≈ 96.9, so the crossings fall in row 96 of
				// the 128 that ten 12.8-unit divisions span.
				p.ChannelA.LevelThreshold = Feed.Volts(1000);
			}, r => r.TraceDisplyMode = Render.DisplayMode.Persistence)) {
				scope.Data.AcquiringData = true;
				// The signal 1000 − 800 cos(2πn/200) is lowest at n = 0 and crosses 1000 counts
				// rising at n = 50, 250 and every 200 samples after that.
				Feed.Samples(scope.Data, 0, 5000, n => 1000 - (int)(800 * Math.Cos(2 * Math.PI * n / 200)), n => 0);
				Feed.WaitFor(() => scope.Data.plChA.ValueCount == 5000);
				// Sweeps start at rises more than a screen apart: 1050, 2250, 3450 and 4650, all in
				// phase, so each column's bin is hit by every sweep and takes the gradient's top colour.
				scope.AssertTrace(scope.Frame(), i => (int)(64 * (scope.Data.plChA[1050 + i] / 5) + 64), 1000, 12.8, Color.Red);
			}
		}
	}
}
