/*
 * Exposes a session-mode WCF service to COM clients: each public method casts COM variants to the
 * contract's object[] form, calls the operation of the same name on the channel held in com, and
 * rethrows failures as COMException. Set_Appserver must run first, since every method dereferences
 * com, and it stores the two values used for reconnecting. ProgramLogin caches its input in
 * g_data_in. When most dataset calls, or EjecutarSQL, hit a CommunicationException,
 * InicializaServer rebuilds the channel from the stored values, replays that login, and the call
 * is retried once. The remaining methods turn communication failures straight into a COMException.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;

namespace ComServiceBridge
{
    /// <summary>
    /// Registered for COM under a fixed GUID and ProgId. AutoDual exposes a dual class interface
    /// whose layout follows member order, so reordering public members, or adding new ones, changes
    /// the vtable that early-bound COM clients rely on.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("A9772989-0D97-4E1C-B61B-271BDFC345BB")]
    [ProgId("ZenvoNor.KNmObrato")]
    public class AppServerComBridge : IServiceBridge, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Appended after the exception type name when a timeout is reported, and in Generic and
        /// the later methods also for communication failures. The AS_ methods and Generic join it
        /// with no separator; the methods from BuscarFechaServidor on use two spaces.
        /// </summary>
        private readonly string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Channel proxy for the session-mode service. It is aborted and replaced on every
        /// Set_Appserver call, so a reconnect discards the previous session.
        /// </summary>
        private ComServiceBridge.ServiceReference.IAppServerService com;
        /// <summary>
        /// Login input cached by every ProgramLogin call, so InicializaServer can replay the most
        /// recent login on a new channel.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Receive the outputs of a replayed login; g_Txterror becomes the COMException text when
        /// the replay returns 1.
        /// </summary>
        object g_data_out;
        String g_Txterror;
        /// <summary>
        /// Arguments of the last Set_Appserver call, reused when reconnecting; both stay null until
        /// it is first called.
        /// </summary>
        String g_valueA = null;
        String g_valueB = null;

        /// <summary>
        /// Rebuilds the channel and logs in again with the cached input, so the caller can retry
        /// its operation on the new com. Only a return of 1 raises here. ProgramLogin reports its
        /// own communication failures and timeouts as 0, so those pass silently, while its other
        /// failures already arrive as a COMException.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_valueA, g_valueB);
            
            // Logeo inicial.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }
        /// <summary>
        /// Stores the arguments first so a later reconnect reuses them, then replaces the channel.
        /// Abort is used instead of Close because Close throws on a faulted channel, and a
        /// reconnect usually follows a failure. The old session, including its login, is lost,
        /// which is why InicializaServer replays ProgramLogin right after calling this.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_valueA = valueA;
            g_valueB = valueB;
            if (com != null)
                ((IClientChannel)com).Abort();
            com = new ServiceWrapper<ServiceReference.IAppServerService>(valueA, valueB).Channel;
        }

        #region "Client Dataset Support"

        /// <summary>
        /// Faults, meaning errors reported by the service itself, go straight to COM. Communication
        /// failures reconnect and retry once. An exception from the retry is not caught here and
        /// reaches the caller unchanged. A timeout is not retried, because the server may already
        /// have applied the delta; it is reported with the inactivity text.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors,
                            out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object resp = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull.Value, which COM interop marshals as a null variant
                // rather than an empty one.
                return resp == null ? DBNull.Value : resp;
            }
            catch (FaultException e)
            {
                // FaultException derives from CommunicationException, so this catch must stay
                // above the CommunicationException one; otherwise a service fault would trigger a
                // reconnect and a second attempt.
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object resp = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return resp == null ? DBNull.Value : resp;
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut,
                            int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The contract needs a non-null command text and an object[] of parameters, so null
            // text becomes "" and DBNull parameters become "" before wrapping.
            CommandText = CommandText == null ? "" : CommandText;
            Params = (Params is DBNull) ? "" : Params;

            // Examples: DBNull becomes "" and then Params2 = {""}; a lone 5 gives {5}; an object[]
            // {1, 2} is passed through as the same array.
            object[] Params2 = Params is object[] && !(Params is DBNull) ? (object[])Params : new object[] { Params };

            try
            {
                object response;
                response = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params2, ref OwnerData);
                // The caller's Params is reset to an empty string, so values the service writes
                // back into Params2 are not returned to COM.
                Params = "";
                return response;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object response;
                response = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params2, ref OwnerData);
                Params = "";
                return response;
            }
            catch (TimeoutException)
            {
                // A timeout here, unlike in the other methods, also reconnects and retries once.
                // An exception thrown by either retry reaches the caller unwrapped, because
                // sibling catch blocks do not catch it.
                InicializaServer();
                object response;
                response = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params2, ref OwnerData);
                Params = "";
                return response;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] Data2;
            // DBNull becomes {""}. Any other non-array value fails this cast before the try, so
            // the InvalidCastException is not converted into a COMException with this class's
            // text.
            Data2 = Data is DBNull ? new object[] { "" } : (object[])Data;
            try
            {
                return com.AS_DataRequest(ProviderName, Data2);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, Data2);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // Communication failures are not retried here and are reported with the exception
                // message alone, without the type name.
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        #endregion "Client Dataset Support"
        #region "Funciones Propias"

        /// <summary>
        /// Returns the service's code unchanged. Communication failures and timeouts are not
        /// thrown: they return 0, with p_data_out set to a boxed 0 and the exception message in
        /// p_txtError. Other failures, including a cast failure of p_data_in, become a COMException
        /// carrying only the message.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            object[] pDataIN;

            try
            {
                // Cached before the cast and the call, so even a login that then fails becomes the
                // one InicializaServer replays next.
                g_data_in = p_data_in;
                pDataIN = (object[])p_data_in;
                object[] pDataOUT;
                int retorno = com.ProgramLogin(pDataIN, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;
                return retorno;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pDataIN2;
            // Follows the same DBNull rule as AS_DataRequest, and a cast failure likewise escapes
            // before the try.
            pDataIN2 = (pDataIN is DBNull) ? new object[] { "" } : (object[])pDataIN;
            try
            {
                object[] pDataOUT2;
                int retorno = com.Generic(pDataIN2, out pDataOUT2);
                pDataOUT = pDataOUT2;
                return retorno;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // Not retried; to the COM caller, a communication failure reads the same as a
                // timeout.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // From this method onward failures are never retried, and the type name and text
                // are joined with two spaces.
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(String pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            object[] pDataIN;
            try
            {
                // The cast is inside the try, so a non-array argument surfaces as a COMException
                // naming InvalidCastException.
                pDataIN = (object[])pArrPrograma;
                object[] pDataOUT2;
                com.BuscarPathProgramaArreglo(pDataIN, pStParams, pStTipUsua, pStCodUsua, out pDataOUT2);
                pDataOUT = pDataOUT2;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] pDataIN2 = (object[])pDataIN;
                return com.GenerarRMT(pDataIN2);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] pDataIN2 = (object[])pDataIN;
                com.AsignaEmpresa(pDataIN2);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Communication failures reconnect, log in again and retry once. A timeout is not retried,
        /// because the server may already have run the statement; it is reported with the
        /// inactivity text. A cast failure of pDataIN is raised as a COMException before any call
        /// is made.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out String pStError)
        {
            try
            {
                object[] pDataIN2 = (object[])pDataIN;
                object[] pDataOUT2;
                int retorno = com.EjecutarSQL(pDataIN2, out pDataOUT2, out pStError);
                pDataOUT = pDataOUT2;
                return retorno;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // The pDataIN2 from the try block is out of scope here, so the input is cast
                // again; that cast cannot fail, since a CommunicationException can only come from
                // the earlier service call.
                object[] pDataIN2 = (object[])pDataIN;
                object[] pDataOUT2;
                int retorno = com.EjecutarSQL(pDataIN2, out pDataOUT2, out pStError);
                pDataOUT = pDataOUT2;
                return retorno;
            }
            catch(TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        #endregion "Funciones Propias"

        /// <summary>
        /// Does nothing if Set_Appserver was never called. A faulted channel is aborted because
        /// Close would throw on it; any other channel is closed gracefully. com itself is not
        /// cleared.
        /// </summary>
        public void Dispose()
        {
            if (com == null)
                return;
            IClientChannel channel = (IClientChannel)com;
            if (channel.State == CommunicationState.Faulted)
                channel.Abort();
            else
                channel.Close();
        }
    }
}
