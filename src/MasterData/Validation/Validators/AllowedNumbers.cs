namespace QUADATO.Harness.StdProviders.MasterData.Validation.Validators
{
    /// <summary>
    /// Specifies whether positive, negative or zero numbers are allowed.
    /// </summary>
    public enum AllowedNumbers
    {
        /// <summary>
        /// Starts at 1, so the default value 0 is none of these options.
        /// </summary>
        All = 1,
        PositiveWithZero,
        Positive,
        NegativeWithZero,
        Negative
    }
}
