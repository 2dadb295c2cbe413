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

        [Fact]
        public void ProgramLoginAcceptsAGoodPayloadAndRefusesAnEmptyPassword()
        {
            Assert.Equal(0, bridge.ProgramLogin(new object[] { "admin", "clave" }, out object salida, out string error));
            Assert.Equal("admin", ((object[])salida)[0]);

            Assert.Equal(1, bridge.ProgramLogin(new object[] { "admin", "" }, out salida, out error));
            Assert.Equal("Usuario o clave no válidos", error);
        }
    }
}
