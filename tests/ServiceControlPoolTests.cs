/*
 * Tests ServiceControlPoolProvider, which stores start/stop requests (pools) per service relation.
 * When a pool is updated, the provider also writes the relation's run status. Each test resets the
 * database, creates platform Db.PlatId and adds pools through Pool, which asserts that every add
 * succeeds. Pool ids are compared as sorted arrays.
 */
using System;
using System.Linq;
using VALRELIO.Services.AccessGate.ServiceImp;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using Xunit;

namespace ServiceImp.Tests
{
    /// <summary>ServiceControlPoolProvider: the start/stop pool and the run status it writes.</summary>
    public class ServiceControlPoolTests
    {
        static ServiceControlPoolProvider P => ServiceControlPoolProvider.Instance;

        /// <summary>
        /// Adds a pool with a fixed id, batch tick, flag and status; the defaults are Start and
        /// Waitting.
        /// </summary>
        static void Pool(string id, string relId, long batch, OperateFlag flag = OperateFlag.Start, ControlPoolStatus status = ControlPoolStatus.Waitting)
        {
            Assert.True(P.Add(Db.PlatId, new ServiceControlPool { PoolId = id, RelId = relId, TimeTickBatch = batch, OperateFlag = flag, Status = status, OperateNote = "n" }));
        }

        static string[] Ids(System.Collections.Generic.IEnumerable<ServiceControlPool> pools) => pools.Select(p => p.PoolId).OrderBy(s => s).ToArray();

        [Fact]
        public void AddThenReadBack()
        {
            Db.Reset();
            Db.Plat(Db.PlatId, "p1");
            long before = DateTime.Now.Ticks;
            // No PoolId or batch is given: a GUID id is generated and the batch is set to the
            // current DateTime ticks, as the range check shows.
            Assert.True(P.Add(Db.PlatId, new ServiceControlPool { RelId = "r1", OperateFlag = OperateFlag.Start }));
            var added = Assert.Single(P.ListServiceControlPool(Db.PlatId, ControlPoolStatus.Waitting));
            Assert.True(Guid.TryParse(added.PoolId, out _));
            Assert.InRange(added.TimeTickBatch, before, DateTime.Now.Ticks);
            Assert.Equal("r1", added.RelId);

            Pool("p2", "r2", 42, OperateFlag.Stop, ControlPoolStatus.Done);
            var p2 = P.GetServiceControlPool(Db.PlatId, "p2");
            Assert.Equal(42, p2.TimeTickBatch);
            Assert.Equal(OperateFlag.Stop, p2.OperateFlag);
            Assert.Equal(ControlPoolStatus.Done, p2.Status);
            Assert.Equal("n", p2.OperateNote);
            Assert.Null(P.GetServiceControlPool(Db.PlatId, "none"));
            Assert.Equal(new[] { "p2" }, Ids(P.ListServiceControlPool(Db.PlatId, ControlPoolStatus.Done)));

            // Only r1's waiting Start pool counts as in process. p2 for r2 is Done, so its Stop
            // flag does not count.
            Assert.True(P.IsExistsInProcess(Db.PlatId, "r1", OperateFlag.Start));
            Assert.False(P.IsExistsInProcess(Db.PlatId, "r1", OperateFlag.Stop));
            Assert.False(P.IsExistsInProcess(Db.PlatId, "r2", OperateFlag.Stop));
        }

        [Fact]
        public void UpdateWritesPoolAndRunStatus()
        {
            Db.Reset();
            Db.Plat(Db.PlatId, "p1");
            Db.Rel("r1", "s1", "c1");
            Pool("p1", "r1", 1);
            // Each case is (flag, status, expected run status): Stop/Done gives 3, Start/Done 1,
            // Stop/Error 5, Start/Error 6 and Nothing/Done 3.
            foreach (var c in new[] { (OperateFlag.Stop, ControlPoolStatus.Done, 3), (OperateFlag.Start, ControlPoolStatus.Done, 1),
                (OperateFlag.Stop, ControlPoolStatus.Error, 5), (OperateFlag.Start, ControlPoolStatus.Error, 6), (OperateFlag.Nothing, ControlPoolStatus.Done, 3) })
            {
                // Clearing run status before each case shows that the value comes from this
                // update.
                Db.Exec("UPDATE T_TPM_REL_COMPUTER_SERVICE SET F_RUNSTATUS = 0");
                Assert.True(P.Update(Db.PlatId, new ServiceControlPool { PoolId = "p1", RelId = "r1", OperateFlag = c.Item1, Status = c.Item2, OperateNote = new string('x', 1500) }));
                Assert.Equal(c.Item3, Db.Scalar<int>("SELECT F_RUNSTATUS FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_REL_ID = 'r1'"));
                var pool = P.GetServiceControlPool(Db.PlatId, "p1");
                Assert.Equal(c.Item1, pool.OperateFlag);
                Assert.Equal(c.Item2, pool.Status);
                // A 1500-character note is stored cut to 1000 characters, and DoneTime is set to
                // about the update time.
                Assert.Equal(1000, pool.OperateNote.Length);
                Assert.True(pool.DoneTime > DateTime.Now.AddMinutes(-1));
            }
            // For an unknown pool id the update returns false and leaves run status at 3 from the
            // last case.
            Assert.False(P.Update(Db.PlatId, new ServiceControlPool { PoolId = "none", RelId = "r1", OperateFlag = OperateFlag.Start, Status = ControlPoolStatus.Done }));
            Assert.Equal(3, Db.Scalar<int>("SELECT F_RUNSTATUS FROM T_TPM_REL_COMPUTER_SERVICE WHERE F_REL_ID = 'r1'"));
        }

