using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Jalvivik.MessangerTng.WPF.Views
{
    /// <summary>
    /// Shows the messenger's windows: in the bottom right corner of the work area, sliding up
    /// into place unless animation is off, or in the middle of the screen.
    /// </summary>
    internal static class WindowPlacement
    {
        public static void ShowInCorner(Window window, bool animate)
        {
            Rect area = SystemParameters.WorkArea;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // Placed below the corner before it is shown, so it does not show elsewhere first; its
            // size is known once it is shown (SizeToContent).
            window.Left = area.Right - (double.IsNaN(window.Width) ? 0 : window.Width);
            window.Top = area.Bottom;
            window.Show();
            // With a work area ending at 1920 x 1040 and a 360 x 200 window, Left is 1560 and Top
            // is 840.
            window.Left = area.Right - window.ActualWidth;
            double top = area.Bottom - window.ActualHeight;
            if (!animate)
            {
                window.Top = top;
                return;
            }

            window.Top = area.Bottom;
            // The window slides from just below the work area to its final Top over 400 ms.
            DoubleAnimation slide = new DoubleAnimation(area.Bottom, top, TimeSpan.FromMilliseconds(400)) { FillBehavior = FillBehavior.Stop };
            // The animation stops holding Top when it ends, so the final place is set then.
            slide.Completed += (s, e) => window.Top = top;
            window.BeginAnimation(Window.TopProperty, slide);
        }

        /// <summary>
        /// Keeps a corner window in its corner when its size changes (a page asking for its size).
        /// </summary>
        public static void KeepInCorner(Window window)
        {
            Rect area = SystemParameters.WorkArea;
            window.Left = area.Right - window.ActualWidth;
            window.Top = area.Bottom - window.ActualHeight;
        }

        public static void ShowCentered(Window window)
        {
            // CenterScreen applies only at the first show; a later change of size does not
            // re-centre the window.
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Show();
        }
    }
}
