using DordaVio;
using System;

namespace DordaVio.Toolset.Setups.Sensors
{
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	// Simple newtons based solver to handle the case where there is no solution of the form y=f(x)
	// Equation:  0 = f(y) - x;
	internal sealed class PolynomialSolver
	{
		const int s_maxIterations = 100;
		const double s_solutionThreshold = 0.00000001;
		int m_order;
		double[] m_coefficients;

		public PolynomialSolver(double[] coefficients)
		{
			// validate the inputs
			if (coefficients == null)
				throw new ArgumentNullException("coefficients");
			if (coefficients.Length == 0)
				throw new ArgumentException("There must be at least one coefficient", "coefficients");

			// remember them
			m_coefficients = coefficients;
			m_order = coefficients.Length - 1;
		}

		/// <summary>
		/// Newton iteration stopping when a step moves less than 1e-8 or after 100 steps; a zero
		/// derivative ends it early and returns the current guess.
		/// </summary>
		public double SolveForZero(double initialGuess)
		{
			double x = initialGuess;
			double xn = x;

			// keep solving until we converge
			int iterationCount = 0;
			double diff;

			// For {2, 0, -8} the derivative is {4, 0}, i.e. 4x.
			PolynomialSolver derivative = Differentiate();
			do
			{
				// get the differential value
				double deriv = derivative.Evaluate(x);
				if (deriv == 0)
				{
					break;
				}

				// get the next guess
				xn = x - Evaluate(x) / deriv;

				// calc the difference
				diff = Math.Abs(xn - x);

				// store it
				x = xn;

				// inc the iterations
				iterationCount++;
			} while (diff > s_solutionThreshold && iterationCount < s_maxIterations);

			// stop
			return xn;
		}

		private PolynomialSolver Differentiate()
		{
			// A constant's derivative is the single zero coefficient, so solving it breaks on the
			// first iteration.
			if (m_order == 0)
			{
				// zero
				return new PolynomialSolver(new double[1]);
			}

			double[] derivativeCoefs = new double[m_order]; // original order-1 + 1 for new count
			for (int i = m_order, j = 0; j < m_coefficients.Length - 1; j++)
			{
				// multiply by order
				derivativeCoefs[j] = i * m_coefficients[j];
				// dec the order
				i--;
			}
			return new PolynomialSolver(derivativeCoefs);
		}

		private double Evaluate(double x)
		{
			double result = 0;
			double theX = 1;
			// Walks from the constant term upward, multiplying the power of x each step.
			for (int i = m_coefficients.Length - 1; i >= 0; i--)
			{
				if (m_coefficients[i] != 0)
					result += m_coefficients[i] * theX;
				theX = theX * x;
			}
			return result;
		}
	}
}
