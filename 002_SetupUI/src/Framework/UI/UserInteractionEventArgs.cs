using System;
using System.Windows;

namespace SetupUI.Framework.UI
{
    /// <summary>
    /// A question for the user: the handler shows Message with Buttons and puts the answer in
    /// Result.
    /// </summary>
    public class UserInteractionEventArgs : EventArgs
    {
        public MessageBoxButton Buttons { get; set; }

        public string Message { get; set; }

        public MessageBoxResult Result { get; set; }
    }
}
