// Tests of DatabaseAccessor's synchronous jobs and command cache against SQL Server's stand-in.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace AlraVo.Tests
{
    public class DatabaseAccessorTests
    {
        private readonly List<string> log = new List<string>();
        private readonly DatabaseAccessor db;

        public DatabaseAccessorTests()
        {
            db = new DatabaseAccessor(Stub.Address, "sync", "tester", "secret", log.Add);
            db.ExecuteNonQuery("DROP TABLE IF EXISTS People; CREATE TABLE People (Id INT PRIMARY KEY, Name TEXT, Score REAL)");
            db.ExecuteNonQuery("INSERT INTO People VALUES (1, 'Ann', 1.5), (2, 'Bob', 2.5)");
        }

        [Fact]
        public void TestConnectionTellsReachableFromUnreachable()
        {
            Assert.True(db.TestConnection());

            List<string> errors = new List<string>();
            DatabaseAccessor nowhere = new DatabaseAccessor(
                String.Format("Data Source=127.0.0.1,{0};User ID=tester;Password=secret;Connect Timeout=5", Stub.FreePort()), errors.Add, 30);
            Assert.False(nowhere.TestConnection());
            Assert.IsType<SqlException>(nowhere.LastException);
            Assert.Equal("Failed to establish connection. Error: " + nowhere.LastException.Message, Assert.Single(errors));
        }

        [Fact]
        public void ReadersReturnRowsAndResultSets()
        {
            DataTable people = db.ExecuteReader("SELECT Id, Name, Score FROM People ORDER BY Id");
            Assert.Equal(2, people.Rows.Count);
            Assert.Equal(new object[] { 1, "Ann", 1.5 }, people.Rows[0].ItemArray);
            Assert.Equal(new object[] { 2, "Bob", 2.5 }, people.Rows[1].ItemArray);

            DataTableCollection sets = db.ExecuteMultiReader("SELECT Name FROM People ORDER BY Id; SELECT COUNT(*) FROM People");
            Assert.Equal(2, sets.Count);
            Assert.Equal(new object[] { "Ann", "Bob" }, new object[] { sets[0].Rows[0][0], sets[0].Rows[1][0] });
            Assert.Equal(2, sets[1].Rows[0][0]);
        }

        [Fact]
        public void ExecuteNonQueryCountsRowsAndReportsFailures()
        {
            Assert.Equal(2, db.ExecuteNonQuery("UPDATE People SET Score = 0"));
            Assert.Empty(log);

            Assert.Equal(0, db.ExecuteNonQuery("UPDATE Nowhere SET Score = 0"));
            Assert.IsType<SqlException>(db.LastException);
            Assert.Contains("no such table: Nowhere", Assert.Single(log));
        }

        [Fact]
        public void ExecuteScalarReturnsTheFirstValueOrNullOnAWrongType()
        {
            Assert.Equal("Ann", db.ExecuteScalar("SELECT Name FROM People ORDER BY Id"));
            Assert.Equal(2, db.ExecuteScalar<int>("SELECT COUNT(*) FROM People"));
            Assert.Equal(4.0, db.ExecuteScalar<double>("SELECT SUM(Score) FROM People"));

            Assert.Null(db.ExecuteScalar<long>("SELECT COUNT(*) FROM People"));
            Assert.IsType<InvalidCastException>(db.LastException);
        }

        [Fact]
        public void CachedCommandsRunWithTheirValues()
        {
            object result;
            Assert.True(db.CacheCommand("insert", "INSERT INTO People (Id, Name) VALUES (@id, @name)", SqlCommandType.NonQuery));
            Assert.True(db.CacheCommand("name", "SELECT Name FROM People WHERE Id = @id", SqlCommandType.Scalar));
            Assert.True(db.CacheCommand("above", "SELECT Id FROM People WHERE Id > @id ORDER BY Id", SqlCommandType.Reader));
            Assert.True(db.CacheCommand("split", "SELECT Name FROM People WHERE Id = @id; SELECT COUNT(*) FROM People WHERE Id <> @id", SqlCommandType.MultiReader));
            Assert.Equal(new string[] { "insert", "name", "above", "split" }, db.CachedCommands);
            Assert.Equal("SELECT Name FROM People WHERE Id = @id", db.GetCachedCommandText("name"));

            Assert.True(db.ExecuteCachedCommand("insert", out result, 3, "Cy"));
            Assert.Equal(1, result);
            Assert.True(db.ExecuteCachedCommand("name", out result, 3));
            Assert.Equal("Cy", result);
            Assert.True(db.ExecuteCachedCommand("above", out result, 1));
            Assert.Equal(new object[] { 2, 3 }, new object[] { ((DataTable)result).Rows[0][0], ((DataTable)result).Rows[1][0] });
            Assert.True(db.ExecuteCachedCommand("split", out result, 1));
            Assert.Equal("Ann", ((DataTableCollection)result)[0].Rows[0][0]);
            Assert.Equal(2, ((DataTableCollection)result)[1].Rows[0][0]);

            Assert.False(db.ExecuteCachedCommand("name", out result, 1, 2));
            Assert.False(db.ExecuteCachedCommand("unknown", out result));
            Assert.Equal(2, log.Count);

            db.DeleteCachedCommand("name");
            Assert.Equal(String.Empty, db.GetCachedCommandText("name"));
            Assert.Equal(new string[] { "insert", "above", "split" }, db.CachedCommands);
            db.EmptyCache();
            Assert.Empty(db.CachedCommands);
        }

        [Fact]
        public void CacheRefusesAnEleventhCommand()
        {
            for (int i = 0; i < 10; i++)
            {
                Assert.True(db.CacheCommand("command" + i, "SELECT Name FROM People WHERE Id = @id", SqlCommandType.Scalar));
            }
            Assert.False(db.CacheCommand("command10", "SELECT Name FROM People WHERE Id = @id", SqlCommandType.Scalar));
            db.EmptyCache();
        }

        [Fact]
        public void QueriesWorkAfterAllPoolsAreCleared()
        {
            db.ClearAllConnectionPools();
            Assert.Equal(2, db.ExecuteScalar<int>("SELECT COUNT(*) FROM People"));
        }
    }
}
