using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Consultas síncronas: usuarios, facturas, tarifas y orden

        private void CrearUsuarioSqlServer(string BBDD)
        {
            SqlServerLocal.CrearUsuarioSqlServer(BBDD, SqlTextCatalog.ResolveString(-486916583), SqlTextCatalog.ResolveString(-486916594));
        }

        private DataTable GetDatosLaporEmpresa()
        {
            return CreateDbAccess(false).SqlSelectDT("SELECT * FROM Empresas");
        }

        private DataTable getFacDefinicionesDelIdioma(Guid IdiId)
        {
            return new ClientTableArgs { Owner = this, Id = IdiId }.LoadById();
        }

        public void FacEliminarBorrador(Guid SecId, Guid FrSId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("FrSId", FrSId);
            db.AddParam("SecId", SecId);
            db.SqlExecNonQuery("DELETE FraLin WHERE FrLFraId IN (SELECT FraId FROM FraCab WHERE FraFrSId = @FrSId AND FraSecId = @SecId AND FraBorrador = 1 AND FraMensual = 1); "
                + "DELETE FraCab WHERE FraFrSId = @FrSId AND FraSecId = @SecId AND FraBorrador = 1 AND FraMensual = 1");
        }

        private string GetConcatenatedText(string code, string leftTable, string joinTable, string rightTable, string linkTable, Guid itemId)
        {
            return new ConcatenatedTextLoader { Owner = this, Code = code, LeftTable = leftTable, JoinTable = joinTable, RightTable = rightTable, LinkTable = linkTable, ItemId = itemId }.GetConcatenatedText();
        }

        private DataTable BuildBreakdown(Guid itemId, Guid groupId, Guid categoryId)
        {
            return new FetchContext { Owner = this, ItemId = itemId, GroupId = groupId, CategoryId = categoryId }.BuildBreakdown();
        }

        private Task<bool> SyncFixedTablesAsync(bool includeAll)
        {
            return new RetryContext3 { Owner = this, IncludeAll = includeAll }.SyncFixedTablesAsync();
        }

        private DataTable LoadCachedTable(bool includeHistory)
        {
            return new CachedTableLoader5 { Owner = this, IncludeHistory = includeHistory }.LoadCachedTable();
        }

        private DateTime Execute(Guid id, bool flag, object parameter)
        {
            string fecha = UltimaFecha(id, flag, parameter).GetAwaiter().GetResult();
            return DateTime.TryParse(fecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime valor) ? valor : DateTime.MinValue;
        }

        private DataTable Load(Guid id)
        {
            return LoadDetails(id);
        }

        private DataTable Load(int index)
        {
            return new TableByIdLoader2 { Owner = this, Code = index }.LoadById();
        }

        private DataTable SelectCached(bool includeExtra)
        {
            return new CachedTableQuery3 { Owner = this, IncludeInactive = includeExtra }.SelectCached();
        }

        private DataSet BuildReport(bool includeDeleted, object filterA, bool includeAll, object filterB, DateTime fromDate, DateTime toDate, object filterC, object filterD, object filterE, object filterF, object filterG, object filterH, object filterI, object filterJ, object filterK, object filterL, bool flagA, bool flagB, object filterM, object filterN)
        {
            return new DataSetLoadContext { Owner = this, IsDetailed = includeDeleted, ProductId = filterA, IncludeCanceled = includeAll, Channel = filterB, DateFrom = fromDate, DateTo = toDate, AgencyId = filterC, ClientId = filterD, SearchName = filterE, SearchCode = filterF, MinQuantity = filterG, MaxQuantity = filterH, IsPriority = filterI, IsFlagged = filterJ, IsSpecial = filterK, IsFree = filterL, IsNotified = flagA, IsPaid = flagB, IsActive = filterM, IsBlocked = filterN }.BuildReport();
        }

        private DataTable LoadCachedResults(bool includeExtra)
        {
            return new BoolLoadContext { Owner = this, IncludeExtra = includeExtra }.LoadCachedResults();
        }

        private bool ExisteId(Guid id)
        {
            return id != Guid.Empty && id != ConstanteNuevoId;
        }

        private DataSet LoadSelectionDataSet(string Tabla)
        {
            return getSeleccionado(Tabla).GetAwaiter().GetResult();
        }

        private DataTable Execute(int pMaxRows)
        {
            return new PagedListQuery2 { owner = this, maxRows = pMaxRows }.Execute();
        }

        private DataTable LoadNamedTable(string pNombre)
        {
            return SelectSystemTable(pNombre);
        }

        private void AddRequestParameters(Guid ticket, Guid pId, WS.SolicitudPruebaAptitudRequest xmlDoc, bool pOpcion1, bool pOpcion2, object pIdProfesor, object pValor, Guid pIdCentro)
        {
            new AptitudeRequestContext { Owner = this, RequestId = ticket, Id = pId, Request = xmlDoc, FlagA = pOpcion1, FlagB = pOpcion2, TeacherId = pIdProfesor, ValueB = pValor, CenterId = pIdCentro }.AddRequestParameters();
        }

        public DataTable GetTasaUsuLibreOfficeNoAsync(Guid UsuId, string Codigo)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddSql("SELECT * FROM Tasas WHERE UsuId = @UsuId AND TasTCode = @Codigo AND ISNULL(Usada, 0) = 0");
            db.AddParam("UsuId", UsuId);
            db.AddParam("Codigo", Codigo);
            return db.SqlSelectDT();
        }

        private DataTable GetDataTableNoAsync()
        {
            return new IdParams { owner = this, limit = -1 }.Load();
        }

        private DataSet getDataSet(string strSql)
        {
            return CreateDbAccess(false).SqlSelectDS(strSql);
        }

        private DataTable SelectTableWork()
        {
            return new CachedQuery { owner = this, includeArchived = false, top = -1 }.Load();
        }

        private DataTable SelectTableUncheckedWork()
        {
            return new CachedQuery { owner = this, includeArchived = true, top = -1 }.Load();
        }

        public DataTable GetCitasPeticionPtesNoAsync(string Peticion)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddSql("SELECT * FROM Citas WHERE CitPeticion = @Peticion AND CitPendiente = 1");
            db.AddParam("Peticion", Peticion);
            return db.SqlSelectDT();
        }

        public Task setFraImpresaAsync(List<string> FraIds)
        {
            return Task.Run(() => SetFraMarca(FraIds, "FraImpresa"));
        }

        public Task setFraEnviadaAsync(List<string> FraIds)
        {
            return Task.Run(() => SetFraMarca(FraIds, "FraEnviada"));
        }

        private int SetFraMarca(List<string> FraIds, string Campo)
        {
            if (FraIds == null || FraIds.Count == 0)
                return 0;
            IDbAccess db = CreateDbAccess(false);
            for (int i = 0; i < FraIds.Count; i++)
                db.AddParam("Fra" + i, new Guid(FraIds[i]));
            return db.SqlExecNonQuery("UPDATE FraCab SET " + Campo + " = 1 WHERE FraId IN (" + string.Join(",", FraIds.Select((f, i) => "@Fra" + i)) + ")");
        }

        public DataTable GetClienteTarifaLineasNoAsync(Guid idClienteTarifa, Guid idCompania, Guid idProductoTarifa, bool excluirNoExportadoAS400)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddSql("SELECT * FROM fcTarifasLineas WHERE TarId = @TarId");
            db.AddParam("TarId", idClienteTarifa);
            if (idCompania != Guid.Empty)
            {
                db.AddSql(" AND EmpId = @EmpId");
                db.AddParam("EmpId", idCompania);
            }
            if (idProductoTarifa != Guid.Empty)
            {
                db.AddSql(" AND TaLId = @TaLId");
                db.AddParam("TaLId", idProductoTarifa);
            }
            if (excluirNoExportadoAS400)
                db.AddSql(" AND TaLExportaAS400 = 1");
            return db.SqlSelectDT();
        }

        /// <summary>Sube o baja el registro una posición en el orden de su tabla.</summary>
        public Task ordenRow(string tabla, Guid Id, DirOrden direccion = DirOrden.Abajo, string filtro = "") => ordenRow(string.Empty, Id, direccion, tabla, filtro, 0);

        public Task ordenRow(string campo, Guid Id, DirOrden direccion, string tabla, string filtro, int posicion)
        {
            if (tabla == string.Empty) { tabla = campo; campo = string.Empty; }
            return Task.Run(() => new OrderPositionUpdater { Owner = this, Column = campo, ParentId = Id, Direction = direccion, TableName = tabla, Filter = filtro, Position = posicion }.UpdatePositions());
        }

        private DataTable GetBBDDLocalSync()
        {
            return GetBBDDLocalNoAsync();
        }

        private DataTable LoadDatabases()
        {
            return CreateDbAccess(true).SqlSelectDT("SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name");
        }

        private List<DateTime> GetFiestasSync(DateTime Ini, DateTime Fin)
        {
            return Fiestas(Ini, Fin).GetAwaiter().GetResult().Rows.Cast<DataRow>().Select(r => (DateTime)r[0]).ToList();
        }

        public DataTable GetRelacionAgrupacionesNoAsync(bool DepenPrf, Guid RelId)
        {
            return RelAgrupaciones(DepenPrf, RelId);
        }

        private Task<int> RunAsync(bool includeAll, object filter, DateTime startDate, DateTime endDate, object clientFilter, object vehicleFilter, object invoiceFilter, object paymentFilter, bool isDetailed, EventHandler completed, object tag)
        {
            return new AsyncReportRequest { Db = this, IncludeAll = includeAll, Filter = filter, StartDate = startDate, EndDate = endDate, ClientFilter = clientFilter, VehicleFilter = vehicleFilter, InvoiceFilter = invoiceFilter, PaymentFilter = paymentFilter, IsDetailed = isDetailed, Completed = completed, Tag = tag }.RunExportAsync();
        }

        private DataTable DePaginaSeleccionada_1Vez(DateTime pFecha1, DateTime pFecha2, ParamCaducidades pParams)
        {
            return GetCaducidadesNoAsync(pFecha1, pFecha2, pParams);
        }

        private DataTable DePaginaSeleccionadaTodos_1Vez(DateTime pFecha1, DateTime pFecha2, object pBuscarRango, object pBuscarEmpleado, object pIdEmpresaVisor, object pIdCentro)
        {
            return new DateRangeQuery { Owner = this, DateFrom = pFecha1, DateTo = pFecha2, FilterOne = pBuscarRango, FilterTwo = pBuscarEmpleado, RangeStart = pIdEmpresaVisor, RangeEnd = pIdCentro }.BuildDateRangeQuery();
        }

        private DataTable getfichajesSeleccionado_1Vez(bool trabajador, bool incidencia, bool huella, Guid pIdEmpresaVisor, Guid pIdCentro, bool pConVacio)
        {
            return new FilteredListQuery { Owner = this, HasDateRange = trabajador, IncludePending = incidencia, ExcludeInactive = huella, FilterId = pIdEmpresaVisor, EndId = pIdCentro, IncludeEmptyRow = pConVacio }.Load();
        }

        #endregion

        #region Consultas síncronas: autoescuela, caducidades, huellas y relaciones

        public string BBDDConta = string.Empty;

        private DataTable LoadAutoescuela()
        {
            return new AutoschoolDetailsQuery { owner = this, id = SecIdSeleccionada }.Load().Tables[0];
        }

        private DataTable LoadDefaultTable()
        {
            return DelegateCache.DefaultTableSource.Tabla = new CachedSelectClosure { Owner = this, IncludeExtra = false }.SelectCached();
        }

        private void RunMaintenance()
        {
            CreateDbAccess(true).SqlExecNonQuery("EXEC sp_updatestats");
        }

        /// <summary>Último fichaje del alumno o usuario en la tabla de registros de NombreTabla (Clientes/Usuarios).</summary>
        public DataRow getLastRecordNoAsync(Guid IdAlumno, string NombreTabla)
        {
            NombreTabla = NombreTabla ?? "Clientes";
            string prefijo = NombreTabla.Substring(0, 2) + "R";
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("Id", IdAlumno);
            DataTable tb = db.SqlSelectDT("SELECT TOP 1 * FROM [" + NombreTabla + "Registros] WHERE " + prefijo + NombreTabla.Substring(0, 3) + "Id = @Id ORDER BY " + prefijo + "FAlta DESC");
            return tb.Rows.Count == 0 ? null : tb.Rows[0];
        }

        private int GetIntValue()
        {
            return new CountContext2 { Owner = this }.Count();
        }

        private DataTable ReloadTable()
        {
            return new CachedSelectClosure { Owner = this, IncludeExtra = true }.SelectCached();
        }

        private void DeactivateRecord(string Tabla, bool Activo)
        {
            IDbAccess db = CreateDbAccess(false);
            string clave = SelectSystemTable(Tabla).Rows[0]["TablaClave"].ToString();
            db.AddParam("Activo", Activo);
            db.AddParam("Id", IdSeleccionado);
            db.SqlExecNonQuery("UPDATE [" + Tabla + "] SET " + clave.Substring(0, 3) + "Activo = @Activo WHERE [" + clave + "] = @Id");
        }

        private string LoadText()
        {
            return new SingleFieldClosure { Owner = this, Key = IdSeleccionado.ToString() }.Lookup();
        }

        private DataTable GetdtACuenta(Guid CueId)
        {
            return new ExportContext { Owner = this, Id = CueId }.LoadById();
        }

        public DataTable GetCaducidadesNoAsync(DateTime pdDesde, DateTime pdHasta, ParamCaducidades poParam, bool pbMuestraDGT = false)
        {
            return new DateRangeQuery { Owner = this, DateFrom = pdDesde, DateTo = pdHasta, FilterOne = poParam.CliId == Guid.Empty ? DBNull.Value : (object)poParam.CliId,
                FilterTwo = poParam.SecId == Guid.Empty ? DBNull.Value : (object)poParam.SecId, RangeStart = DBNull.Value, RangeEnd = DBNull.Value }.BuildDateRangeQuery();
        }

        private DataTable getParametrosNoAsync(Guid ParId)
        {
            return new GuidArgs3 { Owner = this, Id = ParId }.SelectById();
        }

        private object GetTiendaNoAsync(string Tienda)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddSql("SELECT TieId FROM Tiendas WHERE TieCodigo = @Tienda");
            db.AddParam("Tienda", Tienda);
            return db.SqlOneField();
        }

        private DataTable getLibrosNoAsync()
        {
            return new CachedFilterQuery { Owner = this }.LoadCached();
        }

        /// <summary>Fecha de la última factura de la serie (y sección); una nueva no puede ser anterior.</summary>
        public DateTime getMaxFechaFactura(Guid FrSId, bool Mensual, object SecId) => MaxFechaFactura(FrSId, Mensual, SecId);

        private DataTable getConfig(string Nombre)
        {
            return new FilteredSelectBuilder { Owner = this, Filter = Nombre }.BuildFilteredTable();
        }

        public bool HayTasasDisponiblesNoAsync(string Codigo)
        {
            return GetTasaUsuLibreOfficeNoAsync(UsuIdSeleccionada, Codigo).Rows.Count > 0;
        }

        private DataTable GetProductoPrincipal()
        {
            return GetProductoPrincipalDependientes(Guid.Empty);
        }

        private DataTable GetProductoPrincipalDependientes(Guid PadreId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddSql("SELECT * FROM ConceptosVenta WHERE " + (PadreId == Guid.Empty ? "CVePadreId IS NULL" : "CVePadreId = @PadreId"));
            db.AddParam(PadreId != Guid.Empty, "PadreId", PadreId);
            return db.SqlSelectDT();
        }

        private DataTable GetTabla()
        {
            return CreateDbAccess(false).SqlSelectDT("select * from Tablas", 0, true);
        }

        /// <summary>Guarda la huella registrada de un alumno o usuario (tabla Huellas); devuelve las filas grabadas.</summary>
        public int SetHuellaNoAsync(Guid HueOrigenId, string HueTabla, string HueTemplateStr, byte[] HueImage1, byte[] HueImage2, byte[] HueImage3, int HueQuality1, int HueQuality2, int HueQuality3, int HueFingerId, string HueHand, DateTime HueFAlta, Guid HueUsuId, bool HueActivo)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("HueOrigenId", HueOrigenId);
            db.AddParam("HueTabla", HueTabla);
            db.AddParam("HueTemplateStr", HueTemplateStr);
            db.AddParam("HueImage1", HueImage1);
            db.AddParam("HueImage2", HueImage2);
            db.AddParam("HueImage3", HueImage3);
            db.AddParam("HueQuality1", HueQuality1);
            db.AddParam("HueQuality2", HueQuality2);
            db.AddParam("HueQuality3", HueQuality3);
            db.AddParam("HueFingerId", HueFingerId);
            db.AddParam("HueHand", HueHand);
            db.AddParam("HueFAlta", HueFAlta);
            db.AddParam("HueUsuId", HueUsuId);
            db.AddParam("HueActivo", HueActivo);
            return db.SqlUpdateInsert("Huellas", "HueOrigenId = @HueOrigenId AND HueTabla = @HueTabla AND HueFingerId = @HueFingerId");
        }

        private void LoadHuellasInDigiEventLinked()
        {
            HuellasCargadas = CreateDbAccess(false).SqlSelectDT("SELECT * FROM huellas");
        }

        private DataTable HuellasCargadas;

        private DataTable GetVariables()
        {
            return CreateDbAccess(false).SqlSelectDT("SELECT * FROM Variables");
        }

        private DataTable GetRelacionesClases()
        {
            return GetRelacionesClasesSeleccionado(Guid.Empty).GetAwaiter().GetResult();
        }

        /// <summary>Clases (Curso A / PxP) de la relación RelId, o todas si es vacío; la tabla se llama como la espera DetRelaciones.</summary>
        private async Task<DataTable> GetRelacionesClasesSeleccionado(Guid RelId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddSql("SELECT * FROM RelacionesClases" + (RelId == Guid.Empty ? string.Empty : " WHERE ReClRelId = @RelId"));
            db.AddParam(RelId != Guid.Empty, "RelId", RelId);
            DataTable dt = await db.SqlSelectDTAsync();
            dt.TableName = "RelacionesClases";
            return dt;
        }

        private DataTable getSeccionAgrupacionesNo(bool usa_id_agrupacion)
        {
            return CreateDbAccess(false).SqlSelectDT("SELECT " + (usa_id_agrupacion ? "SecIdAgrupacion" : "SecId") + " AS SecId, SecNombre FROM Secciones ORDER BY SecNombre");
        }

        private void TrataDNIs(DataTable dt)
        {
            foreach (DataColumn col in dt.Columns.Cast<DataColumn>().Where(c => c.DataType == typeof(string) && c.ColumnName.EndsWith("Dni")))
                foreach (DataRow row in dt.Rows)
                    if (row[col] != DBNull.Value)
                        row[col] = row[col].ToString().Trim().ToUpperInvariant();
        }

        private DataTable LoadDataTable()
        {
            return new IdParams { owner = this, limit = 0 }.Load();
        }

        /// <summary>La autoescuela trabaja sin vales de clases (configuración "SinVales").</summary>
        public bool IsSinVales
        {
            get { return Privilegios.GetConfigInt("SinVales") == 1; }
        }

        #endregion

        #region Clases auxiliares de las consultas

        private sealed class BinaryFieldQuery
        {
            public dbAccess Owner;
            public bool UseAlternate;
            public string Name;
            public Guid Identifier;

            internal byte[] ReadBytes()
            {
                DataRow row = Owner.GetRowNoAsync(Name, Identifier);
                return row == null ? null : row.ItemArray.OfType<byte[]>().FirstOrDefault();
            }
        }

        private sealed class CountArgs
        {
            public dbAccess Owner;
            public DataTable Rows;

            internal int UpdateRows()
            {
                return new RowArrayCountContext { Owner = Owner, Rows = Rows.Select() }.UpdateRows();
            }
        }

        private sealed class TableByIdArgs
        {
            public dbAccess Owner;
            public bool Flag;
            public Guid Id;

            internal DataTable LoadTable()
            {
                return Owner.GetRelacionAgrupacionesNoAsync(Flag, Id);
            }
        }

        private sealed class RateArgs
        {
            public dbAccess Owner;
            public bool FlagA;
            public bool FlagB;

            internal DataTable GetRates()
            {
                return new CachedTableQuery7 { Owner = Owner, ApplyFilterOne = FlagA, ApplyFilterTwo = FlagB }.Execute();
            }
        }

        private sealed class NumerationUpdater
        {
            public dbAccess Owner;
            public Guid FirstId;
            public Guid SecondId;

            internal int UpdateNumeration()
            {
                return new PairCountClosure { owner = Owner, customerId = FirstId, otherId = SecondId }.Count();
            }
        }

        private sealed class DistinctRowsQuery
        {
            public dbAccess Owner;
            public Guid Id;
            public Guid ParentId;
            public int Level;
            public Guid ChildId;

            internal DataTable LoadDistinctRows()
            {
                return Owner.LoadDistinctRows(Id, ParentId, Level, ChildId);
            }
        }

        private sealed class ClienteTarifaQuery
        {
            public dbAccess Owner;
            public Guid ClienteId;
            public Guid TarifaId;
            public Guid LineaId;
            public bool IncludeInactive;

            internal DataTable SelectTarifaLineas()
            {
                return Owner.GetClienteTarifaLineasNoAsync(ClienteId, TarifaId, LineaId, IncludeInactive);
            }
        }

        private sealed class AccountArgs
        {
            public dbAccess Owner;
            public Guid RecordId;

            internal int NextSequence()
            {
                return Owner.NextSequence(RecordId);
            }
        }

        private sealed class UserPageArgs
        {
            public dbAccess Owner;
            public Guid UserId;
            public int PageIndex;

            internal DataTable Execute()
            {
                return new IdCountArgs { Owner = Owner, ClientId = UserId, Filter = PageIndex }.Select();
            }
        }

        private sealed class PlatformRecordSync
        {
            public dbAccess Owner;
            public string ClientId;

            internal void SyncPlatformRecord()
            {
                IDbAccess db = Owner.CreateDbAccess(false);
                db.AddParam("CliId", new Guid(ClientId));
                db.AddParam("Fecha", Ahora.Now);
                db.SqlExecNonQuery("UPDATE CliTuAutoescuela SET CTuFechaSync = @Fecha WHERE CliId = @CliId");
            }
        }

        private sealed class FieldHashClosure
        {
            public dbAccess Owner;
            public string Name;
            public Guid Id;

            internal string GetFieldHash()
            {
                DataRow row = Owner.GetRowNoAsync(Name, Id);
                if (row == null)
                    return string.Empty;
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                    return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Join("|", row.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))))));
            }
        }

        private sealed class PaymentAllocator
        {
            public dbAccess Owner;
            public Guid TargetId;
            public Guid MovementId;
            public decimal Amount;
            public Guid ParentId;
            public Guid AccountId;
            public string Concept;
            public DateTime PaymentDate;

            internal string AllocatePayments()
            {
                return Owner.AllocatePaymentsAsync(TargetId, MovementId, Amount, ParentId, AccountId, Concept, PaymentDate).GetAwaiter().GetResult();
            }
        }

        private sealed class CachedSelectByCode
        {
            public dbAccess Owner;
            public Guid Code;
            public int Number;

            internal DataTable Select()
            {
                return new IdCountArgs { Owner = Owner, ClientId = Code, Filter = Number }.Select();
            }
        }

        private sealed class ListQuery
        {
            public dbAccess Owner;
            public bool IncludeAll;
            public bool IncludeFilter;

            internal DataTable Load()
            {
                return Owner.Load(IncludeAll, IncludeFilter);
            }
        }

        private sealed class CampoQuery
        {
            public dbAccess Owner;
            public string Name;
            public string Category;
            public Guid Id;

            internal object Load()
            {
                DataRow row = Owner.GetRowNoAsync(Category, Id);
                return row == null ? null : row[Name];
            }
        }

        /// <summary>Borrador de facturación mensual: cada grupo es una factura (FraCab) de la serie InvoiceId
        /// y sus líneas van a FraLin. Save graba lo pendiente; RemoveGroup borra un grupo ya grabado o no.</summary>
        private sealed class InvoiceLine
        {
            public dbAccess Owner;
            public IDbAccess Db;
            public Guid InvoiceId;
            public string Code;
            public DateTime Date;
            public Guid SecurityId;
            public Guid UserId;
            public bool IsDraft;
            private readonly DataTable cab = Tabla("FraCab", "FraId", "FraFrSId", "FraFrSPrefijo", "FraSecId", "FraUsuId", "FraFecha", "FraFAlta", "FraCliId", "FraDirId", "FraBorrador", "FraMensual", "FraManual", "FraFactura", "FraIngreso", "FraAnulada", "FraRectificada", "FraImpresa", "FraEnviada");
            private readonly DataTable lin = Tabla("FraLin", "FrLId", "FrLFraId", "FrLConId", "FrLNombre", "FrLUnidades", "FrLImporte", "FrLOrden", "FrLIvaId");
            private readonly Dictionary<Guid, int> orden = new Dictionary<Guid, int>();

            private static DataTable Tabla(string nombre, params string[] columnas)
            {
                DataTable dt = new DataTable(nombre);
                foreach (string c in columnas)
                    dt.Columns.Add(c, typeof(object));
                return dt;
            }

            /// <summary>Abre una factura para el cliente; el grupo sin coste (sinCoste) no lleva cliente.</summary>
            internal void AddGroup(Guid groupId, object clientId, object addressId, bool sinCoste)
            {
                orden[groupId] = 0;
                cab.Rows.Add(groupId, InvoiceId, Code, SecurityId, UserId, Date, Ahora.Now, sinCoste ? DBNull.Value : clientId ?? DBNull.Value, sinCoste ? DBNull.Value : addressId ?? DBNull.Value, IsDraft, true, false, true, true, false, false, false, false);
            }

            /// <summary>El texto de origen (reference) no tiene columna en FraLin y no se guarda.</summary>
            internal void AddLine(Guid lineId, Guid groupId, Guid conceptId, string name, int units, decimal price, string reference, Guid ivaId)
            {
                orden[groupId] = orden[groupId] + 1;
                lin.Rows.Add(lineId, groupId, conceptId, name, units, price, orden[groupId], ivaId);
            }

            internal void RemoveGroup(Guid groupId)
            {
                foreach (DataRow r in lin.Select().Where(r => (Guid)r["FrLFraId"] == groupId).Concat(cab.Select().Where(r => (Guid)r["FraId"] == groupId)).ToList())
                    r.Table.Rows.Remove(r);
                Db.AddParam("FraId", groupId);
                Db.SqlExecNonQuery("DELETE FraLin WHERE FrLFraId = @FraId; DELETE FraCab WHERE FraId = @FraId");
                orden.Remove(groupId);
            }

            internal void Save()
            {
                Db.DataTableManager(cab, false);
                Db.DataTableManager(lin, false);
                cab.Clear();
                lin.Clear();
            }
        }


        private sealed class DataTableRangeInput
        {
            public dbAccess Owner;
            public DateTime FromDate;
            public DateTime ToDate;
            public object ClientFilter;
            public object ProjectFilter;
            public object StatusFilter;

            internal DataTable Execute()
            {
                return new FilteredTableLoader { Database = Owner, FromDate = FromDate, ToDate = ToDate, FilterA = ClientFilter, FilterB = ProjectFilter, FilterC = StatusFilter }.LoadFilteredTable();
            }
        }

        private sealed class ChatPrincipalInput
        {
            public dbAccess Owner;
            public int MessageCount;
            public DateTime StartDate;

            internal getChatPrincipalRespuesta Execute()
            {
                return Owner.getChatPrincipalAsync(MessageCount).GetAwaiter().GetResult();
            }
        }

        private sealed class RecipientsQuery
        {
            public dbAccess Owner;
            public string FilterValue;
            public string Channel;
            public TiposEnvio DeliveryType;

            internal DataTable QueryRecipients()
            {
                IDbAccess db = Owner.CreateDbAccess(false);
                db.AddSql("SELECT * FROM Enviar WHERE EnvCanal = @Canal AND EnvTipo = @Tipo AND EnvDestino LIKE @Filtro");
                db.AddParam("Canal", Channel);
                db.AddParam("Tipo", (int)DeliveryType);
                db.AddParam("Filtro", "%" + FilterValue + "%");
                return db.SqlSelectDT();
            }
        }

        private sealed class ClientDataQuery
        {
            public dbAccess Db;
            public Guid Id;
            public int Year;

            internal DataTable Execute()
            {
                return new IdCountArgs { Owner = Db, ClientId = Id, Filter = Year }.Select();
            }
        }

        private static class AppXML
        {
            internal static bool UsaUnidadesSQL()
            {
                return ConfigLocal.Read("App", "UsaUnidadesSQL", false);
            }
        }

        private sealed class ExceptionListContext
        {
            public dbAccess Db;
            public string Name;
            public string Script;

            internal List<Exception> Execute()
            {
                List<Exception> errores = new List<Exception>();
                foreach (string bloque in System.Text.RegularExpressions.Regex.Split(Script, @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase).Where(b => b.Trim().Length > 0))
                {
                    try { Db.CreateDbAccess(true).SqlExecNonQuery(bloque); }
                    catch (Exception ex) { errores.Add(new Exception(Name, ex)); }
                }
                return errores;
            }
        }

        private sealed class LineasQuery
        {
            public dbAccess Owner;
            public bool IsEnabled;
            public string Mode;
            public bool IsFiltered;
            public bool IsExtended;
            public int Limit;

            internal DataTable SelectLineas()
            {
                return new DataTableContext { Owner = Owner, IncludeDetails = IsExtended, IncludeArchived = !IsEnabled, Filter = IsFiltered ? Mode : string.Empty, Limit = Limit, Descending = Mode == "desc" }.QueryRates();
            }
        }

        private sealed class DelegateCache
        {
            internal static readonly DelegateCache DefaultTableSource = new DelegateCache();

            internal DataTable Tabla;

            internal DataTable LoadSharedTable()
            {
                return Tabla;
            }
        }

        private sealed class RelacionClientesQuery
        {
            public dbAccess Database;
            public Guid FirstClientId;
            public Guid SecondClientId;
            public List<string> ClientNames;

            internal DataTable Execute()
            {
                return Database.GetRelacionClientesNoAsync(FirstClientId, SecondClientId, ClientNames);
            }
        }

        private sealed class NestedTableContext
        {
            public dbAccess Owner;
            public Guid ClientId;

            internal DataTable GetPermisosCached()
            {
                return new PermisosRelacionesQuery { Owner = Owner, Id = ClientId }.LoadPermisosRelaciones();
            }
        }

        private sealed class GuidListContext
        {
            public dbAccess Owner;
            public List<Guid> Ids;

            internal DataTable BuildIdTable()
            {
                return Owner.DiarioProfesores(Ids).GetAwaiter().GetResult();
            }
        }

        private sealed class GuidTableContext
        {
            public dbAccess Owner;
            public Guid Id;

            internal DataTable Load()
            {
                return new GuidTableClosure2 { Owner = Owner, Id = Id }.LoadById();
            }
        }

        private sealed class BoolContext
        {
            public dbAccess Owner;
            public string Name;
            public Guid Id;
            public string Code;

            internal bool Check()
            {
                return new GuidFlagArgs { Owner = Owner, Flag = false, RecordId = Id, Value = Code }.Upsert();
            }
        }

        private sealed class CachedTableQuery
        {
            public dbAccess Owner;
            public Guid Id;

            internal DataTable CachedTable()
            {
                return new CachedEntityTable { Owner = Owner, Id = Id }.LoadCachedTable();
            }
        }

        private sealed class CachedTableQuery6
        {
            public dbAccess Owner;
            public bool IncludeInactive;

            internal DataTable LoadCachedTable()
            {
                return new CachedSelectBuilder { Owner = Owner, IncludeInactive = IncludeInactive }.LoadCachedTable();
            }
        }

        private sealed class GuidQuery
        {
            public dbAccess Owner;
            public Guid Id;

            internal DataTable SelectByGuid()
            {
                return new GuidDataTableQuery { owner = Owner, guid = Id }.Execute();
            }
        }

        private sealed class NamedTableQuery
        {
            public dbAccess Owner;
            public string Name;

            internal DataTable NamedTable()
            {
                return new OwnerTableBuilder { Owner = Owner, Code = Name }.LoadOwnerTable();
            }
        }

        private sealed class PagedListQuery
        {
            public dbAccess Owner;
            public int Limit;
            public int FilterId;

            internal DataTable Load()
            {
                return new LoadArgsByIds { Owner = Owner, Id = FilterId, Limit = Limit }.Fetch();
            }
        }

        private sealed class LoginRegistrar
        {
            public dbAccess Owner;
            public string Origin;
            public string Source;
            public bool SaveNow;

            internal void RegisterLogin()
            {
                Owner.RegisterLogin(Origin, Source, SaveNow);
            }
        }

        private sealed class CodeRequest
        {
            public dbAccess Db;
            public string Name;

            internal DataTable Execute()
            {
                return Db.SelectSystemTable(Name);
            }
        }

        private sealed class DataLoadParams
        {
            public dbAccess Owner;
            public bool IncludeInactive;
            public Guid Id;
            public string Code;

            internal DataTable LoadByKey()
            {
                return Owner.LoadByKey(IncludeInactive, Id, Code);
            }
        }

        private sealed class IdDataLoadParams
        {
            public dbAccess Owner;
            public Guid NewsId;

            internal DataTable GetNewsDetails()
            {
                return new DataTableByGuidQuery { owner = Owner, ticketId = NewsId }.Execute();
            }
        }

        private sealed class DataParams
        {
            public dbAccess Owner;
            public Guid RecordId;

            internal DataTable LoadTable()
            {
                return new DataTableIdArgs { owner = Owner, id = RecordId }.Load();
            }
        }

        private sealed partial class CountContext2
        {
            internal int Count()
            {
                return new FetchTableArgs { Owner = Owner, PageSize = int.MaxValue, Offset = StartIndex }.LoadPage().Rows.Count;
            }
        }

        private sealed class TimerDispatchClosure
        {
            public TimerHandlerContext Parent;
            public object Sender;

            internal void Dispatch()
            {
                new ElapsedTimerCleanup { Owner = Parent, Timer = Sender }.StopAndDispose();
            }
        }

        private sealed class ClientCountQuery
        {
            public dbAccess Owner;
            public Guid ClientId;

            internal int Count()
            {
                return new CountArgs3 { Owner = Owner, Id = ClientId }.ExecuteDelete();
            }
        }

        private sealed class DataTableQueryHelper
        {
            public dbAccess owner;
            public bool includeEmptyRow;

            internal DataTable BuildTable()
            {
                return new CachedTableLoader3 { Owner = owner, IncludeEmpty = includeEmptyRow }.BuildCachedTable();
            }
        }

        private sealed class MinDateQuery
        {
            public dbAccess Owner;
            public Guid FirstId;
            public Guid SecondId;

            internal DateTime GetDate()
            {
                return Owner.GetLookupDate(FirstId, SecondId);
            }
        }

        private sealed class ReportDataSetBuilder
        {
            public dbAccess Owner;
            public bool IncludeFirst;
            public bool IncludeSecond;
            public object StatusFilter;
            public string NameFilter;
            public string CodeFilter;
            public DateTime StartDate;
            public DateTime EndDate;
            public object ScopeValue;
            public object CriteriaValue;

            internal DataSet BuildReportDataSet()
            {
                return new DataSetParams { Owner = Owner, Grouped = IncludeFirst, Detailed = IncludeSecond, FromDate = StartDate, ToDate = EndDate, Year = StartDate.Year }.Load();
            }
        }

        #endregion

        #region Máquinas de estado de las consultas asíncronas

        private partial struct BoolStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<bool> Builder;
            public dbAccess Owner;
            public Guid FirstId;
            public Guid SecondId;
            public Guid ThirdId;
            private TaskAwaiter<bool> awaiter;
        }

        private partial struct BoolAsyncMachine
        {
            private AsyncTaskMethodBuilder<bool> builder;

            void IAsyncStateMachine.MoveNext()
            {
                builder.SetException(new NotSupportedException("BoolAsyncMachine: consulta no disponible."));
            }
        }

        private partial struct BackgroundRunStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder Builder;
            public dbAccess Owner;
            private TaskAwaiter Awaiter;
        }

        private partial struct AsyncDateRangeTableLoader2
        {
            void IAsyncStateMachine.MoveNext()
            {
                try { State = -2; Builder.SetResult(new DateRangeQuery2 { Owner = Owner, UseAlternate = IsEnabled, ByDateOnly = IncludeClosed, FromDate = FromDate, ToDate = EndDate, Filter1 = FilterValue, Filter2 = FilterExtra, Filter3 = FilterLast }.BuildDateQuery()); }
                catch (Exception ex) { State = -2; Builder.SetException(ex); }
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        private partial struct AsyncPendingTableLoader
        {
            public int State;
            public AsyncTaskMethodBuilder<DataTable> Builder;
            public dbAccess Owner;
            public bool ForceRefresh;
            private TaskAwaiter<DataTable> Awaiter;
        }

        private partial struct FetchTableOneAsync
        {
            void IAsyncStateMachine.MoveNext()
            {
                try { State = -2; Builder.SetResult(new FetchTableArgs { Owner = Owner, PageSize = PageSize, Offset = FirstValue }.LoadPage()); }
                catch (Exception ex) { State = -2; Builder.SetException(ex); }
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        #endregion

        private sealed partial class DateArgs
        {
            // Nada en el código dice qué DataSet corresponde a un id y una fecha.
            internal DataSet Load() { throw new NotSupportedException("LoadDataSetByDateAsync: consulta no disponible."); }
        }
    }

    internal static class TaskExtensions
    {
        /// <summary>Espera la tarea como mucho milisegundos; si no ha terminado, TimeoutException.</summary>
        public static async Task<T> TimeoutAfter<T>(this Task<T> task, int milisegundos)
        {
            if (await Task.WhenAny(task, Task.Delay(milisegundos)) != task)
                throw new TimeoutException();
            return await task;
        }
    
    }
}
