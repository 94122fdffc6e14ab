namespace CommonToolkit.Core.Analytics
{
    /// <summary>
    /// Sends analytics. The application binds its own.
    /// </summary>
    public interface IAnalyticProvider
    {
        /// <summary>
        /// Sends a purchase.
        /// </summary>
        void SendTransaction(string productId, string formattedPrice, string market);
    }
}
