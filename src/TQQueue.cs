using System.Collections.Generic;

namespace ELNODOR.VDAS.VdasPlus {
	/// <summary>
	/// The trigger index queue. Callers lock the queue object itself around every use.
	/// </summary>
	public class TQQueue<T> : Queue<T> {
		public TQQueue(int capacity) : base(capacity) { }
	}
}
