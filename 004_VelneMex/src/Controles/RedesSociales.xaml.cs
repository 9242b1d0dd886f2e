/*
 * Edits the social network rows of the DataTable behind the DataView that is used as DataContext.
 * ButtonAdd_Click adds rows with preset names and growing RedOrden, Valida trims the rows and
 * drops the empty ones before saving, ButtonDel_Click deletes in the database and then locally,
 * and the arrow buttons swap RedOrden between neighbouring rows.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Input;

namespace VelneMex.Controles {

  public partial class RedesSociales : Base {

    /// <summary>
    /// Left empty until the first add, which takes it from DbCore.IdSeleccionado.
    /// </summary>
    public Guid OriId = Guid.Empty;

    public RedesSociales() {
      InitializeComponent();
      Loaded += RedesSociales_Loaded;
      DataGrid1.IsReadOnly = false;
      DataGrid1.MargenScroll = 0;

      MouseLeave += new MouseEventHandler((b, c) => { DataGrid1.SelectedItem = null; });
    }

    private void RedesSociales_Loaded(object sender, RoutedEventArgs e) {
      DataGrid1.HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.None;
    }
    public void CuandoNuevo() {
      // A null sender adds two rows without moving focus or starting an edit.
      ButtonAdd_Click(null, null);
      ButtonAdd_Click(null, null);
    }

    public bool Valida(DataTable dt) {
      if (dt == null) {
        return true;
      }
      foreach (DataRow row in dt.Rows) {
        // Truncates the text to 15 and 200 characters.
        row["RedNombre"] = Fun.MaxLength(row["RedNombre"], 15);
        row["RedDireccion"] = Fun.MaxLength(row["RedDireccion"], 200);
      }
      // Eliminamos las filas que no se usaran porque no llenaron el texto
      var vv = dt.Select("RedDireccion = ''");
      // Select returns a separate array, so rows can be removed from the table while looping over
      // it.
      for (int i = 0; i < vv.Length; i++) {
        dt.Rows.Remove(vv[i]);
      }

      return true;
    }

    private void ButtonAdd_Click(object sender, RoutedEventArgs e) {
      if (OriId.Equals(Guid.Empty)) {
        OriId = DbCore.IdSeleccionado;
      }
      DataView dv = DataContext as DataView;

      if (dv != null) {
        string[] redes = { "Facebook", "YouTube", "Instagram", "TikTok", "Twitter", "LinkedIn", "Reddit" };
        DataTable dt = dv.Table;
        DataRow dr = dt.NewRow();
        dr["RedId"] = Guid.NewGuid();
        dr["RedClidId"] = OriId;
        // The name is chosen by the current row count: 0 rows gives Facebook, 2 gives Instagram,
        // and 7 or more fall back to Facebook.
        dr["RedNombre"] = dt.Rows.Count >= redes.Length ? redes[0] : redes[dt.Rows.Count];
        dr["RedDireccion"] = String.Empty;
        try {
          // The new order is the last row's order plus one; with no rows the index -1 throws and
          // the catch sets 1.
          dr["RedOrden"] = (int) dt.Rows[dt.Rows.Count - 1]["RedOrden"] + 1;
        } catch {
          dr["RedOrden"] = 1;
        }

        dt.Rows.Add(dr);
        // Only a real click focuses the grid and starts editing column 1 of the new row.
        if (sender != null) {
          DataGrid1.Focus();
          DataGrid1.SelectedIndex = dt.Rows.Count - 1;
          DataGrid1.CurrentCell = new System.Windows.Controls.DataGridCellInfo(DataGrid1.Items[DataGrid1.SelectedIndex], DataGrid1.Columns[1]);
          DataGrid1.BeginEdit();
        }
      }
    }


    private async void ButtonDel_Click(object sender, RoutedEventArgs e) {
      DataGrid1.Focus();
      DataRowView drv = DataGrid1.SelectedItem as DataRowView;
      if (drv != null) {
        DataTable dt = ((DataView) DataContext).Table;

        if (dt.Rows.Count == 0) {
          return;
        }

        // Column 0 of the row is read as the RedId Guid.
        var RedId = (Guid) drv[0];

        // The row is deleted in the database and the result is reported before the local row is
        // removed.
        NotificarDatosGuardados(await DbCore.delRedesSociales(RedId), "RedesSociales");

        // ------ Borramos el registro seleccionado -------
        var vv = dt.Select(String.Format("RedId = '{0}'", RedId));
        if (vv.Length != 0) {
          dt.Rows.Remove(vv[0]);
        }
      }
    }

    private void ButtonArriba_Click(object sender, RoutedEventArgs e) {
      DataRowView drv = DataGrid1.SelectedItem as DataRowView;
      if (drv != null) {
        var d = (DataView) DataContext;
        if (d.Table.Rows.Count == 0) {
          return;
        }
        DataGrid1.Focus();
        try {
          // Swaps RedOrden with the previous row in the view, so orders 3 and 2 become 2 and 3; on
          // the first row index -1 throws and is ignored.
          var Anterior = d[DataGrid1.SelectedIndex - 1];
          var Orden = (int) drv["RedOrden"];
          drv["RedOrden"] = Anterior["RedOrden"];
          Anterior["RedOrden"] = Orden;
        } catch {
          // Sin errores
        }
      }
    }

    private void ButtonAbajo_Click(object sender, RoutedEventArgs e) {
      DataRowView drv = DataGrid1.SelectedItem as DataRowView;
      if (drv != null) {
        var d = (DataView) DataContext;
        if (d.Table.Rows.Count == 0) {
          return;
        }
        DataGrid1.Focus();
        try {
          // Same swap with the next row; on the last row the index is out of range and the
          // exception is ignored.
          var Anterior = d[DataGrid1.SelectedIndex + 1];
          var Orden = (int) drv["RedOrden"];
          drv["RedOrden"] = Anterior["RedOrden"];
          Anterior["RedOrden"] = Orden;
        } catch {
          // Sin errores
        }
      }
    }
  }

}
