// Stand-in for ZGraphPlus, the ZedGraph variant that Render draws with. It hands on to ZedGraph
// 5.2.1 and adds, as C# 14 extension members, only what Render and TimedPointArray use and
// ZedGraph lacks.
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using ZedGraph;

namespace ZGraphPlus {
	/// <summary>
	/// The flags the variant keeps on its curves, lines and line objects. ZedGraph's types have no
	/// room for them, so they are held beside each object for as long as it lives.
	/// </summary>
	public static class ZGraphPlusExtensions {
		sealed class CurveFlags {
			public bool Permanent, IsDead, IsBestFitTrace, IsPersistanceTrace;
			public Color OriginalColor;
		}
		sealed class Flag {
			public bool Value;
		}

		static readonly ConditionalWeakTable<LineItem, CurveFlags> curveFlags = new ConditionalWeakTable<LineItem, CurveFlags>();
		static readonly ConditionalWeakTable<object, Flag> flags = new ConditionalWeakTable<object, Flag>();

		// A curve's flags are made on the first use of any of them, which Render makes before it
		// changes the curve's colour, so OriginalColor keeps the colour the curve was created with.
		static CurveFlags Of(LineItem item) {
			return curveFlags.GetValue(item, i => new CurveFlags { OriginalColor = i.Color });
		}

		extension(LineItem item) {
			public bool Permanent { get => Of(item).Permanent; set => Of(item).Permanent = value; }
			public bool IsDead { get => Of(item).IsDead; set => Of(item).IsDead = value; }
			public bool IsBestFitTrace { get => Of(item).IsBestFitTrace; set => Of(item).IsBestFitTrace = value; }
			public bool IsPersistanceTrace { get => Of(item).IsPersistanceTrace; set => Of(item).IsPersistanceTrace = value; }
			public Color OriginalColor => Of(item).OriginalColor;
		}

		extension(Line line) {
			public bool AssumeAllValuesValid { get => flags.GetOrCreateValue(line).Value; set => flags.GetOrCreateValue(line).Value = value; }
		}

		extension(LineObj lineObj) {
			public bool IsVDASPlusIntersectionLine { get => flags.GetOrCreateValue(lineObj).Value; set => flags.GetOrCreateValue(lineObj).Value = value; }
		}

		extension(Scale scale) {
			/// <summary>ZedGraph makes every new axis linear; only another axis type changes it.</summary>
			public bool IsLinear {
				get => scale.Type == AxisType.Linear;
				set {
					if(value != (scale.Type == AxisType.Linear))
						throw new NotSupportedException("The axis type is set through Axis.Type.");
				}
			}
		}

		extension(ZOrder) {
			public static ZOrder B_InFront => ZOrder.A_InFront;
			public static ZOrder G_BehindAxis => ZOrder.D_BehindAxis;
		}

		extension(CoordType) {
			/// <summary>Fractions of the axis rectangle, from its top left.</summary>
			public static CoordType AxisFraction => CoordType.ChartFraction;
		}
	}

	/// <summary>
	/// A point list of fixed capacity whose storage is made once and reused after Clear.
	/// </summary>
	public class PointArray : IPointList {
		private readonly double[] xs;
		private readonly double[] ys;
		private int count;

		public PointArray(int capacity) {
			xs = new double[capacity];
			ys = new double[capacity];
		}

		public int Capacity { get { return xs.Length; } }
		public int Count { get { return count; } }

		public void Add(double x, double y) {
			xs[count] = x;
			ys[count] = y;
			count++;
		}

		public void Clear() { count = 0; }

		public double GetX(int index) { return xs[CheckIndex(index)]; }
		public double GetY(int index) { return ys[CheckIndex(index)]; }

		public PointPair this[int index] {
			get { return new PointPair(GetX(index), GetY(index)); }
		}

		public object Clone() {
			PointArray copy = new PointArray(Capacity);
			for(int i = 0; i < count; i++) copy.Add(xs[i], ys[i]);
			return copy;
		}

		private int CheckIndex(int index) {
			if(index < 0 || index >= count) throw new ArgumentOutOfRangeException("index");
			return index;
		}
	}

	/// <summary>A point whose values are taken as valid as they are.</summary>
	public struct PointPairNoInvalid {
		public double X;
		public double Y;
	}

	/// <summary>
	/// A symbol coloured by each point's Z through its gradient Fill, which ZedGraph's Symbol does
	/// for a Fill of type GradientByZ.
	/// </summary>
	public class GradientFillSymbolZ : Symbol, IDisposable {
		public GradientFillSymbolZ(SymbolType type, Fill fill) : base(type, fill.Color) {
			Fill = fill;
		}

		/// <summary>The Z that takes the Fill's last colour.</summary>
		public double RangeMax { get { return Fill.RangeMax; } set { Fill.RangeMax = value; } }

		/// <summary>A bitmap the symbols are drawn into; disposed with the symbol.</summary>
		public Bitmap DestBitmap { get; set; }

		public void Dispose() {
			if(DestBitmap != null) {
				DestBitmap.Dispose();
				DestBitmap = null;
			}
		}
	}
}
