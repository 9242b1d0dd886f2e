/*
 * Async counterparts of dbAccess database calls: each method does its work inside Task.Run and
 * awaits it, so the calling thread is not blocked while the query runs. Most methods only forward
 * their arguments to a synchronous member of the same class. The rest build SQL inline by
 * appending SqlTextCatalog fragments to a Dal.IDbAccess from GetDbAccess(false), then select or
 * execute. Every method shares one failure path: the exception goes to
 * ExcepcionesDespachador.Despacha and is replaced by a new Exception with an empty message. Two
 * methods also read the instance state IdSeleccionado.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Web;
using Dal;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Threading.Tasks;

namespace TorleLio
{
	/// <summary>
	/// Principal clase que ofrece las funcionalidades de acceso a la base de datos para el proyecto PELLETOR.
	/// </summary>
	public partial class dbAccess
	{
		/// <summary>
		/// Forwards unchanged to the synchronous Insertar, including the pAfterThrowException
		/// handler, and returns its integer result.
		/// </summary>
		public async Task<int> InsertarAsync(Guid pIdEntidad,
											 Guid pIdPadre,
											 string campo,
											 System.DateTime? pFecha,
											 System.EventHandler pAfterThrowException)
		{
			int result = default(int);

			try
			{
				result = await Task.Run(() => this.Insertar(pIdEntidad,
															pIdPadre,
															campo,
															pFecha,
															pAfterThrowException));
			}
			catch (Exception ex)
			{
				// The dispatcher receives the original exception; the caller only gets an
				// empty-message Exception, so the original type and stack are not visible past
				// this point.
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(String.Empty);
			}

			return result;
		}

		/// <summary>
		/// Forwards to the synchronous Relaciones_ConvocatoriasDGTNuevoConPrimerRegistro and
		/// returns its result object unchanged.
		/// </summary>
		public async Task<ResultadoRelaciones_ConvocatoriasDGT> Relaciones_ConvocatoriasDGTNuevoConPrimerRegistroAsync(
			Guid pIdEntidad,
			DataRow pDrCampos,
			Guid pIdEntiTipoGestion)
		{
			ResultadoRelaciones_ConvocatoriasDGT result = default(ResultadoRelaciones_ConvocatoriasDGT);

			try
			{
				result = await Task.Run(() => this.Relaciones_ConvocatoriasDGTNuevoConPrimerRegistro(pIdEntidad,
																						pDrCampos,
																						pIdEntiTipoGestion));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(String.Empty);
			}

			return result;
		}

		public async Task<System.Data.DataTable> ExportarSqlXmlUsuarioAsync(bool pConCabeceras)
		{
			System.Data.DataTable result = default(System.Data.DataTable);

			try
			{
				result = await Task.Run(() => ExportarSqlXmlUsuario(pConCabeceras));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(String.Empty);
			}

			return result;
		}

		public async Task<System.DateTime> ObtieneUltimaModificacionElementosAsync(Guid pIdSesionFiltro, Guid pIdVistaFiltro)
		{
			System.DateTime result = default(System.DateTime);

			try
			{
				result = await Task.Run(() => ObtieneUltimaModificacionElementos(pIdSesionFiltro, pIdVistaFiltro));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(String.Empty);
			}

			return result;
		}

		public async Task<System.Data.DataTable> ObtieneUltimaModificacionCamposAsync(System.DateTime pFechaDesde, System.DateTime pFechaHasta, object pUsuario, bool pElmPrincipales, bool pSoloValVacio)
		{
			System.Data.DataTable result = default(System.Data.DataTable);

			try
			{
				// The SQL is built and run entirely on the worker task; fragment order matters
				// because each AddSql appends to the same statement.
				result = await Task.Run(() =>
				{
					Dal.IDbAccess dbPelletor = GetDbAccess(false);
					dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486815801));
					dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486815970));
					dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486815987));
					dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486811405));
					// Both dates are formatted with the invariant culture and one catalog format,
					// so the date text does not depend on the machine's regional settings.
					dbPelletor.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486811470),
												 pFechaDesde.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture),
												 SqlTextCatalog.ResolveString(-486802665),
												 pFechaHasta.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture),
												 SqlTextCatalog.ResolveString(-486814447)));
					// The user filter is added only when pUsuario is not DBNull.Value; that value
					// is formatted twice, once for each slot in the fragment.
					if (pUsuario != (object)DBNull.Value)
					{
						dbPelletor.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486811566),
													 sqlFormatter.ToSql(pUsuario),
													 SqlTextCatalog.ResolveString(-486811574),
													 sqlFormatter.ToSql(pUsuario),
													 SqlTextCatalog.ResolveString(-486819453)));
					}
					// These two checks add at most one filter: a fragment is appended only when
					// exactly one flag is true. When both are true or both are false, neither
					// fragment is added.
					if (pElmPrincipales && !pSoloValVacio)
					{
						dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486811550));
					}
					if (pSoloValVacio && !pElmPrincipales)
					{
						dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486811646));
					}
					dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486811610));

					// The selected table is passed to DtCampoSoloUnaLinea with a catalog column
					// name and 1, and is returned after that call.
					System.Data.DataTable dtResultado = dbPelletor.SqlSelectDT();
					DtCampoSoloUnaLinea(dtResultado, SqlTextCatalog.ResolveString(-486811170), 1);
					return dtResultado;
				});
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(String.Empty);
			}

			return result;
		}

		/// <summary>
		/// Forwards the tariff, article and client ids to the synchronous IsUpdateTarifaNo.
		/// </summary>
		public async Task<bool> IsUpdateTarifaNoAsync(Guid pIdTarifa, Guid pIdArticulo, Guid pIdCliente)
		{
			bool result = default(bool);

			try
			{
				result = await Task.Run(() => IsUpdateTarifaNo(pIdTarifa, pIdArticulo, pIdCliente));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(String.Empty);
			}

			return result;
		}

		public async Task<System.Data.DataTable> SqlDistinctSelectEsCacheAsync(object pNomTabla, object pNomCampo)
		{
			System.Data.DataTable result = default(System.Data.DataTable);

			try
			{
				result = await Task.Run(() => SqlDistinctSelectEsCache(pNomTabla, pNomCampo));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(String.Empty);
			}

			return result;
		}

		/// <summary>
		/// Adds one optional fragment between two fixed ones, and reads through SqlSelectDTCache
		/// rather than SqlSelectDT.
		/// </summary>
		public async Task<System.Data.DataTable> LoadCachedTableAsync(bool pIncludeInactive)
		{
			System.Data.DataTable result = default(System.Data.DataTable);

			try
			{
				result = await Task.Run(() =>
				{
					Dal.IDbAccess dbPelletor = GetDbAccess(false);
					dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486872037));
					if (pIncludeInactive)
					{
						dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486872025));
					}
					dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486871588));
					return dbPelletor.SqlSelectDTCache();
				});
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(String.Empty);
			}

			return result;
		}

		public async Task<bool> ApplyAccountBalanceAsync(Guid pIdCuenta)
		{
			bool result = default(bool);

			try
			{
				result = await Task.Run(() =>
				{
					Dal.IDbAccess dbPelletor = GetDbAccess(false);
					// Rows[0] is read without a row check, so an account id with no row ends on
					// the shared failure path.
					DataRow drCuenta = dbPelletor.SqlSelectDT(string.Concat(SqlTextCatalog.ResolveString(-486846864), sqlFormatter.ToSql((object)pIdCuenta))).Rows[0];
					// The balance is negated and printed with the current culture, then any comma
					// becomes a dot. For example, 125,50 becomes "-125.50".
					string strSql = string.Concat(SqlTextCatalog.ResolveString(-486846952),
												  ((decimal)drCuenta[SqlTextCatalog.ResolveString(-486847144)] * decimal.MinusOne).ToString().Replace(',', '.'));
					dbPelletor.AddSql(strSql);
					// The formatted IdSeleccionado is substituted into the statement just built
					// before the select runs.
					dbPelletor.FormatSql(new object[] { sqlFormatter.ToSql((object)IdSeleccionado) });
					System.Data.DataTable dtDatos = dbPelletor.SqlSelectDT();

					// When the select returns no rows, nothing is executed and the method still
					// returns true.
					if (dtDatos.Rows.Count > 0)
					{
						dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486846701));
						dbPelletor.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486846720),
													 ConNombreACuenta,
													 SqlTextCatalog.ResolveString(-486846686),
													 sqlFormatter.ToSql(dtDatos.Rows[0][SqlTextCatalog.ResolveString(-486808743)])));
						dbPelletor.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486850347), sqlFormatter.ToSql((object)pIdCuenta)));
						// Success requires the non-query to report exactly one affected row; zero
						// or several rows return false.
						if (dbPelletor.SqlExecNonQuery() != 1)
						{
							return false;
						}
					}
					return true;
				});
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(String.Empty);
			}

			return result;
		}

		/// <summary>
		/// Each flag adds its fragment at a fixed place between the three fixed fragments, giving
		/// four possible statements, all read through SqlSelectDTCache.
		/// </summary>
		public async Task<System.Data.DataTable> LoadFilteredTableAsync(bool pIncludeArchived, bool pIncludePending)
		{
			System.Data.DataTable result = default(System.Data.DataTable);

			try
			{
				result = await Task.Run(() =>
				{
					Dal.IDbAccess dbPelletor = GetDbAccess(false);
					dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486875114));
					if (pIncludeArchived)
					{
						dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486875104));
					}
					dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486886632));
					if (pIncludePending)
					{
						dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486874659));
					}
					dbPelletor.AddSql(SqlTextCatalog.ResolveString(-486886609));
					return dbPelletor.SqlSelectDTCache();
				});
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(String.Empty);
			}

			return result;
		}

		public async Task<bool> CheckExistsAsync(string pNomTabla)
		{
			bool result = default(bool);

			try
			{
				// Only the name differs: this forwards to TableExists.
				result = await Task.Run(() => TableExists(pNomTabla));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(String.Empty);
			}

			return result;
		}

		public async Task<System.Data.DataSet> ObtieneDatasetControlAsync(string strIdTabla)
		{
			System.Data.DataSet result = default(System.Data.DataSet);

			try
			{
				result = await Task.Run(() =>
				{
					System.Data.DataTable dtDatos;
					Dal.IDbAccess dbPelletor = GetDbAccess(false);
					// The field metadata for the table comes first; its first row supplies the key
					// column name used to filter the data select by IdSeleccionado.
					System.Data.DataTable dtCampos = SelectSystemTable(strIdTabla);
					string campoClave = dtCampos.Rows[0][SqlTextCatalog.ResolveString(-486921577)].ToString();

					dtDatos = dbPelletor.SqlSelectDT(string.Concat(SqlTextCatalog.ResolveString(-486921595),
																strIdTabla,
																SqlTextCatalog.ResolveString(-486814688),
																campoClave,
																SqlTextCatalog.ResolveString(-486921544),
																IdSeleccionado.ToString(),
																SqlTextCatalog.ResolveString(-486921978)));

					// For a new-record id, a blank row is added and filled from the metadata.
					// Writes go to Rows[0], which is the added row as long as the select found
					// nothing for that id.
					if (IdSeleccionado.Equals(ConstanteNuevoId))
					{
						dtDatos.Rows.Add(dtDatos.NewRow());
						foreach (DataRow drCampo in dtCampos.Rows)
						{
							string nomCampo = drCampo[SqlTextCatalog.ResolveString(-486921577)].ToString();
							if (drCampo[SqlTextCatalog.ResolveString(-486921564)] != (object)DBNull.Value)
							{
								string valorDefecto = drCampo[SqlTextCatalog.ResolveString(-486921564)].ToString();
								// Each non-null default is evaluated by the database through
								// SqlOneField, and the returned value is stored, not the default
								// text.
								dtDatos.Rows[0][nomCampo] = dbPelletor.SqlOneField(string.Concat(SqlTextCatalog.ResolveString(-486814615), valorDefecto));
							}
							// Fields with the catalog suffix get the table's current maximum plus
							// one, e.g. 41 gives 42. This runs after the default step, so it
							// overrides any default for those fields.
							if (nomCampo.EndsWith(SqlTextCatalog.ResolveString(-486921633)))
							{
								int siguiente = Convert.ToInt32(dbPelletor.Max(strIdTabla, nomCampo)) + 1;
								dtDatos.Rows[0][nomCampo] = siguiente;
							}
						}
						// If no default filled the first column, it gets a fresh Guid.
						if (dtDatos.Rows[0][0] == (object)DBNull.Value)
						{
							dtDatos.Rows[0][0] = Guid.NewGuid();
						}
					}

					// The data table is at index 0 and the field metadata at index 1.
					System.Data.DataSet dsControl = new System.Data.DataSet();
					dsControl.Tables.Add(dtDatos);
					dsControl.Tables.Add(dtCampos);
					return dsControl;
				});
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(String.Empty);
			}

			return result;
		}
	}
}
