/*
 * Runs the messenger's start-up and shutdown as a process-wide singleton. FirstLoad resolves from
 * the command line which kind of window to show, fetching the message from the messages service
 * when needed. It then applies the single-instance check, optionally starts a one-second countdown
 * timer, builds the matching view model and hands it to the caller's window-loading callback. The
 * created view models and the resolved message stay in fields, so the timer handler and
 * ApplicationClosing later act on the same objects. ApplicationClosing reverses start-up: it
 * deletes the V2 message, releases the named event and the timer, and may trigger a shutdown or
 * restart.
 */
using Jalvivik.Common;
using Jalvivik.Messanger.DA;
using Jalvivik.MessangerTng.WPF.Views;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Messages;
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Timer = System.Timers.Timer;

namespace Jalvivik.MessangerTng.VM
{
    /// <summary>
    /// InteractivityVM
    /// </summary>
    public sealed class InteractivityVM
    {
        #region Singleton

        /// <summary>
        /// Instance
        /// </summary>
        public static InteractivityVM Instance
        {
            // Double-checked locking. The unlocked test skips the lock once the instance exists;
            // the second test inside the lock stops two threads that both saw null from each
            // building an instance.
            get
            {
                if (instance == null)
                    lock (syncRoot)
                        if (instance == null)
                            instance = new InteractivityVM();
                return instance;
            }
        }

        private static readonly object syncRoot = new object();
        /// <summary>
        /// Marked volatile so that a thread on the unlocked path sees the reference fully assigned
        /// by another thread.
        /// </summary>
        private static volatile InteractivityVM instance = null;

        #endregion Singleton

        #region Members

        // "Touch Points" - to allow actions on contexts
        private LoginVM vmLogin = null;

        /// <summary>
        /// FirstLoad sets at most one of these view models per run, depending on the branch it
        /// takes. The timeout handler tests each of them for null.
        /// </summary>
        private MainWindowVM vmMainWindow = null;
        private MessageV2VM vmMessageV2 = null;

        #endregion Members

        #region Shutdown Window

        /// <summary>
        /// Set only by the counter-dialog branch of FirstLoad, from the shutdown and restart
        /// counter switches. ApplicationClosing reads them to decide whether to shut down or
        /// restart.
        /// </summary>
        public bool ShutdownOnClosing { get; set; }
        public bool RestartOnClosing { get; set; }
        /// <summary>
        /// Total countdown in seconds, parsed from limitRunTimeSeconds. The delay passed at closing
        /// is this value minus the seconds already ticked.
        /// </summary>
        public int ShudownRestartCountDown{ get; set; }
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        private InteractivityVM()
        {
        }

        /// <summary>
        /// Called when the application closes. The named-event and timer steps swallow their own
        /// exceptions, so a failure there does not stop the shutdown or restart at the end.
        /// </summary>
        public void ApplicationClosing()
        {
            Logger.Instance.Trace("Interactivity.ApplicationClosing.." );
            // Only an IPMV2 run sets _messageV2. The message is deleted from the service, and for
            // the two IPM event types a Dismissed event is sent if the window never marked the
            // message as shown.
            if(_messageV2 != null)
            {
                MessagesDataAccess messagesDataAccess = new MessagesDataAccess();
                messagesDataAccess.DeleteMessageV2(_messageV2.ID);
                if (_messageV2.EventType == EventType.IPMProductDetails || _messageV2.EventType == EventType.IPMFullList)
                    if (!vmMessageV2.MessageIsShown)
                        MessagesDataAccess.SendWSAEventFromIPM(ObjectModule.CloudEvents.EventAction.Dismissed, _messageV2);
            }
            
            // close named event
            if (_singleInstanceNamedEvent != null)
            {
                // Close and Dispose are tried separately, so Dispose still runs if Close throws.
                try
                {
                    _singleInstanceNamedEvent?.Close();
                }
                catch { }
                try
                {
                    _singleInstanceNamedEvent?.Dispose();
                }
                catch { }
            }

            // "terminate" timer
            try
            {
                // The timer is stopped before the delay below is computed, so it is no longer
                // scheduled to advance _limitRunTimeCounter.
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Dispose();
                }
            }
            catch { }

            // The delay is the countdown minus elapsed ticks: for example, ShudownRestartCountDown
            // 60 after 45 ticks passes 15, and at the limit it passes 0. Both flags are checked
            // independently, so each one that is set makes its own call.
            if (ShutdownOnClosing == true)
                CommonHelper.Shutdown(ShudownRestartCountDown - _limitRunTimeCounter);

