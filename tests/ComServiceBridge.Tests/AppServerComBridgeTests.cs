using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServer;
using Xunit;

namespace ComServiceBridge.Tests
{
    /// <summary>
    /// Each test gets its own stand-in server, started in-process on a free port, and a bridge
    /// connected to it the way the Delphi client connects.
    /// </summary>
    public class AppServerComBridgeTests : IDisposable
    {
        /// <summary>
        /// Port 0 takes a free port, and Iniciar stores the one it got. For example, a first start
        /// on 50123 makes every restart listen on 50123 again, so the bridge's address stays valid.
        /// </summary>
        readonly Servidor servidor = new Servidor(0);
        readonly AppServerComBridge bridge = new AppServerComBridge();

        public AppServerComBridgeTests()
        {
            servidor.Iniciar();
            bridge.Set_Appserver("localhost:" + servidor.Puerto, "KNmObrato");
        }

        /// <summary>
        /// The bridge is closed while the server still listens; then the server drops any
        /// connection left.
        /// </summary>
        public void Dispose()
        {
            bridge.Dispose();
            servidor.Detener();
        }

        void Entrar()
        {
            Assert.Equal(0, bridge.ProgramLogin(new object[] { "admin", "clave" }, out object salida, out string error));
        }

        /// <summary>Drops every session, as a restart of the application server does.</summary>
        void Reiniciar()
        {
            servidor.Detener();
            servidor.Iniciar();
        }

        /// <summary>Makes the bridge's channel give up on a call after a second instead of a minute.</summary>
        void AcortarEspera()
        {
            // The bridge's private field named com is read by reflection, so renaming that field
            // makes this line throw. The timeout belongs to the channel object read here, so it is
            // set again before each stalled call.
            object canal = typeof(AppServerComBridge).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bridge);
            ((IContextChannel)canal).OperationTimeout = TimeSpan.FromSeconds(1);
        }

        [Fact]
        public void ProgramLoginAcceptsAGoodPayloadAndRefusesAnEmptyPassword()
        {
            Assert.Equal(0, bridge.ProgramLogin(new object[] { "admin", "clave" }, out object salida, out string error));
            Assert.Equal("admin", ((object[])salida)[0]);

            Assert.Equal(1, bridge.ProgramLogin(new object[] { "admin", "" }, out salida, out error));
            Assert.Equal("Usuario o clave no válidos", error);
        }

        [Fact]
        public void GetRecordsReturnsTheAppliedRecordsUpToCount()
        {
            Entrar();
            object owner = null;
            // The server returns null, and the test expects DBNull.Value to reach the caller.
            Assert.Equal(DBNull.Value, bridge.AS_ApplyUpdates("Clientes", new object[] { "a", "b" }, 0, out int errores, ref owner));
            // An array adds each element as a record and a single value adds one, so the provider
            // now holds a, b and c.
            bridge.AS_ApplyUpdates("Clientes", "c", 0, out errores, ref owner);
            Assert.Equal(0, errores);

            object parametros = DBNull.Value;
            // Count 2 takes the first two records and -1 takes them all; RecsOut tells how many
            // came back.
            Assert.Equal(new object[] { "a", "b" }, bridge.AS_GetRecords("Clientes", 2, out int registros, 0, null, ref parametros, ref owner));
            Assert.Equal(2, registros);
            Assert.Equal(new object[] { "a", "b", "c" }, bridge.AS_GetRecords("Clientes", -1, out registros, 0, null, ref parametros, ref owner));
            Assert.Equal(3, registros);
        }

        [Fact]
        public void ProviderNamesAndParamsComeFromEarlierCalls()
        {
            Entrar();
            object owner = null;
            bridge.AS_ApplyUpdates("Clientes", new object[] { "a" }, 0, out int errores, ref owner);
            object parametros = new object[] { 7, "x" };
            bridge.AS_GetRecords("Clientes", -1, out int registros, 0, "", ref parametros, ref owner);

            // Only providers with records are named, and AS_GetParams returns the Params stored by
            // the last AS_GetRecords.
            Assert.Equal(new object[] { "Clientes" }, bridge.AS_GetProviderNames());
            Assert.Equal(new object[] { 7, "x" }, bridge.AS_GetParams("Clientes", ref owner));
        }

