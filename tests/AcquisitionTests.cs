/*
 * Tests that run VdasPlusData on its own threads. Each test feeds raw samples through Feed and
 * waits until the processed arrays plChA and plChB hold the expected count. It then checks the
 * decoded values, the resampled amplitude or the trigger marks that RequestData returns as sync
 * indexes. With stops the threads and disposes the data even when an assertion fails. Two tests
 * change the static BUFFER_CAPACITY and put it back in a finally block, since the value outlives
 * the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ELNODOR.VDAS.VdasPlus.Tests {
	public class AcquisitionTests {
		/// <summary>Runs body on a VdasPlusData set up by configure, stopping its threads after,
		/// as a caller does before Dispose.</summary>
		internal static void With(Action<VdasPlusParams> configure, Action<VdasPlusData> body, Form form = null) {
			VdasPlusData data = new VdasPlusData(form);
			try {
				configure(data.Parameters);
				data.RestartThreads();
				body(data);
			}
			finally {
				data.StopThreads();
				data.Dispose();
			}
		}

		/// <summary>
		/// Before the ring wraps, slots 0 to NextValueIndex hold every value; channel B's copy is
		/// dropped.
		/// </summary>
		static double[] ReadA(VdasPlusData data, out int[] syncIndexes) {
			data.RequestData(0, data.plChA.NextValueIndex, out double[] a, out double[] b, out syncIndexes);
			return a;
		}

		[Fact]
		public void Acquire_DecodesVoltsAndPercent_RestartEmpties() {
			With(p => { }, data => {
				Feed.Samples(data, 0, 10, n => 2048, n => 4095);
				Feed.WaitFor(() => data.plChB.ValueCount == 10);
				// A precision of 3 means the values must agree after rounding to three decimals.
				Assert.Equal(5.261, data.plChA[9], 3);
				Assert.Equal(10.52, data.plChB[9], 3);

				data.Parameters.ChannelA.Units.DisplayVolts = false;
				data.Parameters.ChannelA.Units.OffsetV = 0.26;
				data.Parameters.ChannelA.Units.Multiplier = 20;
				Feed.Samples(data, 0, 10, n => 2048, n => 0);
				Feed.WaitFor(() => data.plChA.ValueCount == 20);
				// Percent is (5.261 - 0.26) * 20 = 100.02, checked to one decimal; slot 19 holds
				// the last value of the second batch, the first one fed after the units changed.
				Assert.Equal((5.261 - 0.26) * 20, data.plChA[19], 1);

				data.RestartThreads();
				// RestartThreads also empties both processed arrays.
				Assert.True(data.plChA.IsEmpty() && data.plChB.IsEmpty());
			});
		}

		[Theory]
		[InlineData(SamplingParams.Timebase.ms5, 1, 1)]
		[InlineData(SamplingParams.Timebase.ms1, 5, 1)]
		[InlineData(SamplingParams.Timebase.us500, 10, 1)]
		[InlineData(SamplingParams.Timebase.ms10, 1, 2)]
		[InlineData(SamplingParams.Timebase.ms100, 1, 20)]
		public void Acquire_ResamplesForTimebase_KeepsSineAmplitude(SamplingParams.Timebase timebase, int up, int down) {
			With(p => p.Sampling.SampleTimebase = timebase, data => {
				Feed.Samples(data, 0, 2000, n => Feed.Sine(n, 1000), n => Feed.Sine(n, 400));
				// The count scales by up / down: ms10 gives 2000 * 1 / 2 = 1000 values, and us500
				// gives 2000 * 10 / 1 = 20000.
				int expected = 2000 * up / down;
				Feed.WaitFor(() => data.plChA.ValueCount == expected && data.plChB.ValueCount == expected);

				// The second half is past every filter's start-up.
				double[] a = Enumerable.Range(expected / 2, expected / 2).Select(i => data.plChA[i]).ToArray();
				// Whatever the timebase, the maximum and minimum must lie within 0.05 of
				// Feed.Volts(3048) and Feed.Volts(1048).
				Assert.InRange(a.Max(), Feed.Volts(3048) - 0.05, Feed.Volts(3048) + 0.05);
				Assert.InRange(a.Min(), Feed.Volts(1048) - 0.05, Feed.Volts(1048) + 0.05);
			});
		}

		[Theory]
		[InlineData(Trigger.TriggerSource.LevelA, Edge.Rising)]
		[InlineData(Trigger.TriggerSource.LevelA, Edge.Falling)]
		[InlineData(Trigger.TriggerSource.LevelB, Edge.Rising)]
		public void Trigger_LevelCrossingsLandInSyncIndexes(Trigger.TriggerSource source, Edge edge) {
			// One level serves both channels; only the source channel carries a sine, and the
			// other stays at raw 100.
			double level = Feed.Volts(Feed.Mid);
			With(p => {
				p.Trigger.TriggerSrc = source;
				p.Trigger.TriggerEdge = edge;
				p.ChannelA.LevelThreshold = level;
				p.ChannelB.LevelThreshold = level;
			}, data => {
				bool onA = source == Trigger.TriggerSource.LevelA;
				Feed.Samples(data, 0, 1000, n => onA ? Feed.Sine(n, 200) : 100, n => onA ? 100 : Feed.Sine(n, 250));
				Feed.WaitFor(() => data.plChB.ValueCount == 1000);

				data.RequestData(0, 1000, out double[] a, out double[] b, out int[] sync);
				double[] v = onA ? a : b;
				// The scan starts at slot 1 and stops one short of the newest value.
				List<int> crossings = new List<int>();
				for(int j = 2; j < 999; j++) {
					bool rising = v[j - 1] < level && v[j] >= level;
					bool falling = v[j - 1] >= level && v[j] < level;
					if(edge == Edge.Rising ? rising : falling) crossings.Add(j);
				}
				// The sines fed in give 5 crossings on A and 4 rises on B; sync must equal the
				// scanned list exactly, in order.
				Assert.Equal(onA ? 5 : 4, crossings.Count);
				Assert.Equal(crossings, sync);
			});
		}

		[Fact]
		public void Trigger_AutoModeFindsTheLevelWhenNoneIsSet() {
			With(p => {
				p.Mode = VdasPlusParams.ScopeMode.Auto;
				p.Trigger.TriggerSrc = Trigger.TriggerSource.LevelA;
			}, data => {
				Feed.Samples(data, 0, 3000, n => Feed.Sine(n, 200), n => 0);
				Feed.WaitFor(() => data.plChA.ValueCount == 3000);

				// Auto mode with LevelA as the source and no LevelThreshold set.
				double[] a = ReadA(data, out int[] sync);
				// No value lies below the starting level of 0, so the first screen ends in a
				// mark of its own; from then on the level is the middle of the peaks and troughs.
				Assert.Equal(999, sync[0]);
				int[] after = sync.Skip(1).ToArray();
				// Ten marks follow the first one.
				Assert.Equal(10, after.Length);
				double mid = Feed.Volts(Feed.Mid);
				foreach(int s in after) {
					// A margin of 0.05 on either side of mid allows the level found to differ a
					// little from exact mid.
					Assert.True(a[s - 1] < mid + 0.05 && a[s] >= mid - 0.05, "trigger at " + s + " is not a mid-level rise");
				}
			});
		}

		[Fact]
		public void Trigger_ModeChangedToAutoWhileRunning_KeepsAcquiring() {
			With(p => p.Trigger.TriggerSrc = Trigger.TriggerSource.LevelA, data => {
				Feed.Samples(data, 0, 1000, n => Feed.Sine(n, 200), n => 0);
				Feed.WaitFor(() => data.plChA.ValueCount == 1000);
				// There is no assertion here: the test passes when the count still reaches 3000
				// after Mode turns to Auto mid-run.
				data.Parameters.Mode = VdasPlusParams.ScopeMode.Auto;
				Feed.Samples(data, 1000, 2000, n => Feed.Sine(n, 200), n => 0);
				Feed.WaitFor(() => data.plChA.ValueCount == 3000);
			});
		}

		[Fact]
		public void Trigger_DigitalFlagMarksItsSample() {
			With(p => p.Trigger.TriggerSrc = Trigger.TriggerSource.DigitalTrigger, data => {
				// Two raw samples carry bit 0x8000 on a value of 1000; all the others are 2000.
				Feed.Samples(data, 0, 1000, n => n == 250 || n == 750 ? 0x8000 | 1000 : 2000, n => 0);
				Feed.WaitFor(() => data.plChA.ValueCount == 1000);

				double[] a = ReadA(data, out int[] sync);
				Assert.Equal(new[] { 250, 750 }, sync);
				// a[250] decodes to Volts(1000), so the flag bit does not reach the value.
				Assert.Equal(Feed.Volts(1000), a[250], 6);
			});
		}

		[Fact]
		public void Trigger_ContinuousModeMarksOnePointAScreen() {
			With(p => p.Display.SamplePerScreen = 1000, data => {
				Feed.Samples(data, 0, 3500, n => 2000, n => 2000);
				Feed.WaitFor(() => data.plChA.ValueCount == 3500);

				ReadA(data, out int[] sync);
				// There are three marks, one at the end of each full 1000-value screen; the half
				// screen from 3000 to 3499 gives none.
				Assert.Equal(new[] { 999, 1999, 2999 }, sync);
			});
		}

		[Fact]
		public void Dispose_StopsBothThreads_LaterChannelChangesAreIgnored() {
			using(Form form = new Form()) {
				// The data is built directly rather than through With, because the test calls
				// Dispose itself with no StopThreads first.
				VdasPlusData data = new VdasPlusData(form);
				Feed.Samples(data, 0, 100, n => 2000, n => 2000);
				Feed.WaitFor(() => data.plChA.ValueCount == 100);
				data.Dispose();
				foreach(string name in new[] { "resampleThread", "graphRenderThread" }) {
					// The private fields are read by name through reflection, so renaming them
					// breaks this test; each thread gets five seconds to end.
					Thread thread = (Thread)typeof(VdasPlusData).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(data);
					Assert.True(thread.Join(5000), name + " still runs");
				}
				// Setting a property after Dispose must not throw, or the test fails.
				data.Parameters.ChannelA.YOffset = 1;
			}
		}

		[Fact]
		public void SingleShot_CapturedAfterDuration_BuffersFullNearCapacity() {
			int saved = VdasPlusData.BUFFER_CAPACITY;
			// BUFFER_CAPACITY is static; it is set before With creates the data and is restored in
			// finally so later tests see the saved value.
			VdasPlusData.BUFFER_CAPACITY = 3000;
			try {
				using(Form form = new Form())
				With(p => {
					p.Mode = VdasPlusParams.ScopeMode.SingleShot;
					p.Trigger.TriggerSrc = Trigger.TriggerSource.LevelA;
					p.ChannelA.LevelThreshold = Feed.Volts(Feed.Mid);
					p.Sampling.SampleInterval = 0.001;
					p.SingleShotDuration = 0.5;
				}, data => {
					int captured = 0, full = 0;
					data.SingleShotCaptured += (s, e) => captured++;
					data.BuffersFull += (s, e) => full++;

					// The first rise is at sample 50; 0.5 s at 1 ms a sample ends at 550.
					Feed.Samples(data, 0, 500, n => Feed.Sine(n, 200), n => 0);
					Feed.WaitFor(() => data.plChA.ValueCount == 500);
					Assert.Equal(0, captured);
					Feed.Samples(data, 500, 500, n => Feed.Sine(n, 200), n => 0);
					Feed.WaitFor(() => data.plChA.ValueCount == 1000);
					// The trigger at 50 plus 0.5 s at 1 ms, which is 500 samples, ends at 550,
					// inside the second batch, so captured turns to 1 there and stays at 1
					// afterwards.
					Assert.Equal(1, captured);

					// BuffersFull comes once more than capacity - 1000 values follow the trigger.
					Feed.Samples(data, 1000, 1000, n => Feed.Sine(n, 200), n => 0);
					Feed.WaitFor(() => data.plChA.ValueCount == 2000);
					// With capacity 3000, more than 3000 - 1000 = 2000 values must follow the
					// trigger at 50: 2000 values leave 1949 after it, and 2100 values leave 2049.
					Assert.Equal(0, full);
					Feed.Samples(data, 2000, 100, n => Feed.Sine(n, 200), n => 0);
					Feed.WaitFor(() => data.plChA.ValueCount == 2100);
					data.RawDataUpdated();
					Assert.True(full > 0);
					Assert.Equal(1, captured);
				}, form);
			}
			finally {
				VdasPlusData.BUFFER_CAPACITY = saved;
			}
		}

		[Fact]
		public void ReadBack_AcrossTheWrap_InOrderWithTriggers() {
			int saved = VdasPlusData.BUFFER_CAPACITY;
			// A capacity of 1000 makes the 1500 values fed below wrap the ring once.
			VdasPlusData.BUFFER_CAPACITY = 1000;
			try {
				With(p => p.Display.SamplePerScreen = 400, data => {
					Feed.Samples(data, 0, 600, n => n, n => 4095 - n);
					Feed.WaitFor(() => data.plChA.ValueCount == 600);
					data.RequestData(0, 500, out double[] a, out double[] b, out int[] sync);
					// The first mark is at 399, one screen of 400 into the data, and comes back as
					// 399 because fromIndex is 0.
					Assert.Equal(new[] { 399 }, sync);

					Feed.Samples(data, 600, 900, n => n, n => 4095 - n);
					// 1500 values in a 1000-slot ring leave NextValueIndex at 1500 % 1000 = 500,
					// and slot 500 then holds the oldest value, sample 500.
					Feed.WaitFor(() => data.plChA.HasWrapped && data.plChA.NextValueIndex == 500);
					// Sync indexes come back relative to fromIndex: 799 - 500 = 299 and 1199 - 500
					// = 699.
					data.RequestData(500, 300, out a, out b, out sync);
					// Going from slot 500 round to slot 300 covers 1000 - 200 = 800 values: slots
					// 500 to 999 hold samples 500 to 999 and slots 0 to 299 hold samples 1000 to
					// 1299, hence Volts(500 + k).
					Assert.Equal(800, a.Length);
					for(int k = 0; k < a.Length; k++) {
						Assert.Equal(Feed.Volts(500 + k), a[k], 9);
						Assert.Equal(Feed.Volts(4095 - 500 - k), b[k], 9);
					}
					// Marks every 400 values: 799 and 1199, which sits in slot 199.
					Assert.Equal(new[] { 299, 699 }, sync);
				});
			}
			finally {
				VdasPlusData.BUFFER_CAPACITY = saved;
			}
		}
	}
}