            if (RestartOnClosing == true)
                CommonHelper.Restart(ShudownRestartCountDown - _limitRunTimeCounter);



        }

        #region ReportTimeout members

        /// <summary>
        /// _timer exists only when a non-zero limitRunTimeSeconds argument was given.
        /// _limitRunTimeCounter counts elapsed seconds and feeds both the timeout check and the
        /// closing delay.
        /// </summary>
        private System.Timers.Timer _timer;
        private int _limitRunTimeSeconds = 0;
        private int _limitRunTimeCounter = 0;

        /// <summary>
        /// SetupTimeout - wait for x seconds, then report Timeout status
        /// </summary>
        /// <param name="limitRunTimeSeconds"></param>
        private void SetupTimeout(int limitRunTimeSeconds)
        {
            // Resets the counter and assigns a newly created timer to _timer.
            _limitRunTimeSeconds = limitRunTimeSeconds;
            _limitRunTimeCounter = 0;
            _timer = new Timer();
            _timer.Elapsed += _timer_Elapsed;
            // A one-second interval makes the counter a count of seconds. System.Timers.Timer
            // raises Elapsed on a thread-pool thread rather than the UI thread, and with AutoReset
            // left at its default it keeps repeating.
            _timer.Interval = 1000;
            _timer.Start();
        }

        private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _limitRunTimeCounter++;
            // Testing for equality makes the timeout fire once. With a limit of 3, ticks 1 and 2
            // go on to the TimerTick test, tick 3 calls Timeout and returns, and ticks 4 onward
            // reach TimerTick again because the timer keeps running.
            if (_limitRunTimeCounter == _limitRunTimeSeconds)
            {

                if (vmLogin != null)
                    vmLogin.Timeout();
                if (vmMainWindow != null)
                    vmMainWindow.Timeout();
                if (vmMessageV2 != null)
                    vmMessageV2.Timeout();
                return;
            }

