using System.Collections.Generic;
using System.Threading.Tasks;

namespace CommonToolkit.Controls.MessageBox
{
    /// <summary>
    /// Shows message boxes. The application binds its own.
    /// </summary>
    public interface IMessageBoxProvider
    {
        /// <summary>
        /// Shows a message with buttons; the pressed button's action runs.
        /// </summary>
        Task ShowAsync(string content, string title, IEnumerable<CustomButton> buttons);

        /// <summary>
        /// Shows a message with a button that closes it.
        /// </summary>
        Task ShowAsync(string message, string title);
    }
}
