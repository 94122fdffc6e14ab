namespace PromotionService.DataAccess
{
    /// <summary>
    /// Where the result of a response came from.
    /// </summary>
    internal enum DataAccessMode
    {
        /// <summary>
        /// From the network.
        /// </summary>
        Network,

        /// <summary>
        /// From the local cache.
        /// </summary>
        Inner
    }
}
