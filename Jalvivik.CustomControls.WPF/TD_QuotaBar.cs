/*
 * Defines a templated control that exposes UsedWidth and EstimatedWidth as double dependency
 * properties for its template to bind. The static constructor registers both properties and points
 * the default style key at its own type.
 */
using Jalvivik.Common;
using System.Management;
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.CustomControls.WPF
{
    public class TD_QuotaBar : Control
    {
        /// <summary>
        /// Set by the static constructor; registering without metadata gives both properties a
        /// default of 0.0 and no change callback.
        /// </summary>
        public static DependencyProperty UsedWidthProperty;
        public static DependencyProperty EstimatedWidthProperty;
        public double UsedWidth
        {
            get { return (double)GetValue(UsedWidthProperty); }
            set { SetValue(UsedWidthProperty, value); }
        }
        public double EstimatedWidth
        {
            get { return (double)GetValue(EstimatedWidthProperty); }
            set { SetValue(EstimatedWidthProperty, value); }
        }
        static TD_QuotaBar()
        {
            UsedWidthProperty = DependencyProperty.Register("UsedWidth", typeof(double), typeof(TD_QuotaBar));
            EstimatedWidthProperty= DependencyProperty.Register("EstimatedWidth", typeof(double), typeof(TD_QuotaBar));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TD_QuotaBar), new FrameworkPropertyMetadata(typeof(TD_QuotaBar)));

           
        }
    }
}
