using System;

namespace CommonToolkit.Controls.MessageBox
{
    /// <summary>
    /// A message box button.
    /// </summary>
    public class CustomButton
    {
        /// <summary>
        /// Gets or sets the button text.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the action that runs when the button is pressed.
        /// </summary>
        public Action Action { get; set; }
    }
}
