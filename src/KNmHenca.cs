/*
 * Exposes a COM object that passes each call from a COM client on to a WCF session channel and
 * turns service errors into COMException. Set_Appserver must run first: it stores the address and
 * service name and builds the channel in com, which every other method uses. ProgramLogin records
 * its input in g_data_in, and InicializaServer reuses that input with the stored endpoint to
 * rebuild the channel and log in again. On a communication error, the five read-style AppServer
 * methods reconnect and repeat the call once, AS_ApplyUpdates and EjecutarSQL reconnect and then
 * throw, ProgramLogin returns 0, and the rest only throw.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Security.Principal;
using System.Xml.Serialization;

namespace KNmHencaBD
{
    /// <summary>
    /// The fixed class GUID and ProgId are what COM clients register and create this object by;
    /// AutoDual exposes every public member, including the Midas.IAppServer ones, through both
    /// dispatch and vtable calls.
    /// </summary>
    [Guid("95E899E1-4084-49DD-BA65-E14982A8C5C3")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmHencaBD.KNmHenca")]
    [ComVisible(true)]
    public class KNmHenca : IKNmHenca, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Session channel built by Set_Appserver and replaced by every reconnect; it stays null
        /// until Set_Appserver runs, so any earlier call fails with a NullReferenceException caught
        /// as a general error.
        /// </summary>
        private ServiceReference.IKNmHencaWCF com;
        /// <summary>
        /// Fixed text, asking the user to log in again after inactivity, reported in place of the
        /// exception text for most timeout errors and for communication errors in the non-AppServer
        /// methods.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        #region 
        /// <summary>
        /// Input of the last ProgramLogin call, kept so InicializaServer can log in again with the
        /// same data after a reconnect; null until ProgramLogin runs.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receive the output and error text of the replayed login; only g_Txterror is read, as the
        /// text of the COMException raised when that login fails.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        #endregion

        #region Manejo enfriamiento IIS
        /// <summary>
        /// Endpoint from the last Set_Appserver call, reused by InicializaServer to build a fresh
        /// channel.
        /// </summary>
        private string g_Direccion;
        private string g_Servicio;
        /// <summary>
        /// The channel is rebuilt before the login, because the login goes through com;
        /// Set_Appserver aborts the old channel and replaces com first.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_Direccion, g_Servicio);
            // Login replays the arguments saved by the last ProgramLogin call, so a reconnect logs
            // in with the same data the client first sent. Any return but 1 (a refused login, or
            // a communication or timeout failure inside ProgramLogin, which returns 0) means the
            // login failed, and the service text is raised as a COM error.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) != 1) throw new System.Runtime.InteropServices.COMException(g_Txterror);
        }
        #endregion
        /// <summary>
        /// Leaves com null; Set_Appserver must be called before any service method.
        /// </summary>
        public KNmHenca()
        {
        }

        #region IAppServer Members

        /// <summary>
        /// Forwards a delta to the service. On a communication or timeout error it reconnects and
        /// logs in again, but does not send the delta again, since it may already have been applied;
        /// the failure is raised as a COM error. A null result is returned as DBNull so the COM
        /// caller gets an empty variant rather than nothing.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object AS_ApplyUpdates;
                // ErrorCount and OwnerData are passed straight through to the service, so their
                // values reach the COM caller unchanged.
                AS_ApplyUpdates = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (AS_ApplyUpdates == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return AS_ApplyUpdates;
                }
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException CEe)
            {
                // If the reconnect itself fails, the COMException from InicializaServer leaves the
                // method instead of the one on the next line.
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(CEe.GetType().FullName + CEe.Message);
            }
            catch (TimeoutException Te)
            {
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(Te.GetType().FullName + Te.Message);
            }
            catch (Exception e)
            {
                // Catches everything else, such as a NullReferenceException when Set_Appserver has
                // not run; the type name is prefixed to the message with no separator.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Reshapes the COM arguments into the types the service contract takes, then fetches
        /// records. On a communication or timeout error it reconnects and repeats the same request
        /// once; an error in that retry leaves the method as is, not wrapped in a COMException.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText becomes empty, so the service never receives null text.
            if (CommandText == null) CommandText = "";
            // An empty COM variant arrives as DBNull and becomes an empty string, which the next
            // line wraps as a one-element array.
            if (Params is DBNull) Params = "";
            // The service takes object[], so an array is passed as is and any other value is
            // wrapped; for example Params = 5 gives Params2 = { 5 }, and DBNull gives { "" }.
            object[] Params2; if ((Params is System.Object[]) && !(Params is DBNull)) Params2 = (object[])Params; else { Params2 = new object[1]; Params2[0] = Params; }
           
            try
            {
                object AS_GetRecords;
                AS_GetRecords = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params2, ref OwnerData);
                // Params goes back to the caller as an empty string; Params2, as the service
                // returns it, is not copied back.
                Params = "";
                return AS_GetRecords;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException CEe)
            {
                InicializaServer();
                object AS_GetRecords;
                AS_GetRecords = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params2, ref OwnerData);
                Params = "";
                return AS_GetRecords;
            }
            catch (TimeoutException Te)
            {
                // Unlike every other method here, a timeout in AS_GetRecords also reconnects and
                // repeats the call.
                InicializaServer();
                object AS_GetRecords;
                AS_GetRecords = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params2, ref OwnerData);
                Params = "";
                return AS_GetRecords;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Communication errors reconnect and repeat the call once, while a timeout is reported
        /// with the fixed Message rather than the exception text and does not reconnect.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            // Any non-DBNull Data must already be an object[]; another type fails this cast before
            // the try, so it reaches the caller as InvalidCastException rather than COMException.
            // DBNull becomes { "" }.
            object[] Data2; if (!(Data is DBNull)) Data2 = (object[])Data; else { Data2 = new object[1]; Data2[0] = ""; }
            try
            { 
                return com.AS_DataRequest(ProviderName,Data2);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException CEe)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, Data2);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Same error handling as AS_DataRequest: reconnect and retry once on communication errors,
        /// fixed Message on timeouts.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException CEe)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Same handling as AS_GetProviderNames; OwnerData goes to the service and back by ref in
        /// both the first call and the retry.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException CEe)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Row is passed on unchanged, with no conversion to object[]; errors are handled as in
        /// AS_GetParams.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException CEe)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Every error becomes a COMException and none reconnects, so after a communication error
        /// com stays unchanged until a reconnecting method or Set_Appserver replaces it.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException CEe)
            {
                // Only the exception text is used here, with no type name in front.
                throw new System.Runtime.InteropServices.COMException(CEe.Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Returns the service's login result, which InicializaServer treats as success only when
        /// it is 1. Communication and timeout errors do not throw and do not reconnect: they return
        /// 0, set p_data_out to the integer 0 and put the exception text in p_txtError.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Saved before the cast and the call, so even a failed login leaves this input to
                // be replayed by a later reconnect.
                g_data_in = p_data_in;
                // p_data_in must be an object[]; another type throws InvalidCastException, which
                // the last catch turns into a COMException.
                object[] lData_In1 = (object[])(p_data_in);
                object[] lData_Out1;
                int pro = com.ProgramLogin(lData_In1, out lData_Out1, out p_txtError);
                p_data_out = lData_Out1;
                return pro;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // The boxed integer 0, not an array, so callers must check the return value before
                // reading p_data_out.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException te)
            {
                p_data_out = 0;
                p_txtError = te.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }

        #endregion

        #region Dispose Pattern Members

        /// <summary>
        /// Liberar clientes a servicios wcd
        /// </summary>
        public void Dispose()
        {
            // only dispose of the client object if it has been created

            if (com != null)
            {

                // if the client is faulted, call Abort(); Abort() doesn't throw any exception
                if (((ICommunicationObject)com).State == CommunicationState.Faulted)
                {
                    ((ICommunicationObject)com).Abort();
                }


                else // client is not faulted, so call Close, which might throw 
                {
                    ((ICommunicationObject)com).Close();
                }
            }
        }
        #endregion


        #region ICOM Functions

        // FUNCION PARA INICIALIZAR IIS
        public void Set_Appserver(string pStDireccion, string pStServicio)
        {
            // Stored before the channel is built, so InicializaServer uses this endpoint even if
            // building the channel below throws.
            g_Direccion = pStDireccion;
            g_Servicio = pStServicio;

            // The previous channel, faulted or not, is aborted so that its connection is released.
            if (com != null) ((ICommunicationObject)com).Abort();
            // Builds a new channel from the address and service name through ServiceWrapper; no
            // login is done here, and InicializaServer follows this with ProgramLogin.
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKNmHencaWCF>(pStDireccion, pStServicio).Channel;
        }

        /// <summary>
        /// Communication and timeout errors report the fixed Message after the type name and two
        /// spaces, and do not reconnect.
        /// </summary>
        public System.DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException CEe)
            {
                throw new System.Runtime.InteropServices.COMException(CEe.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Same error handling as BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException CEe)
            {
                throw new System.Runtime.InteropServices.COMException(CEe.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // pArrPrograma must be an object[]; a failed cast is inside the try and becomes a
                // COMException through the last catch.
                object[] pArrPrograma2 = (object[])(pArrPrograma);
                object[] pDataOUT2;
                com.BuscarPathProgramaArreglo(pArrPrograma2, pStParams, pStTipUsua, pStCodUsua, out pDataOUT2);
                // pDataOUT is set only when the call succeeds; every error path throws instead.
                pDataOUT = pDataOUT2;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException CEe)
            {
                throw new System.Runtime.InteropServices.COMException(CEe.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            // DBNull becomes { "" }; any other value must be an object[], and a failed cast here,
            // outside the try, reaches the caller as InvalidCastException.
            object[] pDataIN2 = ((pDataIN is DBNull) ? new object[] { "" } : (Object[])pDataIN);
            try
            {
                object[] pDataOUT2;
                int pro = com.Generic(pDataIN2, out pDataOUT2);
                pDataOUT = pDataOUT2;
                return pro;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException CEe)
            {
                // The type name and Message are joined with no separator, unlike the other
                // non-AppServer methods, which put two spaces between them.
                throw new System.Runtime.InteropServices.COMException(CEe.GetType().FullName + Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // The cast is inside the try, so a non-array input is reported as a COMException.
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException CEe)
            {
                throw new System.Runtime.InteropServices.COMException(CEe.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // Same casting and error handling as GenerarRMT, with no result.
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException CEe)
            {
                throw new System.Runtime.InteropServices.COMException(CEe.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Communication and timeout errors reconnect and log in again, but do not rerun the
        /// statement, since it may already have run on the server; the failure is raised as a COM
        /// error.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
     

                // pDataIN must be an object[]; a failed cast is caught by the last catch and
                // becomes a COMException.
                object[] pDataIN2 = (object[])(pDataIN);
                object[] pDataOUT2;
                int pro = com.EjecutarSQL(pDataIN2, out pDataOUT2, out pStError);
                pDataOUT = pDataOUT2;
                return pro;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // If the replayed login fails, InicializaServer's COMException carrying the login
                // text is thrown instead of this one.
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
            catch (TimeoutException te)
            {
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + te.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #endregion
    }
}
