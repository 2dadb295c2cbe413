using System;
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
        readonly Servidor servidor = new Servidor(0);
        readonly AppServerComBridge bridge = new AppServerComBridge();

        public AppServerComBridgeTests()
        {
            servidor.Iniciar();
            bridge.Set_Appserver("localhost:" + servidor.Puerto, "KNmObrato");
        }

        public void Dispose()
        {
            bridge.Dispose();
            servidor.Detener();
        }

        void Entrar()
        {
            Assert.Equal(0, bridge.ProgramLogin(new object[] { "admin", "clave" }, out object salida, out string error));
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
            Assert.Equal(DBNull.Value, bridge.AS_ApplyUpdates("Clientes", new object[] { "a", "b" }, 0, out int errores, ref owner));
            bridge.AS_ApplyUpdates("Clientes", "c", 0, out errores, ref owner);
            Assert.Equal(0, errores);

            object parametros = DBNull.Value;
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
            Assert.InRange(bridge.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            bridge.ActualizarSalidas("NM001");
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

            Assert.Equal(1, bridge.EjecutarSQL(new object[] { "" }, out salida, out error));
            Assert.False(string.IsNullOrEmpty(error));
        }
    }
}
