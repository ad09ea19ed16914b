using Jalvivik.Common;
using Jalvivik.DAL;
using Jalvivik.Features;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Features;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Jalvivik.ControlCenterSrv
{
	/// <summary>
	/// Handles scam scan responses. It stores them in the database and hands them to ScamFeature.
	/// </summary>
	public class ScamConsumer : EventConsumerBase
	{

		/// <summary>
		/// Runs once per incoming event. Failures before the task starts are logged here and not
		/// rethrown.
		/// </summary>
		public override void OnNewEvent(EventItem eventItem)
		{
			try
			{
				Logger.Instance.Trace("ScamConsumer : Recieved scam event:" + eventItem._data);

				// Clear values left from the previous event before parsing this one.
				_genericPacket.Reset();
				_genericPacket.GetPacket(eventItem._data);

				if (_genericPacket.IsSavedPacket)
				{
					Logger.Instance.Trace("ScamConsumer - This is saved packet:" + _genericPacket.GetValue(Protocol.ReservedSavedPacketFilePath, ""));

					// The file path and the encryption flag come from the reserved fields of the
					// saved-packet reference. If Load returns null, the subtype check below runs
					// on the reference itself.
					GenericPacket loadPacket = GenericPacket.Load(_genericPacket.GetValue(Protocol.ReservedSavedPacketFilePath, ""), _genericPacket.GetBooleanValue(Protocol.ReservedContentEncrypted, false), true);

					if (loadPacket != null)
					{
						// Replace the event data so later logging and the error message show the
						// loaded content.
						eventItem._data = loadPacket.ToJson();

						// Parse again so the subtype check and the stored result use the loaded
						// content rather than the saved-packet reference.
						_genericPacket.
							GetPacket(eventItem._data);

					}
				}

				// store packet and inform Feature

				if (_genericPacket.IsSubTypesOf(new List<string>() { Protocol.Scam.SubTypeSafeScanResponse, Protocol.Scam.SubTypePotentialScamScanResponse, Protocol.Scam.SubTypeScamScanResponse, Protocol.Scam.SubTypeUnknownScanResponse}))
				{
					// Storing and notifying run on a separate task so this handler does not wait
					// up to the 10000 database timeout; exceptions there are not caught by the
					// surrounding try. The task gets its own copy of the packet, since the next
					// event resets and refills _genericPacket.
					GenericPacket packet = GenericPacket.GetPacketEx(eventItem._data);

					new Task(() => {

						Logger.Instance.Trace("ScamConsumer : Scam response event received:" + eventItem._data);

						((Controller)_object)._databaseQueue.
							PushSync(packet, 10000, "");

						Logger.Instance.Trace("ScamConsumer : Scam response stored in database.");

						// now inform Scam Feature

						ScamFeature sf = (ScamFeature)((Controller)_object)._featureWcfService.GetFeature(typeof(ScamFeature));

						if (sf == null)
						{
							Logger.Instance.Error("ScamConsumer : ScamFeature is null.", true);
							// The result is already stored at this point; only the feature
							// notification is skipped.
							return;
						}

						// The feature gets the task's own copy of the packet as JSON, not the
						// shared _genericPacket.
						sf.
							AsyncMgrAdd(eventItem._channelid, packet.ToJson(), true);

					}).Start();
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error("ScamConsumer Error - " + ex.Message + ", data:" + eventItem._data, true);
			}
		}


	}
}
