/*
 * Declares the COM-visible operations, beyond the dataset calls, that AppServerComBridge
 * implements. They mirror the service contract's operations but take object where the contract
 * uses object[], so COM callers can pass variants for the bridge to cast back.
 */
using System;
using System.Runtime.InteropServices;

namespace ComServiceBridge
{
    [ComVisible(true)]
    [Guid("0DD8FCB7-0B02-4737-91AF-50F8D634336A")]
    public interface IServiceBridge
    {
        void Set_Appserver(String valueA, String valueB);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(String pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out String pStError);
    }
}
