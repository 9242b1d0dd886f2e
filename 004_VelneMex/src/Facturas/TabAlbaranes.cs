/*
 * The subtab with listing and detail views. It clears the remembered AntFecha, AntDirId and
 * AntFPaId, picks Recibo when EsIngresos is true and Albaran otherwise, and uses that name as its
 * title.
 */
using VelneMex.Controles;
using System;

namespace VelneMex.Facturas
{
    internal class TabAlbaranes : BaseTab
    {
        public TabAlbaranes()
        {
            TabFacturas.AntFecha = DateTime.MinValue;
            TabFacturas.AntDirId = Guid.Empty;
            TabFacturas.AntFPaId = Guid.Empty;
            if (TabFacturas.EsIngresos)
            {
                TabFacturas.TipoFactura = TabFacturas.TiposFacturas.Recibo;
            }
            else
            {
                TabFacturas.TipoFactura = TabFacturas.TiposFacturas.Albaran;
            }
            base.Titulo = TabFacturas.TipoFactura.ToString();
            base.ConFoto = false;
            AddBase("Listado", typeof(BusFacturas));
            AddBase("Detalles", typeof(DetFacturas));
        }
    }
}
