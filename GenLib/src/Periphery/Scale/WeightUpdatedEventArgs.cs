namespace GenLib.Periphery.Scale
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    ///     Event arguments for scale weight updated events
    /// </summary>
    public class WeightUpdatedEventArgs : EventArgs
    {
        #region Public Fields

        /// <summary>
        /// Not set by any constructor; stays false unless the receiver sets it.
        /// </summary>
        public bool IsAccumulatedWeight;

        public WeightData Weight;

        #endregion

        /// <summary>
        ///     Creates a WeightUpdatedEventArgs instance
        /// </summary>
        /// <param name="weightInKg">
        ///     Weight in Kg
        /// </param>
        public WeightUpdatedEventArgs(float weightInKg)
            : this(weightInKg, UnitOfMessure.Kg)
        {
        }

        /// <summary>
        ///     Creates a WeightUpdatedEventArgs instance
        /// </summary>
        /// <param name="weight">
        ///     Amount of Weight 
        /// </param>
        /// <param name="unit">
        ///  Unit of Weight
        /// </param>
        public WeightUpdatedEventArgs(float weight, UnitOfMessure unit)
        {
            // Weight type becomes Net via the WeightData constructor.
            this.Weight = new WeightData(weight, unit);
        }

        /// <summary>
        ///     Creates a WeightUpdatedEventArgs instance
        /// </summary>
        /// <param name="weight">
        ///     Amount and unit of weight updated
        /// </param>
        public WeightUpdatedEventArgs(WeightData weight)
        {
            // Keeps the given weight as is, including its unit and weight type.
            this.Weight = weight;
        }

        #region Public Properties

        /// <summary>
        ///     Whether the scale is in motion (i.e. weight is not settled).
        /// </summary>
        public bool IsMotion { get; set; }

        /// <summary>
        /// Whether the scale failed to generate valid weight reading
        /// </summary>
        public bool IsError { get; set; }

        #endregion
    }
}
