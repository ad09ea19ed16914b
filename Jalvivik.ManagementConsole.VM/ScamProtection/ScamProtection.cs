/*
 * Shows the scam scan history: it fetches a filtered report, turns each report line into a display
 * row, and opens a modal detail view for a chosen record. ScamProtectionReportsVM builds the
 * filter from a period in days and three severity toggles. It sends that filter serialized to
 * FeaturesDataAccess, then fills the list and the toggle captions from the first returned string.
 * The details and delete commands are shared by every row and receive the record id.
 * ScamScanReportV2VM runs the actions offered in a report on a background task. For delete and
 * restore actions it blocks on a confirmation panel until the user answers or 30 seconds pass. A
 * response that carries an execute packet is kept so that the next ShowReport skips rebuilding the
 * view.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.AVUtils;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.ScamDetector;
using ScamDetector = Jalvivik.ObjectModule.ScamDetector;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.ScamProtection;

/// <summary>
/// One row of the history list, built from a ReportLineScam by From.
/// </summary>
public class ScamHistoryRecord
{
  public string Severity { get; set; }

  public string IconPath { get; set; }

  public string Description { get; set; }

  public string DescriptionTooltip { get; set; }

  public string Result { get; set; }

  public string TimeDesc { get; set; }

  public string TimeDecimal { get; set; }

  public string TimeDescPre { get; set; }

  public string TimeDescPost { get; set; }

  public bool ShowDetails { get; set; }

  public string DetailsId { get; set; }

  public ICommand bntShowDetails_Click { get; set; }

  public ICommand bntDelete_Click { get; set; }

  public bool pnlInputType_File_Visible { get; set; }

  public bool pnlInputType_Image_Visible { get; set; }

  public bool pnlInputType_Text_Visible { get; set; }

  /// <summary>
  /// File-path lines show only the file name, with the full path as a tooltip. If Path.GetFileName
  /// throws or returns null, the full path is shown instead. Other input kinds show ItemPath as it
  /// is, with no tooltip.
  /// </summary>
  public static ScamHistoryRecord From(
    ReportLineScam line,
    ICommand bntShowDetails_Click,
    ICommand bntDelete_Click)
  {
    string description = null;
    string descriptionTooltip = null;
    if (line.UIFileType == ScamDetector.UIFileType.FilePath)
    {
      try
      {
        description = Path.GetFileName(line.ItemPath);
      }
      catch
      {
      }
      if (description == null)
        description = line.ItemPath;
      descriptionTooltip = line.ItemPath;
    }
    else
    {
      description = line.ItemPath;
      descriptionTooltip = null;
    }
    // TimeDesc is split around the first occurrence of TimeDecimal. For example, "3 days ago" with
    // "3" gives Pre "" and Post " days ago". If TimeDecimal is not found, Pre keeps the whole text
    // and Post is empty. The TimeDesc property itself gets the formatted line.Time. Copied and
    // dragged images share the image panel, and copied and dragged text share the text panel.
    return new ScamHistoryRecord()
    {
      Severity = line.Severity.ToString(),
      IconPath = line.UIFileType == ScamDetector.UIFileType.FilePath ? line.ItemPath : null,
      Description = description,
      DescriptionTooltip = descriptionTooltip,
      Result = line.Text,
      TimeDecimal = line.TimeDecimal,
      TimeDescPre = line.TimeDesc.IndexOf(line.TimeDecimal.ToString()) == -1 ? line.TimeDesc : line.TimeDesc.Remove(line.TimeDesc.IndexOf(line.TimeDecimal.ToString())),
      TimeDescPost = line.TimeDesc.IndexOf(line.TimeDecimal.ToString()) == -1 ? string.Empty : line.TimeDesc.Remove(0, line.TimeDesc.IndexOf(line.TimeDecimal.ToString()) + line.TimeDecimal.ToString().Length),
      TimeDesc = CommonHelper.DateTimeToDisplayFormat(line.Time),
      bntShowDetails_Click = bntShowDetails_Click,
      bntDelete_Click = bntDelete_Click,
      ShowDetails = line.ShowButton,
      DetailsId = line.channelID,
      pnlInputType_File_Visible = line.UIFileType == ScamDetector.UIFileType.FilePath,
      pnlInputType_Image_Visible = line.UIFileType == ScamDetector.UIFileType.CopiedImage || line.UIFileType == ScamDetector.UIFileType.DraggedImage,
      pnlInputType_Text_Visible = line.UIFileType == ScamDetector.UIFileType.CopiedText || line.UIFileType == ScamDetector.UIFileType.DraggedText
    };
  }
}

public enum ScanInputSource
{
  Unknown,
  Clipboard,
  Drop,
  Browse,
}

public enum ScanInputKind
{
  Unknown,
  Text,
  File,
  Image,
  Url
}

public enum ScanInputFailedReason
{
  None,
  FileNotFound,
  FolderNotSupported,
  UnsupportedFormat,
  MultipleFiles,
  ClipboardError,
  DropError,
  TempFileError,
  TextTooLong,
  MemoryError,
}

public enum ScanState
{
  Initial,
  Preview,
  Progress,
  Results,
}

public class ScamProtectionReportsVM : BaseVM
{
  private string _btnSafe_Text;
  private string _btnCaution_Text;
  private string _btnUnsafe_Text;
  private bool _btnSafe_Selected;
  private bool _btnCaution_Selected;
  private bool _btnUnsafe_Selected;
  private bool _allowSelection;
  private string _lstDays_Value;
  private List<ScamHistoryRecord> _lstHistoryRecords;
  private List<string> _lstHistoryRecords2;
  private bool _lstHistoryNoRecords_Visible;
  /// <summary>
  /// The modal detail view that ShowDetailsExecute opens; it is created once in the constructor.
  /// </summary>
  public ScamScanReportV2VM vmScanReportV2;

  public string btnSafe_Text
  {
    get => this._btnSafe_Text;
    set
    {
      if (!(this._btnSafe_Text != value))
        return;
      this._btnSafe_Text = value;
      this.NotifyPropertyChanged(nameof (btnSafe_Text));
    }
  }

  public string btnCaution_Text
  {
    get => this._btnCaution_Text;
    set
    {
      if (!(this._btnCaution_Text != value))
        return;
      this._btnCaution_Text = value;
      this.NotifyPropertyChanged(nameof (btnCaution_Text));
    }
  }

  public string btnUnsafe_Text
  {
    get => this._btnUnsafe_Text;
    set
    {
      if (!(this._btnUnsafe_Text != value))
        return;
      this._btnUnsafe_Text = value;
      this.NotifyPropertyChanged(nameof (btnUnsafe_Text));
    }
  }

  public bool btnSafe_Selected
  {
    get => this._btnSafe_Selected;
    set
    {
      if (this._btnSafe_Selected == value)
        return;
      this._btnSafe_Selected = value;
      this.NotifyPropertyChanged(nameof (btnSafe_Selected));
    }
  }

  public bool btnCaution_Selected
  {
    get => this._btnCaution_Selected;
    set
    {
      if (this._btnCaution_Selected == value)
        return;
      this._btnCaution_Selected = value;
      this.NotifyPropertyChanged(nameof (btnCaution_Selected));
    }
  }

  public bool btnUnsafe_Selected
  {
    get => this._btnUnsafe_Selected;
    set
    {
      if (this._btnUnsafe_Selected == value)
        return;
      this._btnUnsafe_Selected = value;
      this.NotifyPropertyChanged(nameof (btnUnsafe_Selected));
    }
  }

  public bool AllowSelection
  {
    get => this._allowSelection;
    set
    {
      if (this._allowSelection == value)
        return;
      this._allowSelection = value;
      this.NotifyPropertyChanged(nameof (AllowSelection));
    }
  }

  public string lstDays_Value
  {
    get => this._lstDays_Value;
    set
    {
      if (!(value != this._lstDays_Value))
        return;
      this._lstDays_Value = value;
      this.NotifyPropertyChanged(nameof (lstDays_Value));
      // Unlike the other setters, this one also calls Refresh, so changing the period reloads the
      // data.
      this.Refresh();
    }
  }

  public List<ScamHistoryRecord> lstHistoryRecords
  {
    get => this._lstHistoryRecords;
    set
    {
      if (value == this._lstHistoryRecords)
        return;
      this._lstHistoryRecords = value;
      this.NotifyPropertyChanged(nameof (lstHistoryRecords));
      // lstHistoryRecords_Visible is computed from this list, so its change must be raised here as
      // well.
      this.NotifyPropertyChanged("lstHistoryRecords_Visible");
    }
  }

  public List<string> lstHistoryRecords2
  {
    get => this._lstHistoryRecords2;
    set
    {
      if (value == this._lstHistoryRecords2)
        return;
      this._lstHistoryRecords2 = value;
      this.NotifyPropertyChanged(nameof (lstHistoryRecords2));
    }
  }

  public bool lstHistoryRecords_Visible
  {
    get
    {
      List<ScamHistoryRecord> lstHistoryRecords = this._lstHistoryRecords;
      // True only for a non-null list with at least one row.
      return (lstHistoryRecords != null ? (lstHistoryRecords.Count > 0 ? 1 : 0) : 0) != 0;
    }
  }

  public bool lstHistoryNoRecords_Visible
  {
    get => this._lstHistoryNoRecords_Visible;
    set
    {
      if (value == this._lstHistoryNoRecords_Visible)
        return;
      this._lstHistoryNoRecords_Visible = value;
      this.NotifyPropertyChanged(nameof (lstHistoryNoRecords_Visible));
    }
  }

  public ICommand btnFilter_Click { get; set; }

  public ICommand btnRefresh_Click { get; set; }

  public ICommand bntShowDetails_Click { get; set; }

  public ICommand bntDelete_Click { get; set; }

  public ScamProtectionReportsVM(BaseVM parent)
    : base(parent, ViewMode.View)
  {
    this.vmScanReportV2 = new ScamScanReportV2VM((BaseVM) this, ViewMode.Modal);
    this.btnFilter_Click = new RelayCommand<string>(this.OnFilterButtonClick);
    this.btnRefresh_Click = new RelayCommand(() => this.Refresh());
    this.bntShowDetails_Click = new RelayCommand<string>(this.ShowDetailsExecute);
    this.bntDelete_Click = new RelayCommand<string>(this.DeleteRecordExecute);
  }

  private void DeleteRecordExecute(string id)
  {
    // Deletes the record by id and then refreshes.
    new FeaturesDataAccess().DeleteScanReport(FeatureType.ETSScam, id);
    this.Refresh();
  }

  private void ShowDetailsExecute(string id)
  {
    // Only the first string returned for the id is deserialized. A null result opens nothing.
    ReportLineItemV2 reportLineItem = NewtonsoftHelper.DeserializeObject<ReportLineItemV2>(new FeaturesDataAccess().GetScanReport(FeatureType.ETSScam, id)[0], true, false);
    if (reportLineItem == null)
      return;
    this.vmScanReportV2.ShowReport(reportLineItem);
  }

  /// <summary>
  /// When AllowSelection is false, exactly one toggle is on and clicking it is ignored, so at least
  /// one stays selected. Trace: with all three on, clicking Safe gives a count of 2 and
  /// AllowSelection stays true. Then clicking Caution gives a count of 1 and AllowSelection becomes
  /// false. After that, clicking Unsafe is ignored, while clicking Safe turns it back on.
  /// </summary>
  private void OnFilterButtonClick(string filter)
  {
    if (filter == "Safe")
    {
      if (!this.AllowSelection && this.btnSafe_Selected)
        return;
      this.btnSafe_Selected = !this.btnSafe_Selected;
    }
    if (filter == "Caution")
    {
      if (!this.AllowSelection && this.btnCaution_Selected)
        return;
      this.btnCaution_Selected = !this.btnCaution_Selected;
    }
    if (filter == "Unsafe")
    {
      if (!this.AllowSelection && this.btnUnsafe_Selected)
        return;
      this.btnUnsafe_Selected = !this.btnUnsafe_Selected;
    }
    int num = (this.btnSafe_Selected ? 1 : 0) + (this.btnCaution_Selected ? 1 : 0) + (this.btnUnsafe_Selected ? 1 : 0);
    this.AllowSelection = num > 1;
    this.Refresh();
  }

  public override void InitializePage()
  {
    // Sends the Cache event, then sets defaults. Setting lstDays_Value calls Refresh, which
    // happens before the toggles are switched on.
    new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Scam, ScamEvent.Cache.ToString());
    this.lstDays_Value = "180";
    this.btnSafe_Selected = true;
    this.btnCaution_Selected = true;
    this.btnUnsafe_Selected = true;
    this.AllowSelection = true;
  }

  public override void PrepareToShow()
  {
    // lstDays_Value must hold an integer string for int.Parse. Lines of Unknown result are always
    // excluded.
    ScamDetector.ScamReportFilter filterConfig = new ScamDetector.ScamReportFilter()
    {
      LastDays = int.Parse(this.lstDays_Value),
      scanResultFilter = new ScanResultFilter()
      {
        Safe = this.btnSafe_Selected,
        PotentialScam = this.btnCaution_Selected,
        Scam = this.btnUnsafe_Selected,
        Unknown = false
      }
    };
    List<string> fullReport = new FeaturesDataAccess().GetFullReport(FeatureType.ETSScam, NewtonsoftHelper.SerializesObject(filterConfig));
    // A null or empty result gives an empty list and zero counts. If a report arrives without
    // reportLines, the previous list is kept.
    if (fullReport?.Count > 0)
    {
      ScamDetector.ScamFullReport scamFullReport = NewtonsoftHelper.DeserializeObject<ScamDetector.ScamFullReport>(fullReport[0], true, false);
      if (scamFullReport != null && scamFullReport.reportLines != null)
        this.lstHistoryRecords = scamFullReport.reportLines.Select(line => ScamHistoryRecord.From(line, this.bntShowDetails_Click, this.bntDelete_Click)).ToList<ScamHistoryRecord>();
      if (scamFullReport?.scamQuickReport != null)
        this.BuildFilters(scamFullReport.scamQuickReport.TotalSafe, scamFullReport.scamQuickReport.TotalPotentialScam, scamFullReport.scamQuickReport.TotalScam);
      else
        this.BuildFilters(0L, 0L, 0L);
    }
    else
    {
      this.lstHistoryRecords = new List<ScamHistoryRecord>();
      this.BuildFilters(0L, 0L, 0L);
    }
  }

  /// <summary>
  /// The no-records panel depends only on the sum of the three totals, not on the list. For
  /// example, totals of 0, 0 and 0 show it, while 2, 0 and 0 hide it.
  /// </summary>
  private void BuildFilters(long totalSafe, long totalPotentialScam, long totalScam)
  {
    this.btnSafe_Text = Resx("JID_MC_CHK_SCAM_FILTER_SAFE", totalSafe);
    this.btnCaution_Text = Resx("JID_MC_CHK_SCAM_FILTER_CAUTION", totalPotentialScam);
    this.btnUnsafe_Text = Resx("JID_MC_CHK_SCAM_FILTER_UNSAFE", totalScam);
    this.lstHistoryNoRecords_Visible = totalSafe + totalPotentialScam + totalScam == 0L;
  }

  public override void PrepareToHide()
  {
  }
}

public class ScamScanReportV2Model : BaseModel
{
  /// <summary>
  /// Kept public because ScamScanReportV2VM reads its ScanMode and passes it to Perform.
  /// </summary>
  public ReportLineItemV2 _report;
  private ReportInfoLine _header;
  private ReportInfoLine _actions;
  private List<ReportInfoLine> _lines;
  private bool _hasActions;

  public ReportInfoLine Header
  {
    get => this._header;
    set
    {
      if (value == this._header)
        return;
      this._header = value;
      this.NotifyPropertyChanged(nameof (Header));
    }
  }

  public List<ReportInfoLine> Lines
  {
    get => this._lines;
    set
    {
      if (value == this._lines)
        return;
      this._lines = value;
      this.NotifyPropertyChanged(nameof (Lines));
    }
  }

  public ReportInfoLine Actions
  {
    get => this._actions;
    set
    {
      if (value == this._actions)
        return;
      this._actions = value;
      // HasActions follows whether Actions is null, and it is updated before Actions itself is
      // notified.
      this.HasActions = this._actions != null;
      this.NotifyPropertyChanged(nameof (Actions));
    }
  }

  public bool HasActions
  {
    get => this._hasActions;
    set
    {
      if (value == this._hasActions)
        return;
      this._hasActions = value;
      this.NotifyPropertyChanged(nameof (HasActions));
    }
  }

  public string PrintableVersion { get; set; }

  /// <summary>
  /// The first report line becomes the header and the rest become the lines, so report.Lines needs
  /// at least one entry. The header, the lines and the actions all share the same command.
  /// </summary>
  public static ScamScanReportV2Model From(ReportLineItemV2 report, ICommand cmd)
  {
    return new ScamScanReportV2Model()
    {
      PrintableVersion = report.GetPrintableReportCopy(),
      Header = ReportInfoLine.ReportInfoFrom(report.Lines[0], cmd, false, true),
      Lines = report.Lines.Skip<ReportLine>(1).Select(line => ReportInfoLine.ReportInfoFrom(line, cmd, false, true)).ToList<ReportInfoLine>(),
      Actions = ReportInfoLine.ReportInfoFrom(report.Actions, cmd, false, true),
      _report = report
    };
  }
}

/// <summary>
/// Hands every execution to vm.Action with the clicked parameter. CanExecute is constant, so the
/// add and remove accessors of CanExecuteChanged ignore their handlers.
/// </summary>
public class ScamScanReportV2ActionCommand : ICommand
{
  private readonly ScamScanReportV2VM vm;

  public ScamScanReportV2ActionCommand(ScamScanReportV2VM _obj)
  {
    this.vm = _obj;
  }

  event EventHandler ICommand.CanExecuteChanged
  {
    add
    {
    }
    remove
    {
    }
  }

  bool ICommand.CanExecute(object parameter) => true;

  void ICommand.Execute(object parameter) => this.vm.Action(parameter);
}

/// <summary>
/// Works like the action command, but copies the printable report instead.
/// </summary>
public class ScamScanReportV2CopyToClipboardCommand : ICommand
{
  private readonly ScamScanReportV2VM vm;

  public ScamScanReportV2CopyToClipboardCommand(ScamScanReportV2VM _obj)
  {
    this.vm = _obj;
  }

  event EventHandler ICommand.CanExecuteChanged
  {
    add
    {
    }
    remove
    {
    }
  }

  bool ICommand.CanExecute(object parameter) => true;

  void ICommand.Execute(object parameter) => this.vm.CopyToClipboard();
}

public class ScamScanReportV2VM : BaseVM, IDisposable
{
  private bool _lblCopyPasteSuccessful_Visible;
  private ICommand _btnReportAction;
  private ICommand _bntCopyToClipboard_Click;
  private ICommand _bntDeleteWarningResponse_Click;
  private ScamScanReportV2Model _modelReport;
  private ReportInfoLine _actionResponse;
  private bool _pnlDeleteWarning_Visible;
  private string _lblWarning_Text;
  /// <summary>
  /// Set by Action when the first response carries a RequestExecutePacket, and consumed by the next
  /// ShowReport.
  /// </summary>
  private List<ResponseActionItem> _res;

  public ScamScanReportV2Model modelReport
  {
    get => this._modelReport;
    set
    {
      if (value == this._modelReport)
        return;
      this._modelReport = value;
      this.NotifyPropertyChanged(nameof (modelReport));
    }
  }

  public ReportInfoLine ActionResponse
  {
    get => this._actionResponse;
    set
    {
      if (value == this._actionResponse)
        return;
      this._actionResponse = value;
      this.NotifyPropertyChanged(nameof (ActionResponse));
    }
  }

  public bool pnlDeleteWarning_Visible
  {
    get => this._pnlDeleteWarning_Visible;
    set
    {
      if (value == this._pnlDeleteWarning_Visible)
        return;
      this._pnlDeleteWarning_Visible = value;
      this.NotifyPropertyChanged(nameof (pnlDeleteWarning_Visible));
    }
  }

  public string lblWarning_Text
  {
    get => this._lblWarning_Text;
    set
    {
      if (!(value != this._lblWarning_Text))
        return;
      this._lblWarning_Text = value;
      this.NotifyPropertyChanged(nameof (lblWarning_Text));
    }
  }

  public bool lblCopyPasteSuccessful_Visible
  {
    get => this._lblCopyPasteSuccessful_Visible;
    set
    {
      if (value == this._lblCopyPasteSuccessful_Visible)
        return;
      this._lblCopyPasteSuccessful_Visible = value;
      this.NotifyPropertyChanged(nameof (lblCopyPasteSuccessful_Visible));
    }
  }

  public ICommand btnReportAction => this._btnReportAction;

  public ICommand bntCopyToClipboard_Click => this._bntCopyToClipboard_Click;

  public ICommand bntDeleteWarningResponse_Click
  {
    get => this._bntDeleteWarningResponse_Click;
    set
    {
      if (value == this._bntDeleteWarningResponse_Click)
        return;
      this._bntDeleteWarningResponse_Click = value;
      this.NotifyPropertyChanged(nameof (bntDeleteWarningResponse_Click));
    }
  }

  public ScamScanReportV2VM(BaseVM parent, ViewMode viewMode = ViewMode.View)
    : base(parent, viewMode)
  {
    this._btnReportAction = new ScamScanReportV2ActionCommand(this);
    this._bntCopyToClipboard_Click = new ScamScanReportV2CopyToClipboardCommand(this);
  }

  /// <summary>
  /// RescanResponse always returns true, so a pending _res is cleared and the view is left
  /// unchanged. Otherwise the model is rebuilt. If the view is already selected, only the model
  /// changes; the previous action response and the warning panel remain.
  /// </summary>
  public void ShowReport(ReportLineItemV2 report)
  {
    this.lblCopyPasteSuccessful_Visible = false;
    if (this._res != null && this.RescanResponse(this._res))
    {
      this._res = null;
    }
    else
    {
      this.modelReport = ScamScanReportV2Model.From(report, this.btnReportAction);
      if (this.IsSelected)
        return;
      this.ActionResponse = null;
      this.pnlDeleteWarning_Visible = false;
      this.Show(true, null);
    }
  }

  internal void Action(object parameter)
  {
    this.pnlDeleteWarning_Visible = false;
    // The work runs on a background task because AcceptDeleteWarning blocks until the user
    // answers.
    Task.Run(() =>
    {
      if (!(parameter is ReportLineActionInfo info))
        return;
      this.ActionResponse = null;
      List<ResponseActionItem> responce = null;
      // Delete and DeleteFromQuarantine use the delete prompt, and Restore and RestoreAndExclude
      // use the restore prompt. A decline or a timeout ends the action. Every other action runs
      // without a prompt.
      if (info.item.Action == RequestedAction.Delete && !this.AcceptDeleteWarning(ScamProtectionReportsVM.Resx("JID_MC_MSG_REPORTS_DELTE_PROMPT")) || info.item.Action == RequestedAction.DeleteFromQuarantine && !this.AcceptDeleteWarning(ScamProtectionReportsVM.Resx("JID_MC_MSG_REPORTS_DELTE_PROMPT")) || info.item.Action == RequestedAction.Restore && !this.AcceptDeleteWarning(ScamProtectionReportsVM.Resx("JID_MC_MSG_REPORTS_RESTORE_PROMPT")) || info.item.Action == RequestedAction.RestoreAndExclude && !this.AcceptDeleteWarning(ScamProtectionReportsVM.Resx("JID_MC_MSG_REPORTS_RESTORE_PROMPT")))
        return;
      Action action = () =>
      {
        FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();
        // 6 is cast to FeatureType when the report's ScanMode string parses to scanModeScam, and 2
        // otherwise. Enum.Parse throws for a string that is not a ScanMode name.
        int productFeature = !Enum.Parse(typeof (ScanMode), this.modelReport._report.ScanMode).Equals((object) ScanMode.scanModeScam) ? 2 : 6;
        RequestActionItem[] actionItemArray = new RequestActionItem[1]
        {
          info.item
        };
        List<RequestActionItem> pItems = new List<RequestActionItem>(actionItemArray);
        responce = featuresDataAccess.ExecuteActions((FeatureType) productFeature, pItems);
        // Only the first response item is inspected. A packet there is stored in _res, and the
        // next ShowReport then skips the rebuild.
        if (responce[0].RequestExecutePacket == null)
          return;
        this._res = responce;
      };
      // When a packet is present, nothing is shown here. Otherwise the panel is hidden and the
      // first item's ReportLine becomes ActionResponse.
      Action onAfterExecution = () =>
      {
        if (responce != null && responce.Count > 0 && responce[0].RequestExecutePacket != null)
          return;
        this.pnlDeleteWarning_Visible = false;
        if (responce == null || responce.Count <= 0)
          return;
        this.ActionResponse = ReportInfoLine.ReportInfoFrom(responce[0].ReportLine, (ICommand) null, false, true);
      };
      this.Perform(action, this.modelReport._report, ScamProtectionReportsVM.Resx("JID_MC_MSG_EXECUTING"), onAfterExecution);
    });
  }

  public bool RescanResponse(List<ResponseActionItem> res) => true;

  public override Tuple<Action, object, Action> ChildPerforming(BaseVM vm, Action action, object parameter)
  {
    // Returns null for every child.
    return (Tuple<Action, object, Action>) null;
  }

  /// <summary>
  /// Shows the panel and installs a command that parses the view's answer and signals the event. It
  /// waits at most 30000 ms, and on timeout actionResponse stays false, which counts as a decline.
  /// Calling it on the UI thread would keep the answer command from running until the timeout.
  /// </summary>
  private bool AcceptDeleteWarning(string warning)
  {
    this.lblWarning_Text = warning;
    this.pnlDeleteWarning_Visible = true;
    AutoResetEvent warningResponse = new AutoResetEvent(false);
    bool actionResponse = false;
    this.bntDeleteWarningResponse_Click = new RelayCommand<string>(res =>
    {
      actionResponse = bool.Parse(res);
      warningResponse.Set();
    });
    warningResponse.WaitOne(30000);
    this.pnlDeleteWarning_Visible = false;
    return actionResponse;
  }

  internal void CopyToClipboard()
  {
    // The success label set here is cleared again by the next ShowReport.
    Clipboard.SetText(this.modelReport.PrintableVersion);
    this.lblCopyPasteSuccessful_Visible = true;
  }

  public void Dispose()
  {
  }
}
