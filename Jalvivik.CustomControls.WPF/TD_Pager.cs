/*
 * Implements a page selector. Setting Pages builds one Page object per page into lstPages for the
 * template to show, and checking a page writes that page's zero-based Index into CurrentPage. The
 * Pages change callback wires each Page's Checked event back to the control, so control flows from
 * a checked entry through Page.IsChecked to CurrentPage. Pages and CurrentPage bind two way by
 * default.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Jalvivik.CustomControls.WPF
{
    public class TD_Pager : Control
    {
        public static readonly DependencyProperty PagesProperty = DependencyProperty.Register("Pages", typeof(int), typeof(TD_Pager), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));
        public static readonly DependencyProperty CurrentPageProperty = DependencyProperty.Register("CurrentPage", typeof(int), typeof(TD_Pager), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty lstPagesProperty = DependencyProperty.Register("lstPages", typeof(ObservableCollection<Page>), typeof(TD_Pager));
        static TD_Pager()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TD_Pager), new FrameworkPropertyMetadata(typeof(TD_Pager)));
        }

        /// <summary>
        /// Returns the value unchanged, so negative counts reach OnValueChanged and simply produce
        /// no pages.
        /// </summary>
        private static object CoerceValue(DependencyObject obj, object value)
        {
            return value;
        }

        /// <summary>
        /// Rebuilds every entry on each Pages change; for example, Pages = 3 gives Index 0, 1, 2
        /// with Name "1", "2", "3".
        /// </summary>
        private static void OnValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            int value = (int)e.NewValue;
            TD_Pager control = (TD_Pager)obj;
            List<Page> lstPages=new List<Page>();
            for (int i = 0; i < value; i++)
            {
                // IsChecked is set in the initializer before the handler is attached, so it raises
                // nothing.
                var page = new Page
                {
                    Index=i,Name=(i+1).ToString(),IsChecked=false
                };
                page.Checked += control.Page_Checked;
                lstPages.Add(page);
            }
            if(lstPages.Count>0)
            {
                // Checking the first page after subscribing fires Page_Checked and sets
                // CurrentPage to 0; with zero pages CurrentPage keeps its old value.
                lstPages[0].IsChecked = true;
            }
            // Assigns a new collection rather than editing the old one, so bindings see a property
            // change on lstPages.
            control.lstPages = new ObservableCollection<Page>(lstPages);
        }

        private void Page_Checked(object sender, EventArgs e)
        {
            Page page=(Page)sender;
            CurrentPage=page.Index;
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

        public ObservableCollection<Page> lstPages
        {
            get { return (ObservableCollection<Page>)GetValue(lstPagesProperty); }
            set { SetValue(lstPagesProperty, value); }
        }
    }
}
