/*
 * Extends ProgressBar so that a circular template can draw arcs, by turning progress values into
 * angles and sizing the control as a square. The inherited Value drives Angle through the
 * ValueChanged event. IntValue and IntValue2 drive IntAngle and IntAngle2 through property
 * callbacks, and each scales value / Maximum onto 0 to 359.999 degrees. A size change recomputes
 * the stroke thickness and both radii from the smaller side, and a Radius change then sets Width
 * and Height to the diameter. The boolean, text and InnerRadius properties are not read here; they
 * hold values for the template or a binding.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.CustomControls.WPF
{
    public class CDLP_ScanAnim : ProgressBar
    {
        #region 参数

        /// <summary>
        /// Both flags default to false, and nothing in this class reads them.
        /// </summary>
        public static readonly DependencyProperty ShowScanningAnimationProperty = DependencyProperty.Register(nameof(ShowScanningAnimation), typeof(bool), typeof(CDLP_ScanAnim), new PropertyMetadata(false));
        public static readonly DependencyProperty ShowSmallVersionProperty = DependencyProperty.Register(nameof(ShowSmallVersion), typeof(bool), typeof(CDLP_ScanAnim), new PropertyMetadata(false));

        public bool ShowSmallVersion
        {
            get { return (bool)GetValue(ShowSmallVersionProperty); }
            set { SetValue(ShowSmallVersionProperty, value); }
        }

        public bool OverrideWithAnim
        {
            get { return (bool)GetValue(OverrideWithAnimProperty); }
            set { SetValue(OverrideWithAnimProperty, value); }
        }
        /// <summary>
        /// Registered without metadata, so this flag and OverrideWithAnimSmall default to false,
        /// the default of bool.
        /// </summary>
        public static readonly DependencyProperty OverrideWithAnimProperty = DependencyProperty.Register(nameof(OverrideWithAnim), typeof(bool), typeof(CDLP_ScanAnim));

        public bool OverrideWithAnimSmall
        {
            get { return (bool)GetValue(OverrideWithAnimSmallProperty); }
            set { SetValue(OverrideWithAnimSmallProperty, value); }
        }
        public static readonly DependencyProperty OverrideWithAnimSmallProperty = DependencyProperty.Register(nameof(OverrideWithAnimSmall), typeof(bool), typeof(CDLP_ScanAnim));


        #region 扫描枪样式


        public bool ShowScanningAnimation
        {
            get { return (bool)GetValue(ShowScanningAnimationProperty); }
            set { SetValue(ShowScanningAnimationProperty, value); }
        }
        public double IntAngle
        {
            get { return (double)GetValue(IntAngleProperty); }
            set { SetValue(IntAngleProperty, value); }
        }

        public double IntAngle2
        {
            get { return (double)GetValue(IntAngle2Property); }
            set { SetValue(IntAngle2Property, value); }
        }

        /// <summary>
        /// Binds two-way by default, so a plain binding writes IntValue back to its source. Each
        /// change runs OnValueChanged, which recomputes IntAngle; changing Maximum alone leaves
        /// IntAngle as it was.
        /// </summary>
        public static readonly DependencyProperty IntValueProperty = DependencyProperty.Register(
            nameof(IntValue), typeof(int), typeof(CDLP_ScanAnim),
            new FrameworkPropertyMetadata(
                0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged));

        public int IntValue
        {
            get => (int)GetValue(IntValueProperty);
            set => SetValue(IntValueProperty, value);
        }

        /// <summary>
        /// Works like IntValue but feeds IntAngle2 through OnValue2Changed.
        /// </summary>
        public static readonly DependencyProperty IntValue2Property = DependencyProperty.Register(
            nameof(IntValue2), typeof(int), typeof(CDLP_ScanAnim),
            new FrameworkPropertyMetadata(
                0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValue2Changed));

        public int IntValue2
        {
            get => (int)GetValue(IntValue2Property);
            set => SetValue(IntValue2Property, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// There is no metadata, so the default is 0.0; within this class it is written by
        /// OnValueChanged, and IntAngle2 by OnValue2Changed.
        /// </summary>
        public static readonly DependencyProperty IntAngleProperty = DependencyProperty.Register(nameof(IntAngle), typeof(double), typeof(CDLP_ScanAnim));

        public static readonly DependencyProperty IntAngle2Property = DependencyProperty.Register(nameof(IntAngle2), typeof(double), typeof(CDLP_ScanAnim));

        // 文本依赖属性
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(CDLP_ScanAnim));

        /// <summary>
        /// The int is promoted to double before dividing by Maximum, so no integer division
        /// happens. With IntValue 25 and Maximum 100 the angle is 0.25 × 359.999 = 89.99975, and at
        /// IntValue == Maximum it is 359.999, just under a full turn. A Maximum of 0 gives an
        /// infinite or NaN angle.
        /// </summary>
        private static void OnValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var progressBar = (CDLP_ScanAnim)obj;
            // 将新值转换为角度（假设整个进度条表示 0 到 360 度）
            double newAngle = ((int)e.NewValue / progressBar.Maximum) * 359.999;
            progressBar.IntAngle = newAngle;
        }

        /// <summary>
        /// The same mapping as OnValueChanged, applied to IntValue2 and stored in IntAngle2.
        /// </summary>
        private static void OnValue2Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var progressBar = (CDLP_ScanAnim)obj;
            // 将新值转换为角度（假设整个进度条表示 0 到 360 度）
            double newAngle = ((int)e.NewValue / progressBar.Maximum) * 359.999;
            progressBar.IntAngle2 = newAngle;
        }

        #endregion

        #region 加载普光圆圈进度条样式

        // 角度依赖属性
        public static readonly DependencyProperty AngleProperty =
            DependencyProperty.Register(
                nameof(Angle), typeof(double), typeof(CDLP_ScanAnim),
                new PropertyMetadata(0.0)
            );

        // 画笔宽度依赖属性
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register(
                nameof(StrokeThickness), typeof(double), typeof(CDLP_ScanAnim),
                new PropertyMetadata(10.0)
            );

        // 外圆半径依赖属性
        public static readonly DependencyProperty RadiusProperty =
            DependencyProperty.Register(
                nameof(Radius), typeof(double), typeof(CDLP_ScanAnim),
                new PropertyMetadata(50.0)
            );

        // 内圆半径依赖属性
        public static readonly DependencyProperty Radius2Property =
            DependencyProperty.Register(
                nameof(Radius2), typeof(double), typeof(CDLP_ScanAnim),
                new PropertyMetadata(50.0)
            );

        // 内圆半径依赖属性
        public static readonly DependencyProperty InnerRadiusProperty =
            DependencyProperty.Register(
                nameof(InnerRadius), typeof(double), typeof(CDLP_ScanAnim),
                new PropertyMetadata(40.0)
            );

        //当属性值发生变化时，根据它的大小重新计算控件的高度和宽度
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // Every Radius change, including the one CircularProgressBar_SizeChanged makes,
            // replaces any Width or Height set elsewhere with the diameter; for example, Radius 60
            // gives a 120 × 120 control.
            if (e.Property == RadiusProperty)
            {
                //保持长宽一致
                Width = Height = Radius * 2;
            }

            // The base call must stay: it runs the metadata change callbacks such as
            // OnValueChanged, and the framework's layout handling, for every property.
            base.OnPropertyChanged(e);
        }

        //相关属性的get和set方法
        public double Angle
        {
            get { return (double)GetValue(AngleProperty); }
            set { SetValue(AngleProperty, value); }
        }

        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        public double Radius
        {
            get { return (double)GetValue(RadiusProperty); }
            set { SetValue(RadiusProperty, value); }
        }

        public double Radius2
        {
            get { return (double)GetValue(Radius2Property); }
            set { SetValue(Radius2Property, value); }
        }

        public double InnerRadius
        {
            get { return (double)GetValue(InnerRadiusProperty); }
            set { SetValue(InnerRadiusProperty, value); }
        }
        

        #endregion

        #endregion


        /// <summary>
        /// Points the default style key at this type, so WPF looks for a style keyed to
        /// CDLP_ScanAnim instead of using ProgressBar's.
        /// </summary>
        static CDLP_ScanAnim()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CDLP_ScanAnim), new FrameworkPropertyMetadata(typeof(CDLP_ScanAnim)));
        }

        /// <summary>
        /// Both handlers listen to this instance's own events, so the sender is this control and no
        /// unsubscription is needed.
        /// </summary>
        public CDLP_ScanAnim()
        {
            ValueChanged += CircularProgressBar_ValueChanged;
            SizeChanged += CircularProgressBar_SizeChanged;
        }


        /// <summary>
        /// Order matters, because Radius2 reads the StrokeThickness set just before. For a 200 ×
        /// 120 size the smaller side is 120, which gives StrokeThickness 12, Radius 60 and Radius2
        /// 48. Setting Radius makes the control 120 × 120; the next size change yields the same
        /// values, and an unchanged dependency value raises no change, so the resizing settles.
        /// </summary>
        private void CircularProgressBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            //设置画笔宽度为窗口宽度或窗口高度最小值的10%。
            StrokeThickness = Math.Min(ActualWidth, ActualHeight) * 0.1;
            //设置外圆半径为窗口宽度或窗口高度最小值的0.5倍。
            Radius = Math.Min(ActualWidth, ActualHeight) / 2;
            //设置内圆半径为窗口宽度或窗口高度最小值的0.5倍减去画笔宽度。
            Radius2 = Math.Min(ActualWidth, ActualHeight) / 2 - StrokeThickness;
        }

        //进度值属性发生变化时，触发该事件计算此处的角度
        private void CircularProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The sender is this control, because the handler is attached only in the constructor.
            // Value 50 with Maximum 100 gives 0.5 × 359.999 = 179.9995.
            var progressBar = sender as CDLP_ScanAnim;
            double newAngle = (e.NewValue / progressBar.Maximum) * 359.999;
            Angle = newAngle;
        }
    }
}