        [Fact]
        public void DeleteRemovesTheGivenPools()
        {
            Db.Reset();
            Db.Plat(Db.PlatId, "p1");
            Pool("a", "r1", 1);
            Pool("b", "r1", 1);
            Pool("c", "r1", 1);
            // Quoted ids such as 'b' match. Deleting an id that is already gone returns false.
            Assert.True(P.Delete(Db.PlatId, new[] { "a", "'b'" }));
            Assert.Equal(new[] { "c" }, Ids(P.ListServiceControlPool(Db.PlatId, ControlPoolStatus.Waitting)));
            Assert.False(P.Delete(Db.PlatId, new[] { "a" }));
        }

        [Fact]
        public void PreprocessingListsNewestPoolPerRelationWithPowerDependPools()
        {
            Db.Reset();
            Db.Plat(Db.PlatId, "p1");
            // s1 depends on s2 for power. s2 has two relations: r2 on c1, like r1, and r3 on c2.
            Db.Service("s1", "S1", powerDependServiceId: "s2");
            Db.Service("s2", "S2");
            Db.Rel("r1", "s1", "c1");
            Db.Rel("r2", "s2", "c1");
            Db.Rel("r3", "s2", "c2");
            Pool("new1", "r1", 100);
            Pool("dep2", "r2", 100);
            Pool("old1", "r1", 50);
            Pool("other3", "r3", 70);
            Pool("done3", "r3", 200, status: ControlPoolStatus.Done);

            var list = P.ListPreprocessingServiceControlPool(Db.PlatId);
            // Per relation only the newest waiting pool is listed: new1 (100) beats old1 (50).
            // done3, though newest for r3, is Done, so other3 stays. dep2, whose relation r2 runs
            // s2 on r1's computer c1, appears only nested under new1, one level deep.
            Assert.Equal(new[] { "new1", "other3" }, Ids(list));
            var top = list.Single(p => p.PoolId == "new1");
            Assert.Equal(new[] { "dep2" }, Ids(top.PowerDependService));
            Assert.Empty(top.PowerDependService[0].PowerDependService);
            Assert.Empty(list.Single(p => p.PoolId == "other3").PowerDependService);

            // A service listed as its own dependency gets no nested pools.
            Db.Service("s3", "S3", powerDependServiceId: "s3");
            Db.Rel("r4", "s3", "c3");
            Pool("self4", "r4", 80);
            Assert.Empty(P.ListPreprocessingServiceControlPool(Db.PlatId).Single(p => p.PoolId == "self4").PowerDependService);
        }

        [Fact]
        public void BatchesNewestAndOverdue()
        {
            Db.Reset();
            Db.Plat(Db.PlatId, "p1");
            // With no pools the max batch is 0.
            Assert.Equal(0, P.GetMaxPoolBatch(Db.PlatId));
            Pool("a1", "r1", 10, status: ControlPoolStatus.Done);
            Pool("a2", "r1", 20, status: ControlPoolStatus.Done);
            Pool("b1", "r2", 30, status: ControlPoolStatus.Done);
            Pool("w1", "r1", 20);
            Pool("w2", "r2", 40);
            Assert.Equal(40, P.GetMaxPoolBatch(Db.PlatId));
            // Batch 20 matches a2 and w1 whatever their status. The newest Done pool per relation
            // is a2 for r1 (20 beats 10) and b1 for r2.
            Assert.Equal(new[] { "a2", "w1" }, Ids(P.ListServiceControlPoolByTimeTickBatch(Db.PlatId, 20)));
            Assert.Equal(new[] { "a2", "b1" }, Ids(P.ListNewestServiceControlPoolByStatus(Db.PlatId, ControlPoolStatus.Done)));

            // All Waitting pools become Overdue and the Done ones stay. A second call finds none
            // and returns false.
            Assert.True(P.OverdueTheNodoPools(Db.PlatId));
            Assert.Empty(P.ListServiceControlPool(Db.PlatId, ControlPoolStatus.Waitting));
            Assert.Equal(new[] { "w1", "w2" }, Ids(P.ListServiceControlPool(Db.PlatId, ControlPoolStatus.Overdue)));
            Assert.Equal(3, P.ListServiceControlPool(Db.PlatId, ControlPoolStatus.Done).Count);
            Assert.False(P.OverdueTheNodoPools(Db.PlatId));
        }
    }
}
