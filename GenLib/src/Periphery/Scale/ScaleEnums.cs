/*
 * Units, weight kinds and scale models for the scale code; ConfigVars uses UnitOfMessure for
 * displayed weights.
 */
namespace GenLib.Periphery.Scale
{
    public enum UnitOfMessure
    {
        Kg,
        Lb,
        /// <summary>The long ton of 2240 lb.</summary>
        Ton,
        Tonne,
        Gramme
    }

    public enum WeightType
    {
        Gross,
        Net
    }

    public enum ScaleType
    {
        Unknown,
        MettlerToledoIND570
    }
}
