/*
 * Drives a scope holding triggered sine data and reads its painted bitmap to check the live and
 * stopped views. The checks cover where the trace lands as scale and offset change, the limits on
 * scrolling and dragging, the mouse and vertical cursors, the time markers, and drawing a frame to
 * another Graphics. Each test starts from Acquired, which stores all 3000 samples before any frame
 * is checked.
 */
using System.Drawing;
using Xunit;

namespace ELNODOR.VDAS.VdasPlus.Tests {
	public class DisplayTests {
		static readonly Color A = Color.Yellow;

		/// <summary>A scope triggered on A's rising mid-level crossings, holding 3000 samples of a
		/// sine on A and a low constant on B.</summary>
		static BitmapScope Acquired() {
			BitmapScope scope = new BitmapScope(p => {
				p.Trigger.TriggerSrc = Trigger.TriggerSource.LevelA;
				p.ChannelA.LevelThreshold = Feed.Volts(Feed.Mid);
			});
			Feed.Samples(scope.Data, 0, 3000, n => Feed.Sine(n, 200), n => 200);
			Feed.WaitFor(() => scope.Data.plChA.ValueCount == 3000);
			return scope;
		}

		static void AssertShowsA(BitmapScope scope, Bitmap frame, double valuePerDiv, double offset) {
			int x = scope.Renderer.ScrollPoint;
			// At most 1000 columns are checked from the scroll point, and none past the 3000th
			// sample.
			int count = System.Math.Min(1000, 3000 - x);
			scope.AssertTrace(frame, i => scope.Data.plChA[x + i] + offset, count, valuePerDiv, A);
		}

		[Fact]
		public void LiveDisplay_DrawsTheSine_RedrawsOnScaleOffsetAndEnable() {
			using(BitmapScope scope = Acquired()) {
				scope.Data.AcquiringData = true;
				AssertShowsA(scope, scope.Frame(), 1, 0);
				// Volts(Mid) = 10.52 × 2048 / 4095 ≈ 5.261, so the shown sweep starts at the
				// threshold crossing, to one decimal.
				Assert.Equal(5.261, scope.Data.plChA[scope.Renderer.ScrollPoint], 1);

				scope.Data.Parameters.ChannelA.ValuePerVerticalDiv = 2;
				AssertShowsA(scope, scope.Frame(), 2, 0);
				scope.Data.Parameters.ChannelA.YOffset = 4;
				AssertShowsA(scope, scope.Frame(), 2, 4);

				// The phosphor trails of earlier sweeps fade out within about 0.6 s.
				scope.Data.Parameters.ChannelA.Enabled = false;
				System.Threading.Thread.Sleep(700);
				Assert.Equal(0, BitmapScope.CountNear(scope.Frame(), A));
			}
		}

		[Fact]
		public void StoppedView_KeepsTheTrace_ScrollsAndDragsWithinTheData() {
			using(BitmapScope scope = Acquired()) {
				scope.Data.AcquiringData = true;
				scope.Frame();
				scope.Data.AcquiringData = false;
				AssertShowsA(scope, scope.Frame(), 1, 0);

				scope.Renderer.GraphScrolled(500);
				Bitmap frame = scope.Frame();
				Assert.Equal(500, scope.Renderer.ScrollPoint);
				AssertShowsA(scope, frame, 1, 0);

				scope.Renderer.HorizonralDragStart(400);
				scope.Renderer.HorizontallyDragged(-5000, scope.Renderer.TotalValCount - 1);
				// Dragging far left stops at 2000, which still leaves the last 1000 of the 3000
				// samples on screen. Dragging far right stops at 0.
				Assert.Equal(2000, scope.Renderer.ScrollPoint);
				scope.Renderer.HorizonralDragStart(0);
				scope.Renderer.HorizontallyDragged(5000, scope.Renderer.TotalValCount - 1);
				Assert.Equal(0, scope.Renderer.ScrollPoint);
				AssertShowsA(scope, scope.Frame(), 1, 0);
			}
		}

