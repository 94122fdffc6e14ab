using System.Threading.Tasks;

namespace CommonToolkit.Core.Store
{
    /// <summary>
    /// A dialog shown before a purchase. The application implements it.
    /// </summary>
    public interface IPurchaseLoadingControl
    {
        /// <summary>
        /// Shows the dialog for the product.
        /// </summary>
        Task<PurchaseDialogResult> ShowAsync(string productId);

        /// <summary>
        /// Hides the dialog.
        /// </summary>
        void Hide();
    }
}
