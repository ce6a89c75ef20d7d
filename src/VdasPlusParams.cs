using System.Collections.Generic;
using System.Drawing;

namespace ELNODOR.VDAS.VdasPlus {
	/// <summary>
	/// Everything the resampler and the renderer read to acquire and draw. The defaults draw at
	/// once: both channels in volts at 1 V a division, 1000 samples a screen, no pre-trigger,
	/// continuous mode with no trigger source, on the 5 ms timebase.
	/// </summary>
	public class VdasPlusParams {
		public enum ScopeMode { Continuous, Auto, SingleShot }

		private readonly Channel channelA;
		private readonly Channel channelB;
		private readonly DisplayParams display = new DisplayParams();
		private readonly SamplingParams sampling = new SamplingParams();
		private readonly Trigger trigger = new Trigger();
		private readonly PostProcessorList postProcessors;
		private readonly TraceList<ReferenceTraceParams> referenceTraces = new TraceList<ReferenceTraceParams>();

		/// <summary>noForm is true when there is no window to draw in.</summary>
		public VdasPlusParams(CircularArray<double> chA, CircularArray<double> chB, bool noForm) {
			channelA = new Channel(chA, "A", true, Color.Yellow);
			channelB = new Channel(chB, "B", false, Color.Cyan);
			postProcessors = new PostProcessorList(sampling);
		}

		public Channel ChannelA { get { return channelA; } }
		public Channel ChannelB { get { return channelB; } }
		public DisplayParams Display { get { return display; } }
		public SamplingParams Sampling { get { return sampling; } }
		public Trigger Trigger { get { return trigger; } }
		public ScopeMode Mode { get; set; }

		/// <summary>How long, in seconds, a single shot captures after its trigger.</summary>
		public double SingleShotDuration { get; set; }

		public bool DisplayLastCompleteCycleWhenStopped { get; set; }

		public PostProcessorList PostProcessors { get { return postProcessors; } }
		public TraceList<ReferenceTraceParams> ReferenceTraces { get { return referenceTraces; } }

		/// <summary>Clears the reading under the mouse of every post processor and reference
		/// trace; the renderer clears the channels' itself.</summary>
		public void MouseOutside() {
			lock(postProcessors.SyncObj)
				foreach(PostProcessParams pp in postProcessors) pp.CursorY = float.MaxValue;
			lock(referenceTraces.SyncObj)
				foreach(ReferenceTraceParams rt in referenceTraces) rt.CursorY = float.MaxValue;
		}
	}

	public class DisplayParams {
		public int SamplePerScreen = 1000;
		public int PreTriggerSamples;
	}

	public class SamplingParams {
		public enum SampleEvent { Timebase, Digital }

		/// <summary>In the order of the resampler's timebase switch.</summary>
		public enum Timebase { us500, ms1, ms5, ms10, ms20, ms50, ms100, ms200, ms500, s1, s2, s5, s10, s20, s50, s100 }

		public static class TimebaseValues {
			public const Timebase milliSec1 = Timebase.ms1;
		}

		public SampleEvent SampleTrigger = SampleEvent.Timebase;
		public Timebase SampleTimebase = Timebase.ms5;

		/// <summary>Seconds between processed samples, set by the caller.</summary>
		public double SampleInterval = 0.001;
	}

	public class Trigger {
		public enum TriggerSource { None, LevelA, LevelB, DigitalTrigger }

		public TriggerSource TriggerSrc = TriggerSource.None;
		public Edge TriggerEdge = Edge.Rising;
	}

	/// <summary>A list of traces that callers lock through SyncObj.</summary>
	public class TraceList<T> : List<T> {
		public readonly object SyncObj = new object();
	}

	public class PostProcessorList : TraceList<PostProcessParams> {
		private readonly SamplingParams sampling;

		internal PostProcessorList(SamplingParams sampling) {
			this.sampling = sampling;
		}

		public void StartThreads() {
			lock(SyncObj)
				foreach(PostProcessParams pp in this) pp.StartThread(sampling.SampleInterval);
		}

		public void KillThreads() {
			lock(SyncObj)
				foreach(PostProcessParams pp in this) pp.KillThread();
		}
	}
}
