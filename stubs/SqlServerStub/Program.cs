// SQL Server's stand-in: starts the TDS server over SQLite (TdsServer.cs) and serves until killed.
// Usage: dotnet run --project stubs/SqlServerStub -- <port> <data folder>
using System;
using System.Threading;

namespace SqlServerStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TdsServer server = new TdsServer(Int32.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine(String.Format("SQL Server stand-in listening on 127.0.0.1,{0}; data in {1}", server.Port, args[1]));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
