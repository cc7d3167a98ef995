// Tests of DatabaseAccessor's background bulk runs, plain and transactional, against SQL Server's stand-in.
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using Xunit;

namespace AlraVo.Tests
{
    public class BulkExecTests
    {
        private const string Insert = "INSERT INTO Items (Id, Name) VALUES (@id, @name)";
        private readonly List<DatabaseAccessorEventArgs> errors = new List<DatabaseAccessorEventArgs>();
        private readonly DatabaseAccessor db;

        public BulkExecTests()
        {
            db = new DatabaseAccessor(Stub.Address, "tester", "secret", delegate (string message) { });
            db.BulkExecError += delegate (object sender, DatabaseAccessorEventArgs e) { errors.Add(e); };
            db.ExecuteNonQuery("DROP TABLE IF EXISTS Items; CREATE TABLE Items (Id INT PRIMARY KEY, Name TEXT)");
        }

        private int ItemCount()
        {
            return db.ExecuteScalar<int>("SELECT COUNT(*) FROM Items").Value;
        }

        [Fact]
        public void BulkExecInsertsRowsAndGoesOnAfterAFailingOne()
        {
            Assert.True(db.BeginBulkExec(Insert));
            Assert.False(db.BeginBulkExec(Insert));
            db.EnqueForBulkExec(1, "a");
            db.EnqueForBulkExec(1, "duplicate");
            db.EnqueForBulkExec(2, "b");
            db.EndBulkExec(false);

            Assert.Equal(2, ItemCount());
            DatabaseAccessorEventArgs error = Assert.Single(errors);
            Assert.Equal(Insert, error.CommandText);
            Assert.Equal(new object[] { 1, "duplicate" }, error.Parameters);
        }

        [Fact]
        public void DocumentedAndUnderscoreMarkersBecomeParameters()
        {
            Assert.True(db.BeginBulkExec("INSERT INTO Items (Id, Name) VALUES (@$1, @$2)"));
            db.EnqueForBulkExec(1, "a");
            db.EnqueForBulkExec(2, "b");
            db.EndBulkExec(false);
            Assert.Equal(2, ItemCount());

            object result;
            Assert.True(db.CacheCommand("byName", "SELECT Id FROM Items WHERE Name = @item_name", SqlCommandType.Scalar));
            Assert.True(db.ExecuteCachedCommand("byName", out result, "b"));
            Assert.Equal(2, result);
            db.EmptyCache();
        }

        [Fact]
        public void TransactionalBulkExecCommitsOnANormalEnd()
        {
            Assert.True(db.BeginBulkExecTrans(Insert, IsolationLevel.ReadCommitted, true));
            db.EnqueForBulkExec(1, "a");
            db.EnqueForBulkExec(2, "b");
            db.EndBulkExec(false);

            Assert.Equal(2, ItemCount());
            Assert.Equal(0, db.ExecQueueSize);
        }

        [Fact]
        public void TransactionalBulkExecRollsBackOnAFailingRowWhenAsked()
        {
            Assert.True(db.BeginBulkExecTrans(Insert, IsolationLevel.ReadCommitted, true));
            db.EnqueForBulkExec(1, "a");
            db.EnqueForBulkExec(1, "duplicate");
            db.EnqueForBulkExec(2, "b");
            db.EndBulkExec(false);

            Assert.Equal(0, ItemCount());
            Assert.Single(errors);
        }

        [Fact]
        public void AForcedEndRollsBackATransactionalRun()
        {
            Assert.True(db.BeginBulkExecTrans(Insert, IsolationLevel.ReadCommitted, false));
            db.EnqueForBulkExec(1, "a");
            db.EnqueForBulkExec(2, "b");
            Assert.True(SpinWait.SpinUntil(delegate () { return db.ExecQueueSize == 0; }, 10000));
            db.EndBulkExec(true);

            Assert.Equal(0, ItemCount());
            Assert.Empty(errors);
        }
    }
}
