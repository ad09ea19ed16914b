/*
 * Runs an event-viewer manager on a background thread for the life of this WPF application, and
 * refuses to start if another instance is already running in the same session. On startup it
 * subscribes to power-mode and session-ending notifications, then starts the worker thread. The
 * worker creates the manager, calls OnStart, and blocks on the shared auto-reset event until Stop
 * sets it. If OnStart fails, the worker asks the UI dispatcher to shut the application down. Stop
 * runs at most once: it signals the worker, lets the manager add its own threads and tasks, and
 * waits a bounded time for each.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Win32;
using Jalvivik.Common;
using System.Security.Principal;
using System.Diagnostics;



namespace Jalvivik.EventViewer
{
   /// <summary>
   /// Interaction logic for App.xaml
   /// </summary>
   public partial class App : Application



   {
      /// <summary>
      /// Shared with the worker thread: Set in Stop releases the worker's WaitOne so that thread
      /// can return.
      /// </summary>
      private AutoResetEvent _eventThreadTerminateEvent = new AutoResetEvent(false);
      /// <summary>
      /// Set under the lock in Stop, so a later call from another exit path returns without
      /// repeating shutdown.
      /// </summary>
      private bool _closed = false;
      private System.Threading.Thread _eventViewerMainThread = null;
      /// <summary>
      /// Assigned on the worker thread, so it can still be null when power events or Stop arrive;
      /// every use checks for null first.
      /// </summary>
      private EventViewerManager _eventViewerManager = null;

      /// <summary>
      /// On EventViewer service start.
      /// </summary>
      private void Start()
      {
         // If the instance check throws, the exception is swallowed and startup carries on as if
         // no other instance exists.
         try
         {
            //First check that there is no other instance already running;

            if ( CommonHelper.IsOtherInstanceRunningOnSameSession() )
            {
               Logger.Instance.Warn("Another instance is already running on that same session, existing...");
               Shutdown(GlobalVar.ErrorCodes._errorServiceAlreadyRunning);
               return;
            }
         }
         catch (Exception)
         {

         }

         try
         {
            _eventViewerMainThread = new System.Threading.Thread(_eventViewerExecutionThread);
            // As a background thread, it does not keep the process alive once the application
            // shuts down.
            _eventViewerMainThread.IsBackground = true;
            _eventViewerMainThread.Start();

           
         }
         catch (Exception ex)
         {
            Logger.Instance.Error("Error - " + ex.Message);
         }        
      }

      /// <summary>
      /// On EventViewer service Stop.
      /// </summary>
      private void Stop()
      {
         try
         {
            lock (this)
            {
               if (_closed)
                  return;
               _closed = true;

               Logger.Instance.Trace("The EventViewer service is closing...");

               List < Thread > threads = new List<Thread>();
               List < Task > tasks = new List<Task>();

               // The worker thread goes in first; the manager's OnStop may append more threads and
               // tasks to these lists.
               threads.Add(_eventViewerMainThread);


               if (_eventThreadTerminateEvent != null)
                  _eventThreadTerminateEvent.Set(); // Signal a terminate.


               if ( _eventViewerManager != null )
                  _eventViewerManager.OnStop(threads, tasks);

               Logger.Instance.Trace(String.Format("The EventViewer will wait on {0} threads...", threads.Count.ToString()));

               //Wait for all threads
               foreach (Thread t in threads)
               {
                  // Each join waits up to 1500 ms, so the total grows with the count: three
                  // threads plus the task wait can take up to 6 s.
                  if (t != null && t.ThreadState != System.Threading.ThreadState.Unstarted) // Thread need to be started before.
                     t.Join(1500);
               }

               try
               {
                  // Exceptions from faulted or cancelled tasks are ignored, so the closing trace
                  // is still written.
                  Task.WaitAll(tasks.ToArray(), 1500);
               }
               catch (Exception)
               {
               }

               Logger.Instance.Trace("The EventViewer service is closed.");

            }
         }
         catch (Exception ex)
         {
            Logger.Instance.Error("Error - " + ex.Message);
         }
      }

      private void _eventViewerExecutionThread()
      {
         _eventViewerManager = new EventViewerManager();
         // On success, this thread blocks here until Stop sets the event, then ends.
         if (_eventViewerManager.OnStart(null) == true)
         {
            _eventThreadTerminateEvent.WaitOne();//Wait for event to terminate;
         }
         else
         {
            //Not started, command termination;
            Logger.Instance.Warn("The EventViewer service is not ready, terminating...");
            // This runs on the worker thread, so Shutdown is queued onto the application's
            // dispatcher.
            Dispatcher.BeginInvoke(new Action(() => Shutdown()));
         }

      }

      /// <summary>
      /// On application Startup
      /// </summary> 
      private void App_Startup(object sender, StartupEventArgs args)
      {
         // These are static system-wide events, and the handlers stay attached for the rest of the
         // process.
         SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
         SystemEvents.SessionEnding += App_SessionEnding;

         Start();
      }
      /// <summary>
      /// Suspend/Resume.
      /// </summary>
      private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
      {
         switch (e.Mode)
         {
            case PowerModes.Resume:
               if (_eventViewerManager != null)
                  _eventViewerManager.OnResume();
               break;
            case PowerModes.Suspend:
               if ( _eventViewerManager != null )
                  _eventViewerManager.OnSuspend();
               break;
         }
      }
      /// <summary>
      /// On application Exit
      /// </summary> 
      private void App_Exit(object sender, ExitEventArgs args)
      {
         Logger.Instance.Trace("App_Exit Invoked.");

         Stop();
      }

      /// <summary>
      /// On WIndows Session ending (IE: restart/logoff/shutdown)
      /// </summary>
      private void App_SessionEnding(object sender, SessionEndingEventArgs e)
      {
         Logger.Instance.Trace("Session ending (Logoff/Restart/Shutdown)");
         Stop();
      }

   }
}
