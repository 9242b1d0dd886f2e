using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
	public partial class dbAccess
	{
		private sealed partial class DebtSettlementContext
		{
			public List<Guid> PendingIds;
			public dbAccess Owner;
			/// <summary>Recibe el progreso (0..1) como sender.</summary>
			public EventHandler Notified;

			public Task RunAsync()
			{
				DebtSettlementStateMachine sm = new DebtSettlementStateMachine();
				sm.Context = this;
				sm.Builder = AsyncTaskMethodBuilder.Create();
				sm.State = -1;
				sm.Builder.Start(ref sm);
				return sm.Builder.Task;
			}

			internal partial struct DebtSettlementStateMachine
			{
				public int State;
				public AsyncTaskMethodBuilder Builder;
				public DebtSettlementContext Context;
				private int outerIndex;
				private int innerIndex;
				private List<Guid>.Enumerator clientEnumerator;
				private Guid clientId;
				private TaskAwaiter<DataTable> awaiter;
				private DataTable debtTable;
				private DataTable sourceTable;
				private DataTable invoiceTable;
				private DataRow invoiceRow;
				private Guid invoiceId;
			}
		}

		private partial struct SqlDataTableAsync
		{
			public int State;
			public AsyncTaskMethodBuilder<DataTable> Builder;
			public dbAccess Owner;
			public int FirstArg;
			public int SecondArg;
			public string TextArg;
			public object ObjectArg;
			private TaskAwaiter<DataTable> Awaiter;
		}
		// Máquinas sin uso: su paso asíncrono no está en el código, solo se completan para compilar.
		private partial struct GuidDataTableAsyncRunner
		{
			void IAsyncStateMachine.MoveNext() { State = -2; Builder.SetException(new NotSupportedException(nameof(GuidDataTableAsyncRunner))); }
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) { Builder.SetStateMachine(stateMachine); }
		}

		private partial struct DateTaskStateMachine
		{
			void IAsyncStateMachine.MoveNext() { ObjectRunState = -2; Builder.SetException(new NotSupportedException(nameof(DateTaskStateMachine))); }
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) { Builder.SetStateMachine(stateMachine); }
		}

		/// <summary>
		/// Comprueba usuario y contraseña (o huella, que no pide contraseña) en la base de datos
		/// BBDD para la sección SecId; SecIdDefecto es la sección por defecto del usuario.
		/// </summary>
		public async Task<AccesoUsuarioRespuesta> AccesoUsuario(string Usuario, string Password, string BBDD, Guid SecId, Guid SecIdDefecto, bool AccesoHuella = false)
		{
			AccessCheckResolver resolver = new AccessCheckResolver
			{
				Owner = this,
				UserName = BBDD,
				Login = Usuario,
				Password = Password,
				SkipPassword = AccesoHuella,
				AccessType = UsuarioTiposAccesos.AccesoPrograma,
				UserId = SecId,
				ExpectedUserId = SecIdDefecto
			};
			try
			{
				return await Task.Run(new Func<AccesoUsuarioRespuesta>(resolver.ResolveAccess));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}

		/// <summary>
		/// La versión del cliente es correcta si es la de la base de datos; una versión anterior
		/// solo se admite dentro del margen desde la última sincronización de la base de datos.
		/// </summary>
		private bool EsVersionCorrecta(string sVersionCliente, TimeSpan tsMargen)
		{
			InfoVersionBBDD info = GetInfoVersionBBDD(BBDD);
			Version cliente, bbdd;
			if (!Version.TryParse(sVersionCliente, out cliente) || !Version.TryParse(info.dbVersion, out bbdd))
				return false;
			if (cliente == bbdd)
				return true;
			return cliente < bbdd && Ahora.Now - info.FechaSincronizado <= tsMargen;
		}

		#region Cargos, pagos y deuda

		/// <summary>Registra un pago de Importe con la forma de pago FPaId contra el movimiento MovId; devuelve el PagId.</summary>
		public Guid SetPago(Guid MovId, Guid FPaId, string Nombre, decimal Importe, DateTime Fecha)
		{
			IDbAccess db = CreateDbAccess(false);
			Guid PagId = Guid.NewGuid();
			db.AddParam("@PagId", PagId);
			db.AddParam("@PagMovId", MovId);
			db.AddParam(FPaId != Guid.Empty, "@PagFPaId", FPaId);
			db.AddParam("@PagNombre", Nombre);
			db.AddParam("@PagImporte", Importe);
			db.AddParam("@PagFecha", Fecha);
			db.AddParam("@PagSecId", SecIdSeleccionada);
			db.AddParam("@PagUsuId", UsuIdSeleccionada);
			db.SqlInsert("Pagos");
			return PagId;
		}

		/// <summary>Crea un movimiento nuevo de dinero a cuenta (concepto ConIdACuenta) que cuelga del maestro (el alumno) y devuelve su MovId.</summary>
		public Guid SetMovimiento(Guid MovMasterId)
		{
			IDbAccess db = CreateDbAccess(false);
			Guid MovId = Guid.NewGuid();
			db.AddParam("@MovId", MovId);
			db.AddParam("@MovMasterId", MovMasterId);
			db.AddParam("@MovConId", ConIdACuenta);
			db.AddParam("@MovFecha", Ahora.Now);
			db.SqlInsert("Movimientos");
			return MovId;
		}

		/// <summary>Cargos del cliente aún sin facturar: la deuda que se abona con una factura rectificativa.</summary>
		public Task<DataTable> CargosClientesAbonarDeuda(Guid CliId)
		{
			return Task.Run(() =>
			{
				IDbAccess db = CreateDbAccess(false);
				db.AddParam("@CliId", CliId);
				return db.SqlSelectDT("SELECT * FROM Cargos WHERE CarCliId = @CliId AND CarFraId IS NULL");
			});
		}

		/// <summary>
		/// Genera los cargos de una factura rectificativa: Tables[0] es la cabecera (FraCab) y
		/// Tables[1] sus líneas (FraLin); cada línea da un cargo ligado a la factura.
		/// </summary>
		public void CargosRectificada(DataSet ds)
		{
			DataRow fra = ds.Tables[0].Rows[0];
			IDbAccess db = CreateDbAccess(false);
			foreach (DataRow lin in ds.Tables[1].Rows)
			{
				if (lin.RowState == DataRowState.Deleted) continue;
				db.AddParam("@CarId", Guid.NewGuid());
				db.AddParam("@CarFraId", fra["FraId"]);
				db.AddParam("@CarCliId", fra["FraCliId"]);
				db.AddParam("@CarFecha", fra["FraFecha"]);
				db.AddParam("@CarNombre", lin["FrLNombre"]);
				db.AddParam("@CarUnidades", lin["FrLUnidades"]);
				db.AddParam("@CarImporte", lin["FrLImporte"]);
				db.SqlInsert("Cargos");
			}
		}

		/// <summary>Marca como arqueados los cargos ya facturados del cliente.</summary>
		public int ArqueaCargosFactura(Guid CliId)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@CliId", CliId);
			return db.SqlExecNonQuery("UPDATE Cargos SET CarArqueado = 1 WHERE CarCliId = @CliId AND CarFraId IS NOT NULL AND CarArqueado = 0");
		}

		/// <summary>
		/// Vuelve a numerar las cuentas contables de la tabla: vacía la columna de cuenta de las filas
		/// (filtradas por Filtro si se da) y asigna a cada una la siguiente cuenta bajo CuentaRaiz.
		/// </summary>
		public void resetCuenta(string Clave, string CuentaRaiz, string Tabla, string CampoId, string CampoCuenta, string Filtro, int inc)
		{
			IDbAccess db = CreateDbAccess(false);
			string where = string.IsNullOrEmpty(Filtro) ? string.Empty : " WHERE " + Filtro;
			db.SqlExecNonQuery("UPDATE [" + Tabla + "] SET [" + CampoCuenta + "] = NULL" + where);
			foreach (DataRow dr in db.SqlSelectDT("SELECT [" + CampoId + "] FROM [" + Tabla + "]" + where + " ORDER BY [" + CampoId + "]").Rows)
			{
				db.AddParam(CampoCuenta, MaxConta(Tabla, CampoCuenta, CuentaRaiz, inc + 1));
				db.AddParam("@Id", dr[0]);
				db.SqlUpdate(Tabla, "[" + CampoCuenta + "] = @" + CampoCuenta, "[" + CampoId + "] = @Id");
			}
		}

		/// <summary>Escribe las tablas del DataSet en el fichero, una línea por fila con los campos separados por ';'.</summary>
		private static void generaFichero(DataSet ds, string Fichero)
		{
			List<string> lineas = new List<string>();
			foreach (DataTable dt in ds.Tables)
				foreach (DataRow dr in dt.Rows)
					lineas.Add(string.Join(";", dr.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
			File.WriteAllLines(Fichero, lineas);
		}

		/// <summary>Avisa de las tablas guardadas durante la exportación contable.</summary>
		private sealed class DataSavedHandler
		{
			public AsyncReportRequest Host;
			public List<string> Items;

			internal void OnDataSaved(object sender, EventArgs e)
			{
				Host.Db.ConServer.DatosGuardados(Items.Count, Items, false);
			}
		}

		/// <summary>Aplica el saldo de la cuenta del producto a su stock (ApplyAccountBalanceAsync).</summary>
		private sealed class AccountBalanceUpdater
		{
			public dbAccess Owner;
			public Guid AccountKey;

			internal bool ApplyAccountBalance()
			{
				return Owner.ApplyAccountBalanceAsync(AccountKey).GetAwaiter().GetResult();
			}
		}

		/// <summary>Importe de cada línea sumado en la fila de resumen, columna a columna (las decimales de ambas).</summary>
		private void SumaLineaEnResumen(DataRow Linea, DataRow Resumen)
		{
			foreach (DataColumn c in Resumen.Table.Columns)
				if (c.DataType == typeof(decimal) && Linea.Table.Columns.Contains(c.ColumnName))
					Resumen[c] = ToAmount(Resumen[c]) + ToAmount(Linea[c.ColumnName]);
		}

		/// <summary>Total agrupado por clave.</summary>
		private sealed class KeyValueTotal<TKey, TValue>
		{
			private readonly TKey key;
			private readonly TValue total;
			public KeyValueTotal(TKey Key, TValue Total) { key = Key; total = Total; }
			internal TKey Clave() { return key; }
			internal TValue Total() { return total; }
		}

		/// <summary>Agrupación de las líneas por id con su total (dbAccess.Consultas.InformeExamenYSolicitudAptitud.cs).</summary>
		private static class LineTotals
		{
			internal static Guid IdDeLinea(DataRow dr) { return (Guid)dr[SqlTextCatalog.ResolveString(-486804573)]; }
			internal static KeyValueTotal<Guid, decimal> TotalDelGrupo(IGrouping<Guid, DataRow> g)
			{
				return new KeyValueTotal<Guid, decimal>(g.Key, g.Sum(dr => (decimal)dr[SqlTextCatalog.ResolveString(-486804562)]));
			}
		}

		#endregion

		#region Consultas síncronas: tablas, facturación y clientes

		/// <summary>Datos del cliente que se está editando.</summary>
		private sealed class ClienteEnEdicion { public Guid idCliente; }
		private readonly ClienteEnEdicion clienteEnEdicion = new ClienteEnEdicion();

		// Consultas no disponibles: cada una lanza NotSupportedException con el nombre de su llamada.
		private DataTable FetchTableTwo() { throw new NotSupportedException("FetchTableTwoAsync: consulta no disponible."); }
		private DataTable FetchTablePlain() { throw new NotSupportedException("FetchTablePlainAsync: consulta no disponible."); }
		private DataTable FetchTableSimple() { throw new NotSupportedException("FetchTableSimpleAsync: consulta no disponible."); }
		private DataTable ExecuteDataTable() { throw new NotSupportedException("ExecuteDataTableAsync: consulta no disponible."); }
		private DataTable ExecuteDataTableB() { throw new NotSupportedException("ExecuteDataTableBAsync: consulta no disponible."); }
		private DataTable ExecuteDataTableC() { throw new NotSupportedException("ExecuteDataTableCAsync: consulta no disponible."); }
		private static DataTable DataTableTaskMachineQuery() { throw new NotSupportedException("DataTableTaskMachine: consulta no disponible."); }
		private string GetUpdateAuesNoAsync() { throw new NotSupportedException("UpdateAuesAsync: consulta no disponible."); }

		/// <summary>Sumas de comprobación de la tabla en el servidor (una fila por id).</summary>
		private DataTable getDataTableChecksumTablaNoAsync(string table, string id, string clienteId)
		{
			return BaseWS.WS.getDataTableChecksumTabla(clienteId, id, table);
		}

		/// <summary>
		/// Compara la suma de comprobación de cada fila de las tablas fijas locales con la del
		/// servidor para la licencia Licuri (vacía: la base de datos actual). Una fila distinta o
		/// que falte es un fallo: con SoloComprobar devuelve false, si no lanza la excepción.
		/// </summary>
		private bool ComprobarHashTablasFijas(string Licuri, bool SoloComprobar)
		{
			string[,] tablas = { { "Parametro", "ParCodigo" }, { "TForm", "TFaCodigo" }, { "FPago", "FPaId" } };
			IDbAccess db = CreateDbAccess(false);
			for (int i = 0; i < tablas.GetLength(0); i++)
			{
				DataTable remoto = getDataTableChecksumTablaNoAsync(tablas[i, 0], tablas[i, 1], string.IsNullOrEmpty(Licuri) ? BBDD : Licuri);
				DataTable local = db.SqlSelectDT("SELECT CONVERT(NVARCHAR(256), [" + tablas[i, 1] + "]) AS Id, BINARY_CHECKSUM(*) AS CheckSum FROM [" + tablas[i, 0] + "]");
				Dictionary<string, string> sumas = local.AsEnumerable().ToDictionary(r => Convert.ToString(r[0]), r => Convert.ToString(r[1], CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase);
				bool iguales = remoto != null && remoto.Rows.Count == local.Rows.Count && remoto.AsEnumerable().All(r =>
				{
					string suma;
					return sumas.TryGetValue(Convert.ToString(r[0]), out suma) && suma == Convert.ToString(r[1], CultureInfo.InvariantCulture);
				});
				if (!iguales)
				{
					if (SoloComprobar) return false;
					throw new InvalidOperationException("Las tablas fijas no coinciden con las del servidor: " + tablas[i, 0]);
				}
			}
			return true;
		}

		/// <summary>Como delRowNoAsync, con la conexión dada: borra la fila o, si no se puede, la marca de baja.</summary>
		private bool delRowNo(string Tabla, Guid Id, string CampoId, IDbAccess db)
		{
			DataTable dtTabla = SelectSystemTable(Tabla);
			if (CampoId == string.Empty) CampoId = dtTabla.Rows[0]["TablaClave"].ToString();
			string campoBaja = CampoId.Substring(0, 3) + "Baja";
			string where = "[" + CampoId + "] = @Id";
			db.AddParam("@Id", Id);
			try { return db.SqlDelete(Tabla, where) >= 0; }
			catch { }
			if (dtTabla.Select("TablaCampo = '" + campoBaja + "'").Length == 0) return false;
			db.AddParam(campoBaja, true);
			db.AddParam("@Id", Id);
			return db.SqlUpdate(Tabla, "[" + campoBaja + "] = @" + campoBaja, where) > 0;
		}

		/// <summary>Nombre, documento y numeración del cliente (o nombre y documento de la dirección) para facturar; con detalles, también su población.</summary>
		private DatosFacturacion getDatosFacturacionNoAsync(Guid CliId, bool IncluirDetalles)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@CliId", CliId);
			DataTable dt = db.SqlSelectDT("SELECT CliId, CliNombre, CliApellido1, CliApellido2, CliDni, CliNumeracion, CliCP, CliPoblacion FROM Clientes WHERE CliId = @CliId");
			DatosFacturacion datos = new DatosFacturacion();
			if (dt.Rows.Count == 0)
			{
				db.AddParam("@DirId", CliId);
				dt = db.SqlSelectDT("SELECT DirId, DirNombre, DirDni FROM Direcciones WHERE DirId = @DirId");
				if (dt.Rows.Count == 0) return datos;
				datos.DirId = dt.Rows[0]["DirId"];
				datos.Nombre = Convert.ToString(dt.Rows[0]["DirNombre"]);
				datos.Cif = Convert.ToString(dt.Rows[0]["DirDni"]);
				return datos;
			}
			DataRow r = dt.Rows[0];
			datos.CliId = r["CliId"];
			datos.Nombre = string.Join(" ", new[] { r["CliNombre"], r["CliApellido1"], r["CliApellido2"] }.Select(Convert.ToString).Where(s => s.Length > 0));
			datos.Cif = Convert.ToString(r["CliDni"]);
			datos.CliNumeracion = sqlFormatter.ToInt(r["CliNumeracion"], 0);
			if (IncluirDetalles) datos.Direccion = (Convert.ToString(r["CliCP"]) + " " + Convert.ToString(r["CliPoblacion"])).Trim();
			return datos;
		}

		private DataTable GetperfilesMensajesFiltrosPorMensaje(Guid MensajesId)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@MensajesId", MensajesId);
			return db.SqlSelectDT("SELECT * FROM uniTablaMensperfMensajesFiltros WHERE MensajesId = @MensajesId");
		}

		private DataTable GetficfichProyectosPorfichProyectosImSinBorrar(Guid fichaProyectoId)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@fichProyectosId", fichaProyectoId);
			return db.SqlSelectDT("SELECT * FROM ficfichProyectos WHERE fichProyectosId = @fichProyectosId AND ISNULL(ficfichProyectosBorradoSN, 0) = 0");
		}

		private DataTable SelectAll(string Tabla)
		{
			return CreateDbAccess(false).SqlSelectDT("SELECT * FROM [" + Tabla + "]");
		}

		private DataTable LSTInspeccionSVmanuales() { return SelectAll("InspeccionSVmanuales"); }
		private DataTable LSTEmpresasOperadoras() { return SelectAll("EmpresasOperadoras"); }
		private DataTable RemesaLegajosConectados() { return SelectAll("RemesaLegajosConectados"); }
		private DataTable GetTiposComercio() { return SelectAll("TiposComercio"); }
		private DataTable LoadConfigColores() { return SelectAll("ConfigColores"); }
		private DataTable GetPlantillasGaleriaEmail() { return SelectAll("PlantillasGaleriaEmail"); }
		private DataTable CargaFacturacionBonificadaTablasDocentes() { return SelectAll("FacturacionBonificadaTablasDocentes"); }
		private DataTable GetConvocatoriaTrazabilidad() { return SelectAll("ConvocatoriaTrazabilidad"); }

		private DataTable GetFacturaCuotas_Asientos(Guid FraId)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@FraId", FraId);
			return db.SqlSelectDT("SELECT * FROM FacturaCuotas_Asientos WHERE FraId = @FraId");
		}

		private DataRow ConductorTurnoPlanificacion(string Folio)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@Folio", Folio);
			DataTable dt = db.SqlSelectDT("SELECT TOP 1 * FROM ConductorTurnoPlanificacion WHERE Folio = @Folio");
			return dt.Rows.Count > 0 ? dt.Rows[0] : null;
		}

		/// <summary>¿Existe la tabla Name? (Strict: con acceso de sistema).</summary>
		private bool ExisteTabla(string Name, bool Strict)
		{
			return CreateDbAccess(Strict).ExistTable(Name);
		}

		private bool TableExists(string pNomTabla)
		{
			return CreateDbAccess(false).ExistTable(pNomTabla);
		}

		private int SetDelComandosMonedero(Guid IdComando)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@IdComando", IdComando);
			return db.SqlExecNonQuery("DELETE FROM ComandosMonedero WHERE IdComando = @IdComando");
		}

		private DataSet GetPartes_Clientes(object IdCliente)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@CliId", IdCliente);
			return db.SqlSelectDS("SELECT * FROM Partes_Clientes WHERE CliId = @CliId");
		}

		/// <summary>Minutos registrados en la tarea.</summary>
		private int GetReClTTiempoNoAsync(Guid idTarea)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@idTarea", idTarea);
			return sqlFormatter.ToInt(db.SqlOneField("SELECT SUM(ReClTTiempo) FROM ReClT WHERE ReClTTareaId = @idTarea"), 0);
		}

		/// <summary>Alumnos (relaciones de cliente) que usan el vehículo en la agenda ReAId.</summary>
		public int GetNumClientesVehiculoNoAsync(Guid ReAId, Guid VehId)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@ReAId", ReAId);
			db.AddParam("@VehId", VehId);
			return sqlFormatter.ToInt(db.SqlOneField("SELECT COUNT(DISTINCT ReCCliId) FROM RelacionClientes WHERE ReCReAId = @ReAId AND ReCVehId = @VehId"), 0);
		}

		#endregion

		#region Consultas de informes, relaciones y exportación

		/// <summary>
		/// Tablas de los informes fijos del cliente: "_Clientes" (su ficha), "_Relaciones" (sus relaciones, con su tipo) y
		/// "_Clases" (sus clases, con los tipos de su concepto, las zonas de sus ejercicios y las columnas que rellena la ficha de prácticas).
		/// </summary>
		public List<DataTable> GetClienteDTReportesNoAsync(Guid CliId, bool ModoNormal, bool ConFirma)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@CliId", CliId);
			DataTable clientes = db.SqlSelectDT("SELECT * FROM Clientes WHERE CliId = @CliId");
			clientes.TableName = "_Clientes";
			db.AddParam("@CliId", CliId);
			DataTable relaciones = db.SqlSelectDT("SELECT R.*, RC.* FROM RelacionClientes AS RC INNER JOIN RelacionAgrupaciones AS RA ON RA.ReAId = RC.ReCReAId INNER JOIN vistaRelaciones AS R ON R.RelId = RA.ReARelId WHERE RC.ReCCliId = @CliId ORDER BY R.RelFechaIni");
			relaciones.TableName = "_Relaciones";
			db.AddParam("@CliId", CliId);
			// Sin tipo de ejercicio guardado (EjercicioDet no lo graba), _ClaEjTCodigo va vacía.
			DataTable clases = db.SqlSelectDT("SELECT C.*, Co.ConCTiCode, Co.ConPTiCode, CAST(NULL AS nvarchar(50)) AS _ClaKMIni, CAST(NULL AS nvarchar(50)) AS _ClaKMFin,"
				+ " (SELECT E.EjeZoENombre + ',' FROM Ejercicios AS E WHERE E.EjeClaId = C.ClaId ORDER BY E.EjeOrden FOR XML PATH('')) AS _ClaZoENombre, CAST(NULL AS nvarchar(max)) AS _ClaEjTCodigo"
				+ " FROM Clases AS C LEFT JOIN Conceptos AS Co ON Co.ConId = C.ClaConId WHERE C.ClaCliId = @CliId ORDER BY C.ClaFecha");
			clases.TableName = "_Clases";
			return new List<DataTable> { clientes, relaciones, clases };
		}

		/// <summary>
		/// Relaciones del tipo PTiCode (jefatura JptId solo en el tipo 1, tipo ReTId, grupo ReGId; null o DBNull no filtran) con
		/// inicio entre FechaIniDesde y FechaIniHasta y, si se dan, fin entre FechaFinDesde y FechaFinHasta (dd/MM/yyyy).
		/// </summary>
		public DataTable BusRelacionesNoAsync(int PTiCode, object JptId, object ReTId, object ReGId, string FechaIniDesde, string FechaIniHasta, string FechaFinDesde = null, string FechaFinHasta = null)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@PTiCode", PTiCode);
			db.AddParam("@JptId", JptId);
			db.AddParam("@ReTId", ReTId);
			db.AddParam("@ReGId", ReGId);
			db.AddParam("@IniDesde", ParseFecha(FechaIniDesde));
			db.AddParam("@IniHasta", ParseFecha(FechaIniHasta));
			db.AddParam("@FinDesde", ParseFecha(FechaFinDesde));
			db.AddParam("@FinHasta", ParseFecha(FechaFinHasta));
			return db.SqlSelectDT("SELECT * FROM vistaRelaciones WHERE ReTPTiCode = @PTiCode AND (@PTiCode <> 1 OR @JptId IS NULL OR RelJptId = @JptId) AND (@ReTId IS NULL OR ReTId = @ReTId) AND (@ReGId IS NULL OR RelReGId = @ReGId)"
				+ " AND (@IniDesde IS NULL OR CONVERT(date, RelFechaIni) >= @IniDesde) AND (@IniHasta IS NULL OR CONVERT(date, RelFechaIni) <= @IniHasta)"
				+ " AND (@FinDesde IS NULL OR CONVERT(date, RelFechaFin) >= @FinDesde) AND (@FinHasta IS NULL OR CONVERT(date, RelFechaFin) <= @FinHasta) ORDER BY RelFechaIni");
		}

		private static object ParseFecha(string Fecha)
		{
			DateTime valor;
			return DateTime.TryParseExact(Fecha, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out valor) ? (object)valor : DBNull.Value;
		}

		/// <summary>Exámenes DGT con fecha entre From y To, para actualizarlos.</summary>
		private DataSet GetDataSetExamenesDgtActualizaNo(DateTime From, DateTime To)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@Desde", From);
			db.AddParam("@Hasta", To);
			return db.SqlSelectDS("SELECT * FROM Relaciones WHERE RelPTiCode = 1 AND RelFechaIni >= @Desde AND RelFechaIni <= @Hasta ORDER BY RelFechaIni");
		}

		/// <summary>Tipos de IVA para la contabilidad (todos o solo los activos).</summary>
		private DataTable getDataSetIvaConta(bool Todos)
		{
			return CreateDbAccess(false).SqlSelectDT("SELECT * FROM Iva" + (Todos ? string.Empty : " WHERE ISNULL(IvaBaja, 0) = 0"));
		}

		/// <summary>Esquema (sin filas) de la tabla, en un DataSet con una tabla del mismo nombre.</summary>
		private DataSet bEsquemaDS(string Tabla, Guid Id)
		{
			DataSet ds = CreateDbAccess(false).SqlSelectDS("SELECT * FROM [" + Tabla + "] WHERE 1 = 0");
			if (ds.Tables.Count > 0) ds.Tables[0].TableName = Tabla;
			return ds;
		}

		private int CountTask() { return 0; }

		/// <summary>Valor SQL con que se marca "a cuenta" (bit) al aplicar el saldo.</summary>
		private const string ConNombreACuenta = "1";

		/// <summary>Crea la fila hija de pIdPadre para la entidad, con la fecha en el campo dado; devuelve las filas insertadas.</summary>
		private int Insertar(Guid pIdEntidad, Guid pIdPadre, string campo, DateTime? pFecha, EventHandler pAfterThrowException)
		{
			try
			{
				IDbAccess db = CreateDbAccess(false);
				db.AddParam("@EntId", pIdEntidad);
				db.AddParam("@EntIdPadre", pIdPadre);
				db.AddParam(campo, pFecha.HasValue ? (object)pFecha.Value : DBNull.Value);
				return db.SqlInsert("Entidades");
			}
			catch (Exception ex)
			{
				if (pAfterThrowException == null) throw;
				pAfterThrowException(ex, EventArgs.Empty);
				return 0;
			}
		}

		private ResultadoRelaciones_ConvocatoriasDGT Relaciones_ConvocatoriasDGTNuevoConPrimerRegistro(Guid pIdEntidad, DataRow pDrCampos, Guid pIdEntiTipoGestion)
		{
			return new ConvocatoriaRelationResolver { Database = this, Identifier = pIdEntidad, ResultRow = pDrCampos, UserIdentifier = pIdEntiTipoGestion }.ResolveRelations();
		}

		/// <summary>Consultas SQL/XML guardadas por el usuario actual.</summary>
		private DataTable ExportarSqlXmlUsuario(bool pConCabeceras)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@UsuId", UsuIdSeleccionada);
			DataTable dt = db.SqlSelectDT("SELECT * FROM SqlXmlUsuario WHERE UsuId = @UsuId");
			if (!pConCabeceras) foreach (DataColumn c in dt.Columns) c.Caption = string.Empty;
			return dt;
		}

		private DateTime ObtieneUltimaModificacionElementos(Guid pIdSesionFiltro, Guid pIdVistaFiltro)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@SesionId", pIdSesionFiltro);
			db.AddParam("@VistaId", pIdVistaFiltro);
			object valor = db.SqlOneField("SELECT MAX(FechaModificacion) FROM Elementos WHERE SesionId = @SesionId AND VistaId = @VistaId");
			return valor is DateTime ? (DateTime)valor : DateTime.MinValue;
		}

		/// <summary>
		/// La opción de tarifa que el alumno tiene guardada trae conceptos que aún no están en sus líneas (el criterio de IsUpdateTarifa).
		/// BaseTab, su llamador, pasa el alumno seleccionado en primer lugar y ninguna tarifa.
		/// </summary>
		private bool IsUpdateTarifaNo(Guid pIdTarifa, Guid pIdArticulo, Guid pIdCliente)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@CliId", pIdTarifa);
			DataTable dt = db.SqlSelectDT("SELECT CliTarId, CliTaOId FROM Clientes WHERE CliId = @CliId");
			return dt.Rows.Count == 1 && dt.Rows[0]["CliTarId"] is Guid TarId && dt.Rows[0]["CliTaOId"] is Guid TaOId && IsUpdateTarifa(pIdTarifa, TarId, TaOId).Result;
		}

		private DataTable SqlDistinctSelectEsCache(object pNomTabla, object pNomCampo)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddSql("SELECT DISTINCT [" + pNomCampo + "] FROM [" + pNomTabla + "] ORDER BY [" + pNomCampo + "]");
			return db.SqlSelectDTCache();
		}

		private DataTable BasesDatosGetByName()
		{
			return CreateDbAccess(true).SqlSelectDT("SELECT name FROM sys.databases ORDER BY name");
		}

		/// <summary>¿El tipo de relación g se llama sNombre?</summary>
		private bool EsReTNombreNoAsync(Guid g, string sNombre)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@ReTId", g);
			db.AddParam("@ReTNombre", sNombre);
			return sqlFormatter.ToInt(db.SqlOneField("SELECT COUNT(*) FROM RelacionesTipos WHERE ReTId = @ReTId AND ReTNombre = @ReTNombre"), 0) > 0;
		}

		private DataTable ProductGetInfo(Guid g)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@ProId", g);
			return db.SqlSelectDT("SELECT * FROM Productos WHERE ProId = @ProId");
		}

		private DataTable AlumnoGetInforme(int nInformeIndividual, int nVersion)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@Informe", nInformeIndividual);
			db.AddParam("@Version", nVersion);
			return db.SqlSelectDT("SELECT * FROM AlumnoInformes WHERE InfCode = @Informe AND InfVersion = @Version");
		}

		/// <summary>Clientes con la mensualidad del mes sin pagar, sin los de lstNoIn.</summary>
		private DataTable MensualidadPendientePorPagar(DateTime dtInicioMes, DateTime dtFinMes, List<Guid> lstNoIn)
		{
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@Desde", dtInicioMes);
			db.AddParam("@Hasta", dtFinMes);
			string noIn = string.Empty;
			for (int i = 0; i < lstNoIn.Count; i++)
			{
				db.AddParam("@N" + i, lstNoIn[i]);
				noIn += (i == 0 ? " AND CliId NOT IN (@N" : ", @N") + i + (i == lstNoIn.Count - 1 ? ")" : string.Empty);
			}
			return db.SqlSelectDT("SELECT * FROM Clientes WHERE ISNULL(CliBaja, 0) = 0 AND CliId NOT IN (SELECT FraCliId FROM FraCab WHERE FraMensual = 1 AND FraFecha >= @Desde AND FraFecha <= @Hasta AND FraCliId IS NOT NULL)" + noIn);
		}

		// Consultas no disponibles: cada una lanza NotSupportedException con el nombre de su llamada.
		private sealed class GuidListDataTableQuery
		{
			public dbAccess Owner;
			public List<Guid> GuidList;

			internal DataTable LoadByGuids() { throw new NotSupportedException("LoadByGuidsAsync: consulta no disponible."); }
		}

		private sealed class RelationsFetchClosure
		{
			public dbAccess Owner;
			public Guid Id;
			public int Count;
			public Guid ParentId;
			public DateTime Date;
			public Guid ChildId;
			public bool Flag;
			public Guid ExtraId;

			internal DataTable FetchRelations() { throw new NotSupportedException("FetchRelationsAsync: consulta no disponible."); }
		}

		private sealed class FilteredCachedQuery
		{
			public dbAccess Owner;
			public bool Flag;
			public Guid UserId;

			internal DataTable Select() { throw new NotSupportedException("SelectFilteredCachedAsync: consulta no disponible."); }
		}

		private sealed class DataTableJobContext
		{
			public dbAccess Database;
			public int Page;
			public int MinimumCode;
			public string Name;
			public object Filter;

			internal DataTable Execute() { throw new NotSupportedException("SqlDataTableAsync: consulta no disponible."); }
		}

		private sealed class CachedIntTableQuery
		{
			public dbAccess Owner;
			public int Limit;

			internal DataTable Execute() { throw new NotSupportedException("ServiceDataTableAsync: consulta no disponible."); }
		}

		private sealed class ObjectJobContext
		{
			public dbAccess Owner;
			public bool IncludeAll;

			internal object LoadSectionGroupings() { throw new NotSupportedException("ObjectTaskAsync: consulta no disponible."); }
		}

		private sealed class DateRangeQuery3
		{
			public dbAccess Owner;
			public object Filter;
			public DateTime StartDate;
			public DateTime EndDate;

			internal DataTable SelectByDateRange() { throw new NotSupportedException("TimedDataTableAsync: consulta no disponible."); }
		}

		private sealed class DateRangeQueryArgs
		{
			public dbAccess Owner;
			public object ClientId;
			public object CategoryId;
			public object TypeId;
			public object GroupId;
			public DateTime FromDate;
			public DateTime ToDate;

			internal DataTable GetScheduleReport() { throw new NotSupportedException("GetScheduleReportAsync: consulta no disponible."); }
		}

		private sealed class SystemQuery { public dbAccess Owner; public string Query; internal DataTable RunSystemQuery() { return Owner.CreateDbAccess(true).SqlSelectDT(Query); } }

		private sealed class CachedTableQuery4
		{
			public dbAccess Owner;
			public bool IncludeDeleted;

			internal DataTable ExecuteCached() { throw new NotSupportedException("FilteredTableTaskStateMachine: consulta no disponible."); }
		}

		private sealed class TableQuery
		{
			public dbAccess Owner;
			public object FirstFilter;
			public object SecondFilter;
			public object KeyValue;

			internal DataTable LoadTable() { throw new NotSupportedException("ExecuteTableAsync: consulta no disponible."); }
		}

		private sealed class TableByIdQuery
		{
			public dbAccess Owner;
			public Guid RecordId;

			internal DataTable LoadTable() { throw new NotSupportedException("ExecuteTableByIdAsync: consulta no disponible."); }
		}

		private sealed class DateRangeFilter
		{
			public dbAccess Owner;
			public bool FilterByStart;
			public bool FilterByEnd;
			public DateTime StartDate;
			public DateTime EndDate;
			public bool IncludeStart;
			public bool IncludeEnd;
			public object FilterValue;

			internal DataTable BuildDateRangeTable() { throw new NotSupportedException("GetRemesasTitularesPendientesWebAsync: consulta no disponible."); }
		}

		private sealed class ItemLookup
		{
			public dbAccess Owner;
			public int Id;

			internal DataTable SelectTable() { throw new NotSupportedException("GetTablaPorIdAsync: consulta no disponible."); }
		}

		private sealed class GuidQuery2 { public dbAccess Owner; public Guid Identifier; internal DataTable GetTransfers() { return Owner.getTableTrasladosNoAsync(Identifier); } }
		private sealed class CountContext { public dbAccess Owner; public Guid Id; internal int GetTimeValue() { return Owner.GetReClTTiempoNoAsync(Id); } }
		private sealed class RunCheckContext { public dbAccess Owner; public string Key; public bool IncludeDetails; internal bool Check() { return Owner.ExisteTabla(Key, IncludeDetails); } }

		private sealed class SelectionTableQuery
		{
			public dbAccess Owner;
			public Guid RecordId;

			internal DataTable SelectionTable() { throw new NotSupportedException("GetSelectionTableAsync: consulta no disponible."); }
		}

		private sealed class ClientPermissionsQuery
		{
			public dbAccess Db;
			public Guid Id;

			internal DataTable Execute() { throw new NotSupportedException("GetDailyPracticeAppointmentsAsync: consulta no disponible."); }
		}

		/// <summary>¿Existe la entidad Id? (ExisteId).</summary>
		private sealed class IdExistenceCheck { public dbAccess Owner; public Guid Id; internal bool Exists() { return Owner.ExisteId(Id); } }

		#endregion

		#region Seguridad, imágenes y grupos de circulación

		private SegUsuarioWs WsSegUsuario { get { return new SegUsuarioWs { Owner = this }; } }
		private SegAutImagenesWs WsSegAutImagenes { get { return new SegAutImagenesWs { Owner = this }; } }
		private GruposCirculacionSql RelacionarGruposCirculacion { get { return new GruposCirculacionSql(); } }

		/// <summary>Acceso "super": lo valida siempre el servicio web (AccesoSuper); no hay paso por defecto.</summary>
		private sealed class SegUsuarioWs
		{
			public dbAccess Owner;

			/// <summary>Usuario del sistema: el de la sesión actual.</summary>
			internal string RutUsuarioSistema { get { return Owner.UsuIdSeleccionada.ToString(); } }

			internal bool ValidarValeSUPER(string Rut, string Token, out string Autenticacion)
			{
				WS.AccesoSuperRespuesta r = BaseWS.WS.AccesoSuper(Rut, Token);
				Autenticacion = r.AccesoAutenticacion;
				return string.IsNullOrEmpty(r.Error) && r.SUsId != Guid.Empty;
			}

			internal string ObtenerPermisosSuper(string Rut, string Token, ref string[] OpcionesSistema)
			{
				WS.AccesoSuperRespuesta r = BaseWS.WS.AccesoSuper(Rut, Token);
				if (!string.IsNullOrEmpty(r.Error)) throw new UnauthorizedAccessException(r.Error);
				OpcionesSistema = r.OpcionesSistema;
				return r.AccesoAutenticacion;
			}
		}

		/// <summary>Imágenes de seguridad y autenticación (tabla SegAutImagenes).</summary>
		private sealed class SegAutImagenesWs
		{
			public dbAccess Owner;

			internal DataRow ConsultarSegAutImagenesPorFicheroBOD(string NombreFichero)
			{
				IDbAccess db = Owner.CreateDbAccess(false);
				db.AddParam("@NombreFichero", NombreFichero);
				DataTable dt = db.SqlSelectDT("SELECT TOP 1 * FROM SegAutImagenes WHERE NombreFichero = @NombreFichero");
				return dt.Rows.Count > 0 ? dt.Rows[0] : null;
			}

			internal int InsertarSegAutImagenesBOD(string Id, string IdGrupo, string NombreFichero, byte[] Foto, byte[] Miniatura, byte[] Macro, int TamanyoMax, int TamanoMin, int Ancho, int Alto,
				string TipoArchivo, DateTime FechaFoto, Guid IdFoto, string RutUsuario, bool ModError, int secidBandeja)
			{
				IDbAccess db = Owner.CreateDbAccess(false);
				db.AddParam("@Id", Id);
				db.AddParam("@IdGrupo", IdGrupo);
				db.AddParam("@NombreFichero", NombreFichero);
				db.AddParam("@Foto", Foto, SqlDbType.VarBinary);
				db.AddParam("@Miniatura", Miniatura, SqlDbType.VarBinary);
				db.AddParam("@Macro", Macro, SqlDbType.VarBinary);
				db.AddParam("@TamanyoMax", TamanyoMax);
				db.AddParam("@TamanoMin", TamanoMin);
				db.AddParam("@Ancho", Ancho);
				db.AddParam("@Alto", Alto);
				db.AddParam("@TipoArchivo", TipoArchivo);
				db.AddParam("@FechaFoto", FechaFoto);
				db.AddParam("@IdFoto", IdFoto);
				db.AddParam("@RutUsuario", RutUsuario);
				db.AddParam("@ModError", ModError);
				db.AddParam("@SecIdBandeja", secidBandeja);
				return db.SqlInsert("SegAutImagenes");
			}
		}

		/// <summary>SQL del grupo de circulación del aspirante (el Guid va formateado como literal).</summary>
		private sealed class GruposCirculacionSql
		{
			internal string ObtenerGrupoCirculacion(Guid AspiranteId)
			{
				return "SELECT * FROM GruposCirculacion WHERE AspiranteId = @AspiranteId";
			}
		}

		#endregion
		/// <summary>Asigna el valor a la columna de la fila (null se guarda como DBNull).</summary>
		internal void SetColumnValue(DataRow Fila, string Columna, object Valor)
		{
			Fila[Columna] = Valor ?? DBNull.Value;
		}

		/// <summary>Importe redondeado a céntimos.</summary>
		internal decimal RoundAmount(decimal Importe)
		{
			return Math.Round(Importe, 2, MidpointRounding.AwayFromZero);
		}

		/// <summary>Importe de un campo; nulo o DBNull cuenta como cero.</summary>
		internal decimal ToAmount(object Valor)
		{
			return Valor == null || Valor == DBNull.Value ? decimal.Zero : Convert.ToDecimal(Valor);
		}
	}

	/// <summary>Clave del servicio web SQL: la contraseña de la cadena de conexión configurada.</summary>
	internal static class ClaveServicioSql
	{
		internal static string Password()
		{
			DbConnectionStringBuilder cnn = new DbConnectionStringBuilder { ConnectionString = ConfigLocal.AdminCadenaConexion + ConfigLocal.AdminUsuarioConexion };
			object clave;
			return cnn.TryGetValue("Password", out clave) ? Convert.ToString(clave) : string.Empty;
		}
	}
}
