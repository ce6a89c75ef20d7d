/*
 * Buffers raw 12-bit samples for two channels, turns them into display-ready values on a
 * background thread, and works out the sample positions where each screen sweep should start.
 * Callers push integers with AddRawChA/AddRawChB and then call RawDataUpdated, which wakes the
 * resample thread and restarts a silence timer. The resample thread drains both FIFO buffers,
 * decodes and scales the samples, and runs them through a resampling pipeline chosen by timebase
 * that writes into plChA and plChB. Along the way it enqueues trigger positions into a queue that
 * RequestData drains under a lock. When a form is given, a Render object and its own drawing
 * thread share the same trigger queue and circular arrays.
 */
using System;
using System.Collections.Generic;

using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace ELNODOR.VDAS.VdasPlus
{
	public class VdasPlusData : IDisposable
	{
		/// <summary>
		/// Size of each post-processed circular array; RequestData also uses it to unwrap trigger
		/// positions when a requested range wraps past the end.
		/// </summary>
		public static int BUFFER_CAPACITY = 1500000;	//the absolute maximum possible number of points that must potentially fit on the screen)
														//That is, the maximum sample rate
														//Times the maximum duration of data that the screen shows at one time

		bool usingVDASPlus;
		/// <summary>
		/// Set true only once both threads have been started, and cleared first in StopThreads, so
		/// AddRaw calls and RawDataUpdated are ignored while the threads are not running.
		/// </summary>
		bool threadsRunning;

		VdasPlusParams parameters;

		//Render
		Thread graphRenderThread;
		/// <summary>
		/// Raw integer samples waiting to be decoded; filled by the caller's thread and drained by
		/// the resample thread.
		/// </summary>
		FIFOBuffer<int> rawDataChA;
		FIFOBuffer<int> rawDataChB;
		public CircularArray<double> plChA;	//this is the final, post-processed data for channel A only
		public CircularArray<double> plChB;	//this is the final, post-processed data for channel B only

		//Resample
		Thread resampleThread;
		/// <summary>
		/// Wakes the resample thread when new raw data arrives or when a stop is requested.
		/// </summary>
		AutoResetEvent rawDataUpdatedEvent = new AutoResetEvent(false);
		bool stopResampleThread;
		Form formCtrl;
		Render renderer;
		/// <summary>
		/// Level-trigger state is kept in fields so it carries over from one pass of the resample
		/// loop to the next.
		/// </summary>
		bool levelTriggerRising = true;
		bool levelTriggerLastValLess = true;
		VdasChannel levelTriggerChannel;
		/// <summary>
		/// Threshold in display units that a sample must cross to count as a level-trigger edge.
		/// </summary>
		double levelTriggerVal;
		/// <summary>
		/// Position in the trigger channel's circular array up to which samples have already been
		/// scanned for edges.
		/// </summary>
		int levelTriggerLastIndex;
		/// <summary>
		/// Shared with the renderer and with RequestData; every access is made under a lock on the
		/// queue itself.
		/// </summary>
		TQQueue<int> triggerIndexQueue;

		/// <summary>
		/// Fires every 100 ms after data stops arriving so the graph keeps being redrawn for a
		/// short while.
		/// </summary>
		System.Timers.Timer dataRxTimeoutTimer;

		int dataRxTimeoutCount;

		public bool UsingVDASPlus {
			get { return usingVDASPlus; }
			set { usingVDASPlus = value; }
		}

		//These two films are true when the controller reports that the data we are receiving is from that channel
		//If both these feilds are flase, then the array of data from the controller is of length 1 or 2 and contains
		//two data points for the channel in question
		bool reportContainsChA = true;
		/// <summary>
		/// When a flag is false, the resample loop neither waits on nor drains that channel's
		/// buffer.
		/// </summary>
		bool reportContainsChB = true;

		/// <summary>
		/// Builds an instance with no form, so no renderer and no drawing thread are created.
		/// </summary>
		public VdasPlusData()
			: this ( null )
		{
		}

		/// <summary>
		/// Allocates both circular arrays, builds the parameters around them and starts the
		/// threads, so the object is already running when the constructor returns.
		/// </summary>
		public VdasPlusData ( Form form )
		{
			plChA = new CircularArray<double>(BUFFER_CAPACITY);
			plChB = new CircularArray<double>(BUFFER_CAPACITY);
			// With a null form, the renderer stays null and every renderer call in this class is
			// skipped.
			formCtrl = form;	//this comes in null for many cases (e.g. editGraph uses this data object but has no form of its own to call back to.
			parameters = new VdasPlusParams(plChA, plChB, form == null);
			if ( formCtrl != null )
				renderer = new Render(parameters);

			StartThreads();
		}

		/// <summary>
		/// The parameters object that the resample loop rereads on every pass, so changes made here
		/// take effect while the thread runs.
		/// </summary>
		public VdasPlusParams Parameters {
			get { return parameters; }
		}

		public Render Renderer {
			get { return renderer; }
		}

		/// <summary>
		/// Reports false and ignores writes when there is no renderer.
		/// </summary>
		public bool AcquiringData {
			get {
				if ( renderer != null )
					return renderer.AcquiringData;
				return false;
			}
			set {
				if ( renderer != null )
					renderer.AcquiringData = value;
			}
		}

		/// <summary>
		/// Gives the threads fresh buffers and a fresh trigger queue each time, so data from a
		/// previous run cannot leak into the next one.
		/// </summary>
		public void StartThreads ()
		{
			rawDataChA = new FIFOBuffer<int>(4096);	//Let the user treat it as a FIFO queue, where he can remove 2-bytes at a time
			rawDataChB = new FIFOBuffer<int>(4096);	//Let the user treat it as a FIFO queue, where he can remove 2-bytes at a time
			plChA.Clear(true);	//True indicates that we want the CircularArray to create a newarray to start with
			plChB.Clear(true);	//True indicates that we want the CircularArray to create a newarray to start with
			// Clears any pending signal so the new resample thread starts by waiting for real
			// data.
			rawDataUpdatedEvent.Reset();			//for the thread to reset the event, so it will block
			triggerIndexQueue = new TQQueue<int>(2048);
			if ( renderer != null ) {
				// The renderer must hold the same queue instance that the resample thread fills.
				renderer.TriggerIndexQueue = triggerIndexQueue;
			}

			stopResampleThread = false;
			// The post-processors are started before the resampler, which feeds them.
			parameters.PostProcessors.StartThreads();
			resampleThread = new Thread(new ThreadStart(ResampleAction));
			resampleThread.Name = "Resampler";
			if ( formCtrl != null ) {
				graphRenderThread = new Thread(new ThreadStart(renderer.GraphRenderTask));
				graphRenderThread.Name = "GraphRender";
			}
			resampleThread.Start();
			if ( formCtrl != null )
				graphRenderThread.Start();

			// Set last, so raw data is accepted only after both threads are running.
			threadsRunning = true;
		}

		public void SignalThreadsThatDataStopped ()
		{
		}

		/// <summary>
		/// Clears threadsRunning first, so new raw data is rejected, then keeps repeating the stop
		/// requests until both threads have ended. The repeats are needed because one Set on an
		/// AutoResetEvent wakes only a single wait, and the thread may block again before it sees
		/// the flag.
		/// </summary>
		public void StopThreads ()
		{
			if ( threadsRunning ) {
				threadsRunning = false;
				if ( renderer != null )
					renderer.StopGraphThread();
				StopResampleThread();

				// Yielding with Sleep(0) lets the worker threads run and reach their exit checks.
				while ( (graphRenderThread != null && graphRenderThread.IsAlive) || resampleThread.IsAlive ) {
					if ( renderer != null )
						renderer.StopGraphThread();
					StopResampleThread();
					Thread.Sleep(0);
				}
				// Post-processors are stopped only after the resampler that feeds them has ended.
				parameters.PostProcessors.KillThreads();
			}
		}

		//Fully restart the threads - trash buffers and reinit them
		public void RestartThreads ()
		{
			StopThreads();
			StartThreads();
		}

		/// <summary>
		/// Sets the flag before signalling, so that when the thread wakes it sees the stop request
		/// and breaks out of its loop.
		/// </summary>
		public void StopResampleThread ()
		{
			stopResampleThread = true;
			rawDataUpdatedEvent.Set();
		}

		/// <summary>
		/// Busy-waits for the resample thread to end, reissuing the stop request on each pass.
		/// </summary>
		public void WaitForResampleThreadToStop ()
		{
			while ( resampleThread.IsAlive ) {
				StopResampleThread();
				Thread.Sleep(0);
			}
		}

		/// <summary>
		/// Called on every data arrival. It creates the timer on first use, re-enables it if it had
		/// run out, and otherwise reassigns Interval, which restarts the 100 ms countdown.
		/// Resetting the tick count gives another ten ticks of redraw after the last data arrives.
		/// </summary>
		void DataRxTimeoutReset ()
		{
			if ( dataRxTimeoutTimer == null ) {
				dataRxTimeoutTimer = new System.Timers.Timer(100);
				dataRxTimeoutTimer.AutoReset = true;
				dataRxTimeoutTimer.Elapsed += new System.Timers.ElapsedEventHandler(dataRxTimeoutTimer_Elapsed);
				dataRxTimeoutTimer.Enabled = true;
			}
			else if ( !dataRxTimeoutTimer.Enabled ) {
				dataRxTimeoutTimer.Interval = 100;
				dataRxTimeoutTimer.Enabled = true;
			}
			else {
				dataRxTimeoutTimer.Interval = 100;
			}
			dataRxTimeoutCount = 0;
		}

		/// <summary>
		/// Each tick forces a redraw. On the tenth tick without new data (about one second) the
		/// timer disables itself until RawDataUpdated starts it again.
		/// </summary>
		void dataRxTimeoutTimer_Elapsed ( object sender, System.Timers.ElapsedEventArgs e )
		{
			dataRxTimeoutCount++;
			if ( dataRxTimeoutCount == 10 ) {
				if ( dataRxTimeoutTimer != null )
					dataRxTimeoutTimer.Enabled = false;
			}
			if ( renderer != null )
				renderer.MustReRender();
		}

		//destA will contain 'postTriggerSamples' number of samples from the circular list
		//this data will be in the range begin-start+stop
		public void RequestData ( int fromIndex, int toIndex, out double[] destA, out double[] destB, out int[] syncIndexes )
		{
			// Both channels are read over the same index range, so their samples line up position
			// for position.
			destA = plChA.RequestData(fromIndex, toIndex);
			destB = plChB.RequestData(fromIndex, toIndex);

			// The range wraps past the end of the circular array when toIndex is below fromIndex.
			bool clockwise = false;
			if ( toIndex < fromIndex )
				clockwise = true;

			int triggerIndex;
			List<int> triggerIndecies = new List<int>();
			// Drains queued trigger positions in order and turns each one into an offset from
			// fromIndex. Positions before the requested range are dropped, while the first one
			// past it stops the scan and stays queued for a later request.
			lock ( triggerIndexQueue ) {
				while ( triggerIndexQueue.Count != 0 ) {
					triggerIndex = triggerIndexQueue.Peek();
					if ( clockwise ) {
						// Wrapped range, for example fromIndex 1499000 and toIndex 500 with
						// capacity 1500000: trigger 1499500 becomes 500 and trigger 200 becomes
						// 200 + 1000 = 1200.
						if ( triggerIndex >= fromIndex )
							triggerIndecies.Add(triggerIndex - fromIndex);
						else if ( triggerIndex < toIndex )
							triggerIndecies.Add(triggerIndex + (BUFFER_CAPACITY - fromIndex));
						else
							break;
					}
					else {
						// Unwrapped range, for example from 100 to 400: trigger 450 stops the scan
						// and stays queued, 150 becomes 50, and 50 is dequeued without being
						// reported.
						if ( triggerIndex >= toIndex )
							break;
						else if ( triggerIndex >= fromIndex )
							triggerIndecies.Add(triggerIndex - fromIndex);
					}
					triggerIndexQueue.Dequeue();
				}
			}
			syncIndexes = triggerIndecies.ToArray();
		}

		//This thread takes raw data from the two buffers and applies filtering or resampling
		void ResampleAction ()
		{
			// Runs until stopResampleThread is set. The pipeline and the sample-trigger mode are
			// fixed when the thread starts, so changing them needs RestartThreads, while edge,
			// threshold and mode are reread on every pass.
			levelTriggerLastIndex = 0;
			int i, j, k, m, rawVal;
			// Last array position enqueued as a sweep start; -1 until the first one has been found
			// or made up.
			int lastEventIndex = -1;

			Resampler resamplerPipeline = null;
			levelTriggerVal = 0;
			// The mode may change to auto while the thread runs, so the lists always exist.
			List<PeakVal> aboveThresholds = new List<PeakVal>();
			List<PeakVal> belowThresholds = new List<PeakVal>();
			//This list will be used to bracket peak areas when we are in auto mode

			if ( parameters.Mode == VdasPlusParams.ScopeMode.Auto ) {
				// Pre-sizing only when the mode is Auto at thread start; the lists are trimmed to
				// 20 entries during use anyway.
				aboveThresholds.Capacity = 2000;
				belowThresholds.Capacity = 2000;
			}

			//If we are doing a digital trigger, this will decode the data dependant upon the current trigger frequency 
			if ( parameters.Sampling.SampleTrigger == SamplingParams.SampleEvent.Digital ) {
				// Digital sample timing passes data through with factor 1 and no filter delay set.
				resamplerPipeline = new Resampler();
				resamplerPipeline.CompleteInterpolationFactor = 1;
			}
			else {
				switch ( parameters.Sampling.SampleTimebase ) {
					case SamplingParams.Timebase.us500:
						// Each timebase maps to a chain of interpolators or decimators whose stage
						// factors multiply to the Complete factor. For example, interpolate by 5
						// then by 2 gives 10, and decimate by 10, 10 and 2 gives 200.
						resamplerPipeline = new Interpolator(InterpolationFactor.interpolate_by_5);
						((Interpolator)resamplerPipeline).SubResampler = new Interpolator(InterpolationFactor.interpolate_by_2);
						// CompleteFilterDelay is the output-sample shift that is added when a raw
						// trigger position is mapped into the final array.
						resamplerPipeline.CompleteInterpolationFactor = 10;
						resamplerPipeline.CompleteFilterDelay = 140;
						break;
					case SamplingParams.Timebase.ms1:
						resamplerPipeline = new Interpolator(InterpolationFactor.interpolate_by_5);
						resamplerPipeline.CompleteInterpolationFactor = 5;
						resamplerPipeline.CompleteFilterDelay = 55;
						break;
					case SamplingParams.Timebase.ms5:
						resamplerPipeline = new Resampler();
						resamplerPipeline.CompleteInterpolationFactor = 1;
						resamplerPipeline.CompleteFilterDelay = 0;
						break;
					case SamplingParams.Timebase.ms10:
						resamplerPipeline = new Decimator(DecimationFactor.decimate_2_fine);
						resamplerPipeline.CompleteDecimationFactor = 2;
						break;
					case SamplingParams.Timebase.ms20:
						resamplerPipeline = new Decimator(DecimationFactor.decimate_2_coarse);
						((Decimator)resamplerPipeline).SubResampler = new Decimator(DecimationFactor.decimate_2_fine);
						resamplerPipeline.CompleteDecimationFactor = 4;
						break;
					case SamplingParams.Timebase.ms50:
						resamplerPipeline = new Decimator(DecimationFactor.decimate_10_fine);
						resamplerPipeline.CompleteDecimationFactor = 10;
						break;
					case SamplingParams.Timebase.ms100:
						resamplerPipeline = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler = new Decimator(DecimationFactor.decimate_2_fine);
						resamplerPipeline.CompleteDecimationFactor = 20;
						break;
					case SamplingParams.Timebase.ms200:
						resamplerPipeline = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler = new Decimator(DecimationFactor.decimate_2_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_2_fine);
						resamplerPipeline.CompleteDecimationFactor = 40;
						break;
					case SamplingParams.Timebase.ms500:
						resamplerPipeline = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler = new Decimator(DecimationFactor.decimate_10_fine);
						resamplerPipeline.CompleteDecimationFactor = 100;
						break;
					case SamplingParams.Timebase.s1:
						resamplerPipeline = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_2_fine);

						resamplerPipeline.CompleteDecimationFactor = 200;
						break;
					case SamplingParams.Timebase.s2:
						resamplerPipeline = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_2_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_2_fine);
						resamplerPipeline.CompleteDecimationFactor = 400;
						break;
					case SamplingParams.Timebase.s5:
						resamplerPipeline = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_10_fine);
						resamplerPipeline.CompleteDecimationFactor = 1000;
						break;
					case SamplingParams.Timebase.s10:
						resamplerPipeline = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_2_fine);
						resamplerPipeline.CompleteDecimationFactor = 2000;
						break;
					case SamplingParams.Timebase.s20:
						resamplerPipeline = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_2_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler.SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_2_fine);
						resamplerPipeline.CompleteDecimationFactor = 4000;
						break;
					case SamplingParams.Timebase.s50:
						resamplerPipeline = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_10_fine);
						resamplerPipeline.CompleteDecimationFactor = 10000;
						break;
					case SamplingParams.Timebase.s100:
						resamplerPipeline = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_10_coarse);
						((Decimator)resamplerPipeline).SubResampler.SubResampler.SubResampler.SubResampler = new Decimator(DecimationFactor.decimate_2_fine);

						resamplerPipeline.CompleteDecimationFactor = 20000;
						break;
				}
			}
			// The pipeline writes its final output directly into the shared circular arrays read
			// by RequestData and the renderer.
			resamplerPipeline.FinalListA = plChA;
			resamplerPipeline.FinalListB = plChB;

			resamplerPipeline.FinalListA.EnsureArrayExists();
			resamplerPipeline.FinalListB.EnsureArrayExists();

			if ( parameters.Trigger.TriggerSrc == Trigger.TriggerSource.LevelA ||
				parameters.Trigger.TriggerSrc == Trigger.TriggerSource.LevelB ) {
				levelTriggerRising = parameters.Trigger.TriggerEdge == Edge.Rising;
				// Starting with the opposite of the edge direction means the first sample cannot
				// count as an edge.
				levelTriggerLastValLess = !levelTriggerRising;
			}

			// Sized to match the 300-sample cap on processAmount.
			double[] rawDecodedDataChA = new double[300];
			double[] rawDecodedDataChB = new double[300];

			if ( renderer != null )
				renderer.SingleShotTriggerIndex = -1;
			// Becomes true once any hardware trigger bit has been seen and stays true for the life
			// of this thread, which switches off the made-up digital sweep starts below.
			bool noData_ignoreTrigger = false;
			bool recaptureSingleShot = true;
			bool digitalTrigger = parameters.Trigger.TriggerSrc == Trigger.TriggerSource.DigitalTrigger;
			int digitalTriggerMask = 0;
			if ( digitalTrigger )
				digitalTriggerMask = 0x8000;

			//Until we are told to stop ...
			try {
				while ( !stopResampleThread ) {
					i = rawDataChA.ValueCount;
					j = rawDataChB.ValueCount;
					// Blocks only when both buffers hold fewer than two values; the counts are
					// reread after waking.
					if ( i < 2 && j < 2 ) {
						rawDataUpdatedEvent.WaitOne();
						i = rawDataChA.ValueCount;
						j = rawDataChB.ValueCount;
					}
					if ( stopResampleThread )
						break;
					// A channel that is reported but has no data makes the loop wait for more
					// rather than process a lopsided batch.
					if ( reportContainsChA && i == 0 )
						rawDataUpdatedEvent.WaitOne();
					else
						if ( reportContainsChB && j == 0 )
							rawDataUpdatedEvent.WaitOne();
						else {
							// Edge, source channel and threshold are reread each pass so changes
							// in the settings take effect live.
							if ( levelTriggerRising != (parameters.Trigger.TriggerEdge == Edge.Rising) )
								levelTriggerRising = parameters.Trigger.TriggerEdge == Edge.Rising;
							if ( (levelTriggerChannel == VdasChannel.ChannelA) !=
								(parameters.Trigger.TriggerSrc == Trigger.TriggerSource.LevelA) ) {
								// Switching the source channel drops the old threshold to 0 until
								// the new channel supplies one.
								levelTriggerVal = 0;
								if ( parameters.Trigger.TriggerSrc == Trigger.TriggerSource.LevelA )
									levelTriggerChannel = VdasChannel.ChannelA;
								else
									levelTriggerChannel = VdasChannel.ChannelB;
							}
							if ( levelTriggerChannel == VdasChannel.ChannelA ) {
								// double.MaxValue means no threshold is set, so the previous level
								// is kept.
								if ( parameters.ChannelA.LevelThreshold != double.MaxValue )
									levelTriggerVal = parameters.ChannelA.LevelThreshold;
							}
							else {
								if ( levelTriggerChannel == VdasChannel.ChannelB ) {
									if ( parameters.ChannelB.LevelThreshold != double.MaxValue )
										levelTriggerVal = parameters.ChannelB.LevelThreshold;
								}
							}

							int processAmount;
							// With both channels present, only as many samples as both have are
							// taken, so the two stay paired for the pipeline.
							if ( i > 0 && j > 0 )
								processAmount = Math.Min(i, j);
							else
								processAmount = Math.Max(i, j);

							//This is the arbitrary threshold to choose a value when we don't know what it is, but I'm checking for overrange
							processAmount = Math.Min(processAmount, 300);

							k = 0;
							double val;
							bool singleShotWasEmpty;
							int actualTriggerIndex;
							if ( reportContainsChA && i > 0 ) {
								for ( m = 0; m < processAmount; m++ ) {
									rawVal = rawDataChA.Remove();	//dequeue data from the buffer

									// A set trigger bit marks this raw sample as a trigger point.
									if ( digitalTrigger && (rawVal & digitalTriggerMask) == digitalTriggerMask ) {
										singleShotWasEmpty = false;
										if ( parameters.Mode == VdasPlusParams.ScopeMode.SingleShot || 
											(parameters.Mode == VdasPlusParams.ScopeMode.Auto && !noData_ignoreTrigger) ) {
											// The first trigger in SingleShot or Auto empties the
											// queue, so the sweep starts from this trigger and not
											// from earlier made-up positions.
											if ( !noData_ignoreTrigger ) {
												lock ( triggerIndexQueue ) {
													triggerIndexQueue.Clear();
												}
												singleShotWasEmpty = true;
											}
										}

										actualTriggerIndex = 0;
										if ( resamplerPipeline.CompleteInterpolationFactor != 0 ) {
											// Maps the raw sample's position m in this batch into
											// the output array. For example, with NextValueIndex
											// 1000, factor 5, delay 55 and m 3, the result is 1000
											// + 15 + 55 = 1070, before GetActualIndex is applied.
											actualTriggerIndex = plChA.NextValueIndex +
												m * resamplerPipeline.CompleteInterpolationFactor +
												resamplerPipeline.CompleteFilterDelay;
										}
										else if ( resamplerPipeline.CompleteDecimationFactor != 0 ) {
											// This branch is reached only when the interpolation
											// factor is zero. Integer division maps raw samples to
											// output ones, so with factor 20, m of 45 lands 2
											// positions ahead.
											actualTriggerIndex = plChA.NextValueIndex +
												(m / resamplerPipeline.CompleteDecimationFactor) +
												resamplerPipeline.CompleteFilterDelay;
										}
										actualTriggerIndex = plChA.GetActualIndex(actualTriggerIndex);

										lock ( triggerIndexQueue ) {
											triggerIndexQueue.Enqueue(actualTriggerIndex);
										}
										lastEventIndex = actualTriggerIndex;
										noData_ignoreTrigger = true;
										if ( renderer != null ) {
											// Only a trigger that emptied the queue sets the
											// single-shot index; later triggers in Auto mode clear
											// it back to -1.
											if ( singleShotWasEmpty )	//when the first point goes by, I must set singleShotTriggerIndex
												renderer.SingleShotTriggerIndex = actualTriggerIndex;	//to something other than -1
											else if ( parameters.Mode == VdasPlusParams.ScopeMode.Auto )
												renderer.SingleShotTriggerIndex = -1;
										}
									}

									// Bits above the 12-bit sample, including the trigger flag,
									// are masked off before decoding.
									val = DecodeSample(rawVal & 0x0FFF);
									if ( parameters.ChannelA.Units.DisplayVolts )
										rawDecodedDataChA[k++] = val;
									else	//percent
										rawDecodedDataChA[k++] = ((val - parameters.ChannelA.Units.OffsetV) * parameters.ChannelA.Units.Multiplier);
								}
							}

							k = 0;
							if ( reportContainsChB && j > 0 ) {
								for ( m = 0; m < processAmount; m++ ) {
									// Same decoding and trigger handling as channel A, with
									// positions taken from channel B's array.
									rawVal = rawDataChB.Remove();
									if ( digitalTrigger &&
										(rawVal & digitalTriggerMask) == digitalTriggerMask ) {
										singleShotWasEmpty = false;
										if ( parameters.Mode == VdasPlusParams.ScopeMode.SingleShot ||
											(parameters.Mode == VdasPlusParams.ScopeMode.Auto && !noData_ignoreTrigger) ) {
											if ( !noData_ignoreTrigger ) {
												lock ( triggerIndexQueue ) {
													triggerIndexQueue.Clear();
												}
												singleShotWasEmpty = true;
											}
										}

										actualTriggerIndex = 0;
										if ( resamplerPipeline.CompleteInterpolationFactor != 0 ) {
											actualTriggerIndex = plChB.NextValueIndex +
												(m * resamplerPipeline.CompleteInterpolationFactor) +
												resamplerPipeline.CompleteFilterDelay;
										}
										else if ( resamplerPipeline.CompleteDecimationFactor != 0 ) {
											actualTriggerIndex = plChB.NextValueIndex +
												(m / resamplerPipeline.CompleteDecimationFactor) +
												resamplerPipeline.CompleteFilterDelay;
										}
										actualTriggerIndex = plChB.GetActualIndex(actualTriggerIndex);

										lock ( triggerIndexQueue ) {
											triggerIndexQueue.Enqueue(actualTriggerIndex);
										}
										lastEventIndex = actualTriggerIndex;
										noData_ignoreTrigger = true;
										if ( renderer != null ) {
											if ( singleShotWasEmpty ) //When the first point goes by, I must set singleshotTriggerindex to something other than -1
												renderer.SingleShotTriggerIndex = actualTriggerIndex;
											else if ( parameters.Mode == VdasPlusParams.ScopeMode.Auto )
												renderer.SingleShotTriggerIndex = -1;
										}
									} //end if digital trigger 

									val = DecodeSample(rawVal & 0x0FFF);
									if ( parameters.ChannelB.Units.DisplayVolts )
										rawDecodedDataChB[k++] = val;
									else	//percent
										rawDecodedDataChB[k++] = (val - parameters.ChannelB.Units.OffsetV) * parameters.ChannelB.Units.Multiplier;
								}
							}

							#region for interpolation factors add the values of both channels, then process them
							// Interpolators take one value from each channel per ProcessValues
							// call, so the A and B samples are added as a pair.
							if ( resamplerPipeline.CompleteInterpolationFactor > 0 ) {
								for ( i = 0; i < processAmount; i++ ) {
									if ( reportContainsChA )
										resamplerPipeline.AddValueA(rawDecodedDataChA[i]);
									if ( reportContainsChB )
										resamplerPipeline.AddValueB(rawDecodedDataChB[i]);
									// SignalNewData is raised once per batch, after all of its
									// samples have been processed.
									resamplerPipeline.ProcessValues();
								}
								resamplerPipeline.SignalNewData();
							}
							#endregion
							#region for decimation factors, process after each value added
							else {
								// Decimators get a ProcessValues call after every single value,
								// whichever channel it came from.
								for ( i = 0; i < processAmount; i++ ) {
									if ( reportContainsChA ) {
										resamplerPipeline.AddValueA(rawDecodedDataChA[i]);
										resamplerPipeline.ProcessValues();
									}
									if ( reportContainsChB ) {
										resamplerPipeline.AddValueB(rawDecodedDataChB[i]);
										resamplerPipeline.ProcessValues();
									}
								}
								resamplerPipeline.SignalNewData();
							}
							#endregion

							// Until the first hardware trigger, made-up sweep starts are enqueued
							// every (SamplePerScreen − PreTriggerSamples) output samples so the
							// display keeps moving. The very first one is at position 0.
							if ( parameters.Trigger.TriggerSrc == Trigger.TriggerSource.DigitalTrigger ) {
								if ( (parameters.Mode == VdasPlusParams.ScopeMode.Auto ||
									parameters.Mode == VdasPlusParams.ScopeMode.SingleShot)
									&& !noData_ignoreTrigger ) {
									lock ( triggerIndexQueue ) {
										if ( lastEventIndex != -1 ) {
											while ( plChA.ValuesSinceIndex(lastEventIndex) >= parameters.Display.SamplePerScreen - parameters.Display.PreTriggerSamples ) {
												// Steps lastEventIndex forward by one sweep for each
												// full sweep's worth of new samples, enqueueing each
												// step.
												j = plChA.AdjustIndex(lastEventIndex, parameters.Display.SamplePerScreen - parameters.Display.PreTriggerSamples);
												lock ( triggerIndexQueue ) {
													triggerIndexQueue.Enqueue(j);
												}
												lastEventIndex = j;
											}
										}
										else {
											lock ( triggerIndexQueue ) {
												triggerIndexQueue.Enqueue(0);
											}
											lastEventIndex = 0;
										}
									}
								}
							}
							else {
								if ( parameters.Trigger.TriggerSrc == Trigger.TriggerSource.LevelA ||
									parameters.Trigger.TriggerSrc == Trigger.TriggerSource.LevelB ) {
									CircularArray<double> triggerData;
									if ( levelTriggerChannel == VdasChannel.ChannelA )
										triggerData = plChA;
									else
										triggerData = plChB;

									// Scans the output samples added since the last scan for
									// threshold crossings in the chosen edge direction.
									int count = triggerData.ValuesSinceIndex(levelTriggerLastIndex);
									if ( count != 0 ) {
										for ( j = levelTriggerLastIndex + 1; j < levelTriggerLastIndex + count; j++ ) {
											double triggerDataVal = triggerData[j];
											bool edgeFound = false;
											if ( levelTriggerRising ) {
												// A rising edge is a sample at or above the level
												// whose previous sample was below it; a falling edge
												// is the reverse.
												if ( levelTriggerLastValLess && triggerDataVal >= levelTriggerVal ) {
													edgeFound = true;
												}
											}
											else {
												if ( !levelTriggerLastValLess && triggerDataVal < levelTriggerVal ) {
													edgeFound = true;
												}
											}
											// Auto mode records local maxima in aboveThresholds
											// and local minima in belowThresholds, keeping the
											// newest 20 of each. They are used to pick a level
											// when no edge turns up. The j > 1 check keeps j − 2
											// from going below zero.
											if ( parameters.Mode == VdasPlusParams.ScopeMode.Auto && j > 1 ) {
												double currentVal = triggerData[j];
												double lastVal = triggerData[j - 1];
												double lastLastVal = triggerData[j - 2];
												if ( currentVal <= lastVal && lastVal > lastLastVal )
													aboveThresholds.Add(new PeakVal(j - 1, lastVal));
												if ( currentVal >= lastVal && lastVal < lastLastVal )
													belowThresholds.Add(new PeakVal(j - 1, lastVal));

												if ( aboveThresholds.Count > 20 )
													aboveThresholds.RemoveRange(0, aboveThresholds.Count - 20);
												if ( belowThresholds.Count > 20 )
													belowThresholds.RemoveRange(0, belowThresholds.Count - 20);
											}
											if ( parameters.Mode == VdasPlusParams.ScopeMode.SingleShot ) {
												if ( renderer != null ) {
													// Once the captured trigger is SingleShotDuration
													// old (SampleInterval × samples since it),
													// SingleShotCaptured is raised once.
													// recaptureSingleShot then blocks further raises
													// until a new trigger is captured.
													if ( renderer.SingleShotTriggerIndex != -1 && !recaptureSingleShot ) {
														int idxBetween = triggerData.ValuesBetweenIndices(renderer.SingleShotTriggerIndex, j);
														if ( parameters.Sampling.SampleInterval * idxBetween >= parameters.SingleShotDuration ) {
															recaptureSingleShot = true;
															if ( SingleShotCaptured != null )
																SingleShotCaptured(this, null);
														}
													}
													// While no single-shot trigger is held, an edge
													// claims it and empties the queue. Without an edge,
													// a sweep start is enqueued every (SamplePerScreen −
													// PreTriggerSamples) samples.
													if ( renderer.SingleShotTriggerIndex == -1 ) {
														if ( edgeFound ) {
															lock ( triggerIndexQueue ) {
																triggerIndexQueue.Clear();
															}
															renderer.SingleShotTriggerIndex = j;	//we did not conver this opertion with a lock
															recaptureSingleShot = false; //because the graphics are not being updated while this
														} //value is -1: mutual exclusion happens later when we do use an index
														else if ( triggerData.ValuesBetweenIndices(lastEventIndex, j) ==
															parameters.Display.SamplePerScreen - parameters.Display.PreTriggerSamples ) {
															lastEventIndex = triggerData.GetActualIndex(j);
															lock ( triggerIndexQueue ) {
																triggerIndexQueue.Enqueue(lastEventIndex);
															}
														}
													}
												}
											}
											else {
												// Normal and Auto modes enqueue a sweep start at
												// every edge found.
												if ( edgeFound ) {
													lastEventIndex = triggerData.GetActualIndex(j);
													lock ( triggerIndexQueue ) {
														triggerIndexQueue.Enqueue(lastEventIndex);
													}
												}
												else if ( parameters.Mode == VdasPlusParams.ScopeMode.Auto &&
													triggerData.ValuesBetweenIndices(lastEventIndex, j) ==
													parameters.Display.SamplePerScreen - parameters.Display.PreTriggerSamples ) {
													lastEventIndex = triggerData.GetActualIndex(j);
													lock ( triggerIndexQueue ) {
														triggerIndexQueue.Enqueue(lastEventIndex);
													}
													double foundLevel = 0;
													double aboveMin = double.MaxValue;
													double belowMax = double.MinValue;
													// Walking newest to oldest, belowMax collects the
													// highest recent peak. The first entry more than a
													// screen older than the new sweep start, and every
													// entry before it, is removed.
													for ( k = aboveThresholds.Count - 1; k >= 0; k-- ) {
														if ( triggerData.ValuesBetweenIndices(aboveThresholds[k].Index, lastEventIndex)
															> parameters.Display.SamplePerScreen ) {
															aboveThresholds.RemoveRange(0, k + 1);
															break;
														}
														else
															belowMax = Math.Max(belowMax, aboveThresholds[k].Value);
													}

													// aboveMin collects the lowest recent trough, with
													// the same trimming of entries more than a screen
													// old.
													for ( k = belowThresholds.Count - 1; k >= 0; k-- ) {
														if ( triggerData.ValuesBetweenIndices(belowThresholds[k].Index, lastEventIndex)
															> parameters.Display.SamplePerScreen ) {
															belowThresholds.RemoveRange(0, k + 1);
															break;
														}
														else
															aboveMin = Math.Min(aboveMin, belowThresholds[k].Value);
													}

													// If the troughs go below zero and the peaks go
													// above it, the level is 0. Otherwise the midpoint
													// is used when the spread exceeds 0.5% of the peak.
													// For example, peak 4.0 and trough 1.0 give a spread
													// of 3.0 > 0.02, so the level is 2.5. With no peaks
													// or no troughs, the level falls back to 0.
													if ( aboveMin != double.MaxValue && belowMax != double.MinValue ) {
														if ( aboveMin < 0 && belowMax > 0 )
															foundLevel = 0;
														else if ( belowMax - aboveMin > 0.005 * belowMax )
															foundLevel = ((aboveMin + belowMax) / 2);
													}

													levelTriggerVal = foundLevel;
												}
											}
											// Remembered for the next sample's edge test,
											// including across batches.
											levelTriggerLastValLess = triggerDataVal < levelTriggerVal;
										}
										// Moves the scan start to the last sample examined, so it
										// is compared again as the previous value in the next
										// batch.
										levelTriggerLastIndex = triggerData.AdjustIndex(levelTriggerLastIndex, count - 1);
									}
								} //end if channel a or channel b level trigger
								else {
									// With no trigger source, Continuous mode starts a new sweep
									// every SamplePerScreen samples.
									if ( parameters.Mode == VdasPlusParams.ScopeMode.Continuous ) {
										int endOfValsIndex = plChA.LastValueIndex;
										int windowPPTS = parameters.Display.SamplePerScreen;

										if ( plChA.ValuesBetweenIndices(lastEventIndex, endOfValsIndex) >= windowPPTS ) {
											lastEventIndex = plChA.GetActualIndex(windowPPTS + lastEventIndex);
											lock ( triggerIndexQueue ) {
												triggerIndexQueue.Enqueue(lastEventIndex);
											}
										}
									}
								}
							}
						}
				} //end while keep going
			}
			catch {
			}
		}

		//this converts from the 12-bit ADC response to volts in the range 0..10.5
		double DecodeSample ( int yInt )
		{
			// Masks again so the input never goes past 4095. For example, 4095 gives 10.52 and
			// 2048 gives about 5.261.
			return 10.52 * (yInt & 0x0FFF) / 4095.0;
		}

		public void EnsureArraysValid ()
		{
			rawDataChA.EnsureArrayExists();
			rawDataChB.EnsureArrayExists();
		}

		public void AddRawChA ( int val )
		{
			// Data is dropped while threads are stopped or restarting.
			if ( threadsRunning )
				rawDataChA.Add(val);
		}

		public void AddRawChB ( int val )
		{
			if ( threadsRunning )
				rawDataChB.Add(val);
		}

		/// <summary>
		/// Raised from RawDataUpdated when a held single-shot capture is within 1000 samples of
		/// filling the circular array.
		/// </summary>
		public event EventHandler BuffersFull;
		/// <summary>
		/// Raised on the resample thread, not the caller's thread.
		/// </summary>
		public event EventHandler SingleShotCaptured;

		/// <summary>
		/// Call after adding raw values, so the resample thread wakes and processes them.
		/// </summary>
		public void RawDataUpdated ()
		{
			if ( threadsRunning ) {
				rawDataUpdatedEvent.Set();

				//Single-shot just went past the trigger
				if ( renderer != null ) {
					int triggerIndex = renderer.SingleShotTriggerIndex;	//-1 = not valid, > -1 = point that went by
					if ( parameters.Mode == VdasPlusParams.ScopeMode.SingleShot &&
						triggerIndex > -1 ) {
						CircularArray<double> triggerL;
						// Channel A decides when the buffer is full, unless its array is empty, in
						// which case channel B is used.
						if ( plChA.IsEmpty() )
							triggerL = plChB;
						else
							triggerL = plChA;

						if ( triggerL.ValuesSinceIndex(renderer.SingleShotTriggerIndex) >
							triggerL.Capacity - 1000 ) {
							if ( BuffersFull != null )
								BuffersFull(this, null);
						}
					}
				}
			}
			// Runs even when threads are stopped, so the redraw timer keeps going.
			DataRxTimeoutReset();
		}

		public void ClearRawData ()
		{
			// Passing true asks each buffer to replace its backing array rather than just empty
			// it.
			rawDataChA.Clear(true);
			rawDataChB.Clear(true);
		}


		#region iDispose
		bool disposed;
		public void Dispose ()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose ( bool disposing )
		{
			if ( !disposed )
				if ( disposing ) {
					// Threads are stopped before the event they wait on is disposed.
					StopThreads();
					if ( renderer != null )
						renderer.Dispose();

					if ( dataRxTimeoutTimer != null ) {
						dataRxTimeoutTimer.Dispose();
						dataRxTimeoutTimer = null;
					}

					if ( rawDataUpdatedEvent != null ) {
						rawDataUpdatedEvent.Dispose();
						rawDataUpdatedEvent = null;
					}
				}
			disposed = true;
		}
		#endregion
	}

	/// <summary>
	/// Holds the Y range and point count of one curve; it is a plain holder and computes nothing
	/// itself.
	/// </summary>
	public class CurveProperties
	{
		double minY;
		double maxY;
		int pointCount;
		public double MinY { get { return minY; } set { minY = value; } }
		public double MaxY { get { return maxY; } set { maxY = value; } }
		public int PointCount { get { return pointCount; } set { pointCount = value; } }
	}

	/// <summary>
	/// Wraps a BufferedGraphics that it owns and disposes.
	/// </summary>
	public class TQBufferedGraphics : IDisposable
	{
		protected BufferedGraphics bufferedGraphics;

		public TQBufferedGraphics ( BufferedGraphics g )
		{
			bufferedGraphics = g;
		}

		public BufferedGraphics BufferedGraphics {
			get { return bufferedGraphics; }
		}

		protected virtual void Dispose ( bool disposing )
		{
			if ( disposing && bufferedGraphics != null ) {
				bufferedGraphics.Dispose();
				bufferedGraphics = null;
			}
		}

		public void Dispose ()
		{
			Dispose(true);
		}

		public void Render ()
		{
			// After Dispose, Render does nothing.
			if ( bufferedGraphics != null )
				bufferedGraphics.Render();
		}


		/// <summary>
		/// Must not be read after Dispose, because the wrapped buffer has been set to null by then.
		/// </summary>
		public Graphics Graphics {
			get { return bufferedGraphics.Graphics; }
		}
	}

	/// <summary>
	/// Adds per-channel curve details (A and B) to a drawing buffer, for code that draws both
	/// curves.
	/// </summary>
	public class VDASPlusBufferedGraphics : TQBufferedGraphics
	{
		CurveProperties curveA = new CurveProperties();
		CurveProperties curveB = new CurveProperties();

		public VDASPlusBufferedGraphics ( BufferedGraphics g )
			: base(g)
		{
		}

		public CurveProperties CurveA { get { return curveA; } }
		public CurveProperties CurveB { get { return curveB; } }
	}
}
