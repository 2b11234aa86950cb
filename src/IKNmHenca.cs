/*
 * Declares the contract, with a fixed interface GUID, that COM clients call for login, generic
 * requests, SQL execution, the server date, program paths and company assignment; KNmHenca
 * implements it by passing each call to the service channel.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Midas;

namespace KNmHencaBD
{
    [ComVisible(true)]
    [Guid("95D1533C-48DA-4CAF-94B3-4587222FFCD3")]
    public interface IKNmHenca
    {

        void Set_Appserver(string pStDireccion, string pStServicio);

        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);


        int Generic(object pDataIN, out object pDataOUT);

        System.DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua,
            out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
