/*
 * Describes a shift that can carry optional time limits. Each query passes through to Bounds when
 * it is set. Without Bounds, each query returns the widest range: a count from 0 to int.MaxValue,
 * or a start from 0 to int.MaxValue.
 */
namespace Constraints
{
    class CoveredShift : Shift
    {
        /// <summary>
        /// Left null means unconstrained. Once it is set, the per-day start answers come from
        /// TimeLimits, which returns 0 and -1 for a day outside its range.
        /// </summary>
        internal Scheduling.TimeLimits Bounds;
        internal CoveredShift(string code) : base(code)
        {
        }
        internal int MinCount()
        {
            if (this.Bounds != null)
            {
                return Bounds.MinCount();
            }
            return 0;
        }
        internal int MaxCount()
        {
            if (this.Bounds != null)
            {
                return Bounds.MaxCount();
            }
            return int.MaxValue;
        }
        internal int MinStartAt(int day)
        {
            if (this.Bounds != null)
            {
                return Bounds.GetStartMin(day);
            }
            return 0;
        }
        internal int MaxStartAt(int day)
        {
            if (this.Bounds != null)
            {
                return Bounds.GetStartMax(day);
            }
            return int.MaxValue;
        }
    }
}
