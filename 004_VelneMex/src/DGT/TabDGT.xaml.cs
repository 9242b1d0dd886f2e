/*
 * Builds the DGT tab with no photo and six pages, registered in order by caption and page type:
 * the three appointment lists, results, fees and the ranking.
 */
using VelneMex.Controles;

namespace VelneMex.DGT
{
    internal class TabDGT : BaseTab
    {
        public TabDGT()
        {
            ConFoto = false;
            Titulo = "DGT";
            AddBase("Citas Teórico", typeof(CitaTeorico), false);
            AddBase("Citas Destreza", typeof(CitaDestreza), false);
            AddBase("Citas Circulación", typeof(CitaCirculacion), false);
            AddBase("Resultados DGT", typeof(ResultadoDGT), false);
            AddBase("Tasas", typeof(Tasas), false);
            AddBase("Ranking convocados", typeof(Ranking), false);
        }
    }
}
