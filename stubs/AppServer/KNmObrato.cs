// Stand-in for the application server's service class: one object a connection, holding that
// session's state. What all sessions share lives in the Servidor beside the listener.
using System;
using ComServiceBridge.ServiceReference;

namespace AppServer
{
    public class KNmObrato : IAppServerService
    {
        readonly Servidor servidor;
        int sesion;

        public KNmObrato(Servidor servidor)
        {
            this.servidor = servidor;
        }

        void Sesion()
        {
            if (sesion == 0)
                throw new InvalidOperationException("Sesión no iniciada");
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
            Sesion();
            throw new NotImplementedException();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Sesion();
            throw new NotImplementedException();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Sesion();
            throw new NotImplementedException();
        }

        public object AS_GetProviderNames()
        {
            Sesion();
            throw new NotImplementedException();
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Sesion();
            throw new NotImplementedException();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Sesion();
            throw new NotImplementedException();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Sesion();
            throw new NotImplementedException();
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Sesion();
            throw new NotImplementedException();
        }

        public DateTime BuscarFechaServidor()
        {
            Sesion();
            throw new NotImplementedException();
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Sesion();
            throw new NotImplementedException();
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Sesion();
            throw new NotImplementedException();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Sesion();
            throw new NotImplementedException();
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Sesion();
            throw new NotImplementedException();
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Sesion();
            throw new NotImplementedException();
        }
    }
}
