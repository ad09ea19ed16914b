using System.Windows;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Handler signature for QueryMoveFocusEventArgs events.
    /// </summary>
    public delegate void QueryMoveFocusEventHandler(object sender, QueryMoveFocusEventArgs e);

    /// <summary>
    /// Asks whether focus may leave a control in the given direction; a handler clears
    /// CanMoveFocus to keep it.
    /// </summary>
    public class QueryMoveFocusEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// The direction is fixed at construction; handlers can read it but not change it.
        /// </summary>
        public QueryMoveFocusEventArgs(FocusNavigationDirection direction)
        {
            NavigationDirection = direction;
        }

        public FocusNavigationDirection NavigationDirection { get; }

        /// <summary>
        /// Starts as true, so focus may move unless some handler sets it to false. Handlers that do
        /// not care about the move can leave it alone.
        /// </summary>
        public bool CanMoveFocus { get; set; } = true;
    }
}
