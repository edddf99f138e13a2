namespace TextObserver.Core
{
    /// <summary>
    /// One row of a specificity breakdown: the specificity of a search result
    /// within one partition of the corpus, with its frequency there and the
    /// value rounded to a whole number.
    /// </summary>
    public sealed record SpecificityPartitionRow(
        string Partition,
        int PartitionSize,
        int Frequency,
        double Specificity,
        int RoundedSpecificity)
    {
        /// <summary>
        /// The label for this row's partition: the value, followed by the
        /// unit's size in words.
        /// </summary>
        public string PartitionLabel => $"{Partition}, {PartitionSize}w";
    }
}
