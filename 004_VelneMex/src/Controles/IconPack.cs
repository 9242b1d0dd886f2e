using System;
using System.Windows.Controls;
using MahApps.Metro.IconPacks;

namespace VelneMex.Controles
{
    /// <summary>
    /// Icono Material por nombre con guiones ("calendar-sync" es CalendarSync); sin icono si el nombre no existe.
    /// </summary>
    public class IconPack : ContentControl
    {
        private string _Kind;
        public string Kind
        {
            get { return _Kind; }
            set
            {
                _Kind = value;
                Content = Enum.TryParse((value ?? "").Replace("-", ""), true, out PackIconMaterialKind mKind) ? new PackIconMaterial { Kind = mKind } : null;
            }
        }
    }
}
