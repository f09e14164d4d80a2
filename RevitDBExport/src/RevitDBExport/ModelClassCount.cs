namespace RevitDBExport
{
    /// <summary>
    /// Represents the count and percentage for a specific model classification.
    /// </summary>
    internal class ModelClassCount
    {
        /// <summary>
        /// The model classification type.
        /// </summary>
        internal ModelClassification.ModelClassEnum Class { get; set; }

        /// <summary>
        /// The count of elements in this classification.
        /// </summary>
        internal int Count { get; set; }

        /// <summary>
        /// The percentage of this classification relative to a given total.
        /// </summary>
        internal double Percentage { get; set; }

        /// <summary>
        /// Initializes a new instance of ModelClassCount.
        /// </summary>
        internal ModelClassCount()
        {
            Count = 0;
        }

        /// <summary>
        /// Recalculates percentage based on total count.
        /// </summary>
        /// <param name="total">Total count of all classifications.</param>
        internal void UpdatePercentage(int total)
        {
            if (total == 0)
            {
                Percentage = 0.0;
                return;
            }

            Percentage = (Count / (double)total) * 100.0;
        }
    }
}
