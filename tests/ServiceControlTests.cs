/*
 * Tests how app services defined in the registry are started, stopped and reported, and how
 * ServiceControlManager turns control requests into rows in T_TPM_SERVICE_CONTROL_POOL and
 * F_RUNSTATUS values. AppServiceKeys is a class fixture that writes the registry keys once for the
 * test class, and each test rebuilds the database through Setup. Helper queries read the latest
 * pool status per relation. /proc scans catch the real `/bin/sleep 30s` processes a start
 * launches. ConsoleListener records the notices posted to remote computers, and Dispose kills any
 * sleeper a test left running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.Common.MemoryMappedFileService;
using VALRELIO.Services.AccessGate.ServiceImp;
using VALRELIO.Services.AccessGate.ServiceImp.ValrelioService;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using Xunit;
using static VALRELIO.Services.AccessGate.Common.MemoryMappedFileService.OperationBehave;
using static VALRELIO.Services.AccessGate.Common.MemoryMappedFileService.StatusBehave;
using static VALRELIO.Services.AccessGate.ServiceInterface.Model.OperateFlag;

namespace ServiceImp.Tests
{
    /// <summary>Registry keys of the app services (Mono keeps key names lower-case), written before ServiceEngineManager is first touched.</summary>
    public sealed class AppServiceKeys : IDisposable
    {
        /// <summary>
        /// Root is the registry folder under HKEY_LOCAL_MACHINE, and Msg and State are the two
        /// service subkeys written under it.
        /// </summary>
        public const string Msg = "msgsvc_d", State = "IMSERVER_STATE", Root = @"SOFTWARE\VALRELIO\AccessGate\1.0\default\Services\";

        public AppServiceKeys()
        {
            // The database is reset before the keys are written, so ServiceEngineManager starts
            // from an empty state when it reads them.
            Db.Reset();
            // Each triple is subkey, Run value, Param value. The "$SERVICEPORT$s" parameter shows
            // up in later asserts as "30s", which uses the port 30 that Setup gives relation rM.
            foreach (var k in new[] { new[] { Msg, "/bin/sleep", "$SERVICEPORT$s" }, new[] { State, "state.exe", "-s" } })
                using (var key = Registry.LocalMachine.CreateSubKey(Root + k[0])) { key.SetValue("Run", k[1]); key.SetValue("Param", k[2]); }
        }

        /// <summary>
        /// Passing false makes DeleteSubKeyTree skip a key that is already gone instead of
        /// throwing.
        /// </summary>
        public void Dispose() { foreach (var k in new[] { Msg, State }) Registry.LocalMachine.DeleteSubKeyTree(Root + k, false); }
    }

    /// <summary>App services from the registry, SystemResourceProvider's registry reads and ServiceControlManager.</summary>
    public class ServiceControlTests : IClassFixture<AppServiceKeys>, IDisposable
    {
        /// <summary>
        /// Notify is the exact request path ConsoleListener must record when a remote computer is
        /// told to process its pool.
        /// </summary>
        const string Msg = AppServiceKeys.Msg, Notice = "/ConsoleHandler.ashx?OperaterType=", Notify = Notice + "ProcessLocalNodoPool&platId=1";
        const int P = Db.PlatId;
        readonly ConsoleListener console = new ConsoleListener();
        /// <summary>
        /// Snapshot of sleepers taken when the test instance is built, so Started counts only
        /// processes launched by this test.
        /// </summary>
        readonly int[] before = Sleepers();
        static ServiceControlManager M => ServiceControlManager.Instance;
        static IISManager Iis => IISManager.Instance;
        /// <summary>
        /// Single throws if the engine has no service with this name, or more than one.
        /// </summary>
        static MemoryMappedService Svc(string name) => ServiceEngineManager.Instance.MemoryMappedAppServices.Single(s => s.ServiceName == name);
        static RunningStatus Refresh(string rel) => M.RefreshServiceStatusByRelId(P, rel);
        /// <summary>
        /// Runs one scalar query per relation id, in argument order. The alias r lets the
        /// subqueries in Pools and Counts refer to the outer row.
        /// </summary>
        static int[] Col(string col, params string[] rels) => rels.Select(r => Db.Scalar<int>("SELECT " + col + " FROM T_TPM_REL_COMPUTER_SERVICE r WHERE F_REL_ID='" + r + "'")).ToArray();
        static int[] Runs(params string[] rels) => Col("F_RUNSTATUS", rels);
        /// <summary>
        /// Status of the newest pool row (highest F_TIMETICK_BATCH) for the given flag, or -1 when
        /// the relation has no such row.
        /// </summary>
        static int[] Pools(OperateFlag flag, params string[] rels) => Col("COALESCE((SELECT F_STATUS FROM T_TPM_SERVICE_CONTROL_POOL p WHERE p.F_REL_ID=r.F_REL_ID AND F_OPERATE_FLAG=" + (int)flag + " ORDER BY F_TIMETICK_BATCH DESC LIMIT 1), -1)", rels);
        static int[] Counts(params string[] rels) => Col("(SELECT COUNT(*) FROM T_TPM_SERVICE_CONTROL_POOL p WHERE p.F_REL_ID=r.F_REL_ID)", rels);
        /// <summary>
        /// Queues a control request. Later calls in a test pass a higher batch so their row becomes
        /// the newest one Pools reads.
        /// </summary>
        static void Pool(string rel, OperateFlag flag, long batch) => ServiceControlPoolProvider.Instance.Add(P, new ServiceControlPool { RelId = rel, OperateFlag = flag, TimeTickBatch = batch });

        /// <summary>
        /// Process ids are the all-digit directories of /proc, and cmdline holds NUL-separated
        /// arguments. IOException covers a process that exits between the listing and the read.
        /// </summary>
        static int[] Sleepers() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit))
            .Where(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline") == "/bin/sleep\u000030s\u0000"; } catch (IOException) { return false; } }).Select(int.Parse).ToArray();

        int[] Started() => Sleepers().Except(before).ToArray();

        public void Dispose()
        {
            console.Dispose();
            // ArgumentException is thrown when the process has already exited.
            foreach (int pid in Started()) try { System.Diagnostics.Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
        }

        /// <summary>
        /// On a background task, polls up to 40 times, 100 ms apart (about 4 s), then runs the
        /// action only if the condition finally holds. This lets a blocking call under test see a
        /// simulated reply.
        /// </summary>
        static void Answer(Func<bool> when, Action then) => Task.Run(() => { for (int i = 0; i < 40 && !when(); i++) Thread.Sleep(100); if (when()) then(); });

        /// <summary>
        /// The service engine is a process-wide singleton, so the message service's runtime fields
        /// are cleared here to keep tests from leaking state into each other.
        /// </summary>
        MemoryMappedService Setup(bool msg)
        {
            Db.Reset();
            Db.Plat(P, "p1");
            ConfigConstString.LocalMachineId = "m1";
            Db.Computer("m1", "M1", serverType: 0);
            Db.Computer("m2", "M2", consolPort: console.Port);
            Db.Computer("m3", "M3", ip: "localhost", consolPort: ConsoleListener.FreePort());
            Db.Service("sA", "cA");
            Db.Service("sL", "cL", licenseProductId: 7);
            Db.Service("sM", Msg, 1);
            // Gives rM the port 30 that replaces $SERVICEPORT$. When msg is false, no relation
            // links the message service.
            Db.RelNet("rM", 0, "127.0.0.1", 30);
            if (msg) Db.Rel("rM", "sM", "m1");
            var s = Svc(Msg);
            s.ProcessId = null; s.Status = Unknown; s.Operation = None; s.LastActivateTime = DateTime.MinValue;
            return s;
        }

        [Fact]
        public void AppServicesFromRegistryStartAndStop()
        {
            var msg = Assert.IsType<ImServerMessage>(Setup(true));
            Assert.IsType<ImServerState>(Svc(AppServiceKeys.State));
            Assert.Equal(new[] { "/bin/sleep", "$SERVICEPORT$s" }, new[] { msg.MemoryMappedAppServiceConfig.Run, msg.MemoryMappedAppServiceConfig.Param });
            var got = new List<StatusBehave>();
            // Stands in for the process reporting back: once a sleeper appears, its pid is
            // recorded and the status flips to Up.
            Answer(() => Started().Any(), () => { msg.ProcessId = Started()[0]; msg.Status = Up; });
            msg.DoOperationBehaveSync(Startup, "x", (o, s) => { Assert.Equal("x", o); got.Add(s); });
            Assert.Contains("（" + Msg + "）:/bin/sleep 30s", File.ReadAllText(Path.Combine(ConfigConstString.LogRoot, DateTime.Now.ToString("yyyyMMdd") + ".log")));
            // A second Startup while the service is Up reports Up again and launches no new
            // process, as the next line checks.
            msg.DoOperationBehaveSync(Startup, null, (o, s) => got.Add(s));
            Assert.Single(Started());
            Answer(() => msg.Operation == NetRestart, () => msg.Status = Down);
            // During shutdown the service enters NetRestart; the helper then sets Down to act as
            // the confirmation.
            msg.DoOperationBehaveSync(ShreadDown, null, (o, s) => got.Add(s));
            msg.Status = Up;
            // With the status forced back to Up and no helper answering, this shutdown ends as
            // Unknown, the fourth entry in got.
            msg.DoOperationBehaveSync(ShreadDown, null, (o, s) => got.Add(s));
            Assert.Equal(new[] { Up, Up, Down, Unknown }, got.ToArray());
            // Pending finalizers are run before a new instance is built from the same config. The
            // new instance must read back Up, NetRestart and the pid, showing this state outlives
            // the first object.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            var again = new ImServerMessage(msg.MemoryMappedAppServiceConfig, P, "p1");
            Assert.Equal(new object[] { Up, NetRestart, Started()[0] }, new object[] { again.Status, again.Operation, again.ProcessId });
        }

        [Fact]
        public void RegistryServicesThroughSystemResourceProvider()
        {
            Setup(true);
            var p = SystemResourceProvider.Instance;
            Assert.Contains(Msg, p.GetRegistryServiceNames(P));
            var all = p.GetRegistryServiceDictionary(P);
            Assert.Equal(new[] { Msg, "/bin/sleep", "30s", "-s" }, new[] { all[Msg].ServiceCode, all[Msg].ServiceExeFilePath, all[Msg].ServiceBootArguments, all[AppServiceKeys.State].ServiceBootArguments });
            // Lookup with an upper-cased name must still succeed. Unlike the dictionary, this
            // method returns the raw Param with its placeholder.
            var one = p.GetRegistryService(P, Msg.ToUpper());
            Assert.Equal(new[] { "/bin/sleep", "$SERVICEPORT$s" }, new[] { one.ServiceExeFilePath, one.ServiceBootArguments });
            Assert.Null(p.GetRegistryService(P, "none_d"));
        }

        [Fact]
        public void ProcessLocalNodoPoolRunsEachRelyTypeAndNotifiesRemotes()
        {
            var msg = Setup(true);
            // In each code the letter names the service and relation and the digit is the rely
            // type; for example "V3" gives sV with type 3, powered after sD. Only rR sits on the
            // remote computer m2.
            foreach (var x in new[] { "N3", "V3", "D3", "I2", "W0", "X1", "R3" })
            {
                Db.Service("s" + x[0], "c" + x[0], x[1] - '0', powerDependServiceId: x[0] == 'V' ? "sD" : null);
                Db.Rel("r" + x[0], "s" + x[0], x[0] == 'R' ? "m2" : "m1");
            }
            Pool("rN", Nothing, 1);
            Pool("rV", Stop, 1);
            foreach (var r in new[] { "rD", "rI", "rW", "rX", "rM", "rR" }) Pool(r, Start, 1);
            Answer(() => Started().Any(), () => { msg.ProcessId = Started()[0]; msg.Status = Up; });
            Assert.True(M.ProcessLocalNodoPool(P));
            // Expected newest pool status per relation, in order: rN, rV, then rD, rI, rW, rX, rM
            // and rR. rR stays 0, and its computer m2 gets one notice.
            Assert.Equal(new[] { 1, 1, 1, 1, 2, 2, 1, 0 }, Pools(Nothing, "rN").Concat(Pools(Stop, "rV")).Concat(Pools(Start, "rD", "rI", "rW", "rX", "rM", "rR")));
            Assert.Equal(new[] { 3, 3, 1, 1, 6, 6, 1, 0 }, Runs("rN", "rV", "rD", "rI", "rW", "rX", "rM", "rR"));
            Assert.Equal(IISStatus.Started, Iis.Status("cI"));
            Assert.Single(Started());
            Assert.Equal(new[] { Notify }, console.Got);

            Pool("rI", Stop, 2);
            Pool("rM", Stop, 2);
            Answer(() => msg.Operation == NetRestart, () => msg.Status = Down);
            // Moves rR to m3 and queues rQ on m2. This second pass sends exactly one more notice,
            // to m2.
            Db.Exec("UPDATE T_TPM_REL_COMPUTER_SERVICE SET F_COMPUTER_ID='m3' WHERE F_REL_ID='rR'");
            Db.Rel("rQ", "sR", "m2");
            Pool("rQ", Start, 2);
            Assert.True(M.ProcessLocalNodoPool(P));
            Assert.Equal(new[] { Notify, Notify }, console.Got);
            Assert.Equal(new[] { 1, 1, 3, 3 }, Pools(Stop, "rI", "rM").Concat(Runs("rI", "rM")));
            Assert.Equal(IISStatus.Stopped, Iis.Status("cI"));

            // rM is Up with nothing set to confirm the stop, which yields pool status 2 and run
            // status 5.
            Pool("rM", Stop, 3);
            msg.Status = Up;
            M.ProcessLocalNodoPool(P);
            Assert.Equal(new[] { 2, 5 }, Pools(Stop, "rM").Concat(Runs("rM")));
            // With no process id, the same stop request yields pool status 1 and run status 3.
            msg.ProcessId = null;
            Pool("rM", Stop, 4);
            M.ProcessLocalNodoPool(P);
            Assert.Equal(new[] { 1, 3 }, Pools(Stop, "rM").Concat(Runs("rM")));
        }

        [Fact]
        public void SetServiceComputerUpStartsTheGivenRelationsAndStopsTheOthers()
        {
            Setup(false);
            Db.Rel("a1", "sA", "m1", open: false);
            Db.Rel("a2", "sA", "m3", runStatus: 1);
            Db.Rel("l1", "sL", "m1", open: false);
            Assert.True(M.SetServiceComputerUp(P, "sA", new[] { "a1" }));
            // Start pool a1/a2, Stop pool a1/a2, run status, then F_IS_OPEN. a1 is opened and
            // started; a2 on m3 gets a stop queued at 0 and is closed.
            Assert.Equal(new[] { 1, -1, -1, 0, 1, 3, 1, 0 }, Pools(Start, "a1", "a2").Concat(Pools(Stop, "a1", "a2")).Concat(Runs("a1", "a2")).Concat(Col("F_IS_OPEN", "a1", "a2")));
            Assert.True(M.SetServiceComputerUp(P, "sA", new[] { "a1" }));
            Assert.True(M.SetServiceComputerUp(P, "sA", new[] { "a2" }));
            Assert.True(M.SetServiceComputerUp(P, "sA", new[] { "a2" }));
            // Repeating the calls queues no duplicate request, so a2 has just its start and stop
            // rows.
            Assert.Equal(2, Counts("a2")[0]);
            // The licensed service sL and an unknown service id both return false, queue nothing
            // and leave l1 closed.
            Assert.False(M.SetServiceComputerUp(P, "sL", new[] { "l1" }));
            Assert.False(M.SetServiceComputerUp(P, "none", new[] { "l1" }));
            Assert.Equal(new[] { 0, 0 }, Counts("l1").Concat(Col("F_IS_OPEN", "l1")));
        }

        [Fact]
        public void PowerOrStopAllServiceQueuesWhatMustChange()
        {
            Setup(false);
            Db.Rel("o1", "sA", "m1", runStatus: 3);
            Db.Rel("o2", "sA", "m1", open: false);
            Db.Rel("o3", "sL", "m1", runStatus: 3);
            Db.Rel("o4", "sA", "m1", runStatus: 1);
            Db.Rel("o5", "sA", "m2", runStatus: 3);
            var rels = new[] { "o1", "o2", "o3", "o4", "o5" };
            Assert.True(M.PowerOrStopAllService(P, true));
            // Only o1 (local, open, run 3) gets a local start at 1, and o5 on m2 is queued at 0.
            // The closed o2, licensed o3 and already running o4 get no row.
            Assert.Equal(new[] { 1, -1, -1, -1, 0, 1, 0, 3, 1, 1 }, Pools(Start, rels).Concat(Runs(rels)));
            Assert.Equal(new[] { Notify }, console.Got);

            // Clears cached data so the new local machine id and moved relations are read again.
            CacheManager<object>.Reset();
            ConfigConstString.LocalMachineId = "m1x";
            Db.Exec("UPDATE T_TPM_REL_COMPUTER_SERVICE SET F_COMPUTER_ID='m1x' WHERE F_REL_ID IN ('o1','o2')");
            Assert.True(M.PowerOrStopAllService(P, false));
            // Only o1 and o2, now on the local m1x, get stop requests. The rest keep their run
            // status.
            Assert.Equal(new[] { 1, 1, -1, -1, -1, 3, 3, 3, 1, 1 }, Pools(Stop, rels).Concat(Runs(rels)));
        }

        [Fact]
        public void PowerOrStopAndOpenOrCloseOneRelation()
        {
            Setup(false);
            Db.Rel("q1", "sA", "m1", runStatus: 3);
            Db.Rel("q2", "sA", "m1", open: false);
            Db.Rel("q3", "sA", "m2", runStatus: 1);
            Db.Rel("q4", "sL", "m1", runStatus: 3);
            // A repeated start, a closed relation and a remote stop still return true. Only the
            // licensed q4 returns false.
            Assert.Equal(new[] { true, true, true, true, false }, new[] { M.PowerOrStopServiceByRelId(P, true, "q1"), M.PowerOrStopServiceByRelId(P, true, "q1"),
                M.PowerOrStopServiceByRelId(P, true, "q2"), M.PowerOrStopServiceByRelId(P, false, "q3"), M.PowerOrStopServiceByRelId(P, true, "q4") });
            // q1 keeps a single row despite two starts. q3's remote stop stays at 0 and sends the
            // one notice.
            Assert.Equal(new[] { 1, 0, 1, 0, 1, -1, 0, 1, 0, 4, 3 }, Counts("q1", "q2", "q3", "q4").Concat(Pools(Start, "q1")).Concat(Pools(Stop, "q2", "q3")).Concat(Runs("q1", "q2", "q3", "q4")));
            Assert.Equal(new[] { Notify }, console.Got);

            // Closing q1 twice returns true. Any open or close on the licensed q4 returns false.
            Assert.Equal(new[] { true, true, false, false }, new[] { M.OpenOrCloseService(P, false, "q1"), M.OpenOrCloseService(P, false, "q1"),
                M.OpenOrCloseService(P, false, "q4"), M.OpenOrCloseService(P, true, "q4") });
            // Closing q1 added a stop request (2 rows) and set run 3 and F_IS_OPEN 0. q4 is
            // unchanged.
            Assert.Equal(new[] { 2, 0, 1, 3, 0, 1 }, Counts("q1", "q4").Concat(Pools(Stop, "q1")).Concat(Runs("q1")).Concat(Col("F_IS_OPEN", "q1", "q4")));
        }

        [Fact]
        public void RefreshServiceStatusByRelIdPerRelyType()
        {
            var msg = Setup(true);
            // Third character, when present, names the parent service: "V3P" makes sV a type 3
            // service whose parent is sP.
            foreach (var x in new[] { "I2", "P2", "X2", "V3P", "O3X" }) Db.Service("s" + x[0], "c" + x[0], x[1] - '0', parentServiceId: x.Length > 2 ? "s" + x[2] : null);
            foreach (var r in new[] { "I", "V", "O", "L" }) Db.Rel("r" + r, "s" + r, "m1");
            Db.Rel("rP", "sP", "m1", runStatus: 4);
            Db.Rel("x2", "sX", "m2", runStatus: 1);
            Db.Rel("x3", "sI", "m3", runStatus: 1);
            msg.ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
            msg.Status = Up;
            msg.LastActivateTime = DateTime.Now;
            Assert.Equal(RunningStatus.UP, Refresh("rM"));
            Assert.Equal(1, Runs("rM")[0]);
            // An activation time six minutes old makes the refresh report Unknown, write run 3 and
            // mark the service Down.
            msg.LastActivateTime = DateTime.Now.AddMinutes(-6);
            Assert.Equal(RunningStatus.Unknown, Refresh("rM"));
            Assert.Equal(new[] { 3, (int)Down }, new[] { Runs("rM")[0], (int)msg.Status });

            Iis.Start("cI");
            Assert.Equal(RunningStatus.UP, Refresh("rI"));
            Assert.Equal(1, Runs("rI")[0]);
            Iis.Stop("cI");
            // rI follows the stopped IIS site. rV and rL give None, and the remote x2 and x3 give
            // Unknown.
            Assert.Equal(new[] { RunningStatus.Down, RunningStatus.None, RunningStatus.None, RunningStatus.Unknown, RunningStatus.Unknown },
                new[] { Refresh("rI"), Refresh("rV"), Refresh("rL"), Refresh("x2"), Refresh("x3") });
            // rO, whose parent sX only has relation x2 on m2, makes the refresh throw a plain
            // Exception.
            Assert.Throws<Exception>(() => Refresh("rO"));
            Assert.Equal(new[] { 3, 4, 3, 1, 3 }, Runs("rI", "rV", "rL", "x2", "x3"));
            // Of the remote refreshes, only x2 on m2 produces a notice.
            Assert.Equal(new[] { Notice + "RefreshServiceStatus&platId=1&relId=x2" }, console.Got);
        }

        [Fact]
        public void RefreshAllAndResetIIS()
        {
            Setup(false);
            Db.Service("sS", "cS", 2);
            Db.Service("sT", "cT", 2);
            Db.Rel("rS", "sS", "m1");
            Db.Rel("rT", "sT", "m1", runStatus: 1);
            Iis.Start("cS");
            Iis.Stop("cT");
            // Refreshing the whole platform writes run 1 for the started site cS and 3 for the
            // stopped cT.
            Assert.True(M.RefreshServiceStatus(P));
            Assert.Equal(new[] { 1, 3 }, Runs("rS", "rT"));

            // Passing the local computer's name "M1" resets IIS here, which starts cT again.
            Assert.True(M.ResetIIS(P, "M1"));
            Assert.Equal(IISStatus.Started, Iis.Status("cT"));
            Assert.True(M.ResetIIS(P, "m2"));
            Assert.Equal(new[] { Notice + "ResetIIS&platId=1&computerId=m2" }, console.Got);
            // m3 has a port from ConsoleListener.FreePort() with no listener attached, and the
            // call surfaces a WebException.
            Assert.Throws<WebException>(() => M.ResetIIS(P, "m3"));
        }
    }
}
