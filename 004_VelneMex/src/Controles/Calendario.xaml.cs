/*
 * Modal date picker: Abre shows a Calendario inside a BaseModal and returns the chosen date on
 * acceptance or null otherwise.
 */
using System;
using System.Windows;

namespace VelneMex.Controles {

  public partial class Calendario : BaseControlModal {

    private bool IsDisplayDateStart;

    public Calendario() {
      InitializeComponent();
      Loaded += Calendario_Loaded;
    }

    private void Calendario_Loaded(object sender, RoutedEventArgs e) {
      // This limits the range from the initial date to now and depends on Fecha being set before
      // Loaded, which Abre does.
      if (IsDisplayDateStart) {
        mCalendar.DisplayDateStart = mCalendar.SelectedDate.Value;
        mCalendar.DisplayDateEnd = Ahora.Now;
      }
    }

    public static DateTime? Abre(DateTime Fecha, bool IsDisplayDateStart = false) {
      var t = new Calendario() { Fecha = Fecha, IsDisplayDateStart = IsDisplayDateStart };
      var m = new Controles.BaseModal();
      bool? res = m.Abre("Sel. fecha", t, IconoAceptar: MahApps.Metro.IconPacks.PackIconMaterialKind.CheckBold);

      if (res != true) {
        return null;
      }
      return t.Fecha;
    }

    public DateTime Fecha {
      // Reading this with no date selected throws, because Value is taken directly.
      get { return mCalendar.SelectedDate.Value; }
      set { mCalendar.SelectedDate = value; }
    }
  }

}
