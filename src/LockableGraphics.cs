/*
 * Pairs a buffered graphics surface with the context that created it and a lock object, and frees
 * both under that lock when disposed.
 */
namespace ELNODOR.VDAS.VdasPlus {
	public class LockableGraphics : System.IDisposable {
		internal VDASPlusBufferedGraphics bufferedGfx = null;
		internal System.Drawing.BufferedGraphicsContext bufferedGfxContext = null;
		internal bool haveDrawn = false;

		internal object lockObj = new object();

		#region IDisposable Members
		private bool disposed = false;
		public void Dispose() {
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
		internal virtual void Dispose(bool disposing) {
			if(disposed) return;
			if(disposing)
				lock(lockObj) {
					if(bufferedGfx != null) {
						bufferedGfx.Dispose();
						bufferedGfx = null;
					}
					if(bufferedGfxContext != null) {
						bufferedGfxContext.Dispose();
						bufferedGfxContext = null;
					}
				}
			disposed = true;
		}
		#endregion
	}
}
