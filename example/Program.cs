using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using AcquisitionControllerStandIn;
using ELNODOR.VDAS.VdasPlus;

namespace ScopeExample {
	/// <summary>
	/// A scope window: the caller of VdasPlusData, fed by the acquisition controller's stand-in.
	/// Space starts and stops the acquisition; while stopped a mouse drag pans; S saves the frame
	/// to scope.png.
	/// </summary>
	class ScopeForm : Form {
		private readonly PictureBox picture = new PictureBox();
		private readonly VdasPlusData data;
		private readonly AcquisitionController controller;

		ScopeForm() {
			Text = "Scope";
			ClientSize = new Size(800, 500);
			KeyPreview = true;
			picture.Dock = DockStyle.Fill;
			Controls.Add(picture);

			data = new VdasPlusData(this);
			// A rising trigger on A at mid-scale: 2048 of 4095 on the 10.52 V range.
			data.Parameters.Trigger.TriggerSrc = Trigger.TriggerSource.LevelA;
			// This comes to about 5.261 V.
			data.Parameters.ChannelA.LevelThreshold = 10.52 * 2048 / 4095;
			// Matches the 20000 samples a second given to the controller below.
			data.Parameters.Sampling.SampleInterval = 1.0 / 20000;
			data.RestartThreads();
			controller = new AcquisitionController(data, 20000, 50, 20);

			picture.Resize += (s, e) => AssignTarget();
			picture.MouseMove += OnMouseMove;
			picture.MouseLeave += (s, e) => data.Renderer.MouseMoved(-1);
			picture.MouseDown += (s, e) => data.Renderer.HorizonralDragStart(e.X);
		}

		protected override void OnShown(EventArgs e) {
			base.OnShown(e);
			AssignTarget();
			// Frames are painted only once there is a target to paint them to.
			data.Renderer.OnReadyToPaintUI += () => {
				// BeginInvoke runs the paint on the form's thread without blocking the renderer,
				// and a disposed form is skipped.
				if(!IsDisposed) BeginInvoke((Action)PaintFrame);
			};
			controller.Start();
			data.AcquiringData = true;
		}

		private void AssignTarget() {
			// A minimized or collapsed picture box has no area to draw into, so it keeps the
			// previous target.
			if(picture.Width < 1 || picture.Height < 1) return;
			data.Renderer.AssignTargetGraphicsObj(picture.CreateGraphics());
			data.Renderer.GraphResize(picture.ClientSize);
		}

		private void PaintFrame() {
			data.Renderer.PaintGraphImageToUI();
			Render r = data.Renderer;
			Text = string.Format("Scope  {0}  x {1}  A {2}  B {3}", data.AcquiringData ? "running" : "stopped",
				Reading(r.CursorX), Reading(data.Parameters.ChannelA.CursorY), Reading(data.Parameters.ChannelB.CursorY));
		}

		private static string Reading(float value) {
			// float.MaxValue means there is no reading under the mouse, so it is shown as a dash.
			return value == float.MaxValue ? "-" : value.ToString("0.###");
		}

		private void OnMouseMove(object sender, MouseEventArgs e) {
			// Panning only works while stopped, and it is bounded by the last value index.
			if(e.Button == MouseButtons.Left && !data.AcquiringData)
				data.Renderer.HorizontallyDragged(e.X, data.Renderer.TotalValCount - 1);
			data.Renderer.MouseMoved(e.X);
		}

		protected override void OnKeyDown(KeyEventArgs e) {
			base.OnKeyDown(e);
			if(e.KeyCode == Keys.Space)
				data.AcquiringData = !data.AcquiringData;
			else if(e.KeyCode == Keys.S) {
				using(Bitmap frame = new Bitmap(picture.Width, picture.Height)) {
					using(Graphics g = Graphics.FromImage(frame))
						data.Renderer.ForceRenderToGraphics(g);
					frame.Save("scope.png", ImageFormat.Png);
				}
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e) {
			// The controller is stopped first, and Stop waits for any running batch to finish, so
			// no raw samples arrive while the data threads shut down.
			controller.Stop();
			data.StopThreads();
			data.Dispose();
			base.OnFormClosing(e);
		}

		[STAThread]
		static void Main() {
			Application.Run(new ScopeForm());
		}
	}
}
