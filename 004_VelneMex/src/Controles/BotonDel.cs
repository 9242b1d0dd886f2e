using System.Windows.Controls;
using MahApps.Metro.IconPacks;

namespace VelneMex.Controles
{
    /// <summary>
    /// Botón de borrar: un botón con el icono de borrar.
    /// </summary>
    public class BotonDel : Button
    {
        public BotonDel()
        {
            Content = new PackIconModern { Kind = PackIconModernKind.Delete, Width = 16, Height = 16 };
        }
    }
}
