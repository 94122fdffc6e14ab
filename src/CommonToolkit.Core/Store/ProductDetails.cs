using System;

namespace CommonToolkit.Core.Store
{
    /// <summary>
    /// The licence of a product the user owns.
    /// </summary>
    public class ProductDetails
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProductDetails"/> class.
        /// </summary>
        public ProductDetails(bool isActive, string productId, DateTime expiration)
        {
            // Values are stored as given without checks, and none can change after construction.
            this.IsActive = isActive;
            this.ProductId = productId;
            this.Expiration = expiration;
        }

        /// <summary>
        /// Gets a value indicating whether the licence is active.
        /// </summary>
        public bool IsActive { get; }

        /// <summary>
        /// Gets the product id.
        /// </summary>
        public string ProductId { get; }

        /// <summary>
        /// Gets the expiration time of the licence.
        /// </summary>
        public DateTime Expiration { get; }
    }
}
