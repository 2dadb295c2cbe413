// Plays the Delphi client's part: creates the bridge as the client creates it through COM and
// makes its usual calls. Arguments: server (localhost:8090), service (KNmObrato), user, password.
using System;
using ComServiceBridge;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Nested object arrays print recursively in braces, so { "a", { 1, 2 } } prints as "{ a, {
        /// 1, 2 } }". Any other value goes through Convert.ToString, which gives an empty string
        /// for null.
        /// </summary>
        static string Texto(object valor)
        {
            return valor is object[] arreglo ? "{ " + string.Join(", ", Array.ConvertAll(arreglo, Texto)) + " }" : Convert.ToString(valor);
        }

        public static void Main(string[] args)
        {
            // The using block disposes the bridge, which closes its channel, even when a call
            // throws.
            using (AppServerComBridge bridge = new AppServerComBridge())
            {
                // All four arguments are read by index, so each must be given.
                bridge.Set_Appserver(args[0], args[1]);
                // Login comes first, because the server faults the other calls of a session that
                // has not logged in.
                int retorno = bridge.ProgramLogin(new object[] { args[2], args[3] }, out object salida, out string error);
                Console.WriteLine("ProgramLogin: " + retorno + " " + Texto(salida) + " " + error);

                bridge.AsignaEmpresa(new object[] { "01" });
                Console.WriteLine("AsignaEmpresa: 01");

                object owner = null;
                object resultado = bridge.AS_ApplyUpdates("Clientes", new object[] { "Cliente 1", "Cliente 2" }, 0, out int errores, ref owner);
                Console.WriteLine("AS_ApplyUpdates: " + Texto(resultado) + " errores " + errores);

                object parametros = DBNull.Value;
                // A Count of -1 asks for every record of the provider.
                resultado = bridge.AS_GetRecords("Clientes", -1, out int registros, 0, "", ref parametros, ref owner);
                Console.WriteLine("AS_GetRecords: " + registros + " " + Texto(resultado));

                Console.WriteLine("BuscarFechaServidor: " + bridge.BuscarFechaServidor());

                retorno = bridge.EjecutarSQL(new object[] { "SELECT * FROM Clientes" }, out salida, out error);
                Console.WriteLine("EjecutarSQL: " + retorno + " " + Texto(salida) + " " + error);
            }
        }
    }
}
