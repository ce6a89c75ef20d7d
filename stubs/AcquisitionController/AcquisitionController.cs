// Stand-in for the acquisition controller, the device that samples the two channels. It makes a
// sine on channel A and a square wave on channel B at a steady rate and hands the raw 12-bit
// samples on as the controller does: AddRawChA/AddRawChB per sample, then RawDataUpdated per
// batch. Where A crosses mid-scale upward it sets bit 0x8000 on that sample, the controller's
// digital trigger.
using System;
using System.Threading;
using ELNODOR.VDAS.VdasPlus;

namespace AcquisitionControllerStandIn {
	public class AcquisitionController : IDisposable {
		private const int Mid = 2048;
		private const int BatchMilliseconds = 10;

		private readonly VdasPlusData data;
		private readonly int samplesPerSecond;
		private readonly double periodA;
		private readonly double periodB;
		private Timer timer;
		private long sample;
		private int lastA = Mid;

		/// <param name="frequencyA">The sine's frequency in Hz.</param>
		/// <param name="frequencyB">The square wave's frequency in Hz.</param>
		public AcquisitionController(VdasPlusData data, int samplesPerSecond, double frequencyA, double frequencyB) {
			this.data = data;
			this.samplesPerSecond = samplesPerSecond;
			periodA = samplesPerSecond / frequencyA;
			periodB = samplesPerSecond / frequencyB;
		}

		public void Start() {
			timer = new Timer(Batch, null, 0, BatchMilliseconds);
		}

		public void Stop() {
			if(timer != null) {
				using(ManualResetEvent done = new ManualResetEvent(false)) {
					timer.Dispose(done);
					done.WaitOne();
				}
				timer = null;
			}
		}

		public void Dispose() { Stop(); }

		private void Batch(object state) {
			lock(this) {
				for(int n = 0; n < samplesPerSecond * BatchMilliseconds / 1000; n++, sample++) {
					int a = Mid + (int)Math.Round(1500 * Math.Sin(2 * Math.PI * sample / periodA));
					int b = sample % (long)periodB < periodB / 2 ? 3500 : 600;
					data.AddRawChA(lastA < Mid && a >= Mid ? a | 0x8000 : a);
					data.AddRawChB(b);
					lastA = a;
				}
				data.RawDataUpdated();
			}
		}
	}
}
