/*
 * Assembles the driving school tab as a BaseTab without a photo, holding five sub-tabs: list,
 * details, sections, users and SMS top-ups. MasterTabSuper adds it as one of its own sub-tabs.
 */
using VelneMex.Controles;
using VelneMex.TablasMaestras;

namespace VelneMex.Super
{
    class TabAutoescuelas : BaseTab
    {
        /// <summary>
        /// Returns true on every call, as MasterTabSuper's override does.
        /// </summary>
        public override bool SinControlPrivilegios()
        {
            return true;

        }
        public TabAutoescuelas()
        {
            this.ConFoto = false;
         
            Titulo = "Autoescuelas";
          
         
            AddBase("Listado", typeof(Super.BusAutoescuelas), false);
            AddBase("Detalles", typeof(Super.DetAutoescuelas), false);
            AddBase("Secciones", typeof(TabSecciones), false);
            AddBase("Usuarios", typeof(BusUsuarios), false);
            AddBase("Sms recargas", typeof(TabSms), false);
            // The top margin of -80 shifts the whole tab up by 80 device-independent units.
            this.Margin = new System.Windows.Thickness(0, -80, 0, 0);
        }
    }
}
