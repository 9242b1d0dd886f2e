/*
 * Hosts several pages in one tab control and builds each page's content from its registered type
 * only when its tab is selected. AddBase pairs each entry in the private Items list with a TabItem
 * at the same index, inserting a blank placeholder first, so tab indexes and list indexes match. A
 * selection change calls ContenidoTab, which creates a fresh instance for the new tab.
 * Items_CurrentChanging stops the user leaving a tab whose BaseTab content fails EsTodoValido, and
 * the SelectionChanged handler uses FuerzaTab to put the old tab back.
 */
using DevComponents.WPF.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Controles {

  public partial class BaseMasterTab : Base {

    public static bool NecesitaActualizacionBusqueda = false;
    public int TabInicial = 0;

    /// <summary>
    /// Kept in step with TabControl1.Items index for index; entry 0 is the empty placeholder added
    /// by AddBase.
    /// </summary>
    private readonly List<BaseTab.BaseTabItem> Items = new List<BaseTab.BaseTabItem>();
    /// <summary>
    /// Starts at -1 so the first real selection always loads content.
    /// </summary>
    private int LastTabIndex = -1;
    private int _TabWidth = 200;
    protected bool ConVacio = true;
    private Base mBaseActual;
    /// <summary>
    /// -1 means no tab has to be restored; any other value is the index that the selection handler
    /// forces back.
    /// </summary>
    private int FuerzaTab = -1;

    public BaseMasterTab() {
      InitializeComponent();
      ((ItemCollection) this.TabControl1.Items).CurrentChanging += Items_CurrentChanging;
    }

    public override void Dispose() {
      if (mBaseActual != null) {
        mBaseActual = null;
      }
    }

    protected void Clear() {
      Items.Clear();
      TabControl1.Items.Clear();
    }

    public string Titulo {
      get { return LabelTitulo.Text; }
      set { LabelTitulo.Text = value; }
    }

    protected int TabWidth {
      get { return _TabWidth; }
      set { _TabWidth = value; }
    }

    protected void AddBase(string Nombre, Type Tipo, bool ConScroll = true) {
      AddBase(new BaseTab.BaseTabItem(Nombre, Tipo, ConScroll));
    }

    protected void AddBase(BaseTab.BaseTabItem BaseItem) {
      TabItem ti;

      // The first call adds the header-less placeholder tab, whose top padding depends on
      // ConVacio.
      if (TabControl1.Items.Count == 0) {
        Items.Add(new BaseTab.BaseTabItem());
        ti = new TabItem() { Header = "", Width = _TabWidth };
        if (ConVacio) {
          ti.Padding = new Thickness(5, 99, 5, 0);
        } else {
          ti.Padding = new Thickness(5, 53, 5, 0);
        }

        TabControl1.Items.Add(ti);
      }

      Items.Add(BaseItem);
      ti = new TabItem() { Header = BaseItem.Nombre, Width = _TabWidth };

      TabControl1.Items.Add(ti);
    }

    public virtual bool EsTodoValido() {
      return mBaseActual == null || !(mBaseActual is BaseTab) || ((BaseTab) mBaseActual).EsTodoValido();
    }

    private void Items_CurrentChanging(object sender, CurrentChangingEventArgs e) {
      if (mBaseActual != null && mBaseActual is BaseTab && !((BaseTab) mBaseActual).EsTodoValido()) {
        if (e.IsCancelable) {
          FuerzaTab = LastTabIndex;
          e.Cancel = true;
          return;
        }
        // When the change can't be cancelled, the old index is kept so the selection handler can
        // switch back to it.
        FuerzaTab = LastTabIndex;
      }
    }

    private void MetroAnimatedSingleRowTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      // Restores the tab recorded by Items_CurrentChanging and clears the request, then carries on
      // with the checks below.
      if (FuerzaTab >= 0) {
        TabControl1.SelectedIndex = FuerzaTab;
        FuerzaTab = -1;
        e.Handled = true;
      }

      if (e.AddedItems.Count == 0) {
        return;
      }

      // Exact type and source checks skip selection events bubbling up from controls nested inside
      // the page content.
      if (e.AddedItems[0].GetType() != typeof(TabItem)) {
        return;
      }

      if (!(e.Source is TabControl)) {
        return;
      }

      var src = (TabControl) sender;
      // Reselecting the current index does not rebuild the page, so its state is kept.
      if (LastTabIndex == src.SelectedIndex) {
        return;
      }

      LastTabIndex = src.SelectedIndex;

      ContenidoTab();
    }

    /// <summary>
    /// Needs a public parameterless constructor; if there is none or it throws, null is returned
    /// and the tab is left empty.
    /// </summary>
    private object GetNewObject(Type t) {
      try {
        return t.GetConstructor(new Type[] { }).Invoke(new Object[] { });
      } catch {
        return null;
      }
    }

    private void ContenidoTab() {
      // Every change of tab creates a new page, so data typed into the previous page is not kept.
      NombreTab = Items[TabControl1.SelectedIndex].NombreOriginal;
      var currentTab = (TabItem) TabControl1.Items[TabControl1.SelectedIndex];
      mBaseActual = (Base) GetNewObject(Items[TabControl1.SelectedIndex].Tipo);
      currentTab.Content = mBaseActual;
    }

    private void Tile_Click(object sender, RoutedEventArgs e) {
      MainWindow.Current.BackNavegacion(false);
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e) {
      // The default of 0 selects the placeholder tab.
      TabControl1.SelectedIndex = TabInicial;
    }

    /// <summary>
    /// Returns -1 for an unknown name; otherwise the result is also the tab index.
    /// </summary>
    protected int GetnTab(string nombreTab) {
      return Items.FindIndex(item => item.NombreOriginal.Equals(nombreTab, StringComparison.OrdinalIgnoreCase));
    }

    public void CambiarTab(string nombreTab) {
      int index = Items.FindIndex(item => item.NombreOriginal.Equals(nombreTab, StringComparison.OrdinalIgnoreCase));

      if (index >= 0 && index < TabControl1.Items.Count) {
        // The selection is queued on the dispatcher, so it runs after the current work; an unknown
        // name navigates back instead.
        this.Dispatcher?.BeginInvoke(new Action(() => {
          TabControl1.SelectedIndex = index;
        }));
      } else {
        MainWindow.Current.BackNavegacion(false);
      }
    }
  }

}