            // These flags are set only in the counter branch of FirstLoad, and that branch also
            // creates vmMainWindow.
            if(ShutdownOnClosing || RestartOnClosing)
                vmMainWindow.TimerTick();

        }
        #endregion ReportTimeout members

        #region Launch Member Variables

        /// <summary>
        /// Both are filled by ResolveIPM. _message is set for IPM and AuthProtal runs; _messageV2
        /// is set only after GetMessage has returned null.
        /// </summary>
        private InProductMessage _message = null;
        private InProductMessageV2 _messageV2 = null;

        #endregion Launch Member Variables

        #region Launch Member Functions

        /// <summary>
        /// Holds the handle created by DoSingleInstanceCheck for the whole run, until
        /// ApplicationClosing closes it.
        /// </summary>
        private EventWaitHandle _singleInstanceNamedEvent = null;

        /// <summary>
        /// FirstLoad
        /// </summary>
        public bool FirstLoad(string[] args, Action<object> mainWindowLoad, Action<object> loginWindowLoad, Action<object> messageV2WindowLoad, Action<string> registerToShutdownCommand, out int exitCode)
        {
            // ResolveIPM has to run before the single-instance check, because the named event's
            // name can come from the resolved message. exitCode moves off 0 only when that check
            // fails; every other false return leaves it at 0.
            exitCode = 0;

            // validate message ID parm
            MessageType t = ResolveIPM(args);

            // check single instance
            if (DoSingleInstanceCheck(args) == true)
            {
                Logger.Instance.Warn("Failed Single Instance check.");
                exitCode = GlobalVar.ErrorCodes._errorServiceAlreadyRunning;
                return false;
            }

            // A value of zero starts no timer. A non-numeric value is logged, and the launch
            // continues without a timer.
            if (SetupArgs.Contains(SetupArgs.limitRunTimeSeconds, args) == true)
            {
                try
                {
                    int r = Convert.ToInt32(SetupArgs.GetArgValue(args, SetupArgs.limitRunTimeSeconds));
                    if (r != 0)
                    {
                        // setup countdown+shutdown UI
                        SetupTimeout(r);

                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Failed to retrieve limitRunTimeSeconds, Error:" + ex.Message);
                }
            }

            //  check for valid message type and action
            try
            {
                // Each branch builds one view model, stores it in its field for the timer and
                // closing code, passes it to the matching callback and returns true. An exception
                // in any branch is logged and turned into a false return.
                if (t == MessageType.AuthProtal)
                {
                    vmLogin = new LoginVM();
                    vmLogin.ShowLogin(_message, SetupArgs.GetArgValue(args, SetupArgs.messengerTitle));
                    loginWindowLoad.Invoke(vmLogin);
                    return true;
                }
                else if (t == MessageType.UpdateRebootDialog)
                {
                    vmMainWindow = new MainWindowVM();
                    vmMainWindow.ShowRebootMessage(
                        SetupArgs.GetArgValue(args, SetupArgs.messageDialogSubTitle),
                        SetupArgs.GetArgValue(args, SetupArgs.showUpdateRebootDialog),                        
                        SetupArgs.Contains(SetupArgs.noSlideAnimation, args),
                        SetupArgs.GetArgValue(args, SetupArgs.ReportSeverity)
                        );
                    

                    mainWindowLoad.Invoke(vmMainWindow);
                    return true;
                }
                else if (t == MessageType.MessageDialogWithCounter)
                {
                    // The timer started above may already be ticking; it reads these flags on each
                    // tick.
                    ShutdownOnClosing = SetupArgs.Contains(SetupArgs.showShutownCounter, args);
                    RestartOnClosing = SetupArgs.Contains(SetupArgs.showRestartCounter, args);
                    // int.Parse throws if limitRunTimeSeconds is missing or not a number, and the
                    // catch below turns that into a false return. The same value has already
                    // started the timer above.
                    ShudownRestartCountDown = int.Parse(SetupArgs.GetArgValue(args, SetupArgs.limitRunTimeSeconds));

                    vmMainWindow = new MainWindowVM();
                    vmMainWindow.ShowCountdownMessage(
                        SetupArgs.GetArgValue(args, SetupArgs.messageDialogSubTitle),
                        SetupArgs.GetArgValue(args, SetupArgs.showMessageDialog),
                        SetupArgs.Contains(SetupArgs.showRestartCounter, args),
                        int.Parse(SetupArgs.GetArgValue(args, SetupArgs.limitRunTimeSeconds)),
                        SetupArgs.Contains(SetupArgs.supportCancelButton, args),
                        SetupArgs.Contains(SetupArgs.noSlideAnimation, args),
                        SetupArgs.GetArgValue(args, SetupArgs.ReportSeverity)
                        );
                    mainWindowLoad.Invoke(vmMainWindow);
                    return true;
                }
                else if (t == MessageType.MessageDialog)
                {
                    vmMainWindow = new MainWindowVM();
                    vmMainWindow.ShowMessage(
                        SetupArgs.GetArgValue(args, SetupArgs.messageDialogSubTitle),
                        SetupArgs.GetArgValue(args, SetupArgs.showMessageDialog),
                        SetupArgs.Contains(SetupArgs.noSlideAnimation, args),
                        SetupArgs.GetArgValue(args, SetupArgs.ReportSeverity),
                        SetupArgs.Contains(SetupArgs.appendSuportContact, args),
                        SetupArgs.Contains(SetupArgs.appendVisitLocationPrivacySettings, args)
                        );
                    mainWindowLoad.Invoke(vmMainWindow);
                    return true;
                }
                else if (t == MessageType.IPMV2)
                {
                    // The V2 message can carry a shutdown event name, which the caller registers
                    // before the window is shown.
                    if (!string.IsNullOrEmpty(_messageV2?.ShutdownNamedEvent))
                        registerToShutdownCommand.Invoke(_messageV2?.ShutdownNamedEvent);

                    vmMessageV2 = new MessageV2VM();
                    // When ShowV2Message returns false, no window is loaded and FirstLoad reports
                    // failure.
                    if (vmMessageV2.ShowV2Message(_messageV2, SetupArgs.Contains(SetupArgs.noSlideAnimation, args)))
                    {
                        messageV2WindowLoad.Invoke(vmMessageV2);
                        return true;
                    }
                    return false;

                }
                else if (t == MessageType.IPM)
                {

                    vmMainWindow = new MainWindowVM();
                    vmMainWindow.Show(_message);
                    mainWindowLoad.Invoke(vmMainWindow);
                    return true;




                }
                else
                {
                    // Reached for MessageType.Unknown, when ResolveIPM found neither a dialog
                    // switch nor a message.
                    Logger.Instance.Error("Failed to resolve message type.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex);
                return false;
            }
        }


        /// <summary>
        /// ResolveIPM
        /// </summary>
        /// <param name="args"></param>
        private MessageType ResolveIPM(string[] args)
        {
            // connect to CC
            MessagesDataAccess da = new MessagesDataAccess();

            //first check if its the auth portal launched by messenger, dont waste CC time
            if (SetupArgs.IsAuthPortalLaunch(args) == true)
            {
                // Checked before any dialog switch; args[0] is read as the message ID.
                _message = da.GetMessage(args[0]);
                Logger.Instance.Trace("Message Resolved - AuthProtal: " + NewtonsoftHelper.SerializesObject(_message));
                return MessageType.AuthProtal;
            }
            else if (SetupArgs.ShowUpdateRebootDialog(args) == true)
            {
                Logger.Instance.Trace("Message Resolved - UpdateRebootDialog.");
                return MessageType.UpdateRebootDialog;
            }
            else if (SetupArgs.Contains(SetupArgs.showMessageDialog, args) == true)
            {
                // A message dialog with either counter switch becomes the counter variant. Without
                // one, it falls through to the plain MessageDialog test below.
                if (SetupArgs.Contains(SetupArgs.showShutownCounter, args) == true ||
                    SetupArgs.Contains(SetupArgs.showRestartCounter, args) == true)
                {
                    Logger.Instance.Trace("Message Resolved - MessageDialogWithCounter");
                    return MessageType.MessageDialogWithCounter;
                }
            }

            if (SetupArgs.Contains(SetupArgs.showMessageDialog, args) == true)
            {
                Logger.Instance.Trace("Message Resolved - MessageDialog");
                return MessageType.MessageDialog;
            }

            // continue and get IPM message
            _message = da.GetMessage(args[0]);

            // GetMessage is tried first, and only a null result leads to the V2 lookup, which also
            // passes this process's ID to the service.
            if (_message != null)
            {
                Logger.Instance.Trace("Message Resolved - IPM: " + NewtonsoftHelper.SerializesObject(_message));
                return MessageType.IPM;
            }
            else
            {
                // Lets try for IPMV2
                _messageV2 = da.GetMessageV2(args[0], Process.GetCurrentProcess().Id);
                if (_messageV2 != null)
                {
                    Logger.Instance.Trace("Message Resolved - IPMV2: " + NewtonsoftHelper.SerializesObject(_messageV2));
                    return MessageType.IPMV2;
                }
            }

            // Unknown makes FirstLoad log an error and return false. The single-instance check
            // still runs before that, with no message set.
            Logger.Instance.Error("Message failed to resolve.");
            return MessageType.Unknown;
        }

        /// <summary>
        /// DoSingleInstanceCheck
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private bool DoSingleInstanceCheck(string[] args)
        {
            // Returns true when this process should exit. The event name is taken from _message if
            // it is set, else from _messageV2, else from the argument. A message that is set but
            // has an empty name does not fall through to the next source.
            string namedEvent = null;

            if (_message != null)
                namedEvent = _message.SingleInstanceNamedEvent;
            else if (_messageV2 != null)
                namedEvent = _messageV2.SingleInstanceNamedEvent;
            else if (SetupArgs.Contains("singleInstanceNamedEvent", args))
                namedEvent = SetupArgs.GetArgValue(args, "singleInstanceNamedEvent");


            // A named event takes precedence over the no-check switch: this only warns, and the
            // named-event test below still runs.
            if (SetupArgs.NoSingleInstacneCheck(args) == true && !String.IsNullOrEmpty(namedEvent))
                Logger.Instance.Warn($"No single instance check required, but named event was provided: {namedEvent}");


            if (!String.IsNullOrEmpty(namedEvent))
            {
                // validate named events
                if (Events.IsActive(namedEvent) == true)
                {
                    Logger.Instance.Error($"Named Event: {namedEvent} is already active. Will exit.");
                    return true;
                }
                else
                {
                    // The created handle is kept until ApplicationClosing. A later launch using
                    // the same name tests for it through Events.IsActive.
                    _singleInstanceNamedEvent = Jalvivik.Common.Events.CreateNamedEvent(namedEvent);
                }
            }
            else
            {
                // Without a named event, the CommonHelper.IsOtherInstanceRunning check applies,
                // but only when the no-check switch is absent.
                if (SetupArgs.NoSingleInstacneCheck(args) == false &&
                    CommonHelper.IsOtherInstanceRunning() == true)
                {
                    Logger.Instance.Warn("Will exit since other process is already running.");
                    return true;
                }
            }

            return false;
        }
        #endregion Launch Member Functions
    }
}
