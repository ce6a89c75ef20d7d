using System.Collections.Generic;

namespace ELNODOR.VDAS.VdasPlus {
	/// <summary>
	/// The raw sample buffer between the controller's thread, which adds, and the resampler's
	/// thread, which removes. It grows when full, so no sample is dropped.
	/// </summary>
	public class FIFOBuffer<T> {
		private readonly int initialSlots;
		private Queue<T> values;
		private readonly object lockObj = new object();

		public FIFOBuffer(int initialSlots) {
			this.initialSlots = initialSlots;
			values = new Queue<T>(initialSlots);
		}

		public int ValueCount {
			get { lock(lockObj) return values.Count; }
		}

		public void Add(T value) {
			lock(lockObj) values.Enqueue(value);
		}

		/// <summary>Removes and returns the oldest value.</summary>
		public T Remove() {
			lock(lockObj) return values.Dequeue();
		}

		/// <summary>Empties the buffer; newArray also gives back the grown storage.</summary>
		public void Clear(bool newArray) {
			lock(lockObj) {
				if(newArray) values = new Queue<T>(initialSlots);
				else values.Clear();
			}
		}

		public void EnsureArrayExists() {
			lock(lockObj) {
				if(values == null) values = new Queue<T>(initialSlots);
			}
		}
	}
}
