/*
 * Tests that run the service's components against real shared-memory queues, named events, child
 * processes and database files: the IPC manager handing a queued packet to the event manager, the
 * event manager's stop with a blocked handler, scheduler callbacks and the uninstaller launch, the
 * database queue storing packets, the scam consumer, and a whole service run under mono with
 * /COMMAND. Each component is started with OnStart and stopped in a finally block with OnStop and
 * fresh thread and task lists, so its workers are asked to end even when an assertion fails. Waits
 * use events, CountdownEvent, SpinWait or polling, each with a timeout, so a missing callback
 * shows up as a failed assertion instead of a hung test run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.ControlCenterSrv;
using Jalvivik.DAL;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.ScamDetector;
using Jalvivik.ObjectModule.TaskSchedular;
using Xunit;

namespace Jalvivik.Tests
{
    /// <summary>The service's own jobs: queue reading and event routing, the scheduler, the database queue.</summary>
    public class ServiceTests
    {
        public ServiceTests()
        {
            TestEnv.Init();
        }

        [Fact]
        public void ControlCenterQueuePacket_ReachesTypeConsumer_ThroughIpcManagerAndEventManager()
        {
            // The event manager is started and the consumer registered before the IPC manager
            // starts, so the packet has a consumer once it is handed over.
            var eventManager = new EventManager.EventManager();
            var ipcManager = new IpcManager();
            var received = new List<EventItem>();
            var arrived = new ManualResetEvent(false);
            try
            {
                Assert.True(eventManager.OnStart());
                // The callback runs on an event manager worker, so it adds to the list under the
                // same lock the test thread takes when it reads the list below.
                eventManager.RegisterEventStreamByType(Protocol.ControlCenter.Type, e => { lock (received) { received.Add(e); } arrived.Set(); });
                Assert.True(ipcManager.OnStart());

                // Written before the event manager is set (the controller starts it later): kept, then handed over.
                var packet = new GenericPacket(Protocol.ControlCenter.Type, "TestEvent", "ch-ipc");
                // The packet goes into the low-priority control center queue, which is why the
                // event is expected with EventPriority.Low.
                Assert.True(new SMIPC().WriteOnceW(Protocol.SMQueues.ControlCenterLowQueueName, Protocol.SMQueues.ControlCenterLowQueueSizeBytes, "ch-ipc", packet.ToJson()));
                // The pause gives the started IPC manager time to read the packet while no event
                // manager is set yet, so the hand-over made by Set below is what delivers it.
                Thread.Sleep(1000);
                ipcManager.Set(eventManager);
                Assert.True(arrived.WaitOne(10000));
                lock (received)
                {
                    // Assert.Single also fails if the packet was delivered twice, for example once
                    // when read and again when handed over.
                    Assert.Equal("ch-ipc", Assert.Single(received)._channelid);
                    Assert.Equal(EventPriority.Low, received[0]._priority);
                }
            }
            finally
            {
                // The components are stopped in the reverse order of their starts.
                ipcManager.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
                eventManager.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
            }
        }

        // A stop while a low-priority event waits behind the high queue: both workers end, as the
        // controller's stop joins them.
        [Fact]
        public void EventManagerStop_EndsALowPriorityWorkerWaitingForTheHighQueue()
        {
            var eventManager = new EventManager.EventManager();
            var busy = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            var threads = new List<Thread>();
            try
            {
                Assert.True(eventManager.OnStart());
                // The handler blocks on "h1" until release is set, which keeps the high-priority
                // worker busy so that later events wait.
                eventManager.RegisterEventStreamByType("Test", e => { if (e._data == "h1") { busy.Set(); release.WaitOne(10000); } });
                Assert.True(eventManager.AddEvent(new EventItem("Test", "ch", EventPriority.High, "h1")));
                Assert.True(busy.WaitOne(5000));
                // h2 waits in the high queue behind the blocked h1, and l1 goes to the low queue.
                // The low worker is expected to suspend its pops while high-priority work is
                // pending, and LowPriortyPopSuspended reports that.
                Assert.True(eventManager.AddEvent(new EventItem("Test", "ch", EventPriority.High, "h2")));
                Assert.True(eventManager.AddEvent(new EventItem("Test", "ch", EventPriority.Low, "l1")));
                Assert.True(SpinWait.SpinUntil(() => eventManager.LowPriortyPopSuspended, 5000));

                // OnStop runs on a separate task because the test thread must watch Suspended
                // become true and then release the blocked handler before the stop can finish.
                var stop = System.Threading.Tasks.Task.Run(() => eventManager.OnStop(threads, new List<System.Threading.Tasks.Task>()));
                Assert.True(SpinWait.SpinUntil(() => eventManager.Suspended, 5000));
                release.Set();
                Assert.True(stop.Wait(10000));
                // OnStop adds the threads it has to join to the passed list; two are expected, one
                // per priority worker, and each must end within 5 s.
                Assert.Equal(2, threads.Count);
                Assert.All(threads, t => Assert.True(t.Join(5000)));
            }
            finally
            {
                // Setting release again in finally frees the handler if an assertion failed before
                // the earlier Set, so the worker does not stay blocked.
                release.Set();
            }
        }

        [Fact]
        public void Scheduler_RefreshRequestAndFirstTick_RaiseControllerCallbacks()
        {
            var scheduler = new Jalvivik.TaskScheduler.TaskScheduler();
            var refresh = new ManualResetEvent(false);
            var startUp = new ManualResetEvent(false);
            // One handler serves both waits and sets the event that matches the callback type;
            // other callback types are ignored.
            scheduler.runTaskEvent += (sender, args) =>
            {
                if (args.CBType == CBType.UPDATE_SECURITY_STATUS) refresh.Set();
                if (args.CBType == CBType.ON_START_UP) startUp.Set();
            };
            try
            {
                Assert.True(scheduler.OnStart());
                Assert.True(scheduler.RequestSecurityStatusRefresh("ServiceTests"));
                Assert.True(refresh.WaitOne(5000));
                // ON_START_UP comes with the first 10 s tick once the controller is ready.
                Assert.True(scheduler.SetControllerIsReady());
                // The 15 s wait leaves room beyond the 10 s tick that ON_START_UP comes with.
                Assert.True(startUp.WaitOne(15000));
            }
            finally
            {
                scheduler.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
            }
        }

        // A request to launch the uninstaller runs uninst.exe of the stored data with its -uninstall switch.
        [Fact]
        public void SchedulerUninstallerRequest_RunsTheStoredUninstaller()
        {
            // A unique file name keeps this run's marker apart from files left by earlier runs.
            string ran = Path.Combine(TestEnv.Root, "uninst." + Guid.NewGuid().ToString("N"));
            string uninstaller = Path.Combine(Directory.CreateDirectory(Directories.GetStoredDataFolder()).FullName, "uninst.exe");
            // uninst.exe is a shell script that writes its arguments to the marker. chmod makes it
            // executable so that starting it runs the script through /bin/sh.
            File.WriteAllText(uninstaller, "#!/bin/sh\necho \"$@\" > \"" + ran + "\"\n");
            Process.Start("chmod", "+x \"" + uninstaller + "\"").WaitForExit();
            var scheduler = new Jalvivik.TaskScheduler.TaskScheduler();
            // The success response event is opened before the launch is signalled, so a response
            // that comes quickly is not missed.
            using (var succeeded = new EventWaitHandle(false, EventResetMode.AutoReset, Protocol.Schedular.LAUNCH_UNINSTALLER_EVENT_SUCCESS_RESPONSE))
            {
                try
                {
                    Assert.True(scheduler.OnStart());
                    Assert.True(Events.SignalNamedEvent(Protocol.Schedular.LAUNCH_UNINSTALLER_EVENT));
                    Assert.True(succeeded.WaitOne(10000));
                    // The script may write the marker after the success event is raised, so the
                    // check polls. Trim removes the newline that echo adds, leaving exactly
                    // "-uninstall".
                    Assert.True(SpinWait.SpinUntil(() => File.Exists(ran) && File.ReadAllText(ran).Trim() == "-uninstall", 5000));
                }
                finally
                {
                    scheduler.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
                    File.Delete(uninstaller);
                }
            }
        }

        [Fact]
        public void DetectionPushedToDatabaseQueue_IsStoredByDal()
        {
            // Deleting the antivirus database first means the lookup below can only find the
            // detection pushed here.
            DalTests.DeleteDb(CommonDAL.AntiVirusDataBaseFilePath);
            var queue = new DatabaseQueue();
            var stored = new ManualResetEvent(false);
            // _onDatabaseStore is raised once the queue has handed a packet to storage, and the
            // test waits for it before reading the database.
            queue._onDatabaseStore += (sender, packet) => stored.Set();
            try
            {
                Assert.True(queue.OnStart());
                Assert.True(queue.Push(DalTests.Detection("scan-q", "det-q")));
                Assert.True(stored.WaitOne(10000));
                Assert.Equal("det-q", AntiVirusDAL.GetDetectionPacketAndAttribute("det-q", out DBAttribute attribute).DetectionID);
            }
            finally
            {
                queue.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
            }
        }

        // A vulnerability scan counts as issues reported, a vulnerability clean as issues fixed.
        [Fact]
        public void VulnerabilityScanAndCleanResults_AreStoredAsReportedAndFixed()
        {
            DalTests.DeleteDb(CommonDAL.TuneupDataBaseFilePath);
            var queue = new DatabaseQueue();
            // The count of 2 matches the two pushed results, one Scan and one Clean.
            var stored = new CountdownEvent(2);
            queue._onDatabaseStore += (sender, packet) => stored.Signal();
            try
            {
                Assert.True(queue.OnStart());
                foreach (var mode in new[] { ObjectModule.Tuneup.TuneupScanMode.Scan, ObjectModule.Tuneup.TuneupScanMode.Clean })
                {
                    var result = new TuneupScanResponsePacket(Guid.NewGuid().ToString(), "") { Result = Protocol.Result.Succeeded, VulnerabilityScan = true, ScanMode = mode };
                    // The scan result carries "3" and the clean result "2", and these are the
                    // reported and fixed counts asserted below.
                    result.Val = mode == ObjectModule.Tuneup.TuneupScanMode.Scan ? "3" : "2";
                    // Each result is stamped with the current time as a time_t value in
                    // CreationTime.
                    result.AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
                    Assert.True(queue.Push(result));
                }
                Assert.True(stored.Wait(10000));
                // The argument 7 is passed as it stands to both DAL queries.
                Assert.Equal(3, TuneupDAL.GetVulnerabilityROIReported(7));
                Assert.Equal(2, TuneupDAL.GetVulnerabilityROIFixed(7));
            }
            finally
            {
                queue.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
            }
        }

        // Scam answers the engine sends close together: each is stored once, under its own channel.
        [Fact]
        public void ScamAnswersArrivingTogether_AreEachStoredOnce()
        {
            DalTests.DeleteDb(CommonDAL.ScamDataBaseFilePath);
            // The consumer stores through the controller's _databaseQueue, so that queue is
            // started here and stopped in finally.
            var controller = new Controller();
            var consumer = new ScamConsumer();
            consumer.Set(controller);
            List<string> channels = Enumerable.Range(0, 3).Select(i => Guid.NewGuid().ToString()).ToList();
            // The report filter turns on every scan result category, so no stored line is left out
            // of the full report.
            var filter = NewtonsoftHelper.SerializesObject(new ScamReportFilter { scanResultFilter = new ScanResultFilter { Safe = true, PotentialScam = true, Scam = true, Unknown = true } });
            try
            {
                Assert.True(controller._databaseQueue.OnStart());
                foreach (string channel in channels)
                {
                    var answer = new GenericPacket(Protocol.Scam.Type, Protocol.Scam.SubTypeScamScanResponse, channel);
                    answer.AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
                    // The three answers are given to OnNewEvent back to back on the test thread,
                    // which is how they arrive close together.
                    consumer.OnNewEvent(new EventItem(Protocol.Scam.Type, channel, EventPriority.High, answer.ToJson()));
                }

                List<string> stored = new List<string>();
                // Polls up to 40 times with a 250 ms sleep after each try, about 10 s in all,
                // until as many lines are stored as channels were sent.
                for (int i = 0; i < 40 && stored.Count < channels.Count; i++, Thread.Sleep(250))
                {
                    stored = NewtonsoftHelper.DeserializeObject<ScamFullReport>(ScamDAL.GetFullReport(filter)[0]).reportLines.Select(l => l.channelID).ToList();
                }
                // Both lists are sorted before comparing, so order does not matter, but a missing,
                // extra or repeated channel fails.
                Assert.Equal(channels.OrderBy(c => c), stored.OrderBy(c => c));
            }
            finally
            {
                controller._databaseQueue.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
            }
        }

        [Fact]
        public void UpdateResultPushedToDatabaseQueue_IsStoredUnlessItFailed()
        {
            // The product database is deleted so that the history read below holds only these two
            // updates.
            DalTests.DeleteDb(CommonDAL.ProductDataBaseFilePath);
            var queue = new DatabaseQueue();
            var stored = new CountdownEvent(2);
            queue._onDatabaseStore += (sender, packet) => stored.Signal();
            try
            {
                Assert.True(queue.OnStart());
                // The failed update goes first. Both pushes raise the store event, so the
                // countdown reaches zero, but only the successful one is expected in the history.
                foreach (var ok in new[] { false, true })
                {
                    var update = new UpdaterPacket();
                    // bool.ToString gives the channels "upd-False" and "upd-True".
                    update.SetHeader(Protocol.Updater.Type, Protocol.Updater.SubTypeAVSigUpdate, "upd-" + ok);
                    update.AddBooleanValue(Protocol.Val, ok);
                    Assert.True(queue.Push(update));
                }
                Assert.True(stored.Wait(10000));
                Assert.Equal("upd-True", new GenericPacket(Assert.Single(ProductDAL.GetAVUpdateHistoryEvents(""))).channelid);
            }
            finally
            {
                queue.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
            }
        }

        // "/COMMAND" runs the service's start without the command loop, and the run ends once the start
        // returns: the USB watchers are released at that exit as at a stop (left to their finalizer they
        // throw under Mono and break or hold the exit).
        [Fact]
        public void CommandSwitch_StartsTheServiceAndExitsCleanly()
        {
            // A unique root keeps this run's data, queue, registry and temp folders apart from
            // other runs.
            string root = Path.Combine(TestEnv.Root, "Command." + Guid.NewGuid().ToString("N"));
            var psi = new ProcessStartInfo("mono", "Jalvivik.ControlCenterSrv.exe /COMMAND")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The environment variables point the service's data and SMIPC folders, mono's
            // registry and the temp folder into that root.
            foreach (string name in new[] { "DataFolder", "SMIPCFolder" })
            {
                psi.EnvironmentVariables["JALVIVIK_" + name] = Path.Combine(root, name);
            }
            // The cloud base URL points at port 1 on the loopback address.
            psi.EnvironmentVariables["JALVIVIK_CloudBaseUrl"] = "http://127.0.0.1:1/";
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "Registry");
            psi.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(root, "Temp")).FullName;

            using (Process p = Process.Start(psi))
            {
                // Both output streams are read asynchronously and thrown away, so the child
                // process does not block on full pipes before it exits.
                p.OutputDataReceived += (sender, e) => { };
                p.ErrorDataReceived += (sender, e) => { };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // After 90 s the process is killed and the test fails, so a service that never
                // exits does not hold up the test run.
                if (!p.WaitForExit(90000))
                {
                    p.Kill();
                    Assert.True(false, "the service did not exit");
                }
            }

            // The service writes its log under the DataFolder given through the environment, and
            // it must show a completed OnStart and no unhandled exception.
            string log = File.ReadAllText(Path.Combine(root, "DataFolder", "Logs", "Jalvivik.ControlCenterSrv", "Jalvivik.ControlCenterSrv.log"));
            Assert.Contains("Controller:OnStart : Completed.", log);
            Assert.DoesNotContain("UnhandledException", log);
        }
    }
}
