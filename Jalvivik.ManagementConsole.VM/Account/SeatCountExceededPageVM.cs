/*
 * Shows why a licence code switch was refused for going over the seat limit, and lets the user
 * retry or cancel. PrepareToShowExt must run first, because it stores the new code and the two
 * links that the commands use later. Retry calls SwitchKeyCode again under a progress indicator.
 * If that works, it raises SeatCountExceededClosed with the result message and hides the page; if
 * not, it refreshes the page text. Cancel raises the same event with a null argument, so a
 * listener can tell success from cancellation.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.SeatCount;
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Account;

public class SeatCountExceededPageVM : BaseVM
{
  private string _lblSeatCountMessage_Text;
  private string _lblError_Text;
  private string _newCode;
  private string _addUrl;
  private string _manageUrl;

  public string lblSeatCountMessage_Text
  {
    get => this._lblSeatCountMessage_Text;
    set
    {
      // The setter only stores the value and notifies when the text really changes.
      if (!(value != this._lblSeatCountMessage_Text))
        return;
      this._lblSeatCountMessage_Text = value;
      this.NotifyPropertyChanged(nameof (lblSeatCountMessage_Text));
    }
  }

  public string lblError_Text
  {
    get => this._lblError_Text;
    set
    {
      if (!(value != this._lblError_Text))
        return;
      this._lblError_Text = value;
      this.NotifyPropertyChanged(nameof (lblError_Text));
    }
  }

  public event EventHandler<string> SeatCountExceededClosed;

  public ICommand btnOpenUrl_Click { get; set; }

  public ICommand btnRetry_Click { get; set; }

  public ICommand btnCancel_Click { get; set; }

  public SeatCountExceededPageVM(BaseVM parent, ViewMode viewMode)
    : base(parent, viewMode)
  {
    this.btnOpenUrl_Click = new RelayCommand<string>(this.OpenUrlExecute);
    this.btnRetry_Click = new RelayCommand(() => this.RetryExecute());
    this.btnCancel_Click = new RelayCommand(() => this.CancelExecute());
  }

  private void CancelExecute()
  {
    // The handler is copied to a local first, so an unsubscribe between the null check and the
    // call cannot leave a null delegate.
    EventHandler<string> seatCountExceededClosed = this.SeatCountExceededClosed;
    if (seatCountExceededClosed != null)
      seatCountExceededClosed(null, null);
    this.Hide();
  }

  private void RetryExecute()
  {
    // Clears the previous error before the new attempt, so an old failure does not stay on screen
    // during the progress indicator.
    this.lblError_Text = "";
    this.ShowProgress(() =>
    {
      string message;
      SeatCountProperties seatCountInfo;
      // Reuses the code stored by PrepareToShowExt.
      if (new FeaturesDataAccess().SwitchKeyCode(FeatureType.UnknownFeature, this._newCode, out message, out seatCountInfo))
      {
        EventHandler<string> seatCountExceededClosed = this.SeatCountExceededClosed;
        if (seatCountExceededClosed != null)
          seatCountExceededClosed(null, message);
        this.Hide();
      }
      else
      {
        // If the seats are still over the limit, the count message is rebuilt from the fresh
        // numbers and a fixed retry-failed error is shown. Any other failure shows the message
        // returned by the service.
        if (seatCountInfo != null && seatCountInfo.SeatCountExceeded)
        {
          // A nonpositive allowed count or a negative used count gets the generic message. For
          // example, 7 used of 5 allowed gives the formatted text with 7 and 5, while 0 allowed
          // gives the generic text.
          if (seatCountInfo.DevicesAllowed <= 0 || seatCountInfo.DevicesUsed < 0)
            this.lblSeatCountMessage_Text = SeatCountExceededPageVM.Resx("JID_MC_MSG_ACCOUNT_SEATCOUNT_EXCEEDED");
          else
            this.lblSeatCountMessage_Text = SeatCountExceededPageVM.Resx("JID_MC_MSG_ACCOUNT_SEATCOUNT_EXCEEDED_F", seatCountInfo.DevicesUsed, seatCountInfo.DevicesAllowed);
          this.lblError_Text = SeatCountExceededPageVM.Resx("JID_MC_MSG_ACCOUNT_SEATCOUNT_EXCEEDED_RETRY_FAILED");
        }
        else
          this.lblError_Text = message;
      }
    }, BaseVM.Resx("JID_MC_MSG_SWITCHING_KEYCODE"), null);
  }

  private void OpenUrlExecute(string urlType)
  {
    // The two checks are independent, and any value other than "Add" or "Manage" opens nothing.
    if (urlType == "Add")
      InteractivityVM.Instance.PerformAction(this._addUrl);
    if (!(urlType == "Manage"))
      return;
    InteractivityVM.Instance.PerformAction(this._manageUrl);
  }

  public override void PrepareToShowExt(object param)
  {
    // A parameter of any other type leaves the earlier text, code and links untouched.
    if (!(param is Tuple<SeatCountProperties, string> tuple))
      return;
    SeatCountProperties seatCountProperties = tuple.Item1;
    this._newCode = tuple.Item2;
    if (seatCountProperties.DevicesAllowed <= 0 || seatCountProperties.DevicesUsed < 0)
      this.lblSeatCountMessage_Text = SeatCountExceededPageVM.Resx("JID_MC_MSG_ACCOUNT_SEATCOUNT_EXCEEDED");
    else
      this.lblSeatCountMessage_Text = SeatCountExceededPageVM.Resx("JID_MC_MSG_ACCOUNT_SEATCOUNT_EXCEEDED_F", seatCountProperties.DevicesUsed, seatCountProperties.DevicesAllowed);
    this._addUrl = seatCountProperties.AddDevice.URL;
    this._manageUrl = seatCountProperties.Manage.URL;
    this.lblError_Text = "";
  }
}
