/*
 * Keeps a growing pool of point arrays that are reused by exact capacity. A caller gets an array
 * from GetTimedPointArray, which under one lock either takes a free array of that capacity and
 * resets it or creates a new one, and marks it InUse until Release is called. Resetting clears the
 * points, the Y range, the curve-fit flag and the creation time. The array is then tagged with a
 * channel or post-processor, never both.
 */
using System;
using System.Collections.Generic;

namespace ELNODOR.VDAS.VdasPlus {
	internal class TimedPointArrayCollection {

		private List<TimedPointArray> items = new List<TimedPointArray>();
		private object listLockObj = new object();

		/// <summary>
		/// Capacity must match exactly, so a free larger array is not taken. Arrays are only ever
		/// added, never removed, so the pool keeps its largest size. Because the search and the
		/// InUse marking happen inside the same lock, two callers cannot receive the same array.
		/// </summary>
		internal TimedPointArray GetTimedPointArray(int capacity, int min) {
			TimedPointArray array = null;

			lock(listLockObj) {
				foreach(TimedPointArray tp in items) {
					if(tp.Capacity == capacity && !tp.InUse) {
						array = tp;
						break;
					}
				}
				if(array == null) {
					array = new TimedPointArray(capacity, min);
					array.InUse = true;
					items.Add(array);
				}
				else array.Reuse(min);
			}
			return array;
		}
		/// <summary>
		/// Same search as the other overloads; only the constructor and Reuse overload differ, here
		/// attaching a post-processor and no channel.
		/// </summary>
		internal TimedPointArray GetTimedPointArray(int capacity, int min, PostProcessParams postProcessor) {
			TimedPointArray array = null;

			lock(listLockObj) {
				foreach(TimedPointArray tp in items) {
					if(tp.Capacity == capacity && !tp.InUse) {
						array = tp;
						break;
					}
				}
				if(array == null) {
					array = new TimedPointArray(capacity, min, postProcessor);
					array.InUse = true;
					items.Add(array);
				}
				else array.Reuse(min, postProcessor);
			}
			return array;
		}
		/// <summary>
		/// Same search again, attaching a channel and no post-processor.
		/// </summary>
		internal TimedPointArray GetTimedPointArray(int capacity, int min, VdasChannel chan) {
			TimedPointArray array = null;
			lock(listLockObj) {
				foreach(TimedPointArray tp in items) {
					if(tp.Capacity == capacity && !tp.InUse) {
						array = tp;
						break;
					}
				}
				if(array == null) {
					array = new TimedPointArray(capacity, min, chan);
					array.InUse = true;
					items.Add(array);
				}
				else array.Reuse(min, chan);
			}
			return array;
		}
	}
	internal class TimedPointArray : ZGraphPlus.PointArray {
		private DateTime whenCreated;
		private int minIndex;
		/// <summary>
		/// The range starts inverted so the first Add sets both ends; an empty array reports MinY
		/// above MaxY.
		/// </summary>
		private double minY = double.MaxValue;
		private double maxY = double.MinValue;
		private VdasChannel channel;
		private PostProcessParams postProcessor;
		private bool curveFitData;
		public bool CurveFitData { get { return curveFitData; } set { curveFitData = value; } }
		internal bool InUse; //meant to be internal - used in pool class
		internal int startIndex;
		internal int startXIndex;
		internal int endIndex;

		public TimedPointArray(int capacity, int min)
			: base(capacity) {
			this.minIndex = min;
			channel = VdasChannel.None;
			postProcessor = null;
				whenCreated = DateTime.UtcNow;
		}
		public TimedPointArray(int capacity, int min, PostProcessParams postProcessParams)
			: base(capacity) {
			this.minIndex = min;
			channel = VdasChannel.None;
			this.postProcessor = postProcessParams;
			whenCreated = DateTime.UtcNow;
		}

		public TimedPointArray(int capacity, int min, VdasChannel chan) : base(capacity) {
			this.minIndex = min;
			channel = chan;
			postProcessor = null;
			whenCreated = DateTime.UtcNow;
		}

		public void ResetCreatedStamp() { whenCreated = DateTime.UtcNow; }

		/// <summary>
		/// ReuseArray handles the common state, and each public Reuse then sets channel and
		/// postProcessor so nothing from the previous user survives.
		/// </summary>
		private void ReuseArray(int min) {
			InUse = true;
			minIndex = min;
			whenCreated = DateTime.UtcNow;
			curveFitData = false;
			Reset();
		}
		public void Reset() {
			Clear();
			minY = double.MaxValue;
			maxY = double.MinValue;
		}
		public void Reuse(int min, VdasChannel chan) {
			ReuseArray(min);
			channel = chan;
			postProcessor = null;
		}
		public void Reuse(int min, PostProcessParams postProcessor) {
			ReuseArray(min);
			channel = VdasChannel.None;
			this.postProcessor = postProcessor;
		}
		public void Reuse(int min) {
			ReuseArray(min);
			channel = VdasChannel.None;
			postProcessor = null;
		}
		public void Release() {
			InUse = false;
		}
		public DateTime WhenCreated { get { return whenCreated; } }
		public int MinIndex { get { return minIndex; } }
		public PostProcessParams PostProcessor { get { return postProcessor; } }
		public VdasChannel Channel { get { return channel; } }

		public double MinY { get { return minY; } }
		public double MaxY { get { return maxY; } }

		/// <summary>
		/// The offset shifts only the stored point, while MinY/MaxY track the unshifted y: Add(0,
		/// 5, 10) stores 15 but can set MaxY to 5.
		/// </summary>
		public void Add(double x, double y, double offset) {
			Add(x, y + offset);
			if(y < minY) minY = y;
			if(y > maxY) maxY = y;
		}

		/// <summary>
		/// Stores the point unchanged and widens the Y range with its Y.
		/// </summary>
		public void Add(ZGraphPlus.PointPairNoInvalid point) {
			Add(point.X, point.Y);
			if(point.Y < minY) minY = point.Y;
			if(point.Y > maxY) maxY = point.Y;

		}
	}
}
