/*
 * Declares the settings of a loading indicator whose visuals come entirely from a template: which
 * animation style to use, a speed ratio, whether it is active, whether it covers content as an
 * overlay, and a message. No logic runs here beyond registering the properties with their defaults
 * and pointing the default style key at this type.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.CustomControls.WPF
{
    /// <summary>
    /// 加载动画控件
    /// </summary>
    public class TD_LoadingAnimation : Control
    {
        /// <summary>
        /// 动画样式
        /// </summary>
        public TD_LoadingAnimationStyle AnimationStyle
        {
            // The property is registered without metadata, so the default is the enum's zero
            // value.
            get { return (TD_LoadingAnimationStyle)GetValue(AnimationStyleProperty); }
            set { SetValue(AnimationStyleProperty, value); }
        }

        /// <summary>
        /// 动画样式
        /// </summary>
        public static readonly DependencyProperty AnimationStyleProperty =
            DependencyProperty.Register(nameof(AnimationStyle), typeof(TD_LoadingAnimationStyle), typeof(TD_LoadingAnimation));

        /// <summary>
        /// 动画速度比例
        /// </summary>
        public double SpeedRatio
        {
            // The default of 1 is registered as 1d. WPF rejects a default whose type does not
            // match the property type exactly, so a plain int 1 would fail at registration.
            get { return (double)GetValue(SpeedRatioProperty); }
            set { SetValue(SpeedRatioProperty, value); }
        }

        /// <summary>
        /// 循环速度比例
        /// </summary>
        public static readonly DependencyProperty SpeedRatioProperty =
            DependencyProperty.Register(nameof(SpeedRatio), typeof(double), typeof(TD_LoadingAnimation), new PropertyMetadata(1d));

        /// <summary>
        /// The default is true, so a new control counts as active until this is set to false.
        /// </summary>
        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(TD_LoadingAnimation), new PropertyMetadata(true));

        /// <summary>
        /// 遮罩模式
        /// </summary>
        public bool IsOverlay
        {
            get { return (bool)GetValue(IsOverlayProperty); }
            set { SetValue(IsOverlayProperty, value); }
        }

        /// <summary>
        /// 遮罩模式
        /// </summary>
        public static readonly DependencyProperty IsOverlayProperty =
            DependencyProperty.Register(nameof(IsOverlay), typeof(bool), typeof(TD_LoadingAnimation), new PropertyMetadata(false));


        public object LoadingMessage
        {
            get
            {
                return GetValue(LoadingMessageProperty);
            }
            set
            {
                SetValue(LoadingMessageProperty, value);
            }
        }

        /// <summary>
        /// Typed as object, so the message can be a string or any other content that the template
        /// presents.
        /// </summary>
        public static readonly DependencyProperty LoadingMessageProperty =
            DependencyProperty.Register(nameof(LoadingMessage), typeof(object), typeof(TD_LoadingAnimation), new PropertyMetadata(null));

        /// <summary>
        /// Makes WPF look up the style keyed to TD_LoadingAnimation, which supplies the whole
        /// appearance.
        /// </summary>
        static TD_LoadingAnimation()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TD_LoadingAnimation), new FrameworkPropertyMetadata(typeof(TD_LoadingAnimation)));
        }
    }
}
