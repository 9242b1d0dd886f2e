using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Alumnos: sección, AUES y datos del alumno

        private Guid secProCodeSecId = Guid.Empty;
        private int secProCode;

        /// <summary>Provincia de la sección seleccionada; se relee al cambiar de sección.</summary>
        public int SecProCode
        {
            get
            {
                if (secProCodeSecId != SecIdSeleccionada)
                {
                    object o = GetCampoNoAsync("Secciones", "SecProCode", SecIdSeleccionada);
                    secProCode = o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
                    secProCodeSecId = SecIdSeleccionada;
                }
                return secProCode;
            }
            set { secProCode = value; secProCodeSecId = SecIdSeleccionada; }
        }

        /// <summary>La sección seleccionada salda automáticamente los cargos con el dinero a cuenta.</summary>
        public bool SecSaldAut
        {
            get
            {
                object o = GetCampoNoAsync("Secciones", "SecSaldAut", SecIdSeleccionada);
                return o != null && o != DBNull.Value && Convert.ToBoolean(o);
            }
        }

        public Task<DataRow> SeccionSeleccionada()
        {
            return Task.Run(() => getTableNoAsync("Secciones", SecIdSeleccionada).Rows[0]);
        }

        public int PTiCodeSeleccionado => GetPTiCodeClienteNoAsync(IdSeleccionado);

        public bool CheckAUES(Guid SecId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@SecId", SecId);
            return Convert.ToInt32(db.SqlOneField("SELECT COUNT(*) FROM Secciones WHERE SecId = @SecId AND ISNULL(SecCodSecAUES, '') <> ''")) > 0;
        }

        public bool CheckCP(string CodPos)
        {
            if (!int.TryParse(CodPos, out int cp)) return false;
            return GetPobMunCodPosNoAsync(cp).Rows.Count > 0;
        }

        public Task<DataTable> GetListaCodPos(string Nombre, int ProCode)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@Nombre", "%" + Nombre + "%");
                db.AddParam("@ProCode", ProCode);
                return db.SqlSelectDT("SELECT PblCodPos AS PobCodPos, PblNombre AS PobNombre FROM Poblaciones WHERE PblNombre LIKE @Nombre"
                    + " AND (@ProCode = 0 OR PblCodPos / 1000 = @ProCode) ORDER BY PblNombre");
            });
        }

        /// <summary>Provincias; con CodigoTexto el valor es el código de dos cifras del código postal ("28").</summary>
        public Task<DataTable> getComboProvincias(bool Activo, bool CodigoTexto)
        {
            return Task.Run(() => CreateDbAccess(false).SqlSelectDT("SELECT " + (CodigoTexto ? "RIGHT('0' + CONVERT(varchar(2), ProCode), 2)" : "ProCode")
                + " AS Value, ProNombre AS Display FROM Provincias" + (Activo ? " WHERE ProActivo = 1" : string.Empty) + " ORDER BY ProNombre"));
        }

        /// <summary>Anota la consulta del alumno seleccionado donde la lee HisClienteConsultado (tipo de entidad 0).</summary>
        public void SetClienteConsultado()
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", IdSeleccionado);
            db.AddParam("@SecId", SecIdSeleccionada);
            db.AddParam("@UsuId", UsuIdSeleccionada);
            db.AddParam("@Fecha", Ahora.Now);
            db.SqlExecNonQuery("INSERT INTO CajasxEmpleadoslGrupos (CArqId, CArqdFxOperacion, Entidad, SecId, UsuId, CArqdTipoEntidad) VALUES (NEWID(), @Fecha, @CliId, @SecId, @UsuId, 0)");
        }

        public void SetRecMedico(Guid CliId, string CodigoCentro, string Restricciones)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", CliId);
            db.AddParam("@Centro", CodigoCentro);
            db.AddParam("@Restricciones", Restricciones);
            db.SqlExecNonQuery("UPDATE Clientes SET CliRecMedCentro = @Centro, CliRecMedRestricciones = @Restricciones WHERE CliId = @CliId");
        }

        public Guid GetUsuIdTeorica(Guid CliId, bool DeSeccion = false)
        {
            return GetUsuIdAsignado(CliId, "CliUsuIdTeorica", "SecUsuIdTeorica", DeSeccion);
        }

        public Guid GetUsuIdDirector(Guid CliId)
        {
            return GetUsuIdAsignado(CliId, "CliUsuIdDirector", "SecUsuIdDirector", false);
        }

        /// <summary>Profesor del alumno; si no tiene (o con DeSeccion) el de su sección.</summary>
        private Guid GetUsuIdAsignado(Guid CliId, string CampoCliente, string CampoSeccion, bool DeSeccion)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", CliId);
            object o = db.SqlOneField("SELECT " + (DeSeccion ? string.Empty : "ISNULL(C." + CampoCliente + ", ") + "S." + CampoSeccion + (DeSeccion ? string.Empty : ")")
                + " FROM Clientes C LEFT JOIN Secciones S ON S.SecId = C.CliSecId WHERE C.CliId = @CliId");
            return o is Guid g ? g : Guid.Empty;
        }

        public Task<DataTable> getListBoxPermisosTuAutoescuela(Guid PerId)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@PerId", PerId);
                DataTable dt = db.SqlSelectDT("SELECT P.*, T.id_permiso AS _id_permiso, T.id_permiso_padre AS _id_permiso_padre, T.orden AS _orden, T.estado AS _estado, T.nombre AS _nombre"
                    + " FROM PermisosTuAutoescuela P INNER JOIN TuAutoescuelaPermisos T ON T.id_permiso = P.PTuTuACode WHERE P.PTuPerId = @PerId");
                dt.TableName = "PermisosTuAutoescuela";
                return dt;
            });
        }

        /// <summary>Permisos de la plataforma; Activo marca los de la lista del alumno (ids separados por comas).</summary>
        public Task<DataTable> getListBoxPermisosTuAutoescuela(string Permisos)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@Permisos", "," + (Permisos ?? string.Empty).Replace(" ", string.Empty) + ",");
                return db.SqlSelectDT("SELECT T.*, CONVERT(bit, CASE WHEN @Permisos LIKE '%,' + CONVERT(varchar(10), T.id_permiso) + ',%' THEN 1 ELSE 0 END) AS Activo FROM TuAutoescuelaPermisos T");
            });
        }

        #endregion

        #region Alumnos: listados, registros y combos

        /// <summary>Value es LPrFiltro: "filtro#tipo#permiso#sección#tarifa#grupo#activo#orden", como lo parte CampoFiltro.</summary>
        public DataTable getListadosPredefinidos(bool Activo)
        {
            return CreateDbAccess(false).SqlSelectDT("SELECT LPrFiltro AS Value, LPrNombre AS Display, LPrId FROM ListadosPredefinidos" + (Activo ? " WHERE Activo = 1" : string.Empty) + " ORDER BY LPrNombre");
        }

        public DataTable getComboSecciones(bool Activo, bool Defecto, bool ConVacio)
        {
            string sql = "SELECT SecId AS Value, SecNombre AS Display, CONVERT(bit, SecDefecto) AS Defecto FROM Secciones" + (Activo ? " WHERE SecActivo = 1" : string.Empty);
            if (!Defecto) sql = sql.Replace("CONVERT(bit, SecDefecto)", "CONVERT(bit, 0)");
            if (ConVacio) sql = "SELECT CONVERT(uniqueidentifier, NULL) AS Value, '' AS Display, CONVERT(bit, 0) AS Defecto UNION ALL " + sql;
            return CreateDbAccess(false).SqlSelectDT(sql + " ORDER BY Display");
        }

        public DataTable getComboUsuarios(bool Director, bool Teorica, bool Practica, bool Activo)
        {
            string filtro = (Director ? " OR UsuDirector = 1" : string.Empty) + (Teorica ? " OR UsuTeorica = 1" : string.Empty) + (Practica ? " OR UsuPractica = 1" : string.Empty);
            return CreateDbAccess(false).SqlSelectDT("SELECT UsuId AS Value, UsuNombre AS Display FROM Usuarios WHERE (1 = 0" + filtro + ")"
                + (Activo ? " AND UsuActivo = 1" : string.Empty) + " ORDER BY UsuNombre");
        }

        public Task<DataTable> getComboIdiomasAUES(bool Activo, string PerNombre, int ProCode)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@PerNombre", PerNombre ?? string.Empty);
                db.AddParam("@ProCode", ProCode);
                return db.SqlSelectDT("SELECT IdiCodeAUES AS Value, IdiNombre AS Display FROM Fijas.Idiomas WHERE ISNULL(IdiCodeAUES, '') <> ''"
                    + (Activo ? " AND IdiActivo = 1" : string.Empty)
                    + " AND (IdiPermisos IS NULL OR IdiPermisos LIKE '%' + @PerNombre + '%') AND (IdiProCode IS NULL OR IdiProCode = @ProCode) ORDER BY IdiNombre");
            });
        }

        public Task<DataTable> getTipoDocumentoAUES(bool Activo)
        {
            return Task.Run(() => CreateDbAccess(false).SqlSelectDT("SELECT TDoCodeAUES AS Value, TDoNombre AS Display FROM TiposDocumentoAUES" + (Activo ? " WHERE TDoActivo = 1" : string.Empty) + " ORDER BY TDoNombre"));
        }

        public Task<DataTable> getComboEjercicioTipos(bool Activo)
        {
            return Task.Run(() => CreateDbAccess(false).SqlSelectDT("SELECT ETiId AS Value, ETiNombre AS Display FROM EjerciciosTipos" + (Activo ? " WHERE Activo = 1" : string.Empty) + " ORDER BY ETiNombre"));
        }

        public Task<DataTable> getComboZonasEjercicios(bool Activo)
        {
            return Task.Run(() => CreateDbAccess(false).SqlSelectDT("SELECT ZoEId AS Value, ZoENombre AS Display FROM ZonasEjercicios" + (Activo ? " WHERE Activo = 1" : string.Empty) + " ORDER BY ZoENombre"));
        }

        /// <summary>Fichajes de Tabla (ClientesRegistros, UsuariosRegistros: columnas ClRCliId, ClRFAlta, ClREntrada...).</summary>
        public Task<DataTable> getRegistros(DateTime Desde, DateTime Hasta, bool Entrada, bool Salida, string Tabla, Guid Id)
        {
            return Task.Run(() =>
            {
                string p = Tabla.Substring(0, 2) + "R";
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@Id", Id);
                db.AddParam("@Desde", Desde.Date);
                db.AddParam("@Hasta", Hasta.Date.AddDays(1));
                string tipo = Entrada == Salida ? (Entrada ? string.Empty : " AND 1 = 0") : " AND " + p + "Entrada = " + (Entrada ? "1" : "0");
                return db.SqlSelectDT("SELECT * FROM [" + Tabla + "] WHERE " + p + Tabla.Substring(0, 3) + "Id = @Id AND " + p + "FAlta >= @Desde AND " + p + "FAlta < @Hasta" + tipo + " ORDER BY " + p + "FAlta DESC");
            });
        }

        #endregion

        #region Alumnos: clases, ejercicios, disponibilidad y espera

        private Task<DataTable> SelectCliente(string Sql, Guid Id, string Nombre = null)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@Id", Id);
                DataTable dt = db.SqlSelectDT(Sql);
                if (Nombre != null) dt.TableName = Nombre;
                return dt;
            });
        }

        public Task<DataTable> GetClienteClases(Guid CliId)
        {
            return SelectCliente("SELECT C.*, Co.ConNombre, (SELECT AVG(EjeEvaluacion) FROM Ejercicios WHERE EjeClaId = C.ClaId) AS _ClaEjeEvaluacion,"
                + " (SELECT MIN(EjeEEsCode) FROM Ejercicios WHERE EjeClaId = C.ClaId) AS _ClaEjeEEsCode"
                + " FROM Clases C LEFT JOIN Conceptos Co ON Co.ConId = C.ClaConId WHERE C.ClaCliId = @Id ORDER BY C.ClaFecha", CliId, "Clases");
        }

        public Task<DataTable> GetClienteClasesResumen(Guid CliId)
        {
            return SelectCliente("SELECT Co.ConNombre, C.ClaCEsCode, COUNT(*) AS Clases FROM Clases C LEFT JOIN Conceptos Co ON Co.ConId = C.ClaConId"
                + " WHERE C.ClaCliId = @Id GROUP BY Co.ConNombre, C.ClaCEsCode ORDER BY Co.ConNombre, C.ClaCEsCode", CliId, "Resumen");
        }

        public Task<DataTable> GetClienteEjerciciosResumen(Guid CliId)
        {
            return SelectCliente("SELECT E.EjeZoENombre, COUNT(*) AS Ejercicios, AVG(E.EjeEvaluacion) AS EjeEvaluacion, SUM(E.EjeFaltasL) AS EjeFaltasL, SUM(E.EjeFaltasD) AS EjeFaltasD, SUM(E.EjeFaltasE) AS EjeFaltasE"
                + " FROM Ejercicios E INNER JOIN Clases C ON C.ClaId = E.EjeClaId WHERE C.ClaCliId = @Id GROUP BY E.EjeZoENombre ORDER BY E.EjeZoENombre", CliId);
        }

        public Task<DataTable> GetClienteEjerciciosResumenTotal(Guid CliId)
        {
            return SelectCliente("SELECT COUNT(*) AS Ejercicios, AVG(E.EjeEvaluacion) AS EjeEvaluacion, SUM(E.EjeFaltasL) AS EjeFaltasL, SUM(E.EjeFaltasD) AS EjeFaltasD, SUM(E.EjeFaltasE) AS EjeFaltasE"
                + " FROM Ejercicios E INNER JOIN Clases C ON C.ClaId = E.EjeClaId WHERE C.ClaCliId = @Id", CliId);
        }

        public Task<DataTable> GetClaseEjercicios(Guid ClaId)
        {
            return SelectCliente("SELECT * FROM Ejercicios WHERE EjeClaId = @Id ORDER BY EjeOrden", ClaId, "Ejercicios");
        }

        public Task<DataTable> GetClaseEjerciciosTotal(Guid ClaId)
        {
            return SelectCliente("SELECT COUNT(*) AS Ejercicios, MIN(EjeEEsCode) AS EjeEEsCodeTot, AVG(EjeEvaluacion) AS EjeEvaluacionTot, SUM(EjeFaltasL) AS EjeFaltasL, SUM(EjeFaltasD) AS EjeFaltasD, SUM(EjeFaltasE) AS EjeFaltasE"
                + " FROM Ejercicios WHERE EjeClaId = @Id", ClaId);
        }

        public int SetClaseEstado(Guid ClaId, int CEsCode)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@ClaId", ClaId);
            db.AddParam("@CEsCode", CEsCode);
            return db.SqlExecNonQuery("UPDATE Clases SET ClaCEsCode = @CEsCode WHERE ClaId = @ClaId");
        }

        public Task<DataTable> GetClienteDisponibilidad(Guid CliId)
        {
            return SelectCliente("SELECT D.*, Co.ConNombre, STUFF((SELECT ', ' + U.UsuNombre FROM DisponibilidadUsuarios DU INNER JOIN Usuarios U ON U.UsuId = DU.DUsUsuId"
                + " WHERE DU.DUsDisId = D.DisId AND DU.DUsActivo = 1 ORDER BY U.UsuNombre FOR XML PATH('')), 1, 2, '') AS Usuarios FROM Disponibilidades D LEFT JOIN Conceptos Co ON Co.ConId = D.DisConId WHERE D.DisCliId = @Id ORDER BY D.DisFInicio, D.DisHInicio", CliId, "Disponibilidades");
        }

        /// <summary>
        /// Profesores para la lista de la disponibilidad DisId, una fila de DisponibilidadUsuarios por profesor (la clave
        /// primero, para grabarla con setDataSet); DUsActivo (lo que enlaza el CheckBox de DisponibilidadDet) marca los asignados.
        /// </summary>
        public Task<DataTable> getListBoxDisponibilidadUsuarios(Guid DisId)
        {
            return SelectCliente("SELECT ISNULL(D.DUsId, NEWID()) AS DUsId, @Id AS DUsDisId, U.UsuId AS DUsUsuId, CONVERT(bit, ISNULL(D.DUsActivo, 0)) AS DUsActivo, U.UsuNombre AS Name"
                + " FROM Usuarios U LEFT JOIN DisponibilidadUsuarios D ON D.DUsUsuId = U.UsuId AND D.DUsDisId = @Id WHERE U.UsuPractica = 1 AND U.UsuActivo = 1 ORDER BY U.UsuNombre", DisId, "DisponibilidadUsuarios");
        }

        /// <summary>La lista de espera entera, en su orden: la pantalla busca en ella la fila del alumno CliId.</summary>
        public Task<DataTable> GetClienteEspera(Guid CliId)
        {
            return SelectCliente("SELECT E.*, Z.ZonNombre, U.UsuNombre FROM Espera E"
                + " LEFT JOIN Zonas Z ON Z.ZonId = E.EspZonId LEFT JOIN Usuarios U ON U.UsuId = E.EspUsuId ORDER BY E.EspOrden", CliId, "Espera");
        }

        public object GetClienteZona(Guid CliId)
        {
            return GetCampoNoAsync("Clientes", "CliZonId", CliId) ?? DBNull.Value;
        }

        #endregion

        #region Alumnos: tarifa del alumno

        /// <summary>Opciones (TarifaOpciones) de la tarifa TarId, en su orden: la clave es el TaOId que leen las líneas de tarifa y de presupuesto.</summary>
        public Task<DataTable> getComboOpcionesTarifa(Guid TarId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@TarId", TarId);
            return db.SqlSelectDTAsync("SELECT TaOId AS _KEY, TaONombre AS _VALUE FROM TarifaOpciones WHERE TaOTarId = @TarId ORDER BY TaOOrden");
        }

        /// <summary>Líneas de tarifa del alumno, o las de la opción TaOId de la tarifa TarId si se da.</summary>
        public Task<DataTable> GetClienteTarifaLineas(Guid CliId, Guid TarId, Guid TaOId, bool PuedePersonalizar)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@CliId", CliId);
                db.AddParam("@TarId", TarId);
                db.AddParam("@TaOId", TaOId);
                db.AddParam("@Personalizable", PuedePersonalizar);
                DataTable dt = db.SqlSelectDT(TarId == Guid.Empty
                    ? "SELECT L.*, L.CTLImporte * L.CTLUnidades AS Total, CONVERT(bit, @Personalizable) AS Personalizable FROM ClienteTarifaLineas L WHERE L.CTLCliId = @CliId ORDER BY L.CTLTaCCode"
                    : "SELECT NEWID() AS CTLId, @CliId AS CTLCliId, T.ConId AS CTLConId, T.TaCCode AS CTLTaCCode, T.TaCImporte AS CTLImporte, T.TaCUnidades AS CTLUnidades, T.TaCNCExa AS CTLNCExa,"
                    + " T.TaCImporte * T.TaCUnidades AS Total, CONVERT(bit, @Personalizable) AS Personalizable FROM" + SqlTarifaOpcionLineas + " ORDER BY T.TaCCode");
                dt.TableName = "ClienteTarifaLineas";
                return dt;
            });
        }

        /// <summary>Borra las líneas de tarifa del alumno; con Reasignar también sus cargos de tarifa sin facturar ni arquear.</summary>
        public bool DelClienteTarifaLineas(Guid CliId, bool Reasignar)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", CliId);
            int n = 0;
            if (Reasignar)
                n = db.SqlExecNonQuery("DELETE FROM Cargos WHERE CarCliId = @CliId AND CarTarId IS NOT NULL AND CarFraId IS NULL AND CarArqId IS NULL");
            return db.SqlExecNonQuery("DELETE FROM ClienteTarifaLineas WHERE CTLCliId = @CliId") + n > 0;
        }

        public string SetClienteTarifa(Guid TarId, Guid TaOId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", IdSeleccionado);
            db.AddParam("@TarId", TarId);
            db.AddParam("@TaOId", TaOId);
            return db.SqlExecNonQuery("UPDATE Clientes SET CliTarId = @TarId, CliTaOId = @TaOId, CliTarifaOpcion = (SELECT TaONombre FROM TarifaOpciones WHERE TaOId = @TaOId) WHERE CliId = @CliId") == 1
                ? string.Empty : "No se ha podido asignar la tarifa al alumno";
        }

        /// <summary>Busca la opción de la tarifa por su nombre y la guarda en el alumno seleccionado.</summary>
        public Guid UpdateTaOIdByNombre(Guid TarId, string Nombre)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@TarId", TarId);
            db.AddParam("@Nombre", Nombre);
            db.AddParam("@CliId", IdSeleccionado);
            object o = db.SqlOneField("SELECT TOP 1 TaOId FROM TarifaOpciones WHERE TaOTarId = @TarId AND TaONombre = @Nombre");
            if (!(o is Guid TaOId)) return Guid.Empty;
            db.AddParam("@TaOId", TaOId);
            db.SqlExecNonQuery("UPDATE Clientes SET CliTaOId = @TaOId WHERE CliId = @CliId");
            return TaOId;
        }

        public Task<bool> NeedUpdateTarifa(Guid CliId, Guid TarId, Guid TaOId)
        {
            return Task.Run(() => NeedUpdateTarifaNoAsync(CliId, TarId, TaOId));
        }

        /// <summary>
        /// Líneas (TarifaLineas) de la tarifa @TarId marcadas para la opción @TaOId (TarifaLinOpc), como las guarda el detalle
        /// de líneas de tarifa, con los nombres que leen las líneas del alumno y del presupuesto.
        /// </summary>
        private const string SqlTarifaOpcionLineas = " (SELECT TL.TaLConId AS ConId, TL.TaLTaCCode AS TaCCode, TL.TaLImporte AS TaCImporte, TL.TaLUnidades AS TaCUnidades, TL.TaLNCExa AS TaCNCExa"
            + " FROM TarifaLineas TL INNER JOIN TarifaLinOpc TLO ON TLO.TLOTaLId = TL.TaLId WHERE TL.TaLTarId = @TarId AND TLO.TLOTaOId = @TaOId AND TLO.TLOActivo = 1) T";

        private const string SqlTarifaLineasNuevas = " FROM" + SqlTarifaOpcionLineas + " WHERE"
            + " NOT EXISTS (SELECT 1 FROM ClienteTarifaLineas L WHERE L.CTLCliId = @CliId AND L.CTLTaCCode = T.TaCCode)";

        /// <summary>La opción de tarifa tiene conceptos que el alumno aún no tiene en sus líneas.</summary>
        public Task<bool> IsUpdateTarifa(Guid CliId, Guid TarId, Guid TaOId)
        {
            return Task.Run(() => Convert.ToInt32(TarifaAcceso(CliId, TarId, TaOId).SqlOneField("SELECT COUNT(*)" + SqlTarifaLineasNuevas)) > 0);
        }

        public Task<int> UpdateClienteTarifaLineas(Guid CliId, Guid TarId, Guid TaOId)
        {
            return Task.Run(() => TarifaAcceso(CliId, TarId, TaOId).SqlExecNonQuery("INSERT INTO ClienteTarifaLineas (CTLId, CTLCliId, CTLConId, CTLTaCCode, CTLImporte, CTLUnidades, CTLNCExa)"
                + " SELECT NEWID(), @CliId, T.ConId, T.TaCCode, T.TaCImporte, T.TaCUnidades, T.TaCNCExa" + SqlTarifaLineasNuevas));
        }

        private IDbAccess TarifaAcceso(Guid CliId, Guid TarId, Guid TaOId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", CliId);
            db.AddParam("@TarId", TarId);
            db.AddParam("@TaOId", TaOId);
            return db;
        }

        /// <summary>Lleva el precio de las líneas de tarifa a los cargos de tarifa del alumno sin facturar ni arquear.</summary>
        public int UpdateCargosFromClienteTarifaLineas(Guid CliId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", CliId);
            string cargos = " FROM Movimientos M INNER JOIN Cargos C ON C.CarMovId = M.MovId"
                + " INNER JOIN ClienteTarifaLineas L ON L.CTLCliId = C.CarCliId AND L.CTLConId = M.MovConId"
                + " WHERE C.CarCliId = @CliId AND C.CarTarId IS NOT NULL AND C.CarFraId IS NULL AND C.CarArqId IS NULL";
            return db.SqlExecNonQuery("UPDATE M SET MovPrecio = L.CTLImporte" + cargos + "; UPDATE C SET CarImporte = L.CTLImporte" + cargos);
        }

        public bool HayPagos(Guid CliId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", CliId);
            return Convert.ToInt32(db.SqlOneField("SELECT COUNT(*) FROM vistaCargosPagos WHERE MovCliId = @CliId AND PagId IS NOT NULL AND Activo = 1")) > 0;
        }

        public bool HayCargosArqFra(Guid CliId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", CliId);
            return Convert.ToInt32(db.SqlOneField("SELECT COUNT(*) FROM Cargos WHERE CarCliId = @CliId AND CarTarId IS NOT NULL AND (CarFraId IS NOT NULL OR CarArqId IS NOT NULL)")) > 0;
        }

        #endregion

        #region Alumnos: ficha económica (cargos, pagos y dinero a cuenta)

        private Guid conIdACuenta = Guid.Empty;

        /// <summary>Concepto de los movimientos de dinero a cuenta.</summary>
        public Guid ConIdACuenta
        {
            get
            {
                if (conIdACuenta == Guid.Empty && CreateDbAccess(false).SqlOneField("SELECT TOP 1 ConId FROM Conceptos WHERE ConACuenta = 1") is Guid g)
                    conIdACuenta = g;
                return conIdACuenta;
            }
        }

        /// <summary>Movimientos del alumno seleccionado con su saldo (pagos menos cargos).</summary>
        public Task<DataTable> GetAlumnosMovimientos()
        {
            return Task.Run(async () =>
            {
                DataTable dt = await SelectCliente("SELECT * FROM vistaMovimientos WHERE MovCliId = @Id ORDER BY Fecha", IdSeleccionado, "vistaMovimientos");
                dt.Columns.Add(new DataColumn("Selected", typeof(bool)) { DefaultValue = false });
                return dt;
            });
        }

        public Task<DataTable> GetAlumnosCargosPagosMovimiento(Guid MovId)
        {
            return SelectCliente("SELECT * FROM vistaCargosPagos WHERE MovId = @Id ORDER BY Fecha", MovId, "CargosPagos");
        }

        public Task<DataTable> GetAlumnosCargosPagosCliente(Guid CliId)
        {
            return SelectCliente("SELECT * FROM vistaCargosPagos WHERE MovCliId = @Id ORDER BY Fecha", CliId, "CargosPagos");
        }

        public Task<DataTable> GetAlumnosCargosPagos(Guid CliId)
        {
            return GetAlumnosCargosPagosCliente(CliId);
        }

        public Task<DataTable> GetAlumnosResumenCargos()
        {
            return SelectCliente("SELECT ConId, ConNombre, SUM(ISNULL(Cargo, 0)) AS Cargo, SUM(ISNULL(Pago, 0)) AS Pago, SUM(ISNULL(Pago, 0)) - SUM(ISNULL(Cargo, 0)) AS Saldo"
                + " FROM vistaCargosPagos WHERE MovCliId = @Id AND Activo = 1 GROUP BY ConId, ConNombre ORDER BY ConNombre", IdSeleccionado, "Resumen");
        }

        /// <summary>Anula o reactiva un cargo; no se puede si está facturado o arqueado.</summary>
        public string SetActivoCargo(Guid CarId, bool Activo)
        {
            return SetActivoLinea("Cargos", "Car", CarId, Activo);
        }

        public string SetActivoPago(Guid PagId, bool Activo)
        {
            return SetActivoLinea("Pagos", "Pag", PagId, Activo);
        }

        private string SetActivoLinea(string Tabla, string Prefijo, Guid Id, bool Activo)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Id", Id);
            db.AddParam("@Activo", Activo);
            return db.SqlExecNonQuery("UPDATE " + Tabla + " SET Activo = @Activo WHERE " + Prefijo + "Id = @Id AND " + Prefijo + "FraId IS NULL AND " + Prefijo + "ArqId IS NULL") == 1
                ? string.Empty : "No se puede modificar: está facturado o arqueado.";
        }

        /// <summary>Borra un cargo anulado y su movimiento si se queda vacío.</summary>
        public string DelCargoInActivo(Guid CarId, Guid MovId)
        {
            return DelLineaInActivo("Cargos", "Car", CarId, MovId);
        }

        public string DelPagoInActivo(Guid PagId, Guid MovId)
        {
            return DelLineaInActivo("Pagos", "Pag", PagId, MovId);
        }

        private string DelLineaInActivo(string Tabla, string Prefijo, Guid Id, Guid MovId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Id", Id);
            db.AddParam("@MovId", MovId);
            if (db.SqlExecNonQuery("DELETE FROM " + Tabla + " WHERE " + Prefijo + "Id = @Id AND Activo = 0 AND " + Prefijo + "FraId IS NULL AND " + Prefijo + "ArqId IS NULL") != 1)
                return "Solo se pueden borrar cargos y pagos anulados, sin facturar ni arquear.";
            db.SqlExecNonQuery("DELETE FROM Movimientos WHERE MovId = @MovId AND NOT EXISTS (SELECT 1 FROM vistaCargosPagos WHERE MovId = @MovId)");
            return string.Empty;
        }

        /// <summary>Reparte el pago entre los movimientos con deuda (o el dado); lo que sobra queda a cuenta.</summary>
        public Task<string> SetPagoInteligente(Guid CliId, Guid MovId, Guid ConId, Guid FPaId, string Concepto, decimal Importe, DateTime Fecha)
        {
            return AllocatePaymentsAsync(MovId, CliId, Importe, ConId, FPaId, Concepto, Fecha);
        }

        public string SetPagoACuenta(Guid CliId, Guid FPaId, string Concepto, decimal Importe, DateTime Fecha)
        {
            SetPago(SetMovimiento(CliId), FPaId, Concepto, Importe, Fecha);
            return string.Empty;
        }

        public Task PasoPagoACuentaAsync(Guid PagId, Guid CliId)
        {
            return Task.Run(new OnAccountPaymentApplier { Owner = this, PaymentId = PagId, AccountId = CliId }.ApplyOnAccountPayment);
        }

        /// <summary>El importe del abono queda como dinero a cuenta del alumno en lugar de devolverse.</summary>
        public Task PasoAbonoACuentaAsync(Guid PagId)
        {
            return Task.Run(() =>
            {
                DataRow dr = getTableNoAsync("vistaCargosPagos", PagId, "", "PagId").Rows[0];
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@PagId", PagId);
                db.SqlExecNonQuery("UPDATE Pagos SET PagFPaId = NULL WHERE PagId = @PagId");
                SetPagoACuenta((Guid)dr["MovCliId"], Guid.Empty, dr["Nombre"].ToString(), -(decimal)dr["Pago"], Ahora.Now);
            });
        }

        public Task PagoConACuentaAsync(Guid CarId, DataTable Cuentas, string Referencia)
        {
            return Task.Run(new SaveContext { Owner = this, ClientId = CarId, Payments = Cuentas, Reference = Referencia }.Execute);
        }

        public Task<DataTable> GetdtACuentaAsync(Guid CliId)
        {
            return Task.Run(() => GetdtACuenta(CliId));
        }

        /// <summary>Cargo manual: crea el movimiento del concepto y su cargo; con saldo automático lo paga con el dinero a cuenta.</summary>
        public Guid SetCargoInteligente(Guid CliId, Guid ConId, Guid MovId, string Concepto, int Unidades, decimal Precio, Guid SecId, Guid UsuId, Guid TarId, Guid PagId,
            bool SaldAut, DateTime Fecha, Guid ClaId, Guid MasterId)
        {
            if (MovId == Guid.Empty)
            {
                MovId = SetMovimiento(ClaId, ConId, MasterId == Guid.Empty ? CliId : MasterId);
            }
            Guid CarId = SetCargo(Fecha, MovId, Concepto, Unidades, Precio, SecId, UsuId, ConId, TarId, PagId, CliId);
            if (SaldAut)
            {
                DataTable Cuentas = GetdtACuenta(CliId);
                if (Cuentas.Rows.Count > 0) PagoConACuenta(CarId, Cuentas, null);
            }
            return CarId;
        }

        /// <summary>El pago PagId pasa a un movimiento nuevo de dinero a cuenta del alumno CliId, como los que crea SetPagoACuenta.</summary>
        public bool PasoPagoACuenta(Guid PagId, Guid CliId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@PagMovId", SetMovimiento(CliId));
            db.AddParam("@PagId", PagId);
            return db.SqlUpdate("Pagos", "PagMovId = @PagMovId", "PagId = @PagId") > 0;
        }

        public bool PagoConACuenta(Guid CarId, DataTable Pagos, string Referencia)
        {
            IDbAccess db = CreateDbAccess(false);
            foreach (DataRow dr in Pagos.Rows)
            {
                db.AddParam("@MovClaId", CarId);
                db.AddParam("@MovId", dr["MovId"]);
                db.SqlUpdate("Movimientos", "MovClaId = @MovClaId", "MovId = @MovId");
            }
            return true;
        }

        public Guid SetMovimiento(Guid ClaId, Guid ConId, Guid MasterId)
        {
            IDbAccess db = CreateDbAccess(false);
            Guid MovId = Guid.NewGuid();
            db.AddParam("@MovId", MovId);
            db.AddParam("@MovClaId", ClaId);
            db.AddParam("@MovConId", ConId);
            db.AddParam(MasterId != Guid.Empty, "@MovMasterId", MasterId);
            db.SqlInsert("Movimientos");
            return MovId;
        }

        public Guid SetCargo(Guid MovId, string Concepto, int Cantidad, decimal Precio, Guid SecId, Guid UsuId, Guid ConId)
        {
            return SetCargo(Ahora.Now, MovId, Concepto, Cantidad, Precio, SecId == Guid.Empty ? SecIdSeleccionada : SecId, UsuId == Guid.Empty ? UsuIdSeleccionada : UsuId, ConId, Guid.Empty, Guid.Empty);
        }

        public Guid SetCargo(DateTime Fecha, Guid MovId, string Concepto, int Cantidad, decimal Precio, Guid SecId, Guid UsuId, Guid ConId, Guid TarId, Guid PagId, Guid CliId = default(Guid))
        {
            IDbAccess db = CreateDbAccess(false);
            Guid CarId = Guid.NewGuid(), CarMovId = Guid.NewGuid();
            db.AddParam("@MovId", CarMovId);
            db.AddParam("@MovMasterId", MovId);
            db.AddParam("@MovFecha", Fecha);
            db.AddParam("@MovConcepto", Concepto);
            db.AddParam("@MovCantidad", Cantidad);
            db.AddParam("@MovPrecio", Precio);
            db.AddParam("@MovSecId", SecId);
            db.AddParam("@MovUsuId", UsuId);
            db.AddParam(ConId != Guid.Empty, "@MovConId", ConId);
            db.SqlInsert("Movimientos");
            db.AddParam("@CarId", CarId);
            db.AddParam("@CarMovId", CarMovId);
            db.AddParam(CliId != Guid.Empty, "@CarCliId", CliId);
            db.AddParam(TarId != Guid.Empty, "@CarTarId", TarId);
            db.AddParam(PagId != Guid.Empty, "@CarPagId", PagId);
            db.AddParam("@CarFecha", Fecha);
            db.AddParam("@CarNombre", Concepto);
            db.AddParam("@CarUnidades", Cantidad);
            db.AddParam("@CarImporte", Precio);
            db.SqlInsert("Cargos");
            return CarId;
        }

        /// <summary>
        /// Con un código de línea de tarifa ("Alt": alta), carga al alumno sus líneas de ese código; con "SET ...",
        /// actualiza la relación ReTId del alumno.
        /// </summary>
        public bool SetCargosAuto(Guid CliId, string Valores, Guid ReTId, bool SecSaldAut, Guid SecId, Guid UsuId, int Contador = 1)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", CliId);
            if (Valores != null && !Valores.StartsWith("SET"))
            {
                db.AddParam("@Codigo", Valores);
                DataTable lineas = db.SqlSelectDT("SELECT L.CTLConId, L.CTLUnidades, L.CTLImporte, Co.ConNombre, C.CliTarId FROM ClienteTarifaLineas L INNER JOIN Clientes C ON C.CliId = L.CTLCliId"
                    + " LEFT JOIN Conceptos Co ON Co.ConId = L.CTLConId WHERE L.CTLCliId = @CliId AND L.CTLTaCCode = @Codigo");
                foreach (DataRow dr in lineas.Rows)
                    SetCargoInteligente(CliId, (Guid)dr["CTLConId"], Guid.Empty, dr["ConNombre"].ToString(), Convert.ToInt32(dr["CTLUnidades"]), Convert.ToDecimal(dr["CTLImporte"]),
                        SecId, UsuId, dr["CliTarId"] is Guid TarId ? TarId : Guid.Empty, Guid.Empty, SecSaldAut, Ahora.Now, Guid.Empty, Guid.Empty);
                return lineas.Rows.Count > 0;
            }
            db.AddParam("@ReTId", ReTId);
            db.AddParam("@Contador", Contador);
            string set = Valores != null && Valores.StartsWith("SET ") ? Valores + ", " : "SET ";
            return db.SqlExecNonQuery("UPDATE RelacionClientes " + set + "Autorizado = @Contador WHERE CliId = @CliId AND ReTId = @ReTId") > 0;
        }

        #endregion

        #region Alumnos: vales, recibos y facturas

        public Task<DataTable> GetClienteVales(Guid CliId, Guid TarId = default(Guid))
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@CliId", CliId);
                db.AddParam("@TarId", TarId);
                return db.SqlSelectDT("SELECT Co.ConId AS Id, Co.ConId, Co.ConNombre AS Nombre, T.TaLUnidades AS Unidades, T.TaLImporte AS Importe FROM TarifaLineas T"
                    + " INNER JOIN Conceptos Co ON Co.ConId = T.TaLConId WHERE Co.ConVale = 1"
                    + " AND T.TaLTarId = CASE WHEN @TarId = '00000000-0000-0000-0000-000000000000' THEN (SELECT CliTarId FROM Clientes WHERE CliId = @CliId) ELSE @TarId END ORDER BY Co.ConNombre");
            });
        }

        /// <summary>Clases compradas en vales por el alumno, o las líneas VLiIds (separadas por comas; todas si está vacío) del vale ValId.</summary>
        public Task<DataTable> GetClienteClasesAdquiridas(Guid CliId, Guid ValId = default(Guid), string VLiIds = null)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@CliId", CliId);
                db.AddParam("@ValId", ValId);
                string lineas = string.Empty;
                List<string> ids = (VLiIds ?? string.Empty).Split(',').Select(s => s.Trim(' ', '\'')).Where(s => s.Length > 0).ToList();
                for (int i = 0; i < ids.Count; i++)
                    db.AddParam("@VLi" + i, new Guid(ids[i]));
                if (ids.Count > 0) lineas = " AND L.VLiId IN (" + string.Join(",", ids.Select((s, i) => "@VLi" + i)) + ")";
                // Por alumno, una fila por vale con lo que lee la pantalla Vales (ValId primero, Nombre, CarUnidades = líneas activas, MovId, VImReImp).
                DataTable dt = ValId == Guid.Empty ? db.SqlSelectDT("SELECT V.ValId, MAX(L.VLiNombre) AS Nombre, SUM(CASE WHEN L.Activo = 1 THEN 1 ELSE 0 END) AS CarUnidades, C.CarMovId AS MovId, V.ValFecha, V.ValNSerie,"
                    + " CONVERT(bit, MAX(CASE WHEN I.Veces > 1 THEN 1 ELSE 0 END)) AS VImReImp FROM Vales V INNER JOIN ValesLineas L ON L.ValId = V.ValId LEFT JOIN Cargos C ON C.CarId = V.ValCarId"
                    + " OUTER APPLY (SELECT COUNT(*) AS Veces FROM ValesImpresiones WHERE VImVLiId = L.VLiId) I WHERE V.CliId = @CliId GROUP BY V.ValId, C.CarMovId, V.ValFecha, V.ValNSerie ORDER BY V.ValFecha")
                    : db.SqlSelectDT("SELECT V.ValId, V.ValFecha, V.ValNSerie, L.*, L.Activo AS _VLiActivo, CONVERT(bit, CASE WHEN I.VImFecha IS NULL THEN 0 ELSE 1 END) AS VImp,"
                    + " CONVERT(bit, CASE WHEN I.Veces > 1 THEN 1 ELSE 0 END) AS VImReImp, I.VImFecha, I.VImUsuario"
                    + " FROM Vales V INNER JOIN ValesLineas L ON L.ValId = V.ValId"
                    + " OUTER APPLY (SELECT MAX(VImFecha) AS VImFecha, MAX(VImUsuario) AS VImUsuario, COUNT(*) AS Veces FROM ValesImpresiones WHERE VImVLiId = L.VLiId) I"
                    + (ValId == Guid.Empty ? " WHERE V.CliId = @CliId" : " WHERE V.ValId = @ValId" + lineas) + " ORDER BY V.ValFecha, L.VLiId");
                dt.TableName = "ValesLineas";
                return dt;
            });
        }

        public Task SetClienteClasesAdquiridasImpresion(DataTable dt)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@Fecha", Ahora.Now);
                db.AddParam("@UsuId", UsuIdSeleccionada);
                foreach (DataRow dr in dt.Rows)
                {
                    db.AddParam("@VLiId", dr["VLiId"]);
                    db.SqlExecNonQuery("INSERT INTO ValesImpresiones (VImId, VImVLiId, VImFecha, VImUsuario) SELECT NEWID(), @VLiId, @Fecha, UsuNombre FROM Usuarios WHERE UsuId = @UsuId");
                }
            });
        }

        /// <summary>Compra de Unidades vales del concepto: el vale, una línea por clase y el cargo del importe total.</summary>
        public Guid SetClientesVales(Guid CliId, Guid ConId, string Nombre, Guid TarId, int Unidades, decimal Importe, bool SaldAut)
        {
            IDbAccess db = CreateDbAccess(false);
            Guid ValId = Guid.NewGuid();
            Guid CarId = SetCargoInteligente(CliId, ConId, Guid.Empty, Nombre, Unidades, Importe, SecIdSeleccionada, UsuIdSeleccionada, TarId, Guid.Empty, SaldAut, Ahora.Now, Guid.Empty, Guid.Empty);
            db.AddParam("@ValId", ValId);
            db.AddParam("@CliId", CliId);
            db.AddParam("@ValFecha", Ahora.Now);
            db.AddParam("@ValCarId", CarId);
            db.AddParam("@SecId", SecIdSeleccionada);
            db.AddParam("@UsuId", UsuIdSeleccionada);
            db.SqlInsert("Vales");
            for (int i = 0; i < Unidades; i++)
            {
                db.AddParam("@VLiId", Guid.NewGuid());
                db.AddParam("@ValId", ValId);
                db.AddParam("@VLiConId", ConId);
                db.AddParam("@VLiNombre", Nombre);
                db.AddParam("@VLiUnidades", 1);
                db.AddParam("@Activo", true);
                db.SqlInsert("ValesLineas");
            }
            return ValId;
        }

        public Task<DataTable> getAlumnosCargosSinFacturar(Guid CliId)
        {
            return Task.Run(async () =>
            {
                DataTable dt = await SelectCliente("SELECT * FROM vistaCargosPagos WHERE MovCliId = @Id AND CarId IS NOT NULL AND FraId IS NULL AND Activo = 1 ORDER BY Fecha", CliId, "Cargos");
                dt.Columns.Add(new DataColumn("_Selected", typeof(bool)) { DefaultValue = true });
                return dt;
            });
        }

        public Task<DataTable> getAlumnosPagosSinRecibo(Guid CliId)
        {
            return Task.Run(async () =>
            {
                DataTable dt = await SelectCliente("SELECT CP.*, P.PagFecha, P.PagFPaId FROM Pagos P INNER JOIN vistaCargosPagos CP ON CP.PagId = P.PagId"
                    + " WHERE CP.MovCliId = @Id AND P.PagFraId IS NULL AND P.Activo = 1 ORDER BY P.PagFecha", CliId, "Pagos");
                dt.Columns.Add(new DataColumn("_Selected", typeof(bool)) { DefaultValue = false });
                return dt;
            });
        }

        public Task<DataSet> getBusRecibos(Guid CliId)
        {
            return getBusFacturas(false, true, null, new DateTime(1900, 1, 1), new DateTime(2999, 12, 31), null, null, null, null, null, null, CliId, null, null, null, null, null, null, true, true);
        }

        /// <summary>Cabeceras (FraCab) y líneas (FraLin) de las facturas FraIds, lista de ids SQL separados por comas.</summary>
        public Task<DataSet> getFacturasImpLista(string FraIds)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                List<string> ids = (FraIds ?? string.Empty).Split(',').Select(s => s.Trim(' ', '\'')).Where(s => s.Length > 0).ToList();
                for (int i = 0; i < ids.Count; i++)
                    db.AddParam("@Fra" + i, new Guid(ids[i]));
                string lista = ids.Count == 0 ? "NULL" : string.Join(",", ids.Select((s, i) => "@Fra" + i));
                DataSet ds = db.SqlSelectDS("SELECT * FROM FraCab WHERE FraId IN (" + lista + ") ORDER BY FraFecha, FraNumeracion;"
                    + " SELECT * FROM FraLin WHERE FrLFraId IN (" + lista + ")");
                ds.Tables[0].TableName = "FraCab";
                ds.Tables[1].TableName = "FraLin";
                return ds;
            });
        }

        #endregion

        #region Alumnos: DGT (solicitudes, traslados y relaciones)

        private Task<DataTable> GetClienteTramites(string Tabla, string Cliente, string Fecha, string Usuario, DateTime Desde, DateTime Hasta, object SecId, object UsuId, object CliId)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@Desde", Desde.Date);
                db.AddParam("@Hasta", Hasta.Date.AddDays(1));
                db.AddParam("@SecId", SecId ?? DBNull.Value);
                db.AddParam("@UsuId", UsuId ?? DBNull.Value);
                db.AddParam("@CliId", CliId ?? DBNull.Value);
                DataTable dt = db.SqlSelectDT("SELECT T.*, C._CliIdentificador, C.CliDni FROM " + Tabla + " T INNER JOIN vistaClientes C ON C.CliId = T." + Cliente
                    + " WHERE T." + Fecha + " >= @Desde AND T." + Fecha + " < @Hasta AND (@SecId IS NULL OR C.CliSecId = @SecId)"
                    + " AND (@UsuId IS NULL OR T." + Usuario + " = @UsuId) AND (@CliId IS NULL OR T." + Cliente + " = @CliId) ORDER BY T." + Fecha + " DESC");
                dt.TableName = Tabla;
                return dt;
            });
        }

        public Task<DataTable> GetClienteSolicitudes(DateTime Desde, DateTime Hasta, object SecId, object UsuId, object CliId)
        {
            return GetClienteTramites("Citas", "CitCliId", "CitFechaPeticionCita", "CitReCUsuId", Desde, Hasta, SecId, UsuId, CliId);
        }

        public Task<DataTable> GetClienteTraslados(DateTime Desde, DateTime Hasta, object SecId, object UsuId, object CliId)
        {
            return GetClienteTramites("Traslados", "TraClidId", "TraFecha", "TraUsuId", Desde, Hasta, SecId, UsuId, CliId);
        }

        /// <summary>El alumno es apto (ReECode 1) en una relación del tipo de prueba ReRCode.</summary>
        public bool EsApto(Guid CliId, int ReRCode)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", CliId);
            db.AddParam("@ReRCode", ReRCode);
            return Convert.ToInt32(db.SqlOneField("SELECT COUNT(*) FROM RelacionClientes RC INNER JOIN RelacionesTerminos RT ON RT.ReTId = RC.ReTId"
                + " WHERE RC.ReCCliId = @CliId AND RT.ReTReRCode = @ReRCode AND RC.ReCReECode = 1")) > 0;
        }

        public bool DelRelacionClientes(Guid ReCId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@ReCId", ReCId);
            return db.SqlExecNonQuery("DELETE FROM RelacionClientes WHERE ReCId = @ReCId") > 0;
        }

        /// <summary>Profesores de la sección de la agrupación ReAId.</summary>
        public DataTable GetPrfCirculacionRelSeccionNoAsync(Guid ReAId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@ReAId", ReAId);
            return db.SqlSelectDT("SELECT U.* FROM vistaUsuarios U INNER JOIN RelacionAgrupaciones A ON A.ReASecId = U.UsuSecId WHERE A.ReAId = @ReAId AND U.UsuPractica = 1 ORDER BY U.UsuNombre");
        }

        #endregion

        /// <summary>Seguimientos del registro OrigenId de la tabla DocTabla.</summary>
        public Task<DataTable> getSeguimientos(string DocTabla, Guid OrigenId)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@Tabla", DocTabla);
                db.AddParam("@Id", OrigenId);
                return db.SqlSelectDT("SELECT S.*, U.UsuNombre FROM Seguimientos S LEFT JOIN Usuarios U ON U.UsuId = S.SegUsuId WHERE S.SegTabla = @Tabla AND S.SegOrigenId = @Id ORDER BY S.SegAlarma DESC");
            });
        }

        #region Alumnos: presupuestos

        /// <summary>Presupuestos de las tarifas del permiso PerId (todos si vacío); Activo (índice de GComboActivo): 1 activos, 0 inactivos, otro todos.</summary>
        public Task<DataTable> GetBusPresupuestos(Guid PerId, int Activo)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@PerId", PerId);
                DataTable dt = db.SqlSelectDT("SELECT P.*, T.TarNombre FROM Presupuestos P LEFT JOIN Tarifas T ON T.TarId = P.PreTarId"
                    + " WHERE (@PerId = '00000000-0000-0000-0000-000000000000' OR T.TarPerId = @PerId)"
                    + (Activo == 1 ? " AND P.PreActivo = 1" : Activo == 0 ? " AND P.PreActivo = 0" : string.Empty) + " ORDER BY P.PreNombre");
                dt.TableName = "Presupuestos";
                return dt;
            });
        }

        /// <summary>Líneas del presupuesto, o las de la opción TaOId de la tarifa TarId si se da.</summary>
        public Task<DataTable> GetPresupuestoLineas(Guid PreId, Guid TarId, Guid TaOId)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@PreId", PreId);
                db.AddParam("@TarId", TarId);
                db.AddParam("@TaOId", TaOId);
                DataTable dt = db.SqlSelectDT(TarId == Guid.Empty
                    ? "SELECT L.*, L.PrLImporte * L.PrLUnidades AS Total FROM PresupuestoLineas L WHERE L.PrLPreId = @PreId ORDER BY L.PrLNombre"
                    : "SELECT NEWID() AS PrLId, @PreId AS PrLPreId, T.ConId AS PrLConId, Co.ConNombre AS PrLNombre, T.TaCImporte AS PrLImporte, T.TaCUnidades AS PrLUnidades,"
                    + " CONVERT(bit, 1) AS PrLPrintPresupuesto, T.TaCImporte * T.TaCUnidades AS Total FROM" + SqlTarifaOpcionLineas + " LEFT JOIN Conceptos Co ON Co.ConId = T.ConId"
                    + " ORDER BY T.TaCCode");
                dt.TableName = "PresupuestoLineas";
                return dt;
            });
        }

        public int DelPresupuestoLineas(Guid PreId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@PreId", PreId);
            return db.SqlExecNonQuery("DELETE FROM PresupuestoLineas WHERE PrLPreId = @PreId");
        }

        /// <summary>Anota la impresión del presupuesto seleccionado, con la sección y el usuario actuales y el tipo, permiso y tarifa del presupuesto.</summary>
        public void SetPresupuestoImpresos()
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@PreId", IdSeleccionado);
            db.AddParam("@SecId", SecIdSeleccionada);
            db.AddParam("@UsuId", UsuIdSeleccionada);
            db.AddParam("@Fecha", Ahora.Now);
            db.SqlExecNonQuery("INSERT INTO PresupuestoImpresos (PrIId, PrIPreId, PrIFecha, PrISecId, PrIUsuId, PrITipId, PrIPerId, PrITarId)"
                + " SELECT NEWID(), P.PreId, @Fecha, @SecId, @UsuId, P.PreTipId, T.TarPerId, P.PreTarId FROM Presupuestos P LEFT JOIN Tarifas T ON T.TarId = P.PreTarId WHERE P.PreId = @PreId");
        }

        #endregion
    }
}
