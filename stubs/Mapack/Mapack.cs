// Stand-in for Mapack, the matrix library SavitzkyGolay uses. It hands on to MathNet.Numerics.
using MathNet.Numerics.LinearAlgebra;

namespace Mapack {
	public class Matrix {
		internal readonly Matrix<double> values;

		public Matrix(int rows, int columns) : this(Matrix<double>.Build.Dense(rows, columns)) { }

		internal Matrix(Matrix<double> values) {
			this.values = values;
		}

		public double this[int row, int column] {
			get { return values[row, column]; }
			set { values[row, column] = value; }
		}
	}

	public class LuDecomposition {
		private readonly MathNet.Numerics.LinearAlgebra.Factorization.LU<double> lu;

		public LuDecomposition(Matrix value) {
			lu = value.values.LU();
		}

		public Matrix Solve(Matrix value) {
			return new Matrix(lu.Solve(value.values));
		}
	}
}
