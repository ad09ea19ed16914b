/*
 * Renders each Wi-Fi report row's message as formatted text with clickable tokens. Whenever the
 * list's generator reports ContainersGenerated, UpdateItems walks the realized containers and
 * finds the txtReport TextBlock in each one by name. UpdateTextBlock then rebuilds that block's
 * inlines from the row's message runs. Highlighted runs that match a token become hyperlinks bound
 * to the view model's bntAction_Click command.
 */
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ManagementConsole.VM.VPN;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Jalvivik.ManagementConsole.WPF.Controls.VPN
{
    /// <summary>
    /// Interaction logic for VpnWifiReports.xaml
    /// </summary>
    public partial class VpnWifiReports : UserControl
    {
        public VpnWifiReports()
        {
            InitializeComponent();

            // Containers exist only after generation, so the text is rebuilt on every generation
            // pass rather than once here.
            listReport.ItemContainerGenerator.StatusChanged += (s, e) =>
            {
                if (listReport.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    UpdateItems();
                }
            };
        }

        private void UpdateItems()
        {
            VPNWifiReportsVM model = (DataContext as VPNWifiReportsVM);

            for (int i = 0; i < listReport.Items.Count; i++)
            {
                // ContainerFromIndex returns null for items with no realized container, such as
                // virtualized rows, and those are skipped.
                FrameworkElement contentPresenter = listReport.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;

                if (contentPresenter != null)
                {
                    WifiReportRecord dataItem = contentPresenter.DataContext as WifiReportRecord;

                    if (dataItem != null)
                    {
                        TextBlock lbl = FindChildByName(contentPresenter, "txtReport") as TextBlock;

                        if (lbl != null)
                        {
                            UpdateTextBlock(lbl, dataItem.Message, model.bntAction_Click, dataItem.TokensProperties);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches depth-first by Name below parent and returns the first match in child order, or
        /// null; parent itself is never checked.
        /// </summary>
        public static FrameworkElement FindChildByName(DependencyObject parent, string name)
        {
            if (parent == null)
                return null;

            int childCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                // Check if this is the one we want
                if (child is FrameworkElement fe && fe.Name == name)
                    return fe;

                // Recursively search deeper
                var result = FindChildByName(child, name);
                if (result != null)
                    return result;
            }

            return null;
        }

        private void UpdateTextBlock(TextBlock lbl, HighlightedMessage msg, ICommand visit, List<Tuple<string, string, string>> tokens)
        {
            // Clearing first stops repeated generation passes from appending the same runs twice.
            lbl.Inlines.Clear();

            // Build from model
            foreach (var vmRun in msg.Runs)
            {
                Hyperlink hyperLink = null;
                var r = new System.Windows.Documents.Run(vmRun.Text);

                // Highlighting
                if (vmRun.IsHighlighted)
                {
                    // Severe highlighted runs turn red and other highlighted runs are white and
                    // bold; runs that are not highlighted keep the TextBlock's styling and never
                    // become links.
                    if (vmRun.IsSevere)
                        r.Foreground = new SolidColorBrush(Colors.Red);
                    else
                    {
                        r.Foreground = new SolidColorBrush(Colors.White);
                        r.FontWeight = FontWeights.Bold;
                    }

                    // Tokens are matched by exact run text against Item1, and the first match
                    // wins. For a highlighted run "A" and the token ("A", "B", "C"), the row shows
                    // a link reading "B" that passes "C" to the command.
                    Tuple<string, string, string> item = tokens.FirstOrDefault(p => p.Item1 == vmRun.Text);

                    if (item != null)
                    {
                        hyperLink = new Hyperlink(new System.Windows.Documents.Run(item.Item2))
                        {
                            Command = visit,
                            CommandParameter = item.Item3,
                            TextDecorations = null,
                            Foreground = (Brush)new BrushConverter().ConvertFromString("#0097D2")
                        };
                    }
                }

                // A link replaces the styled run entirely, so the colour and weight set above are
                // not shown for tokens.
                if (hyperLink != null)
                {
                    lbl.Inlines.Add(hyperLink);
                }
                else
                {
                    lbl.Inlines.Add(r);
                }
            }
        }
    }
}
