using System.Windows;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Handler signature for QueryMoveFocusEventArgs events.
    /// </summary>
    public delegate void QueryMoveFocusEventHandler(object sender, QueryMoveFocusEventArgs e);
}
