using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dal;

namespace TorleLio {

  public partial class dbAccess {
    public async Task<DataSet> GetTasas(DateTime Desde, DateTime Hasta, bool SinUsar, bool Usada, object TaTCode, object SecId, object UsuId, string Obs, string NTasa) {
      await Task.Yield();
      IDbAccess Acceso = GetAccess(false);

      string strSQL = "select TasNumero as Numero, Obs, Fecha = CASE  WHEN Impresa = 1 THEN tasFecha WHEN Usada = 1 THEN FechaUso  WHEN TasPedida = 1 THEN (SELECT TaPCedFecha FROM TasasPedidas WHERE TaPCed = Lote) ELSE TasFecha END, Pedida = Case When TasPedida = 1 THEN (SELECT TaPCedFecha FROM TasasPedidas WHERE TaPCed = Lote) END, Usuario = CASE  WHEN Usada = 1 and SecId IS NULL THEN (SELECT Usuarios.UsuNombre FROM Usuarios WHERE Usuarios.UsuId = Tasas.UsuIdUso) WHEN Usada = 1 and SecId Is Not null THEN (SELECT Concat(SecNombre,' (',UsuarioNick,')') from Secciones Where SecId = Tasas.SecId) WHEN TasPedida = 1 THEN (SELECT UsuSucursal FROM TasasPedidas WHERE TaPCed = Lote) ELSE (SELECT Usuarios.UsuNombre FROM Usuarios WHERE Usuarios.UsuId = Tasas.UsuId) END, NTasa, UsuarioNick, UsuIdUso as UsuId from Tasas";
      string strDebug = "select Top 2000 TasNumero as Numero, Obs, Fecha = CASE  WHEN Impresa = 1 THEN tasFecha WHEN Usada = 1 THEN FechaUso  WHEN TasPedida = 1 THEN (SELECT TaPCedFecha FROM TasasPedidas WHERE TaPCed = Lote) ELSE TasFecha END, Pedida = Case When TasPedida = 1 THEN (SELECT TaPCedFecha FROM TasasPedidas WHERE TaPCed = Lote) END, Usuario = CASE  WHEN Usada = 1 and SecId IS NULL THEN (SELECT Usuarios.UsuNombre FROM Usuarios WHERE Usuarios.UsuId = Tasas.UsuIdUso) WHEN Usada = 1 and SecId Is Not null THEN (SELECT Concat(SecNombre,' (',UsuarioNick,')') from Secciones Where SecId = Tasas.SecId) WHEN TasPedida = 1 THEN (SELECT UsuSucursal FROM TasasPedidas WHERE TaPCed = Lote) ELSE (SELECT Usuarios.UsuNombre FROM Usuarios WHERE Usuarios.UsuId = Tasas.UsuId) END, NTasa, UsuarioNick, UsuIdUso as UsuId from Tasas";

      DataSet dsRet = new DataSet();
#if DEBUG
        Acceso.AddSql(strDebug);
        dsRet.Tables.Add(Acceso.SqlSelectDT());
        Acceso.Limpiar();
#endif
      strSQL = strSQL + " where";
      strSQL = strSQL + " TasNumero >= " + sqlFormatter.ToSql(1) + " and TasNumero<= " + sqlFormatter.ToSql(9999999999);
      string sqlParamFecha = Hasta != DateTime.MinValue ? " AND (@fecha@ >= '" + Desde.ToString("yyyyMMdd 00:00:00") + "' AND @fecha@ <= '" + Hasta.ToString("yyyyMMdd 23:59:59") + "' )" : " AND (@fecha@ >= '" + Desde.ToString("yyyyMMdd 00:00:00") + "' OR @fecha@ = CAST ('2007-12-31' as smalldatetime))";

      strSQL = strSQL + " AND ((TasPedida = 0 AND Usada = 0" + sqlParamFecha.Replace("@fecha@", "TasFecha") + ") OR (Usada = 1" + sqlParamFecha.Replace("@fecha@", "FechaUso") + "))";

      if (SinUsar == false && Usada == true) {
        strSQL = strSQL + " AND (Impresa = 0 AND Usada = 1)"; // Mostrar ya usadas
      }
      else if (SinUsar == true && Usada == false) {
        strSQL = strSQL + " AND (Usada = 0 AND Impresa = 0)"; // Mostrar sin usar y no pedidas
      }

      // Tipo
      if (TaTCode != DBNull.Value && TaTCode != null && NTasa != "NULL")
        strSQL = strSQL + " AND NTasa = " + sqlFormatter.ToSql(TaTCode);
      else {
        if ((bool)Acceso.SqlOneField("SELECT Restringir_Tasas_Tipo_10 FROM ParametrosGenerales")) {
          if (NTasa != "NULL") strSQL = strSQL + " AND NTasa = 10";
        }
      }

      // Seccion / Jornada
      if (SecId != DBNull.Value && SecId != null)
        strSQL = strSQL + " AND (SecId = " + sqlFormatter.ToSql(SecId) + " OR (Impresa = 0 AND JptId = (SELECT JptId FROM Secciones WHERE SecId = " + sqlFormatter.ToSql(SecId) + ")))";

      // Usuario y usado por usuario
      if (UsuId != DBNull.Value && UsuId != null)
        strSQL = strSQL + " AND (SecId is null AND ((UsuId = " + sqlFormatter.ToSql(UsuId) + " AND Usada = 0 ) OR (UsuIdUso = " + sqlFormatter.ToSql(UsuId) + " AND Usada = 1)))";

      if (Obs != null && Obs.Length != 0) {
        strSQL = strSQL + " AND ( CHARINDEX (UPPER(" + sqlFormatter.ToSql(Obs) + "),UPPER(Obs)) >0 )";
      }


      Acceso.AddSql(strSQL);
      dsRet.Tables.Add(Acceso.SqlSelectDT());

      return dsRet;
    }

