using System.Collections.Generic;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.ControlCenterSrv;
using Jalvivik.DAL;
using Jalvivik.ObjectModule;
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
            var eventManager = new EventManager.EventManager();
            var ipcManager = new IpcManager();
            var received = new List<EventItem>();
            var arrived = new ManualResetEvent(false);
            try
            {
                Assert.True(eventManager.OnStart());
                eventManager.RegisterEventStreamByType(Protocol.ControlCenter.Type, e => { lock (received) { received.Add(e); } arrived.Set(); });
                Assert.True(ipcManager.OnStart());
                ipcManager.Set(eventManager);

                var packet = new GenericPacket(Protocol.ControlCenter.Type, "TestEvent", "ch-ipc");
                Assert.True(new SMIPC().WriteOnceW(Protocol.SMQueues.ControlCenterLowQueueName, Protocol.SMQueues.ControlCenterLowQueueSizeBytes, "ch-ipc", packet.ToJson()));
                Assert.True(arrived.WaitOne(10000));
                lock (received)
                {
                    Assert.Equal("ch-ipc", Assert.Single(received)._channelid);
                    Assert.Equal(EventPriority.Low, received[0]._priority);
                }
            }
            finally
            {
                ipcManager.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
                eventManager.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
            }
        }

        [Fact]
        public void SchedulerRefreshRequest_RaisesUpdateSecurityStatus()
        {
            var scheduler = new Jalvivik.TaskScheduler.TaskScheduler();
            var raised = new ManualResetEvent(false);
            scheduler.runTaskEvent += (sender, args) => { if (args.CBType == CBType.UPDATE_SECURITY_STATUS) raised.Set(); };
            try
            {
                Assert.True(scheduler.OnStart());
                Assert.True(scheduler.RequestSecurityStatusRefresh("ServiceTests"));
                Assert.True(raised.WaitOne(10000));
            }
            finally
            {
                scheduler.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
            }
        }

        [Fact]
        public void DetectionPushedToDatabaseQueue_IsStoredByDal()
        {
            DalTests.DeleteDb(CommonDAL.AntiVirusDataBaseFilePath);
            var queue = new DatabaseQueue();
            var stored = new ManualResetEvent(false);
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
    }
}
