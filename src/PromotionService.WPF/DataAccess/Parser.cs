namespace PromotionService.DataAccess
{
    /// <summary>
    /// Turns the text of a response into a result.
    /// </summary>
    internal abstract class Parser<T>
    {
        /// <summary>
        /// Called only for a success status with non-empty text. The returned Response replaces the
        /// default one as is.
        /// </summary>
        public abstract Response<T> Parse(string data);
    }
}
