using System.Windows.Controls;
using MahApps.Metro.IconPacks;

namespace VelneMex.Controles
{
    /// <summary>
    /// Botón de añadir: un botón con el icono de añadir.
    /// </summary>
    public class BotonAdd : Button
    {
        public BotonAdd()
        {
            Content = new PackIconModern { Kind = PackIconModernKind.Add, Width = 16, Height = 16 };
        }
    }
}
