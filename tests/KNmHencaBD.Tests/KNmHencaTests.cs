using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using KNmHencaBD;
using Microsoft.Data.Sqlite;
using KNmHencaServer;
using Xunit;

namespace KNmHencaBD.Tests
{
    /// <summary>
    /// Each test drives KNmHenca as a COM client would, against the stand-in server started on a
    /// free loopback port with a fresh database.
    /// </summary>
    public class KNmHencaTests : IDisposable
    {
        private readonly int port = FreePort();
        private readonly string db = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private KNmHencaHost host;
        private readonly KNmHenca k = new KNmHenca();
        /// <summary>
        /// Passed by ref to every AS_ call;
        /// AS_GetRecords_WrapsOneParamValue_LimitsToCount_ClearsParams checks that it comes back
        /// unchanged.
        /// </summary>
        private object owner = "dueño";

        public KNmHencaTests()
        {
            // The host constructor creates the SALIDAS and RMT tables in the new file, which is
            // why AS_GetProviderNames_ListsTheTables expects them beside CLIENTES.
            host = new KNmHencaHost(port, db);
            host.Start();
            k.Set_Appserver("net.tcp://127.0.0.1:" + port, "KNmHencaWCF");
        }

        public void Dispose()
        {
            // Some tests have already disposed k; any exception from disposing is ignored so that
            // the server still stops and the file is still deleted.
            try { k.Dispose(); } catch (Exception) { }
            host.Stop();
            File.Delete(db);
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose an unused port; the listener is stopped at once so
            // that the port is free for the host to bind.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        private void Restart()
        {
            // The new host only runs CREATE TABLE IF NOT EXISTS on the same file, so the data
            // survives. Stopping the old host closes every connection, and with it every login,
            // because the logged-in user lives in the per-connection service object.
            KNmHencaHost next = new KNmHencaHost(port, db);
            host.Stop();
            host = next;
            host.Start();
        }

        /// <summary>
        /// Reads first, which logs in again if the last recycle left no session, then starts call
        /// while the database is locked, so that its request waits in the server, recycles the
        /// server meanwhile, then lets the waiting request run and gives the call's exception.
        /// </summary>
        private Exception RecycleWhileWaiting(Action call)
        {
            object pars = "";
            // A full read of CLIENTES with "" as params; the doc comment relies on this call to
            // log in again if needed.
            Records(null, ref pars, -1, out _);
            Task running;
            using (SqliteConnection con = new SqliteConnection("Data Source=" + db))
            {
                con.Open();
                using (con.BeginTransaction())
                {
                    // The sleep gives the call's request time to reach the server and wait on the
                    // open transaction before Restart closes its connection.
                    running = Task.Run(call);
                    Thread.Sleep(1000);
                    Restart();
                }
            }
            // Leaving the using blocks ends the transaction and closes the connection, so the
            // waiting request can run; this sleep gives it time to finish.
            Thread.Sleep(1000);
            // GetResult rethrows the call's own exception rather than an AggregateException;
            // Record.Exception gives null if the call did not throw.
            return Record.Exception(() => running.GetAwaiter().GetResult());
        }

        private int Login(string password, out object data, out string error)
        {
            return k.ProgramLogin(new object[] { "ana", password }, out data, out error);
        }

        /// <summary>
        /// Logs in and fills the provider CLIENTES with the rows 1 Ana, 2 Luis, 3 Eva.
        /// </summary>
        private void LoginWithClients()
        {
            Assert.Equal(1, Login("secreto", out _, out _));
            Sql("CREATE TABLE CLIENTES (ID INTEGER PRIMARY KEY, NOMBRE TEXT)");
            Sql("INSERT INTO CLIENTES VALUES (1, 'Ana'), (2, 'Luis'), (3, 'Eva')");
        }

        private object[] Sql(params object[] pDataIN)
        {
            // Fails the test on any SQL error; for statements that return no rows, rows is an
            // empty array.
            Assert.Equal(1, k.EjecutarSQL(pDataIN, out object rows, out string error));
            Assert.Equal("", error);
            return (object[])rows;
        }

        private object[] Records(string commandText, ref object pars, int count, out int recsOut)
        {
            // Always provider CLIENTES with Options 0. A null commandText makes the server read
            // the whole table, and count -1 returns every row.
            return (object[])k.AS_GetRecords("CLIENTES", count, out recsOut, 0, commandText, ref pars, ref owner);
        }

        [Fact]
        public void ProgramLogin_AcceptsUserAndPassword_RefusesEmptyPassword()
        {
            Assert.Equal(1, Login("secreto", out object data, out string error));
            Assert.Equal(new object[] { "ana" }, (object[])data);
            Assert.Equal("", error);

            Assert.Equal(0, Login("", out data, out error));
            Assert.Empty((object[])data);
            Assert.Equal("Usuario o clave invalidos", error);
        }

        [Fact]
        public void AS_GetRecords_WrapsOneParamValue_LimitsToCount_ClearsParams()
        {
            LoginWithClients();
            // A single value rather than an array. IDs >= 2 ordered give Luis and Eva, and count 1
            // keeps only Luis, so recsOut is 1. The test expects pars to come back as "".
            object pars = 2;
            object[] rows = Records("SELECT NOMBRE FROM CLIENTES WHERE ID >= ?1 ORDER BY ID", ref pars, 1, out int recsOut);
            Assert.Equal(1, recsOut);
            Assert.Equal(new object[] { "Luis" }, (object[])rows[0]);
            Assert.Equal("", pars);
            Assert.Equal("dueño", owner);

            // DBNull as params is expected to mean no parameters, so all 3 rows come back.
            pars = DBNull.Value;
            Assert.Equal(3, Records(null, ref pars, -1, out recsOut).Length);
            Assert.Equal(3, recsOut);
        }

        [Fact]
        public void AS_ApplyUpdates_GoodDeltaGivesDBNull_RefusedRowIsCounted()
        {
            LoginWithClients();
            object delta = new object[] { new object[] { 4, "Rosa" }, new object[] { 5, "Juan" } };
            // Keys 4 and 5 are new, so no row fails. The server gives null, which the client is
            // expected to return as DBNull.
            Assert.Equal(DBNull.Value, k.AS_ApplyUpdates("CLIENTES", delta, -1, out int errors, ref owner));
            Assert.Equal(0, errors);

            // Key 1 already exists, so that insert fails a UNIQUE constraint. With MaxErrors -1
            // the rest still commits, giving 3 + 2 = 5 rows.
            object[] messages = (object[])k.AS_ApplyUpdates("CLIENTES", new object[] { new object[] { 1, "Otra" } }, -1, out errors, ref owner);
            Assert.Equal(1, errors);
            Assert.Contains("UNIQUE", (string)messages[0]);
            object pars = "";
            Records(null, ref pars, -1, out int recsOut);
            Assert.Equal(5, recsOut);
        }

        [Fact]
        public void AS_GetProviderNames_ListsTheTables()
        {
            LoginWithClients();
            // The server lists sqlite_master tables in name order, joined with commas.
            Assert.Equal("CLIENTES,RMT,SALIDAS", k.AS_GetProviderNames());
        }

        [Fact]
        public void AS_GetParams_GivesTheColumns()
        {
            LoginWithClients();
            Assert.Equal(new object[] { "ID", "NOMBRE" }, (object[])k.AS_GetParams("CLIENTES", ref owner));
        }

        [Fact]
        public void AS_RowRequest_GivesTheRowOfThatKey()
        {
            LoginWithClients();
            // The INTEGER key comes back as a long, hence 2L. Key 9 matches no row, giving null.
            Assert.Equal(new object[] { 2L, "Luis" }, (object[])k.AS_RowRequest("CLIENTES", 2, 0, ref owner));
            Assert.Null(k.AS_RowRequest("CLIENTES", 9, 0, ref owner));
        }

        [Fact]
        public void AS_DataRequest_SendsDBNullAsEmptyString()
        {
            LoginWithClients();
            // The server returns Data as it receives it, so this shows that the client sends
            // DBNull as a one-element array holding "".
            Assert.Equal(new object[] { "" }, (object[])k.AS_DataRequest("CLIENTES", DBNull.Value));
        }

        [Fact]
        public void AS_Execute_RunsTheCommandWithItsParams()
        {
            LoginWithClients();
            object pars = 1;
            // pars 1 is bound to ?1 and deletes Ana, leaving 3 - 1 = 2 rows.
            k.AS_Execute("CLIENTES", "DELETE FROM CLIENTES WHERE ID = ?1", ref pars, ref owner);
            pars = "";
            Records(null, ref pars, -1, out int recsOut);
            Assert.Equal(2, recsOut);
        }

        [Fact]
        public void Generic_SendsDBNullAsEmptyString()
        {
            LoginWithClients();
            // The result 1 is the length of the array the server received, which holds the single
            // "".
            Assert.Equal(1, k.Generic(DBNull.Value, out object data));
            Assert.Equal(new object[] { "" }, (object[])data);
        }

        [Fact]
        public void BuscarFechaServidor_GivesTheServerClock()
        {
            LoginWithClients();
            // Client and server run on the same machine, so the server's clock should be within a
            // minute of the test's.
            Assert.True(Math.Abs((k.BuscarFechaServidor() - DateTime.Now).TotalMinutes) < 1);
        }

        [Fact]
        public void ActualizarSalidas_RecordsUserCompanyAndProgram()
        {
            LoginWithClients();
            // The company is kept in the session's service object, so it must be set before
            // ActualizarSalidas on the same login.
            k.AsignaEmpresa(new object[] { "EMP1" });
            k.ActualizarSalidas("NOM001");
            object[] rows = Sql("SELECT USUARIO, EMPRESA, PROGRAMA FROM SALIDAS");
            Assert.Equal(new object[] { "ana", "EMP1", "NOM001" }, (object[])Assert.Single(rows));
        }

        [Fact]
        public void BuscarPathProgramaArreglo_GivesAPathForEachProgram()
        {
            LoginWithClients();
            k.BuscarPathProgramaArreglo(new object[] { "NOM001", "NOM002" }, "", "A", "ana", out object paths);
            Assert.Equal(new object[] { "Programas/NOM001.exe", "Programas/NOM002.exe" }, (object[])paths);
        }

        [Fact]
        public void GenerarRMT_InsertsEachValue()
        {
            LoginWithClients();
            Assert.Equal(2, k.GenerarRMT(new object[] { "a", "b" }));
            // One RMT row is inserted per value, each tagged with the logged-in user.
            Assert.Equal(2, Sql("SELECT * FROM RMT WHERE USUARIO = ?1", "ana").Length);
        }

        [Fact]
        public void EjecutarSQL_GivesRows_OrTheDatabaseMessage()
        {
            LoginWithClients();
            // IDs > 1 ordered give Luis and then Eva, so rows[1] is Eva, with its ID as a long.
            object[] rows = Sql("SELECT ID, NOMBRE FROM CLIENTES WHERE ID > ?1 ORDER BY ID", 1);
            Assert.Equal(new object[] { 3L, "Eva" }, (object[])rows[1]);

            // A missing table gives 0, an empty array and the SQLite message, rather than an
            // exception.
            Assert.Equal(0, k.EjecutarSQL(new object[] { "SELECT * FROM NOEXISTE" }, out object data, out string error));
            Assert.Empty((object[])data);
            Assert.Contains("no such table", error);
        }

        [Fact]
        public void CallBeforeLogin_GivesTheServerTextAsCOMException()
        {
            // The server's fault text is expected as the COMException message.
            COMException e = Assert.Throws<COMException>(() => k.BuscarFechaServidor());
            Assert.Equal("Sesion no iniciada", e.Message);
        }

        [Fact]
        public void ServerRecycle_ReconnectsAndLogsInAgain_ButSendsNoWriteTwice()
        {
            LoginWithClients();
            // The new server knows no session, so a read that succeeds here shows that the client
            // reconnected and logged in again.
            Restart();
            object pars = "";
            Records(null, ref pars, -1, out int recsOut);
            Assert.Equal(3, recsOut);

            // The write reached the server before the recycle, so it runs there once and the
            // client, logged in again, reports the failure.
            Assert.IsType<COMException>(RecycleWhileWaiting(() => k.EjecutarSQL(new object[] { "INSERT INTO CLIENTES (NOMBRE) VALUES ('Rosa')" }, out _, out _)));
            // A null ID lets SQLite assign the key; as with the INSERT above, the call is expected
            // to throw while the row is still written.
            Assert.IsType<COMException>(RecycleWhileWaiting(() => k.AS_ApplyUpdates("CLIENTES", new object[] { new object[] { null, "Juan" } }, -1, out _, ref owner)));
            pars = "";
            // Exactly one Rosa and one Juan show that each write ran once; a resent write would
            // add another row.
            Records("SELECT * FROM CLIENTES WHERE NOMBRE IN ('Rosa', 'Juan')", ref pars, -1, out recsOut);
            Assert.Equal(2, recsOut);

            Restart();
            pars = 1;
            // A write made right after a recycle is expected to throw COMException.
            Assert.Throws<COMException>(() => k.AS_Execute("CLIENTES", "DELETE FROM CLIENTES WHERE ID = ?1", ref pars, ref owner));
        }

        [Fact]
        public void ProgramLogin_WithNothingListening_GivesZeroAndTheMessage()
        {
            // A fresh free port that nothing listens on.
            k.Set_Appserver("net.tcp://127.0.0.1:" + FreePort(), "KNmHencaWCF");
            Assert.Equal(0, Login("secreto", out object data, out string error));
            // With no server, login is expected to give 0 with data 0 rather than an array, and a
            // non-empty error.
            Assert.Equal(0, data);
            Assert.NotEmpty(error);
        }

        [Fact]
        public void CallAfterDispose_GivesCOMException()
        {
            LoginWithClients();
            k.Dispose();
            // After Dispose, any call is expected to throw COMException.
            Assert.Throws<COMException>(() => k.BuscarFechaServidor());
        }
    }
}
