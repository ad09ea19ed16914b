/*
 * Code-behind for an install welcome page that takes a twenty-character activation code in five
 * four-character text boxes, a verification answer and EULA acceptance. Values come from a
 * WelcomePageVM data context: its ActivationCode is split across the boxes, its panel-visibility
 * flags size the content column, and its VerificationQA is drawn as an image. Typing, pasting and
 * Backspace handlers move focus between boxes and carry overflow characters forward. TextChanged
 * then recomputes whether the install buttons are enabled. The _lastKeyUp field links KeyDown to
 * TextChanged, so an emptied box steps focus back only after Backspace.
 */
using Jalvivik.CustomControls.WPF;
using Jalvivik.Setup.VM;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Jalvivik.Setup.WPF.Controls
{
    public partial class WelcomePage
    {
        /// <summary>
        /// Last key seen by txtActivationCode_KeyDown; txtActivationCode_TextChanged reads it to
        /// tell a Backspace deletion from other ways a box becomes empty.
        /// </summary>
        private Key _lastKeyUp;
        public WelcomePage()
        {
            InitializeComponent();
            DataContextChanged += WelcomePage_DataContextChanged;
            // Box 1 gets a pasting handler so a full code pasted there is spread over all five
            // boxes instead of landing in box 1 alone.
            DataObject.AddPastingHandler(txtActivationCode1, txtActivationCode1_Paste);
        }
        private void WelcomePage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((this.DataContext is WelcomePageVM vm))
            {
                vm.PropertyChanged += Vm_PropertyChanged;
                // When the activation panel is shown, install stays disabled and the EULA
                // unchecked until TextChanged and chkEula_Checked re-evaluate them; box 1 takes
                // focus once it becomes visible.
                if (vm.pnlActivationCode_Visible)
                {
                    txtActivationCode1.IsVisibleChanged += TxtActivationCode1_IsVisibleChanged;
                    btnInstall.IsEnabled = false;
                    btnCustomInstall.IsEnabled = false;
                    chkEula.IsChecked = false;
                }
                // A code already held by the view model is shown immediately; later changes arrive
                // through Vm_PropertyChanged.
                if (!String.IsNullOrEmpty(vm.ActivationCode))
                {
                    ActionCode_Paste(vm.ActivationCode);
                }

                // The failed-auto-activation panel gets a tighter top margin (16 instead of 30)
                // and a wider column (456 instead of 426); a visible seat-count panel then
                // overrides the width to fill the remaining space, so both flags true gives a star
                // column.
                this.gridPage.Margin = vm.PnlAutoActivationFailed_Visible ? new Thickness(0, 16, 0, 0) : new Thickness(0, 30, 0, 0);
                this.colContent.Width = vm.PnlAutoActivationFailed_Visible ? new GridLength(456) : new GridLength(426);
                this.colContent.Width = vm.pnlSeatCount_Visible ? new GridLength(1, GridUnitType.Star) : this.colContent.Width;
            }
        }
        private void TxtActivationCode1_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only an empty box is focused, so a code already filled in keeps focus wherever
            // TextChanged moved it.
            if (this.txtActivationCode1.IsVisible && string.IsNullOrEmpty(this.txtActivationCode1.Text))
            {
                this.txtActivationCode1.Focus();
            }

        }
        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Width logic mirrors the DataContextChanged path, but the margin is not recomputed
            // here; the work is queued onto the page's dispatcher so control properties are set on
            // the UI thread.
            if (e.PropertyName == "pnlSeatCount_Visible" || e.PropertyName == "PnlAutoActivationFailed_Visible")
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                {
                    try
                    {
                        var vm = this.DataContext as WelcomePageVM;
                        this.colContent.Width = vm.PnlAutoActivationFailed_Visible ? new GridLength(456) : new GridLength(426);
                        this.colContent.Width = vm.pnlSeatCount_Visible ? new GridLength(1, GridUnitType.Star) : this.colContent.Width;

                    }
                    catch { }
                });

            }
            if (e.PropertyName == "VerificationQA")
            {
                var vm = this.DataContext as WelcomePageVM;
                if (vm.VerificationQA != null)
                {
                    RenderQuestion(vm.VerificationQA.Question1, vm.VerificationQA.Question2);
                }
            }
            if (e.PropertyName == "ActivationCode")
            {
                // An empty code clears every box in a second queued pass, which runs after the
                // current dispatcher work finishes.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                {
                    var vm = this.DataContext as WelcomePageVM;
                    if (!String.IsNullOrEmpty(vm.ActivationCode))
                    {
                        ActionCode_Paste(vm.ActivationCode);
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                        {
                            // Each box is focused and cleared in turn, firing TextChanged so the
                            // install buttons end up disabled; focus finishes on box 1, ready for
                            // new input.
                            this.txtActivationCode1.Focus();
                            this.txtActivationCode1.Clear();
                            this.txtActivationCode2.Focus();
                            this.txtActivationCode2.Clear();
                            this.txtActivationCode3.Focus();
                            this.txtActivationCode3.Clear();
                            this.txtActivationCode4.Focus();
                            this.txtActivationCode4.Clear();
                            this.txtActivationCode5.Focus();
                            this.txtActivationCode5.Clear();
                            this.txtActivationCode1.Focus();
                        });
                    }
                });

            }


        }
        private void RenderQuestion(string one, string two)
        {
            // A blank 32x16 bitmap is drawn first so the drawing's bounds start at the origin and
            // cover at least that area, whatever the text size.
            byte[] pixelData = new byte[32 * 16 * 4];
            BitmapSource bitmapSource = BitmapSource.Create(32, 16, 96, 96, PixelFormats.Pbgra32, null, pixelData, 32 * 4);
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawImage(bitmapSource, new Rect(0, 0, 32, 16));
                // Text such as "3 + 4 = " is drawn at size 20 in the answer box's first typeface,
                // scaled for this element's DPI.
                drawingContext.DrawText(
                    new FormattedText(one + " + " + two + " = ",
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    this.txtAnswer.FontFamily.GetTypefaces().First(),
                    20.0d,
                    Brushes.White,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip)
                    , new System.Windows.Point(0, 0));
            }
            // The result is a vector DrawingImage, so it scales with imgQuestion instead of being
            // a fixed raster.
            DrawingImage drawingImage = new DrawingImage(drawingVisual.Drawing);
            this.imgQuestion.Source = drawingImage;
        }
        private void txtAnswer_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus moves only when the box becomes visible; hiding it leaves focus where it is.
            bool isVisible = (bool)e.NewValue;
            if (isVisible)
            {
                this.txtAnswer.Focus();
            }
        }

        private void TD_Button_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnConfirmVerification_Click(object sender, RoutedEventArgs e)
        {
            // Moves focus back to the answer box after the confirm click.
            this.txtAnswer.Focus();
        }
        private void txtActivationCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            string text = (sender as TextBox).Text;
            // All five boxes are full: custom install is enabled at once, while normal install
            // also needs the EULA through EnableInstall; focus moves to the EULA box if it is
            // shown.
            if (txtActivationCode1.Text.Length == 4 &&
                txtActivationCode2.Text.Length == 4 &&
                txtActivationCode3.Text.Length == 4 &&
                txtActivationCode4.Text.Length == 4 &&
                txtActivationCode5.Text.Length == 4)
            {
                btnInstall.IsEnabled = EnableInstall();
                btnCustomInstall.IsEnabled = true;
                if (chkEula.Visibility == Visibility.Visible)
                {
                    chkEula.Focus();
                }
                else
                {
                    btnInstall.Focus();
                }
            }
            else
            {
                // For a partial code, a box reaching four characters passes focus to the next box,
                // and the last box passes it to the EULA box or the install button.
                if (text.Length == 4)
                {
                    if (sender == txtActivationCode1)
                    {
                        txtActivationCode2.Focus();
                    }
                    if (sender == txtActivationCode2)
                    {
                        txtActivationCode3.Focus();
                    }
                    if (sender == txtActivationCode3)
                    {
                        txtActivationCode4.Focus();
                    }
                    if (sender == txtActivationCode4)
                    {
                        txtActivationCode5.Focus();
                    }
                    if (sender == txtActivationCode5)
                    {
                        if (chkEula.Visibility == Visibility.Visible)
                        {
                            chkEula.Focus();
                        }
                        else
                        {
                            btnInstall.Focus();
                        }
                    }
                }
                // A box emptied by Backspace sends focus to the previous box; box 1 has no
                // predecessor, and emptying by paste or Clear does not move focus unless Backspace
                // was the last key.
                if (text.Length == 0 && _lastKeyUp == Key.Back)
                {
                    if (sender == txtActivationCode2)
                    {
                        txtActivationCode1.Focus();
                    }
                    if (sender == txtActivationCode3)
                    {
                        txtActivationCode2.Focus();
                    }
                    if (sender == txtActivationCode4)
                    {
                        txtActivationCode3.Focus();
                    }
                    if (sender == txtActivationCode5)
                    {
                        txtActivationCode4.Focus();

                    }
                }
                // Any incomplete code disables both install buttons, undoing an earlier enable.
                btnInstall.IsEnabled = false;
                btnCustomInstall.IsEnabled = false;
            }
        }
        private void txtActivationCode1_Paste(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text pastes fall through to the default handling.
            var isText = e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true);
            if (!isText) return;
            var text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
            // Dashes and spaces are removed, so "ABCD-EFGH-IJKL-MNOP-QRST" becomes 20 characters
            // split as ABCD, EFGH, IJKL, MNOP, QRST; characters past 20 are dropped, and short
            // input leaves later boxes empty.
            text = text.Replace("-", "").Replace(" ", "");
            this.txtActivationCode1.Text = new string(text.Take(4).ToArray());
            this.txtActivationCode1.CaretIndex = txtActivationCode1.Text.Length;
            this.txtActivationCode2.Text = new string(text.Skip(4).Take(4).ToArray());
            this.txtActivationCode2.CaretIndex = txtActivationCode2.Text.Length;
            this.txtActivationCode3.Text = new string(text.Skip(8).Take(4).ToArray());
            this.txtActivationCode3.CaretIndex = txtActivationCode3.Text.Length;
            this.txtActivationCode4.Text = new string(text.Skip(12).Take(4).ToArray());
            this.txtActivationCode4.CaretIndex = txtActivationCode4.Text.Length;
            this.txtActivationCode5.Text = new string(text.Skip(16).Take(4).ToArray());
            this.txtActivationCode5.CaretIndex = txtActivationCode5.Text.Length;


            // Cancelling stops the raw clipboard text from also being inserted into box 1.
            e.CancelCommand();
        }
        /// <summary>
        /// Uses the same four-character split as the paste handler, but without removing dashes or
        /// spaces.
        /// </summary>
        private void ActionCode_Paste(string text)
        {
            this.txtActivationCode1.Text = new string(text.Take(4).ToArray());
            this.txtActivationCode1.CaretIndex = txtActivationCode1.Text.Length;
            this.txtActivationCode2.Text = new string(text.Skip(4).Take(4).ToArray());
            this.txtActivationCode2.CaretIndex = txtActivationCode2.Text.Length;
            this.txtActivationCode3.Text = new string(text.Skip(8).Take(4).ToArray());
            this.txtActivationCode3.CaretIndex = txtActivationCode3.Text.Length;
            this.txtActivationCode4.Text = new string(text.Skip(12).Take(4).ToArray());
            this.txtActivationCode4.CaretIndex = txtActivationCode4.Text.Length;
            this.txtActivationCode5.Text = new string(text.Skip(16).Take(4).ToArray());
            this.txtActivationCode5.CaretIndex = txtActivationCode5.Text.Length;
        }
        private void ProxyPort_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            int port;
            // Each typed chunk must parse as an int, so "7" passes while letters or punctuation
            // such as "a" are blocked.
            var isValid = int.TryParse(e.Text, out port);
            if (!isValid)
            {
                e.Handled = true;
            }
        }

        private void txtActivation_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // A full box with nothing selected swallows the keystroke; if the next box is empty,
            // the character goes there and focus follows, so typing E into ABCD makes box 2 read E
            // with the caret after it. With a selection, typing replaces it normally.
            e.Handled = (((sender as TextBox).Text.Length == 4) && (String.IsNullOrEmpty((sender as TextBox).SelectedText)));
            if (e.Handled)
            {
                if (sender == txtActivationCode1 && txtActivationCode2.Text == string.Empty)
                {
                    txtActivationCode2.Text = e.Text;
                    txtActivationCode2.CaretIndex = e.Text.Length;
                    txtActivationCode2.Focus();
                }
                if (sender == txtActivationCode2 && txtActivationCode3.Text == string.Empty)
                {
                    txtActivationCode3.Text = e.Text;
                    txtActivationCode3.CaretIndex = e.Text.Length;
                    txtActivationCode3.Focus();
                }
                if (sender == txtActivationCode3 && txtActivationCode4.Text == string.Empty)
                {
                    txtActivationCode4.Text = e.Text;
                    txtActivationCode4.CaretIndex = e.Text.Length;
                    txtActivationCode4.Focus();
                }
                if (sender == txtActivationCode4 && txtActivationCode5.Text == string.Empty)
                {
                    txtActivationCode5.Text = e.Text;
                    txtActivationCode5.CaretIndex = e.Text.Length;
                    txtActivationCode5.Focus();
                }
            }
        }

        private void txtActivationCode_KeyDown(object sender, KeyEventArgs e)
        {
            // Recorded before any focus change so the TextChanged handler can read it.
            _lastKeyUp = e.Key;
            if (sender == txtActivationCode2)
            {
                CheckACBack(sender, e.Key, this.txtActivationCode1);
            }
            if (sender == txtActivationCode3)
            {
                CheckACBack(sender, e.Key, this.txtActivationCode2);
            }
            if (sender == txtActivationCode4)
            {
                CheckACBack(sender, e.Key, this.txtActivationCode3);
            }
            if (sender == txtActivationCode5)
            {
                CheckACBack(sender, e.Key, this.txtActivationCode4);
            }
        }
        /// <summary>
        /// KeyDown runs before the deletion, so a length of 0 means the box was already empty;
        /// Backspace then moves focus to prevText, while a non-empty box deletes normally.
        /// </summary>
        private void CheckACBack(object sender, Key key, TextBox prevText)
        {
            if (key == Key.Back)
            {
                if ((sender as TextBox).Text.Length == 0)
                {
                    prevText.Focus();
                }
            }
        }
        private bool EnableInstall()
        {
            // The EULA counts only when its checkbox is visible; a hidden EULA is treated as
            // accepted.
            bool eulaValid = chkEula.Visibility == Visibility.Visible ? chkEula.IsChecked == true : true;
            bool activationValid = (txtActivationCode1.Text.Length == 4 &&
                txtActivationCode2.Text.Length == 4 &&
                txtActivationCode3.Text.Length == 4 &&
                txtActivationCode4.Text.Length == 4 &&
                txtActivationCode5.Text.Length == 4);
            return eulaValid && activationValid;
        }

        private void chkEula_Checked(object sender, RoutedEventArgs e)
        {
            // Install is enabled only if the code is also complete, and focus moves to the button
            // only in that case.
            btnInstall.IsEnabled = EnableInstall();
            if (btnInstall.IsEnabled == true)
            {
                btnInstall.Focus();
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The URI is passed as a string to the view model; nothing happens without a
            // WelcomePageVM context.
            if ((this.DataContext is WelcomePageVM vm))
            {
                vm.NavigateSite(e.Uri.ToString());
            }
        }
        private void Hyperlink_RequestEmail(object sender, RequestNavigateEventArgs e)
        {
            // Same pattern as site links, routed to the view model's email handler.
            if ((this.DataContext is WelcomePageVM vm))
            {
                vm.NavigateEmail(e.Uri.ToString());
            }
        }
    }
}
