/*
 * Maintenance tab for rates, together with the two page classes it uses for follow-ups and
 * documents. DocTarifas and SegTarifas each set DocTabla to "Tarifas", tying those generic pages
 * to that table. TabTarifas registers seven pages, including the contract, options and price
 * lines, and passes the extra true argument on Contrato.
 */
using VelneMex.Controles;


namespace VelneMex.TablasMaestras
{
// TabTarifas
    class DocTarifas : VelneMex.Documentos.DetDocumentos
    {
        public DocTarifas()
        {
            DocTabla = "Tarifas";
        }
    }

    /// <summary>
    /// This has the same DocTabla value as DocTarifas, so a rate's follow-ups and its documents are
    /// keyed to the same table name.
    /// </summary>
    class SegTarifas : VelneMex.Documentos.BaseSeguimiento
    {
        public SegTarifas()
        {
            DocTabla = "Tarifas";
        }
    }

    class TabTarifas : BaseTab
    {
        public TabTarifas()
        {
            ConFoto = false;

            Titulo = "Tarifas";

            AddBase("Listado", typeof(BusTarifas));
            AddBase("Detalles", typeof(DetTarifas));
            AddBase("Contrato", typeof(DetTarifasContrato), true);
            AddBase("Opciones", typeof(DetTarifaOpciones));
            AddBase("Precios", typeof(DetTarifaLineas));
            AddBase("Seguimientos", typeof(SegTarifas));
            AddBase("Documentos", typeof(DocTarifas));
        }
    }
}
