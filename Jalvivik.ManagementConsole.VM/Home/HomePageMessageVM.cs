/*
 * Loads a notification snapshot from the features data service, turns it into the home page
 * message model, and writes dismissals back to the same service. PrepareToShow and
 * PrepareToRefreshExt both call Load, which replaces Model and the shared _daPacket unless a
 * notification is mid-action. The dismiss-all, dismiss-one and action commands first disable parts
 * of the UI on the calling thread, then start a background Task that sends usage events, marks
 * report lines Dismissed inside _daPacket, saves the whole packet through SaveDA, and refreshes.
 * Because every dismissal edits _daPacket, Load must have succeeded before any of these commands
 * run.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.NotificationCenter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Jalvivik.ManagementConsole.VM.Helpers;
using Jalvivik.ObjectModule.NotificationCenter;
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.VM.Home
{
    /// <summary>
    /// View model behind the home page message card; its Model is a HomePageMessageModel rebuilt on
    /// each Load.
    /// </summary>
    public class HomePageMessageVM : BaseVM
    {
        #region VM

        /// <summary>
        /// Passed into the model by Load so each built model can open the full notifications panel
        /// on the main window.
        /// </summary>
        public ICommand btnExpandMessages_Click { get; set; }  

        #endregion
        
        #region DataAccess

        /// <summary>
        /// Last loaded packet and the only copy that dismissals edit; SaveDA serializes it whole,
        /// so changes to its snapshot are what reach the service.
        /// </summary>
        private NotificationCenterPacket _daPacket { get; set; }


        #endregion

        #region constructor
        public HomePageMessageVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
            // The main window's NVM is cast to MainWindowVM here and in Load and PrepareToHide, so
            // these paths assume it is one.
            btnExpandMessages_Click = new RelayCommand(
                new Action(() => 
                {
                    (ViewNavigation.MainWindow.NVM as MainWindowVM).ShowHomePageNotifications(this.Model as HomePageMessageModel);
                }));


            cmdDismissAll = new RelayCommand(DismissAllExcecute);
            // From the UI, dismissing one always disables the item and sends its events; other
            // callers can pass false to skip either step.
            cmdDismissOne = new RelayCommand<HomePageNotificationModel>(n => { DismissOneExecute(n, true, true); } );
            cmdAction = new RelayCommand<HomePageNotificationModel>(NotificationAction);
        }
        #endregion

        #region Commands

        public ICommand cmdDismissAll { get; set; }
        public ICommand cmdDismissOne { get; set; }
        public ICommand cmdAction { get; set; }

        #endregion

        #region Overrides

        /// <summary>
        /// Reloads just like showing does and always reports the refresh as handled.
        /// </summary>
        public override bool  PrepareToRefreshExt(object param)
        {
            Load();
            return true;
        }

        public override void PrepareToShow()
        {
            Load();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Skips the whole reload while any notification is refreshing or showing a prompt, because
        /// FromDA would replace the model and lose those flags; a null model or null list counts as
        /// "none", so loading goes ahead.
        /// </summary>
        private void Load()
        {
            if (!((Model as HomePageMessageModel)?.Notifications?.Any(n => n.IsRefreshing || n.IsPrompt) ?? false))
            {
                var fda = new FeaturesDataAccess();

                // get policies from web service
                string policies = null;
                try
                {
                    // Only the first returned policy string is used. A failed call (null) is turned
                    // into an exception so that it is logged and rethrown like any other load
                    // failure; an empty answer means there are no messages.
                    List<string> answer = fda.GetPolicies(ExManagementConsoleServices.GetProductFeature(), new List<string>{Protocol.ControlCenter.SubTypeNotificationsSnapshotRequestedByMangementConsole});
                    if (answer == null) throw new Exception("GetPolicies returns null");
                    policies = answer.FirstOrDefault();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Failed to get policies", ex);
                    throw;
                }


                // Cleared first so a failure in building the packet leaves no stale packet from an
                // earlier load.
                _daPacket = null;

                // create packet from data
                try
                {
                    // A null policy string (the service answered with an empty list) gives an
                    // empty snapshot, so the card shows no notifications instead of failing.
                    _daPacket = policies == null
                        ? new NotificationCenterPacket { NotificationCenterSnapshot = new NotificationCenterSnapshot() }
                        : new NotificationCenterPacket(policies);
                    // The model gets this VM's commands so each item it builds binds straight back
                    // to the dismiss and action handlers here.
                    Model = (HomePageMessageModel.FromDA(_daPacket.NotificationCenterSnapshot, btnExpandMessages_Click, this.cmdDismissAll, this.cmdDismissOne, this.cmdAction));

                    var model = Model as HomePageMessageModel;

                  
                    // With notifications switched off the model is kept but its list is dropped,
                    // so the open panel below is hidden and dismiss-all still gets enabled.
                    if (!HomePageNotificationModel.EnableNotifications)
                    {
                        model.Notifications = null;
                    }

                    var MainWindowVM = (ViewNavigation.MainWindow.NVM as MainWindowVM);
                    if (MainWindowVM.pnlHomePageNotifications_Visible)//if the notification modal is open, update it according to the policy loaded
                    {
                        // Shows only when more than one notification remains: with 1, 0 or a null
                        // list (null > 1 is false) the open panel is hidden.
                        if (model.Notifications?.Count > 1)
                        {
                            MainWindowVM.ShowHomePageNotifications(model);
                        }
                        else
                        {
                            MainWindowVM.HideHomePageNotifications();
                        }

                    }

                    //AutoTests - Keep IPM notifications IDs persistently.
                    //Home page card is not persistent, this is why we need to keep it across UI sessions
                    if(AutoTestsMgr.Enabled)
                    {
                        try
                        {
                            // Collects only the IDs of WTPIPM report lines; an empty list writes
                            // nothing, so a value stored by an earlier session stays, and any
                            // error here is swallowed so it cannot fail the load.
                            List<string> list = _daPacket.NotificationCenterSnapshot.reportLinesNotifications.Where(r => NotificationBuilder.WTPIPMMessages.isWTPIPMNotification(r)).Select(r => r.ID).ToList();
                            if (list.Count > 0)
                            {
                                string iPMNotificationsIDsToDismiss = NewtonsoftHelper.SerializesObject(list);
                                RegHelper.SetValue(GlobalVar.AntiVirusRootKey, GlobalVar.AutoTestIPMUIRegKeyName, iPMNotificationsIDsToDismiss);
                            }
                        }
                        catch { }
                    }

                    // Re-enabled on every successful load, since each command turns it off while
                    // its work runs.
                    model.EnableDismissAll = true;
                    
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Failed to create packet from policies", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Closes the notifications panel whenever the home page is hidden.
        /// </summary>
        public override void PrepareToHide()
        {
            (ViewNavigation.MainWindow.NVM as MainWindowVM).HideHomePageNotifications();
        }


        /// <summary>
        /// UI state is disabled synchronously so the user cannot click again while the background
        /// work below runs.
        /// </summary>
        internal void DismissAllExcecute()
        {
            var model = Model as HomePageMessageModel;
            model.EnableDismissAll = false;

            model.Notifications.ForEach(n => { n.EnableAction = false; }); //disable selected

            // The Task is started on the thread pool, so the event sends, save and Refresh below
            // all run off the UI thread.
            new Task(() =>
            {
                new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Pages, NotificationCenterEvent.UserClickedDismissAll.ToString());

                NotificationCenterSnapshot notificationCenterSnapshot = _daPacket.NotificationCenterSnapshot;
                
                // Dismiss all report lines
                foreach (var notification in notificationCenterSnapshot.reportLinesNotifications)
                {
                    // Lines that do not support dismissal stay visible after a dismiss-all.
                    if (notification.SupportDismiss)
                    {
                        notification.Dismissed = true;
                    }
                }

                // report dismiss all events            
                try
                {
                    // Any failure in the event sends below is swallowed so the dismissal is still
                    // saved and the card refreshed.
                    string eventID = NotificationCenterEvent.UserClickedDismiss_.ToString();
                    // One event per report line, dismissible or not; the ID is spliced in after
                    // the underscore, so a line with ID "abc" gives "UserClickedDismiss_abc".
                    new FeaturesDataAccess().SendEvents(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Pages, notificationCenterSnapshot.reportLinesNotifications.Select(notification =>eventID.Replace("_","_"+notification.ID)).ToList());

                    //report IPM wssa events for dismissed notifications
                    List<ReportLineNotificationCenter> dismissedWTPIPMNotifications = notificationCenterSnapshot.reportLinesNotifications.Where(n => NotificationBuilder.WTPIPMMessages.isWTPIPMNotification(n) && n.SupportDismiss).ToList();
                    if(dismissedWTPIPMNotifications.Count > 0)
                    {

                        // Each tuple carries the ID taken from the notification ID, the Dismissed
                        // action and the line's Transactional and IsCloudRenewMessage flags.
                        new FeaturesDataAccess().SendWSAEvents(ExManagementConsoleServices.GetProductFeature(),dismissedWTPIPMNotifications.Select(n => new Tuple<string, Jalvivik.ObjectModule.CloudEvents.EventAction, bool, bool>(ReportLineNotificationCenter.GetIDFromNotificationID(n.ID), Jalvivik.ObjectModule.CloudEvents.EventAction.Dismissed, n.Transactional, n.IsCloudRenewMessage)).ToList());
                    }

                }
                catch { }

                // Save changes
                _daPacket.NotificationCenterSnapshot = notificationCenterSnapshot;
                // Persists the edited packet before refreshing; a save failure is logged and
                // rethrown inside this Task, so Refresh is not reached.
                SaveDA();

                // refresh
                Refresh();
            }).Start();
        }

        
        /// <summary>
        /// The defaulted flags let callers dismiss silently: with bSendEvnent false no usage or WSA
        /// event goes out, and with bDisableNotifications false the UI stays enabled.
        /// </summary>
        internal void DismissOneExecute(HomePageNotificationModel notificationToDismiss, bool bDisableNotifications = true, bool bSendEvnent = true)
        {
            if (notificationToDismiss == null) return;

            if (bDisableNotifications)
            {
                notificationToDismiss.EnableAction = false;
                (Model as HomePageMessageModel).EnableDismissAll = false;
            }

            new Task(() =>
            {
                if (bSendEvnent)
                {
                    string s = NotificationCenterEvent.UserClickedDismiss_.ToString();
                    // Replace drops the underscore, so the event becomes "UserClickedDismiss"
                    // followed by the feature name with spaces removed and the remediation command
                    // name.
                    s = s.Replace("_", RemediationUtils.GetFeatureName(notificationToDismiss.Feature).Replace(" ", string.Empty) + notificationToDismiss.RemediationCommand.ToString());
                    new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Pages, s);


                    //WTP dismiss event
                    if (NotificationBuilder.WTPIPMMessages.isWTPIPMNotification(notificationToDismiss.Data))
                    {
                        new FeaturesDataAccess().SendWSAEvent(ExManagementConsoleServices.GetProductFeature(), ReportLineNotificationCenter.GetIDFromNotificationID(notificationToDismiss.Data.ID), Jalvivik.ObjectModule.CloudEvents.EventAction.Dismissed,notificationToDismiss.Data.Transactional, notificationToDismiss.Data.IsCloudRenewMessage);
                    }
                }
                
                // Marks the line dismissed and saves the packet before the refresh reloads it.
                DismissDA(notificationToDismiss);

                Refresh(); // Refresh
            }).Start();
        }

        /// <summary>
        /// Finds the snapshot line with the same ID and saves the packet even when none matches, so
        /// the service is rewritten with an unchanged packet in that case.
        /// </summary>
        private void DismissDA(HomePageNotificationModel notificationToDismiss)
        {
            NotificationCenterSnapshot notificationCenterSnapshot = _daPacket.NotificationCenterSnapshot;

            // Only the first line with a matching ID is marked; any later duplicate stays
            // undismissed.
            var dismissingNotification = notificationCenterSnapshot.reportLinesNotifications.FirstOrDefault(n => n.ID == notificationToDismiss.ID);
            if (dismissingNotification != null)
            {
                dismissingNotification.Dismissed = true;
                _daPacket.NotificationCenterSnapshot = notificationCenterSnapshot;                
            }
            
            SaveDA();
            
        }


                

        /// <summary>
        /// A prompt item is handled entirely on the UI thread; any other item is disabled first and
        /// then acted on in the background.
        /// </summary>
        internal void NotificationAction(HomePageNotificationModel notification)
        {
            // new summary prompt panel
            if (notification.IsPrompt)
            {
                // Clears the prompt through its field and refreshes without sending events,
                // dismissing or remediating.
                notification._isPrompt = false;
                Refresh();
                return;
            }
            // Only a PerformQuickAction sets IsRefreshing, which makes Load skip reloading until
            // the action ends.
            notification.IsRefreshing = notification.RemediationCommand == RemediationCommand.PerformQuickAction;
            notification.EnableAction = false;
            (Model as HomePageMessageModel).EnableDismissAll = false;
            new Task(() =>
            {
                // Replacing the underscore yields "UserClicked" plus the space-free feature name,
                // the remediation command and "Button".
                string s = NotificationCenterEvent.UserClicked_Button.ToString();
                s = s.Replace("_", RemediationUtils.GetFeatureName(notification.Feature).Replace(" ", string.Empty) + notification.RemediationCommand.ToString());
                new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Pages, s);

                if (NotificationBuilder.WTPIPMMessages.isWTPIPMNotification(notification.Data))
                {
                    new FeaturesDataAccess().SendWSAEvent(ExManagementConsoleServices.GetProductFeature(), ReportLineNotificationCenter.GetIDFromNotificationID(notification.Data.ID), Jalvivik.ObjectModule.CloudEvents.EventAction.Clicked , notification.Data.Transactional, notification.Data.IsCloudRenewMessage);
                }

                // The dismissal is saved before remediation starts, so it sticks even if
                // remediation throws.
                if (notification.DismissOnAction)
                {
                    // dismiss 
                    DismissDA(notification);
                }

                // remediate
                RemediationHelper.RemediateAction(notification);


                // If remediation left the item as a prompt, no refresh is done here, so the prompt
                // stays on screen.
                if (notification.IsPrompt) return;
                // refresh
                Refresh();
            }).Start();
        }


        /// <summary>
        /// Saves the whole packet as a single JSON policy string; failures are logged and rethrown
        /// to the caller, which for the commands is their background Task.
        /// </summary>
        private void SaveDA()
        {
            FeaturesDataAccess fda = new FeaturesDataAccess();
            // set packets on web service

            try
            {
                fda.SetPolicies(ExManagementConsoleServices.GetProductFeature(), new List<string> { _daPacket.ToJson() });
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to save policies", ex);
                throw;
            }
        }

        #endregion
    }
}
