using System;

namespace CommonToolkit.Core.Store
{
    /// <summary>
    /// Describes a successful purchase.
    /// </summary>
    public class PurchaseSuccessfulEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PurchaseSuccessfulEventArgs"/> class.
        /// </summary>
        public PurchaseSuccessfulEventArgs(string productId)
        {
            // Receipt stays null unless a caller sets it; StoreContextProvider never sets it.
            this.ProductId = productId;
        }

        /// <summary>
        /// Gets the purchased product id.
        /// </summary>
        public string ProductId { get; }

        /// <summary>
        /// Gets or sets the purchase receipt, when the store gives one.
        /// </summary>
        public string Receipt { get; set; }
    }
}
