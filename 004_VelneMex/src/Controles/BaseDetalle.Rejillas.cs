using System.Windows.Controls;

namespace VelneMex.Controles;

public partial class BaseDetalle
{
    /// <summary>Al terminar de editar una celda se confirma la fila, para que sus cálculos se apliquen ya.</summary>
    protected void HandleDataGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction == DataGridEditAction.Commit && sender is DataGrid Grid && !Grid.IsReadOnly)
        {
            Grid.CellEditEnding -= HandleDataGridCellEditEnding;
            Grid.CommitEdit(DataGridEditingUnit.Row, true);
            Grid.CellEditEnding += HandleDataGridCellEditEnding;
        }
    }

    /// <summary>En una rejilla de solo lectura no se deja fila seleccionada.</summary>
    protected void DataGridSinSeleccion_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is DataGrid Grid && Grid.SelectedItem != null) Grid.UnselectAll();
    }
}
