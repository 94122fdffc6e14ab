namespace CommonToolkit.Core.Store
{
    /// <summary>
    /// Answers of the purchase loading dialog.
    /// </summary>
    public enum PurchaseDialogResult
    {
        /// <summary>
        /// Only Ok lets BuyAsync go on to the store purchase.
        /// </summary>
        Ok,
        Cancel
    }
}
