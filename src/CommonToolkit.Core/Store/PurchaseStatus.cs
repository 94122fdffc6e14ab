namespace CommonToolkit.Core.Store
{
    /// <summary>
    /// Outcomes of a purchase.
    /// </summary>
    public enum PurchaseStatus
    {
        /// <summary>
        /// Also the result when the purchase was cancelled or failed.
        /// </summary>
        NotPurchased,
        Purchased,
        AlreadyPurchased
    }
}
