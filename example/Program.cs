// Example of AlraVo.DatabaseAccessor: creates a table, bulk-inserts a few rows in a transaction
// through a parameterized template, and reads them back through a cached Reader command and
// ExecuteReader.
// Usage: dotnet run --project example -- <server, e.g. 127.0.0.1,14330> <user> <password>
using System;
using System.Data;
using AlraVo;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            DatabaseAccessor db = new DatabaseAccessor(args[0], args[1], args[2], Console.WriteLine);
            db.ExecuteNonQuery("DROP TABLE IF EXISTS Fruit");
            db.ExecuteNonQuery("CREATE TABLE Fruit (Id INT PRIMARY KEY, Name TEXT, Price REAL)");

            db.BeginBulkExecTrans("INSERT INTO Fruit (Id, Name, Price) VALUES (@$1, @$2, @$3)", IsolationLevel.ReadCommitted, true);
            db.EnqueForBulkExec(1, "apple", 0.5);
            db.EnqueForBulkExec(2, "banana", 0.25);
            db.EnqueForBulkExec(3, "cherry", 3.0);
            db.EndBulkExec(false);

            object cheap;
            db.CacheCommand("cheaperThan", "SELECT Name, Price FROM Fruit WHERE Price < @price ORDER BY Price", SqlCommandType.Reader);
            db.ExecuteCachedCommand("cheaperThan", out cheap, 1.0);
            Console.WriteLine("Cheaper than 1.00:");
            foreach (DataRow row in ((DataTable)cheap).Rows)
            {
                Console.WriteLine(String.Format("  {0} {1:0.00}", row["Name"], row["Price"]));
            }
            db.EmptyCache();

            Console.WriteLine("All fruit:");
            foreach (DataRow row in db.ExecuteReader("SELECT Id, Name, Price FROM Fruit ORDER BY Id").Rows)
            {
                Console.WriteLine(String.Format("  {0} {1} {2:0.00}", row["Id"], row["Name"], row["Price"]));
            }
        }
    }
}