    /// <summary>Listado de tasas: "Tasas" (con TasFUso, la fecha de uso), "Resumen" por tipo (NTasa) y "Total".
    /// El rango de fechas se aplica a la fecha de uso de las usadas; un filtro vacío no filtra.</summary>
    public Task<DataSet> GetTasasListado(DateTime Desde, DateTime Hasta, bool SinUsar, bool Usada, object TaTCode, object SecId, object UsuId, string Obs, string NTasa) {
      return Task.Run(() => {
        IDbAccess db = CreateDbAccess(false);
        string w = " FROM Tasas AS T WHERE 1 = 1";
        if (SinUsar && !Usada) w += " AND ISNULL(T.Usada, 0) = 0";
        if (Usada && !SinUsar) w += " AND T.Usada = 1";
        if (Usada) { w += " AND (ISNULL(T.Usada, 0) = 0 OR T.FechaUso >= @Desde AND T.FechaUso < @Hasta)"; db.AddParam("Desde", Desde.Date); db.AddParam("Hasta", Hasta.Date.AddDays(1)); }
        if (TaTCode != null && TaTCode != DBNull.Value && TaTCode.ToString().Length > 0) { w += " AND T.NTasa = @TaTCode"; db.AddParam("TaTCode", TaTCode); }
        if (SecId != null && SecId != DBNull.Value) { w += " AND (T.SecId = @SecId OR (T.Impresa = 0 AND T.JptId = (SELECT JptId FROM Secciones WHERE SecId = @SecId)))"; db.AddParam("SecId", SecId); }
        if (UsuId != null && UsuId != DBNull.Value) { w += " AND T.SecId IS NULL AND ((T.UsuId = @UsuId AND T.Usada = 0) OR (T.UsuIdUso = @UsuId AND T.Usada = 1))"; db.AddParam("UsuId", UsuId); }
        if (!string.IsNullOrEmpty(Obs)) { w += " AND T.Obs LIKE @Obs"; db.AddParam("Obs", "%" + Obs + "%"); }
        if (!string.IsNullOrEmpty(NTasa)) { w += " AND CAST(T.TasNumero AS nvarchar(20)) LIKE @NTasa"; db.AddParam("NTasa", "%" + NTasa + "%"); }
        DataSet ds = db.SqlSelectDS("SELECT T.*, T.FechaUso AS TasFUso" + w + " ORDER BY T.TasNumero;"
          + " SELECT T.NTasa, COUNT(*) AS Tasas" + w + " GROUP BY T.NTasa ORDER BY T.NTasa;"
          + " SELECT COUNT(*) AS Tasas" + w);
        string[] nombres = { "Tasas", "Resumen", "Total" };
        for (int i = 0; i < nombres.Length && i < ds.Tables.Count; i++)
          ds.Tables[i].TableName = nombres[i];
        return ds;
      });
    }

    public long[] GetTasasNumerosExistentes(long[] TasNumeros) {
      if (TasNumeros.Length == 0)
        return new long[] { };

      IDbAccess Acceso = GetAccess(false);
      List<long> Rdo;

      string sNums = string.Empty;
      foreach (long nTasa in TasNumeros)
        sqlFormatter.Concatena(ref sNums, nTasa.ToString(), ",", true, string.Empty);

      Acceso.AddSql("SELECT TasNumero FROM Tasas WHERE TasNumero IN (" + sNums + ")");

      Rdo = new List<long>();
      foreach (DataRow dr in Acceso.SqlSelectDT().Rows) {
        Rdo.Add((long)dr[0]);
      }

      return Rdo.ToArray();
    }

    public int SetUsoTasa(Guid TasId, object Fecha, object UsuId, object Uso) {
      IDbAccess Acceso = GetAccess(false);
      Acceso.AddParam("SecId", System.DBNull.Value);

      Acceso.SqlUpdate("RelacionClientes", "TasId = " + sqlFormatter.ToSql(TasId));

      Acceso.AddParam("FechaUso", Fecha);
      Acceso.AddParam("UsuIdUso", UsuId);
      Acceso.AddParam("Usada", Uso);
      return Acceso.SqlUpdate("Tasas", "TasId = " + sqlFormatter.ToSql(TasId));
    }
  }
}
