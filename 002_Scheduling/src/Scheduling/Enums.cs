namespace Scheduling
{
    /// <summary>
    /// Whether a limit is an upper or a lower bound. The default value is Max.
    /// </summary>
    internal enum LimitKind
    {
        Max = 0,

        Min = 1,
    }

    /// <summary>
    /// How a deviation is turned into a cost: scaled by the weight, squared and scaled, or the
    /// weight alone. The default value is Linear.
    /// </summary>
    internal enum PenaltyFunction
    {
        Linear = 0,

        Quadratic = 1,

        Constant = 2,
    }

    /// <summary>
    /// The status of a shift: a normal (solution or solver) shift, a fixed shift, or a semi-fixed
    /// (external) shift. The default value is Normal.
    /// </summary>
    internal enum CoverMode
    {
        Normal = 0,

        Fixed = 1,

        SemiFixed = 2,
    }
}
