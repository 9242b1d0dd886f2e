/*
 * Tab container titled "Jefaturas" with ConFoto off. It registers BusJefaturas, DetJefaturas,
 * SegJefaturas and DocJefaturas under their labels, and the last three all point at the Jefaturas
 * table.
 */
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    class TabJefaturas : BaseTab
    {
        public TabJefaturas()
        {
            ConFoto = false;
            Titulo = "Jefaturas";
            AddBase("Listado", typeof(BusJefaturas));
            AddBase("Detalles", typeof(DetJefaturas));
            AddBase("Seguimientos", typeof(SegJefaturas));
            AddBase("Documentos", typeof(DocJefaturas));
        }
    }
}
