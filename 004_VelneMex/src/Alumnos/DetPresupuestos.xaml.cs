/*
 * Edits a budget record from the "Presupuestos" table and the budget lines shown in DataGrid1.
 * Type, tariff and tariff option are three combos where each choice reloads the next: ComboTipo
 * fills ComboTarifa, which fills ComboTarifaOpcion, which loads the lines into dsBase.
 * ModoEdicion, PrimeraVez and NuevaTarifa are shared between the edit button, the combo handlers
 * and saving, and decide whether the saved lines or the lines for a newly chosen tariff are
 * loaded. TarifaOpcion keeps the chosen option's text until GrabaDatos writes it back to the
 * record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using VelneMex.Controles;

namespace VelneMex.Alumnos
{
    public partial class DetPresupuestos: BaseDetalle
    {
        /// <summary>
        /// Set only by BtnEditar_Click and cleared for new records; it makes CargaCombos preselect
        /// the saved type and option and keeps the fields enabled.
        /// </summary>
        bool ModoEdicion=false;
        /// <summary>
        /// When true, the next option change loads the budget's saved lines instead of
        /// recalculating them from the tariff.
        /// </summary>
        bool PrimeraVez=false;
        /// <summary>
        /// Set when lines are loaded with the tariff combo disabled; PreGrabaDatos then deletes the
        /// stored lines before saving.
        /// </summary>
        bool NuevaTarifa=false;
        public override bool SinControlPrivilegios()
        {
            return true;
        }
        string TarifaOpcion=String.Empty;
        public DetPresupuestos()
        {
            InitializeComponent();
            Tabla="Presupuestos";
            
            
            PanelCampos = PanelCampos1;
        }
        
        protected async override Task  OnLoaded()
        {
            bool Primera=PrimerLoaded;
            await base.OnLoaded();
        }
        
        protected override void CargarBotones()
        {
            // An existing budget opens read-only, and the user must press Edit to change it.
            BtnEditar.Visibility=Visibility.Visible;    
        }
        
        protected override void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            // Edit mode needs the edit privilege even though SinControlPrivilegios returns true.
            if (PedirPrivilegio(GetCode(), TiposPrivilegio.Editar))
            {
                ModoEdicion=true;
                // Makes the first option selection after reloading keep the stored lines.
                PrimeraVez=true;
                BtnEditar.Visibility=Visibility.Hidden;
                CargaDatos();
            }
        
        }
        
        protected async override Task<bool> NuevosDatos()
        {
            if (!(await base.NuevosDatos()))
                return false;
            ModoEdicion=false;
            BtnEditar.Visibility=Visibility.Hidden;
            BtnImprimir.Visibility=Visibility.Hidden;
            TextBoxNota.Visibility=Visibility.Hidden;
            CambioEstado(true);
            // The extra "Nota" column has no database field behind it; DsImprimir fills it from
            // TextBoxNota for printing.
            dsBase.Tables[0].Columns.Add("Nota");
            return true;
        }
        
        protected async override Task CargaDatos()
        {
            await base.CargaDatos();
            // Binds only when the current row belongs to this table; anything else clears the
            // form.
            if (DrBase!=null && DrBase.Table.TableName==Tabla)
            {
                
                CambioEstado(ModoEdicion);
                dsBase.Tables[0].Columns.Add("Nota");
                this.DataContext=dsBase.Tables[0].DefaultView[0];
                // Shows the stored option text even before the option combo has any items.
                ComboTarifaOpcion.Text=DrBase["PreTarifaOpcion"].ToString();
            }
            else
                SinSeleccion();
        }
        private void CambioEstado(bool Activo)
        {
            TextBoxNombre.IsEnabled=Activo;
            TextBoxDescripcion.IsEnabled=Activo;
            ComboTarifa.IsEnabled=Activo;
            ComboTipo.IsEnabled=Activo;
            ComboTarifaOpcion.IsEnabled=Activo;
            // A read-only option combo is made editable so its Text can hold the stored option
            // without a matching item.
            ComboTarifaOpcion.IsEditable=!Activo;
            CheckActivo.Visibility=Activo?Visibility.Visible :Visibility.Collapsed;
            ColumnaBoton.Visibility =Activo?Visibility.Visible :Visibility.Collapsed;
            // The check box, the price button column and the rich text toolbar appear only while
            // the fields can be edited.
            RichTextBoxToolBar.Visibility=Activo?Visibility.Visible :Visibility.Collapsed; ;
        }
        
        protected async override Task CargaCombos()
        {
            
            
            
            // In edit mode, the combos are loaded with callbacks that select the record's saved
            // type and option after the items arrive.
            if (ModoEdicion)
            {
                ComboUtils.CargaComboAsync(ComboTipo,DbCore.getComboClienteTiposPTi(true, BusPresupuestos.PTiCode), delegate (object a, EventArgs b)
                 {
                     ComboTipo.SelectedValue=(Guid) DrBase["PreTipId"] ;
                 }, false);
                ComboUtils.CargaComboAsync(ComboTarifaOpcion,DbCore.getComboOpcionesTarifa((Guid) DrBase["PreTarId"]),
                                           delegate (object a, EventArgs b)
                 {
                     //for para edición
                     
                     for (int i=0,max=ComboTarifaOpcion.Items.Count;i<=max-1;i++)
                     {
                         // Each SelectedIndex change raises ComboTarifaOpcion_SelectionChanged, so
                         // the flag is set again before every step; that way each step reloads the
                         // saved lines and no tariff recalculation replaces them.
                         PrimeraVez=true;
                         ComboTarifaOpcion.SelectedIndex=i;
                         if (ComboTarifaOpcion.Text==DrBase["PreTarifaOpcion"].ToString())
                             break;
                     }
                     
                 }, false);
            }
            else
            {
                ComboUtils.CargaComboAsync(ComboTipo,DbCore.getComboClienteTiposPTi(true, BusPresupuestos.PTiCode));
            }
        }
        
        private void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboTipo.SelectedValue!=null)
            {
                
                // A new type reloads the tariffs for that type and BusPresupuestos.PerId, which in
                // turn fires ComboTarifa_SelectionChanged.
                ComboUtils.CargaComboAsync(ComboTarifa,DbCore.getComboTarifas(true,
                                                                              true, BusPresupuestos.PerId,
                                                                              (Guid)(ComboTipo.SelectedValue)
                                                                              ,false,true));
                
            }
        }
        private void ComboTarifa_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboTarifa.SelectedValue!=null)
            {
                if (ComboTarifa.IsEnabled)
                {
                    if (ComboTarifa.SelectedValue!=null)
                    {
                        ComboUtils.CargaComboAsync(ComboTarifaOpcion, DbCore.getComboOpcionesTarifa((Guid) ComboTarifa.SelectedValue));                        
                    }
                }                
                else
                {
                    // With the tariff combo disabled, no option list is loaded, and the line grid
                    // is refreshed straight away with null arguments.
                    ComboTarifaOpcion_SelectionChanged(null, null);
                }
            }
        }
        
        private async  void ComboTarifaOpcion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
			System.Data.DataTable dt;
            
            // Se salta el primer evento carga cada línea del presupuesto EDICIÓN
            if (ComboTarifa.IsEnabled && PrimeraVez)
            {
                dt= await DbCore.GetPresupuestoLineas(DbCore.IdSeleccionado,Guid.Empty,Guid.Empty);
                PrimeraVez=false;
                TarifaOpcion=ComboTarifaOpcion.Text;
            }
            
            else if (ComboTarifa.IsEnabled)
            {
                // Es necesario incluir un control en caso de sea null
                if (ComboTarifaOpcion.SelectedValue==null)
                    return;
                else
                {
                    dt=await DbCore.GetPresupuestoLineas(DbCore.IdSeleccionado, (Guid)ComboTarifa.SelectedValue,
                                                         (Guid)ComboTarifaOpcion.SelectedValue);
                    TarifaOpcion=ComboTarifaOpcion.Text;
                }
            }
            else
            {
                NuevaTarifa=true;
                dt= await DbCore.GetPresupuestoLineas(DbCore.IdSeleccionado, Guid.Empty,Guid.Empty);
                CalculaHash(false);
            }
            // A DataSet cannot hold two tables with the same name, so the previous lines table is
            // removed before the new one is added.
            if (dsBase.Tables.Contains("PresupuestoLineas"))
                dsBase.Tables.Remove( "PresupuestoLineas");
            DataGrid1.DataContext=dt.DefaultView;
            dsBase.Tables.Add(dt);
            BtnCancelar.IsEnabled=true;
        }
        
        public override bool EsTodoValido()
        {
            
            
            // Validation is skipped while the form is hidden, cancelled, disabled, still loading
            // or not yet set up.
            if (!IsVisible
                || Cancelado || !IsEnabled || dsBase == null || PanelCampos == null ||EnCargaDatos )
                return true;
            
            // Descriptions longer than 4000 characters are rejected before the base checks run.
            if (DrBase!=null && !Fun.IsNull(DrBase["PreDescripcion"])&& DrBase["PreDescripcion"].ToString().Length>4000)
            {
                Alertas.Toast("Longitud de la Descripción es demasiado larga",ToastTipos.Error,true);
                TextBoxNombre.Focus();
                return false;
            }
            return base.EsTodoValido();
        }
        
        protected override bool GrabaDatos()
        {
            // A record that is neither new nor in edit mode is reported as saved without writing
            // anything.
            if (ModoEdicion || EsNuevo)
            {
                // The option is stored as text from the last line load, not as the combo's
                // selected value.
                DrBase["PreTarifaOpcion"]=TarifaOpcion;
                return base.GrabaDatos();
            }
            else
                return true;
        }
        protected override DataSet DsImprimir()
        {
            DataSet ds= base.DsImprimir();
            // Printing needs at least three tables, because the third one holds the lines; with
            // fewer tables, nothing is printed.
            if (ds.Tables.Count < 3)
                return null;
            ds.Tables[0].Rows[0]["Nota"]=TextBoxNota.Text;
            
            // Rows whose PrLPrintPresupuesto is null or false are collected first and then
            // removed, so the table is never changed while it is being read.
            DataRow[] rPrint=ds.Tables[2].Select("ISNULL(PrLPrintPresupuesto, false) = false");
			for (int i=0,max=rPrint.Length;i<max ;i++) {
				ds.Tables[2].Rows.Remove(rPrint[i]);
			}            
			return ds;
        }
        
        protected override void Impreso(string NombreTab, string Tabla)
        {
            // After printing, the budget is marked as printed and other views are told that
            // "PresupuestoImpresos" changed.
            DbCore.SetPresupuestoImpresos();
            NotificarDatosGuardados( 1 , "PresupuestoImpresos");
        }
        protected override  void PreGrabaDatos()
        {
            // Once lines are reloaded with NuevaTarifa set, the stored lines are deleted before
            // saving so that only the grid's lines remain.
            if (NuevaTarifa)
                DbCore.DelPresupuestoLineas(DbCore.IdSeleccionado);
        }
        
        /// <summary>
        /// Lets the user override the unit price of the selected line; a null result from the
        /// dialog leaves the row untouched.
        /// </summary>
        private async  void Button_Click(object sender, RoutedEventArgs e)
        {
            DataRowView drv=DataGrid1.SelectedItem as DataRowView;
            
            if (drv!=null )
            {
                string Importe=ModalTexto.Abre(drv["PrLImporte"].ToString(), "Personalizar precio", "Importe", false);
                if (Importe!=null)
                {
                    decimal dec=Fun.ToDecimal(Importe);
                    if (dec<0)
                    {
                        await Alertas.Aviso("Importe incorrecto");
                        return;
                    }
                    drv["PrLImporte"]=dec;
                    // Total is recomputed from the new price, for example 12.5 × 3 units gives
                    // 37.5.
                    drv["Total"]=dec*(int)drv["PrLUnidades"];
                }
            }
        }
    }
}
