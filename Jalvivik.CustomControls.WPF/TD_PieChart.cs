/*
 * Declares a templated control whose only state is the Percentage double, defaulting to 0.0. Its
 * appearance comes from the default style keyed to its type, which the static constructor
 * registers.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.CustomControls.WPF
{
    public class TD_PieChart : Control
    {
        static TD_PieChart()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TD_PieChart), new FrameworkPropertyMetadata(typeof(TD_PieChart)));
        }
        public static readonly DependencyProperty PercentageProperty = DependencyProperty.Register("Percentage", typeof(double), typeof(TD_PieChart), new PropertyMetadata(0.0, new PropertyChangedCallback(changedhere)));
        
        /// <summary>
        /// Runs on every Percentage change, but with an empty body, so changes reach the view only
        /// through template bindings.
        /// </summary>
        private static void changedhere(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
        }
        public double Percentage
        {
            get
            {
                return (double)GetValue(PercentageProperty);
            }
            set
            {
                SetValue(PercentageProperty, value);
            }
        }
    }
}
