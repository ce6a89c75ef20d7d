namespace ELNODOR.VDAS.VdasPlus {

	#region using directives

	using System;

	#endregion

	/// <summary>
	/// A class for calculating smoothed and optionally derived data values using a Savitzky-Golay smooting filter
	/// </summary>
	internal class SavitzkyGolay {

		/// <summary>
		/// The coefficients and the scale factor are returned through the ref parameters. For
		/// example, 4 points becomes 5, which gives 2 points on each side of the centre.
		/// </summary>
		public SavitzkyGolay(int numberOfPoints, int derivativeOrder, int polynomialOrder, double interval, ref double[] coefficients, ref double scaleFactor) {
			// An even number of points is rounded up to the next odd number.
			numberOfPoints = 1 + 2 * (numberOfPoints / 2);
			// This is the half-width of the window, used for both the left and right point counts,
			// so the filter is always symmetric.
			int halfWidth = (numberOfPoints - 1) / 2;
			coefficients = new double[numberOfPoints];

			scaleFactor = 1.0;
			// The scale factor is derivativeOrder! / interval^derivativeOrder. For example, order
			// 2 with interval 0.5 gives 2 / 0.25 = 8. For order 0 it stays 1.
			if(derivativeOrder > 0) {
				double partResult = derivativeOrder;
				for(int factor = derivativeOrder - 1; factor >= 1; factor--)
					partResult *= factor;
				scaleFactor = partResult / Math.Pow(interval,derivativeOrder);
			}
			GetCoefficients(halfWidth, halfWidth, derivativeOrder, polynomialOrder, coefficients);
		}

		/// <summary>
		/// Get the filter coefficients
		/// </summary>
		/// <param name="leftpoints"> number of values to the left of the center value </param>
		/// <param name="rightpoints"> number of values to the right of the center value </param>
		/// <param name="derivativeorder"> order of the derivative </param>
		/// <param name="polynomialorder"> order of the polynomial used to approximate the data  </param>
		/// <param name="coefficients"> storage for the filter coefficients. It is assumed that it is already dimensioned to the required size. Normally this would be leftpoints+rightpoints+1 </param>
		public static void GetCoefficients(int leftpoints, int rightpoints, int derivativeorder, int polynomialorder, double[] coefficients) {
			int size = leftpoints + rightpoints+1;
	    
			// These checks run before any matrix work. An invalid argument throws
			// ArgumentException, and the coefficients array is left untouched.
			if(leftpoints<0)
				throw new ArgumentException("Argument leftpoints must not be <=0!");

			if(rightpoints<0)
				throw new ArgumentException("Argument rightpoints must not be <=0!");
	    
			if(size<=1)
				throw new ArgumentException("Argument leftpoints and rightpoints must not both be zero!");
	    
			if(polynomialorder>=size)
				throw new ArgumentException("Argument polynomialorder must be less than total number of points");
	    
			if(derivativeorder>polynomialorder)
				throw new ArgumentException("Argument derivativeorder must not be greater than polynomialorder!");
	    
			if((coefficients==null)||(coefficients.Length<size))    
				throw new ArgumentException("Vector of coefficients is either null or too short");
	    
			// A is the normal matrix of the least-squares fit, where A[j,k] is the sum over the
			// window of x^(j+k) and x runs from -leftpoints to rightpoints.
			Mapack.Matrix A=new Mapack.Matrix(polynomialorder+1, polynomialorder+1);

			double[] xarray = new Double[size];

			Mapack.Matrix Evect;
			Mapack.Matrix Xvect;

			for(int i=0; i< size; i++)
				xarray[i] = 1.0;

			// Each pass fills the anti-diagonal j+k = col with the sum of x^col, then raises
			// xarray to the next power. This loop covers anti-diagonals 0 to polynomialorder.
			for(int col = 0; col <= polynomialorder; col++) {
				double sum = VectorSum(xarray);
				for(int row=0;row<=col;row++) A[col-row,row] = sum;
				for(int i=0;i<size;i++)  xarray[i] *= i - leftpoints;
			}

			// xarray continues from the power reached above, filling the remaining anti-diagonals
			// polynomialorder+1 to 2*polynomialorder.
			for(int col = polynomialorder-1; col >= 0; col--) {
				double sum = VectorSum(xarray);
				for(int row=0; row<=col; row++)  A[polynomialorder-row, polynomialorder - col + row] = sum;
				for(int i=0;i<size;i++) xarray[i] *= i-leftpoints;
			}

			Mapack.LuDecomposition LU = new Mapack.LuDecomposition(A);
			Evect = new Mapack.Matrix(polynomialorder+1, 1);
			// The unit vector selects the polynomial term of the requested derivative order. The
			// solution gives that term's weights as a polynomial in x.
			Evect[derivativeorder,0] = 1.0;
			Xvect = LU.Solve(Evect);

			// Each coefficient is that weight polynomial evaluated at its offset from the centre. Index 0 of
			// coefficients corresponds to offset -leftpoints.
			for(int offset = -leftpoints; offset <= rightpoints; offset++) {
				double sum = 0.0;
				double xval = 1.0;
				int col = 0;
				while(col <= polynomialorder) {
					sum +=  Xvect[col, 0] * xval;
					col++;
					xval *= offset;
				}
				coefficients[offset + leftpoints] = sum;
			}
		}

		/// <summary>
		/// Sum the values in the array
		/// </summary>
		/// <param name="xarray">array to be summed</param>
		/// <returns>sum</returns>
		public static double VectorSum(double[] xarray) {
			double sum = 0.0;
			for(int i=0;i<xarray.Length;i++) sum += xarray[i];
			return sum;
		}
	}
}
