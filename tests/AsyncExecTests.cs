// Tests of DatabaseAccessor's asynchronous non-queries and ClearConnectionPool against SQL Server's stand-in.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Xunit;

namespace AlraVo.Tests
{
    public class AsyncExecTests
    {
        private readonly DatabaseAccessor db;

        public AsyncExecTests()
        {
            db = new DatabaseAccessor(String.Format("Data Source={0};Initial Catalog=async;User ID=tester;Password=secret", Stub.Address), delegate (string message) { }, 30);
            db.ExecuteNonQuery("DROP TABLE IF EXISTS Events; CREATE TABLE Events (Id INT PRIMARY KEY)");
        }

        [Fact]
        public void NonQueriesRunInTheBackground()
        {
            db.ExecuteNonQueryAsync("INSERT INTO Events VALUES (1)");
            db.ExecuteNonQueryAsync("INSERT INTO Events VALUES (2)");
            db.WaitForAsyncQueries();

            Assert.Equal(0, db.ActiveAsyncQueries);
            Assert.Equal(2, db.ExecuteScalar<int>("SELECT COUNT(*) FROM Events"));
        }

        [Fact]
        public void AFailingNonQueryRaisesAsyncExecError()
        {
            List<DatabaseAccessorEventArgs> errors = new List<DatabaseAccessorEventArgs>();
            db.AsyncExecError += delegate (object sender, DatabaseAccessorEventArgs e) { errors.Add(e); };
            db.ExecuteNonQueryAsync("INSERT INTO Nowhere VALUES (1)");
            db.WaitForAsyncQueries();

            DatabaseAccessorEventArgs error = Assert.Single(errors);
            Assert.Equal("INSERT INTO Nowhere VALUES (1)", error.CommandText);
            Assert.IsType<SqlException>(error.Exception);
        }

        [Fact]
        public void QueriesWorkAfterThePoolsAreCleared()
        {
            db.ClearConnectionPool();
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM Events"));
        }
    }
}
