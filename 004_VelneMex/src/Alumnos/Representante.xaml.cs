/*
 * Edits a client's representative, whose address is entered in the embedded Direcciones1 control.
 * The record field CliRepresentanteDirId links the client to that address. A check box created in
 * CargaDatos controls this link: when ticked, the address panel is shown and the field points to
 * DirIdOriginal; when unticked, the field is cleared. Saving writes the address before the client
 * when the link is on, and removes the unused address row when it is off.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using AutoUpdaterDotNET;
using TorleLio;
using VelneMex.Controles;

namespace VelneMex.Alumnos
{
    public partial class Representante: BaseDetalle
    {
        CheckBox CheckRepresentante;
        Guid DirIdOriginal;
        
        public Representante()
        {
            // Required to initialize variables
            InitializeComponent();
            // The address control's panel is used as the field panel, so the base class works with
            // the address fields.
            PanelCampos = Direcciones1. MainPanel;
			Tabla = "Clientes";
        }
        
        protected async override Task OnLoaded()
        {
            bool Primera=PrimerLoaded;
            await base.OnLoaded();
        }
        
        private void CheckRepresentante_Click(object sender, RoutedEventArgs e)
        {
            Direcciones1.Visibility=CheckRepresentante.IsChecked.Value ?Visibility.Visible: Visibility.Hidden;
            // Unticking clears the link but keeps DirIdOriginal, so ticking again restores the
            // same address.
            DirId = CheckRepresentante.IsChecked.Value ? DirIdOriginal: Guid.Empty;
            Direcciones1.DirId= DirId ;
        }
        
        /// <summary>
        /// Maps DBNull in CliRepresentanteDirId to Guid.Empty and back.
        /// </summary>
        private Guid DirId 
        {
            get
            {
                return DrBase["CliRepresentanteDirId"] != DBNull.Value ? (Guid)DrBase["CliRepresentanteDirId"] : Guid.Empty;
            }
            set
            {
                DrBase["CliRepresentanteDirId"] = value == Guid.Empty ? DBNull.Value : (object)value;
            }
        }
        protected async override Task CargaDatos(){
            await base.CargaDatos();
            // A client with no representative gets a fresh Guid, so the address control has an id
            // to save a new address under.
            DirIdOriginal=DirId!=Guid.Empty? DirId :  Guid.NewGuid();
            CheckRepresentante=new CheckBox(){IsChecked=DirId != Guid.Empty};
            CheckRepresentante.Click+=CheckRepresentante_Click;
            CheckRepresentante.Content=Traduce("Este alumno tiene representante");
            Botonera1.AddChildren(CheckRepresentante);
            // Calling the handler once brings the panel visibility and the stored link into line
            // with the box's starting state.
            CheckRepresentante_Click(null,null);
        }
        protected async override Task<bool> NuevosDatos(){
            return await base.NuevosDatos();
        }
        
        protected async override Task CargaCombos(){
            
        }
        
        protected override bool GrabaDatos()
        {
            // Nothing is saved while the form is cancelled, disabled, not set up or still loading.
            if (Cancelado || !IsEnabled || dsBase == null || PanelCampos == null ||EnCargaDatos )
                return true;
            // DirId is empty here only when the box is unticked, because ticking always sets it to
            // DirIdOriginal.
            bool EsNuevaDireccion= DirId == Guid.Empty;

            if (CheckRepresentante.IsChecked.Value)
            {
                // Grabo dirección primero
                if ( !Direcciones1.EsTodoValido() ||  !Direcciones1.GrabaDireccion() || !base.GrabaDatos())
                    return false;
            }
            else
            {
                // Primero grabo el cliente y después la dirección
                if (!base.GrabaDatos())
                    return false;
            }
            
            // With no link, the address row under DirIdOriginal is deleted after the client is
            // saved.
            if (EsNuevaDireccion)
            {
                // Borro la dirección que no ha sido asignada
                DbCore.delRow("Direcciones", DirIdOriginal, "");
            }
            
            return true;
        }
        
        /// <summary>
        /// Checks the address only when the box is ticked, and passes before CargaDatos has created
        /// the box.
        /// </summary>
        public override bool EsTodoValido()
        {
            // Si hay que validar la mini dirección a mano.
            if (CheckRepresentante!=null )
            {
                if (CheckRepresentante.IsChecked.Value)
                    return base.EsTodoValido();
                else
                    return true;
            }
            return true;
        }

		/// <summary>
		/// For printing, builds a new DataSet from copies of the address control's tables and adds
		/// one column per combo in that control, holding the combo's displayed text in the first
		/// row of the first table; returns null when there is no representative.
		/// </summary>
		protected override System.Data.DataSet DsImprimir() {
			// Añadimos los comboboxes de la dirección por si necesita imprimir el nombre de la zona
			if (CheckRepresentante.IsChecked == true) {
				System.Data.DataSet ds = new System.Data.DataSet();
	            
				// Copiamos las tablas de la tabla de addresses
				foreach (System.Data.DataTable dt in Direcciones1.dsBase.Tables) {
					ds.Tables.Add (dt.Copy ());
				}
	            
				// Añadimos los Combos
				foreach (ComboBox combo in Base.FindVisualChildren <ComboBox>((DependencyObject)Direcciones1.Content)) {

					if (combo != null) {
						
						// Hay que sacar el texto del combobox porque no todos estan vinculados a una tabla.
						//Ej: TarifaOpcion
						System.Data.DataColumn dc = new System.Data.DataColumn (combo.Name);
						ds.Tables[0].Columns.Add (dc);
						ds.Tables [0].Rows [0] [dc] = combo.Text;
					}
				}
				return ds;
			} else
				return null;
		}
    }
}
