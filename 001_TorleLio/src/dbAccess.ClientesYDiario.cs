/*
 * Reads and writes driving-school client records and builds the diary and overlap queries behind
 * the calendar screens, and keeps local clients in step with the TuAutoescuela service through
 * TuAutoescuelaReader. Nearly every method takes a fresh Dal.IDbAccess accessor, appends SQL text
 * with AddSql, binds values with AddParam or FormatSql, and then runs one select, scalar or
 * update. Accessors for awaited SqlSelectDTAsync calls come from getDatosGenerales(), while every
 * synchronous query, including those run inside Task.Run, asks for getDatosGenerales(false); the
 * client search uses getDatosClientes instead. Several methods read state held elsewhere in the
 * partial class, namely SecIdSeleccionada, UsuIdSeleccionada and the BBDDAux table prefix. Most
 * query methods catch any error, hand it to ExcepcionesDespachador.Despacha and then throw a new,
 * empty Exception, so callers see only that something failed.
 */
using System.Windows;
using System.Data;
using System;

using Dal;

using System.Security;
using System.Security.Cryptography;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Data.OleDb;

namespace TorleLio
{
    /// <summary>
    /// Descripción breve de DbAccess.
    /// </summary>
    public partial class dbAccess
    {
        #region Clientes

        /// <summary>
        /// Searches clients with every filter optional, runs fallback searches based on the DNI and
        /// TuAutoescuela, and returns the rows ordered by CliCode. Each SQL condition is written so
        /// that it holds when its parameter is null or out of range. A negative PTiCode or Activo,
        /// a null string or object, a negative TuAuto and a false Solo50 therefore leave that
        /// filter out, and the matching AddParam call supplies a value only when the argument is
        /// set.
        /// </summary>
        public async Task<DataTable> BuscarClientes(
            int PTiCode, string nombre, string Apellido1, string Apellido2, string Dni, 
            object Tipo, object Seccion, object Permiso, object Tarifa, object Grupo, int Activo, int TuAuto, bool Solo50)
        {
            try
            {                
                // The base client query comes from getDatosClientes and depends on the UI language
                // code; the clauses below are appended to it.
                var P = getDatosClientes(Cultura.IdiomaUI.Codigo);
                P.AddSql("@L_Activo <0 or C.CliActivo=@L_Activo");
                P.AddSql(@"and (@P_Tipo is null or
                        exists(SELECT null from {prefijo}TipCli Z Where Z.CliId=C.CliId{0}))");
                // The free-text name is matched as a prefix of the first name or of either
                // surname, so "Ana" finds a CliNombre of "Ana María" as well as a CliApellido1 of
                // "Anaya".
                P.AddSql(@"@P_nombre is null or C.CliNombre like @P_nombre+'%'
                        or C.CliApellido1  like @P_nombre+'%'
                        or C.CliApellido2  like @P_nombre+'%'");
                P.AddSql("@P_Apellido1 is null or C.CliApellido1 like @P_Apellido1+'%'");
                P.AddSql("@P_Apellido2 is null or C.CliApellido2 like @P_Apellido2+'%'");
                // Unlike the name filters, the DNI is matched anywhere inside CliIdentificador.
                // This is what lets the shortened retry below, which keeps only the last three
                // characters, still match.
                P.AddSql("(@P_Dni is null or C.CliIdentificador like '%'+@P_Dni+'%')");
                
                P.AddSql(@"and (@P_Seccion is null or
                        exists(SELECT null from {prefijo}SecCli Z Where Z.CliId=C.CliId{1}))");
                P.AddSql("@P_Permiso is null or C.CliIdPermiso=@P_Permiso");                 
                P.AddSql("@P_Tarifa is null or C.CliIdTarifa=@P_Tarifa");
                P.AddSql("@P_Grupo is null or C.CliIdGrupo=@P_Grupo");
                P.AddSql("@L_SoloCode<0 or C.CliCode=@L_SoloCode");
                P.AddSql("and (@I_TuAuto=-1 or exists(Select null from {prefijo}CliTuAutoescuela Cta where Cta.CliId=C.CliId{2}))");
                // With Solo50 set, a client is kept only when no CarGas row whose CargId equals
                // its CliId carries a ConId outside the Tar_Conceptos_50 list.
                P.AddSql("and (@B_Solo50=0 or Not Exists (Select null from {prefijo}CarGas g where c.CliId=g.CargId and g.ConId not in (Select ConId from {prefijo}Tar_Conceptos_50)))");

                

                // Zero and above means an exact CliCode match; a negative code leaves the code
                // filter out.
                P.AddParam(PTiCode >= 0, "@L_SoloCode", PTiCode);                
                P.AddParam(nombre != null, "@P_nombre", nombre);
                P.AddParam(Apellido1 != null, "@P_Apellido1", Apellido1);
                P.AddParam(Apellido2 != null, "@P_Apellido2", Apellido2);
                P.AddParam(Dni != null, "@P_Dni", Dni);
                // Activo is passed through as given, so 1 and 0 select active or inactive clients,
                // and any negative value means both.
                P.AddParam(Activo >= 0, "@L_Activo", Activo);
                if (Tipo != null)
                    P.AddParam("@P_Tipo", Tipo);
                if (Seccion != null)
                    P.AddParam("@P_Seccion", Seccion);
                if (Permiso != null)
                    P.AddParam("@P_Permiso", Permiso);
                if (Grupo != null)
                    P.AddParam("@P_Grupo", Grupo);
                if (Tarifa != null)
                    P.AddParam("@P_Tarifa", Tarifa);
                // TuAuto is reduced to a flag: 1 stays 1 and any other non-negative value becomes
                // 0.
                P.AddParam(TuAuto >= 0, "@I_TuAuto", TuAuto == 1 ? 1 : 0);
                P.AddParam(Solo50, "@B_Solo50", true);
                

                

                bool isSecondTry = false;
                // First pass, using the filters exactly as the caller gave them.
                DataTable Dt = await P.SqlSelectDTAsync();  
                
                // A second round runs only when a DNI search found nothing, or when the caller
                // asked for TuAutoescuela clients (TuAuto equal to 1).
                if (((Dt.Rows.Count == 0 && Dni != null) || TuAuto == 1 ) && !isSecondTry)
                {
                    if (Dt.Rows.Count == 0 && Dni != null)
                    {
                        // Keeps only the last three characters of the DNI, so "12345678Z" becomes
                        // "78Z". A DNI of three characters or fewer is left unchanged. The query
                        // is then run again with this value bound to @P_Dni.
                        Dni = Dni.Length > 3 ? Dni.Substring(Dni.Length - 3) : Dni;
                        P.AddParam("@P_Dni", Dni);
                        Dt = await P.SqlSelectDTAsync();
                    }
                    // Only the first row's Editable column is checked. A DNI match that is not
                    // editable, or an explicit TuAutoescuela request, triggers a full import from
                    // the service and a third query restricted with @I_TuAuto set to 1.
                    if ( (Dni != null && Dt.Rows.Count > 0 && Convert.ToInt32(Dt.Rows[0]["Editable"]) == 0) || TuAuto == 1)
                    {
                        
                        await SyncAlumnosTuAutoescuela();
                        P.AddParam("@I_TuAuto", 1);
                        isSecondTry = true;
                        Dt = await P.SqlSelectDTAsync();
                    }
                }

                // An empty table is returned as it is, because CopyToDataTable throws
                // InvalidOperationException when the sequence has no rows.
                if (Dt.Rows.Count == 0)
                    return Dt;

                // The rows are sorted in memory by CliCode and copied into a new table, so the
                // columns match the query result.
                DataTable dt = (from r in Dt.AsEnumerable()
                             orderby (r as DataRow)["CliCode"]
                             select (r as DataRow)).CopyToDataTable();

                return dt ;
            }
            catch (Exception ex)
            {
                // The original exception goes only to the dispatcher. The caller receives a fresh
                // Exception with an empty message and no inner exception.
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }


        /// <summary>
        /// Loads the full record of one client as a single-row table. It stacks the FichaClienteSql
        /// fragments in a fixed order: the id and code columns, then each column group, then the
        /// FROM clause with the editable flag, and last the CliId condition. Moving a fragment
        /// would break the statement, because the select list has to come before the FROM text.
        /// </summary>
        public async Task<DataTable> GetBusquedaCliente(Guid CliIdSeleccionado)
        {
            try
            {
                Dal.IDbAccess P = getDatosGenerales();
                P.AddSql(FichaClienteSql.SelectIdYCodigo);
                P.AddSql(FichaClienteSql.PaginarDatosBasicos);
                P.AddSql(FichaClienteSql.PaginarFacturacion);
                P.AddSql(FichaClienteSql.PaginarPago);
                P.AddSql(FichaClienteSql.PaginarDatosCompletos);
                P.AddSql(FichaClienteSql.PaginarDatosComplementarios);
                P.AddSql(FichaClienteSql.PaginarOptativas);
                P.AddSql(FichaClienteSql.DesdeClientesYEditable);
                // The id is inlined as a literal formatted by sqlFormatter.ToSql rather than bound
                // as a parameter.
                P.AddSql(string.Format(@"and C.CliId={0}", sqlFormatter.ToSql(CliIdSeleccionado)));
                return await P.SqlSelectDTAsync();
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Blocking twin of GetBusquedaCliente, with the same fragments in the same order. It uses
        /// the accessor variant requested with false and returns the result of SqlSelectDT
        /// directly.
        /// </summary>
        public DataTable GetBusquedaClientesNoAsync(Guid CliIdSeleccionado)
        {
            try
            {
                Dal.IDbAccess P = getDatosGenerales(false);
                P.AddSql(FichaClienteSql.SelectIdYCodigo);
                P.AddSql(FichaClienteSql.PaginarDatosBasicos);
                P.AddSql(FichaClienteSql.PaginarFacturacion);
                P.AddSql(FichaClienteSql.PaginarPago);
                P.AddSql(FichaClienteSql.PaginarDatosCompletos);
                P.AddSql(FichaClienteSql.PaginarDatosComplementarios);
                P.AddSql(FichaClienteSql.PaginarOptativas);
                P.AddSql(FichaClienteSql.DesdeClientesYEditable);
                P.AddSql(string.Format(@" and C.CliId={0}", sqlFormatter.ToSql(CliIdSeleccionado)));
                
                return P.SqlSelectDT();
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Imports the TuAutoescuela user list into the local client tables on a thread-pool
        /// thread. Before the row loop it runs one batch that refreshes the large-photo file name
        /// of linked clients and sets CargDesactualizado to 1 on every CarGas row of a linked
        /// client. Each remaining student row then either creates a local client or updates the
        /// existing one, and then gets its permission and photo applied. The same accessor P is
        /// reused for every statement in the loop.
        /// </summary>
        public async Task SyncAlumnosTuAutoescuela()
        {
            await Task.Run(() => {
                
                TuAutoescuelaReader tu = new TuAutoescuelaReader(this);
                DataTable dt = tu.ListadoUsuarios();
                Dal.IDbAccess P = getDatosGenerales(false);
                // The photo update is built from FichaClienteSql.UpdateFotoGrandeEnlazados, filled
                // with the SQL literal of the large-photo file name plus the extension returned
                // for an empty argument.
                P.AddSql(string.Format( FichaClienteSql.UpdateFotoGrandeEnlazados, sqlFormatter.ToSql(FichaClienteSql.NombreFicheroFotoGrande + FichaClienteSql.Ficheroextension(""))));
                P.AddSql(@"
                            Update CarGas set CargDesactualizado = 1 where CargId in(
                            Select c.CargId from CarGas c, CliTuAutoescuela t where(c.CliId = t.CliId)
                            and c.CargDesactualizado = 0
            )");
                // Runs both statements added above together, before any user row is processed.
                P.SqlExecNonQuery();

                foreach (DataRow tRow in dt.Rows)
                {
                    // Rows with a missing or blank Code are skipped, and so are rows flagged as
                    // teachers (EsProfesor equal to 1). The cast to int requires EsProfesor to be
                    // an integer column; otherwise the cast throws and ends the whole import.
                    if (tRow["Code"] ==null || tRow["Code"].ToString().Trim() == string.Empty  )
                        continue;
                    if (((int)tRow["EsProfesor"]) == 1)
                        continue;
                    

                    // Each text field falls back to "" when the cell is null. A DBNull cell also
                    // yields "", because DBNull.Value.ToString() returns an empty string.
                    string nombre  = (tRow["nombre"] == null ?  "": tRow["nombre"]).ToString();
                    string apellido1 = (tRow["apellido1"] == null ? "" : tRow["apellido1"]).ToString();
                    string apellido2 = (tRow["apellido2"] == null ? "" : tRow["apellido2"]).ToString();
                    string email =  (tRow["email1"] == null ? "" : tRow["email1"]).ToString();
                    string telefono = (tRow["telefono"] == null ? "" : tRow["telefono"]).ToString();
                    string user = (tRow["user"] == null ? "" : tRow["user"].ToString());
                    string dni = (tRow["dni"] == null ? "" : tRow["dni"]).ToString();
                    string domicilio = (tRow["domicilio"] == null ? "" : tRow["domicilio"]).ToString();
                    string codpostal = (tRow["codpostal"] == null ? "" : tRow["codpostal"]).ToString();
                    string localidad = (tRow["localidad"] == null ? "" : tRow["localidad"]).ToString();
                    string nacionalidad = (tRow["nacionalidad"] == null ? "" : tRow["nacionalidad"]).ToString();

                    
                    string sql = @" Select * from myCli where CliId = {0}";
                    // Looks up an existing local client by comparing myCli.CliId with the remote
                    // code, formatted as an SQL literal.
                    DataTable rs = P.SqlSelectDT(string.Format(sql, sqlFormatter.ToSql(tRow["code"])));

                    string CliId;

                    // No match means a new client. A CliEntes row is inserted from the @Cli…
                    // parameters, Cli.Insert creates the client itself and returns its CliId, and
                    // a CliTuAutoescuela row links that id to the remote code.
                    if (rs == null || rs.Rows.Count == 0)
                    {
                        string FormatCliCode = Rentautomatico.FormatCliCodeEdit;
                        Cli lCli = new Cli();
                        lCli.Asigna(string.Format("{0}="+FormatCliCode.Length, sqlFormatter.ToSql((int)tRow["code"])));

                        
                        P.AddParam("@CliNombre", nombre);
                        P.AddParam("@CliApellido1", apellido1);
                        P.AddParam("@CliApellido2", apellido2);
                        // The display indicator is "surname1 surname2 , name"; for example,
                        // García, López and Ana give "García López , Ana".
                        P.AddParam("@CliIndicador", apellido1 + " " + apellido2 + " , " + nombre);
                        P.AddParam("@CliEmail", email);
                        
                        // The creation and FOpt timestamps are both taken from Ahora.Now. New
                        // clients start with CliActivo set to 1.
                        P.AddParam("@CliFxAlta", Ahora.Now);
                        P.AddParam("@CliFOpt", Ahora.Now);
                        P.AddParam("@CliUsuIdAlta", Guid.Empty);
                        P.AddParam("@CliTelefono", telefono);
                        P.AddParam("@CliActivo", 1);

                        P.AddParam("@CliIdentificador", dni);
                        P.AddParam("@CliDomicilio", domicilio);
                        P.AddParam("@CliCodigoPostal", codpostal);
                        P.AddParam("@CliLocalidad", localidad);
                        P.AddParam("@CliNacionalidad", nacionalidad);

                        
                                     

                        P.SqlInsert("CliEntes");
                        
                        CliId = lCli.Insert(P, false);

                        // SqlUpdateInsert is keyed on the trimmed link code, so importing the same
                        // remote code twice does not add a second link row.
                        P.SqlUpdateInsert("CliTuAutoescuela", " rtrim(@CliTuAutoescuela)=" + string.Format(" rtrim({0})", sqlFormatter.ToSql(tRow["Code"])));
                    }
                    else
                    {
                        // The remote code must be an int here; any other type makes the cast
                        // throw.
                        int TuAutoescuelaCode = (int)tRow["Code"];

                        CliId = rs.Rows[0]["CliId"].ToString();


                        // The SqlUpdCliCambiado statement for this client is queued before the
                        // CliEntes update, so it is sent together with that update.
                        P.AddSql(Cli.SqlUpdCliCambiado(sqlFormatter.ToSql(CliId)));
                        P.AddParam("@CliNombre", nombre);
                        P.AddParam("@CliApellido1", apellido1);
                        P.AddParam("@CliApellido2", apellido2);
                        P.AddParam("@CliIndicador", apellido1 + " " + apellido2 + " , " + nombre);
                        P.AddParam("@CliEmail", email);

                        
                        P.AddParam("@CliTelefono", telefono);


                        P.AddParam("@CliIdentificador", dni);
                        P.AddParam("@CliDomicilio", domicilio);
                        P.AddParam("@CliCodigoPostal", codpostal);
                        P.AddParam("@CliLocalidad", localidad);
                        P.AddParam("@CliNacionalidad", nacionalidad);

                        P.SqlUpdate("CliEntes", "CliId=" + sqlFormatter.ToSql(CliId));
                        

                        // The delete removes the code from any other client before the update
                        // assigns it to this one. As a result, one TuAutoescuela code stays linked
                        // to at most one local client.
                        P.AddSql(string.Format(@"
                                    Delete from CliTuAutoescuela where CliTuAutoescuela = {0} and CliId <> {1}; 
                                    Update CliTuAutoescuela set CliTuAutoescuela = {0} where CliId = {1};", sqlFormatter.ToSql(TuAutoescuelaCode), sqlFormatter.ToSql(CliId)));
                        P.SqlExecNonQuery();

                        // The remote activo value is applied after the link is fixed.
                        // @L_ActualizarPermisoSecciones is set to 1 alongside the SqlUpdCli and
                        // SqlUpdCliStandby statements.
                        P.AddSql(Cli.SqlUpdCli(sqlFormatter.ToSql(CliId)));
                        P.AddSql(Cli.SqlUpdCliStandby(sqlFormatter.ToSql(CliId)));
                        P.AddParam("@CliActivo", tRow["activo"]);
                        P.AddParam("@L_ActualizarPermisoSecciones", 1);
                        P.SqlUpdate("CliEntes", "CliId=" + sqlFormatter.ToSql(CliId));
                    }

                    // "PC" is used as the permission only when the cell value is null; the value
                    // is then applied through SetPermisoTuAutoescuela for the selected user.
                    String PermisoTuAuto = (tRow["permiso"] == null ? "PC" : tRow["permiso"]).ToString();
                    SetPermisoTuAutoescuela(P, PermisoTuAuto, CliId, UsuIdSeleccionada);

                    // The photo is fetched using the remote user name, for both new and updated
                    // clients.
                    SetFotoTuAutoescuela(P, user, CliId);

                }

                

            });
        }


        /// <summary>
        /// Runs the CompletarTuAutoEscuela SQL and then reads myOrdenTuAuto in the same batch, on a
        /// thread-pool thread. The result comes from the local view, not from the user list just
        /// fetched.
        /// </summary>
        public async Task<DataTable> GetBusquedaAlumnosTuAutoescuela()
        {
            try
            {
                return await Task.Run(() =>
                        
                    {
                            TuAutoescuelaReader tu = new TuAutoescuelaReader(this);
                            DataTable dt = tu.ListadoUsuarios();
                            Dal.IDbAccess P = getDatosGenerales(false);
                            P.AddSql(CompletarTuAutoEscuela());
                            P.AddSql("Select * from myOrdenTuAuto");
                            DataTable rs = P.SqlSelectDT();



                            return rs;
                        
                    }
                );
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }


        #endregion
        #region Listado de Clientes


        /// <summary>
        /// Runs getListadoClientes on a thread-pool thread. Because the task is awaited inside the
        /// try, errors raised in the listing reach the dispatcher.
        /// </summary>
        public async Task<DataTable> ListadoClientes(object Tipo, object Seccion, object Permiso, object Tarifa, object Grupo, int Activo, string Orden, List<string> Filtros)
        {
            try
            {
                return await Task.Run(() => getListadoClientes(Tipo, Seccion, Permiso, Tarifa, Grupo, Activo, Orden, Filtros));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

       
        /// <summary>
        /// Builds the extra WHERE text for the client listing. It starts from null and appends "
        /// and …" pieces for each filter that is given. C# concatenation treats null as empty, so
        /// the first piece stands alone, and the method returns null when no filter applies.
        /// Filtros must not be null; empty strings in it are skipped.
        /// </summary>
        public string ListadoClientesFiltro(object Tipo, object Seccion, object Permiso, object Grupo, int Activo,  List<string> Filtros)
        {
            string WordWhere = null;

            if (Tipo != null)
                WordWhere += " and B.TipId=" + sqlFormatter.ToSql(Tipo);

            // A section adds two conditions: C.SecId must equal it, and the client must either be
            // absent (C.CliId is null) or have a SecCli row for that section.
            if (Seccion != null)
            {
                WordWhere += " and C.SecId=" + sqlFormatter.ToSql(Seccion);
                WordWhere +=  @" and ( C.CliId is null or exists (Select null from SecCli Z where Z.CliId = 
                                                    C.Cliid and Z.SecId = " + sqlFormatter.ToSql(Seccion) + ")  ) ";
            }

            if (Permiso!= null)
                WordWhere += " and A.CliIdPermiso=" + sqlFormatter.ToSql(Permiso);

            if (Grupo!= null)
                WordWhere += " and A.CliIdGrupo=" + sqlFormatter.ToSql(Grupo);

            // 1 filters on active clients, any other non-negative value on inactive ones, and a
            // negative value adds nothing.
            if (Activo >= 0)
                WordWhere += " and A.CliActivo=" + (Activo == 1 ? "1" : "0");

            foreach (string filtro in Filtros)
            {
                if (filtro != string.Empty)
                {
                    // Each caller-supplied filter is appended verbatim after "And ", without a
                    // leading space.
                    WordWhere += "And " + filtro;
                }
            }

            return WordWhere;
                   
        }

        #endregion

        #region Ficha Cliente

        /// <summary>
        /// Returns the id and CliIdentificador of one client; the id is inlined as an SQL literal.
        /// </summary>
        public async Task<DataTable> CliIdentificador(Guid Id)
        {
            try
            {
                Dal.IDbAccess P = getDatosGenerales();
                P.AddSql(@"Select CliId, CliIdentificador from CliEntes where CliId=" + sqlFormatter.ToSql(Id)  );                
                return await P.SqlSelectDTAsync();
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>Teléfonos del alumno (los de Telefonos cuyo OrigenId es el alumno), con el número como TelTelefono.</summary>
        public DataTable getTelefonosClienteNoAsync(Guid CliId)
        {
            try
            {
                Dal.IDbAccess P = getDatosGenerales(false);
                P.AddParam("@CliId", CliId);
                return P.SqlSelectDT("SELECT TelId, Telefono AS TelTelefono FROM Telefonos WHERE OrigenId = @CliId");
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Checks whether another client already uses this DNI. It returns a message naming where
        /// the DNI is found, or null when it is free. Both queries exclude the client being edited.
        /// The first one looks only at clients without a CliTuAutoescuela link, the second only at
        /// linked clients. When both match, the message for the local database, named by BBDDAux,
        /// wins because it is checked first.
        /// </summary>
        public async Task<string> CliIdentificadorIgualDNI(string Dni, Guid CliId)
        {
            try
            {
                Dal.IDbAccess P = getDatosGenerales();
                Dal.IDbAccess P2 = getDatosGenerales();
                P.AddSql(@" Select c.CliIdentificador from Clientes c Left Join CliTuAutoescuela t 
                on c.CliId = t.CliId
                where c.CliIdentificador = @DNI and t.CliId is null and c.CliId <> " + sqlFormatter.ToSql(CliId));

                P2.AddSql(@" Select c.CliIdentificador from CliTuAutoescuela t inner join Clientes c on t.CliId = c.CliId
                            where c.CliIdentificador = @DNI and c.CliId <> " + sqlFormatter.ToSql(CliId));

                P.AddParam("@DNI", Dni);
                P2.AddParam(@"DNI", Dni);


                DataTable dt = await P.SqlSelectDTAsync();

                DataTable dt2 = await P2.SqlSelectDTAsync();

                if (dt.Rows.Count > 0)
                    return "El DNI ya esta registrado en " + BBDDAux + ".";

                if (dt2.Rows.Count > 0)
                    return "El DNI ya esta registrado en TuAutoescuela.";

                return null;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Suggests possible siblings as one display string. The self-join pairs a client Mayor,
        /// whose surnames equal the arguments and whose CliNombre starts with the given name, with
        /// every client Menor who has the same two surnames and the same CliDomicilio and an
        /// earlier CliFxNto. The indicator of each Menor row is appended.
        /// </summary>
        public async Task<string> PosiblesHermanos(string Nombre, String Apellido1, String Apellido2)
        {
            try
            {
                Dal.IDbAccess P = getDatosGenerales();
                P.AddParam("@CliNombre", Nombre);
                P.AddParam("@CliApellido1", Apellido1);
                P.AddParam("@CliApellido2", Apellido2);


                DataTable dt = await P.SqlSelectDTAsync("select Menor.CliIndicador from Clientes Menor inner join Clientes Mayor "+
                " on Mayor.CliApellido1 = Menor.CliApellido1 AND Mayor.CliApellido2 = Menor.CliApellido2 AND "+
                "Mayor.CliDomicilio = Menor.CliDomicilio and Mayor.CliFxNto > Menor.CliFxNto " +
                "where(Mayor.CliApellido1 = @CliApellido1) and(Mayor.CliApellido2 = @CliApellido2) and (substring(Mayor.CliNombre, 1, len(@CliNombre)) = @CliNombre)");

                // The prefix is always present, and each name is followed by " , ". No matches
                // give just the prefix; two matches A and B give "Posibles Hermanos : A , B , ".
                string Hermanos = "Posibles Hermanos : ";

                foreach (DataRow Dr in dt.Rows)
                {
                    Hermanos += Dr["CliIndicador"] + " , ";
                }

                return Hermanos;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Deregisters the student and then deletes the student's data. AlumnoBaja runs outside the
        /// try, so its errors reach the caller. Any error in the deletes inside the try returns
        /// false, and those errors are not dispatched.
        /// </summary>
        public bool DelMovimientosAlumno(Guid CliId, String Motivo)
        {
            Dal.IDbAccess P = getDatosGenerales(false);
            AlumnoBaja(CliId, Motivo);
            try
            {
                EliminarTuAutoescuela(CliId);                
                // The section, competence and Vihitor deletes touch only rows whose ImportacionTA
                // marker, trimmed, is '-1'.
                P.SqlDelete("CliCompetencias", "(rtrim(CliCompImportacionTA)='-1' and CliId=" + sqlFormatter.ToSql(CliId) + ")");
                P.SqlDelete("CliSecciones", "(rtrim(CliSecImportacionTA)='-1' and CliId=" + sqlFormatter.ToSql(CliId) + ")");
                P.SqlDelete("Vihitor", "(rtrim(VihRcImportacionTA)='-1' and CliId=" + sqlFormatter.ToSql(CliId) + ")");
                P.SqlDelete("MenParametros", "(rtrim(MparValor)=" + sqlFormatter.ToSql(CliId) + ")");
                P.SqlDelete("MenParametros", "rtrim(MparValor)=" + sqlFormatter.ToSql(CliId));
                P.SqlDelete("MenParametros", "rtrim(MparValor)=" + sqlFormatter.ToSql(CliId));
                P.SqlDelete("CliEntes", "CliId=" + sqlFormatter.ToSql(CliId));
                // These tables are addressed with the BBDDAux prefix. ClientesReferido is matched
                // on the trimmed CliId text.
                P.SqlDelete(BBDDAux + "ClientesReferido", "rtrim(CliId)=" + sqlFormatter.ToSql(CliId));
                P.SqlDelete(BBDDAux + "CliTarifasOpcionales", "CliId=" + sqlFormatter.ToSql(CliId));
                P.SqlDelete(BBDDAux + "SecCli", "CliId=" + sqlFormatter.ToSql(CliId));                
            }
            catch (Exception ex)
            {           
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the deregistration timestamp and reason and clears CliActivo on the CliEntes row,
        /// then removes the linked TuAutoescuela user.
        /// </summary>
        public void AlumnoBaja(Guid CliId, string Movivo)
        {
            Dal.IDbAccess P = getDatosGenerales(false);
            P.AddParam("@CliFxBaja", Ahora.Now);
            P.AddParam("@CliBajaMotivo", Movivo);
            P.AddParam("@CliActivo", false);
            P.SqlUpdate("CliEntes", "CliId=" + sqlFormatter.ToSql(CliId));
            EliminarTuAutoescuela(CliId);
        }

        public void SetCliFOpt(Guid CliId, string FOptFecha = null)
        {
            Dal.IDbAccess P = getDatosGenerales(false);
            // Writes CliFOpt from the string the caller supplies, formatted by sqlFormatter.ToSql;
            // the default argument is null.
            P.SqlExecNonQuery(@"Update CliEntes set CliFOpt=" + sqlFormatter.ToSql(FOptFecha) + " where CliId=" + sqlFormatter.ToSql(CliId));

        }
        
        

        /// <summary>
        /// Finds the TuAutoescuela code linked to the client. When no link exists, SqlOneField
        /// gives null or DBNull and nothing is sent to the service.
        /// </summary>
        public void DesactivarTuAutoescuela(Guid CliId)
        {
            Dal.IDbAccess P = getDatosGenerales(false);
            string sql = @" select CliTuAutoescuela from CliTuAutoescuela where CliId = " + sqlFormatter.ToSql(CliId);
            object CliTuAutoescuela = P.SqlOneField(sql);


            if (CliTuAutoescuela != null && CliTuAutoescuela != DBNull.Value)
                DesactivarTuAutoescuela((int)CliTuAutoescuela);
        }



        /// <summary>
        /// Sends estado "0" for the remote student through ModificarAlumno. It does nothing when
        /// the reader is not configured, and it ignores any error from the service.
        /// </summary>
        public void DesactivarTuAutoescuela(int CliTuAutoescuela)
        {

            TuAutoescuelaReader tu = new TuAutoescuelaReader(this);
            if (!tu.Configurado)
                return;

            tu.AddParam("I_Estado", "0");
            try
            {
                tu.ModificarAlumno(CliTuAutoescuela);
            }
            catch(Exception ex)
            {

            }
        }


        /// <summary>
        /// Same lookup as DesactivarTuAutoescuela, but the null test goes through
        /// sqlFormatter.IsNull before the remote user is deleted.
        /// </summary>
        public void EliminarTuAutoescuela(Guid CliId)
        {
            Dal.IDbAccess P = getDatosGenerales(false);
            string sql = @" select CliTuAutoescuela from CliTuAutoescuela where CliId = " + sqlFormatter.ToSql(CliId);
            object CliTuAutoescuela = P.SqlOneField(sql);


            if (!sqlFormatter.IsNull(CliTuAutoescuela))
                EliminarTuAutoescuela((int)CliTuAutoescuela);
        }

        /// <summary>
        /// Deletes the remote user when the reader is configured and ignores any error the service
        /// raises.
        /// </summary>
        public void EliminarTuAutoescuela(int CliTuAutoescuela)
        {
            TuAutoescuelaReader tu = new TuAutoescuelaReader(this);
            if (!tu.Configurado)
                return;
            try { 
            tu.EliminarUsuario(CliTuAutoescuela);
            }
            catch(Exception ex)
            {

            }
        }

        /// <summary>
        /// Changes the remote login. The DNI is sent as P_pasw and the email as P_user, each only
        /// when it is non-empty. The method returns the service's reply, or an empty string when
        /// the reader is not configured or the call throws.
        /// </summary>
        public string CambiarDatosAcceso(int CliTuAutoescuela, string CliEmail, string CliDni)
        {
            TuAutoescuelaReader tu = new TuAutoescuelaReader(this);
            if (!tu.Configurado)
                return string.Empty;

            string res = string.Empty;

            try
            {
                if (!string.IsNullOrEmpty(CliDni))
                    tu.AddParam("P_pasw", CliDni);

                if (!string.IsNullOrEmpty(CliEmail))
                    tu.AddParam("P_user", CliEmail);
               
                res  = tu.CambiarDatosAcceso(CliTuAutoescuela);
            }
            catch(Exception ex)
            {

            }
            return res;
        }
        #endregion

        
        public async Task<DataTable> GetMultiAlu()
        {
            try
            {
                Dal.IDbAccess P = getDatosGenerales();
                P.AddSql(@"select CliId, CliIndicador, CliIdentificador from clientes");
                P.AddSql(" where charindex( cast(CliId as varchar(36)) , @CliId ) > 0");
                return await P.SqlSelectDTAsync();
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }


        /// <summary>
        /// Returns true when the count is zero. Both {0} slots receive the charge id through
        /// FormatSql. The self left join matches each srCarAlbaran row to itself on CartHId, so
        /// des.CartHId is null only for rows whose CartHId is null. The count is therefore non-zero
        /// only when the charge has such a row.
        /// </summary>
        public bool IsFacturadoCargo(Guid CartId)
        {
            Dal.IDbAccess P = getDatosGenerales(false);
            P.AddSql("Select count(*)");
            P.AddSql("from CarAlbaran where CargId ={0}");
            P.AddSql("and exists(select 0 from srCarAlbaran ori left join srCarAlbaran des on ori.CartHId = des.CartHId where");
            P.AddSql("ori.CargId={0} and des.CartHId is null)");
            P.FormatSql(sqlFormatter.ToSql(CartId));
            return (int)P.SqlOneField() == 0;
        }

        /// <summary>
        /// Same check as IsFacturadoCargo for a payment, using srPagAlbaran on PHId; the method
        /// returns true when the count is zero.
        /// </summary>
        public bool IsFacturadoPago(Guid PagId)
        {
            Dal.IDbAccess P = getDatosGenerales(false);
            P.AddSql("Select count(*)");
            P.AddSql("from srPagAlbaran where PagId ={0}");
            P.AddSql("and exists(select 0 from srPagAlbaran ori left join srPagAlbaran des on ori.PHId = des.PHId where");
            P.AddSql("ori.PagId={0} and des.PHId is null)");
            P.FormatSql(sqlFormatter.ToSql(PagId));
            return (int)P.SqlOneField() == 0;
        }

        /// <summary>
        /// Same shape as IsFacturadoCargo, but the EXISTS runs on srCarAlbaranArq joined on CArqId;
        /// the method returns true when the count is zero.
        /// </summary>
        public bool IsArqueadoCargo(Guid CartId)
        {
            Dal.IDbAccess P = getDatosGenerales(false);
            P.AddSql("Select count(*)");
            P.AddSql("from CarAlbaran where CargId ={0}");
            P.AddSql("and exists(select 0 from srCarAlbaranArq ori left join srCarAlbaranArq des on ori.CArqId = des.CArqId where ori.CargId={0} and des.CArqId is null)");
            P.FormatSql(sqlFormatter.ToSql(CartId));
            return (int)P.SqlOneField() == 0;
        }

        /// <summary>
        /// Payment counterpart of IsArqueadoCargo: srPagAlbaran is counted with an EXISTS on
        /// srArqPago joined on PArqHId; the method returns true when the count is zero.
        /// </summary>
        public bool IsArqueadoPago(Guid PagId)
        {
            Dal.IDbAccess P = getDatosGenerales(false);
            P.AddSql("Select count(*)");
            P.AddSql("from srPagAlbaran where PagId ={0}");
            P.AddSql("and exists(select 0 from srArqPago ori left join srArqPago des on ori.PArqHId = des.PArqHId where ori.PagId={0} and des.PArqHId is null)");
            P.FormatSql(sqlFormatter.ToSql(PagId));
            return (int)P.SqlOneField() == 0;
        }

        

        /// <summary>
        /// Counts PerCliSec rows for the section and user currently selected whose TtId differs
        /// from a TipPer row matching TipId and PerId. Any such row makes the result true.
        /// </summary>
        public bool ExistPerCliTipPer(Guid TipId, Guid PerId)
        {
            Dal.IDbAccess P = getDatosGenerales(false);
            string strSQl;
            strSQl = string.Format(@"
                        Select Count(*) from PerCliSec P, TipPer T where 
                        P.SecId ={0} and P.UsuId={1} and T.TipId={2} 
                        and P.TtId<> t.TtId and T.PerId = {3}
                ",
                sqlFormatter.ToSql(SecIdSeleccionada),
                sqlFormatter.ToSql(UsuIdSeleccionada),
                sqlFormatter.ToSql(TipId),
                sqlFormatter.ToSql(PerId));

            bool IsAsignado = (int)P.SqlOneField(strSQl) > 0;

            return IsAsignado;
        }




        /// <summary>
        /// Lists operations from CajasxEmpleadoslGrupos whose Entidad is a client, within the date
        /// range and the optional client, section and user filters; passing null for a filter
        /// disables it. Rows are grouped by operation id and date, so min(CliIndicador) gives one
        /// name per operation.
        /// </summary>
        public async Task<DataTable> HisClienteConsultado(DateTime Desde, DateTime Hasta, object SecId, object UsuId, object CliId = null)
        {
            try
            {
                Dal.IDbAccess P = getDatosGenerales();


                P.AddSql(@"
                        Select CxE.CArqId Code, CxE.CArqdFxOperacion Fecha, min(CEnt.CliIndicador) Indicador
                        from Clientes CEnt,CajasxEmpleadoslGrupos CxE");

                P.AddSql(@"where CEnt.CliId=CxE.Entidad");
                P.AddSql("and (@P_CliId is null or CxE.Entidad =@P_CliId)");
                P.AddSql("and (@P_SecId is null or SecId = @P_SecId)");
                P.AddSql("and (@P_UsuId is null or UsuId = @P_UsuId)");
                P.AddSql("and CxE.CArqdFxOperacion>=@P_Desde and CxE.CArqdFxOperacion<=@P_Hasta");
                P.AddSql("and CEnt.CliId is not null");
                // Only entity types 0, 8 and 9 are included.
                P.AddSql("and CxE.CArqdTipoEntidad in (0,8,9)");

                P.AddSql("Group By CxE.CArqId,CxE.CArqdFxOperacion");                
                P.AddParam("@P_CliId", CliId);
                P.AddParam("@P_SecId", SecId);
                P.AddParam("@P_UsuId", UsuId);
                // The bounds go through SqlDb.datecero and SqlDb.dateUno before being compared
                // with >= and <=.
                P.AddParam("@P_Desde", SqlDb.datecero(Desde));
                P.AddParam("@P_Hasta", SqlDb.dateUno(Hasta));
                return await P.SqlSelectDTAsync();
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }


        public bool IsConceptoEnTarifa(Guid CliId, Guid ConId)
        {
            Dal.IDbAccess P = getDatosGenerales(false);

            P.AddSql("DECLARE @TarId uniqueidentifier SELECT @TarId = CliIdTarifa FROM {prefijo}CliEntes Where CliId=@CliId");
            P.AddSql("IF @TarId IS NULL SELECT @TarId = TarId FROM {prefijo}Tarifas Where TarCod='50'");
            P.AddSql(@"Select Count(*) CantidadRegistros from TarConceptos where 
                       TarId=@TarId and ConId = @ConId");

            P.AddParam("@CliId", CliId);
            P.AddParam("@ConId", ConId);
            return (int)P.SqlOneField() > 0;
        }

        public async Task<DataTable> getTableTraslados(Guid CliId)
        {
            try
            {
                return await Task.Run(() =>
                    getTableTrasladosNoAsync(CliId));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception();
            }
        }

        /// <summary>
        /// Lists the image files in Spanish ('es-ES') linked to the client through
        /// EnlacesFicherosPlantillas, with the fixed type values shown, ordered by name. Two empty
        /// columns, CARPETA (Guid) and TIPO (string), are added for the caller to fill, and the
        /// table is named "ficheros".
        /// </summary>
        public DataTable getTableTrasladosNoAsync(Guid CliId)
        {
            try
            {
                Dal.IDbAccess P = getDatosGenerales(false);
                P.AddSql("select rtrim(FicheroPlantillaId) Code,RTRIM(FicheroNombre) NOMBRE from {prefijo}ficheros f, {prefijo}EnlacesFicherosPlantillas e");
                P.AddSql(" where f.FicheroId = e.FicheroId and EncPlatipoEntidad=2 and EncPlaId = 9");
                P.AddSql("and PlantillaAlumnoId ={0}");
                P.AddSql(" And f.FicheroImagen =1 and f.LenguajeId = 'es-ES' order by NOMBRE");
                P.FormatSql(sqlFormatter.ToSql(CliId));

                DataTable Dt = P.SqlSelectDT();

                Dt.Columns.Add(new DataColumn("CARPETA", typeof(Guid)));
                Dt.Columns.Add(new DataColumn("TIPO", typeof(string)));

                Dt.TableName = "ficheros";
                return Dt;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        #region Hisotorico de Vales
                                        

        /// <summary>
        /// Starts getValesDetalles on a thread-pool thread and returns the task without awaiting
        /// it. Errors thrown inside the task surface through that task, not through this catch.
        /// Filtro is passed twice, once as the first argument and again after SecId.
        /// </summary>
        public  Task<DataTable> ValesDetalles(int Filtro, Guid ValId, Guid VLiId, Guid CliId,
                                      object SecId, int NSerie, DateTime Desde, DateTime Hasta,
                                      object UsuId, object TipId, object PerId, object ConId,
                                      object TarId, bool NoImp, bool Imp, bool ReImp)
        {
            try
            {
                return Task.Run(() =>
                getValesDetalles(Filtro, ValId, VLiId, CliId, TipId, PerId, TarId, ConId,
                                       NSerie, SecId, Filtro, Desde, Hasta, UsuId, NoImp, Imp, ReImp));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Starts getValesPendientes on a thread-pool thread and returns the task without awaiting
        /// it, so errors raised inside surface through the task. Filtro is again passed both first
        /// and after SecId.
        /// </summary>
        public  Task<DataTable> ValesPendientes(int Filtro, object SecId, object GruId,
                                    DateTime Desde, DateTime Hasta,
                                          object TipId, object PerId, object ConId,
                                          object TarId, bool Negativo, bool Positivo, int Activo)
        {
            try
            {
                return Task.Run(() =>
                getValesPendientes(Filtro, TipId, PerId, GruId, TarId, ConId,  Activo, SecId,
                                Filtro, Desde, Hasta, Negativo, Positivo));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }
        #endregion

        #region Solapamiento


        /// <summary>
        /// Sets L_Autorizado to Solapado on one ZonClaves row and returns the result of SqlUpdate.
        /// The column family is chosen by EsVehiculo, with suffix NV for vehicles and NP otherwise.
        /// With NV the condition becomes "ClaNVS &lt;= (count of AgCalEntidades whose ClaIdNV is
        /// this id) And ClaId = id". The row is therefore updated only when its stored count does
        /// not exceed that number.
        /// </summary>
        public int SolapamientoAutorizar(Guid ClaId, bool EsVehiculo, bool Solapado = true)
        {
            Dal.IDbAccess P = getDatosGenerales(false);
            String Num = "NP";

            if (EsVehiculo)
                Num = "NV";

            string strsql = "Cla" + Num + "S <= (select count(*) NumMax From {prefijo}AgCalEntidades where ClaId" + Num +
                "=" + sqlFormatter.ToSql(ClaId) + ") And ClaId=" + sqlFormatter.ToSql(ClaId);

            P.AddParam("L_Autorizado", Solapado);

            return P.SqlUpdate("ZonClaves", strsql);
        }

        /// <summary>
        /// Counts unauthorised overlaps for people (EsVehiculo false) on a thread-pool thread.
        /// </summary>
        public async Task<int> CargaSolapamiento(bool DiarioTodasZonas, Guid ZonId)
        {
            try
            {
                return await Task.Run(() =>
                       getNumSolapamientosNoAsync(DiarioTodasZonas, ZonId, false));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception();
            }
        }
        /// <summary>
        /// Counts ZonClaves rows that are current now and whose end date is more than 30 days from
        /// now. A row is counted when its ClaNP (or ClaNV for vehicles) is below the number of
        /// AgCalEntidades rows pointing to it, and when L_Autorizado is 0. With DiarioTodasZonas
        /// false, the Zonas join and the ClaZonId filter limit the count to the zone given.
        /// </summary>
        public int getNumSolapamientosNoAsync(bool DiarioTodasZonas, Guid ZonId, bool EsVehiculo)
        {

            try
            {
                Dal.IDbAccess P = getDatosGenerales(false);
                string strSql = "Select count(*) from ZonClaves Z ";

                if (!DiarioTodasZonas)
                    strSql = strSql + " inner join {prefijo}Zonas Zon on (Zon.ZonId=Z.ClaZonId) ";

                strSql = strSql + "where ( Z.ClaFdesde<GETDATE() And Z.ClaFhasta >GETDATE() ) ";

                if (!DiarioTodasZonas)
                    strSql = strSql + "  And Z.ClaZonId=" + sqlFormatter.ToSql(ZonId);

                strSql = strSql + "  And (  Z.ClaFdesde < getdate() and CLAFHASTA > getdate()+30 )";

                if (EsVehiculo)
                    strSql = strSql + @" And ClaNV < (select count(*) NumMax From {prefijo}AgCalEntidades where ClaIdNV = Z.ClaId)";
                else
                    strSql = strSql + @" And ClaNP < (select count(*) NumMax From {prefijo}AgCalEntidades where ClaIdNP = Z.ClaId)";

                strSql += "And L_Autorizado=0";

                P.AddSql(strSql);
                return (int)P.SqlOneField();
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Runs getSolapamientoDiario on a thread-pool thread and sends any error to the
        /// dispatcher.
        /// </summary>
        public async Task<DataTable> SolapamientoDiario(DateTime Desde, DateTime Hasta, object PrfUsuId, object VehId,
                                                            object ZonId, bool EsVehiculo, bool NoAutorizado)
        {

            try
            {
                return await Task.Run(() =>
                 getSolapamientoDiario(Desde, Hasta, PrfUsuId, VehId, ZonId, EsVehiculo, NoAutorizado));

            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception();
            }
        }
        #endregion

        #region Historico Diario
        /// <summary>
        /// Runs getHisDiario with every filter on a thread-pool thread and sends any error to the
        /// dispatcher.
        /// </summary>
        public async Task<DataTable> HisDiario(DateTime Desde, DateTime Hasta, object PrfUsuId, object PerId, object ConId,
                                       object SecId, object TipId, object TarId, object GruId, object ZonId, String Estados, object UsuId,
                                       int TipoAgrupado)
        {
            try
            {
                return await Task.Run(() =>
                       getHisDiario(Desde, Hasta, PrfUsuId, PerId, ConId, SecId, TipId, TarId, GruId, ZonId, Estados, UsuId, TipoAgrupado));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception();
            }

        }


        /// <summary>
        /// Returns one row per non-working day in the inclusive range. The dates are inlined with
        /// ToSqlFecha, and the GROUP BY merges duplicate entries for the same day.
        /// </summary>
        public async Task<DataTable> Fiestas(DateTime Ini, DateTime Fin)
        {
            try
            {
                Dal.IDbAccess P = getDatosGenerales();
                P.AddSql("Select DiaInhabDia as DIINHAB, count(DiaInhabDia) from DiasInhabiles D Where DiaInhabDia>=" + sqlFormatter.ToSqlFecha(Ini) +
                        " and DiaInhabDia <=" + sqlFormatter.ToSqlFecha(Fin) + "group by DiaInhabDia");
                return await P.SqlSelectDTAsync();
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception();
            }
        }

        public async Task<DataTable> Horarios(List<Guid> PrfIds, DateTime Ini, DateTime Fin)
        {

            try
            {
                return await Task.Run(() =>
                       HorariosNoAsync(PrfIds, Ini, Fin));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception();
            }
        }
        /// <summary>
        /// Loads the mobile schedules of the given profiles. A null or empty list skips the query
        /// and returns an empty DataTable. The ids are joined into a comma list for IN (…). Fin is
        /// pushed to 23:59:59, so a schedule must start on or before Ini and end after the very
        /// last second of Fin. The inner join on four Usrcod keys repeats each schedule once per
        /// matching key. The result is read through SqlSelectDTCache.
        /// </summary>
        public DataTable HorariosNoAsync(List<Guid> PrfIds, DateTime Ini, DateTime Fin)
        {
            DataTable Dt = new DataTable();
            try
            {
                Dal.IDbAccess P = getDatosGenerales(false);
                string strpreguntas = string.Empty;

                if ((PrfIds != null) && (PrfIds.Count > 0))
                {
                    foreach (Guid PrfId in PrfIds)
                    {
                        sqlFormatter.Concatena(ref strpreguntas, sqlFormatter.ToSql(PrfId), ",", true, string.Empty);
                    }
                    Fin = Fin.AddHours(23).AddMinutes(59).AddSeconds(59);
                    P.AddSql("Select *, Usrcod, UsrValor from {prefijo}horariosmoviles H" +
                        " Left join {prefijo}Parametros on (PrfId =-1 or H.Prfid = Parametros.PrfId)" +
                        " inner join {prefijo}PerUsr U on U.PrfUsuId = H.PrfUsuid" +
                        " and(Usrcod = 'NOMBRE' or Usrcod = 'ORDEN' or Usrcod = 'COLOR1' or Usrcod ='COLOR2')" +
                        " Where(PrfusuId is not null and H.PrfUsuid in(" + strpreguntas + ") and VigenciaDesde < = " + sqlFormatter.ToSql(Ini) +
                        " And VigenciaHasta>" + sqlFormatter.ToSql(Fin) + ")");
                    Dt = P.SqlSelectDTCache();
                }
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }

            return Dt;
        }

        /// <summary>
        /// Picks the hour at which the diary opens. It takes the first two characters of DesdeHora2
        /// from the schedule with the latest VigenciaDesde, so "09:30" gives "09". It falls back to
        /// the current hour when the list is empty, when no row exists, when ToInt rejects the
        /// text, or on any error, including a value shorter than two characters.
        /// </summary>
        public int GetScrollToTimeNoAsync(List<Guid> PrfIds)
        {
            int Hora;

            try
            {
                Dal.IDbAccess P = getDatosGenerales(false);
                DataTable Dt;
                string strpreguntas = string.Empty;

                if ((PrfIds != null) && (PrfIds.Count > 0))
                {
                    foreach (Guid PrfId in PrfIds)
                    {
                        sqlFormatter.Concatena(ref strpreguntas, sqlFormatter.ToSql(PrfId), ",", true, string.Empty);
                    }
                    P.AddSql("Select DesdeHora2 from {prefijo}horariosmoviles H Where H.PrfUsuid in(" + strpreguntas + ") order by VigenciaDesde desc ");
                    Dt = P.SqlSelectDTCache();

                    if (Dt.Rows.Count == 0)
                        Hora = System.DateTime.Now.Hour;
                    else
                    {
                        String HoraH = Dt.Rows[0][0].ToString();
                        Hora = sqlFormatter.ToInt(HoraH.Substring(0, 2), System.DateTime.Now.Hour);
                    }
                }
                else
                    Hora = System.DateTime.Now.Hour;

            }
            catch
            {
                Hora = System.DateTime.Now.Hour;
            }

            return Hora;
        }

        /// <summary>
        /// Returns each MatvaVehId of MatGrp once, in order.
        /// </summary>
        public async Task<DataTable> DiarioNuevaCitaTeorico()
        {
            try
            {
                Dal.IDbAccess P = getDatosGenerales();
                P.AddSql("Select distinct(MatvaVehId) from MatGrp order by MatvaVehId");
                return await P.SqlSelectDTAsync();
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception();
            }
        }

        /// <summary>
        /// Lists vehicles available to the client: rows sharing type and section with one of its
        /// AgCalEntidades rows, with no deregistration date or the '19000101' placeholder, and
        /// still valid. The GROUP BY removes the duplicates the join produces.
        /// </summary>
        public async Task<DataTable> DiarioNuevaCitaPractico(Guid CliId)
        {
            try
            {
                Dal.IDbAccess P = getDatosGenerales();
                P.AddSql("select VehId,VehAlias,VehMatricula,VehNumBastidor from {prefijo}Vehiculos V");
                P.AddSql("inner join {prefijo}AgCalEntidades A on (A.TipId=V.TipId and A.SecId=V.SecId)");
                P.AddSql("where((V.VehFecha_Baja is NULL) or(V.VehFecha_Baja is not null and V.VehFecha_Baja = '19000101'))");
                P.AddSql("and (A.CliId = " + sqlFormatter.GuidToSql(CliId) + " )and(V.VigenciaHasta > getdate())");
                P.AddSql(" group by VehAlias,VehMatricula,VehNumBastidor,VehId order by VehAlias");
                return await P.SqlSelectDTAsync();
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception();
            }
        }

        /// <summary>
        /// Returns active teachers from the given list who belong to the selected section and are
        /// within their PrfDesde and PrfLimite dates, sorted by surname. A null or empty list
        /// returns null rather than an empty table.
        /// </summary>
        public async Task<DataTable> DiarioProfesores(List<Guid> PrfIds)
        {
            try
            {
                Dal.IDbAccess P = getDatosGenerales();
                string strpreguntas = string.Empty;

                if ((PrfIds != null) && (PrfIds.Count > 0))
                {
                    foreach (Guid PrfId in PrfIds)
                    {
                        sqlFormatter.Concatena(ref strpreguntas, sqlFormatter.ToSql(PrfId), ",", true, string.Empty);
                    }
                    P.AddSql(@"select PrfUsuId,Prfnombre,PrfApellido1,PrfApellido2,Prfcodigo from {prefijo}PerUsr U INNER JOIN {prefijo}Perfiles P ON U.PRFID=P.PRFID 
                    WHERE (U.PrfusuId in(" + strpreguntas + @")) and SecId = @SecId and PrfusuEsProf = 1 and(PrfDesde <= getDate() And PrfLimite >= getDate())
                    and Prfactivo=1 order by PrfApellido1,PrfApellido2");
                    P.AddParam("@SecId", SecIdSeleccionada);
                    return await P.SqlSelectDTAsync();
                }

                return null;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception();
            }
        }


        /// <summary>
        /// Returns the given vehicles from the selected section that are neither deregistered nor
        /// expired, sorted by alias. A null or empty list returns null.
        /// </summary>
        public async Task<DataTable> DiarioVehiculos(List<Guid> VehIds)
        {
            try
            {
                Dal.IDbAccess P = getDatosGenerales();
                string strpreguntas = string.Empty;

                if ((VehIds != null) && (VehIds.Count > 0))
                {
                    foreach (Guid VehId in VehIds)
                    {
                        sqlFormatter.Concatena(ref strpreguntas, sqlFormatter.ToSql(VehId), ",", true, string.Empty);
                    }
                    P.AddSql(@" select VehId,VehMatricula,VehAlias,VehNumBastidor from {prefijo}Vehiculos V WHERE vehid in(" + strpreguntas + @") and SecId = @SecId
                    and (VehFecha_Baja is NULL or VehFecha_Baja='19000101' ) and (VigenciaHasta>getdate()) order by VehAlias");
                    P.AddParam("@SecId", SecIdSeleccionada);
                    return await P.SqlSelectDTAsync();
                }

                return null;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception();
            }
        }


        /// <summary>
        /// Loads the active, confirmed diary entries between Ini and Fin. Filters on teachers and
        /// vehicles are added only for non-empty lists, and the table is named "CalendarioMovil".
        /// ParaImpresion limits the result to the first 24 rows and adds notes, minutes, weekday
        /// and full-name columns for printing.
        /// </summary>
        public DataTable DiarioNoAsync(List<Guid> PrfIds, List<Guid> VihIds, DateTime Ini, DateTime Fin,   bool ParaImpresion = false)
        {

            try
            {
                Dal.IDbAccess P = getDatosGenerales(false);

                String StrProfesores = string.Empty;
                String StrVehiculos = string.Empty;

                if ((PrfIds != null) && PrfIds.Count > 0)
                {
                    foreach (Guid PrfId in PrfIds)
                    {
                        sqlFormatter.Concatena(ref StrProfesores, sqlFormatter.ToSql(PrfId), ",", true, string.Empty);
                    }
                }

                if ((VihIds != null) && VihIds.Count > 0)
                {
                    foreach (Guid VehId in VihIds)
                    {
                        sqlFormatter.Concatena(ref StrVehiculos, sqlFormatter.ToSql(VehId), ",", true, string.Empty);
                    }
                }

                String strSql = "Select";

                if (ParaImpresion)
                {
                    strSql = strSql + " Top 24 ";
                }

                // Style 108 renders hh:mi:ss, and varchar(6) keeps six characters, so 14:30:00
                // becomes "14:30:". Numdias counts days from now to the class date and is negative
                // for past classes.
                strSql = strSql + @" C.ClaId, ClaCfechaentrada Evento, CLAFHASTA EventoFin,
                        convert(varchar(6),ClaCfechaentrada,108) Hora,U.PrfUsuId,C.CliId,Zon.ZonTitulo,ZonId,
                        C.TipId, TipTitulo, U.PrfUsuCod, U.PrfUsuTitulo, Co.ConCod, Co.ConTitulo Concepto, 
                                                CliIndicador ,VehAlias,C.VehId, Datediff(d, getdate(), claffecha) Numdias ";

                if (ParaImpresion)
                {
                    strSql = strSql + ", SrvDatos1 as Notas ";
                    // _ClaDiaSem runs from 1 to 7: a day eight days after '19000101' gives 8 % 7 +
                    // 1 = 2. ClaMinutos is the gap between the start time and CLAFHASTA.
                    strSql = strSql + @", U.PrfUsuId ClaPrfUsuId, C.VehId ClaVehId, ClaCfechaentrada ClaFecha, datediff(d, '19000101', ClaCfechaentrada) % 7 + 1 _ClaDiaSem,
                        ltrim(rtrim(isnull(Cl.CliNombre, '') + ' ' + isnull(Cl.CliApellido1, '') + ' ' + isnull(Cl.CliApellido2, ''))) _CliNombreCompleto,
                        datediff(mi, ClaCfechaentrada, CLAFHASTA) ClaMinutos, SrvDatos1 ClaObs ";
                }

                // Every join is a left join, so classes with no zone, teacher, vehicle, concept or
                // client still appear. The class-type validity test sits in the join, so expired
                // types leave TipTitulo empty instead of dropping the row.
                strSql = strSql + @" from {prefijo}ZonClaves C 
                        
                                                left Join {prefijo}Zonas Zon on (Zon.ZonId=C.ClaZonId)
                                                left Join {prefijo}VigTiposClase Vtc on (Vtc.TipId=C.TipId 
                                                and  Vigenciahasta>getdate() ) 
                                                left Join {prefijo}TiposClase Tc on (Vtc.TipId=Tc.TipId)                           
                                                left Join {prefijo}PerUsr U on (U.PrfUsuId=C.ClaPrfUId)
                                                left Join {prefijo}Vehiculos V on (V.VehId=C.VehId)
                                                left Join {prefijo}Conceptos Co on (Co.ConId=C.ConId)
                                                left Join {prefijo}Clientes Cl on (Cl.CliId=C.CliId)
                                                left join {prefijo}claotrosdatos on ( claotrosdatos.claid =C.claid )
                        
                                                where

                               ( C.ClaFecha >='" + Ini.ToString("yyyyMMdd") + @"' and  C.ClaFecha<='" + Fin.ToString("yyyyMMdd")
                                                + @"')  And  (ClaActiva=1 and ClaConfirmada=1 )  ";

                if ((PrfIds != null) && PrfIds.Count > 0)
                {
                    strSql = strSql + "And U.PrfUsuId in (" + StrProfesores + ") ";
                }

                if ((VihIds != null) && VihIds.Count > 0)
                {
                    strSql = strSql + "And V.VehId in(" + StrVehiculos + ")";
                }

                P.AddSql(strSql);


                DataTable Dt = P.SqlSelectDT();
                Dt.TableName = "CalendarioMovil";
                return Dt;

            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }

        }

        /// <summary>
        /// Runs DiarioNoAsync on a thread-pool thread. Errors from it are dispatched twice, once
        /// inside DiarioNoAsync and again here.
        /// </summary>
        public async Task<DataTable> Diario(List<Guid> PrfIds, List<Guid> VihIds,  DateTime Ini, DateTime Fin,   bool ParaImpresion = false)
        {

            try
            {
                return await Task.Run(() =>
                DiarioNoAsync(PrfIds, VihIds, Ini, Fin, ParaImpresion));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception();
            }

        }
        #endregion
    }

}
