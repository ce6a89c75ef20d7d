using System;
using System.ComponentModel;
using System.Drawing;

namespace ELNODOR.VDAS.VdasPlus {
	/// <summary>
	/// What every trace on the chart shares: how it is drawn, the reading under the mouse, the
	/// range it was last drawn with, and an optional fitted curve.
	/// </summary>
	public class TraceParams {
		/// <summary>None, or a polynomial in x (seconds) with coefficients FitCoefficients.</summary>
		public enum FitTypes { None, Polynomial }

		private bool enabled = true;
		private double valuePerVerticalDiv = 1;
		private double yOffset;
		private double minY = double.MaxValue;
		private double maxY = double.MinValue;

		public Color Color { get; set; }

		/// <summary>The name of the trace's own Y axis.</summary>
		public string UniqueStr { get; protected set; }

		/// <summary>The value under the mouse; float.MaxValue when there is none.</summary>
		public float CursorY { get; set; } = float.MaxValue;

		public bool Enabled {
			get { return enabled; }
			set { enabled = value; OnPropertyChanged("Enabled"); }
		}

		public double ValuePerVerticalDiv {
			get { return valuePerVerticalDiv; }
			set { valuePerVerticalDiv = value; OnPropertyChanged("ValuePerVerticalDiv"); }
		}

		public double YOffset {
			get { return yOffset; }
			set { yOffset = value; OnPropertyChanged("YOffset"); }
		}

		public double MinY { get { return minY; } }
		public double MaxY { get { return maxY; } }

		public void UpdateMinMax(double min, double max) {
			minY = min;
			maxY = max;
		}

		public void ResetMinMax() {
			minY = double.MaxValue;
			maxY = double.MinValue;
		}

		public FitTypes FitType { get; set; }

		/// <summary>The polynomial's coefficients, constant term first.</summary>
		public double[] FitCoefficients { get; set; } = new double[0];

		public int GetFittedCurveLineCount() { return 1; }

		public double[] GetFitCurveValue(double x) {
			double y = 0;
			for(int n = FitCoefficients.Length - 1; n >= 0; n--)
				y = y * x + FitCoefficients[n];
			return new[] { y };
		}

		/// <summary>The fitted curve is drawn halfway between the trace's colour and white.</summary>
		public Color FittedCurveColor(int line) {
			return Color.FromArgb((Color.R + 255) / 2, (Color.G + 255) / 2, (Color.B + 255) / 2);
		}

		protected virtual void OnPropertyChanged(string propertyName) { }
	}

	/// <summary>Percent = (volts - OffsetV) * Multiplier, used when DisplayVolts is false.</summary>
	public class ChannelUnits {
		public bool DisplayVolts = true;
		public double OffsetV;
		public double Multiplier = 1;
	}

	public class Channel : TraceParams, INotifyPropertyChanged {
		private readonly CircularArray<double> data;

		public Channel(CircularArray<double> data, string uniqueStr, bool linkedToCh1, Color color) {
			this.data = data;
			UniqueStr = uniqueStr;
			LinkedToCh1 = linkedToCh1;
			Color = color;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public CircularArray<double> Data { get { return data; } }
		public ChannelUnits Units { get; } = new ChannelUnits();

		/// <summary>The trigger level; double.MaxValue means none is set.</summary>
		public double LevelThreshold { get; set; } = double.MaxValue;

		/// <summary>True for channel A, whose axis a fitted curve is drawn on.</summary>
		public bool LinkedToCh1 { get; }

		protected override void OnPropertyChanged(string propertyName) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
