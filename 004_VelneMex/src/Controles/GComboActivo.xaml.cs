/*
 * Combo box that offers translated inactive and active choices, with index 0 for inactive and 1
 * for active.
 */
using System.Windows.Controls;

namespace VelneMex.Controles {

  public partial class GComboActivo : GComboBox {

    public GComboActivo() {
      InitializeComponent();

      Items.Add(Base.Traductor.Traduce("No Activos"));
      Items.Add(Base.Traductor.Traduce("Activos"));
      SelectedIndex = 1; // Activo
    }
  }

}