        [Fact]
        public void DataAndRowRequestsReturnWhatTheyWereGiven()
        {
            Entrar();
            object owner = null;
            Assert.Equal(new object[] { "d", 1 }, bridge.AS_DataRequest("Clientes", new object[] { "d", 1 }));
            Assert.Equal(new object[] { "fila", 3 }, bridge.AS_RowRequest("Clientes", "fila", 3, ref owner));
        }

        [Fact]
        public void ExecuteCountsTheProvidersCommands()
        {
            Entrar();
            object parametros = null, owner = null;
            // Each AS_Execute raises the provider's command count and sends it back through
            // OwnerData, so the ref value goes 1, then 2.
            bridge.AS_Execute("Clientes", "DELETE", ref parametros, ref owner);
            Assert.Equal(1, owner);
            bridge.AS_Execute("Clientes", "UPDATE", ref parametros, ref owner);
            Assert.Equal(2, owner);
        }

        [Fact]
        public void ServerCallsAnswerFromTheirInput()
        {
            Entrar();
            Assert.Equal(2, bridge.Generic(new object[] { "a", 5 }, out object salida));
            Assert.Equal(new object[] { "a", 5 }, salida);
            // The server runs in the same process and reads the same clock, so a minute either way
            // is enough.
            Assert.InRange(bridge.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            bridge.ActualizarSalidas("NM001");
            // Each code is joined with the user type, user code and parameters, as in
            // A/admin/NM001?p=1.
            bridge.BuscarPathProgramaArreglo(new object[] { "NM001", "NM002" }, "p=1", "A", "admin", out salida);
            Assert.Equal(new object[] { "A/admin/NM001?p=1", "A/admin/NM002?p=1" }, salida);
            Assert.Equal(3, bridge.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void EjecutarSQLEchoesTheStatementWithTheCompanyOrFails()
        {
            Entrar();
            bridge.AsignaEmpresa(new object[] { "01" });
            Assert.Equal(0, bridge.EjecutarSQL(new object[] { "SELECT 1" }, out object salida, out string error));
            Assert.Equal(new object[] { "SELECT 1", "01" }, salida);

            // An empty statement gives code 1 and an error text instead of a fault.
            Assert.Equal(1, bridge.EjecutarSQL(new object[] { "" }, out salida, out error));
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void ServerFaultsReachTheClientWithTheServersText()
        {
            object parametros = null, owner = null;
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => bridge.GenerarRMT(new object[0])).Message);
            Entrar();
            // AS_GetRecords never creates a provider, so an unknown name faults.
            Assert.Equal("Proveedor desconocido: Nadie", Assert.Throws<COMException>(() => bridge.AS_GetRecords("Nadie", -1, out int registros, 0, "", ref parametros, ref owner)).Message);
            Assert.Equal("Código de programa vacío", Assert.Throws<COMException>(() => bridge.ActualizarSalidas("")).Message);
        }

        [Fact]
        public void DroppedSessionReconnectsLogsInAndRetries()
        {
            Entrar();
            object parametros = null, owner = null;
            bridge.AS_ApplyUpdates("Clientes", new object[] { "a" }, 0, out int errores, ref owner);
            Reiniciar();
            // The first call after each restart still succeeds: the test expects the bridge to
            // reconnect, log in again and retry.
            Assert.Equal(new object[] { "a" }, bridge.AS_GetRecords("Clientes", -1, out int registros, 0, "", ref parametros, ref owner));
            Reiniciar();
            Assert.Equal(DBNull.Value, bridge.AS_ApplyUpdates("Clientes", "b", 0, out errores, ref owner));
            Reiniciar();
            Assert.Equal(0, bridge.EjecutarSQL(new object[] { "SELECT 1" }, out object salida, out string error));
            // a and b appear once each, so the retried update was stored a single time.
            Assert.Equal(new object[] { "a", "b" }, bridge.AS_GetRecords("Clientes", -1, out registros, 0, "", ref parametros, ref owner));
        }

        [Fact]
        public void DroppedSessionIsReportedWhereTheCodeHasNoReconnect()
        {
            Entrar();
            object parametros = null, owner = null;
            Reiniciar();
            // These three calls are not retried. Only Generic's and BuscarFechaServidor's messages
            // begin with the exception type and contain "El tiempo de inactividad", and the latter
            // has two spaces before that text.
            COMException e = Assert.Throws<COMException>(() => bridge.AS_Execute("Clientes", "DELETE", ref parametros, ref owner));
            Assert.DoesNotContain("El tiempo de inactividad", e.Message);
            Assert.Matches("^System.ServiceModel.Communication.*El tiempo de inactividad", Assert.Throws<COMException>(() => bridge.Generic(new object[0], out object salida)).Message);
            Assert.Matches("^System.ServiceModel.Communication.*  El tiempo de inactividad", Assert.Throws<COMException>(() => bridge.BuscarFechaServidor()).Message);
        }

        [Fact]
        public void TimedOutUpdatesAndStatementsAreNotSentAgain()
        {
            Entrar();
            object parametros = null, owner = null;
            AcortarEspera();
            // While the test holds the server's lock, the server has the call but cannot answer it.
            lock (servidor)
                Assert.Matches("^System.TimeoutException.*El tiempo de inactividad", Assert.Throws<COMException>(() => bridge.AS_ApplyUpdates("Clientes", "a", 0, out int errores, ref owner)).Message);
            // The stalled update is applied once the lock is released, and the single a shows the
            // bridge did not send it again.
            Assert.Equal(new object[] { "a" }, bridge.AS_GetRecords("Clientes", -1, out int registros, 0, "", ref parametros, ref owner));
            AcortarEspera();
            // Here the message must begin with the type, two spaces and the text, with nothing
            // else between them.
            lock (servidor)
                Assert.Matches("^System.TimeoutException  El tiempo de inactividad", Assert.Throws<COMException>(() => bridge.EjecutarSQL(new object[] { "SELECT 1" }, out object salida, out string error)).Message);
        }

        [Fact]
        public void RefusedReplayedLoginRaisesTheServersText()
        {
            Entrar();
            // This refused login is the last one sent, and the bridge replays it after the
            // restart, so EjecutarSQL raises the refusal text.
            bridge.ProgramLogin(new object[] { "admin", "" }, out object salida, out string error);
            Reiniciar();
            Assert.Equal("Usuario o clave no válidos", Assert.Throws<COMException>(() => bridge.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out error)).Message);
        }

        [Fact]
        public void PayloadsAreConvertedBeforeTheCall()
        {
            Entrar();
            object parametros = DBNull.Value, owner = null;
            bridge.AS_ApplyUpdates("Clientes", "a", 0, out int errores, ref owner);
            // The server stores DBNull.Value given as Params as { "" } and a plain 5 as { 5 }, so
            // both reach it as object arrays.
            bridge.AS_GetRecords("Clientes", -1, out int registros, 0, null, ref parametros, ref owner);
            Assert.Equal(new object[] { "" }, bridge.AS_GetParams("Clientes", ref owner));
            parametros = 5;
            bridge.AS_GetRecords("Clientes", -1, out registros, 0, null, ref parametros, ref owner);
            Assert.Equal(new object[] { 5 }, bridge.AS_GetParams("Clientes", ref owner));
            Assert.Equal(new object[] { "" }, bridge.AS_DataRequest("Clientes", DBNull.Value));
            bridge.Generic(DBNull.Value, out object salida);
            Assert.Equal(new object[] { "" }, salida);

            // ProgramLogin and EjecutarSQL get no such conversion: a plain string in place of an
            // array fails.
            Assert.Throws<COMException>(() => bridge.ProgramLogin("admin", out salida, out string error));
            Assert.Throws<COMException>(() => bridge.EjecutarSQL("SELECT 1", out salida, out string error));
        }

        [Fact]
        public void DisposeClosesTheChannelAndAbortsAFaultedOne()
        {
            Entrar();
            // After Dispose, a call fails rather than reopening the channel.
            bridge.Dispose();
            Assert.Throws<COMException>(() => bridge.GenerarRMT(new object[0]));

            bridge.Set_Appserver("localhost:" + servidor.Puerto, "KNmObrato");
            Entrar();
            Reiniciar();
            // The first call after the drop leaves the channel open; the second one faults it.
            Assert.Throws<COMException>(() => bridge.GenerarRMT(new object[0]));
            Assert.Throws<COMException>(() => bridge.GenerarRMT(new object[0]));
            // Dispose must not throw, although the channel is faulted.
            bridge.Dispose();
        }
    }
}
