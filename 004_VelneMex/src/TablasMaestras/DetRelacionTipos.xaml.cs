using static TorleLio.BaseWS;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Threading.Tasks;

namespace VelneMex.TablasMaestras
{
    public partial class DetRelacionTipos : BaseDetalle
    {
        public DetRelacionTipos()
          {
                 InitializeComponent();

                Tabla = "RelacionTipos";
            

                PanelCampos = MainPanel;
        }


        protected override async Task OnLoaded()
        {

            // Set before base loading so the title shows the permit type from the list screen.
            TituloSel1.Nombre= Traduce("Tipo de permiso: ") + BusRelacionTipos.PTiNombre;

            await base.OnLoaded();

            // For type 1, entries tied to a rule (ReTReRCode of 1 or more) are locked; a null code
            // leaves them editable.
            if(BusRelacionTipos.PTiCode == 1 && DrBase["ReTReRCode"] != DBNull.Value && (int)DrBase["ReTReRCode"] >= 1)
            {
                Radio1.IsEnabled = false;
                Radio2.IsEnabled = false;
                ComboReglas.IsEnabled = false;
                CheckBoxVehiculo.IsEnabled = false;
                TextBoxDir.IsEnabled = false;
                TextBoxDirAux.IsEnabled = false;
                CheckBoxActivo.IsEnabled = false;
            }
            // The rule combo is always locked for type 1, rule or not.
            if(BusRelacionTipos.PTiCode == 1)
            {
                ComboReglas.IsEnabled = false;

            }


        }

        protected override async Task<bool> NuevosDatos()
        {
            if (!await base.NuevosDatos())
                return false;
            
            DrBase["ReTPTiCode"] = BusRelacionTipos.PTiCode;

            // Adds a default "Normal" group with order 1 for the new type, keyed to
            // IdSeleccionado, and attaches the table to dsBase.
            var dt = await DbCore.getDetRelacionGrupos(DbCore.IdSeleccionado);
            DataRow dr = dt.NewRow();
            dr["ReGId"] = Guid.NewGuid();
            dr["ReGReTId"] = DbCore.IdSeleccionado;
            dr["ReGNombre"] = "Normal";
            dr["ReGActivo"] = true;
            dr["ReGOrden"]  = 1;
            dt.Rows.Add(dr);
            dsBase.Tables.Add(dt);
            return true;
        }

        protected override async Task CargaCombos()
        {
            // Rule options depend on the current permit type.
            ComboUtils.CargaComboAsync(ComboReglas, DbCore.getComboRelacionReglas(BusRelacionTipos.PTiCode));

            ComboUtils.CargaComboAsync(ComboOrden ,DbCore.getComboRelacionOrden());
        }

        protected override bool GrabaDatos()
        {
            if(!base.GrabaDatos())
                return false;



            return true;
        }



   
    }
}