		[Fact]
		public void Cursors_ReadTheDrawnSample_DrawVerticalCursor_ClearOutside() {
			using(BitmapScope scope = Acquired()) {
				scope.Renderer.GraphScrolled(100);
				scope.Renderer.MouseMoved((int)scope.Pixel(300, 0, 1).X);
				scope.Frame();
				int column = scope.Renderer.MouseIndexX;
				// Converting the pixel back to a column may land one off. CursorY is the sample
				// under that column, and CursorX is its index in the stored data, the scroll point
				// 100 plus the column.
				Assert.InRange(column, 299, 301);
				Assert.Equal((float)scope.Data.plChA[100 + column], scope.Data.Parameters.ChannelA.CursorY, 4);
				Assert.Equal(100 + column, scope.Renderer.CursorX);

				scope.Renderer.AssignVerticalCursorPositions(250, int.MaxValue);
				Bitmap frame = scope.Frame();
				// Counts white pixels in the three pixel columns around column 250.
				int x = (int)System.Math.Round(scope.Pixel(250, 0, 1).X), white = 0;
				for(int y = 0; y < frame.Height; y++)
					for(int dx = -1; dx <= 1; dx++)
						if(BitmapScope.Near(frame.GetPixel(x + dx, y), Color.White)) white++;
				Assert.True(white > 100, white + " white pixels in the cursor's column");

				// A mouse position of −1 lies off the chart, so the index and both readings go
				// back to their unset values.
				scope.Renderer.MouseMoved(-1);
				scope.Frame();
				Assert.Equal(-1, scope.Renderer.MouseIndexX);
				Assert.Equal(float.MaxValue, scope.Renderer.CursorX);
				Assert.Equal(float.MaxValue, scope.Data.Parameters.ChannelA.CursorY);
			}
		}

		[Fact]
		public void TimeMarkers_DeltaTIsTheTimeFromMarkerAToMarkerB() {
			using(BitmapScope scope = Acquired()) {
				scope.Data.Parameters.Sampling.SampleInterval = 0.002;
				scope.Renderer.CursorDragged((int)System.Math.Round(scope.Pixel(200, 0, 1).X), 0, ChartAxis.xAxis, true);
				scope.Frame();
				Assert.Equal(float.MaxValue, scope.Renderer.DeltaT);

				// A marker's pixel maps to its column within about one column (2 ms).
				scope.Renderer.CursorDragged((int)System.Math.Round(scope.Pixel(450, 0, 1).X), 0, ChartAxis.xAxis, false);
				scope.Frame();
				// Markers at columns 200 and 450 are 250 × 0.002 = 0.5 s apart. Moving the second
				// marker to column 100 gives −100 × 0.002 = −0.2 s, so the sign follows the
				// markers' order.
				Assert.InRange(scope.Renderer.DeltaT, 0.495f, 0.505f);
				scope.Renderer.CursorDragged((int)System.Math.Round(scope.Pixel(100, 0, 1).X), 0, ChartAxis.xAxis, false);
				scope.Frame();
				Assert.InRange(scope.Renderer.DeltaT, -0.205f, -0.195f);
			}
		}

		[Fact]
		public void Snapshot_DrawsTheCurrentFrameToAnotherGraphics() {
			using(BitmapScope scope = Acquired()) {
				scope.Renderer.GraphScrolled(700);
				scope.Frame();
				using(Bitmap snapshot = new Bitmap(800, 500)) {
					using(Graphics g = Graphics.FromImage(snapshot))
						scope.Renderer.ForceRenderToGraphics(g);
					// At scroll point 700, 1000 columns still fit within the 3000 samples, so the
					// snapshot is checked across its full width.
					AssertShowsA(scope, snapshot, 1, 0);
				}
			}
		}
	}
}
