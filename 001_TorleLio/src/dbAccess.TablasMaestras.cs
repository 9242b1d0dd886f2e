using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dal;
using Dal.Password;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Tablas maestras

        /// <summary>Comprobar al abrir las utilidades las tablas locales que no se sincronizan.</summary>
        public bool CheckTablas = true;

        private Guid guidSuplido = Guid.Empty;

        /// <summary>Añade el filtro de activo: 0 los de baja, 1 los activos, otro valor (-1) todos.</summary>
        private static string TmActivo(IDbAccess db, string Campo, int Activo)
        {
            if (Activo != 0 && Activo != 1) return string.Empty;
            db.AddParam("@Activo", Activo == 1);
            return " AND " + Campo + " = @Activo";
        }

        private static async Task<DataTable> TmNombre(Task<DataTable> tdt, string Nombre)
        {
            DataTable dt = await tdt;
            dt.TableName = Nombre;
            return dt;
        }

        /// <summary>Listado de una tabla maestra con su filtro de activo (Pre + "Activo") y el filtro dado.</summary>
        private Task<DataTable> TmBus(string Tabla, string Pre, int Activo, string Where, string Orden, params object[] Pares)
        {
            IDbAccess db = CreateDbAccess(false);
            for (int i = 0; i + 1 < Pares.Length; i += 2) db.AddParam((string)Pares[i], Pares[i + 1]);
            string sql = "SELECT * FROM " + Tabla + " WHERE 1 = 1" + TmActivo(db, Pre + "Activo", Activo) + Where + " ORDER BY " + Orden;
            return TmNombre(db.SqlSelectDTAsync(sql), Tabla);
        }

        private Task<DataTable> TmSelect(string Nombre, string Sql, params object[] Pares)
        {
            IDbAccess db = CreateDbAccess(false);
            for (int i = 0; i + 1 < Pares.Length; i += 2) db.AddParam((string)Pares[i], Pares[i + 1]);
            return TmNombre(db.SqlSelectDTAsync(Sql), Nombre);
        }

        private int TmExec(string Sql, params object[] Pares)
        {
            IDbAccess db = CreateDbAccess(false);
            for (int i = 0; i + 1 < Pares.Length; i += 2) db.AddParam((string)Pares[i], Pares[i + 1]);
            return db.SqlExecNonQuery(Sql);
        }

        public Task<DataTable> getBusClienteTipos(int PTiCode, int Activo) => TmBus("ClienteTipos", "Tip", Activo, " AND TipPTiCode = @PTiCode", "TipNombre", "@PTiCode", PTiCode);
        public Task<DataTable> getBusConceptos(int PTiCode, int Activo) => TmBus("Conceptos", "Con", Activo, " AND ConPTiCode = @PTiCode", "ConNombre", "@PTiCode", PTiCode);
        public Task<DataTable> getBusPagoFormas(int Activo) => TmBus("PagoFormas", "FPa", Activo, string.Empty, "FPaNombre");
        public Task<DataTable> getBusSecciones(int Activo) => TmBus("Secciones", "Sec", Activo, string.Empty, "SecNombre");
        public Task<DataTable> getBusSeccionAgrupaciones(int Activo) => TmBus("SeccionAgrupaciones", "SeA", Activo, string.Empty, "SeANombre");
        public Task<DataTable> getBusFiestas() => TmBus("Horarios", "Hor", -1, " AND HorUSuId IS NULL", "HorFInicio");
        public Task<DataTable> getBusFraSeries(bool Ingreso, int Activo = -1) => TmBus("FraSeries", "FrS", Activo, " AND FrSIngreso = @Ingreso", "FrSNombre", "@Ingreso", Ingreso);
        public Task<DataTable> getBusGrupoClientes(int Activo) => TmBus("GrupoClientes", "Gru", Activo, string.Empty, "GruNombre");
        public Task<DataTable> getBusJefaturas(int Activo) => TmBus("Jefaturas", "Jpt", Activo, string.Empty, "JptNombre");
        public Task<DataTable> getBusNumeraciones(int Activo) => TmBus("Numeraciones", "Num", Activo, string.Empty, "NumNombre");
        public Task<DataTable> getBusPermisos(int PTiCode, int Activo) => TmBus("Permisos", "Per", Activo, " AND PerPTiCode = @PTiCode", "PerOrden, PerNombre", "@PTiCode", PTiCode);
        public Task<DataTable> getBusPreguntas(int Activo) => TmBus("Preguntas", "Prg", Activo, string.Empty, "PrgOrden");
        public Task<DataTable> getBusRelacionTipos(int PTiCode, int Activo) => TmBus("RelacionTipos", "ReT", Activo, " AND ReTPTiCode = @PTiCode", "ReTOrden, ReTNombre", "@PTiCode", PTiCode);
        public Task<DataTable> getBusTarifas(Guid PerId, int Activo) => TmBus("Tarifas", "Tar", Activo, " AND TarPerId = @PerId", "TarNombre", "@PerId", PerId);
        public Task<DataTable> getBusTipoVias(int Activo) => TmBus("TipoVias", "TVi", Activo, string.Empty, "TViNombre");
        public Task<DataTable> getBusVehiculos(int Activo) => TmBus("Vehiculos", "Veh", Activo, string.Empty, "VehMatricula");
        public Task<DataTable> getBusZonas(int Activo) => TmBus("Zonas", "Zon", Activo, string.Empty, "ZonNombre");
        public Task<DataTable> getBusZonasEjercicios(int Activo) => TmBus("ZonasEjercicios", "ZoE", Activo, string.Empty, "ZoENombre");
        public Task<DataTable> UsuarioPerfiles(int Activo) => TmBus("UsuarioPerfiles", "UsP", Activo, string.Empty, "UsPNombre");

        /// <summary>Usuarios de alguno de los tipos marcados (ninguno marcado: todos), de la sección y del perfil dados (Guid.Empty: todos).</summary>
        public Task<DataTable> getBusUsuario(bool Gestion, bool Teorica, bool Practica, bool App, Guid SecId, Guid UsPId, int Activo)
        {
            IDbAccess db = CreateDbAccess(false);
            StringBuilder sql = new StringBuilder("SELECT * FROM vistaUsuarios WHERE 1 = 1" + TmActivo(db, "UsuActivo", Activo));
            List<string> tipos = new List<string>();
            if (Gestion) tipos.Add("UsuGestion = 1");
            if (Teorica) tipos.Add("UsuTeorica = 1");
            if (Practica) tipos.Add("UsuPractica = 1");
            if (App) tipos.Add("UsuApp = 1");
            if (tipos.Count > 0) sql.Append(" AND (" + string.Join(" OR ", tipos) + ")");
            if (SecId != Guid.Empty) { sql.Append(" AND UsuSecId = @SecId"); db.AddParam("@SecId", SecId); }
            if (UsPId != Guid.Empty) { sql.Append(" AND UsuUsPId = @UsPId"); db.AddParam("@UsPId", UsPId); }
            return TmNombre(db.SqlSelectDTAsync(sql + " ORDER BY _UsuIdentificador"), "Usuarios");
        }

        #endregion

        #region Combos de tablas maestras

        /// <summary>Tipos de permiso de los filtros de las tablas maestras, con su código (TipCode, el PTiCode de los listados) como Value.</summary>
        public Task<DataTable> getComboPermisoTipos() => TmSelect("MultiProductoTipos", "SELECT TipCode AS Value, " + sqlFormatter.SqlIdiomaField("TipDesc") + " AS Display FROM MultiProductoTipos WHERE TipId <> @Vacio ORDER BY TipDesc", "@Vacio", Guid.Empty);
        /// <summary>Permisos de todos los tipos (PTiCode negativo).</summary>
        public Task<DataTable> getComboPermisos(bool Activo, bool Defecto = false) => getComboPermisos(Activo, Defecto, -1);
        public Task<DataTable> getComboNumeraciones(bool Activo) => TmSelect("Numeraciones", "SELECT NumId AS Value, NumNombre AS Display FROM Numeraciones WHERE @Activo = 0 OR NumActivo = 1 ORDER BY NumNombre", "@Activo", Activo);
        public Task<DataTable> getComboClaseTipos() => TmSelect("ClaseTipos", "SELECT ClTCode AS Value, ClTNombre AS Display FROM ClaseTipos ORDER BY ClTCode");
        public Task<DataTable> getComboResaltado() => TmSelect("Resaltados", "SELECT ResCode AS Value, ResNombre AS Display FROM Resaltados ORDER BY ResCode");
        public Task<DataTable> getComboRelacionOrden() => TmSelect("RelacionOrden", "SELECT ReOCode AS Value, ReONombre AS Display FROM RelacionOrden ORDER BY ReOCode");
        public Task<DataTable> getComboRelacionReglas(int PTiCode) => TmSelect("RelacionReglas", "SELECT ReRCode AS Value, ReRNombre AS Display FROM RelacionReglas WHERE ReRPTiCode = @PTiCode ORDER BY ReRCode", "@PTiCode", PTiCode);
        public Task<DataTable> getComboVehiculoTipos() => TmSelect("VehiculoTipos", "SELECT DISTINCT VehTipo AS Value, VehTipo AS Display FROM Vehiculos WHERE ISNULL(VehTipo, '') <> '' ORDER BY Display");
        public Task<DataTable> getComboVehiculoTipoTransmision() => TmSelect("VehiculoTipoTransmision", "SELECT DISTINCT VehTipoTransmision AS Value, VehTipoTransmision AS Display FROM Vehiculos WHERE ISNULL(VehTipoTransmision, '') <> '' ORDER BY Display");

        public Task<DataTable> getComboUsuarioPerfiles(bool Activo = false)
        {
            return TmSelect("UsuarioPerfiles", "SELECT UsPId AS Value, UsPNombre AS Display, UsPActivo AS Activo FROM UsuarioPerfiles WHERE @Activo = 0 OR UsPActivo = 1 ORDER BY UsPNombre", "@Activo", Activo);
        }

        public Task<DataTable> getComboIva(bool Activo, bool ConSuplidos)
        {
            return TmSelect("Iva", "SELECT IvaId AS Value, IvaNombre AS Display FROM Iva WHERE (@Activo = 0 OR ISNULL(IvaBaja, 0) = 0) AND (@Suplidos = 1 OR IvaSuplido = 0) ORDER BY IvaOrden", "@Activo", Activo, "@Suplidos", ConSuplidos);
        }

        /// <summary>Id del tipo de IVA de los suplidos (Guid.Empty si no hay).</summary>
        public Guid getGuidSuplido()
        {
            if (guidSuplido == Guid.Empty)
            {
                object v = CreateDbAccess(false).SqlOneField("SELECT TOP 1 IvaId FROM Iva WHERE IvaSuplido = 1 ORDER BY IvaOrden");
                guidSuplido = v is Guid g ? g : Guid.Empty;
            }
            return guidSuplido;
        }

        /// <summary>Idiomas de la aplicación: los que tienen traducciones (Traducciones.TraIdioma).</summary>
        public Task<DataTable> getComboIdiomas() => TmSelect("Idiomas", "SELECT DISTINCT TraIdioma AS Value, TraIdioma AS Display FROM Traducciones ORDER BY TraIdioma");

        /// <summary>Vehículos; ConActivo trae la columna Activo con la que el combo oculta los de baja.</summary>
        public Task<DataTable> getComboVehiculos(bool activos = true, bool ConActivo = false)
        {
            return TmSelect("Vehiculos", "SELECT VehId AS Value, ISNULL(VehAlias + ' - ', '') + VehMatricula AS Display" + (ConActivo ? ", VehActivo AS Activo" : string.Empty)
                + " FROM Vehiculos WHERE @Activos = 0 OR VehActivo = 1 ORDER BY Display", "@Activos", activos);
        }

        /// <summary>
        /// Vehículos asignados a alguno de los permisos (PerIds, en formato SQL) y, si se da, al profesor PerIdProf;
        /// el vehículo VehId ya elegido siempre está.
        /// </summary>
        public Task<DataTable> getComboVehiculos(object VehId, List<string> PerIds, object PerIdProf, bool activos = true)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@VehId", VehId is Guid ? VehId : Guid.Empty);
            db.AddParam("@Activos", activos);
            List<string> pars = new List<string>();
            foreach (string s in PerIds ?? new List<string>())
            {
                if (!Guid.TryParse((s ?? string.Empty).Trim('\'', ' '), out Guid g)) continue;
                pars.Add("@Per" + pars.Count);
                db.AddParam(pars[pars.Count - 1], g);
            }
            StringBuilder sql = new StringBuilder("SELECT VehId AS Value, ISNULL(VehAlias + ' - ', '') + VehMatricula AS Display FROM Vehiculos WHERE VehId = @VehId OR ((@Activos = 0 OR VehActivo = 1)");
            sql.Append(" AND VehId IN (SELECT UsVVehId FROM UsuarioVehiculos WHERE " + (pars.Count > 0 ? "UsVPerId IN (" + string.Join(", ", pars) + ")" : "1 = 0"));
            if (PerIdProf is Guid prf && prf != Guid.Empty)
            {
                sql.Append(" AND UsVUsuId = @PrfUsuId");
                db.AddParam("@PrfUsuId", PerIdProf);
            }
            return TmNombre(db.SqlSelectDTAsync(sql + ")) ORDER BY Display"), "Vehiculos");
        }

        public Task<DataTable> getComboPrivilegiosTemas(bool Activo)
        {
            return TmSelect("PrivilegiosTemas", "SELECT DISTINCT PriTema AS Value, PriTema AS Display FROM Privilegios WHERE PriTema IS NOT NULL ORDER BY Display");
        }

        public Task<DataTable> getComboPrivilegiosGrupos(bool Activo, string Tema)
        {
            return TmSelect("PrivilegiosGrupos", "SELECT DISTINCT PriGrupo AS Value, PriGrupo AS Display FROM Privilegios WHERE PriTema = @Tema AND PriGrupo IS NOT NULL ORDER BY Display", "@Tema", Tema);
        }

        #endregion

        #region Detalles de tablas maestras

        /// <summary>Minutos del concepto por cada permiso del tipo; los que faltan vienen con id nuevo y 0 minutos.</summary>
        public Task<DataTable> getConceptosMinutos(Guid ConId, int PTiCode)
        {
            return TmSelect("ConceptosMinutos", "SELECT ISNULL(M.CMiId, NEWID()) AS CMiId, @ConId AS CMiConId, P.PerId AS CMiPerId, ISNULL(M.CMiMinutos, 0) AS CMiMinutos, P.PerNombre"
                + " FROM Permisos AS P LEFT OUTER JOIN ConceptosMinutos AS M ON M.CMiPerId = P.PerId AND M.CMiConId = @ConId WHERE P.PerPTiCode = @PTiCode ORDER BY P.PerOrden, P.PerNombre",
                "@ConId", ConId, "@PTiCode", PTiCode);
        }

        public Task<DataTable> getDetPreguntaRespuestas(Guid PrgId) => TmSelect("PreguntaRespuestas", "SELECT PrRId, PrRPrgId, PrRRespuesta, PrROrden FROM PreguntaRespuestas WHERE PrRPrgId = @PrgId ORDER BY PrROrden", "@PrgId", PrgId);
        public Task<DataTable> getDetRelacionGrupos(Guid ReTId) => TmSelect("RelacionGrupos", "SELECT * FROM RelacionGrupos WHERE ReGReTId = @ReTId ORDER BY ReGOrden", "@ReTId", ReTId);
        public Task<DataTable> getDetTarifaOpciones(Guid TarId) => TmSelect("TarifaOpciones", "SELECT TaOId, TaOTarId, TaONombre, TaOOrden, TaOContrato FROM TarifaOpciones WHERE TaOTarId = @TarId ORDER BY TaOOrden", "@TarId", TarId);
        public Task<DataTable> getDetUsuarioVehiculos(Guid UsuId) => TmSelect("UsuarioVehiculos", "SELECT * FROM UsuarioVehiculos WHERE UsVUsuId = @UsuId ORDER BY UsVPerId, UsVOrden", "@UsuId", UsuId);

        /// <summary>Horarios del usuario: los habituales (sin fechas) o los puntuales (con fecha de inicio).</summary>
        public Task<DataTable> getDetUsuarioHorarios(Guid UsuId, bool Habituales)
        {
            return TmSelect("Horarios", "SELECT * FROM Horarios WHERE HorUSuId = @UsuId AND HorFInicio IS " + (Habituales ? "NULL" : "NOT NULL") + " ORDER BY HorFInicio, HorHInicio", "@UsuId", UsuId);
        }

        public Task<DataTable> getDetSeccionUsuarios(Guid SecId, bool Imprimir = false)
        {
            return TmSelect("SeccionUsuarios", "SELECT S.*, U.* FROM SeccionUsuarios AS S INNER JOIN vistaUsuarios AS U ON U.UsuId = S.SeUUsuId WHERE S.SeUSecId = @SecId ORDER BY S.SeUOrden", "@SecId", SecId);
        }

        public Task<DataTable> getDetSeccionVehiculos(Guid SecId, bool Imprimir = false)
        {
            return TmSelect("SeccionVehiculos", "SELECT S.*, V.* FROM SeccionVehiculos AS S INNER JOIN Vehiculos AS V ON V.VehId = S.SeVVehId WHERE S.SeVSecId = @SecId ORDER BY S.SeVOrden", "@SecId", SecId);
        }

        /// <summary>Líneas de la tarifa con su concepto, si es tasa, y el momento del cargo.</summary>
        public Task<DataTable> getDetTarifaLineas(Guid TarId)
        {
            return TmSelect("TarifaLineas", "SELECT L.*, C.ConNombre, C.ConTaTCode, K.TaCNombre, CAST(CASE WHEN C.ConTaTCode IS NULL THEN 0 ELSE 1 END AS bit) AS _EsTasa,"
                + " CAST(CASE WHEN L.TaLTaCCode IN ('ExC', 'ExM', 'ExT') THEN 1 ELSE 0 END AS bit) AS _TaLVisNCExa FROM TarifaLineas AS L"
                + " LEFT OUTER JOIN Conceptos AS C ON C.ConId = L.TaLConId LEFT OUTER JOIN Fijas.TarifaCargos AS K ON K.TaCCode = L.TaLTaCCode WHERE L.TaLTarId = @TarId ORDER BY L.TaLNombre, L.TaLId", "@TarId", TarId);
        }

        /// <summary>Opciones de cada línea de la tarifa, agrupadas por línea en el orden de getDetTarifaLineas.</summary>
        public Task<DataTable> getDetTarifaLinOpc(Guid TarId)
        {
            return TmSelect("TarifaLinOpc", "SELECT O.* FROM TarifaLinOpc AS O INNER JOIN TarifaLineas AS L ON L.TaLId = O.TLOTaLId WHERE L.TaLTarId = @TarId ORDER BY L.TaLNombre, L.TaLId", "@TarId", TarId);
        }

        /// <summary>Privilegios del perfil: todos los del catálogo, con los valores del perfil o sin marcar (id vacío) si no los tiene.</summary>
        public Task<DataTable> getUsuarioPerfilPriviliegios(Guid UsPId)
        {
            return TmSelect("UsuarioPerfilPrivilegios", "SELECT U.UPPId, @UsPId AS UPPUsPId, P.PriCode AS UPPPriCode, ISNULL(U.UPPVisualizar, 0) AS UPPVisualizar, ISNULL(U.UPPEditar, 0) AS UPPEditar,"
                + " ISNULL(U.UPPNuevo, 0) AS UPPNuevo, ISNULL(U.UPPBaja, 0) AS UPPBaja, P.PriNombre, P.PriTema, P.PriGrupo, P.PriEspeciales FROM Privilegios AS P"
                + " LEFT OUTER JOIN UsuarioPerfilPrivilegios AS U ON U.UPPPriCode = P.PriCode AND U.UPPUsPId = @UsPId ORDER BY P.PriTema, P.PriGrupo, P.PriCode", "@UsPId", UsPId);
        }

        public int DelUsuarioPerfilPriviliegios(Guid UsPId) => TmExec("DELETE FROM UsuarioPerfilPrivilegios WHERE UPPUsPId = @UsPId", "@UsPId", UsPId);

        public int MaxOrdenUsuarioVehiculos(Guid UsuId, Guid PerId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@UsuId", UsuId);
            db.AddParam("@PerId", PerId);
            return Convert.ToInt32(db.SqlOneField("SELECT ISNULL(MAX(UsVOrden), 0) + 1 FROM UsuarioVehiculos WHERE UsVUsuId = @UsuId AND UsVPerId = @PerId"));
        }

        /// <summary>Abreviaturas de los permisos del tipo que el usuario da (por sus vehículos asignados), separadas por comas.</summary>
        public Task<string> getStringUsuarioPermisos(Guid UsuId, int PTiCode) => TmPermisos("UsVUsuId", UsuId, PTiCode);

        /// <summary>Abreviaturas de los permisos del tipo para los que está asignado el vehículo, separadas por comas.</summary>
        public Task<string> getStringVehiculoPermisos(Guid VehId, int PTiCode) => TmPermisos("UsVVehId", VehId, PTiCode);

        private async Task<string> TmPermisos(string Campo, Guid Id, int PTiCode)
        {
            DataTable dt = await TmSelect("Permisos", "SELECT DISTINCT P.PerAbreviatura, P.PerOrden FROM UsuarioVehiculos AS V INNER JOIN Permisos AS P ON P.PerId = V.UsVPerId"
                + " WHERE V." + Campo + " = @Id AND P.PerPTiCode = @PTiCode ORDER BY P.PerOrden", "@Id", Id, "@PTiCode", PTiCode);
            return string.Join(", ", dt.Rows.Cast<DataRow>().Select(r => r["PerAbreviatura"].ToString()));
        }

        #endregion

        #region Listas de selección (tablas de enlace con columna ...Activo)

        public Task<DataTable> getListBoxTarifaSecciones(Guid TarId)
        {
            return TmSelect("TarifaSecciones", "SELECT ISNULL(T.TaSId, NEWID()) AS TaSId, @TarId AS TaSTarId, S.SecId AS TaSSecId, ISNULL(T.TaSActivo, 0) AS TaSActivo, S.SecId AS Value, S._SecIdentificador AS Display"
                + " FROM vistaSecciones AS S LEFT OUTER JOIN TarifaSecciones AS T ON T.TaSSecId = S.SecId AND T.TaSTarId = @TarId ORDER BY Display", "@TarId", TarId);
        }

        public Task<DataTable> getListBoxTarifaTipoClientes(Guid TarId, int PTiCode)
        {
            return TmSelect("TarifaClienteTipos", "SELECT ISNULL(T.TTCId, NEWID()) AS TTCId, @TarId AS TTCTarId, C.TipId AS TTCTipId, ISNULL(T.TTCActivo, 0) AS TTCActivo, C.TipId AS Value, C.TipNombre AS Display"
                + " FROM ClienteTipos AS C LEFT OUTER JOIN TarifaClienteTipos AS T ON T.TTCTipId = C.TipId AND T.TTCTarId = @TarId WHERE C.TipPTiCode = @PTiCode ORDER BY Display", "@TarId", TarId, "@PTiCode", PTiCode);
        }

        /// <summary>Tarifas de los permisos del tipo de alumno, marcadas (TTCActivo) las permitidas.</summary>
        public Task<DataTable> getListBoxClienteTipoTarifas(Guid TipId)
        {
            return TmSelect("TarifaClienteTipos", "SELECT ISNULL(T.TTCId, NEWID()) AS TTCId, R.TarId AS TTCTarId, @TipId AS TTCTipId, ISNULL(T.TTCActivo, 0) AS TTCActivo, R.TarId AS Value, CONCAT(P.PerNombre, ' - ', R.TarNombre) AS Display"
                + " FROM Tarifas AS R INNER JOIN Permisos AS P ON P.PerId = R.TarPerId INNER JOIN ClienteTipos AS C ON C.TipId = @TipId AND C.TipPTiCode = P.PerPTiCode"
                + " LEFT OUTER JOIN TarifaClienteTipos AS T ON T.TTCTarId = R.TarId AND T.TTCTipId = @TipId ORDER BY Display", "@TipId", TipId);
        }

        public Task<DataTable> getListBoxTarifaUsuarioPerfiles(Guid TarId)
        {
            return TmSelect("TarifaUsuarioPerfiles", "SELECT ISNULL(T.TUPId, NEWID()) AS TUPId, @TarId AS TUPTarId, P.UsPId AS TUPUsPId, ISNULL(T.TUPActivo, 0) AS TUPActivo, P.UsPId AS Value, P.UsPNombre AS Display"
                + " FROM UsuarioPerfiles AS P LEFT OUTER JOIN TarifaUsuarioPerfiles AS T ON T.TUPUsPId = P.UsPId AND T.TUPTarId = @TarId ORDER BY Display", "@TarId", TarId);
        }

        /// <summary>Secciones del usuario; una sección sin enlace viene con UsSId vacío, que rellena la pantalla.</summary>
        public Task<DataTable> getListBoxUsuarioSecciones(Guid UsuId)
        {
            return TmSelect("UsuarioSecciones", "SELECT U.UsSId, @UsuId AS UsSUsuId, S.SecId AS UsSSecId, ISNULL(U.UsSActivoT, 0) AS UsSActivoT, ISNULL(U.UsSActivoP, 0) AS UsSActivoP,"
                + " ISNULL(U.UsSActivoC, 0) AS UsSActivoC, ISNULL(U.UsSActivoA, 0) AS UsSActivoA, S.SecId AS Value, S._SecIdentificador AS UsuarioNombreGrupo"
                + " FROM vistaSecciones AS S LEFT OUTER JOIN UsuarioSecciones AS U ON U.UsSSecId = S.SecId AND U.UsSUsuId = @UsuId ORDER BY UsuarioNombreGrupo", "@UsuId", UsuId);
        }

        public Task<DataTable> getListBoxZonaUsuarios(Guid ZonId)
        {
            return TmSelect("ZonaUsuarios", "SELECT Z.*, U.UsuId AS Value, U._UsuIdentificador AS Display FROM ZonaUsuarios AS Z INNER JOIN vistaUsuarios AS U ON U.UsuId = Z.ZoUUsuId"
                + " WHERE Z.ZoUZonId = @ZonId AND (Z.ZoUActivo = 1 OR U.UsuTeorica = 1 OR U.UsuPractica = 1) ORDER BY Display", "@ZonId", ZonId);
        }

        /// <summary>Crea, sin marcar, los enlaces zona-usuario que faltan.</summary>
        public int RellenaZonaUsuarios()
        {
            return TmExec("INSERT INTO ZonaUsuarios (ZoUId, ZoUZonId, ZoUUsuId, ZoUActivo) SELECT NEWID(), Z.ZonId, U.UsuId, 0 FROM Zonas AS Z CROSS JOIN Usuarios AS U"
                + " WHERE NOT EXISTS (SELECT 1 FROM ZonaUsuarios AS X WHERE X.ZoUZonId = Z.ZonId AND X.ZoUUsuId = U.UsuId)");
        }

        /// <summary>Crea, sin marcar, los enlaces usuario-sección que faltan.</summary>
        public int RellenaUsuarioSecciones()
        {
            return TmExec("INSERT INTO UsuarioSecciones (UsSId, UsSUsuId, UsSSecId, UsSActivoT, UsSActivoP, UsSActivoC, UsSActivoA) SELECT NEWID(), U.UsuId, S.SecId, 0, 0, 0, 0"
                + " FROM Usuarios AS U CROSS JOIN Secciones AS S WHERE NOT EXISTS (SELECT 1 FROM UsuarioSecciones AS X WHERE X.UsSUsuId = U.UsuId AND X.UsSSecId = S.SecId)");
        }

        /// <summary>Crea, sin marcar, los enlaces tarifa-tipo de alumno que faltan entre tarifas y tipos del mismo tipo de permiso.</summary>
        public int RellenaTarifaClienteTipos()
        {
            return TmExec("INSERT INTO TarifaClienteTipos (TTCId, TTCTarId, TTCTipId, TTCActivo) SELECT NEWID(), R.TarId, C.TipId, 0 FROM Tarifas AS R INNER JOIN Permisos AS P ON P.PerId = R.TarPerId"
                + " INNER JOIN ClienteTipos AS C ON C.TipPTiCode = P.PerPTiCode WHERE NOT EXISTS (SELECT 1 FROM TarifaClienteTipos AS X WHERE X.TTCTarId = R.TarId AND X.TTCTipId = C.TipId)");
        }

        /// <summary>Numeración de cada sección para la numeración seleccionada; _Activo marca las que ya tienen fila.</summary>
        public Task<DataTable> getNumSecciones()
        {
            return TmSelect("NumSecciones", "SELECT ISNULL(N.NSeId, NEWID()) AS NSeId, @NumId AS NSeNumId, S.SecId AS NSeSecId, ISNULL(N.NSeNumeracion, 0) AS NSeNumeracion,"
                + " S._SecIdentificador, CONVERT(bit, CASE WHEN N.NSeId IS NULL THEN 0 ELSE 1 END) AS _Activo"
                + " FROM vistaSecciones AS S LEFT OUTER JOIN NumSecciones AS N ON N.NSeSecId = S.SecId AND N.NSeNumId = @NumId ORDER BY S._SecIdentificador", "@NumId", IdSeleccionado);
        }

        /// <summary>Variables de contrato del tipo de alumno.</summary>
        public Task<DataTable> getDetUsuarioVarContrato(Guid TipId) => TmSelect("VarContrato", "SELECT * FROM VarContrato WHERE VaCTipId = @TipId ORDER BY VaCNombre", "@TipId", TipId);

        /// <summary>Da al tipo de alumno las variables de contrato iniciales: una copia de las generales (sin tipo) que aún no tenga.</summary>
        public int setDetUsuarioVarContratoInicial(Guid TipId)
        {
            return TmExec("INSERT INTO VarContrato (VaCId, VaCTipId, VaCNombre, VaCValor) SELECT NEWID(), @TipId, G.VaCNombre, G.VaCValor FROM VarContrato AS G"
                + " WHERE G.VaCTipId IS NULL AND NOT EXISTS (SELECT 1 FROM VarContrato AS X WHERE X.VaCTipId = @TipId AND X.VaCNombre = G.VaCNombre)", "@TipId", TipId);
        }

        /// <summary>Crea, sin marcar, la opción de cada línea para cada opción de su tarifa que aún no la tenga.</summary>
        public int RellenaTarifaLinOpc()
        {
            return TmExec("INSERT INTO TarifaLinOpc (TLOId, TLOTaLId, TLOTaOId, TLOActivo) SELECT NEWID(), L.TaLId, O.TaOId, 0 FROM TarifaLineas AS L INNER JOIN TarifaOpciones AS O ON O.TaOTarId = L.TaLTarId"
                + " WHERE NOT EXISTS (SELECT 1 FROM TarifaLinOpc AS X WHERE X.TLOTaLId = L.TaLId AND X.TLOTaOId = O.TaOId)");
        }

        #endregion

        #region Usuarios, autoescuela y utilidades

        public PassPolicy PassPolicitiesUsuarios => PassPolicities.Usuarios;

        /// <summary>Licencias de la app contratadas por la autoescuela (servicio).</summary>
        public int LicApp => BaseWS.WS.GetLicApp(BBDD);

        /// <summary>Denominación de la sección seleccionada, nombre con que figura la autoescuela.</summary>
        public string BBDDNombre
        {
            get
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@SecId", SecIdSeleccionada);
                return Convert.ToString(db.SqlOneField("SELECT SecDenominacion FROM Secciones WHERE SecId = @SecId"));
            }
        }

        /// <summary>Vuelve la contraseña del usuario a la de la política, que obliga a cambiarla en su primer uso.</summary>
        public int setUsuDefaultPass(Guid UsuId)
        {
            return TmExec("UPDATE Usuarios SET UsuPassword = @Pass WHERE UsuId = @UsuId", "@Pass", PassPolicities.Usuarios.GetDefaultPass(), "@UsuId", UsuId);
        }

        /// <summary>Graba la tabla (una serie ya numerada en el servidor); 1 si se grabó.</summary>
        public int updateDataTableSincronizado(string BBDD, DataTable dt)
        {
            return CreateDbAccess(false).DataTableManager(dt, false) > 0 ? 1 : 0;
        }

        public Task BorrarDatosPrueba() => BaseWS.WS.BorrarDatosPruebaAsync(BBDD);

        /// <summary>Envía lo pendiente al servidor y borra la base local, que se descarga entera al reiniciar.</summary>
        public void ForzarDescargaBBDD()
        {
            Task.Run(() => ServerSincroniza(BBDD)).Wait();
            new ArgumentHolder { Path = BBDD }.Clean();
        }

        /// <summary>Enlaza con TuAutoescuela (columnas email y code) los alumnos sin enlace que tienen ese email; devuelve cuántos.</summary>
        public Task<int> EmparejarTuAutoescuela(DataRow[] Filas)
        {
            return Task.Run(() =>
            {
                int n = 0;
                foreach (DataRow dr in Filas)
                {
                    n += TmExec("INSERT INTO CliTuAutoescuela (CliId, CliTuAutoescuela) SELECT TOP 1 C.CliId, @Code FROM CliEntes AS C WHERE C.CliEmail = @Email"
                        + " AND NOT EXISTS (SELECT 1 FROM CliTuAutoescuela AS T WHERE T.CliId = C.CliId OR T.CliTuAutoescuela = @Code)", "@Code", dr["code"], "@Email", dr["email"]);
                }
                return n;
            });
        }

        #endregion

        #region Super

        public Task<DataTable> GetBusNoticias(DateTime Desde, DateTime Hasta, bool SoloActivos) => BaseWS.WS.getDataTableBusNoticiasAsync(Desde, Hasta, !SoloActivos);

        /// <summary>Recargas de SMS de la autoescuela seleccionada.</summary>
        public Task<DataTable> GetBusSuperSMS(DateTime Desde, DateTime Hasta) => BaseWS.WS.getBusSMSSmRAsync(BBDD, Desde, Hasta);

        public Task<DataTable> getBusInformes(string Nombre, string BBDD, string Maquina, string Informe)
        {
            return Task.Run(new BusInformesQuery { Owner = this, BusinessDate = Nombre, ReportFrom = BBDD, ReportTo = Maquina, ReportScope = Informe }.FetchInformes);
        }

        public Task<DataSet> getDTDetAutoescuelas(Guid AutId) => Task.Run(new AutoschoolDetailsQuery { owner = this, id = AutId }.Load);
        public Task<DataTable> getDetSmsRecarga(Guid SmRId) => TmNombre(Task.Run(new GuidQueryArgs { owner = this, rechargeUserId = SmRId }.Execute), "SmsRecargas");
        public Task<DataTable> getDetNoticia(Guid NotId) => TmNombre(BaseWS.WS.getDetNoticiasAsync(NotId), "Noticias");
        public Task<DataTable> getEnvioEmail() => BaseWS.WS.getDataEnvioEmailAsync();

        public async Task<DataTable> getComboEnvioEmail()
        {
            DataTable dt = await getEnvioEmail();
            DataTable r = new DataTable("EnvioEmail");
            r.Columns.Add("Value", typeof(Guid));
            r.Columns.Add("Display", typeof(string));
            foreach (DataRow dr in dt.Rows) r.Rows.Add(dr["EMaId"], dr["EMaNombre"]);
            return r;
        }

        /// <summary>Graba la autoescuela en el servidor; si ya existía, el servicio actualiza su base de datos.</summary>
        public int setDetAutoescuelas(DataTable dt, string BBDD, bool Existente)
        {
            int n = BaseWS.WS.DataTableManager(dt, false);
            if (Existente) BaseWS.WS.ActualizaAutoescuela(BBDD);
            return n;
        }

        /// <summary>Cambio de contraseña del superusuario conectado; lo comprueba el servicio y devuelve su respuesta.</summary>
        public Task<string> setSuperPassword(string Old, string New, string New2) => BaseWS.WS.setSuperPasswordAsync(SUsIdSeleccionada, Old, New, New2);

        /// <summary>Consulta escrita por el usuario, por la conexión en curso (la forzada del servicio SQL en modo super).</summary>
        public Task<DataTable> getSqlRemoto(string Sql) => TmNombre(CreateDbAccess(false).SqlSelectDTAsync(Sql), "SqlRemoto");

        public int setDetNoticia(DataTable dt) => BaseWS.WS.DataTableManager(dt, false);
        public int setDetSmsRecarga(DataTable dt) => BaseWS.WS.DataTableManager(dt, false);

        #endregion
    }
}
