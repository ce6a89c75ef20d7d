using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ELNODOR.VDAS.VdasPlus.Tests {
	/// <summary>
	/// A VdasPlusData with a window whose Render paints into a bitmap, joined as the example joins
	/// it to its picture box.
	/// </summary>
	sealed class BitmapScope : IDisposable {
		public readonly VdasPlusData Data;
		public readonly Bitmap Screen = new Bitmap(800, 500);
		private readonly Form form = new Form();
		private int frames;

		public BitmapScope(Action<VdasPlusParams> configure, Action<Render> configureRender = null) {
			Data = new VdasPlusData(form);
			configure(Data.Parameters);
			configureRender?.Invoke(Data.Renderer);
			Data.RestartThreads();
			// Frames are painted only once there is a target to paint them to.
			Data.Renderer.AssignTargetGraphicsObj(Graphics.FromImage(Screen));
			Data.Renderer.GraphResize(Screen.Size);
			Data.Renderer.OnReadyToPaintUI += () => {
				lock(Screen) {
					Data.Renderer.PaintGraphImageToUI();
					frames++;
				}
			};
		}

		public Render Renderer { get { return Data.Renderer; } }

		/// <summary>A copy of the screen once a few frames have been painted after a redraw
		/// request, as the window's own events make them.</summary>
		public Bitmap Frame() {
			int start = frames;
			for(int tries = 0; frames < start + 3; tries++) {
				Assert.True(tries < 2000, "no frame painted");
				if(tries % 20 == 0) Renderer.MustReRender();
				Thread.Sleep(5);
			}
			lock(Screen) return (Bitmap)Screen.Clone();
		}

		/// <summary>The pixel column of a sample column, and the pixel row of a value on a scale
		/// of ten divisions.</summary>
		public PointF Pixel(double column, double value, double valuePerDiv) {
			RectangleF r = Renderer.ChartRect;
			return new PointF(r.Left + (float)(column * r.Width / (Data.Parameters.Display.SamplePerScreen - 1)),
				r.Bottom - (float)(value / (10 * valuePerDiv) * r.Height));
		}

		/// <summary>Whether a pixel is the colour, or the colour blended with the background by
		/// anti-aliasing.</summary>
		public static bool Near(Color pixel, Color colour) {
			return Math.Abs(pixel.R - colour.R) < 128 && Math.Abs(pixel.G - colour.G) < 128 && Math.Abs(pixel.B - colour.B) < 128;
		}

		/// <summary>Asserts that column i shows value(i) in the colour for i below count.</summary>
		public void AssertTrace(Bitmap frame, Func<int, double> value, int count, double valuePerDiv, Color colour) {
			for(int i = 0; i < count - 1; i += 37) {
				PointF p = Pixel(i, value(i), valuePerDiv);
				bool found = false;
				for(int dy = -3; dy <= 3 && !found; dy++) {
					int y = (int)Math.Round(p.Y) + dy;
					if(y >= 0 && y < frame.Height) found = Near(frame.GetPixel((int)Math.Round(p.X), y), colour);
				}
				Assert.True(found, "column " + i + " value " + value(i) + " is not drawn at " + p);
			}
		}

		public static int CountNear(Bitmap frame, Color colour) {
			int count = 0;
			for(int x = 0; x < frame.Width; x++)
				for(int y = 0; y < frame.Height; y++)
					if(Near(frame.GetPixel(x, y), colour)) count++;
			return count;
		}

		public void Dispose() {
			Data.StopThreads();
			Data.Dispose();
			form.Dispose();
		}
	}
}
