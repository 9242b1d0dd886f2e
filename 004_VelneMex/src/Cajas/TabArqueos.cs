/*
 * Builds the tab sets for the Arqueos screens: one with list, detail, follow-up and document
 * pages, and two with only a Movimientos page. The movement tabs store their settings in static
 * fields of Movimientos before registering it, so every instance shares them and the last
 * constructor run wins.
 */
using VelneMex.Controles;

namespace VelneMex.Cajas
{
    class TabArqueos : BaseTab
    {
        public TabArqueos()
        {
            ConFoto = false;
            Titulo = "Arqueos";

            AddBase("Listado", typeof(BusArqueos), false);
            AddBase("Detalles", typeof(DetArqueos), false);

            AddBase("Seguimientos", typeof(SegArqueos), false);
            AddBase("Documentos", typeof(DocArqueos), false);
        }
    }


    class TabMovArqueos : BaseTab
    {
        public TabMovArqueos(bool SoloNoArquedo, object SecId, object UsuId, System.Guid ArqId)
        {
            Movimientos.ArqId = ArqId;
            Movimientos.SoloNoArqueados = SoloNoArquedo;
            Movimientos.ArqueadoSecId = SecId;
            Movimientos.ArqueadoUsuId = UsuId;

            ConFoto = false;
            Titulo = "Arqueos";

            AddBase("Movimientos", typeof(Movimientos), false);
        }
    }

    class TabMovimientos : BaseTab
    {
        public TabMovimientos()
        {
            // Clears only the arqueo filter; ArqueadoSecId and ArqueadoUsuId keep whatever an
            // earlier TabMovArqueos stored.
            Movimientos.ArqId = System.Guid.Empty;
            Movimientos.SoloNoArqueados = false;

            ConFoto = false;
            Titulo = "Caja";

            AddBase("Movimientos", typeof(Movimientos), false);
        }
    }
}
