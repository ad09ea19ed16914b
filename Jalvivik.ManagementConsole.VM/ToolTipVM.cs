/*
 * Backs a modal tooltip. ShowToolTip sends a ToolTipPacket for the given ID through
 * FeaturesDataAccess.GetPolicies, fills the packet from the first returned policy and publishes
 * the result as modalToolTip; it returns false when nothing usable comes back. The view binds two
 * commands: the action command passes strings starting with "http" to InteractivityVM, and the
 * close command raises CloseToolTip and may store a "don't show next time" setting. The close
 * command reads modalToolTip, so it relies on an earlier successful ShowToolTip.
 */
using System;
using System.Linq;

using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;

namespace Jalvivik.ManagementConsole.VM
{
  public class ToolTipVM : BaseVM
  {
    //
    // Private variables
    //
    ToolTipModel _modalToolTip;

    //
    // Public events
    //
    public event EventHandler CloseToolTip;

    //
    // Public callbacks/properties
    //
    public ToolTipModel modalToolTip
    {
      get { return _modalToolTip; }
      set
      {
        // Notifies only when the reference changes, so assigning the same model again does not
        // refresh the binding.
        if (value != _modalToolTip)
        {
          _modalToolTip = value;
          NotifyPropertyChanged("modalToolTip");
        }
      }
    }

    //
    // Commands
    //
    readonly System.Windows.Input.ICommand _btnTooltipAction_Click;
    readonly System.Windows.Input.ICommand _btnCloseTooltip_Click;
    //
    // Commands
    //
    public System.Windows.Input.ICommand btnTooltipAction_Click { get { return _btnTooltipAction_Click; } }
    public System.Windows.Input.ICommand btnCloseTooltip_Click { get { return _btnCloseTooltip_Click; } }

    public ToolTipVM(BaseVM parent) : base(parent, ViewMode.View)
    {
      _btnTooltipAction_Click = new RelayCommand<string>(ToolTipActionExecute);
      _btnCloseTooltip_Click = new RelayCommand<string>(ToolTipCloseExecute);
    }

    /// <summary>
    /// Returns true and replaces modalToolTip only when the query yields a policy whose parsed
    /// packet carries a Tooltip. A null or empty result is logged, and a missing Tooltip returns
    /// false without logging; in both cases modalToolTip keeps its previous value.
    /// </summary>
    public bool ShowToolTip(ToolTipPacket.ToolTipID id)
    {
      //Query setting DD for tooltip for a given ID
      ToolTipPacket toolTipPacket = new ToolTipPacket(id);

      FeaturesDataAccess featureDataAccess = new FeaturesDataAccess();

      // The request list holds exactly one item, the packet serialized as JSON, and only
      // policies[0] is read below.
      var policies = featureDataAccess.GetPolicies(ExManagementConsoleServices.GetProductFeature(), new System.Collections.Generic.List<string>() { toolTipPacket.ToJson() });

      if (policies == null || policies.Count() == 0)
      {
        Logger.Instance.Warn("GetPolicies(ToolTipPacket) returned null or empty");
        return false;
      }

      //Populate data with result
      toolTipPacket.GetPacket(policies[0]);

      if (toolTipPacket.Tooltip == null)
      {
        return false;
      }

      // The checkbox's initial checked state comes from DontShowNextTimeCheckBoxSelectedByDefault.
      ToolTipModel toolTipModel = new ToolTipModel
      {
        Title = toolTipPacket.Tooltip.Title,
        ID = toolTipPacket.Tooltip.ID,
        Action = toolTipPacket.Tooltip.Action,
        ActionText = toolTipPacket.Tooltip.ActionText,
        ButtonName = toolTipPacket.Tooltip.ButtonName,
        DontShowNextTimeCheckBoxName = toolTipPacket.Tooltip.DontShowNextTimeCheckBoxName,
        Message = toolTipPacket.Tooltip.Message,
        ShowDontShowNextTimeCheckBox = toolTipPacket.Tooltip.ShowDontShowNextTimeCheckBox,
        DontShowNextTimeCheckBoxNameChecked = toolTipPacket.Tooltip.DontShowNextTimeCheckBoxSelectedByDefault
      };

      modalToolTip = toolTipModel;

      return true;
    }

    void ToolTipActionExecute(string action)
    {
      if (action.StartsWith("http"))
      {
        InteractivityVM.Instance.PerformAction(action);
      }
      else
      {
        Logger.Instance.Warn("ToolTip.Action did not start with http");
      }
    }

    /// <summary>
    /// The command parameter arrives as text, and TryParse leaves bAgreed false for anything that
    /// does not parse as a boolean.
    /// </summary>
    void ToolTipCloseExecute(string agreed)
    {
      bool bAgreed = false;
      bool.TryParse(agreed, out bAgreed);

      CloseToolTip?.Invoke(null, null);

      // Saves the setting when the checkbox is ticked, or, when no checkbox is shown, when the
      // parameter parsed as true. Example: with the checkbox shown but unticked, "true" saves
      // nothing, while a hidden checkbox with "true" saves it.
      if (modalToolTip.DontShowNextTimeCheckBoxNameChecked || (!modalToolTip.ShowDontShowNextTimeCheckBox && bAgreed))
      {
        FeaturesDataAccess featureDataAccess = new FeaturesDataAccess();

        // A new packet keyed by the tooltip's ID carries the flag, and it is written under
        // FT_TOOLTIP_SETTING rather than under the product feature used for the read.
        ToolTipPacket toolTipPacket = new ToolTipPacket(modalToolTip.ID);

        toolTipPacket.DontShowNextTime = true;

        featureDataAccess.SetPolicies(FeatureType.FT_TOOLTIP_SETTING, new GenericPacket[] { toolTipPacket });
      }
    }
  }
}
