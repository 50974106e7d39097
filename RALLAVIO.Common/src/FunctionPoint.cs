/*
 * Holds an argument and value pair of a sampled function, with a non-generic IComparer that lets
 * Array or ArrayList sorting order such points by argument.
 */
using System.Collections;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Summary description for FunctionPoint.
	/// </summary>
	public class FunctionPoint
	{
		protected double m_dArgument;
		protected double m_dFunctionValue;

		public FunctionPoint()
		{
			m_dArgument = 0;
			m_dFunctionValue = 0;
		}

		public FunctionPoint(double dArgument, double dFunctionValue)
		{
			m_dArgument = dArgument;
			m_dFunctionValue = dFunctionValue;
		}

		public double Argument
		{
			get {return m_dArgument;}
			set {m_dArgument = value;}
		}

		public double FunctionValue
		{
			get {return m_dFunctionValue;}
			set {m_dFunctionValue = value;}
		}
	}

	// FPArg comparator
	public class FunctionPointArgumentComparator : IComparer
	{
		protected bool m_bAscending;

		public FunctionPointArgumentComparator(bool bAscending)
		{
			m_bAscending = bAscending;
		}
		/// <summary>
		/// Both objects must be FunctionPoints or the casts throw. Equal arguments give 0;
		/// otherwise ascending returns 1 when x's argument is larger, and descending flips the
		/// sign, so arguments 1 and 2 give -1 ascending and 1 descending.
		/// </summary>
		public int Compare(object x, object y)
		{
			FunctionPoint fp1 = (FunctionPoint) x;
			FunctionPoint fp2 = (FunctionPoint) y;

			if (fp1.Argument == fp2.Argument)
			{
				return 0;
			}

			if (m_bAscending)
			{
				if (fp1.Argument > fp2.Argument)
				{
					return 1;
				}
				return -1;
			}
			else
			{
				if (fp1.Argument > fp2.Argument)
				{
					return -1;
				}
				return 1;
			}
		}
	}
}
