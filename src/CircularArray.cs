using System;
using System.Threading;

namespace ELNODOR.VDAS.VdasPlus {
	/// <summary>
	/// The processed trace store: a ring of Capacity slots written by one thread while others
	/// read. Every index is a slot; any int is wrapped into the ring. A reader takes the indices
	/// before the values, and the writer stores a value before it moves the indices past it.
	/// </summary>
	public class CircularArray<T> {
		private readonly int capacity;
		private T[] array;
		private volatile int nextValueIndex;
		private volatile bool hasWrapped;
		private readonly object newDataLock = new object();

		public CircularArray(int capacity) {
			this.capacity = capacity;
			array = new T[capacity];
		}

		public int Capacity { get { return capacity; } }

		/// <summary>Reads slot GetActualIndex(i), so callers may pass indices past the end.</summary>
		public T this[int i] { get { return array[GetActualIndex(i)]; } }

		public int NextValueIndex { get { return nextValueIndex; } }

		/// <summary>The slot of the newest value; 0 while empty.</summary>
		public int LastValueIndex {
			get {
				int next = nextValueIndex;
				if(next == 0 && !hasWrapped) return 0;
				return GetActualIndex(next - 1);
			}
		}

		/// <summary>The slot of the oldest value.</summary>
		public int StartIndex { get { return hasWrapped ? nextValueIndex : 0; } }

		public bool HasWrapped { get { return hasWrapped; } }

		public int ValueCount { get { return hasWrapped ? capacity : nextValueIndex; } }

		public bool IsEmpty() { return ValueCount == 0; }

		public void Add(T value) {
			array[nextValueIndex] = value;
			if(nextValueIndex + 1 == capacity) {
				hasWrapped = true;
				nextValueIndex = 0;
			}
			else nextValueIndex++;
		}

		/// <summary>Empties the ring; newArray gives it fresh storage.</summary>
		public void Clear(bool newArray) {
			if(newArray) array = new T[capacity];
			nextValueIndex = 0;
			hasWrapped = false;
		}

		public void EnsureArrayExists() {
			if(array == null) array = new T[capacity];
		}

		public int GetActualIndex(int i) {
			i %= capacity;
			return i < 0 ? i + capacity : i;
		}

		public int AdjustIndex(int i, int delta) {
			return GetActualIndex(i + delta);
		}

		/// <summary>The forward distance from a to b around the ring, 0 to Capacity - 1.</summary>
		public int ValuesBetweenIndices(int a, int b) {
			return GetActualIndex(b - a);
		}

		/// <summary>
		/// The distance from i to the newest value. Before the ring wraps this is
		/// LastValueIndex - i, negative when i lies past the newest value.
		/// </summary>
		public int ValuesSinceIndex(int i) {
			if(hasWrapped) return ValuesBetweenIndices(i, LastValueIndex);
			return LastValueIndex - i;
		}

		/// <summary>a, moved one turn on when it lies before b.</summary>
		public int EnsureGreaterIndex(int a, int b) {
			return a < b ? a + capacity : a;
		}

		/// <summary>A copy of the slots from fromIndex up to but not including toIndex, going
		/// round the end when toIndex is less than fromIndex.</summary>
		public T[] RequestData(int fromIndex, int toIndex) {
			T[] data = new T[ValuesBetweenIndices(fromIndex, toIndex)];
			for(int n = 0; n < data.Length; n++)
				data[n] = this[fromIndex + n];
			return data;
		}

		/// <summary>Wakes every thread waiting in WaitForNewData.</summary>
		internal void SignalNewData() {
			lock(newDataLock) Monitor.PulseAll(newDataLock);
		}

		/// <summary>Waits until the writer signals new values or the timeout passes.</summary>
		internal void WaitForNewData(int millisecondsTimeout) {
			lock(newDataLock) Monitor.Wait(newDataLock, millisecondsTimeout);
		}
	}
}
