using System;
using Scheduling;
namespace ConstraintModel
{
    /// <summary>
    /// A weight with a penalty function, used to turn a violation amount into cost.
    /// </summary>
    internal class WeightedCost
    {
        internal string Label;
        internal PenaltyFunction Kind;
        /// <summary>
        /// Returns the weighted cost of the value.
        /// </summary>
        /// <param name="x">Binding value</param>
        /// <returns></returns>
        internal Double ApplyWeight(Double x)
        { 
            if (this.Kind == PenaltyFunction.Linear)
            {
                return this.Weight * x;
            }

            if( this.Kind == PenaltyFunction.Quadratic)
            {
                return this.Weight * (x*x);
            }

            if (this.Kind == PenaltyFunction.Constant)
            {
                return this.Weight;
            }

            // Any other Kind contributes no cost.
            return 0;
        }
        /// <summary>
        /// Returns the value rounded to an integer.
        /// </summary>
        /// <param name="x">Binding value</param>
        /// <returns></returns>
        internal Int32 RoundToInt(Double x)
        {
            // Rounds half up for non-negative values; negative values are truncated toward zero,
            // e.g. -1.7 becomes -1.
            return ( Int32 ) ( x + 0.5 );
        }
        /// <summary>
        /// Default
        /// </summary>
        internal Double Weight = 1000;
    }
}
