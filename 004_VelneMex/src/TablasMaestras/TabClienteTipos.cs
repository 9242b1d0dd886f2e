/*
 * Maintenance tab for student types, with ConFoto off. It registers six named pages, each backed
 * by its own control type, covering the listing, details, permitted rates, contract variables,
 * follow-ups and documents.
 */
using System.Windows;
using System.Windows.Controls;

using VelneMex.Controles;


namespace VelneMex.TablasMaestras
{
    class TabClienteTipos : BaseTab
    {
        public TabClienteTipos()
        {
            ConFoto = false;

            Titulo = "Tipo de alumnos";

            AddBase("Listado", typeof(BusClienteTipos));
            AddBase("Detalles", typeof(DetClienteTipos),true);
            AddBase("Tarifas permitidas", typeof(DetClienteTipoTarifas));
            AddBase("Variables contrato", typeof(DetClienteTiposContrato));
            AddBase("Seguimientos", typeof(SegClienteTipos));
            AddBase("Documentos", typeof(DocClienteTipos));
        }
    }
}
