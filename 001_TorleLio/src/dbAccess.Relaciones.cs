using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dal;
using TorleLio.WS;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Relaciones, DGT, Diario e Historiales

        /// <summary>Conectado por servicio web SQL en modo servicio (lo activa el login).</summary>
        public bool ModoSqlWS;

        private const string RelPrfPredicado = "(UsuTeorica = 1 OR UsuPractica = 1)";

        private static bool RelHay(object Valor)
        {
            return Valor != null && Valor != DBNull.Value && !(Valor is Guid g && g == Guid.Empty) && !(Valor is string s && s.Length == 0);
        }

        /// <summary>Añade "AND Campo = @Campo" cuando hay valor; un filtro vacío no filtra.</summary>
        private static void RelFiltro(IDbAccess db, StringBuilder Sql, string Campo, object Valor)
        {
            if (!RelHay(Valor)) return;
            string p = "@" + Campo.Replace(".", "_");
            Sql.Append(" AND " + Campo + " = " + p);
            db.AddParam(p, Valor);
        }

        /// <summary>Desde DateTime.MinValue y Hasta DateTime.MaxValue no limitan.</summary>
        private static void RelRango(IDbAccess db, StringBuilder Sql, string Campo, DateTime Desde, DateTime Hasta)
        {
            if (Desde != DateTime.MinValue) { Sql.Append(" AND " + Campo + " >= @Desde"); db.AddParam("@Desde", Desde.Date); }
            if (Hasta.Date != DateTime.MaxValue.Date) { Sql.Append(" AND " + Campo + " < @Hasta"); db.AddParam("@Hasta", Hasta.Date.AddDays(1)); }
        }

        private static DataTable RelNombre(DataTable dt, string Nombre)
        {
            dt.TableName = Nombre;
            return dt;
        }

        /// <summary>Cada día de Ini a Fin, ambos incluidos; vacío si Fin es anterior a Ini.</summary>
        public IEnumerable<DateTime> CadaDia(DateTime Ini, DateTime Fin)
        {
            for (DateTime d = Ini.Date; d <= Fin.Date; d = d.AddDays(1)) yield return d;
        }

        #region Relaciones

        private string RelFiltroTipos(IDbAccess db, StringBuilder Sql, int PTiCode, object JptId)
        {
            Sql.Append(" AND RelReGId IN (SELECT ReGId FROM RelacionGrupos INNER JOIN RelacionTipos ON ReTId = ReGReTId WHERE ReTPTiCode = @PTiCode)");
            db.AddParam("@PTiCode", PTiCode);
            if (PTiCode == 1) RelFiltro(db, Sql, "RelJptId", JptId);
            return Sql.ToString();
        }

        public Task<DataTable> BusRelaciones(int PTiCode, object JptId, object ReTId, object ReGId, string Desde, string Hasta)
        {
            return Task.Run(() => BusRelacionesNoAsync(PTiCode, JptId, ReTId, ReGId, Desde, Hasta, null, null));
        }

        /// <summary>
        /// Secciones (o profesores si DepenPrf) con su agrupación en la relación: Activo indica que ya la tiene.
        /// Las que no la tienen traen ReARelId y ReASecId/ReAPrfUsuId rellenos para darla de alta.
        /// Las columnas de la agrupación van primero (ReAId, la clave con que se graba la tabla).
        /// </summary>
        public Task<DataTable> GetRelacionAgrupaciones(bool DepenPrf, Guid RelId)
        {
            return Task.Run(() => RelAgrupaciones(DepenPrf, RelId));
        }

        private DataTable RelAgrupaciones(bool DepenPrf, Guid RelId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@RelId", RelId);
            string sql = DepenPrf
                ? "SELECT A.*, U.UsuId AS Value, U._UsuIdentificador AS Display, CAST(CASE WHEN A.ReAId IS NULL THEN 0 ELSE 1 END AS bit) AS Activo FROM vistaUsuarios AS U"
                  + " LEFT OUTER JOIN RelacionAgrupaciones AS A ON A.ReAPrfUsuId = U.UsuId AND A.ReARelId = @RelId WHERE A.ReAId IS NOT NULL OR " + RelPrfPredicado
                : "SELECT A.*, S.SecId AS Value, S._SecIdentificador AS Display, CAST(CASE WHEN A.ReAId IS NULL THEN 0 ELSE 1 END AS bit) AS Activo FROM vistaSecciones AS S"
                  + " LEFT OUTER JOIN RelacionAgrupaciones AS A ON A.ReASecId = S.SecId AND A.ReARelId = @RelId";
            DataTable dt = db.SqlSelectDT(sql + " ORDER BY CASE WHEN A.ReAOrden IS NULL THEN 1 ELSE 0 END, A.ReAOrden, Display");
            foreach (DataColumn c in dt.Columns) c.ReadOnly = false;
            foreach (DataRow dr in dt.Rows)
            {
                if (dr["ReAId"] != DBNull.Value) continue;
                dr["ReARelId"] = RelId;
                dr[DepenPrf ? "ReAPrfUsuId" : "ReASecId"] = dr["Value"];
            }
            dt.AcceptChanges();
            return dt;
        }

        /// <summary>
        /// Fechas del listado de relaciones: las nReg últimas que empiezan en Fecha o antes y las nReg + 1 siguientes,
        /// en orden; _nRow (la primera columna) las numera, Value es RelId.
        /// </summary>
        public Task<DataTable> GetRelacionesFechas(int PTiCode, object JptId, DateTime Fecha, object ReTId, int nReg)
        {
            IDbAccess db = CreateDbAccess(false);
            StringBuilder w = new StringBuilder(" FROM vistaRelaciones WHERE ReTPTiCode = @PTiCode");
            db.AddParam("@PTiCode", PTiCode);
            if (PTiCode == 1) RelFiltro(db, w, "RelJptId", JptId);
            RelFiltro(db, w, "ReTId", ReTId);
            db.AddParam("@Fecha", Fecha);
            db.AddParam("@nReg", nReg);
            const string campos = " RelId, RelFechaIni, RelFechaFin, RelReGId AS ReGId, ReGNombre, RelId AS Value, CONVERT(nvarchar(10), RelFechaIni, 103) + ' ' + ReGNombre AS Display";
            return db.SqlSelectDTAsync("SELECT ROW_NUMBER() OVER (ORDER BY RelFechaIni) AS _nRow, RelId, RelFechaIni, RelFechaFin, ReGId, ReGNombre, Value, Display FROM ("
                + "SELECT * FROM (SELECT TOP (@nReg)" + campos + w + " AND RelFechaIni <= @Fecha ORDER BY RelFechaIni DESC) AS Antes UNION ALL "
                + "SELECT * FROM (SELECT TOP (@nReg + 1)" + campos + w + " AND RelFechaIni > @Fecha ORDER BY RelFechaIni) AS Despues) AS R ORDER BY _nRow");
        }

        /// <summary>Agrupaciones (profesores o, si no DepenPrf, secciones) de la relación: Value es ReAId y OrigenId el profesor o la sección.</summary>
        public Task<DataTable> GetRelacionAgrupacionesRelacion(bool DepenPrf, Guid RelId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@RelId", RelId);
            return db.SqlSelectDTAsync(DepenPrf
                ? "SELECT A.ReAId AS Value, U._UsuIdentificador AS Display, U._UsuIdentificador AS PrfNombreCompleto, A.ReAPrfUsuId AS OrigenId FROM RelacionAgrupaciones AS A INNER JOIN vistaUsuarios AS U ON U.UsuId = A.ReAPrfUsuId WHERE A.ReARelId = @RelId ORDER BY A.ReAOrden"
                : "SELECT A.ReAId AS Value, S._SecIdentificador AS Display, S._SecIdentificador AS PrfNombreCompleto, A.ReASecId AS OrigenId FROM RelacionAgrupaciones AS A INNER JOIN vistaSecciones AS S ON S.SecId = A.ReASecId WHERE A.ReARelId = @RelId ORDER BY A.ReAOrden");
        }

        public bool HayRelacionClientes(Guid ReAId)
        {
            return GetNumClientesNoAsync(ReAId) > 0;
        }

        public int GetNumClientesNoAsync(Guid ReAId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@ReAId", ReAId);
            return Convert.ToInt32(db.SqlOneField("SELECT COUNT(*) FROM RelacionClientes WHERE ReCReAId = @ReAId"));
        }

        /// <summary>Vehículo de acompañamiento ya usado en la agrupación (compartido), o DBNull.</summary>
        public async Task<object> GetRelacionClientesVehAcompanamiento(Guid ReAId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@ReAId", ReAId);
            DataTable dt = await db.SqlSelectDTAsync("SELECT TOP 1 ReCVehIdAux FROM RelacionClientes WHERE ReCReAId = @ReAId AND ReCVehIdAux IS NOT NULL ORDER BY ReCOrden");
            return dt.Rows.Count > 0 ? dt.Rows[0][0] : DBNull.Value;
        }

        /// <summary>Clases prácticas del alumno hasta la fecha de examen de la relación.</summary>
        public async Task<int> GetClasesRelacionCliente(Guid CliId, Guid RelId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", CliId);
            db.AddParam("@RelId", RelId);
            DataTable dt = await db.SqlSelectDTAsync("SELECT COUNT(*) FROM Clases WHERE ClaCliId = @CliId AND ClaFecha <= ISNULL((SELECT RelFechaFin FROM Relaciones WHERE RelId = @RelId), GETDATE())");
            return Convert.ToInt32(dt.Rows[0][0]);
        }

        public async Task<bool> EsReTNombre(Guid ReTId, string Nombre)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@ReTId", ReTId);
            db.AddParam("@Nombre", "%" + Nombre + "%");
            DataTable dt = await db.SqlSelectDTAsync("SELECT COUNT(*) FROM RelacionTipos WHERE ReTId = @ReTId AND ReTNombre LIKE @Nombre");
            return Convert.ToInt32(dt.Rows[0][0]) > 0;
        }

        /// <summary>Grupos del tipo; sin ConAUES quedan fuera los tres grupos que crea la importación de citas de la DGT.</summary>
        public Task<DataTable> GetComboRelacionGrupos(bool Activo, Guid ReTId, bool ConAUES)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@ReTId", ReTId);
            string sql = "SELECT ReGId AS Value, ReGNombre AS Display FROM RelacionGrupos WHERE ReGReTId = @ReTId" + (Activo ? " AND ReGActivo = 1" : string.Empty);
            if (!ConAUES)
            {
                sql += " AND ReGId NOT IN (@AUEST, @AUESD, @AUESC)";
                db.AddParam("@AUEST", ConstanteRelacionGruposAUESTeorico);
                db.AddParam("@AUESD", ConstanteRelacionGruposAUESDestreza);
                db.AddParam("@AUESC", ConstanteRelacionGruposAUESCirculacion);
            }
            return db.SqlSelectDTAsync(sql + " ORDER BY ReGOrden, ReGNombre");
        }

        public Task<DataTable> getComboRelacionTipos(bool Activo, int PTiCode, bool ConVacio = false)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@PTiCode", PTiCode);
            db.AddParam("@Vacio", Guid.Empty);
            string sql = "SELECT ReTId AS Value, ReTNombre AS Display, ReTId, ReTDepenPrf, ReTReRCode, ReTOrden FROM RelacionTipos WHERE ReTPTiCode = @PTiCode" + (Activo ? " AND ReTActivo = 1" : string.Empty);
            if (ConVacio) sql = "SELECT @Vacio AS Value, '' AS Display, @Vacio AS ReTId, CAST(0 AS bit) AS ReTDepenPrf, 0 AS ReTReRCode, -1 AS ReTOrden UNION ALL " + sql;
            return db.SqlSelectDTAsync(sql + " ORDER BY ReTOrden, Display");
        }

        public Task<DataTable> getComboJefaturas(bool Activo = false)
        {
            return CreateDbAccess(false).SqlSelectDTAsync("SELECT JptId AS Value, JptNombre AS Display FROM Jefaturas" + (Activo ? " WHERE JptActivo = 1" : string.Empty) + " ORDER BY JptNombre");
        }

        /// <summary>Clases del curso de la relación de un tipo (TEÓRICO, MANIOBRAS, CIRCULACIÓN).</summary>
        public Task<DataTable> getComboClases(bool ConVacio, Guid RelId, string Tipo)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@RelId", RelId);
            db.AddParam("@Tipo", Tipo);
            db.AddParam("@Vacio", Guid.Empty);
            string sql = "SELECT ReClId AS Value, ReClCodigo AS Display, ReClOrden FROM RelacionesClases WHERE ReClRelId = @RelId AND ReClT = @Tipo";
            if (ConVacio) sql = "SELECT @Vacio AS Value, '' AS Display, -1 AS ReClOrden UNION ALL " + sql;
            return db.SqlSelectDTAsync(sql + " ORDER BY ReClOrden");
        }

        /// <summary>Mueve el alumno de la relación a otra agrupación.</summary>
        public bool SetRelacionCliente(Guid ReCId, Guid ReAIdNueva)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@ReCId", ReCId);
            db.AddParam("@ReAId", ReAIdNueva);
            return db.SqlExecNonQuery("UPDATE RelacionClientes SET ReCReAId = @ReAId WHERE ReCId = @ReCId") > 0;
        }

        public int SqlExecNonQuery(string stSql)
        {
            return CreateDbAccess(false).SqlExecNonQuery(stSql);
        }

        /// <summary>Avisos de datos del alumno que faltan para la relación; en un alta DGT bloquean los marcados.</summary>
        public List<AlertaRelacion> GetAlertasRelacion(bool EsNuevo, DataRow drCli, DataRow drReT, DataRow drReC, DataRow drReA, DataRow drPer)
        {
            bool bloquea = EsNuevo && drPer != null;
            object[][] campos =
            {
                new object[] { "CliDni", "DNI", true },
                new object[] { "CliFNaci", "Fecha de nacimiento", true },
                new object[] { "CliNacionalidadPaiCode", "Nacionalidad", true },
                new object[] { "CliSexCode", "Sexo", false },
                new object[] { "CliCodPos", "Código postal", false },
            };
            return campos.Where(c => drCli.Table.Columns.Contains(c[0].ToString()) && IsEmptyValue(drCli, c))
                .Select(c => CreateAlert(bloquea, "Falta {0} del alumno", c)).ToList();
        }

        /// <summary>
        /// Divide el examen: una relación nueva, copia de RelId con la fecha de examen FechaFin, se lleva las agrupaciones marcadas
        /// (y con ellas sus alumnos). Devuelve las filas afectadas, 0 si no había agrupaciones que mover.
        /// </summary>
        public int DivExamen(DateTime FechaFin, Guid RelId, DataRow[] Agrupaciones, string Obs, string Codigo)
        {
            List<Guid> ids = AgrupacionesADividir(Agrupaciones);
            if (ids.Count == 0) return 0;
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@RelId", RelId);
            db.AddParam("@Nuevo", Guid.NewGuid());
            db.AddParam("@FechaFin", FechaFin);
            db.AddParam("@Obs", Obs ?? string.Empty);
            db.AddParam("@Codigo", Codigo ?? string.Empty);
            for (int i = 0; i < ids.Count; i++) db.AddParam("@ReA" + i, ids[i]);
            return db.SqlExecNonQuery("SET XACT_ABORT ON; BEGIN TRAN;"
                + " INSERT INTO Relaciones (RelId, RelReGId, RelJptId, RelFechaIni, RelFechaFin, RelObs, RelCodigo) SELECT @Nuevo, RelReGId, RelJptId, RelFechaIni, @FechaFin, @Obs, @Codigo FROM Relaciones WHERE RelId = @RelId;"
                + " UPDATE RelacionAgrupaciones SET ReARelId = @Nuevo WHERE ReARelId = @RelId AND ReAId IN (" + string.Join(", ", ids.Select((g, i) => "@ReA" + i)) + "); COMMIT;");
        }

        /// <summary>Ids de las agrupaciones marcadas (Activo) que ya existen, sin repetir.</summary>
        public static List<Guid> AgrupacionesADividir(IEnumerable<DataRow> Agrupaciones)
        {
            return Agrupaciones.Where(r => r["ReAId"] is Guid && (!r.Table.Columns.Contains("Activo") || true.Equals(r["Activo"])))
                .Select(r => (Guid)r["ReAId"]).Distinct().ToList();
        }

        /// <summary>
        /// Copia las relaciones (y sus agrupaciones) de la fecha de presentación Origen a Destino.
        /// -1 si Destino ya tiene relaciones, 0 si Origen no tiene; si no, las relaciones creadas.
        /// </summary>
        public int RelacionAltaMulti(int PTiCode, Guid JptId, DateTime Origen, DateTime Destino, DateTime? FechaFin, string Obs)
        {
            if (RelacionesEnFecha(PTiCode, JptId, Destino).Rows.Count > 0) return -1;
            int creadas = 0;
            foreach (DataRow dr in RelacionesEnFecha(PTiCode, JptId, Origen).Rows)
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@RelId", dr["RelId"]);
                db.AddParam("@Nuevo", Guid.NewGuid());
                db.AddParam("@Ini", Destino.Date);
                db.AddParam("@Fin", (object)FechaFin ?? DBNull.Value);
                db.AddParam("@Obs", Obs ?? string.Empty);
                db.SqlExecNonQuery("SET XACT_ABORT ON; BEGIN TRAN;"
                    + " INSERT INTO Relaciones (RelId, RelReGId, RelJptId, RelFechaIni, RelFechaFin, RelObs) SELECT @Nuevo, RelReGId, RelJptId, @Ini, @Fin, @Obs FROM Relaciones WHERE RelId = @RelId;"
                    + " INSERT INTO RelacionAgrupaciones (ReAId, ReARelId, ReASecId, ReAPrfUsuId, ReAOrden) SELECT NEWID(), @Nuevo, ReASecId, ReAPrfUsuId, ReAOrden FROM RelacionAgrupaciones WHERE ReARelId = @RelId; COMMIT;");
                creadas++;
            }
            return creadas;
        }

        /// <summary>Pone la fecha de examen y las observaciones a las relaciones de la fecha de presentación; devuelve cuántas.</summary>
        public int RelacionEditMulti(int PTiCode, Guid JptId, DateTime Fecha, DateTime? FechaFin, string Obs)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Fin", (object)FechaFin ?? DBNull.Value);
            db.AddParam("@Obs", Obs ?? string.Empty);
            db.AddParam("@Fecha", Fecha.Date);
            return db.SqlExecNonQuery(RelFiltroTipos(db, new StringBuilder("UPDATE Relaciones SET RelFechaFin = @Fin, RelObs = @Obs WHERE CAST(RelFechaIni AS date) = @Fecha"), PTiCode, JptId));
        }

        private DataTable RelacionesEnFecha(int PTiCode, Guid JptId, DateTime Fecha)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Fecha", Fecha.Date);
            return db.SqlSelectDT(RelFiltroTipos(db, new StringBuilder("SELECT RelId FROM Relaciones WHERE CAST(RelFechaIni AS date) = @Fecha"), PTiCode, JptId));
        }

        #endregion

        #region Impresión de relaciones

        private DataTable RelImp(string Nombre, string Sql, Guid RelId, Guid ReAId = default(Guid))
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@RelId", RelId);
            db.AddParam("@ReAId", ReAId);
            return RelNombre(db.SqlSelectDT(Sql), Nombre);
        }

        private const string RelImpClientes = " FROM RelacionClientes AS RC INNER JOIN RelacionAgrupaciones AS RA ON RA.ReAId = RC.ReCReAId";

        public DataTable GetSecRelacionNoAsync(Guid RelId, Guid ReAId)
        {
            return RelImp("SeccionesCompleto", "SELECT S.*, RA.ReAId, RA.ReAOrden FROM vistaSecciones AS S INNER JOIN RelacionAgrupaciones AS RA ON RA.ReASecId = S.SecId WHERE RA.ReARelId = @RelId AND (@ReAId = '00000000-0000-0000-0000-000000000000' OR RA.ReAId = @ReAId) ORDER BY RA.ReAOrden", RelId, ReAId);
        }

        public DataTable GetUsuRelacionNoAsync(Guid RelId, Guid ReAId)
        {
            return RelImp("UsuariosCompleto", "SELECT U.*, RA.ReAId, RA.ReAOrden FROM vistaUsuarios AS U INNER JOIN RelacionAgrupaciones AS RA ON RA.ReAPrfUsuId = U.UsuId WHERE RA.ReARelId = @RelId AND (@ReAId = '00000000-0000-0000-0000-000000000000' OR RA.ReAId = @ReAId) ORDER BY RA.ReAOrden", RelId, ReAId);
        }

        public DataTable GetRelacionAlumnosImpNoAsync(Guid RelId)
        {
            return RelImp("RelacionAlumnos", "SELECT C.*, RC.*, RA.ReAOrden" + RelImpClientes + " INNER JOIN vistaClientes AS C ON C.CliId = RC.ReCCliId WHERE RA.ReARelId = @RelId ORDER BY RA.ReAOrden, RC.ReCOrden", RelId);
        }

        public DataTable GetRelacionProfesoresImpNoAsync(Guid RelId)
        {
            return RelImp("RelacionProfesores", "SELECT DISTINCT U.*" + RelImpClientes + " INNER JOIN vistaUsuarios AS U ON U.UsuId = ISNULL(RC.ReCPrfUsuId, RA.ReAPrfUsuId) WHERE RA.ReARelId = @RelId", RelId);
        }

        public DataTable GetRelacionVehiculosImpNoAsync(Guid RelId)
        {
            return RelImp("RelacionVehiculos", "SELECT DISTINCT V.*" + RelImpClientes + " INNER JOIN vistaVehiculos AS V ON V.VehId = RC.ReCVehId WHERE RA.ReARelId = @RelId", RelId);
        }

        public DataTable GetRelacionVehiculosAuxImpNoAsync(Guid RelId)
        {
            return RelImp("RelacionVehiculosAux", "SELECT DISTINCT V.*" + RelImpClientes + " INNER JOIN vistaVehiculos AS V ON V.VehId = RC.ReCVehIdAux WHERE RA.ReARelId = @RelId", RelId);
        }

        public DataTable GetRelacionSolicitudesImpNoAsync(Guid RelId)
        {
            return RelImp("RelacionSolicitudes", "SELECT Ci.*, RC.ReCId, RC.ReCCliId FROM Citas AS Ci INNER JOIN RelacionClientes AS RC ON RC.ReCId = Ci.CitReCId INNER JOIN RelacionAgrupaciones AS RA ON RA.ReAId = RC.ReCReAId WHERE RA.ReARelId = @RelId", RelId);
        }

        public DataTable GetRelClasesImpNoAsync(Guid RelId)
        {
            return RelImp("RelacionClases", "SELECT * FROM RelacionesClases WHERE ReClRelId = @RelId ORDER BY ReClOrden", RelId);
        }

        /// <summary>Una fila por código de clase del curso (el informe hace una tabla "Clases" + código por fila).</summary>
        public DataTable GetRelClasesImpAgrupNoAsync(Guid RelId)
        {
            return RelImp("RelacionClasesAgrupadas", "SELECT ReClCodigo, MIN(ReClT) AS ReClT, MIN(ReClOrden) AS ReClOrden, SUM(ReClTTiempo) AS ReClTTiempo FROM RelacionesClases WHERE ReClRelId = @RelId GROUP BY ReClCodigo ORDER BY MIN(ReClOrden)", RelId);
        }

        public DataTable GetPrfRelacionClienteClasesNoAsync(Guid ReAId)
        {
            return RelImp("Profesores", "SELECT DISTINCT U.* FROM vistaUsuarios AS U INNER JOIN Clases AS Cl ON Cl.ClaPrfUsuId = U.UsuId INNER JOIN RelacionClientes AS RC ON RC.ReCCliId = Cl.ClaCliId WHERE RC.ReCReAId = @ReAId", Guid.Empty, ReAId);
        }

        public DataTable GetRelacionClientesPxP(Guid ReAId)
        {
            return RelImp("RelacionClientesPxP", "SELECT C.*, RC.*" + RelImpClientes + " INNER JOIN vistaClientes AS C ON C.CliId = RC.ReCCliId WHERE RC.ReCReAId = @ReAId ORDER BY RC.ReCOrden", Guid.Empty, ReAId);
        }

        public DataTable GetRelacionClasesPxP(Guid RelId)
        {
            return RelImp("RelacionClasesPxP", "SELECT * FROM RelacionesClases WHERE ReClRelId = @RelId ORDER BY ReClOrden", RelId);
        }

        public DataTable GetRelacionFormadoresPxP(Guid RelId)
        {
            return RelImp("Profesores", "SELECT DISTINCT U.*" + RelImpClientes + " INNER JOIN vistaUsuarios AS U ON U.UsuId = RC.ReCPrfUsuId WHERE RA.ReARelId = @RelId", RelId);
        }

        /// <summary>Líneas de la tarifa del alumno seleccionado, para la impresión PxP.</summary>
        public DataTable GetClienteTarifaLineasNoAsync(Guid CliId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", CliId);
            return RelNombre(db.SqlSelectDT("SELECT * FROM ClienteTarifaLineas WHERE CTLCliId = @CliId"), "ClienteTarifaLineas");
        }

        #endregion

        #region Citas de la DGT

        private const string CitSelect = "SELECT Ci.*, P.* FROM Citas AS Ci INNER JOIN CitasPeticion AS P ON P.CitPetId = Ci.CitCiPetId";

        /// <summary>Citas con examen fijado y aún por celebrar: se vuelven a consultar por si la DGT las ha cambiado.</summary>
        public Task<DataTable> GetCitasActualizar()
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Hoy", Ahora.Today);
            return db.SqlSelectDTAsync(CitSelect + " WHERE Ci.CitFechaExamen IS NOT NULL AND Ci.CitFechaExamen >= @Hoy ORDER BY Ci.CitFechaPeticionCita");
        }

        /// <summary>Citas tramitadas sin fecha de examen todavía.</summary>
        public Task<DataTable> GetCitasPteExamen()
        {
            return CreateDbAccess(false).SqlSelectDTAsync(CitSelect + " WHERE Ci.CitFechaExamen IS NULL ORDER BY P.CitPetFechaPeticionCita");
        }

        /// <summary>Guarda en la cita lo que devuelve la DGT; solo cuenta (1) si algo ha cambiado.</summary>
        public int UpdateCitasPteExamenNoAsync(DateTime FechaPeticion, citaciones Cit, Guid CitId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CitId", CitId);
            db.AddParam("@FechaPeticion", FechaPeticion);
            db.AddParam("@FechaExamen", Cit.fechaExamen == DateTime.MinValue ? (object)DBNull.Value : Cit.fechaExamen);
            string[] campos = { "CitHoraExamen", "CitAula", "CitCircuito", "CitExaminador", "CitDoiProfesor", "CitMatricula", "CitEstado" };
            string[] valores = { Cit.horaExamen, Cit.aula, Cit.circuito, Cit.examinador, Cit.doiProfesor, Cit.matricula, Cit.estado };
            StringBuilder set = new StringBuilder("CitFechaPeticionCita = @FechaPeticion, CitFechaExamen = @FechaExamen");
            StringBuilder cambio = new StringBuilder("ISNULL(CitFechaPeticionCita, 0) <> ISNULL(@FechaPeticion, 0) OR ISNULL(CitFechaExamen, 0) <> ISNULL(@FechaExamen, 0)");
            for (int i = 0; i < campos.Length; i++)
            {
                db.AddParam("@" + campos[i], (object)valores[i] ?? DBNull.Value);
                set.Append(", " + campos[i] + " = @" + campos[i]);
                cambio.Append(" OR ISNULL(" + campos[i] + ", '') <> ISNULL(@" + campos[i] + ", '')");
            }
            return db.SqlExecNonQuery("UPDATE Citas SET " + set + " WHERE CitId = @CitId AND (" + cambio + ")");
        }

        public int UpdateCitasCitReCObsNoAsync(Guid CitId, string Obs)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CitId", CitId);
            db.AddParam("@Obs", Obs ?? string.Empty);
            return db.SqlExecNonQuery("UPDATE Citas SET CitReCObs = @Obs WHERE CitId = @CitId");
        }

        /// <summary>Petición de citas existente para sección, tipo y fecha (y profesor y matrícula si se dan); Guid.Empty si no hay.</summary>
        public Guid GetPeticionCitaTra(string CodigoSecAutoescuela, string TipoCita, DateTime Fecha, string DoiProfesor = null, string Matricula = null)
        {
            IDbAccess db = CreateDbAccess(false);
            StringBuilder sql = new StringBuilder("SELECT TOP 1 CitPetId FROM CitasPeticion WHERE CitPetFechaPeticionCita = @Fecha");
            db.AddParam("@Fecha", Fecha);
            RelFiltro(db, sql, "CitPetCodigoSecAutoescuela", CodigoSecAutoescuela ?? string.Empty);
            RelFiltro(db, sql, "CitPetTipoCita", TipoCita ?? string.Empty);
            RelFiltro(db, sql, "CitPetDoiProfesor", DoiProfesor);
            RelFiltro(db, sql, "CitPetMatricula", Matricula);
            object id = db.SqlOneField(sql.ToString());
            return id is Guid g ? g : Guid.Empty;
        }

        /// <summary>Tipos y fechas (presentación y examen) de las citas con examen que aún no están en una relación.</summary>
        public DataTable GetRelacionesACrear()
        {
            return CreateDbAccess(false).SqlSelectDT("SELECT DISTINCT P.CitPetTipoCita, CAST(Ci.CitFechaPeticionCita AS date) AS RelFechaIni, CAST(Ci.CitFechaExamen AS date) AS RelFechaFin"
                + " FROM Citas AS Ci INNER JOIN CitasPeticion AS P ON P.CitPetId = Ci.CitCiPetId WHERE Ci.CitReCId IS NULL AND Ci.CitFechaExamen IS NOT NULL ORDER BY RelFechaIni, RelFechaFin");
        }

        /// <summary>
        /// Filas nuevas de RelacionClientes para las citas sin relación de esas fechas: cada columna X toma la CitX de la cita
        /// (al revés que el alta de la solicitud), más _CliSecId y _CitId para el reparto por agrupación.
        /// </summary>
        public DataTable GetRelacionesClienteACrear(DateTime FechaIni, DateTime FechaFin)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Ini", FechaIni.Date);
            db.AddParam("@Fin", FechaFin.Date);
            DataTable citas = db.SqlSelectDT("SELECT Ci.*, C.CliSecId AS _CliSecId FROM Citas AS Ci INNER JOIN Clientes AS C ON C.CliId = Ci.CitCliId"
                + " WHERE Ci.CitReCId IS NULL AND CAST(Ci.CitFechaPeticionCita AS date) = @Ini AND CAST(Ci.CitFechaExamen AS date) = @Fin");
            DataTable dt = CreateDbAccess(false).SqlSelectDT("SELECT TOP 0 * FROM RelacionClientes");
            dt.TableName = "RelacionClientes";
            dt.Columns.Add("_CliSecId", typeof(Guid));
            dt.Columns.Add("_CitId", typeof(Guid));
            int orden = 0;
            foreach (DataRow c in citas.Rows)
            {
                DataRow r = dt.NewRow();
                foreach (DataColumn col in dt.Columns)
                    if (citas.Columns.Contains("Cit" + col.ColumnName)) r[col] = c["Cit" + col.ColumnName];
                r["ReCId"] = Guid.NewGuid();
                r["ReCCliId"] = c["CitCliId"];
                r["ReCOrden"] = orden++;
                if (r["ReCUsuId"] == DBNull.Value) r["ReCUsuId"] = UsuIdSeleccionada;
                r["_CliSecId"] = c["_CliSecId"];
                r["_CitId"] = c["CitId"];
                dt.Rows.Add(r);
            }
            return dt;
        }

        /// <summary>Alta de la relación de la DGT (grupo AUES del tipo) para la jefatura y las fechas; devuelve su RelId.</summary>
        public Guid RelacionAltaAUES(Guid JptId, DateTime FechaIni, DateTime FechaFin, object ReGId)
        {
            Guid RelId = Guid.NewGuid();
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@RelId", RelId);
            db.AddParam("@JptId", JptId);
            db.AddParam("@ReGId", ReGId ?? DBNull.Value);
            db.AddParam("@Ini", FechaIni);
            db.AddParam("@Fin", FechaFin);
            db.SqlExecNonQuery("INSERT INTO Relaciones (RelId, RelJptId, RelReGId, RelFechaIni, RelFechaFin) VALUES (@RelId, @JptId, @ReGId, @Ini, @Fin)");
            return RelId;
        }

        public int SetCitasCitReCIdNoAsync(Guid CitId, Guid ReCId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CitId", CitId);
            db.AddParam("@ReCId", ReCId);
            return db.SqlExecNonQuery("UPDATE Citas SET CitReCId = @ReCId WHERE CitId = @CitId");
        }

        /// <summary>Borra las citas cuya fila de relación ya no existe y las peticiones que quedan sin citas.</summary>
        public int DeleteCitasObsoletas()
        {
            return CreateDbAccess(false).SqlExecNonQuery("DELETE FROM Citas WHERE CitReCId IS NOT NULL AND NOT EXISTS (SELECT 1 FROM RelacionClientes WHERE ReCId = Citas.CitReCId);"
                + " DELETE FROM CitasPeticion WHERE NOT EXISTS (SELECT 1 FROM Citas WHERE CitCiPetId = CitasPeticion.CitPetId)");
        }

        /// <summary>Borra las agrupaciones cuya relación ya no existe.</summary>
        public int DeleteAgrupacionesHuerfanas()
        {
            return CreateDbAccess(false).SqlExecNonQuery("DELETE FROM RelacionAgrupaciones WHERE NOT EXISTS (SELECT 1 FROM Relaciones WHERE RelId = RelacionAgrupaciones.ReARelId)");
        }

        #endregion

        #region Combos

        public Task<DataTable> getComboZonas(bool ConVacio = false)
        {
            return Task.Run(() => getComboZonasNoAsync(ConVacio));
        }

        public Task<DataTable> getComboZonaUsuarios(Guid ZonId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@ZonId", ZonId);
            return db.SqlSelectDTAsync("SELECT U.UsuId AS Value, U._UsuIdentificador AS Display FROM vistaUsuarios AS U INNER JOIN ZonaUsuarios AS ZU ON ZU.ZoUUsuId = U.UsuId WHERE ZU.ZoUZonId = @ZonId ORDER BY Display");
        }

        /// <summary>Secciones: Activo las de alta, Defecto primero la seleccionada, SoloUsuario las del usuario, SoloIndividuales sin agrupadas.</summary>
        public Task<DataTable> getComboSeccionesAsync(bool Activo = true, bool Defecto = false, bool SoloUsuario = false, bool SoloIndividuales = false)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@SecId", SecIdSeleccionada);
            db.AddParam("@UsuId", UsuIdSeleccionada);
            StringBuilder sql = new StringBuilder("SELECT SecId AS Value, _SecIdentificador AS Display, SecId, SecJptId, SecZonId FROM vistaSecciones WHERE 1 = 1");
            if (Activo) sql.Append(" AND SecActivo = 1");
            if (SoloUsuario) sql.Append(" AND (SecId IN (SELECT UsSSecId FROM UsuarioSecciones WHERE UsSUsuId = @UsuId) OR SecId = @SecId)");
            if (SoloIndividuales) sql.Append(" AND SecIdRel IS NULL");
            return db.SqlSelectDTAsync(sql + " ORDER BY " + (Defecto ? "CASE WHEN SecId = @SecId THEN 0 ELSE 1 END, " : string.Empty) + "Display");
        }

        /// <summary>Usuarios: profesores de teórica y/o práctica (licencia) si se piden, activos salvo inactivo, y de la sección seleccionada si SoloSeccion.</summary>
        public Task<DataTable> getComboUsuariosAsync(bool activos = true, bool profesores = false, bool licencia = false, bool inactivo = false, bool SoloSeccion = false, bool previo = false, bool instructores = false)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@SecId", SecIdSeleccionada);
            StringBuilder sql = new StringBuilder("SELECT UsuId AS Value, _UsuIdentificador AS Display, UsuId FROM vistaUsuarios WHERE 1 = 1");
            if (!inactivo) sql.Append(" AND UsuActivo = 1");
            if (profesores && licencia) sql.Append(" AND " + RelPrfPredicado);
            else if (profesores) sql.Append(" AND UsuTeorica = 1");
            else if (licencia) sql.Append(" AND UsuPractica = 1");
            if (SoloSeccion) sql.Append(" AND UsuSecId = @SecId");
            return db.SqlSelectDTAsync(sql + (activos ? " ORDER BY Display" : " ORDER BY UsuActivo DESC, Display"));
        }

        public Task<DataTable> getComboClaseEstados(bool Activo = true)
        {
            return CreateDbAccess(false).SqlSelectDTAsync("SELECT CEsCode AS Value, CEsNombre AS Display FROM ClaseEstados" + (Activo ? " WHERE CEsActivo = 1" : string.Empty) + " ORDER BY CEsCode");
        }

        /// <summary>Estados del alumno en la relación (ReCReECode) con el literal que muestra el resumen.</summary>
        public Task<DataTable> getComboRelacionEstados()
        {
            return CreateDbAccess(false).SqlSelectDTAsync("SELECT ReECode AS Value, ReENombre AS Display FROM RelacionEstados ORDER BY ReECode");
        }

        public Task<DataTable> getComboRelacionTExp()
        {
            return CreateDbAccess(false).SqlSelectDTAsync("SELECT RTECode AS Value, RTENombre AS Display FROM RelacionTExp ORDER BY RTECode");
        }

        public Task<DataTable> getComboResultadoPeticionPrivilegios()
        {
            return CreateDbAccess(false).SqlSelectDTAsync("SELECT DISTINCT PPrResultado AS Value, PPrResultado AS Display FROM PeticionPrivilegios WHERE PPrResultado IS NOT NULL ORDER BY Display");
        }

        /// <summary>Tablas con auditoría del usuario en el periodo.</summary>
        public Task<DataTable> getComboTablas(object UsuId, DateTime Desde, DateTime Hasta)
        {
            IDbAccess db = CreateDbAccess(false);
            StringBuilder sql = new StringBuilder("SELECT DISTINCT A.AudTableName AS Value, A.AudTableName AS Display FROM Auditoria AS A INNER JOIN Login AS L ON L.LogId = A.AudLogId WHERE 1 = 1");
            RelRango(db, sql, "A.AudUpdateDate", Desde, Hasta);
            RelFiltro(db, sql, "L.LogUsuId", UsuId);
            return db.SqlSelectDTAsync(sql + " ORDER BY Display");
        }

        #endregion

        #region Historiales

        public Task<DataTable> GetBusSMS(DateTime Desde, DateTime Hasta, Guid UsuId, Guid SecId)
        {
            return BaseWS.WS.getBusSMSAsync(BBDD, Desde, Hasta, UsuId, SecId);
        }

        public Task<DataTable> HisChat(DateTime Desde, DateTime Hasta, object UsuId, bool ChatComun, bool ChatUsuario)
        {
            IDbAccess db = CreateDbAccess(false);
            StringBuilder sql = new StringBuilder("SELECT C.*, U._UsuIdentificador AS _Usuario FROM Chat AS C LEFT OUTER JOIN vistaUsuarios AS U ON U.UsuId = C.ChaUsuId WHERE 1 = 1");
            RelRango(db, sql, "C.ChaFecha", Desde, Hasta);
            if (ChatComun != ChatUsuario) sql.Append(ChatComun ? " AND C.ChaDesUsuId IS NULL" : " AND C.ChaDesUsuId IS NOT NULL");
            if (RelHay(UsuId))
            {
                sql.Append(" AND (C.ChaUsuId = @UsuId OR C.ChaDesUsuId = @UsuId)");
                db.AddParam("@UsuId", UsuId);
            }
            return db.SqlSelectDTAsync(sql + " ORDER BY C.ChaFecha");
        }

        /// <summary>Fichajes de alumnos (ClientesRegistros) y usuarios (UsuariosRegistros) del periodo; la sección es la del alumno o el usuario.</summary>
        public Task<DataTable> HisControlHorario(DateTime Desde, DateTime Hasta, bool Entrada, bool Salida, object SecId, bool Alumno, bool Usuario)
        {
            IDbAccess db = CreateDbAccess(false);
            StringBuilder sql = new StringBuilder("SELECT * FROM (SELECT R.ClRCliId AS CliId, CAST(NULL AS uniqueidentifier) AS UsuId, C._CliIdentificador AS Nombre, C.CliSecId AS SecId, R.ClRFAlta AS Fecha, R.ClREntrada AS Entrada, R.ClROrigen AS Origen"
                + " FROM ClientesRegistros AS R INNER JOIN vistaClientes AS C ON C.CliId = R.ClRCliId UNION ALL SELECT CAST(NULL AS uniqueidentifier), R.UsRUsuId, U._UsuIdentificador, U.UsuSecId, R.UsRFAlta, R.UsREntrada, R.UsROrigen"
                + " FROM UsuariosRegistros AS R INNER JOIN vistaUsuarios AS U ON U.UsuId = R.UsRUsuId) AS H WHERE 1 = 1");
            RelRango(db, sql, "H.Fecha", Desde, Hasta);
            RelFiltro(db, sql, "H.SecId", SecId);
            if (Entrada != Salida) sql.Append(" AND H.Entrada = " + (Entrada ? "1" : "0"));
            if (Alumno != Usuario) sql.Append(Alumno ? " AND H.CliId IS NOT NULL" : " AND H.UsuId IS NOT NULL");
            return db.SqlSelectDTAsync(sql + " ORDER BY H.Fecha");
        }

        /// <summary>Sesiones del periodo con sus minutos; con operación o tabla, solo las que tienen esa auditoría.</summary>
        public Task<DataTable> HisLogin(DateTime Desde, DateTime Hasta, object SecId, object UsuId, object OpeId, object TabId)
        {
            IDbAccess db = CreateDbAccess(false);
            StringBuilder sql = new StringBuilder("SELECT L.*, U._UsuIdentificador AS _Usuario, DATEDIFF(minute, L.LogFAlta, L.LogFActividad) AS Minutos FROM Login AS L LEFT OUTER JOIN vistaUsuarios AS U ON U.UsuId = L.LogUsuId WHERE 1 = 1");
            RelRango(db, sql, "L.LogFAlta", Desde, Hasta);
            RelFiltro(db, sql, "L.LogSecId", SecId);
            RelFiltro(db, sql, "L.LogUsuId", UsuId);
            if (RelHay(OpeId) || RelHay(TabId))
            {
                StringBuilder aud = new StringBuilder(" AND EXISTS (SELECT 1 FROM Auditoria AS A WHERE A.AudLogId = L.LogId");
                RelFiltro(db, aud, "A.AudType", OpeId);
                RelFiltro(db, aud, "A.AudTableName", TabId);
                sql.Append(aud + ")");
            }
            return db.SqlSelectDTAsync(sql + " ORDER BY L.LogFAlta DESC");
        }

        public Task<DataTable> getAuditoria(Guid LogId, object OpeId, object TabId)
        {
            IDbAccess db = CreateDbAccess(false);
            StringBuilder sql = new StringBuilder("SELECT * FROM Auditoria WHERE AudLogId = @LogId");
            db.AddParam("@LogId", LogId);
            RelFiltro(db, sql, "AudType", OpeId);
            RelFiltro(db, sql, "AudTableName", TabId);
            return db.SqlSelectDTAsync(sql + " ORDER BY AudUpdateDate");
        }

        public Task<DataTable> getAuditoriaDetalle(Guid AudPrimaryKeyValue, DateTime AudUpdateDate)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Pk", AudPrimaryKeyValue);
            db.AddParam("@Fecha", AudUpdateDate);
            return db.SqlSelectDTAsync("SELECT AudFieldName, AudOldValue, AudNewValue, AudType, AudUpdateDate FROM Auditoria WHERE AudPrimaryKeyValue = @Pk AND AudUpdateDate = @Fecha ORDER BY AudFieldName");
        }

        /// <summary>Movimientos del periodo; EEs es la lista de estados marcados ("0,1,...") y TipoOrden 0 estado, 1 fecha, 2 concepto, 3 alumno, 4 usuario.</summary>
        public Task<DataTable> HisMovimientos(DateTime Desde, DateTime Hasta, object PerId, object ConId, object SecId, object TipId, object TarId, object GruId, object ZonId, string EEs, object UsuId, int TipoOrden)
        {
            IDbAccess db = CreateDbAccess(false);
            StringBuilder sql = new StringBuilder("SELECT M.MovCliId AS CliId, M.*, M.MovEEs AS _MovEsCode, Co.ConOrden, 1 AS Numero, C._CliIdentificador, C.CliPerId, C.CliTipId, C.CliTarId, C.CliSecId FROM vistaMovimientos AS M INNER JOIN vistaClientes AS C ON C.CliId = M.MovCliId"
                + " LEFT OUTER JOIN Conceptos AS Co ON Co.ConId = M.MovConId WHERE 1 = 1");
            RelRango(db, sql, "M.MovFecha", Desde, Hasta);
            RelFiltro(db, sql, "C.CliPerId", PerId);
            RelFiltro(db, sql, "M.MovConId", ConId);
            RelFiltro(db, sql, "M.MovSecId", SecId);
            RelFiltro(db, sql, "C.CliTipId", TipId);
            RelFiltro(db, sql, "C.CliTarId", TarId);
            RelFiltro(db, sql, "C.CliGruId", GruId);
            RelFiltro(db, sql, "C.CliZonId", ZonId);
            RelFiltro(db, sql, "M.MovUsuId", UsuId);
            RelEnLista(db, sql, "M.MovEEs", EEs);
            string[] orden = { "M.MovEEs, M.MovFecha, M.MovConcepto", "M.MovFecha, M.MovEEs, M.MovConcepto", "M.MovConcepto, M.MovEEs, M.MovFecha", "C._CliIdentificador, M.MovEEs, M.MovFecha", "M.MovUsuId, M.MovEEs, M.MovFecha" };
            return db.SqlSelectDTAsync(sql + " ORDER BY " + orden[Math.Max(0, Math.Min(TipoOrden, orden.Length - 1))]);
        }

        /// <summary>"AND Campo IN (@p0, @p1...)" con los valores de la lista separada por comas; lista vacía no filtra.</summary>
        private static void RelEnLista(IDbAccess db, StringBuilder Sql, string Campo, string Lista)
        {
            string[] v = (Lista ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (v.Length == 0) return;
            string p = "@" + Campo.Replace(".", "_");
            Sql.Append(" AND " + Campo + " IN (" + string.Join(", ", v.Select((x, i) => p + i)) + ")");
            for (int i = 0; i < v.Length; i++) db.AddParam(p + i, v[i].Trim());
        }

        public Task<DataTable> HisPeticionPrivilegios(DateTime Desde, DateTime Hasta, object Resultado, object UsuId, object DesUsuId)
        {
            IDbAccess db = CreateDbAccess(false);
            StringBuilder sql = new StringBuilder("SELECT * FROM PeticionPrivilegios WHERE 1 = 1");
            RelRango(db, sql, "PPrFecha", Desde, Hasta);
            RelFiltro(db, sql, "PPrResultado", Resultado);
            RelFiltro(db, sql, "PPrUsuId", UsuId);
            RelFiltro(db, sql, "PPrDesUsuId", DesUsuId);
            return db.SqlSelectDTAsync(sql + " ORDER BY PPrFecha DESC");
        }

        public Task<DataTable> HisPresupuestoImpresos(DateTime Desde, DateTime Hasta, object SecId, object UsuId, object TipId, object PerId, object TarId)
        {
            IDbAccess db = CreateDbAccess(false);
            StringBuilder sql = new StringBuilder("SELECT P.*, T.TipPTiCode FROM PresupuestoImpresos AS P LEFT OUTER JOIN ClienteTipos AS T ON T.TipId = P.PrITipId WHERE 1 = 1");
            RelRango(db, sql, "P.PrIFecha", Desde, Hasta);
            RelFiltro(db, sql, "P.PrISecId", SecId);
            RelFiltro(db, sql, "P.PrIUsuId", UsuId);
            RelFiltro(db, sql, "P.PrITipId", TipId);
            RelFiltro(db, sql, "P.PrIPerId", PerId);
            RelFiltro(db, sql, "P.PrITarId", TarId);
            return db.SqlSelectDTAsync(sql + " ORDER BY P.PrIFecha DESC");
        }

        /// <summary>Operadores del filtro de expedientes: solo los del combo de la pantalla, con el valor como parámetro.</summary>
        private static void RelOperador(IDbAccess db, StringBuilder Sql, string Campo, object Oper, object Valor)
        {
            string[] validos = { "=", "<>", ">", ">=", "<", "<=" };
            string op = Convert.ToString(Oper)?.Replace("'{0}'", string.Empty).Trim();
            if (!RelHay(Valor) || !validos.Contains(op)) return;
            Sql.Append(" AND " + Campo + " " + op + " @" + Campo.Replace(".", "_"));
            db.AddParam("@" + Campo.Replace(".", "_"), Valor);
        }

        /// <summary>
        /// Alumnos en relaciones del periodo (por fecha de presentación o de examen) con Numero por fila;
        /// agrupado (1 profesor/sección y periodo, 2 días y profesor/sección, 3 alumnos y periodo, 4 días y alumnos) suma Numero.
        /// </summary>
        public Task<DataTable> HisRelacion(string TipFec, DateTime Desde, DateTime Hasta, object SecId, object SecIdRel, object GruId, object UsuId, object ZonId, object PrfUsuId,
            object TarId, object TipId, object JptId, object PerId, object PTiCode, object ReTId, string Estados, int TipoAgrupado, object Oper1, object ReCNExp, object Oper2,
            object ReCCExp, object Oper3, object ReCNCExa, object ReCRTECode)
        {
            IDbAccess db = CreateDbAccess(false);
            string fecha = TipFec == "RelFechaFin" ? "R.RelFechaFin" : "R.RelFechaIni";
            StringBuilder where = new StringBuilder(" WHERE 1 = 1");
            RelRango(db, where, fecha, Desde, Hasta);
            RelFiltro(db, where, "RA.ReASecId", SecId);
            RelFiltro(db, where, "S.SecIdRel", SecIdRel);
            RelFiltro(db, where, "C.CliGruId", GruId);
            RelFiltro(db, where, "RC.ReCUsuId", UsuId);
            RelFiltro(db, where, "S.SecZonId", ZonId);
            RelFiltro(db, where, "RA.ReAPrfUsuId", PrfUsuId);
            RelFiltro(db, where, "C.CliTarId", TarId);
            RelFiltro(db, where, "C.CliTipId", TipId);
            RelFiltro(db, where, "R.RelJptId", JptId);
            RelFiltro(db, where, "C.CliPerId", PerId);
            RelFiltro(db, where, "R.ReTPTiCode", PTiCode);
            RelFiltro(db, where, "R.ReTId", ReTId);
            RelFiltro(db, where, "RC.ReCRTECode", ReCRTECode);
            RelOperador(db, where, "RC.ReCNExp", Oper1, ReCNExp);
            RelOperador(db, where, "RC.ReCCExp", Oper2, ReCCExp);
            RelOperador(db, where, "RC.ReCNCExa", Oper3, ReCNCExa);
            string[] estados = (Estados ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> cond = new List<string>();
            for (int i = 0; i < estados.Length; i++)
            {
                if (estados[i] == "R") { cond.Add("RC.ReCEsRva = 1"); continue; }
                cond.Add("RC.ReCReECode = @Est" + i);
                db.AddParam("@Est" + i, Convert.ToInt32(estados[i]));
            }
            if (cond.Count > 0) where.Append(" AND (" + string.Join(" OR ", cond) + ")");
            string from = " FROM RelacionClientes AS RC INNER JOIN RelacionAgrupaciones AS RA ON RA.ReAId = RC.ReCReAId INNER JOIN vistaRelaciones AS R ON R.RelId = RA.ReARelId"
                + " INNER JOIN vistaClientes AS C ON C.CliId = RC.ReCCliId INNER JOIN Permisos AS P ON P.PerId = C.CliPerId LEFT OUTER JOIN vistaSecciones AS S ON S.SecId = RA.ReASecId"
                + " LEFT OUTER JOIN vistaUsuarios AS Prf ON Prf.UsuId = RA.ReAPrfUsuId";
            string clave = "RC.ReCReECode, C.CliPerId, R.ReTId, P.PerOrden, R.ReTOrden, P.PerNombre, R.ReTNombre";
            string prfSec = "ISNULL(Prf._UsuIdentificador, S._SecIdentificador)", dia = "CAST(" + fecha + " AS date)";
            string[] grupos = { null, "RA.ReASecId, RA.ReAPrfUsuId, " + prfSec, "RA.ReASecId, RA.ReAPrfUsuId, " + prfSec + ", " + dia, "RC.ReCCliId, C._CliIdentificador", "RC.ReCCliId, C._CliIdentificador, " + dia };
            string sinCli = "CAST(NULL AS uniqueidentifier) AS CliId, RA.ReASecId, RA.ReAPrfUsuId, " + prfSec + " AS _ProfesorSeccion";
            string[] campos = { null, sinCli, sinCli + ", " + dia + " AS RelFechaFin", "RC.ReCCliId AS CliId, C._CliIdentificador", "RC.ReCCliId AS CliId, C._CliIdentificador, " + dia + " AS RelFechaFin" };
            string grupo = TipoAgrupado > 0 && TipoAgrupado < grupos.Length ? grupos[TipoAgrupado] : null;
            string sql = grupo == null
                ? "SELECT RC.ReCCliId AS CliId, RC.*, R.RelFechaIni, R.RelFechaFin, R.ReTId, R.ReTNombre, R.ReTOrden, C._CliIdentificador, C.CliPerId, P.PerOrden, P.PerNombre, " + prfSec + " AS _ProfesorSeccion,"
                  + " U._UsuIdentificador AS _Usuario, Ta.TasNumero, Ci.*, 1 AS Numero" + from + " LEFT OUTER JOIN vistaUsuarios AS U ON U.UsuId = RC.ReCUsuId LEFT OUTER JOIN Tasas AS Ta ON Ta.TasId = RC.ReCTasId"
                  + " LEFT OUTER JOIN Citas AS Ci ON Ci.CitReCId = RC.ReCId" + where + " ORDER BY " + fecha + ", C._CliIdentificador"
                : "SELECT " + campos[TipoAgrupado] + ", " + clave + ", COUNT(*) AS Numero, CAST(MAX(CAST(RC.ReCEsRva AS int)) AS bit) AS ReCEsRva" + from + where
                  + " GROUP BY " + clave + ", " + grupo + " ORDER BY " + grupo;
            return db.SqlSelectDTAsync(sql);
        }

        #endregion

        #endregion
    
        /// <summary>Da de alta en Tasas los números que aún no están, con la fecha de hoy; devuelve cuántos.</summary>
        public int ImportaTasas(IEnumerable<string> Numeros)
        {
            int altas = 0;
            foreach (string numero in Numeros)
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@TasId", Guid.NewGuid());
                db.AddParam("@TasNumero", numero);
                db.AddParam("@TasFecha", Ahora.Today);
                db.AddParam("@UsuId", UsuIdSeleccionada);
                altas += Math.Max(0, db.SqlExecNonQuery("INSERT INTO Tasas (TasId, TasNumero, TasFecha, UsuId) SELECT @TasId, @TasNumero, @TasFecha, @UsuId WHERE NOT EXISTS (SELECT 1 FROM Tasas WHERE TasNumero = @TasNumero)"));
            }
            return altas;
        }
    }
}
