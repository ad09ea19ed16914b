/*
 * Declares a templated control with no state of its own, drawn entirely by its type-keyed default
 * style.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.CustomControls.WPF
{
    public class TD_ProfileImage : Control
    {
        static TD_ProfileImage()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TD_ProfileImage), new FrameworkPropertyMetadata(typeof(TD_ProfileImage)));
        }
    }
}
