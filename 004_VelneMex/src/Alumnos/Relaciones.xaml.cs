/*
 * Shows and edits the exams and courses linked to the currently selected student, held in
 * DbCore.IdSeleccionado. CargaDatos loads the student's RelacionClientes rows into DataGrid1 and
 * adds one icon column and one text column for each distinct test literal. It also fills ComboTipo
 * with relation types, and a change there loads the relations the student can still join into
 * DataGrid2. Selecting a row in DataGrid1 rebuilds Botonera1 from that row's type literals, and
 * its buttons change state, reserve, result, edit or delete the row. Each action that writes data
 * then calls CargaDatos to reload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using VelneMex.Controles;
using System.Globalization;
using static VelneMex.Controles.Base;
using System.Windows.Input;
using VelneMex.Relaciones;
using System.Threading.Tasks;


namespace VelneMex.Alumnos
{
    /// <summary>
    /// Lógica de interacción para Relaciones.xaml
    /// </summary>
    public partial class Relaciones: BaseDetalle
    {
        /// <summary>
        /// Number of trailing grid columns that dynamic columns are inserted before; AddColumna
        /// inserts at Count minus this value, and CargaDatos removes from just before that block.
        /// </summary>
        readonly int AntesColumnas;
        /// <summary>
        /// Set by CargaDatos from the first loaded row; decides whether the three Sol columns are
        /// shown.
        /// </summary>
        bool EsDGT;

        /// <summary>
        /// Sets the base detail to the Clientes table with the print-letters button enabled, and
        /// wires the type combo so its selection drives DataGrid2.
        /// </summary>
        public Relaciones()
        {
            InitializeComponent();
            this.conBtnImprimirCartas = true;
            this.Tabla = "Clientes";
            ComboTipo.SelectionChanged += ComboTipo_SelectionChanged;
        }

        /// <summary>
        /// Adds initial buttons before base.OnLoaded runs, so they exist when loading starts;
        /// Botonera1 is rebuilt later by GeneraBotones when a row is selected. The send action is
        /// registered after the base load.
        /// </summary>
        protected override async Task OnLoaded()
        {
            Botonera1.AddBoton("Historial ");
            Botonera2.AddBoton("Exámenes y cursos disponibles ");
            this.Botonera2.AddBoton("Añadir", MahApps.Metro.IconPacks.PackIconModernKind.Page, Nuevo_Click);
            await base.OnLoaded();

            SetEventoEnviar((object b, EventArgs c) =>
            {
                VelneMex.Enviar.PreEmisor.Abre("Cli");
                return;
             }
            );
        }

        /// <summary>
        /// Builds the DataSet that ModalTexto uses for printing a result. Every id except CliId is
        /// cast to Guid or bool without a null check, so each must be supplied. The agrupación
        /// lookup must return at least one row, because both branches read its Rows[0].
        /// </summary>
        DataSet DatosImprimir(
            object CliId = null,
            object JptId = null,
            object RelId = null,
            object ReTId = null,
            object ReAId = null,
            object ReTDepenPrf = null
            )
        {
            var dsDatos = new DataSet();
            dsDatos.Tables.Add(DbCore.getTableNoAsync("Jefaturas", (Guid)JptId));

            var dtaux = DbCore.getTableNoAsync("vistaRelaciones", (Guid)RelId);
            dtaux.TableName = "Relaciones";
            // Copy yields a table with no owning DataSet, which DataSet.Tables.Add requires.
            dsDatos.Tables.Add(dtaux.Copy());

            var tagrupacion = DbCore.getTableNoAsync("RelacionAgrupaciones", (Guid)ReAId);
            dsDatos.Tables.Add(tagrupacion.Copy());

            // Client-specific tables are added only when a client id is given.
            if (!Fun.IsNull(CliId))
            {
                var trels = DbCore.GetRelaciones_EnClientesNoAsync((Guid)ReTId, (Guid)CliId);
                dsDatos.Tables.Add(trels.Copy());

                var tcliente = DbCore.getTableNoAsync("vistaClientes", (Guid)CliId);
                tcliente.TableName = "_Clientes";
                dsDatos.Tables.Add(tcliente);
            }

            DataTable tsc;
            // The type flag picks how the section is found: directly from the agrupación's
            // ReASecId with its circulación teachers, or through the teacher user's UsuSecId.
            if (!(bool)ReTDepenPrf)
            {
                tsc = DbCore.getTableNoAsync("vistaSecciones", (Guid)tagrupacion.Rows[0]["ReASecId"]);
                tsc.TableName = "Secciones";
                dsDatos.Tables.Add(tsc);

                tsc = DbCore.GetPrfCirculacionRelSeccionNoAsync((Guid)ReAId);
                tsc.TableName = "Profesores";
                dsDatos.Tables.Add(tsc);
            }
            else
            {
                tsc = DbCore.getTableNoAsync("vistaUsuarios", (Guid)tagrupacion.Rows[0]["ReAPrfUsuId"]);
                tsc.TableName = "Usuarios";
                dsDatos.Tables.Add(tsc);

                // Reads UsuSecId from the Usuarios table before tsc is reassigned, so these two
                // steps cannot be swapped.
                tsc = DbCore.getTableNoAsync("vistaSecciones", (Guid)tsc.Rows[0]["UsuSecId"]);
                tsc.TableName = "Secciones";
                dsDatos.Tables.Add(tsc);
            }


            return dsDatos;
        }

        /// <summary>
        /// Rebuilds Botonera1 for the selected row. The state 0 button is always added. States 1 to
        /// 5 get a button only when their ReTLitReE literal is non-empty, so a type with literals
        /// for states 0 to 2 shows three state buttons. Each state button calls CambioEstado with
        /// its own number. The 20-unit right margins on Baja and Resultado separate the button
        /// groups.
        /// </summary>
        private void GeneraBotones(DataRowView drReT)
        {
            Botonera1.Clear();
            Botonera1.AddBoton("Historial ", null);
            Botonera1.AddBoton("Editar", MahApps.Metro.IconPacks.PackIconModernKind.PenNib, Edit_Click);
            ((StackPanel)Botonera1.AddBoton("Baja", MahApps.Metro.IconPacks.PackIconModernKind.Blocked2, Baja_Click).Parent).Margin = new Thickness(0, 0, 20, 0);
            ((StackPanel)Botonera1.AddBoton("Resultado", MahApps.Metro.IconPacks.PackIconMaterialKind.CommentOutline, Resultado_Click).Parent).Margin = new Thickness(0, 0, 20, 0);

            Botonera1.AddBotonImage(drReT["ReTLitReE0"].ToString(), "EEs0_24.png", (object b, RoutedEventArgs c) => { CambioEstado(0); });
            if (drReT["ReTLitReE1"].ToString() != string.Empty)
            {
                Botonera1.AddBotonImage(drReT["ReTLitReE1"].ToString(), "EEs1_24.png", (object b, RoutedEventArgs c) => { CambioEstado(1); });
            }

            if (drReT["ReTLitReE2"].ToString() != string.Empty)
                Botonera1.AddBotonImage(drReT["ReTLitReE2"].ToString(), "EEs2_24.png", (object b, RoutedEventArgs c) => { CambioEstado(2); });

            if (drReT["ReTLitReE3"].ToString() != string.Empty)
                Botonera1.AddBotonImage(drReT["ReTLitReE3"].ToString(), "EEs3_24.png", (object b, RoutedEventArgs c) => { CambioEstado(3); });

            if (drReT["ReTLitReE4"].ToString() != string.Empty)
                Botonera1.AddBotonImage(drReT["ReTLitReE4"].ToString(), "EEs4_24.png", (object b, RoutedEventArgs c) => { CambioEstado(4); });

            if (drReT["ReTLitReE5"].ToString() != string.Empty)
                Botonera1.AddBotonImage(drReT["ReTLitReE5"].ToString(), "EEs5_24.png", (object b, RoutedEventArgs c) => { CambioEstado(5); });

            // The Reserva toggle is offered only for relation type code 3.
            if ((int)drReT["ReTReRCode"] == 3) //Reservas
            {
                Botonera1.AddBotonImage("Reserva", "EEsR_24.png", (object b, RoutedEventArgs c) => { CambioRva(); });
            }
        }

        /// <summary>
        /// Reads the stored result text (empty when the field is null), lets the user edit it in
        /// ModalTexto with the print data from DatosImprimir, and writes it back only when the
        /// dialog returns a non-null value.
        /// </summary>
        private async void Resultado_Click(object sender, RoutedEventArgs e)
        {
            var b = DataGrid1.SelectedItem;

            if (b is DataRowView dr)
            {
                var texto = await DbCore.GetCampo("RelacionClientes", "ReCResultado", (Guid)dr["ReCId"]) ?? string.Empty;
                texto = ModalTexto.Abre(texto.ToString(), "Resultado", "Descripción", true, null, DatosImprimir((Guid)dr["ReCCliId"], (Guid)dr["JptId"], (Guid)dr["RelId"], (Guid)dr["ReTId"], (Guid)dr["ReAId"], (bool)dr["ReTDepenPrf"]));

                if (texto != null)
                {
                    DbCore.setCampo("RelacionClientes", (Guid)dr["ReCId"], "ReCResultado", texto);
                }
            }
        }

        /// <summary>
        /// Applies state CEsCode to the selected row. Before that, for type codes 2 and 3 only, it
        /// sets or clears the client's FOpt date; other codes leave it unchanged. Then
        /// RelacionPruAux chooses which tests the change applies to.
        /// </summary>
        private async void CambioEstado(int CEsCode)
        {
            if (DataGrid1.SelectedValue == null) return;
            var dr = (DataRowView)DataGrid1.SelectedValue;

            // The inner if has no braces around it, so the else below pairs with the CEsCode == 1
            // check, not with the code 2/3 check.
            if ((int)dr["ReTReRCode"] == 2 || (int)dr["ReTReRCode"] == 3)
                if (CEsCode == 1 && dr["RelFechaFin"] != DBNull.Value)
                {
                    // The date is stored when the client lacks either DGT permit. When both
                    // permits exist, it is stored only if the client is also apto in the other
                    // code: code 2 checks 3 and code 3 checks 2. For example, code 3 with
                    // EsApto(client, 2) true stores RelFechaFin; false clears it.
                    var dto = (await DbCore.GetRelaciones_PermisosDGT((Guid)dr["ReCCliId"])).Rows[0];
                    if ((bool)dto["PerManiobra"] && (bool)dto["PerCirculacion"])
                    {

                        if (((int)dr["ReTReRCode"] == 2 && DbCore.EsApto((Guid)dr["ReCCliId"], 3)) ||
                            ((int)dr["ReTReRCode"] == 3 && DbCore.EsApto((Guid)dr["ReCCliId"], 2)))
                        {
                            DbCore.SetCliFOpt((Guid)dr["ReCCliId"],
                                 ((DateTime)dr["RelFechaFin"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture).ToString());
                        }
                        else
                        {
                            DbCore.SetCliFOpt((Guid)dr["ReCCliId"], null);
                        }
                    }
                    else
                    {//Si no hay permisos de DGT guardar fecha off
                        DbCore.SetCliFOpt((Guid)dr["ReCCliId"],
                                 ((DateTime)dr["RelFechaFin"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture).ToString());
                    }
                }
                else
                {
                    // A state other than 1, or a missing end date, clears the date.
                    DbCore.SetCliFOpt((Guid)dr["ReCCliId"], null);
                }

            // The dialog's answer sets two flags: the first is true when the answer is 0 or Ambas,
            // the second when it is PruebaAux or Ambas, so Ambas sets both.
            var cual = RelacionPruAux.Abre(dr, null);

            if (await DbCore.SetRelacionClientesEstados((Guid)dr["ReCId"], (int)cual == 0 || cual == RelacionPruAux.PruebasConfirmacion.Ambas,
                                                       (cual == RelacionPruAux.PruebasConfirmacion.PruebaAux || cual == RelacionPruAux.PruebasConfirmacion.Ambas),
                                                         CEsCode) > 0)
            {
                // The grid is reloaded only when the store reports at least one changed row, but
                // the save notification is sent either way.
                CargaDatos();
            }

            NotificarDatosGuardados(1, "RelacionClientes");
        }

        /// <summary>
        /// Sends the reservation change for the selected row, then reloads when a row was changed;
        /// the notification is sent even when nothing changed.
        /// </summary>
        private async void CambioRva()
        {
            if (DataGrid1.SelectedValue == null) return;
            var dr = (DataRowView)DataGrid1.SelectedValue;

            if (await DbCore.ChangeRelacionClientesRva((Guid)dr["ReCId"]) > 0)
            {
                CargaDatos();
            }

            NotificarDatosGuardados(1, "RelacionClientes");
        }

        /// <summary>
        /// Adds the student to the relation selected in DataGrid2, the list of available ones,
        /// after a privilege check. It opens RelacionCliente with ConstanteNuevoId so the dialog
        /// creates a new record, then reloads.
        /// </summary>
        async protected virtual void Nuevo_Click(object sender, RoutedEventArgs e)
        {
            if (PedirPrivilegio(GetCode()))
            {
                var dr = DataGrid2.SelectedItem as DataRowView;
                if (dr != null)
                {
                    // For the three AUES groups in web-service setups outside web-service mode,
                    // this only shows a toast and does not return, so the next check still runs.
                    if ( (DbCore.ConstanteRelacionGruposAUESTeorico.Equals((Guid)dr["ReGId"]) || 
                    DbCore.ConstanteRelacionGruposAUESDestreza.Equals((Guid)dr["ReGId"]) ||
                    DbCore.ConstanteRelacionGruposAUESCirculacion.Equals((Guid)dr["ReGId"])) && DbCore.EsSqlWS && !DbCore.ModoSqlWS)
                    {
                        Alertas.Toast("Operación solo permitida desde MODO SERVICIO WEB", ToastTipos.Warning);
                    }
                    // AUES groups are blocked here when running on local SQL or in web-service
                    // mode; the add stops after the notice.
                    if (DbCore.ConstanteRelacionGruposAUESTeorico.Equals((Guid)dr["ReGId"]) ||
                        DbCore.ConstanteRelacionGruposAUESDestreza.Equals((Guid)dr["ReGId"]) ||
                        DbCore.ConstanteRelacionGruposAUESCirculacion.Equals((Guid)dr["ReGId"]))
                    {
                        //raro no se muestran los avisos si no son async
                        if ((DbCore.EsSqlLocal || DbCore.ModoSqlWS))
                        {
                            await Alertas.Aviso("No se puede añadir el alumno al examen, está presentado telemáticamente con AUES");
                            return;
                        }
                    }

                    //box de añadir al usuario seleccionado
                    RelacionCliente.Abre((Guid)dr["RelId"], (Guid)dr["ReAId"], DbCore.ConstanteNuevoId, DbCore.IdSeleccionado);
                    CargaDatos();
                }
                else
                {
                    Alertas.Toast("Selecciona una relación", ToastTipos.Info);
                }
            }
        }

        /// <summary>
        /// Opens the selected row's existing ReCId in RelacionCliente, then reloads. This is also
        /// the double-click action on DataGrid1.
        /// </summary>
        protected virtual void Edit_Click(object sender, RoutedEventArgs e)
        {
            var dr = DataGrid1.SelectedItem as DataRowView;
            if (dr != null)
            {
                RelacionCliente.Abre((Guid)dr["RelId"], (Guid)dr["ReAId"], (Guid)dr["ReCId"], DbCore.IdSeleccionado);
                CargaDatos();
            }
            else
            {
                Alertas.Toast("Por favor seleccione un alumno.", ToastTipos.Info);
            }
        }

        /// <summary>
        /// Deletes the selected row after a type 1 privilege check and a confirmation. The same
        /// AUES rules as Nuevo_Click apply, here read from the row's RelReGId.
        /// </summary>
        async protected virtual void Baja_Click(object sender, RoutedEventArgs e)
        {
            var dr = DataGrid1.SelectedItem as DataRowView;
            if (dr != null)
            {
                if ((DbCore.ConstanteRelacionGruposAUESTeorico.Equals((Guid)dr["RelReGId"]) ||
                    DbCore.ConstanteRelacionGruposAUESDestreza.Equals((Guid)dr["RelReGId"]) ||
                    DbCore.ConstanteRelacionGruposAUESCirculacion.Equals((Guid)dr["RelReGId"])) && DbCore.EsSqlWS && !DbCore.ModoSqlWS)
                {
                    Alertas.Toast("Operación solo permitida desde MODO SERVICIO WEB", ToastTipos.Warning);
                }

                if (PedirPrivilegio(GetCode(), (TorleLio.TiposPrivilegio)1))
                {
                    // Botonera2 stays disabled while the delete runs. The finally block re-enables
                    // it and reloads even on the early AUES return or a cancelled confirmation.
                    Botonera2.IsEnabled = false;
                    try
                    {
                        if (DbCore.ConstanteRelacionGruposAUESTeorico.Equals((Guid)dr["RelReGId"]) ||
                        DbCore.ConstanteRelacionGruposAUESDestreza.Equals((Guid)dr["RelReGId"]) ||
                        DbCore.ConstanteRelacionGruposAUESCirculacion.Equals((Guid)dr["RelReGId"]))
                        {
                            if ((DbCore.EsSqlLocal || DbCore.ModoSqlWS))
                            {
                                await Alertas.Aviso("No se puede eliminar el Examen al estar presentado con telemáticamente con AUES");
                                return;
                            }
                        }
                        if (await Alertas.Pregunta("¿Confirma que desea ELIMINAR?\n\n(No podrá deshacer esta acción)") == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                        {
                            // A false result means the record was not deleted; the message says
                            // the charge was arqueado or facturado and that a credit note was
                            // created instead.
                            if (DbCore.DelRelacionClientes((Guid)dr["RecId"]))
                                Alertas.Toast("Eliminado con éxito", ToastTipos.Success);
                            else
                                await Alertas.Aviso("No es posible eliminar el cargo económico está arqueado o facturado." + "\n\n" +
                                       "Se ha creado un abono del cargo y los pagos si existen se han pasado a 'Pago a cuenta'"
                                       );
                            NotificarDatosGuardados(1, "RelacionClientes");
                        }
                    }
                    finally
                    {
                        Botonera2.IsEnabled = true;
                        CargaDatos();
                    }
                }
            }
            else
            {
                Alertas.Toast("Por favor seleccione un alumno.", ToastTipos.Info);
            }
        }

        /// <summary>
        /// Inserts two columns before the trailing AntesColumnas block. The first is a 16x16 image
        /// bound to "I" + Campo, with an empty header; the second is text bound to Campo. The text
        /// column is inserted after the count has grown by one, so it lands just right of its icon.
        /// </summary>
        private void AddColumna(string Titulo, string Campo)
        {
            var tridd = new DataGridTemplateColumn();
            //TipoCampos para exportar, para no hacer datagrids nuevos lo pongo por aquí
            tridd.SetValue(DataGridColumnHelper.TipoCampoProperty, TipoCampos.Icono);
            tridd.ClipboardContentBinding = null; // por si acaso (el owner puede decidir)
            tridd.Header = ("");
            DataTemplate dt = new DataTemplate();
            FrameworkElementFactory fIcon = new FrameworkElementFactory(typeof(Image));
            Binding bindingIcon = new Binding("I" + Campo);
            fIcon.SetValue(Image.WidthProperty, 16.0);
            fIcon.SetValue(Image.HeightProperty, 16.0);

            fIcon.SetValue(Image.SourceProperty, bindingIcon);

            dt.VisualTree = fIcon;
            tridd.CellTemplate = dt;
            // The icon's source column is filled by FunImage.ColImagenesEstados in CargaDatos,
            // from the matching "R" column.
            this.DataGrid1.Columns.Insert((this.DataGrid1.Columns.Count - AntesColumnas), tridd);

            var trid = new DataGridTextColumn();
            //TipoCampos para exportar, para no hacer datagrids nuevos lo pongo por aquí
            trid.SetValue(DataGridColumnHelper.TipoCampoProperty, TipoCampos.MasEnano);

            trid.Header = Titulo;
            trid.Binding = new Binding(Campo);

            this.DataGrid1.Columns.Insert((this.DataGrid1.Columns.Count - AntesColumnas), trid);
        }

        int TotalCol;
        /// <summary>
        /// Reloads the student's relations and rebuilds the dynamic columns. With no student
        /// selected, it calls SinSeleccion and returns before EnCargaDatos is set. Exceptions reset
        /// EnCargaDatos and are shown to the user.
        /// </summary>
        async protected override Task CargaDatos()
        {
            try
            {
                if (DbCore.IdSeleccionado == Guid.Empty)
                {
                    SinSeleccion(false);
                    return;
                }
                EnCargaDatos = true;


                int index = -1;

                // The first load records the designer column count as the baseline. Later loads
                // remove one column at a time, from just before the trailing block, until that
                // count is reached again; this drops the columns added by the previous load.
                if (TotalCol == 0)
                {
                    TotalCol = DataGrid1.Columns.Count;
                }
                else
                {
                    for (; TotalCol < DataGrid1.Columns.Count; DataGrid1.Columns.RemoveAt(DataGrid1.Columns.Count - (AntesColumnas+1)))
                    { }
                }

                var dt = await DbCore.GetRelacionClientes_EnCliente(DbCore.IdSeleccionado);
                dsBase = new DataSet();
                dsBase.Tables.Add(dt);


                if (dt.Rows.Count > 0 )
                {
                    // Only the first row's ReTReRCode decides DGT mode, with codes 1 to 3 meaning
                    // DGT. The Sol columns follow it on every load.
                    EsDGT =  (int)dt.Rows[0]["ReTReRCode"] >= 1 && (int)dt.Rows[0]["ReTReRCode"] <= 3;
                    ColSol1.Visibility = EsDGT ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    ColSol2.Visibility = EsDGT ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    ColSol3.Visibility = EsDGT ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }

                //añadir dinámicamente las columnas de estados
                var ListaExasDinam = new List<string>();
                // dr, col and prxPru are declared once and reused on each pass.
                DataRow dr;
                string col;
                TorleLio.dbAccess.ProxPruebaCliente prxPru;

                //el problema que dan estas columnas dinámicas es que sepa hacer el datagrid.columns.tojson cuando quiero mandar
                //los campos que he añadido, no sé cómo hacerlo salvo a mano
                int rowpos = 0;
                // One pass does two jobs: it finds the row whose ReCId matches IdSeleccionado_aux,
                // for reselection, and it spreads each row's exam results into per-literal
                // columns.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    dr = dt.Rows[i];
                    if ((Guid)dr["ReCId"] == DbCore.IdSeleccionado_aux) index = rowpos;
                    rowpos++;
                    //tabla examenes manuales
                    if (dr["ReCReECode"] != DBNull.Value && !String.IsNullOrEmpty(dr["ReTLitPrueba"].ToString()))
                    {
                        col = "_" + dr["ReTLitPrueba"].ToString();
                        if (!dt.Columns.Contains(col))
                        {
                            dt.Columns.Add(col);
                            dt.Columns.Add("R" + col, typeof(int));
                            AddColumna(col, col);
                            ListaExasDinam.Add(col);
                        }
                        dt.Rows[i]["R" + col] = dt.Rows[i]["ReCReECode"];
                        dt.Rows[i][col] = dt.Rows[i]["ReCNCExa"];
                    }
                    //tabla aux examenes manuales
                    if (dr["ReCReECodeAux"] != DBNull.Value && !String.IsNullOrEmpty(dr["ReTLitAuxPrueba"].ToString()))
                    {
                        col = "_" + dr["ReTLitAuxPrueba"].ToString();
                        if (!dt.Columns.Contains(col))
                        {
                            dt.Columns.Add(col);
                            dt.Columns.Add("R" + col, typeof(int));
                            AddColumna(col, col);
                            ListaExasDinam.Add(col);
                        }
                        dt.Rows[i]["R" + col] = dt.Rows[i]["ReCReECodeAux"];
                        dt.Rows[i][col] = dt.Rows[i]["ReCNCExaAux"];
                    }
                }

                //ahora carga las imágenes
                foreach (string _col in ListaExasDinam)
                {
                    FunImage.ColImagenesEstados(dt, "R" + _col, "I" + _col);
                }
                FunImage.ColImagenesBoolean(dt, "ReCEsRva", "EEsR", "", "ImageFilePathRva");

                // Binding happens only after all dynamic columns and images exist on the table.
                DataGrid1.DataContext = dt.DefaultView;

                //botones de añadir a los exámenes disponibles
                DataGrid2.DataContext = null;


                // Relation types are filtered by the student's PTiCode; loading them can fire
                // ComboTipo_SelectionChanged.
                var dt2 = await DbCore.getComboRelacionTipos(true, await DbCore.GetPTiCodeCliente(DbCore.IdSeleccionado));
                ComboUtils.CargaCombo(ComboTipo, dt2);

                prxPru = DbCore.GetProxPruebaCliente(DbCore.IdSeleccionado);

                // When the student has an unfinished next test, its type is preselected, which
                // fills DataGrid2 through the combo handler.
                if (prxPru != null && !prxPru.Finalizado)
                {
                    ComboTipo.SelectedValue = prxPru.ReTId;
                }


                //recorrer los datagridcolumn
                DataGrid1.AplicaTipoCampos();

                // index stays -1 when no row matches IdSeleccionado_aux.
                if (dt.Rows.Count > 0) DataGridIr(DataGrid1, index);
                EnCargaDatos = false;
            }
            catch (Exception e)
            {
                EnCargaDatos = false;
                App.ShowException(e);
            }
        }

        /// <summary>
        /// Sets the date column headers and the Profesor/Sección header from the chosen type's
        /// literals. It hides the end-date column when its literal is empty, then loads into
        /// DataGrid2 the relations of that type that the student can join.
        /// </summary>
        async void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var dr = ComboTipo.SelectedItem as DataRowView;
            if (dr != null)
            {
                ColFechapre.Header = dr["ReTLitFechaIni"].ToString();

                ColFechaexe.Header = dr["ReTLitFechaFin"].ToString();

                ColAgrupacion.Header = Traduce(((bool)dr["ReTDepenPrf"]) ? "Profesor" : "Sección");

                ColFechaexe.Visibility = dr["ReTLitFechaFin"].ToString() != string.Empty ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                var dt2 = await DbCore.GetRelaciones_EnClientes((Guid)dr["Value"], DbCore.IdSeleccionado);

                DataGrid2.DataContext = dt2.DefaultView;
            }
        }

        /// <summary>
        /// No new-record step for this view; it always reports success.
        /// </summary>
        protected override async Task<bool> NuevosDatos()
        {
            return true;
        }

        protected override async Task CargaCombos()
        {

        }

        /// <summary>
        /// Saving only drops dsBase; changes are written by the individual actions.
        /// </summary>
        protected override bool GrabaDatos()
        {
            dsBase = null;
            return true;
        }

        /// <summary>
        /// Edit_Click and Nuevo_Click ignore their sender and args, so passing null is enough.
        /// </summary>
        private void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.Edit_Click(null, null);
        }

        private void DataGrid2_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.Nuevo_Click(null, null);
        }




        /// <summary>
        /// When the selection is cleared without a new item, the removed item is selected again so
        /// a row stays selected. That assignment raises this event again with an added item, which
        /// rebuilds Botonera1 for it.
        /// </summary>
        private void DataGrid1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var dg = sender as DataGrid;
            if (dg != null && e.AddedItems.Count == 0 && e.RemovedItems.Count > 0)
            {
                dg.SelectedItem = e.RemovedItems[0];
            }

            if (e.AddedItems != null && e.AddedItems.Count > 0) 
            {
                var a = e.AddedItems[0] as DataRowView;
                if (a != null)
                {
                    GeneraBotones(a);
                }
            }        
        }
    }
}
