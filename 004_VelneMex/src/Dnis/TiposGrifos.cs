using System.Windows.Forms;
using VelneMex.Controles;
using TorleLio;
using static VelneMex.Controles.Base;

namespace VelneMex.Dnis
{
    public enum TiposGrifos
    {
        Grifos4Esquinas,
        Grifos4EsquinasPeque,
        Grifos2EsquinasFicticios
    }
}
