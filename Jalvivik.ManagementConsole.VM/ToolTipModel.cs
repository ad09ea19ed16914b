using Jalvivik.ObjectModule.Packets.Common;

namespace Jalvivik.ManagementConsole.VM
{
	/// <summary>
	/// Plain data holder for one popup tip; it keeps no rules between its fields, so callers must
	/// set the text fields that match the Show flags they rely on.
	/// </summary>
	public class ToolTipModel
	{
		/// <summary>
		/// The ID of this ToolTipPacket.
		/// </summary>
		public ToolTipPacket.ToolTipID ID;


		/// <summary>
		/// The title
		/// </summary>
		public string Title { get; set; }
		/// <summary>
		/// An empty title counts as no title, so "" hides the title just as null does.
		/// </summary>
		public bool ShowTitle
		{
			get
			{
				return !string.IsNullOrEmpty(this.Title);
			}
		}


		/// <summary>
		/// The main message. Should be as short as possible.
		/// </summary>
		public string Message { get; set; }

		/// <summary>
		/// If not null, the button text, for the action
		/// </summary>
		public string ActionText { get; set; }

		/// <summary>
		/// Should this dialog show a 'Don't show next time' checkbox?
		/// </summary>
		public bool ShowDontShowNextTimeCheckBox { get; set; }

		/// <summary>
		/// If it's shown, what's the name of the DontShowNextTime checkbox?
		/// </summary>
		public string DontShowNextTimeCheckBoxName { get; set; }

		/// <summary>
		/// Is the checkbox checked?
		/// </summary>
		public bool DontShowNextTimeCheckBoxNameChecked { get; set; }

		/// <summary>
		/// The name of the button
		/// </summary>
		public string ButtonName { get; set; }

		/// <summary>
		/// If this isn't null, this is the action to launch
		/// </summary>
		public string Action { get; set; }
		/// <summary>
		/// Keyed on Action, not ActionText: a button caption with an empty or null Action is not
		/// shown.
		/// </summary>
		public bool ShowAction
		{
			get
			{
				return !string.IsNullOrEmpty(this.Action);
			}
		}
	}
}
