// Stand-in for the application server's service class: one object a connection, holding that
// session's state. What all sessions share lives in the Servidor beside the listener.
using System;
using System.Collections.Generic;
using System.Linq;
using ComServiceBridge.ServiceReference;

namespace AppServer
{
    /// <summary>What the stand-in keeps of one provider.</summary>
    public class Proveedor
    {
        public readonly List<object> Registros = new List<object>();
        public object[] Params;
        public string Comando;
        public int Comandos;
    }

    public class KNmObrato : IAppServerService
    {
        readonly Servidor servidor;
        int sesion;
        object empresa;

        public KNmObrato(Servidor servidor)
        {
            this.servidor = servidor;
        }

        void Sesion()
        {
            if (sesion == 0)
                throw new InvalidOperationException("Sesión no iniciada");
        }

        Proveedor Buscar(string nombre, bool crear)
        {
            Sesion();
            if (!servidor.Proveedores.TryGetValue(nombre, out Proveedor proveedor))
            {
                if (!crear)
                    throw new KeyNotFoundException("Proveedor desconocido: " + nombre);
                servidor.Proveedores[nombre] = proveedor = new Proveedor();
            }
            return proveedor;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = null;
            if (pDataIN == null || pDataIN.Length < 2 || string.IsNullOrEmpty(pDataIN[0] as string) || string.IsNullOrEmpty(pDataIN[1] as string))
            {
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            sesion = ++servidor.Sesiones;
            pDataOUT = new object[] { pDataIN[0], sesion };
            return 0;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Proveedor proveedor = Buscar(ProviderName, true);
            if (Delta is object[] registros)
                proveedor.Registros.AddRange(registros);
            else
                proveedor.Registros.Add(Delta);
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Proveedor proveedor = Buscar(ProviderName, false);
            proveedor.Params = Params;
            object[] registros = proveedor.Registros.Take(Count < 0 ? int.MaxValue : Count).ToArray();
            RecsOut = registros.Length;
            return registros;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Sesion();
            return Data;
        }

        public object AS_GetProviderNames()
        {
            Sesion();
            return servidor.Proveedores.Where(p => p.Value.Registros.Count > 0).Select(p => (object)p.Key).ToArray();
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Buscar(ProviderName, false).Params;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Sesion();
            return new object[] { Row, RequestType };
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Proveedor proveedor = Buscar(ProviderName, true);
            proveedor.Comando = CommandText;
            OwnerData = ++proveedor.Comandos;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Sesion();
            pDataOUT = pDataIN.ToArray();
            return pDataOUT.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Sesion();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Sesion();
            if (string.IsNullOrEmpty(pStCodProg))
                throw new ArgumentException("Código de programa vacío");
            servidor.Salidas[pStCodProg] = servidor.Salidas.GetValueOrDefault(pStCodProg) + 1;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Sesion();
            pDataOUT = pArrPrograma.Select(codigo => (object)(pStTipUsua + "/" + pStCodUsua + "/" + codigo + "?" + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Sesion();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Sesion();
            empresa = pDataIN[0];
        }

        /// <summary>There is no database behind the stand-in: the statement comes back with the session's company.</summary>
        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Sesion();
            pDataOUT = null;
            pStError = null;
            if (string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pStError = "Sentencia SQL vacía";
                return 1;
            }
            pDataOUT = new object[] { pDataIN[0], empresa };
            return 0;
        }
    }
}
