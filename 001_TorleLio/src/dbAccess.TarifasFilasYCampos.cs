/*
 * Data-access helpers for fares (tarifas), lookup combos, generic row and field access by table
 * name, login session bookkeeping and report headers. Synchronous methods mostly take a connection
 * from CreateDbAccess(false), while async ones run their work through Task.Run on a context from
 * Contexto and dispose it where a using block appears. The generic helpers depend on
 * SelectSystemTable, which reads a metadata table giving each table's key column (TablaClave), its
 * columns (TablaCampo) and optional default SQL (TablaSql). Multi-step statements are queued with
 * AddSql, and {n} placeholders are matched by position to the FormatSql arguments before
 * execution. Several methods pass errors to ExcepcionesDespachador.Despacha and then throw a new
 * exception with an empty message.
 */
using Dal;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace TorleLio
{
    public partial class dbAccess
    {

        #region Contexto

        /// <summary>
        /// Returns a permission combo: a fixed "Sin Permisos" row with Id 0, plus comPermisos rows
        /// with PerId &gt; 0 that pass a column filter chosen from PTiCode. Codes with no case
        /// return an empty DataTable without touching the database.
        /// </summary>
        public async Task<DataTable> getComboPermisosPruebas(int PTiCode, string Campo)
        {
            // The query ends in a space so the WHERE extension built below can be appended
            // directly. The first SELECT supplies the placeholder row and the UNION supplies the
            // real permissions.
            string stSql = "select convert(nvarchar(12),0) as Id ,'Sin Permisos' as Descripcion "
                            + "union select PerId as Id, PerDescripcion from comPermisos where PerId>0 ";
            string stFilDesde, stFilHasta, stDol;
            //Porque el contexto es compartido por todos los alumnos que pueden preguntar por distintos PT_Code
            lock (Contexto)
            {
                // Codes are handled in pairs that pick the filter column and operator. For
                // example, PTiCode 3 gives "AND PerCodC > 0", and code 10 reuses the column of
                // codes 6 and 7 with " = ", so it keeps only permissions where that column is 0.
                switch (PTiCode)
                {
                    case 2020:
                    case 1:
                        stFilDesde = "PerCodA";
                        stFilHasta = "PerCodB";
                        stDol = " > ";
                        break;
                    case 2:
                    case 3:
                        stFilDesde = "PerCodC";
                        stFilHasta = "PerCodD";
                        stDol = " > ";
                        break;
                    case 4:
                    case 5:
                        stFilDesde = "PerCodE";
                        stFilHasta = "PerCodF";
                        stDol = " > ";
                        break;
                    case 6:
                    case 7:
                        stFilDesde = "PerCodH";
                        stFilHasta = "PerCodG";
                        stDol = " > ";
                        break;
                    case 10:
                        stFilDesde = "PerCodH";
                        stFilHasta = "PerCodG";
                        stDol = " = ";
                        break;
                    default:
                        // Returning from inside the lock releases it, and the caller gets an empty
                        // table with no columns.
                        return new DataTable();
                }
            }

            // The query runs on a pool thread outside the lock. The context built for the
            // communications app is disposed when the lambda ends.
            var ds = await Task<DataTable>.Run(() =>
            {
                using (Dal.IDbAccess dbContext = Contexto.NuevoDbContextoParaComunicacionesApp())
                {
                    // Campo is inserted as a column name. LEN of a NULL is NULL in SQL Server, so
                    // rows with a NULL or empty value in that column are both excluded. The final
                    // text reads "... where PerId>0 AND <col> > 0 AND LEN(<Campo>) > 0 order by
                    // PerDescripcion".
                    return dbContext.SqlSelectDT(stSql + "AND " + stFilDesde + stDol + "0 AND LEN(" + Campo + ") > 0 order by PerDescripcion");

                }
            });
            return ds;

        }
        #endregion

        #region metodos
        /// <summary>
        /// Builds a key-letter combo from a base table (Campo, Descripcion) loaded with SQL
        /// resolved from SqlTextCatalog. It merges in the values found in column Campo of dt and
        /// returns the table with one extra row whose Descripcion is "." and whose key is the one
        /// to use for the selected record.
        /// </summary>
        public DataTable ComboConvalida(string Campo, DataTable dt)
        {
            DataTable dtConvalida = CreateDbAccess(false).SqlSelectDT(SqlTextCatalog.ResolveString(-486994213));
            // Receives the result of DataTable.Select. Only the first match is updated when a key
            // already exists.
            DataRow[] ar;
            // '1' marks "no key chosen yet". It changes only when the row whose Id equals
            // IdSeleccionado holds a value not yet in the table, or when the search below finds a
            // free character.
            char claveAsignada = '1';
            // Rows whose value is "." are skipped. For a new value, non-selected rows add a row
            // such as ("A", "Proveedor: X"), while the selected row adopts the value's first
            // character as its key. For an existing value, the description is extended:
            // "Proveedor: X" plus provider Y becomes "Proveedor: X. Y", and a description of "."
            // becomes ". Proveedores: Y".
            foreach (DataRow row in dt.Rows)
                if (row[Campo].ToString() != ".")
                    if ((ar = dtConvalida.Select("Campo = '" + row[Campo].ToString() + "'")).Length == 0)
                    { //Si el valor del campo no existe ==== CREO NUEVA CLAVE ====
                        // The cast requires dt to have a Guid column named Id. A DBNull there
                        // throws InvalidCastException.
                        if ((Guid)row["Id"] != IdSeleccionado)
                            dtConvalida.Rows.Add(new object[] { row[Campo].ToString(), "Proveedor: " + row["Descripcion"].ToString() });
                        else
                            claveAsignada = row[Campo].ToString()[0];
                    }
                    else //==== ACTUALIZO CLAVE ====
                        if ((Guid)row["Id"] != IdSeleccionado)
                        if (ar[0]["Descripcion"].ToString() != ".")
                            ar[0]["Descripcion"] = ar[0]["Descripcion"].ToString() + ". " + row["Descripcion"].ToString();
                        else
                            ar[0]["Descripcion"] = ar[0]["Descripcion"].ToString() + " Proveedores: " + row["Descripcion"].ToString();
            //==== AL HABER ACTUALIZADO CREANDO NUEVAS CLAVES PREGUNTO QUE CLAVE NUEVA TENGO QUE USAR ====
            if (claveAsignada == '1')
                for (int i = 0; i < (int)Caracteres.Total; i++)
                    if (dtConvalida.Select("Campo = '" + Caracteres.caracteres[i] + "'").Length == 0)
                    {
                        // Takes the first character in Caracteres.caracteres order that no row
                        // uses yet. If every character is taken, claveAsignada stays '1' and is
                        // still added below.
                        claveAsignada = Caracteres.caracteres[i];
                        break;
                    }
            //==== AÑADO LA NUEVA FILA COMBO CON CLAVE NUEVA ====
            dtConvalida.Rows.Add(claveAsignada, ".");
            // The returned table contains the base rows, one row per new provider value and the
            // closing (key, ".") row.
            return dtConvalida;
        }

        /// <summary>
        /// Copia tarifa con todo su contenido, lineas, tasas, etc
        /// </summary>
        /// <param name="TarIdOrigen">Guid de la tarifa a copiar</param>
        /// <param name="TarIdDestino">Guid de la tarifa donde se copia</param>
        public void CopiarTarifa(Guid TarIdOrigen, Guid TarIdDestino)
        {
            // One dbAccess instance is used for every step. The temporary tables #A and #B are SQL
            // Server session objects, so the statements that read them depend on running in the
            // same session that created them.
            Dal.IDbAccess dbAccess = CreateDbAccess(false);
            //Eliminamos los datos de la tarifa destino
            dbAccess.AddSql("DELETE FROM fcTarifas WHERE TarId = {1}");
            // Both ids are passed even though this statement only uses {1}, so placeholder
            // numbering stays the same in every step. {1} is the destination, so the existing
            // fcTarifas data of the destination is what gets deleted.
            dbAccess.FormatSql(sqlFormatter.ToSql(TarIdOrigen), sqlFormatter.ToSql(TarIdDestino));
            dbAccess.SqlExecNonQuery();

            //Copia las lineas de la tarifa original en la de destino, cambiando los ids
            dbAccess.AddSql("SELECT * INTO #A FROM fcTarifasLineas WHERE TarId = {0}");
            // Queued after the SELECT INTO, so #A holds the source lines already relabelled with
            // the destination TarId before anything reads it.
            dbAccess.AddSql("UPDATE #A SET TarId = {1}");
            dbAccess.FormatSql(sqlFormatter.ToSql(TarIdOrigen), sqlFormatter.ToSql(TarIdDestino));
            // Runs both queued statements: the copy into #A and the TarId rewrite.
            dbAccess.SqlExecNonQuery();
            // The rows read here are given fresh Guids in their first column and saved last, after
            // both loops below have rewritten their tasa references.
            dbAccess.AddSql("SELECT * FROM fcTarLin ");
            dbAccess.FormatSql(sqlFormatter.ToSql(TarIdOrigen), sqlFormatter.ToSql(TarIdDestino));
            DataTable dtConNuevosIds = dbAccess.SqlSelectDT();
            foreach (DataRow row in dtConNuevosIds.Rows)
                row[0] = Guid.NewGuid();

            // The first column of the result is the original Tas.TasId. The loop below treats it
            // as the old id to search for.
            dbAccess.AddSql("select Tas.TasId, #B.TasId, Tas.* from Tas Join #B on #B.TasOrigen = Tas.TasId");
            dbAccess.FormatSql(sqlFormatter.ToSql(TarIdOrigen), sqlFormatter.ToSql(TarIdDestino));
            Guid idTas;
            {
                DataTable dtTasasACopiarPaci = dbAccess.SqlSelectDT();
                foreach (DataRow row in dtTasasACopiarPaci.Rows)
                {
                    // One new Guid per source tasa, shared by every line row that referenced it,
                    // so the references stay consistent. For example, old X becomes new Y, and
                    // each dtConNuevosIds row with TalIdTasa X now holds Y.
                    idTas = Guid.NewGuid();
                    foreach (DataRow row2 in dtConNuevosIds.Select("TalIdTasa = '" + row[0].ToString() + "'")) //selecciono el subregistro de tarifas tasas que pertenece a este tasa
                        row2["TaLIdTasa"] = idTas;
                    // The tasa row itself takes the new id and is reassigned to the destination
                    // tarifa before being saved.
                    row[0] = idTas;
                    row["TasIdTarifa"] = TarIdDestino;
                }
                // Saves the copied tasas. The false argument is the same flag that setDataTable
                // exposes as EliminaInexitentes.
                dbAccess.DataTableManager(dtTasasACopiarPaci, false);
            }

            //Copia los registros de la tabla de relacion Tarifas-Conceptos cambiando los IDs
            dbAccess.AddSql("select * from #A Join #B on #B.TasOrigen = #A.TaLIdTasa");
            // Same id-renewal pattern as the tasa block, this time for the rows of #A joined to
            // #B. It rewrites line rows matched through TarTasTaLIdTasa.
            dbAccess.FormatSql(sqlFormatter.ToSql(TarIdOrigen), sqlFormatter.ToSql(TarIdDestino));
            {
                DataTable dtLineas = dbAccess.SqlSelectDT();
                foreach (DataRow row in dtLineas.Rows)
                {
                    idTas = Guid.NewGuid();
                    foreach (DataRow row2 in dtConNuevosIds.Select("TarTasTaLIdTasa = '" + row[0].ToString() + "'"))
                        row2["TaLIdTasa"] = idTas;
                    row[0] = idTas;
                    row["TasIdTarifa"] = TarIdDestino;
                }
                // dtLineas is saved first. dtConNuevosIds is saved after it because both loops may
                // have changed its TaLIdTasa values.
                dbAccess.DataTableManager(dtLineas, false);
                dbAccess.DataTableManager(dtConNuevosIds, false);
            }
        }

        /// <summary>
        /// Una tarifa lleva un conjunto de filas, cada fila sirve para localizar la linea que interesa actualizar.
        /// Cada filas tiene un precio que de ser distinto a cero se utilizará para la localización de los registro a actualizar
        /// </summary>
        /// <param name="OrigenPrecio">El precio que debe tener el registro a actualizar (fcTarifasLineas.TaLPrecio)</param>
        /// <param name="DestinoPrecio">Nuevo valor de precio para los registros de fcTarifasLineas seleccionados</param> 
        /// <param name="TarId">Guid de la tarifa</param>
        /// <param name="Tipo">Se filtra por este Tipo (fcTarifasLineas.TipCodigo)</param>
        /// <param name="Seccion">Se filtra por esta Seccion (fcTarifasLineas.SecDisciplinaBareto)</param>
        public int ModificarPrecios(decimal OrigenPrecio, decimal DestinoPrecio, Guid ConId, Guid TarId, object Tipo, object Seccion, object Permiso, object Grupo)
        {
            // Builds a single UPDATE of TaLPrecio in which each filter argument that is null,
            // Guid.Empty or zero is left out. It returns the number of rows affected.
            Dal.IDbAccess dbAccess = CreateDbAccess(false);

            // decimal.ToString follows the current culture and may use a comma. Replacing it makes
            // a SQL literal, so 12,50 becomes 12.50.
            dbAccess.AddSql("UPDATE fcTarifasLineas SET TaLPrecio = " + DestinoPrecio.ToString().Replace(',', '.'));
            // The ConId argument filters the Empid column.
            dbAccess.AddSql("WHERE Empid = " + sqlFormatter.ToSql(ConId));
            // An OrigenPrecio of 0 or less means "any current price". A positive value limits the
            // update to lines that have exactly that price.
            if (OrigenPrecio > 0)
                dbAccess.AddSql("AND TaLPrecio = " + OrigenPrecio.ToString().Replace(',', '.'));
            dbAccess.AddSql("AND TipCodigo Is Not Null ");
            if (TarId != Guid.Empty)
                dbAccess.AddSql("And TarId = " + sqlFormatter.ToSql(TarId));
            if (Tipo != null)
                dbAccess.AddSql("AND TipCodigo = " + sqlFormatter.ToSql(Tipo));
            if (Seccion != null)
            {
                dbAccess.AddSql("AND SecDisciplinaBareto = " + sqlFormatter.ToSql(Seccion));
                // Together with the previous filter, this drops the rows of that section whose
                // TipCodigo is 3842, so those lines are never repriced by a section filter.
                dbAccess.AddSql("AND NOT((SecDisciplinaBareto = " + sqlFormatter.ToSql(Seccion) + ") And (TipCodigo = 3842))");
            }
            if (Permiso != null)
                dbAccess.AddSql("AND PerId = " + sqlFormatter.ToSql(Permiso));
            if (Grupo != null)
                dbAccess.AddSql("AND GrpId = " + sqlFormatter.ToSql(Grupo));
            // Always appended, so lines with TipCodigo 2657 and SigId 2 are never updated. It is
            // the last fragment, so nothing follows its trailing SQL comment.
            dbAccess.AddSql("AND NOT(TipCodigo = 2657 AND SigId = 2) --Precio hora No aplica a practicas");
            return dbAccess.SqlExecNonQuery();
        }

        /// <summary>
        /// Inserts one fcTarifasLineasAlumnos row linking TaLId to each student that the resolved
        /// SELECT tail returns. It returns the number of rows inserted.
        /// </summary>
        public int AddTarifaLineaAlumnosActivos(Guid TaLId)
        {
            Dal.IDbAccess dbAccess = CreateDbAccess(false);
            string stSql = "INSERT INTO fcTarifasLineasAlumnos (AluId, TaLId )" +
            "SELECT Alumnos.AluId," + sqlFormatter.ToSql(TaLId)
            + SqlTextCatalog.ResolveString(-486997399);
            dbAccess.AddSql(stSql);
            return dbAccess.SqlExecNonQuery();

        }

        /// <summary>
        /// Finds Tas/expediente pairs flagged TarifasExpedientes = 1, optionally limited to one
        /// ConId. For each pair it runs two resolved UPDATE statements and returns the sum of their
        /// affected-row counts.
        /// </summary>
        public int ActualizarImporteTasas(object ConId = null)
        {
            Dal.IDbAccess dbAccess = CreateDbAccess(false);
            int nAfectados = 0;

            string stSql = "SELECT TasId, TarifasExpedientes.TEXId, TasCalculo, TarifasExpedientes.TarifasExpedientes "
                         + "FROM Tarifas Join TarifasExpedientes ON Tarifas.TarID = TarifasExpedientes.TarId "
                         + "WHERE (((TarifasExpedientes.TarifasExpedientes)=1))";

            if (ConId != null)
                stSql += " AND ConId = " + sqlFormatter.ToSql(ConId);

            DataTable ds = dbAccess.SqlSelectDT(stSql);
            // The same dbAccess is reused for each pair. Each AddSql is executed immediately, so
            // only one statement is queued at a time.
            foreach (System.Data.DataRow row in ds.Rows)
            {
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486997069) + sqlFormatter.ToSql(row["TasId"])
                              + " And Tarifas.TEXId = " + sqlFormatter.ToSql(row["TEXId"])
                              + " WHERE Alumnos.ConId = " + sqlFormatter.ToSql(row["TasId"]));
                // Counts from both statements are added, so a row touched by each of them is
                // counted twice.
                nAfectados += dbAccess.SqlExecNonQuery();

                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486997208) + sqlFormatter.ToSql(row["TasId"])
                              + " And Tarifas.TEXId = " + sqlFormatter.ToSql(row["TEXId"])
                              + " WHERE Tas.TasId = " + sqlFormatter.ToSql(row["TasId"]));
                nAfectados += dbAccess.SqlExecNonQuery();
            };
            return nAfectados;
        }

        /// <summary>
        /// Obtiene el numero total de licencias utilizadas por la app.
        /// </summary>
        public int GetUsedLicApp()
        {
            // Any failure, including a null or non-int value that cannot be unboxed to int, is
            // dispatched and then replaced by an exception with an empty message.
            try
            {
                Dal.IDbAccess dbAccess = CreateDbAccess(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486996819));
                return (int)dbAccess.SqlOneField();
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                // The new exception does not wrap ex, so callers only learn that the call failed.
                // The details reach ExcepcionesDespachador only.
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Se debe usar en vez de dbAccess.DataSetManager()
        /// </summary>
        public int setDataSet(DataSet ds, bool EliminaInexitentes = false)
        {
            // Hands the whole DataSet to a fresh connection's DataSetManager. EliminaInexitentes
            // is passed through unchanged and defaults to false.
            Dal.IDbAccess dbAccess = CreateDbAccess(false);
            return dbAccess.DataSetManager(ds, EliminaInexitentes);
        }

        /// <summary>
        /// Se debe usar en vez de dbAccess.DataTableManager()
        /// </summary>
        public int setDataTable(DataTable dt, bool EliminaInexitentes = false)
        {
            // Same as setDataTable for a single table, using a new connection from
            // CreateDbAccess(false).
            Dal.IDbAccess dbAccess = CreateDbAccess(false);
            return dbAccess.DataTableManager(dt, EliminaInexitentes);
        }
        //Area de reportes
        #region Rep

        public async Task<DataTable> getAutoescuela()
        {
            // Returns one row per Empresas row joined to its type description. The row also
            // carries a fixed certification text column and the newest matching attachment id from
            // AdjuntosAutoescuela, or a fallback Guid literal when there is none.
            var ds = await Task<DataTable>.Run(() =>
            {
                using (Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto())
        {
                    string consultacodigo = "select AdjuntoId from AdjuntosAutoescuela where TipId = '00000000-0000-0000-0000-000000000032' And EmpId = '0f3f9630-adba-44be-84ff-0ebf688d7c91'"
                                        + " order by TimeStamp desc";
                    string stSql = "SELECT Empresas.EmpNombre, Empresas.EmpNombreAlfabetico, Empresas.EmpDireccion, Empresas.EmpCIF, "
                            + "Concat(Empresas.EpoNombre ,' (' , Empresas.EpoProvincia,')') as EpoNombre, Empresas.EmpTelefono, Empresas.EmpFax, "
                            + "Empresas.EmpEmail, ParametrosTipos.PTiDescLarga, "
                            + " 'Se certifica que el blanqueo de capitales es imposible en D. Pedro Ejemplo pues siempre ha sido mu muy pobre'"
                            + " AS Certificación ,isnull((" + consultacodigo + "),'00000000-0000-0000-0000-000000000000') AS AdjuntoId "
                            + "FROM Empresas INNER JOIN "
                            + "ParametrosTipos ON Empresas.EmpPTicodTipo = ParametrosTipos.PTiCode";
                    // The context from NuevoDbContexto is disposed by the using block once the
                    // table is returned.
                    return dbAccess.SqlSelectDT(stSql);
                }
            });
            return ds;

        }

        public async Task<DataTable> getPartner()
        {
            // Like getAutoescuela, but it adds EmpId and EmpWeb. Codigo comes from the EmpId
            // subquery, and AdjuntoId is the newest attachment uploaded by users whose RolesId is
            // 4, each with a fallback Guid literal.
            var ds = await Task<DataTable>.Run(() =>
            {
                using (Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto())
                { //Foto de Brand
                    string consultajunta = "select AdjuntoId from Adjuntos where UsuId in(select Id from MembersAspNetUsers where RolesId=4) order by TimeStamp desc";

                    string consultacodigo = "select EmpId from EmpId where EmpId='1048dec8-3b83-4e32-84d3-c836e84c1956'"
                                        + " order by TimeStamp desc";

                    string stSql = "SELECT Empresas.EmpId, Empresas.EmpNombre, Empresas.EmpNombreAlfabetico, Empresas.EmpDireccion, Empresas.EmpCIF, "
                            + "Concat(Empresas.EpoNombre ,' (' , Empresas.EpoProvincia,')') as EpoNombre, Empresas.EmpTelefono, Empresas.EmpFax, "
                            + "Empresas.EmpEmail, ParametrosTipos.PTiDescLarga, "
                            + "isnull((" + consultacodigo + "),'00000000-0000-0000-0000-000000000000')  AS Codigo, "
                            + "isnull((" + consultajunta + "),'00000000-0000-0000-0000-000000000000') AS AdjuntoId,"
                            + "Empresas.EmpWeb "
                            + "FROM Empresas INNER JOIN "
                            + "ParametrosTipos ON Empresas.EmpPTicodTipo = ParametrosTipos.PTiCode";
                    return dbAccess.SqlSelectDT(stSql);
                
                }
            });
            return ds;

        }

        /// <summary>
        /// Builds a filter fragment for column Tabla. It returns "" when Valor is null or DBNull,
        /// or when HayBBDD is false. It returns "&lt;prefix&gt;Tabla = value" when the lookup query
        /// returns no rows. Otherwise it returns "&lt;prefix&gt;Tabla IN (...)" built from each
        /// returned row.
        /// </summary>
        private string BuildInClause(string Tabla, object Valor)
        {
            if (Valor == null || Valor == DBNull.Value || !HayBBDD) return String.Empty;
            Dal.IDbAccess dbAccess = CreateDbAccess(false);
            // The lookup query is SQL resolved from SqlTextCatalog with Valor appended as a
            // formatted literal.
            DataTable ds = dbAccess.SqlSelectDT(SqlTextCatalog.ResolveString(-486996973) + sqlFormatter.ToSql(Valor));
            if (ds.Rows.Count == 0) return SqlTextCatalog.ResolveString(-486824558) + Tabla + " = " + sqlFormatter.ToSql(Valor) + " ";
            String stValores = String.Empty;
            // Each row's resolved column is formatted with ToSql and joined into stValores with
            // the "," separator, so two rows give a list of two values.
            foreach (DataRow dr in ds.Rows)
                sqlFormatter.Concatena(ref stValores, sqlFormatter.ToSql(dr[SqlTextCatalog.ResolveString(-486996536)]), ",", true, String.Empty);
            return SqlTextCatalog.ResolveString(-486824558) + Tabla + " IN (" + stValores + ")";
        }

        #endregion

        /// <summary>
        /// Obtiene un dataTable con las secciones de una empresa concretas, a los que SecId los adjuntos correspondiente a la 
        /// esa seccion.
        /// </summary>
        /// <param name="SecId">Id de la seccion</param>
        public async Task<DataTable> getSecciones(Guid SecId)
        {
            // Returns the company data joined to the one section whose SeSId equals SecId. It also
            // carries the newest square logo of the current user's company, or a fallback Guid
            // literal.
            var ds = await Task<DataTable>.Run(() =>
            {
                using (Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto())
                {

                    //Logo cuadrado
                    string consulta = "select TOP 1 LogoId from LOGOS where "
                                        + "LogSeccion = '' and TipId = "
                                        + "'2B9168C1-E840-457F-B3CB-323D773E762F' and EmpId = '"+UsuarioActual.EmpId+"' "
                                        + "order by TimeStamp desc";
                    // The TOP 1 ... order by TimeStamp desc subquery picks the newest logo.
                    // EmpAniversarioDia/Mes/Año are joined with "/" and returned under the alias
                    // EpoNombre.
                    string stSql = "SELECT Empresas.EmpNombre, Empresas.EmpNombreAlfabetico, Empresas.EmpDireccion, Empresas.EmpCIF, Empresas.EmpURL, "
                            + "CONCAT(Empresas.EmpAniversarioDia,'/',Empresas.EmpAniversarioMes,'/',Empresas.EmpAniversarioAño) as EpoNombre, "
                            + "Empresas.EmpTelefono, Empresas.EmpFax, Empresas.EmpEmail, ParametrosTipos.PTiDescLarga, eSecciones.SeSId, eSecciones.SeSCodigo,"
                            + "eSecciones.SeSNombre, eSecciones.SeSLogotipoHorizontal, eSecciones.SeSLogotipoVertical, isnull((" + consulta + "), "
                            +"'00000000-0000-0000-0000-000000000000') AS LogoId, eSecciones.SeSEnRed FROM "
                            + "Empresas INNER JOIN "
                            + "ParametrosTipos ON Empresas.EmpPTicodTipo = ParametrosTipos.PTiCode INNER JOIN "
                            + "eSecciones ON Empresas.EmpId = eSecciones.EmpId WHERE eSecciones.SeSId = @SecId";
                    // SecId is bound as the @SecId parameter rather than concatenated into the
                    // text.
                    dbAccess.AddParam("@SecId", SecId);
                    return dbAccess.SqlSelectDT(stSql);
                }
            });
            return ds;

        }

        /// <summary>
        /// Se ejecuta cada vez q se hace login. Solo en caso de login correcto
        /// </summary>
        public async Task RegistraLogin(bool ConSincronizadoInstantaneo, string IdRemoto = null, string TablasNoSync = null)
        {
          
            // Uses the context from NuevoDbContexto2. It removes this user and terminal's previous
            // ConnectedUsers row, inserts a new one and purges stale rows, in that order, so there
            // is at most one row per user and terminal after each call.
            await Task.Run(() =>
            {
                using (Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto2())
                {

                    //Si estab desconectado se debe eliminar la última sesión, en todos los casos ya se le da la opcion de de Liberar licencia, por lo que
                    // es valido eliminar la anterior
                    dbAccess.AddSql("DELETE FROM ConnectedUsers  WHERE UsuId={0} And TerId={1}");
                    // DefPar wraps each value for FormatSql. UsuarioActual supplies the user and
                    // terminal of the current session.
                    dbAccess.FormatSql(new DefPar(UsuarioActual.UserId), new DefPar(UsuarioActual.TerId));
                    dbAccess.SqlExecNonQuery();

                    // Without IdRemoto, the UserRemoteId column and placeholder {2} are left out.
                    // Nine arguments are still passed below, so {3} to {8} keep their positions.
                    if (IdRemoto != null)
                        dbAccess.AddSql("INSERT INTO ConnectedUsers ( UsuId, TerId, UserRemoteId, LastLoginAt, SesionId, LastCheckSPAt, UltimaZonaConsultada, LastCheckAt, ConSincronizadoInstantaneo)" +
                                               " VALUES( {0},{1},{2},{3},{4},{5},{6},{7},{8})");
                    else
                        dbAccess.AddSql("INSERT INTO ConnectedUsers ( UsuId, TerId, LastLoginAt, SesionId, LastCheckSPAt, UltimaZonaConsultada, LastCheckAt, ConSincronizadoInstantaneo)" +
                                               " VALUES( {0},{1},{3},{4},{5},{6},{7},{8})");
                    // DateTime.Now is read three times, so LastLoginAt, LastCheckSPAt and
                    // LastCheckAt may differ slightly. TablasNoSync is stored in
                    // UltimaZonaConsultada.
                    dbAccess.FormatSql(new DefPar(UsuarioActual.UserId), new DefPar(UsuarioActual.TerId), new DefPar(IdRemoto),
                    new DefPar(DateTime.Now), new DefPar(Contexto.SesionActual), new DefPar(DateTime.Now), new DefPar(TablasNoSync), new DefPar(DateTime.Now), new DefPar(ConSincronizadoInstantaneo));
                    dbAccess.SqlExecNonQuery();
                    //Borramos registros de hace mas de dos semanas
                    dbAccess.AddSql("DELETE FROM ConnectedUsers  WHERE DATEDIFF(DAY, LastCheckAt, getdate()) > 14");
                    dbAccess.SqlExecNonQuery();
                }

            });
        }

        /// <summary>
        /// Se ejecuta cada vez q se hace login. Solo en caso de login correcto
        /// </summary>
        public async Task RegistraLoginSinSync(string IdRemoto = null, string TablasNoSync = null)
        {

            // Logs the login through LoginLogger first. It then replaces the ConnectedUsers row
            // without the ConSincronizadoInstantaneo column, calls ipvLoginEnRed, purges old rows
            // and clears dead entries from SesioneConnectedUsers.
            await Task.Run(() =>
            {
                // If LogLogin throws, the task faults before any database step runs, so the
                // session row is not replaced.
                new LoginLogger { Owner = this, LoginModule = IdRemoto, LoginDetail = TablasNoSync }.LogLogin();
                using (Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto())
                {

                    dbAccess.AddSql("DELETE FROM ConnectedUsers  WHERE UsuId={0} And TerId={1}");
                    dbAccess.FormatSql(new DefPar(UsuarioActual.UserId), new DefPar(UsuarioActual.TerId));
                    dbAccess.SqlExecNonQuery();

                    if (IdRemoto != null)
                        dbAccess.AddSql("INSERT INTO ConnectedUsers ( UsuId, TerId, UserRemoteId, LastLoginAt, SesionId, LastCheckSPAt, UltimaZonaConsultada, LastCheckAt)" +
                                               " VALUES( {0},{1},{2},{3},{4},{5},{6},{7})");
                    else
                        dbAccess.AddSql("INSERT INTO ConnectedUsers ( UsuId, TerId, LastLoginAt, SesionId, LastCheckSPAt, UltimaZonaConsultada, LastCheckAt)" +
                                               " VALUES( {0},{1},{3},{4},{5},{6},{7})");
                    // Eight arguments are always passed, so when the insert without UserRemoteId
                    // skips {2}, the later placeholders stay aligned.
                    dbAccess.FormatSql(new DefPar(UsuarioActual.UserId), new DefPar(UsuarioActual.TerId), new DefPar(IdRemoto),
                    new DefPar(DateTime.Now), new DefPar(Contexto.SesionActual), new DefPar(DateTime.Now), new DefPar(TablasNoSync), new DefPar(DateTime.Now));
                    dbAccess.SqlExecNonQuery();
                    // Runs the ipvLoginEnRed stored procedure with the user, terminal and current
                    // session id after the new row exists.
                    dbAccess.AddSql("ipvLoginEnRed @UsuId = {0}, @TerId = {1}, @SesionId = {2}");
                    dbAccess.FormatSql(new DefPar(UsuarioActual.UserId), new DefPar(UsuarioActual.TerId), new DefPar(Contexto.SesionActual));
                    dbAccess.SqlExecNonQuery();
                    //Borramos registros de hace mas de dos semanas
                    dbAccess.AddSql("DELETE FROM ConnectedUsers  WHERE DATEDIFF(DAY, LastCheckAt, getdate()) > 14");
                    dbAccess.SqlExecNonQuery();

                    //Borramos los caídos de la tabla de sesiones
                    dbAccess.AddSql("DELETE ses FROM SesioneConnectedUsers ses WHERE ses.LastCheckAt < DATEADD(DD,-1,getdate()) "
                                + "AND ses.SesId IN(SELECT d.Session_ID FROM sys.dm_exec_sessions d LEFT JOIN sys.dm_exec_requests s ON s.session_id = d.session_id "
                                + "WHERE d.Program_Name like 'AutoEscuela%' AND d.status = 'sleeping' AND s.transaction_id IS NULL)");
                    // Deletes session rows last checked more than a day ago whose SesId matches a
                    // sleeping SQL Server session of a program whose name starts with
                    // "AutoEscuela". The LEFT JOIN with a null transaction_id keeps only sessions
                    // with no request or no open transaction.
                    dbAccess.SqlExecNonQuery();
                }
            });
        }

        /// <summary>
        /// Se ejecuta cada vez q se hace logout o se detecta error de loggeo.
        /// </summary>
        public async Task RegistraLogoutLocal()
        {
            // Removes only the current user and terminal's row. Rows of other terminals are left
            // untouched.
            await Task.Run(() =>
            {
                using (Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto())
                {
                    dbAccess.AddSql("DELETE FROM ConnectedUsers  WHERE UsuId={0} And TerId={1}");
                    dbAccess.FormatSql(new DefPar(UsuarioActual.UserId), new DefPar(UsuarioActual.TerId));
                    dbAccess.SqlExecNonQuery();
                }
            });
        }

        /// <summary>
        /// Se pasa nombre como tabla40.TablaNueva, y retorna todos los campos de TablaNueva extraídos de tabla40
        /// </summary>
        private DataTable SelectSystemTable(String NombreTabla)
        {
            // "tabla41.Clientes" becomes "SELECT * FROM tabla41 WHERE TablaNombre = 'Clientes'",
            // while a plain "Clientes" reads from tabla40. Parts after the second dot are ignored,
            // and single quotes in the table part are doubled.
            Dal.IDbAccess dbAccess = CreateDbAccess(false);
            String Tabla40 = "tabla40";
            String Tabla = NombreTabla;
            if (NombreTabla.Split('.').Length >= 2)
            {
                Tabla40 = NombreTabla.Split('.')[0];
                Tabla = NombreTabla.Split('.')[1];
            }
            try
            {
                // SystemAccess is on only for this query, and the finally block turns it off again
                // even when the select throws.
                dbAccess.SystemAccess = true;
                return dbAccess.SqlSelectDT("SELECT * FROM " + Tabla40 + " WHERE TablaNombre = '" + Tabla.Replace("'", "''") + "' ");
            }
            finally { dbAccess.SystemAccess = false; }
        }

        public async Task<int> setNumeracionesAsync_Old(Guid TipId, Guid SecId)
        {
            // Runs the synchronous setNumeraciones on a pool thread with the default of one unit.
            int Result = await Task.Run(() =>
            {
                return setNumeraciones(TipId, SecId);
            });

            return Result;
        }

        public string MaxConta(string Tabla, string Columna, string CuentaContable, int inc = 0)
        {
            // null becomes an empty account, and single quotes in it are doubled before it is
            // placed inside the quoted literal.
            Dal.IDbAccess dbAccess = CreateDbAccess(false);
            string stCuenta = (CuentaContable ?? string.Empty).Replace("'", "''");

            // The statement interleaves SQL text resolved from SqlTextCatalog with Columna, Tabla,
            // inc and the account. Tabla and Columna are inserted as written.
            string stSql = SqlTextCatalog.ResolveString(-486996273) + stCuenta + SqlTextCatalog.ResolveString(-486996243) + Columna
                         + SqlTextCatalog.ResolveString(-486996376) + Columna + SqlTextCatalog.ResolveString(-486996449) + inc.ToString()
                         + SqlTextCatalog.ResolveString(-486996468) + Columna + SqlTextCatalog.ResolveString(-486921356) + Tabla
                         + SqlTextCatalog.ResolveString(-486996022) + Columna + SqlTextCatalog.ResolveString(-486995969) + stCuenta + "'";
            dbAccess.AddSql(stSql);
            // Any result that is not a string, including DBNull, comes back as null because of the
            // as cast.
            return dbAccess.SqlOneField() as string;
        }

        /// <summary>
        /// Metodo Wrapper que llama a setNumeraciones(TipId, SecId, 0);
        /// </summary>
        public int getNumeraciones(Guid TipId, Guid SecId)
        {
            // Passes 0 units to setNumeraciones, so its result and error handling apply unchanged.
            return setNumeraciones(TipId, SecId, 0);
        }


        /// <summary>
        /// Establece el siguiente numero de la tipificación pasada como parametro. Se utiliza en el sincronizador y se
        /// pasa el codigo de la tipificación.
        /// </summary>
        public int setNumeraciones(Guid TipId, Guid SecId, int Unidades = 1)
        {
            //Si no hay internet, instancia el proxy y como este no da excepción revienta más abajo
            try
            {
                // Any exception from the Alive probe is replaced by the fixed "not available"
                // message, and the second try block is never reached.
                BaseWS.WS.Alive();
            }
            catch
            {
                throw new Exception("Internet y/o Servidor no disponible");
            }

            try
            {
                // Sends BBDD, the type, the section and the unit count to the web service and
                // returns its number.
                int Resul = BaseWS.WS.setNumeraciones(BBDD, TipId, SecId, Unidades);

                // This throw is caught by the catch below, so callers get the dispatched error
                // followed by an exception with an empty message, not this text. Zero counts as a
                // valid result.
                if (Resul < 0)
                    throw new Exception("Numeracion no configurada, compruebe Programacion | Documentos | Conceptos en Gestión");

                return Resul;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }

        }

        public async Task<DataTable> getTelefonos(Guid TelId)
        {
            // TelId is matched against Telefonos.OrigenId, so the call returns every phone of one
            // owner record with its relation description. The inner join drops phones whose PreId
            // has no ParametrosRelaciones row.
            var ds = await Task<DataTable>.Run(() =>
            {
                using (Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto())
                {
                    string stSql = "Select TelId,pRelacion.PRedescripcion, Telefono, Propietario, NotasInternas, pRelacion.PreId from Telefonos inner join ParametrosRelaciones as pRelacion on pRelacion.PreId = Telefonos.PreId WHERE Telefonos.OrigenId = @OrigenId";
                    dbAccess.AddParam("@OrigenId", TelId);
                    return dbAccess.SqlSelectDT(stSql);
                }
            });
            return ds;

        }

        public async Task<DataTable> getTelefonosSeleccionado()
        {
            var ds = await Task<DataTable>.Run(() =>
            {
                using (Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto())
                {
                    // IdSeleccionado is read when the lambda runs on the pool thread, not when the
                    // method is called.
                    string stSql = "Select TelId, Telefonos.PreId, Telefono, Propietario, OrigenId, TabId FROM Telefonos WHERE TelId = " + sqlFormatter.ToSql(IdSeleccionado);
                    return dbAccess.SqlSelectDT(stSql);
                }
            });
            return ds;

        }

        public DataTable getTelefonosSeleccionadoNoAsync(Guid OriId)
        {
            try
            {
                Dal.IDbAccess dbAccess = CreateDbAccess(false);
                // The synchronous form of getTelefonos: same join and filter, without the PreId
                // column. Guid.ToString yields only hex digits and dashes inside the quotes.
                string stSql = "Select TelId,pRelacion.PRedescripcion, Telefono, Propietario, NotasInternas from Telefonos inner join ParametrosRelaciones as pRelacion on pRelacion.PreId = Telefonos.PreId WHERE Telefonos.OrigenId = '" + OriId + "'";
                return dbAccess.SqlSelectDT(stSql);
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> getTelefonosSeleccionado(Guid OriId)
        {
            var ds = await Task<DataTable>.Run(() =>
            {
                using (Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto())
                {
                    // No join, so phones with any PreId are returned, and PreId comes as a raw
                    // column.
                    string stSql = "Select TelId, Telefonos.PreId, Telefono, Propietario, NotasInternas FROM Telefonos WHERE Telefonos.OrigenId = '" + OriId + "'";
                    return dbAccess.SqlSelectDT(stSql);
                }
            });
            return ds;

        }

        public async Task<DataTable> getRedesSocialesSeleccionado()
        {
            var ds = await Task<DataTable>.Run(() =>
            {
                using (Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto())
                {
                    // Looks up the identity row whose ClidId equals IdSeleccionado. That is at
                    // most one row if ClidId is unique.
                    string stSql = "Select ClidId, RedId, Nickname, OrigenId FROM ClientesIdentidadesDigitales WHERE ClidId = " + sqlFormatter.ToSql(IdSeleccionado);
                    return dbAccess.SqlSelectDT(stSql);
                }
            });

            return ds;

        }

        public DataTable getRedesSocialesSeleccionadoNoAsync(Guid ClidId)
        {
            try
            {
                Dal.IDbAccess dbAccess = CreateDbAccess(false);
                // Despite the parameter name, the value is matched against OrigenId, so every
                // identity of one owner is returned.
                string stSql = "Select ClidId, RedId, Nickname, OrigenId FROM ClientesIdentidadesDigitales WHERE ClientesIdentidadesDigitales.OrigenId = '" + ClidId + "'";
                return dbAccess.SqlSelectDT(stSql);
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> getRedesSocialesSeleccionado(Guid ClidId)
        {
            var ds = await Task<DataTable>.Run(() =>
            {
                using (Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto())
                {
                    // Same OrigenId filter as the synchronous version, but it runs on a pool
                    // thread with a disposed context.
                    string stSql = "Select ClidId, RedId, Nickname, OrigenId FROM ClientesIdentidadesDigitales WHERE ClientesIdentidadesDigitales.OrigenId = '" + ClidId + "'";
                    return dbAccess.SqlSelectDT(stSql);
                }
            });
            return ds;

        }

        public int setCampo(string Tabla, Guid Id, string Campo, object Valor)
        {
            Dal.IDbAccess dbAccess = CreateDbAccess(false);
            // The key column is the TablaClave of the table's first metadata row. It throws if the
            // metadata has no rows.
            string campoId = GetKeyColumn(Tabla);
            // The value is registered as a parameter under the column name before SqlUpdate is
            // called with the key condition. The method returns SqlUpdate's result.
            dbAccess.AddParam(Campo, Valor);
            return dbAccess.SqlUpdate(Tabla, campoId + " = " + sqlFormatter.ToSql(Id));
        }

        public async Task<int> setCampoAsync(string Tabla, Guid Id, string Campo, object Valor)
        {
            var Resultado = await Task<int>.Run(() =>
                {
                    // Same as setCampo, but it runs on a pool thread with a context from
                    // NuevoDbContexto.
                    Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto();
                    string campoId = GetKeyColumn(Tabla);
                    dbAccess.AddParam(Campo, Valor);
                    return dbAccess.SqlUpdate(Tabla, campoId + " = " + sqlFormatter.ToSql(Id));
                });
            return Resultado;
        }

        public bool delRowNoAsync(string Tabla, Guid Id, string CampoId = "")
        {
            Dal.IDbAccess dbAccess = CreateDbAccess(false);
            // Reads the metadata so it can find the default key and check for a soft-delete
            // column.
            DataTable dtTabla = SelectSystemTable(Tabla);
            if (CampoId == String.Empty) CampoId = dtTabla.Rows[0]["TablaClave"].ToString();
            // The soft-delete column is the first three letters of the key plus "Baja", so TelId
            // gives TelBaja. A key shorter than three characters throws here, before any try
            // block.
            string staCampoBaja = CampoId.Substring(0, 3) + "Baja";
            // The soft-delete column is used only if the metadata lists it as a TablaCampo.
            if ((dtTabla.Select("TablaCampo = '" + staCampoBaja + "' ").Length == 0)) staCampoBaja = string.Empty;
            int Afectados = 0;
            try
            {
                // Returns true whenever SqlDelete does not throw, even if no row matched.
                Afectados = dbAccess.SqlDelete(Tabla, CampoId + "  = '" + Id.ToString() + "'");
                return true;
            }
            catch { }
            // Reached only when the delete threw, so Afectados is still 0. It then marks the row
            // as removed by setting the Baja column to true and reports whether any row was
            // updated.
            if (Afectados == 0 && staCampoBaja != string.Empty)
                try
                {
                    dbAccess.AddParam(staCampoBaja, true);

                    Afectados = dbAccess.SqlUpdate(Tabla, CampoId + "  = '" + Id.ToString() + "'");
                    return Afectados > 0;
                }
                catch { }
            return false;
        }

        public async Task<bool> delRow(string Tabla, Guid Id, string CampoId = "")
        {
            // The async form of delRowNoAsync with the same fallback order. After a successful
            // hard delete it also calls Contexto.TriggerAltaBorradoActualizacion for the table and
            // id.
            var Resultado = await Task<bool>.Run(() =>
            {
                Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto();
                DataTable dtTabla = SelectSystemTable(Tabla);

                if (CampoId == String.Empty) CampoId = dtTabla.Rows[0]["TablaClave"].ToString();
                string staCampoBaja = CampoId.Substring(0, 3) + "Baja";
                if ((dtTabla.Select("TablaCampo = '" + staCampoBaja + "' ").Length == 0)) staCampoBaja = string.Empty;
                int Afectados = 0;
                try
                {
                    // The trigger runs only if SqlDelete returned without throwing. An exception
                    // from the trigger itself also leads to the soft-delete attempt.
                    Afectados = dbAccess.SqlDelete(Tabla, CampoId + "  = '" + Id + "' "); Contexto.TriggerAltaBorradoActualizacion(Tabla, Id);
                    return true;
                }
                catch { }
                if (Afectados == 0 && staCampoBaja != string.Empty)
                    try
                    {
                        dbAccess.AddParam(staCampoBaja, true);

                        Afectados = dbAccess.SqlUpdate(Tabla, CampoId + "  = '" + Id + "' ");
                        if (Afectados > 0)
                            //ACEPTO
                            return true;
                        else
                            return false;
                    }
                    catch { }
                // Returned when the delete failed and there is no Baja column, or when the update
                // also threw.
                return false;
            });
            return Resultado;
        }

        /// <summary>
        /// Returns the first row whose key equals Id, or null when none matches. The key comes from
        /// the metadata when CampoId is empty. Exceptions from the metadata read or the select
        /// reach the awaiting caller.
        /// </summary>
        public async Task<DataRow> GetRow(string Tabla, Guid Id, string CampoId = "")
        {
            //Task para convertirlo en asincrono
            var result = await Task<DataRow>.Run(() =>
            {
                try
                {
                    Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto();
                    DataTable dtTabla = SelectSystemTable(Tabla);
                    //Si no me pasan el campo clave, lo busco en la tabla
                    if (CampoId == String.Empty) CampoId = dtTabla.Rows[0]["TablaClave"].ToString();
                    try
                    {
                        DataTable ds = dbAccess.SqlSelectDT("SELECT * FROM " + Tabla + " WHERE " + CampoId + "  = '" + Id.ToString() + "'");
                        return ds.Rows.Count == 0 ? null : ds.Rows[0];
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            });

            return result;
        }

        public DataRow GetRowNoAsync(string Tabla, Guid Id, string CampoId = "")
        {
            try
            {
                // The synchronous form of GetRow. It uses a connection from CreateDbAccess(false)
                // and returns the first matching row or null.
                Dal.IDbAccess dbAccess = CreateDbAccess(false);
                DataTable dtTabla = SelectSystemTable(Tabla);
                //Si no me pasan el campo clave, lo busco en la tabla
                if (CampoId == String.Empty) CampoId = dtTabla.Rows[0]["TablaClave"].ToString();
                try
                {
                    DataTable ds = dbAccess.SqlSelectDT("SELECT * FROM " + Tabla + " WHERE " + CampoId + "  = '" + Id.ToString() + "'");
                    return ds.Rows.Count == 0 ? null : ds.Rows[0];
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task<int> delTelefonos(Guid Id)
        {
            int stRetorno = await Task.Run(() =>
            {

                // Passes TelId explicitly and maps the bool result to 1 or 0.
                return delRowNoAsync("Telefonos", Id, "TelId") ? 1 : 0;
            });
            return stRetorno;
        }

        public async Task<int> delRedesSociales(Guid Id)
        {
            int stRetorno = await Task.Run(() =>
            {
                // The key column comes from the metadata, because no CampoId is passed.
                return delRowNoAsync("ClientesIdentidadesDigitales", Id) ? 1 : 0;
            });
            return stRetorno;
        }
        /// <summary>
        /// Dada una tabla dice que campo es su id
        /// </summary>
        /// <param name="Tabla">Nombre de la tabla</param>
        private string GetKeyColumn(string Tabla)
        {
            // Uses the first metadata row's TablaClave. A table with no metadata rows throws
            // IndexOutOfRangeException.
            return SelectSystemTable(Tabla).Rows[0]["TablaClave"].ToString();
        }

        public async Task<DataSet> getSeleccionado(string Tabla)
        {
            var ds = await Task<DataSet>.Run(() =>
            {
                // Returns every row of Tabla as a DataSet. The metadata is read, but its result is
                // not used in the query.
                Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto();
                DataTable dtTabla = SelectSystemTable(Tabla);
                string stSql = "SELECT * FROM " + Tabla;
                return dbAccess.SqlSelect(stSql);
            });
            return ds;

        }

        /// <summary>
        /// Loads the rows of Tabla whose key equals Id. Inner is placed between the table name and
        /// WHERE, so a JOIN clause can be passed there. For the new-record marker, it adds a row
        /// filled with defaults.
        /// </summary>
        public DataTable getTableNoAsync(string Tabla, Guid Id, string Inner = "", string CampoId = "")
        {
            Dal.IDbAccess dbAccess = CreateDbAccess(false);
            DataTable dtTabla = SelectSystemTable(Tabla);
            //Si no me pasan el campo clave, lo busco en la tabla
            if (CampoId == String.Empty) CampoId = dtTabla.Rows[0]["TablaClave"].ToString();

            DataTable dt = dbAccess.SqlSelectDT("SELECT * FROM " + Tabla + " " + Inner + " WHERE " + CampoId + "  = '" + Id.ToString() + "'");
            dt.TableName = Tabla;

            // When Id equals ConstanteNuevoId, a blank row is appended and Rows[0] is filled. That
            // is the appended row when the select returned nothing.
            if (Id.Equals(ConstanteNuevoId))
            {
                dt.Rows.Add(dt.NewRow());

                foreach (DataRow drTabla in dtTabla.Rows)
                {
                    if (drTabla["TablaSql"] != DBNull.Value)
                    {
                        // The metadata value is run as "SELECT <TablaSql>" and its single result
                        // becomes that column's default.
                        string stSql = drTabla["TablaSql"].ToString();
                        dt.Rows[0][drTabla["TablaCampo"].ToString()] = dbAccess.SqlOneField("SELECT " + stSql);
                    }
                    if (drTabla["TablaCampo"].ToString().EndsWith("Codigo"))
                    {
                        // A column whose name ends in "Codigo" gets the current maximum plus one,
                        // so 41 gives 42. This runs after the TablaSql step and overrides it for
                        // the same column.
                        int nDato = Convert.ToInt32(dbAccess.Max(Tabla, drTabla["TablaCampo"].ToString())) + 1;
                        dt.Rows[0][drTabla["TablaCampo"].ToString()] = nDato;
                    }

                }
                // If no default filled the first column, it gets a new Guid.
                if (dt.Rows[0][0] == DBNull.Value)
                    dt.Rows[0][0] = Guid.NewGuid();
            }

            return dt;
        }




        /// <summary>
        /// Devuelve un dataTable de una tabla concreta
        /// </summary>
        /// <param name="Tabla">Nombre de la tabla a obtener</param>
        /// <param name="Id">El id de la fila a obtener</param>
        /// <param name="Inner">Depende del requerimiento del objeto en concreto, xxId=xxId si es un id que requiera. return " JOIN " + Tabla + " ON " + IdBusqueda + " = " + IdOrigen;</param>
        /// <param name="CampoId">Cada BBDD consta de un campo id que lo identifica, puede no ser el mismo en el caso de foráneas. De esta manera si no se pasa ninguno
        /// filtra su id por el campo correspondiente que es guardado en la tabla de la BBDD</param>
        public async Task<DataTable> getTable(string Tabla, Guid Id, string Inner = "", string CampoId = "")
        {
            // Runs getTableNoAsync on a pool thread, with the same defaults for the new-record
            // marker.
            var ds = await Task<DataTable>.Run(() =>
            {
                return getTableNoAsync(Tabla, Id, Inner, CampoId);
            });
            return ds;
        }

        public async Task<object> GetCampo(string Tabla, string Campo, Guid Id)
        {
            // Task<DataTable>.Run calls the static Task.Run, so the awaited type comes from the
            // lambda, here object. The lambda returns the first field of the selected column for
            // the row whose metadata key equals Id.
            var Resultado = await Task<DataTable>.Run(() =>
            {
                Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto();
                DataTable dtTabla = SelectSystemTable(Tabla);
                string campoId = dtTabla.Rows[0]["TablaClave"].ToString();
                return dbAccess.SqlOneField("SELECT " + Campo + " FROM " + Tabla + " WHERE " + campoId + " = " + sqlFormatter.GuidToSql(Id));
            });
            return Resultado;
        }

        public async Task<object> GetCampostSql(string stSql)
        {
            var Resultado = await Task<DataTable>.Run(() =>
            {
                // Runs any caller-supplied SQL and returns the first field of the result.
                Dal.IDbAccess dbAccess = Contexto.NuevoDbContexto();
                return dbAccess.SqlOneField(stSql);
            });

            return Resultado;
        }

        public object GetCampoNoAsync(string Tabla, string Campo, Guid Id, string CampoId = null)
        {
            try
            {
                Dal.IDbAccess dbAccess = CreateDbAccess(false);
                DataTable dtTabla = SelectSystemTable(Tabla);
                // Only a null CampoId falls back to the metadata key. An empty string is used as
                // given.
                string _CampoId = (CampoId ?? dtTabla.Rows[0]["TablaClave"].ToString());
                return dbAccess.SqlOneField("SELECT " + Campo + " FROM " + Tabla + " WHERE " + _CampoId + " = " + sqlFormatter.GuidToSql(Id));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public object GetCampoNoAsync(string Tabla, string Campo, String Id, string CampoId = null)
        {
            try
            {
                Dal.IDbAccess dbAccess = CreateDbAccess(false);
                DataTable dtTabla = SelectSystemTable(Tabla);
                string _CampoId = (CampoId ?? dtTabla.Rows[0]["TablaClave"].ToString());
                // A null Id becomes an empty string, and single quotes are doubled inside the
                // quoted literal.
                return dbAccess.SqlOneField("SELECT " + Campo + " FROM " + Tabla + " WHERE " + _CampoId + " = '" + (Id ?? string.Empty).Replace("'", "''") + "'");
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public object GetCampoNoAsync(string Tabla, string Campo, int Id)
        {
            try
            {
                Dal.IDbAccess dbAccess = CreateDbAccess(false);
                DataTable dtTabla = SelectSystemTable(Tabla);
                //Si no me pasan el campo clave, lo busco en la tabla
                string campoId = dtTabla.Rows[0]["TablaClave"].ToString();
                // The integer is inserted unquoted. This overload has no CampoId, so the metadata
                // key is always used.
                return dbAccess.SqlOneField("SELECT " + Campo + " FROM " + Tabla + " WHERE " + campoId + " = " + Id.ToString());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<string> GetCampoSeleccionado(string Tabla, string Campo = "Nombre")
        {
            string Result = await Task<string>.Run(() =>
            {
                // For rptPlantillas and Tarifas the column is forced to Nombre or TarNombre,
                // whatever Campo was passed.
                switch (Tabla)
                {
                    case "rptPlantillas":
                        Campo = "Nombre";
                        break;
                    case "Tarifas":
                        Campo = "TarNombre";
                        break;
                }

                // Looks the column up for IdSeleccionado. A value that is not a string, such as a
                // number or DBNull, comes back as null.
                return GetCampoNoAsync(Tabla, Campo, IdSeleccionado) as string;

            });
            return Result;

        }
        #endregion
    }
}
