using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Jalvivik.MessangerTng.VM;

namespace Jalvivik.MessangerTng.WPF.Views
{
    /// <summary>
    /// The window of MessageV2VM: one in-product message card (camera/microphone, VPN on an
    /// untrusted network, update time, scan report, enable protection, notification).
    /// </summary>
    public partial class MessageV2Window : Window
    {
        private MessageV2VM _vm;
        private bool _closed;

        public MessageV2Window()
        {
            InitializeComponent();
            DataContextChanged += MessageV2Window_DataContextChanged;
            // ContentRendered is raised once, after the first render, so MessageShown is reported
            // when the card is actually visible.
            ContentRendered += (s, e) => _vm?.MessageShown();
            // Closing is raised for every close, whether from the button, a view model request or
            // the system.
            Closing += (s, e) => _vm?.Closing();
            Closed += (s, e) => _closed = true;
        }

        private void MessageV2Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _vm = DataContext as MessageV2VM;
            if (_vm == null)
            {
                return;
            }

            _vm.CloseWindowRequest += Vm_CloseWindowRequest;
            BorderThickness = new Thickness(_vm.ShowBorders ? 1 : 0);
            // In the message, tokens become links and other highlighted parts are bold. In the
            // visit label, every highlighted part becomes a link to btnVisit_Param with its own
            // text.
            FillRuns(lblMessage, _vm.lblMessage_Text, run => MessageRun(run));
            FillRuns(lblVisit, _vm.lblVisit_Text, run => Link(run.Text, _vm.btnVisit_Param));
        }

        /// <summary>
        /// App shows the window once its view model is set; it is placed then.
        /// </summary>
        public new void Show()
        {
            // Show hides Window.Show rather than overriding it, so a call through a Window
            // reference shows the window unplaced.
            if (_vm != null && (_vm.CenterOnScreen || _vm.CenterOnMC))
            {
                // Centred on the screen; the management console is in its middle as well.
                WindowPlacement.ShowCentered(this);
            }
            else
            {
                // With no view model the card still slides into the corner.
                WindowPlacement.ShowInCorner(this, _vm == null || !_vm.DisableAnimation);
            }
        }

        /// <summary>
        /// A highlighted part that is a token of the message becomes a link to the token's
        /// address, with the token's text; any other highlighted part is bold.
        /// </summary>
        private Inline MessageRun(HighlightedMessage.Run run)
        {
            // Item1 is the text matched against the run, Item2 the link text and Item3 the
            // address. The first match wins, and a null token list means no links.
            Tuple<string, string, string> token = _vm.HighlightedTextTokens?.FirstOrDefault(t => t.Item1 == run.Text);
            if (token != null)
            {
                return Link(token.Item2, token.Item3);
            }

            // The type is fully qualified because HighlightedMessage.Run has the same name.
            Bold bold = new Bold(new System.Windows.Documents.Run(run.Text));
            if (run.IsSevere)
            {
                bold.Foreground = Brushes.Firebrick;
            }
            return bold;
        }

        private Inline Link(string text, string url)
        {
            return new Hyperlink(new System.Windows.Documents.Run(text))
            {
                Command = _vm.btnVisitAction,
                CommandParameter = url
            };
        }

        private static void FillRuns(TextBlock target, HighlightedMessage message, Func<HighlightedMessage.Run, Inline> highlighted)
        {
            // Cleared first, so setting the context again replaces the text instead of appending
            // to it. A null message or run list leaves the label empty.
            target.Inlines.Clear();
            if (message?.Runs == null)
            {
                return;
            }

            foreach (HighlightedMessage.Run run in message.Runs)
            {
                target.Inlines.Add(run.IsHighlighted ? highlighted(run) : new System.Windows.Documents.Run(run.Text));
            }
        }

        /// <summary>
        /// The view model asks from the timer's thread and from a VPN connect task too.
        /// </summary>
        private void Vm_CloseWindowRequest(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_closed)
                {
                    Close();
                }
            }));
        }

        /// <summary>
        /// The close button dismisses the card (reported for the cards that report a dismiss).
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Reported before closing, so it comes before the view model's Closing call.
            _vm?.btnClose_Clicked();
            if (!_closed)
            {
                Close();
            }
        }
    }
}
