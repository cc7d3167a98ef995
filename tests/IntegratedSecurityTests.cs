// Tests of the integrated-security constructors against SQL Server's stand-in on its fixed port,
// under the Kerberos realm that stubs/kerberos-realm.sh sets up (it stands in for the Windows sign-in).
using System;
using SqlServerStub;
using Xunit;

namespace AlraVo.Tests
{
    public class IntegratedSecurityTests : IDisposable
    {
        private readonly TdsServer stub = Stub.Start(Int32.Parse(Environment.GetEnvironmentVariable("STUB_KERBEROS_PORT")));

        public void Dispose()
        {
            stub.Dispose();
        }

        private string Server { get { return String.Format("localhost,{0}", stub.Port); } }

        [Fact]
        public void ServerOnlyConstructorLandsInMaster()
        {
            DatabaseAccessor db = new DatabaseAccessor(Server, delegate (string message) { throw new Exception(message); });
            Assert.EndsWith("master.db", (string)db.ExecuteScalar("SELECT file FROM pragma_database_list WHERE name = 'main'"));
        }

        [Fact]
        public void ServerAndDatabaseConstructorLandsInItsDatabase()
        {
            DatabaseAccessor db = new DatabaseAccessor(Server, "integrated", delegate (string message) { throw new Exception(message); });
            Assert.EndsWith("integrated.db", (string)db.ExecuteScalar("SELECT file FROM pragma_database_list WHERE name = 'main'"));
        }
    }
}
