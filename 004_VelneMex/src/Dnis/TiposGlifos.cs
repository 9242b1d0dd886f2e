/*
 * Three glyph layout kinds, with default values zero, one and two.
 */
using System.Windows.Forms;
using VelneMex.Controles;
using TorleLio;
using static VelneMex.Controles.Base;

namespace VelneMex.Dnis
{
    public enum TiposGlifos
    {
        Glifos4Esquinas,
        Glifos4EsquinasPeque,
        Glifos2EsquinasFicticios
    }
}
