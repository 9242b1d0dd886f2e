using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Documentos y seguimientos

        /// <summary>Carpeta local de los documentos de la autoescuela, "&lt;tabla&gt; &lt;id&gt;" por registro; vacía sin BBDD.</summary>
        public string DirDocs => HayBBDD ? Path.Combine(DirAppData, "Documentos", BBDD) : string.Empty;

        /// <summary>Tablas cuyos registros tienen documentos y seguimientos (los DocTabla de las pantallas).</summary>
        private static readonly string[] DocTablas = { "Clientes", "Usuarios", "Vehiculos", "Presupuestos", "Direcciones", "Secciones", "FraSeries", "Zonas", "Jefaturas",
            "PagoFormas", "Permisos", "ClienteTipos", "Conceptos", "GrupoClientes", "Arqueos", "Tarifas", "RelacionTipos", "SeccionAgrupaciones", "UsuarioPerfiles" };

        /// <summary>
        /// SELECT de Id, nombre (Alias) y _Activo de los registros de Tabla, con la clave y los campos de tabla40:
        /// nombre y apellidos, o la descripción, matrícula o código. Null si la tabla no está en tabla40.
        /// </summary>
        private string SqlRegistrosDocTabla(string Tabla, string Alias)
        {
            DataTable campos = SelectSystemTable(Tabla);
            if (campos.Rows.Count == 0) return null;
            string clave = campos.Rows[0]["TablaClave"].ToString();
            string pfx = clave.Substring(0, 3);
            HashSet<string> nombres = new HashSet<string>(campos.AsEnumerable().Select(r => r["TablaCampo"].ToString()), StringComparer.OrdinalIgnoreCase);
            List<string> partes = new[] { "Nombre", "Apellido1", "Apellido2" }.Select(s => pfx + s).Where(nombres.Contains).ToList();
            if (partes.Count == 0) partes.Add(new[] { "Descripcion", "Matricula", "Codigo", "Code" }.Select(s => pfx + s).FirstOrDefault(nombres.Contains) ?? clave);
            string activo = nombres.Contains(pfx + "Activo") ? pfx + "Activo" : nombres.Contains(pfx + "Baja") ? "CASE WHEN " + pfx + "Baja = 1 THEN 0 ELSE 1 END" : "1";
            return "SELECT " + clave + " AS Id, LTRIM(CONCAT(" + string.Join(", ' ', ", partes) + ", '')) AS " + Alias + ", CAST(" + activo + " AS int) AS _Activo FROM " + Tabla;
        }

        public Task<DataTable> getComboDocTablas()
        {
            DataTable dt = new DataTable("Combo");
            dt.Columns.Add("Value", typeof(string));
            dt.Columns.Add("Display", typeof(string));
            foreach (string t in DocTablas) dt.Rows.Add(t, t);
            return Task.FromResult(dt);
        }

        /// <summary>Nombre ("Seleccion") del registro seleccionado de DocTabla.</summary>
        public Task<DataTable> getDocTablas(string DocTabla)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@Id", IdSeleccionado);
                return db.SqlSelectDT("SELECT Seleccion FROM (" + SqlRegistrosDocTabla(string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla, "Seleccion") + ") R WHERE Id = @Id");
            });
        }

        /// <summary>Nombre ("_Nombre") del registro OrigenId, buscado en las tablas con seguimientos.</summary>
        public Task<DataTable> getDetSeguimientos(Guid OrigenId)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@Id", OrigenId);
                return db.SqlSelectDT("SELECT _Nombre FROM (" + string.Join(" UNION ALL ", DocTablas.Select(t => SqlRegistrosDocTabla(t, "_Nombre")).Where(s => s != null)) + ") R WHERE Id = @Id");
            });
        }

        /// <summary>Conceptos ya usados en los seguimientos de la tabla.</summary>
        public Task<DataTable> getSeguimientosConceptos(string DocTabla)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Tabla", DocTabla);
            return db.SqlSelectDTAsync("SELECT DISTINCT SegConcepto AS Value, SegConcepto AS Display FROM Seguimientos WHERE SegTabla = @Tabla AND ISNULL(SegConcepto, '') <> '' ORDER BY Display");
        }

        /// <summary>Seguimientos, los más recientes primero; con Avisos solo los que tienen la alarma vencida.</summary>
        public Task<DataTable> GetBusSeguimientos(bool Avisos)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Avisos", Avisos);
            return db.SqlSelectDTAsync("SELECT S.SegId, S.SegAlarma, S.SegConcepto, S.SegTabla, U._UsuIdentificador AS Usuario FROM Seguimientos AS S LEFT JOIN vistaUsuarios AS U ON U.UsuId = S.SegUsuId"
                + " WHERE @Avisos = 0 OR (S.SegAvisar = 1 AND S.SegAlarma <= GETDATE()) ORDER BY S.SegAlarma DESC");
        }

        /// <summary>
        /// Completa el Nombre de las carpetas (Id) de documentos de la tabla; quita las de registros que no existen
        /// o, con Activo 0 o 1, las que no tienen ese estado.
        /// </summary>
        public Task<DataTable> BusDocumentos(DataTable Dirs, int Activo, string Tabla)
        {
            return Task.Run(() =>
            {
                string sql = SqlRegistrosDocTabla(Tabla, "Nombre");
                DataTable registros = sql == null ? new DataTable() : CreateDbAccess(false).SqlSelectDT(sql);
                Dictionary<Guid, DataRow> porId = registros.AsEnumerable().ToDictionary(r => (Guid)r["Id"]);
                foreach (DataRow dr in Dirs.Select())
                {
                    if (porId.TryGetValue((Guid)dr["Id"], out DataRow reg) && (Activo < 0 || Convert.ToInt32(reg["_Activo"]) == Activo))
                        dr["Nombre"] = reg["Nombre"];
                    else
                        dr.Delete();
                }
                Dirs.AcceptChanges();
                return Dirs;
            });
        }

        #endregion

        #region Enviar

        /// <summary>
        /// Destinatarios de los alumnos (Prefijo "Cli") o usuarios ("Usu") de Ids ("'id', 'id'"): su Id, Display,
        /// Destinatario (móvil para SMS y WhatsApp, email si no), Activo y EsValido (sin calcular).
        /// </summary>
        public Task<DataTable> GetEnviar(string Prefijo, string Ids, TiposEnvio TipoEnvio)
        {
            return Task.Run(() =>
            {
                string pfx = Prefijo == "Usu" ? "Usu" : "Cli";
                string campo = TipoEnvio.ToString() == "SMS" || TipoEnvio.ToString() == "WhatsApp" ? "Telefono" : "Email";
                List<Guid> lista = (Ids ?? string.Empty).Split(',').Select(s => Guid.TryParse(s.Trim().Trim('\''), out Guid g) ? g : Guid.Empty).Where(g => g != Guid.Empty).Distinct().ToList();
                string sql = "SELECT " + pfx + "Id, _" + pfx + "Identificador AS Display, " + pfx + campo + " AS Destinatario, CAST(1 AS bit) AS Activo, CAST(NULL AS bit) AS EsValido FROM vista"
                    + (pfx == "Usu" ? "Usuarios" : "Clientes") + " WHERE " + pfx + "Id IN ({0}) ORDER BY Display";
                IDbAccess db = CreateDbAccess(false);
                DataTable dt = db.SqlSelectDT(string.Format(sql, "NULL"));
                for (int n = 0; n < lista.Count; n += 1000)
                {
                    List<Guid> bloque = lista.Skip(n).Take(1000).ToList();
                    for (int i = 0; i < bloque.Count; i++) db.AddParam("@Id" + i, bloque[i]);
                    dt.Merge(db.SqlSelectDT(string.Format(sql, string.Join(", ", bloque.Select((g, i) => "@Id" + i)))));
                }
                dt.DefaultView.Sort = "Display";
                return dt.DefaultView.ToTable();
            });
        }

        #endregion

        #region Impresion

        /// <summary>Profesor de prácticas del alumno; si no tiene (o con Defecto) el de su sección.</summary>
        public Guid GetUsuIdPractica(Guid CliId, bool Defecto = false)
        {
            return GetUsuIdAsignado(CliId, "CliUsuIdPractica", "SecUsuIdPractica", Defecto);
        }

        public void TrataDNIs(DataSet ds)
        {
            TrataDNIs(ds.Tables.Cast<DataTable>().ToArray());
        }

        public void TrataDNIs(params DataTable[] Tablas)
        {
            foreach (DataTable dt in Tablas) TrataDNIs(dt);
        }

        public Task<List<DataTable>> GetClienteDTReportes(Guid CliId)
        {
            return Task.Run(() => GetClienteDTReportesNoAsync(CliId, true, false));
        }

        /// <summary>Pagos del alumno seleccionado para el recibo, por fecha ("Fecha").</summary>
        public Task<DataTable> GetAlumnosReciboPago()
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", IdSeleccionado);
            return db.SqlSelectDTAsync("SELECT P.*, P.PagFecha AS Fecha, F.FPaNombre FROM Pagos P INNER JOIN vistaCargosPagos CP ON CP.PagId = P.PagId LEFT JOIN PagoFormas F ON F.FPaId = P.PagFPaId WHERE CP.MovCliId = @CliId ORDER BY P.PagFecha")
                .ContinueWith(t => { t.Result.TableName = "ReciboPago"; return t.Result; });
        }

        /// <summary>Alumnos de las relaciones del día Fecha en la jefatura (y sección si no es vacía), una columna por tipo de relación.</summary>
        public DataTable GetResumenRelacion(DateTime Fecha, Guid JptId, Guid SecId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Fecha", Fecha.Date);
            db.AddParam("@JptId", JptId);
            db.AddParam("@SecId", SecId);
            DataTable tipos = db.SqlSelectDT("SELECT ReTNombre, COUNT(ReCId) AS Num FROM RelacionClientes INNER JOIN RelacionAgrupaciones ON ReAId = ReCReAId INNER JOIN vistaRelaciones ON RelId = ReARelId"
                + " WHERE CONVERT(date, RelFechaIni) = @Fecha AND RelJptId = @JptId"
                + " AND (@SecId = '00000000-0000-0000-0000-000000000000' OR ReASecId = @SecId) GROUP BY ReTNombre");
            DataTable dt = new DataTable("ResumenRelacion");
            DataRow dr = dt.NewRow();
            dt.Rows.Add(dr);
            foreach (DataRow t in tipos.Rows)
            {
                dt.Columns.Add(t["ReTNombre"].ToString(), typeof(int));
                dr[t["ReTNombre"].ToString()] = Convert.ToInt32(t["Num"]);
            }
            if (!dt.Columns.Contains("CirReser")) dt.Columns.Add("CirReser", typeof(int));
            return dt;
        }

        /// <summary>Si el vehículo lo usan alumnos de otra agrupación (ReAId) de la misma relación.</summary>
        public async Task<bool> HayRelacionVehCompartido(Guid RelId, Guid ReAId, Guid VehId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@RelId", RelId);
            db.AddParam("@ReAId", ReAId);
            db.AddParam("@VehId", VehId);
            return (await db.SqlSelectDTAsync("SELECT TOP 1 ReCId FROM RelacionClientes INNER JOIN RelacionAgrupaciones ON ReAId = ReCReAId WHERE ReARelId = @RelId AND ReCReAId <> @ReAId AND ReCVehId = @VehId")).Rows.Count > 0;
        }

        /// <summary>Profesores activos de la zona con permiso A.</summary>
        public async Task<DataTable> getZonaUsuariosConA(Guid ZonId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@ZonId", ZonId);
            DataTable dt = await db.SqlSelectDTAsync("SELECT U.* FROM vistaUsuarios AS U INNER JOIN ZonaUsuarios AS ZU ON ZU.ZoUUsuId = U.UsuId INNER JOIN Permisos ON PerId = U.UsuPoseePerId"
                + " WHERE ZU.ZoUZonId = @ZonId AND U.UsuActivo = 1 AND PerAbreviatura IN ('A', 'A1', 'A2') ORDER BY U._UsuIdentificador");
            dt.TableName = "Profesores";
            TrataDNIs(dt);
            return dt;
        }

        /// <summary>Tipos de tasa activos (Value, Display) con las tasas sin usar de cada uno en la sección (Num).</summary>
        public Task<DataTable> getComboTasaTipos()
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@SecId", SecIdSeleccionada);
            return db.SqlSelectDTAsync("SELECT TTiCode AS Value, TTiDescEspa AS Display, (SELECT COUNT(*) FROM Tasas WHERE TasTCode = TTiCode AND ISNULL(Usada, 0) = 0"
                + " AND (TasSecId IS NULL OR TasSecId = @SecId)) AS Num FROM TasasTipos WHERE TTiActivo = 1 ORDER BY TTiCode");
        }

        /// <summary>Combo de tipos de tasa (_KEY, _VALUE) con la descripción entera.</summary>
        public Task<DataTable> getComboTasaTipos(bool Activo) => getComboTasaTipos(Activo, int.MaxValue);

        /// <summary>Tasas sin usar del tipo en la sección (Value TasId, Display), tras una fila 0 vacía de "ninguna".</summary>
        public async Task<DataTable> getComboTasa(string TaTCode)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@TaTCode", TaTCode);
            db.AddParam("@SecId", SecIdSeleccionada);
            DataTable dt = await db.SqlSelectDTAsync("SELECT TasId AS Value, TasNombre AS Display FROM Tasas WHERE TasTCode = @TaTCode AND ISNULL(Usada, 0) = 0"
                + " AND (TasSecId IS NULL OR TasSecId = @SecId) ORDER BY TasNombre");
            DataRow dr = dt.NewRow();
            dr["Display"] = string.Empty;
            dt.Rows.InsertAt(dr, 0);
            return dt;
        }

        public string TablaReportesPersonales => string.IsNullOrEmpty(BBDDAux) ? "ReportesPersonales" : BBDDAux + ".dbo.ReportesPersonales";

        public Task<DataTable> GetReportesPersonales(string GrupoReporte)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Grupo", GrupoReporte);
            return db.SqlSelectDTAsync("SELECT RPeId, RPeNombre, RPeDescripcion, RPeMd5 FROM " + TablaReportesPersonales + " WHERE RPeGrupo = @Grupo ORDER BY RPeNombre");
        }

        public async Task<byte[]> GetReportesPersonalesFichero(Guid RPeId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@RPeId", RPeId);
            DataTable dt = await db.SqlSelectDTAsync("SELECT RPeFichero FROM " + TablaReportesPersonales + " WHERE RPeId = @RPeId");
            return dt.Rows.Count == 0 ? null : dt.Rows[0]["RPeFichero"] as byte[];
        }

        public Task SetReportesPersonalesFichero(Guid RPeId, string Descripcion, byte[] Datos)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@RPeId", RPeId);
                db.AddParam("@Descripcion", Descripcion);
                db.AddParam("@Fichero", Datos, SqlDbType.VarBinary);
                db.AddParam("@Md5", DbBase.GetMD5(Datos));
                db.SqlExecNonQuery("UPDATE " + TablaReportesPersonales + " SET RPeDescripcion = @Descripcion, RPeFichero = @Fichero, RPeMd5 = @Md5 WHERE RPeId = @RPeId");
            });
        }

        public Task AddReportesPersonalesNombre(Guid RPeId, string GrupoReporte, string Nombre, byte[] Datos)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@RPeId", RPeId);
                db.AddParam("@RPeGrupo", GrupoReporte);
                db.AddParam("@RPeNombre", Nombre);
                db.AddParam("@RPeFichero", Datos, SqlDbType.VarBinary);
                db.AddParam("@RPeMd5", Datos == null ? (object)DBNull.Value : DbBase.GetMD5(Datos));
                db.SqlInsert(TablaReportesPersonales);
            });
        }

        public Task SetReportesPersonalesNombre(Guid RPeId, string Nombre)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@RPeId", RPeId);
                db.AddParam("@Nombre", Nombre);
                db.SqlExecNonQuery("UPDATE " + TablaReportesPersonales + " SET RPeNombre = @Nombre WHERE RPeId = @RPeId");
            });
        }

        #endregion
    }
}
