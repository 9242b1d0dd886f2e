using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Facturas y cajas

        private static readonly string[] CamposSerie = { "Fra", "Alb", "Rec" };

        /// <summary>Tipos de arqueo: Z y X cuentan la caja, + y - la mueven, C es el inicio de un arqueo ciego.</summary>
        public Task<DataTable> getComboArqueoTipos()
        {
            DataTable dt = new DataTable("ArqueoTipos");
            dt.Columns.Add("Value", typeof(string));
            dt.Columns.Add("Display", typeof(string));
            dt.Rows.Add("Z", "Arqueo Z");
            dt.Rows.Add("X", "Arqueo X");
            dt.Rows.Add("+", "Entrada de caja");
            dt.Rows.Add("-", "Salida de caja");
            dt.Rows.Add("C", "Inicio de arqueo ciego");
            return Task.FromResult(dt);
        }

        public Task<DataTable> getComboPagoFormas(bool Activo, bool Defecto, bool Todas = false)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Activo", Activo && !Todas);
            return db.SqlSelectDTAsync("SELECT FPaId AS Value, FPaNombre AS Display, FPaActivo AS Activo, "
                + (Defecto ? "FPaDefecto" : "CAST(0 AS bit)") + " AS Defecto FROM PagoFormas"
                + " WHERE @Activo = 0 OR FPaActivo = 1 ORDER BY FPaNombre");
        }

        /// <summary>
        /// Series de ingresos o gastos; Campo (Fra, Alb o Rec) antepone su prefijo al nombre. Modo 1 deja solo
        /// las series de ingresos de alguna sección (la facturación mensual); Defecto marca la de la sección seleccionada.
        /// </summary>
        public Task<DataTable> getComboFraSeries(bool Ingreso, bool Activo = true, bool Defecto = false, int Modo = -1, string Campo = "Fra")
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Ingreso", Ingreso);
            db.AddParam("@Activo", Activo);
            db.AddParam("@SecId", SecIdSeleccionada);
            string prefijo = CamposSerie.Contains(Campo) ? "ISNULL(FrSPrefijo" + Campo + ", '') + ' - ' + " : string.Empty;
            return db.SqlSelectDTAsync("SELECT FrSId AS Value, " + prefijo + "FrSNombre AS Display, FrSActivo AS Activo, "
                + (Defecto ? "CAST(CASE WHEN EXISTS (SELECT 1 FROM Secciones WHERE SecId = @SecId AND SecFrSIdIngresos = FrSId) THEN 1 ELSE 0 END AS bit)" : "CAST(0 AS bit)")
                + " AS Defecto FROM FraSeries WHERE FrSIngreso = @Ingreso AND (@Activo = 0 OR FrSActivo = 1)"
                + (Modo == 1 ? " AND FrSId IN (SELECT SecFrSIdIngresos FROM Secciones)" : string.Empty) + " ORDER BY FrSNombre");
        }

        /// <summary>Tipos de IVA para las líneas: value, text, Defecto y las columnas Iva* que se copian a cada línea.</summary>
        public Task<DataTable> getComboIvaPlus(bool Activo = true, bool ConSuplidos = true)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Activo", Activo);
            db.AddParam("@Suplidos", ConSuplidos);
            return db.SqlSelectDTAsync("SELECT IvaId AS value, IvaNombre AS text, IvaDefecto AS Defecto, IvaId, IvaNombre, IvaValor, IvaSuplido, IvaOrden FROM Iva"
                + " WHERE (@Activo = 0 OR ISNULL(IvaBaja, 0) = 0) AND (@Suplidos = 1 OR IvaSuplido = 0) ORDER BY IvaOrden");
        }

        public Task<DataTable> getComboVersionContaplus(bool Activo)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Activo", Activo);
            return db.SqlSelectDTAsync("SELECT EsqId AS Value, EsqNombre AS Display FROM ContaPlusEsquemas WHERE @Activo = 0 OR EsqActivo = 1 ORDER BY EsqOrden");
        }

        public Task<DatosFacturacion> getDatosFacturacion(Guid Id, bool IncluirDetalles = false) => getDatosFacturacionAsync(Id, IncluirDetalles);

        /// <summary>Líneas, totales por IVA y total de la factura (en este orden).</summary>
        public Task<DataTable[]> getDetFacturas(Guid FraId) => Task.Run(new Func<DataTable[]>(new GuidArrayArgs { Db = this, Id = FraId }.BuildSummaryTables));

        public int GetPTiCodeSeleccionado(Guid CliId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", CliId);
            object v = db.SqlOneField("SELECT TipPTiCode FROM vistaClientes LEFT JOIN ClienteTipos ON TipId = CliTipId WHERE CliId = @CliId");
            return sqlFormatter.IsNull(v) ? -1 : Convert.ToInt32(v);
        }

        /// <summary>Factura ligada a FraId por una rectificación del tipo dado (AN, RP, AR o CR); null si no hay.</summary>
        public Task<object> GetFacturaAsociada(Guid FraId, string Tipo)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@FraId", FraId);
                db.AddParam("@Tipo", Tipo);
                return db.SqlOneField("SELECT TOP 1 FraId FROM FraCab WHERE FraIdRect = @FraId AND FraTipoFac = @Tipo ORDER BY FraFAlta DESC");
            });
        }

        /// <summary>Última fecha de factura emitida de la serie (mensual o no, y de la sección si se da); SqlDateTime.MinValue si no hay.</summary>
        private DateTime MaxFechaFactura(Guid FrSId, bool Mensual, object SecId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@FrSId", FrSId);
            db.AddParam("@Mensual", Mensual);
            db.AddParam("@SecId", sqlFormatter.IsNull(SecId) ? DBNull.Value : SecId);
            object v = db.SqlOneField("SELECT MAX(FraFecha) FROM FraCab WHERE FraFrSId = @FrSId AND FraBorrador = 0 AND (@Mensual = 0 OR FraMensual = 1) AND (@SecId IS NULL OR FraSecId = @SecId)");
            return sqlFormatter.IsNull(v) ? SqlDateTime.MinValue.Value : (DateTime)v;
        }

        public Task<DateTime> getMaxFechaFacturaAsync(Guid FrSId, bool Mensual = false, object SecId = null) => Task.Run(() => MaxFechaFactura(FrSId, Mensual, SecId));

        public async Task<string> getMaxFechaFacturaString(Guid FrSId, bool Mensual = false, object SecId = null) => FechaTexto(await getMaxFechaFacturaAsync(FrSId, Mensual, SecId));

        public Task<DateTime> getMaxFechaBorrador(Guid SecId, Guid FrSId)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@FrSId", FrSId);
                db.AddParam("@SecId", SecId);
                object v = db.SqlOneField("SELECT MAX(FraFecha) FROM FraCab WHERE FraFrSId = @FrSId AND FraSecId = @SecId AND FraBorrador = 1 AND FraMensual = 1");
                return sqlFormatter.IsNull(v) ? SqlDateTime.MinValue.Value : (DateTime)v;
            });
        }

        public async Task<string> getMaxFechaBorradorString(Guid SecId, Guid FrSId) => FechaTexto(await getMaxFechaBorrador(SecId, FrSId));

        public static string FechaTexto(DateTime Fecha) => Fecha == SqlDateTime.MinValue.Value ? "Sin datos" : Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        /// <summary>Fecha del cargo sin facturar más antiguo de la sección; hoy si no queda ninguno.</summary>
        public Task<DateTime> getMinFechaCargoSinFacturar(Guid SecId, Guid FrSId)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@SecId", SecId);
                object v = db.SqlOneField("SELECT MIN(CarFecha) FROM Cargos INNER JOIN Movimientos ON MovId = CarMovId WHERE CarFraId IS NULL AND MovSecId = @SecId");
                return sqlFormatter.IsNull(v) ? Ahora.Today : ((DateTime)v).Date;
            });
        }

        public Task<DataTable> getBusExperto(Guid FrSId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@FrSId", FrSId);
            return db.SqlSelectDTAsync("SELECT * FROM FraExperto WHERE FExFrSId = @FrSId ORDER BY FExOrden");
        }

        /// <summary>
        /// Cargos sin facturar de la sección entre Desde y Hasta (con el filtro de alumnos si lo hay): "Cargos" para el
        /// borrador (en modo avanzado, Activo solo si lo cubre una regla experta activa), "FraClienteCero" los clientes
        /// con total cero, "Fra1" por concepto y "Fra2" por alumno, cada una con su fila 'Total', y las reglas expertas.
        /// </summary>
        public Task<DataSet> GetFraMensual(Guid SecId, Guid FrSId, DateTime Desde, DateTime Hasta, bool ModoAvanzado, object QueryFiltro)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@SecId", SecId);
                db.AddParam("@FrSId", FrSId);
                db.AddParam("@Desde", Desde.Date);
                db.AddParam("@Hasta", Hasta.Date.AddDays(1));
                db.AddParam("@Avanzado", ModoAvanzado);
                Func<string, string, string> regla = (campo, lista) => " AND (ISNULL(" + lista + ", '') = '' OR CHARINDEX(', ' + CONVERT(varchar(36), " + campo + ") + ', ', ', ' + REPLACE(" + lista + ", '''', '') + ', ') > 0)";
                string activo = "CAST(CASE WHEN @Avanzado = 0 OR EXISTS (SELECT 1 FROM FraExperto WHERE FExFrSId = @FrSId AND FExActivo = 1"
                    + regla("MovConId", "FExConIds") + regla("CliTipId", "FExTipIds") + regla("CliIdPermiso", "FExPerIds") + regla("CliIdGrupo", "FExGruIds") + ") THEN 1 ELSE 0 END AS bit)";
                string cargos = " FROM Cargos INNER JOIN Movimientos ON MovId = CarMovId INNER JOIN Clientes ON CliId = CarCliId"
                    + " WHERE CarFraId IS NULL AND Cargos.Activo = 1 AND MovSecId = @SecId AND CarFecha >= @Desde AND CarFecha < @Hasta"
                    + (sqlFormatter.IsNull(QueryFiltro) ? string.Empty : " AND CarCliId IN (SELECT A.CliId FROM Clientes A LEFT JOIN TipCli B ON B.CliId = A.CliId LEFT JOIN SecCli C ON C.CliId = A.CliId WHERE 1=1" + QueryFiltro + ")");
                DataSet ds = db.SqlSelectDS("SELECT CarId, CarCliId, CliNombre, CarFecha, CarNombre, CarUnidades, CarImporte, MovIvaId, MovConId, " + activo + " AS Activo" + cargos + " ORDER BY CliNombre, CarCliId, CarFecha;"
                    + " SELECT CarCliId" + cargos + " GROUP BY CarCliId HAVING SUM(CarUnidades * CarImporte) = 0;"
                    + " SELECT ISNULL(MovConcepto, CarNombre) AS Facturacion, COUNT(*) AS Cargos, SUM(CarUnidades) AS Unidades, SUM(CarUnidades * CarImporte) AS Importe, 1 AS orden" + cargos + " GROUP BY ISNULL(MovConcepto, CarNombre)"
                    + " UNION ALL SELECT 'Total', COUNT(*), ISNULL(SUM(CarUnidades), 0), ISNULL(SUM(CarUnidades * CarImporte), 0), 2" + cargos + ";"
                    + " SELECT CliNombre AS Facturacion, COUNT(*) AS Cargos, SUM(CarUnidades * CarImporte) AS Importe, 1 AS orden" + cargos + " GROUP BY CarCliId, CliNombre"
                    + " UNION ALL SELECT 'Total', COUNT(*), ISNULL(SUM(CarUnidades * CarImporte), 0), 2" + cargos + ";"
                    + " SELECT * FROM FraExperto WHERE FExFrSId = @FrSId ORDER BY FExOrden;"
                    + " SELECT COUNT(*) AS Reglas FROM FraExperto WHERE FExFrSId = @FrSId AND FExActivo = 1");
                string[] nombres = { "Cargos", "FraClienteCero", "Fra1", "Fra2", "FraExperto", "FraExpertoTotal" };
                for (int i = 0; i < nombres.Length; i++)
                    ds.Tables[i].TableName = nombres[i];
                ds.Tables["FraClienteCero"].PrimaryKey = new[] { ds.Tables["FraClienteCero"].Columns[0] };
                return ds;
            });
        }

        public Task<int> BorradorMensual(bool ModoAvanzado, DataTable Cargos, DataTable FraClienteCero, Guid SecId, Guid FrSId, DateTime Hasta, EventHandler Progreso)
            => ProcessAsync(Cargos, FrSId, Hasta, SecId, ModoAvanzado, FraClienteCero, Progreso);

        public Task<int> GetNumEmitirMensual(Guid SecId, Guid FrSId)
        {
            return Task.Run(() => IdsBorradorMensual(SecId, FrSId).Count);
        }

        private List<Guid> IdsBorradorMensual(Guid SecId, Guid FrSId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@SecId", SecId);
            db.AddParam("@FrSId", FrSId);
            return db.SqlSelectDT("SELECT FraId FROM FraCab WHERE FraFrSId = @FrSId AND FraSecId = @SecId AND FraBorrador = 1 AND FraMensual = 1 ORDER BY FraFecha, FraNombre")
                .AsEnumerable().Select(r => (Guid)r[0]).ToList();
        }

        /// <summary>
        /// Números de una serie para Cuantas facturas cuando el servicio ha reservado el bloque que acaba en Ultimo.
        /// </summary>
        public static int[] NumerosSerie(int Ultimo, int Cuantas)
        {
            return Enumerable.Range(Ultimo - Cuantas + 1, Cuantas).ToArray();
        }

        /// <summary>
        /// Emite los borradores: el servicio reserva un bloque de números de la serie (Campo: Fra, Alb o Rec) y cada
        /// factura toma el suyo, en el orden de la lista, con la fecha dada (o la suya si es null).
        /// </summary>
        public bool EmitirFacturas(string BBDD, List<Guid> FraIds, Guid FrSId, string Campo, DateTime? Fecha)
        {
            if (FraIds == null || FraIds.Count == 0 || !CamposSerie.Contains(Campo))
                return false;
            int ultimo = BaseWS.WS.NextFrSNumeracion(BBDD, FrSId, Campo, FraIds.Count);
            if (ultimo == -1)
                return false;
            int[] numeros = NumerosSerie(ultimo, FraIds.Count);
            IDbAccess db = CreateDbAccess(false);
            for (int i = 0; i < FraIds.Count; i++)
            {
                db.AddParam("@FraId", FraIds[i]);
                db.AddParam("@Numero", numeros[i]);
                db.AddParam("@Fecha", Fecha.HasValue ? (object)Fecha.Value.Date : DBNull.Value);
                db.SqlExecNonQuery("UPDATE FraCab SET FraNumeracion = @Numero, FraFecha = ISNULL(@Fecha, FraFecha), FraBorrador = 0 WHERE FraId = @FraId AND FraBorrador = 1");
            }
            return true;
        }

        /// <summary>Emite los borradores mensuales de la sección y serie por lotes; -1 si el usuario lo cancela.</summary>
        public Task<int> EmitirMensual(string BBDD, Guid SecId, Guid FrSId, DateTime? Fecha, EventHandler Progreso)
        {
            return Task.Run(() =>
            {
                CancelarFacturacion = false;
                List<Guid> ids = IdsBorradorMensual(SecId, FrSId);
                int lote = Math.Min(256, Math.Max(16, ids.Count / 10));
                for (int i = 0; i < ids.Count; i += lote)
                {
                    if (CancelarFacturacion)
                        return -1;
                    if (!EmitirFacturas(BBDD, ids.Skip(i).Take(lote).ToList(), FrSId, "Fra", Fecha))
                        return i;
                    Progreso?.Invoke((decimal)Math.Min(i + lote, ids.Count) / ids.Count, null);
                }
                return ids.Count;
            });
        }

        /// <summary>Deudas de facturas emitidas de la serie con más de seis meses a la fecha Hasta; Tables[1] lleva el total.</summary>
        public Task<DataSet> FacturarClientesAbonarDeuda(Guid FrSId, DateTime Hasta)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@FrSId", FrSId);
                db.AddParam("@Limite", Hasta.Date.AddMonths(-6));
                string deudas = " FROM FraCab INNER JOIN Cargos ON CarFraId = FraId INNER JOIN Clientes ON CliId = FraCliId"
                    + " WHERE FraFrSId = @FrSId AND FraBorrador = 0 AND FraAnulada = 0 AND FraTipoFac IS NULL AND FraFecha <= @Limite AND CarPagId IS NULL";
                DataSet ds = db.SqlSelectDS("SELECT CliId, FraId, CAST(1 AS bit) AS Activo, CliNombre, FraFrSPrefijo, FraNumeracion, FraFecha, SUM(CarUnidades * CarImporte) AS _Deuda"
                    + deudas + " GROUP BY CliId, FraId, CliNombre, FraFrSPrefijo, FraNumeracion, FraFecha HAVING SUM(CarUnidades * CarImporte) > 0 ORDER BY CliNombre, FraFecha;"
                    + " SELECT ISNULL(SUM(CarUnidades * CarImporte), 0) AS _Deuda" + deudas);
                return ds;
            });
        }

        public Task FacturarAbonarDeudaFactura(List<Guid> FraIds, EventHandler Progreso)
        {
            NotifyBatchStateMachine sm = new NotifyBatchStateMachine { Owner = this, Ids = FraIds, Completed = Progreso, State = -1, Builder = AsyncTaskMethodBuilder.Create() };
            sm.Builder.Start(ref sm);
            return sm.Builder.Task;
        }

        /// <summary>Alumnos con cargos sin facturar en la sección (o en las secciones de la serie) a los que les falta el DNI o la dirección.</summary>
        public Task<DataTable> FacturarFaltanDatosAlumnos(object SecId, object FrSId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@SecId", sqlFormatter.IsNull(SecId) ? DBNull.Value : SecId);
            db.AddParam("@FrSId", sqlFormatter.IsNull(FrSId) ? DBNull.Value : FrSId);
            return db.SqlSelectDTAsync("SELECT CliId, CliNombre, CliDni, CliDomicilio, CliCodPos, CliPoblacion FROM vistaClientes"
                + " WHERE EXISTS (SELECT 1 FROM Cargos INNER JOIN Movimientos ON MovId = CarMovId WHERE CarCliId = CliId AND CarFraId IS NULL"
                + " AND (@SecId IS NULL OR MovSecId = @SecId) AND (@FrSId IS NULL OR MovSecId IN (SELECT SecId FROM Secciones WHERE SecFrSIdIngresos = @FrSId)))"
                + " AND (ISNULL(CliDni, '') = '' OR ISNULL(CliDomicilio, '') = '' OR ISNULL(CliCodPos, '') = '' OR ISNULL(CliPoblacion, '') = '') ORDER BY CliNombre");
        }

        public Task<int> GenerarContaPlusFile(Guid FrSId, string Serie, bool EsIngresos, DateTime Desde, DateTime Hasta, string NDesde, string NHasta, Guid Version, bool AsientosCaja, string Carpeta, EventHandler Progreso)
            => RunReportAsync(EsIngresos, FrSId, Desde, Hasta, NDesde, NHasta, Version, Serie, AsientosCaja, Progreso, Carpeta);

        /// <summary>Pasa los cargos de la factura anulada o rectificada a la nueva.</summary>
        public int AbonaCargosFactura(Guid FraIdOriginal, Guid FraIdNueva)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Original", FraIdOriginal);
            db.AddParam("@Nueva", FraIdNueva);
            return db.SqlExecNonQuery("UPDATE Cargos SET CarFraId = @Nueva WHERE CarFraId = @Original");
        }

        /// <summary>Rellena _MovId de cada línea con el movimiento de su cargo en la factura original (por _CarId, o por nombre).</summary>
        public void LlenarMovId(DataTable FraLin, Guid FraId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@FraId", FraId);
            DataTable cargos = db.SqlSelectDT("SELECT CarId, CarMovId, CarNombre FROM Cargos WHERE CarFraId = @FraId ORDER BY CarFecha");
            bool conCarId = FraLin.Columns.Contains("_CarId");
            foreach (DataRow lin in FraLin.Rows)
            {
                DataRow car = cargos.AsEnumerable().FirstOrDefault(c => conCarId && c["CarId"].Equals(lin["_CarId"]))
                    ?? cargos.AsEnumerable().FirstOrDefault(c => c["CarNombre"].ToString() == lin["FrLNombre"].ToString());
                if (car == null)
                    continue;
                lin["_MovId"] = car["CarMovId"];
                cargos.Rows.Remove(car);
            }
        }

        /// <summary>Liga a la factura o recibo los cargos (o pagos) elegidos; la lista llega ya en SQL desde la pantalla.</summary>
        public int SetAlumnosCargosSinFacturar(Guid FraId, string CarIds)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@FraId", FraId);
            return db.SqlExecNonQuery("UPDATE Cargos SET CarFraId = @FraId WHERE CarFraId IS NULL AND CarId IN (" + ListaIds(db, "@Car", CarIds) + ")");
        }

        public int SetAlumnosPagosSinRecibo(Guid FraId, string PagIds)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@FraId", FraId);
            return db.SqlExecNonQuery("UPDATE Pagos SET PagFraId = @FraId WHERE PagFraId IS NULL AND PagId IN (" + ListaIds(db, "@Pag", PagIds) + ")");
        }

        /// <summary>Añade como parámetros los ids de una lista SQL separada por comas y devuelve sus nombres.</summary>
        private static string ListaIds(IDbAccess db, string Prefijo, string Ids)
        {
            List<string> ids = (Ids ?? string.Empty).Split(',').Select(s => s.Trim(' ', '\'')).Where(s => s.Length > 0).ToList();
            for (int i = 0; i < ids.Count; i++)
                db.AddParam(Prefijo + i, new Guid(ids[i]));
            return ids.Count == 0 ? "NULL" : string.Join(",", ids.Select((s, i) => Prefijo + i));
        }

        /// <summary>Nombres de los otros registros de la tabla cuya subcuenta coincide con la dada; vacío si no hay.</summary>
        public async Task<string> CheckSubcuentaDuplicada(string Subcuenta, Guid Id, string Tabla, string CampoConta, string CampoId, string CampoNombre)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Subcuenta", Subcuenta);
            db.AddParam("@Id", Id);
            DataTable dt = await db.SqlSelectDTAsync("SELECT " + CampoNombre + " FROM " + Tabla + " WHERE ISNULL(" + CampoConta + ", '') <> '' AND RIGHT(@Subcuenta, LEN(" + CampoConta + ")) = " + CampoConta + " AND " + CampoId + " <> @Id");
            return dt.Rows.Count == 0 ? string.Empty : "Subcuenta ya asignada a: " + string.Join(", ", dt.AsEnumerable().Select(r => r[0].ToString())) + Environment.NewLine;
        }

        public Task<DataTable> getBusDirecciones(string Busqueda, int DrTCode, object SecId, int Activo)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Busqueda", "%" + Busqueda + "%");
            db.AddParam("@DrTCode", DrTCode);
            db.AddParam("@SecId", sqlFormatter.IsNull(SecId) ? DBNull.Value : SecId);
            return db.SqlSelectDTAsync("SELECT * FROM vistaDirecciones WHERE DirDrTCode = @DrTCode AND (@SecId IS NULL OR DirSecId = @SecId)"
                + (Activo >= 0 ? " AND DirActivo = " + (Activo == 1 ? "1" : "0") : string.Empty)
                + " AND (DirNombre LIKE @Busqueda OR DirDni LIKE @Busqueda OR DirConta LIKE @Busqueda) ORDER BY DirNombre");
        }

        /// <summary>
        /// Resumen del año: por meses, por trimestres, total, y retenciones (modelo 147) por cliente y por proveedor.
        /// </summary>
        public Task<DataSet> getResumenFacturas(object FrSIdIng, object FrSIdGas, int Ano, bool Ingresos, bool Gastos)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@Ing", Ingresos && !sqlFormatter.IsNull(FrSIdIng) ? FrSIdIng : DBNull.Value);
                db.AddParam("@Gas", Gastos && !sqlFormatter.IsNull(FrSIdGas) ? FrSIdGas : DBNull.Value);
                db.AddParam("@Ano", Ano);
                string lineas = " FROM FraCab INNER JOIN FraLin ON FrLFraId = FraId WHERE FraBorrador = 0 AND YEAR(FraFecha) = @Ano AND (FraFrSId = @Ing OR FraFrSId = @Gas)";
                string importes = " SUM(CASE WHEN FraIngreso = 1 THEN FrLUnidades * FrLImporte ELSE 0 END) AS Ingresos, SUM(CASE WHEN FraIngreso = 0 THEN FrLUnidades * FrLImporte ELSE 0 END) AS Gastos,"
                    + " SUM(CASE WHEN FraIngreso = 1 THEN FrLUnidades * FrLImporte ELSE -FrLUnidades * FrLImporte END) AS Saldo";
                string retenciones = " SELECT FraNombre, FraCif, SUM(FrLUnidades * FrLImporte) AS Importe" + lineas + " AND FraIngreso = {0} GROUP BY FraNombre, FraCif ORDER BY FraNombre;";
                DataSet ds = db.SqlSelectDS("SELECT MONTH(FraFecha) AS Mes," + importes + lineas + " GROUP BY MONTH(FraFecha) ORDER BY Mes;"
                    + " SELECT (MONTH(FraFecha) + 2) / 3 AS Trimestre," + importes + lineas + " GROUP BY (MONTH(FraFecha) + 2) / 3 ORDER BY Trimestre;"
                    + " SELECT" + importes + lineas + ";"
                    + string.Format(retenciones, 1) + string.Format(retenciones, 0));
                return ds;
            });
        }

        /// <summary>Búsqueda de facturas (FraCab) del listado busFacturas. Un filtro null/DBNull/vacío no filtra; TipId Guid.Empty
        /// ("Cliente ingresos") busca FraCliId NULL y FPaId Guid.Empty ("No pagado") FraFPaId NULL;
        /// los estados (Normales...Borradores) a false excluyen los suyos; Enviadas/Impresas a true exigen la marca.
        /// Tablas: FraCab, Iva (bases por FrLIvaId), Total, _Pago (por forma de pago) y _PagoTotal.</summary>
        public Task<DataSet> getBusFacturas(bool Factura, bool Ingreso, object FrSId, DateTime Desde, DateTime Hasta, object nDesde, object nHasta, object TipId, object FPaId, object Busqueda, object SuNumero, object CliId,
            bool? Normales, bool? Anuladas, bool? Rectificadas, bool? Enviadas, bool? Impresas, bool? Borradores, bool Manual, bool Mensual)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                Func<object, bool> hay = v => v != null && v != DBNull.Value && v.ToString().Length > 0;
                string w = " WHERE FraFactura = @Factura AND FraIngreso = @Ingreso AND FraFecha >= @Desde AND FraFecha < @Hasta";
                db.AddParam("Factura", Factura);
                db.AddParam("Ingreso", Ingreso);
                db.AddParam("Desde", Desde.Date);
                db.AddParam("Hasta", Hasta.Date.AddDays(1));
                if (hay(FrSId)) { w += " AND FraFrSId = @FrSId"; db.AddParam("FrSId", FrSId); }
                if (hay(nDesde)) { w += " AND FraNumeracion >= @nDesde"; db.AddParam("nDesde", nDesde); }
                if (hay(nHasta)) { w += " AND FraNumeracion <= @nHasta"; db.AddParam("nHasta", nHasta); }
                if (Guid.Empty.Equals(TipId)) w += " AND FraCliId IS NULL";
                else if (hay(TipId)) { w += " AND FraCliId IN (SELECT CliId FROM Clientes WHERE CliTipId = @TipId)"; db.AddParam("TipId", TipId); }
                if (Guid.Empty.Equals(FPaId)) w += " AND FraFPaId IS NULL";
                else if (hay(FPaId)) { w += " AND FraFPaId = @FPaId"; db.AddParam("FPaId", FPaId); }
                if (hay(Busqueda)) { w += " AND (FraNombre LIKE @Busqueda OR FraCif LIKE @Busqueda)"; db.AddParam("Busqueda", "%" + Busqueda + "%"); }
                if (hay(SuNumero)) { w += " AND FraSuNumeracion = @SuNumero"; db.AddParam("SuNumero", SuNumero); }
                if (hay(CliId)) { w += " AND FraCliId = @CliId"; db.AddParam("CliId", CliId); }
                if (Normales == false) w += " AND (FraAnulada = 1 OR FraRectificada = 1 OR FraBorrador = 1)";
                if (Anuladas == false) w += " AND FraAnulada = 0";
                if (Rectificadas == false) w += " AND FraRectificada = 0";
                if (Borradores == false) w += " AND FraBorrador = 0";
                if (Enviadas == true) w += " AND FraEnviada = 1";
                if (Impresas == true) w += " AND FraImpresa = 1";
                if (!Manual) w += " AND FraManual = 0";
                if (!Mensual) w += " AND FraMensual = 0";
                string lin = " FROM FraLin INNER JOIN FraCab ON FrLFraId = FraId" + w;
                DataSet ds = db.SqlSelectDS("SELECT FraCab.*, FraCliId AS CliId, FPaNombre FROM FraCab LEFT JOIN PagoFormas ON FPaId = FraFPaId" + w + " ORDER BY FraFecha, FraNumeracion;"
                    + " SELECT FrLIvaId AS IvaId, SUM(FrLUnidades * FrLImporte) AS Base, 1 AS Activo" + lin + " GROUP BY FrLIvaId;"
                    + " SELECT COUNT(DISTINCT FraId) AS Facturas, ISNULL(SUM(FrLUnidades * FrLImporte), 0) AS Total" + lin + ";"
                    + " SELECT FPaId, FPaNombre, SUM(FrLUnidades * FrLImporte) AS Total, 1 AS Activo" + " FROM FraLin INNER JOIN FraCab ON FrLFraId = FraId INNER JOIN PagoFormas ON FPaId = FraFPaId" + w + " GROUP BY FPaId, FPaNombre;"
                    + " SELECT ISNULL(SUM(FrLUnidades * FrLImporte), 0) AS Total" + lin + " AND FraFPaId IS NOT NULL");
                string[] nombres = { "FraCab", "Iva", "Total", "_Pago", "_PagoTotal" };
                for (int i = 0; i < nombres.Length && i < ds.Tables.Count; i++)
                    ds.Tables[i].TableName = nombres[i];
                return ds;
            });
        }

        public Task<DataSet> getBusFacturas(Guid CliId)
        {
            return getBusFacturas(true, true, null, new DateTime(1900, 1, 1), new DateTime(2999, 12, 31), null, null, null, null, null, null, CliId, null, null, null, null, null, null, true, true);
        }

        #endregion
    }
}
