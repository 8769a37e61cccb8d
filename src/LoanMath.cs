/*
 * Computes the annuity factor, the present value of one unit paid monthly for monthCount months at
 * monthRate.
 */
using System;

namespace LoanCalculationControl
{
    public class LoanMath
    {
        LoanMath()
        {
        }

        public static double CalculateDiscountRate(double monthRate, int monthCount)
        {
            return (Math.Pow(1 + monthRate, monthCount) - 1) / (monthRate * Math.Pow(1 + monthRate, monthCount));
        }
    }
}
