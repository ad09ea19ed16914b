/*
 * Drives the event viewer without a window and checks the toast XML it produces. One test runs the
 * full path: a client FolderWatcher writes a packet into the viewer's queue folder for this
 * session, and EventViewerManager picks it up and shows a toast. The other tests call Win10Toast
 * directly, or invoke the manager's private queue pruning through reflection. Every check reads
 * ToastNotificationManager.LastShownXml, the XML of the most recent toast.
 */
using Jalvivik.Common;
using Jalvivik.EventViewer;
using Jalvivik.ObjectModule;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Notifications;
using Xunit;

namespace Jalvivik.Tests
{
    /// <summary>
    /// The event viewer's job without a window: the service's queue writer, the viewer's folder
    /// watcher and queues, and the handlers that turn a packet into the toast (WinRT stand-in).
    /// </summary>
    public class EventViewerTests
    {
        public EventViewerTests()
        {
            TestEnv.Init();
        }

        private static GenericPacket Detection(string channel, string itemPath)
        {
            var packet = new GenericPacket(Protocol.AVScanner.RTType, Protocol.AVScanner.SubTypeMalwareDetectPacket, channel);
            packet.AddValue("ItemPath", itemPath);
            packet.AddValue("MalwareName", "EICAR-Test-File");
            packet.AddIntValue("MalwaresDetected", 1);
            packet.AddIntValue("TotalStillInfected", 1);
            // High priority matches the priority the client write uses, so the packet is written
            // with the same priority it carries.
            packet.Priority = Protocol.Priority.High;
            return packet;
        }

        [Fact]
        public void QueuedDetectionPacket_IsShownAsToastNamingTheFile()
        {
            var manager = new EventViewerManager();
            Assert.True(manager.OnStart());
            // The queue folder name ends in the current session id, so the client writes where
            // this session's manager reads.
            var client = new FolderWatcher(WatcherType.WatcherTypeClient, Directories.GetEventViewerQueueFolder() + Process.GetCurrentProcess().SessionId);
            try
            {
                Assert.True(client.OnStart(null));
                Assert.True(client.Write(Detection("rt-scan-1", "/home/user/Downloads/eicar_dropper.com").ToJson(), Protocol.Priority.High, Encoding.UTF8));

                var sw = Stopwatch.StartNew();
                // LastShownXml is null before any toast is shown, hence the fallback; the loop
                // polls every 100 ms for up to 10 s, because the manager handles the queue
                // asynchronously.
                while (!(ToastNotificationManager.LastShownXml ?? "").Contains("EICAR_DROPPER.COM") && sw.ElapsedMilliseconds < 10000)
                {
                    Thread.Sleep(100);
                }

                string xml = ToastNotificationManager.LastShownXml ?? "";
                Assert.Contains("EICAR_DROPPER.COM", xml);
                // the heading is the English text of its resource, not an empty label
                Assert.DoesNotContain("<text id=\"1\">:</text>", xml);
                // The expected heading is built from the same resource lookup the viewer uses,
                // followed by a colon.
                Assert.Contains("<text id=\"1\">" + ResourceMgr.Instance.GetStringValue("JID_MalwareDetected") + ":</text>", xml);
                Assert.Contains("arguments=\"view-details\"", xml);
            }
            finally
            {
                // The client is stopped before the manager, and both are stopped even when an
                // assertion fails, so no watcher outlives the test.
                client.OnStop(new List<Thread>(), new List<Task>());
                manager.OnStop(new List<Thread>(), new List<Task>());
            }
        }

        [Fact]
        public void DetectionOfAFileWithAnAmpersandInItsName_IsShownAsToast()
        {
            Assert.True(new Win10Toast().ToastNotification(Detection("rt-scan-2", "/home/user/Downloads/tom&jerry.com")));
            // The ampersand must appear escaped in the XML, or the toast document would not parse.
            Assert.Contains("TOM&amp;JERRY.COM", ToastNotificationManager.LastShownXml);
        }

        [Fact]
        public void ApplicationBlockedByTheAvc_IsShownAsToast()
        {
            // A PGA-type packet marked with scanner "avc" takes the application-control path
            // rather than the real-time detection path.
            var packet = new GenericPacket(Protocol.AVScanner.PGAType, Protocol.AVScanner.SubTypeMalwareDetectPacket, "avc-1");
            packet.AddValue("scanner", "avc");
            packet.AddValue("ItemPath", "/home/user/Downloads/locker.exe");

            Assert.True(new Win10Toast().ToastNotification(packet));
            Assert.Contains("LOCKER.EXE", ToastNotificationManager.LastShownXml);
        }

        [Fact]
        public void PromoteLastNotification_KeepsOnlyTheNewestOfTheFirstChannel()
        {
            var queue = new Queue<GenericPacket>(new[] { Detection("A", "a1"), Detection("B", "b1"), Detection("A", "a2"), Detection("B", "b2") });
            // The method is private, so it is fetched by name; if it is renamed, GetMethod returns
            // null and Invoke throws.
            MethodInfo promote = typeof(EventViewerManager).GetMethod("PromoteLastNotification", BindingFlags.NonPublic | BindingFlags.Instance);
            object[] args = { queue, Protocol.Priority.High, false };

            var result = (Queue<GenericPacket>)promote.Invoke(new EventViewerManager(), args);

            // A1 B1 A2 B2 -> B1 A2 B2: channel A's older packet goes, B waits for a later pass
            Assert.Equal(new[] { "b1", "a2", "b2" }, result.Select(p => p.GetValue("ItemPath", "")));
            // Reflection copies a ref or out value back into the args array, so the third argument
            // is read after Invoke to see the flag the method set.
            Assert.True((bool)args[2]);
        }
    }
}
