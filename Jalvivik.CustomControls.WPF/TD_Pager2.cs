/*
 * Implements a one-based pager with first, previous, next and last buttons that move CurrentPage
 * between 1 and Pages. It also keeps CurrentPageDesc as formatted text such as "Page 3 of 10". Any
 * change to CurrentPage or Pages runs SetCurrentPageDesc, which reads its format from the resource
 * key TD_CC_Resx_Pager_PageDesc and falls back to a built-in format. The buttons come from the
 * control template and are wired in OnApplyTemplate.
 */
using Jalvivik.CustomControls.WPF.Resources;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Jalvivik.CustomControls.WPF
{
    public class TD_Pager2 : Control
    {
        static void OnCurrentPageValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            SetCurrentPageDesc(obj);
        }

        static void OnPagesValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            SetCurrentPageDesc(obj);
        }

        /// <summary>
        /// A resource that is a ContentControl supplies its Content text; any other resource
        /// supplies its ToString result.
        /// </summary>
        static void SetCurrentPageDesc(DependencyObject obj)
        {
            string stringFormat = "Page {0} of {1}";

            try
            {
                object sf = (obj as TD_Pager2).FindResource("TD_CC_Resx_Pager_PageDesc");
                if (sf is ContentControl)
                {
                    stringFormat = (sf as ContentControl).Content.ToString();
                }
                else
                {
                    stringFormat = sf.ToString();
                }
            }
            catch
            {
            }

            // The format expects {0} for the current page and {1} for the total; with CurrentPage
            // 3 and Pages 10 the default format yields "Page 3 of 10".
            string pageDesc = string.Format(stringFormat, obj.GetValue(CurrentPageProperty), obj.GetValue(PagesProperty));
            obj.SetValue(CurrentPageDescProperty, pageDesc);
        }

        public static readonly DependencyProperty CurrentPageProperty = DependencyProperty.Register("CurrentPage", typeof(int), typeof(TD_Pager2), new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCurrentPageValueChanged));
        public static readonly DependencyProperty PagesProperty = DependencyProperty.Register("Pages", typeof(int), typeof(TD_Pager2), new FrameworkPropertyMetadata(1, OnPagesValueChanged));
        /// <summary>
        /// Starts empty and gets filled only when CurrentPage or Pages changes, because the
        /// defaults of 1 trigger no callback.
        /// </summary>
        public static readonly DependencyProperty CurrentPageDescProperty = DependencyProperty.Register("CurrentPageDesc", typeof(string), typeof(TD_Pager2), new FrameworkPropertyMetadata(""));
        static TD_Pager2()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TD_Pager2), new FrameworkPropertyMetadata(typeof(TD_Pager2)));

            
        }
        public TD_Pager2()
        {
            DefaultStringsLoader.LoadDefaultsInto(this);
        }
        public string CurrentPageDesc
        {
            get { return (string)GetValue(CurrentPageDescProperty); }
            set { SetValue(CurrentPageDescProperty, value); }
        }


        public int Pages
        {
            get { return (int)GetValue(PagesProperty); }
            set { SetValue(PagesProperty, value); }
        }
        public int CurrentPage
        {
            get { return (int)GetValue(CurrentPageProperty); }
            set { SetValue(CurrentPageProperty, value); }
        }


        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The template must supply four RepeatButtons with these names, because a missing or
            // differently typed part yields null and the handler subscription then throws.
            RepeatButton btnPageRight = this.GetTemplateChild("btnPageRight") as RepeatButton;
            RepeatButton btnPageDoubleRight = this.GetTemplateChild("btnPageDoubleRight") as RepeatButton;
            RepeatButton btnPageLeft = this.GetTemplateChild("btnPageLeft") as RepeatButton;
            RepeatButton btnPageDoubleLeft = this.GetTemplateChild("btnPageDoubleLeft") as RepeatButton; 
            btnPageRight.Click+=BtnPageRight_Click;
            btnPageDoubleRight.Click+=BtnPageDoubleRight_Click;
            btnPageLeft.Click+=BtnPageLeft_Click;
            btnPageDoubleLeft.Click+=BtnPageDoubleLeft_Click;
        }

        private void BtnPageLeft_Click(object sender, RoutedEventArgs e)
        {
            // Clamps at 1, so pressing it on the first page leaves CurrentPage at 1.
            CurrentPage = Math.Max(1, CurrentPage-1);
        }

        private void BtnPageDoubleLeft_Click(object sender, RoutedEventArgs e)
        {
            CurrentPage = 1;
        }

        private void BtnPageDoubleRight_Click(object sender, RoutedEventArgs e)
        {
            // Jumps straight to Pages, which sets CurrentPage to 0 when Pages is 0.
            CurrentPage =Pages ;
        }

        private void BtnPageRight_Click(object sender, RoutedEventArgs e)
        {
            // Clamps at Pages, so with Pages 10 and CurrentPage 10 the value stays at 10.
            CurrentPage =Math.Min(Pages, CurrentPage+1);
        }
    }
}
