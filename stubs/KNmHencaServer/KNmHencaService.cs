// Stand-in for the application server's service: one object per connection (the session), its
// data in one SQLite file shared by all. Every provider is a table of that file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Data.Sqlite;
using KNmHencaBD.ServiceReference;

namespace KNmHencaServer
{
    public class KNmHencaService : IKNmHencaWCF
    {
        private readonly string connectionString;
        private string user;
        private object company;

        public KNmHencaService(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public static void CreateTables(string connectionString)
        {
            new KNmHencaService(connectionString).Execute(
                "CREATE TABLE IF NOT EXISTS SALIDAS (USUARIO TEXT, EMPRESA TEXT, PROGRAMA TEXT, FECHA TEXT);" +
                "CREATE TABLE IF NOT EXISTS RMT (USUARIO TEXT, VALOR TEXT)");
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (pDataIN != null && pDataIN.Length >= 2 && !string.IsNullOrEmpty(pDataIN[0] as string) && !string.IsNullOrEmpty(pDataIN[1] as string))
            {
                user = (string)pDataIN[0];
                pDataOUT = new object[] { user };
                pStError = "";
                return 1;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o clave invalidos";
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            CheckLogin();
            return DateTime.Now;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            CheckLogin();
            company = pDataIN[0];
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            CheckLogin();
            Execute("INSERT INTO SALIDAS VALUES (?1, ?2, ?3, ?4)", user, company, pStCodProg, DateTime.Now);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = new object[pArrPrograma.Length];
            for (int i = 0; i < pArrPrograma.Length; i++) pDataOUT[i] = "Programas/" + pArrPrograma[i] + ".exe";
        }

        public int GenerarRMT(object[] pDataIN)
        {
            CheckLogin();
            foreach (object value in pDataIN) Execute("INSERT INTO RMT VALUES (?1, ?2)", user, value);
            return pDataIN.Length;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = (object[])pDataIN.Clone();
            return pDataIN.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            CheckLogin();
            try
            {
                pDataOUT = Query((string)pDataIN[0], -1, pDataIN[1..]).ToArray<object>();
                pStError = "";
                return 1;
            }
            catch (SqliteException e)
            {
                pDataOUT = new object[0];
                pStError = e.Message;
                return 0;
            }
        }

        public object AS_GetProviderNames()
        {
            CheckLogin();
            List<string> names = new List<string>();
            foreach (object[] row in Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", -1)) names.Add((string)row[0]);
            return string.Join(",", names);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            CheckLogin();
            List<object[]> rows = Query(string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + Quote(ProviderName) : CommandText, Count, Params ?? new object[0]);
            RecsOut = rows.Count;
            return rows.ToArray<object>();
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            CheckLogin();
            List<object> errors = new List<object>();
            using (SqliteConnection con = Open())
            using (SqliteTransaction tx = con.BeginTransaction())
            {
                foreach (object[] row in (object[])Delta)
                {
                    string[] marks = new string[row.Length];
                    for (int i = 0; i < row.Length; i++) marks[i] = "?" + (i + 1);
                    try { Command(con, "INSERT INTO " + Quote(ProviderName) + " VALUES (" + string.Join(", ", marks) + ")", row).ExecuteNonQuery(); }
                    catch (SqliteException e) { errors.Add(e.Message); }
                }
                ErrorCount = errors.Count;
                if (MaxErrors == -1 || ErrorCount <= MaxErrors) tx.Commit();
            }
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            CheckLogin();
            return Columns(ProviderName);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            CheckLogin();
            List<object[]> rows = Query("SELECT * FROM " + Quote(ProviderName) + " WHERE " + Quote((string)Columns(ProviderName)[0]) + " = ?1", 1, Row);
            return rows.Count == 0 ? null : rows[0];
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            CheckLogin();
            return Data;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            CheckLogin();
            Execute(CommandText, Params as object[] ?? new[] { Params });
        }

        private void CheckLogin()
        {
            if (user == null) throw new FaultException("Sesion no iniciada");
        }

        private object[] Columns(string table)
        {
            using (SqliteConnection con = Open())
            using (SqliteDataReader reader = Command(con, "SELECT * FROM " + Quote(table) + " LIMIT 0").ExecuteReader())
            {
                object[] names = new object[reader.FieldCount];
                for (int i = 0; i < names.Length; i++) names[i] = reader.GetName(i);
                return names;
            }
        }

        /// <summary>
        /// The rows of sql, at most max of them (all for -1), each an object[] with NULL as null.
        /// </summary>
        private List<object[]> Query(string sql, int max, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (SqliteConnection con = Open())
            using (SqliteDataReader reader = Command(con, sql, values).ExecuteReader())
            {
                while ((max == -1 || rows.Count < max) && reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    for (int i = 0; i < row.Length; i++) if (row[i] is DBNull) row[i] = null;
                    rows.Add(row);
                }
            }
            return rows;
        }

        private void Execute(string sql, params object[] values)
        {
            using (SqliteConnection con = Open()) Command(con, sql, values).ExecuteNonQuery();
        }

        private SqliteConnection Open()
        {
            SqliteConnection con = new SqliteConnection(connectionString);
            con.Open();
            return con;
        }

        /// <summary>
        /// values are bound as ?1, ?2 ...
        /// </summary>
        private static SqliteCommand Command(SqliteConnection con, string sql, params object[] values)
        {
            SqliteCommand cmd = con.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("?" + (i + 1), values[i] ?? DBNull.Value);
            return cmd;
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
