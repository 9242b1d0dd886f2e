/*
 * Provides a read-only, full-row DataGrid that sizes its columns from the TipoCampo attached to
 * each one. On Loaded, and through Base.LanzaEnOtroHilo with 200 after a width change,
 * AplicaTipoCampos translates the headers once. It gives fixed-type columns their own width and
 * shares the remaining width among the other columns in proportion to their TipoCampo numbers.
 * Date, date-time and amount columns also get a default string format when their binding has none.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using Dal;
using VelneMex;
using System.Windows;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
namespace VelneMex.Controles
{
    public class GDataGrid : DataGrid
    {
        /// <summary>
        /// Guards GDataGrid_SizeChanged against re-entry while it schedules a resize;
        /// _previousWidth lets it ignore events where the width did not change.
        /// </summary>
        private bool _isHandlingSizeChanged;
        private double _previousWidth;
        /// <summary>
        /// Set on the first AplicaTipoCampos call so headers pass through Base.Traductor only once
        /// per grid; later calls would otherwise translate text that is already translated.
        /// </summary>
        private bool YaTraducido = false;
        /// <summary>
        /// TipoCampo values whose number is used as an exact, non-resizable width; every other
        /// value is a weight for sharing out the leftover width.
        /// </summary>
        private static readonly HashSet<TipoCampos> FixedSizeCampos = new HashSet<TipoCampos>
        {
            TipoCampos.Hora,
            TipoCampos.Fecha,
            TipoCampos.FechaHora,
            TipoCampos.Icono,
            TipoCampos.IconoDbl,
            TipoCampos.IconoTriple,
            TipoCampos.Abreviatura,
            TipoCampos.Rating
        };
        /// <summary>
        /// Pixels subtracted from ActualWidth before the leftover width is shared out.
        /// </summary>
        public int MargenScroll = 20;
        public GDataGrid() 
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            AutoGenerateColumns = false;
            SelectionUnit = DataGridSelectionUnit.FullRow;
            GridLinesVisibility = DataGridGridLinesVisibility.Vertical;
            IsReadOnly = true;
            ColumnWidth = DataGridLength.SizeToHeader;
            // Searches the visual tree for the first ScrollViewer and, if one is found, allows
            // touch panning in both directions.
            ScrollViewer scrollViewer = GetScrollbar(this);
            if (scrollViewer != null)
                scrollViewer.PanningMode = PanningMode.Both;
            MultiSeleccion = false;
            // The screens hand the rows over as DataContext (AsignarDataGrid); a grid whose XAML sets
            // no ItemsSource shows them through this default binding.
            SetBinding(ItemsSourceProperty, new System.Windows.Data.Binding());

            Loaded += GDataGrid_Loaded;
            SizeChanged += GDataGrid_SizeChanged;
        }
        void GDataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            AplicaTipoCampos();
        }
        /// <summary>Las columnas de la rejilla, para declararlas en XAML como GDataGrid.ColumnstGD.</summary>
        public System.Collections.ObjectModel.ObservableCollection<DataGridColumn> ColumnstGD => Columns;
        public bool MultiSeleccion { get { return CanSelectMultipleItems;} set { CanSelectMultipleItems = value;} }
        private void GDataGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_isHandlingSizeChanged || Math.Abs(_previousWidth - ActualWidth) < Double.Epsilon)
                return;

            _isHandlingSizeChanged = true;
            _previousWidth = ActualWidth;

            try
            {
                // AplicaTipoCampos is not called directly but handed to Base.LanzaEnOtroHilo with
                // 200, and any exception from scheduling it is swallowed.
                Base.LanzaEnOtroHilo(200,(b,c)=>
                {
                    AplicaTipoCampos();
                });
            }
            catch
            {
            }
            finally
            {
                _isHandlingSizeChanged = false;
            }
        }

        /// <summary>
        /// Needs the columns to exist and the grid to have an ActualWidth, which is why it is
        /// hooked to Loaded and SizeChanged. Example: with ActualWidth 800, one fixed column of 100
        /// and variable columns of 100 and 200, the remaining width is 800 - 20 - 100 = 680. The
        /// weights sum to 300, so proporcion is about 2.27 and the variable widths come out as 226
        /// and 453 after truncation.
        /// </summary>
        public void AplicaTipoCampos() {
            if (!YaTraducido) { YaTraducido = true; foreach (var col in Columns) {col.Header = Base.Traductor.Traduce(col.Header);}}
            double remainingWidth = ActualWidth - MargenScroll;
            int totalNonFixedWidth = 0;

            foreach (DataGridColumn column in Columns)
            {
                // Hidden columns neither take width nor add weight in this pass.
                if (column.Visibility != Visibility.Visible) continue;

                TipoCampos tipoCampo = (TipoCampos)column.GetValue(DataGridColumnHelper.TipoCampoProperty);
                // The TipoCampo number is the floor width for every visible column, fixed or
                // variable.
                column.MinWidth = (int)tipoCampo;

                if (CamposTamanoFijo(tipoCampo))
                {
                    column.Width = (DataGridLength)(int)tipoCampo;
                    column.CanUserResize = false;
                    remainingWidth -= (int)tipoCampo;
                }
                else
                {
                    totalNonFixedWidth += (int)tipoCampo;
                    column.CanUserResize = true;
                }

                // The casts throw for columns that are not DataGridTextColumn; the empty catch
                // leaves such columns unformatted and moves on.
                try
                {
                    if (tipoCampo == TipoCampos.Fecha)
                    {
                        // A StringFormat already set in XAML is kept; only an empty or blank one
                        // gets the default.
                        if (string.IsNullOrWhiteSpace(((DataGridTextColumn)column).Binding.StringFormat))
                            ((DataGridTextColumn)column).Binding.StringFormat = "{0:dd/MM/yyyy}";
                    }
                    else if (tipoCampo == TipoCampos.FechaHora)
                    {
                        if (string.IsNullOrWhiteSpace(((DataGridTextColumn)column).Binding.StringFormat))
                            ((DataGridTextColumn)column).Binding.StringFormat = "{0:dd/MM/yyyy HH:mm}";
                    }
                    else if (tipoCampo == TipoCampos.Importe)
                    {
                        if (string.IsNullOrWhiteSpace(((DataGridTextColumn)column).Binding.StringFormat))
                            ((DataGridTextColumn)column).Binding.StringFormat = "{0:n}";
                    }
                }
                catch
                {
                }
            }

            // If no visible column has a variable size the total is zero, so there is nothing to
            // share and the variable widths are left as they are.
            if (totalNonFixedWidth == 0) return;
            double proporcion = remainingWidth / totalNonFixedWidth;
            foreach (DataGridColumn column in Columns)
            {
                // This pass checks all columns, not only visible ones, and resizes every non-fixed
                // one.
                TipoCampos tipoCampo = (TipoCampos)column.GetValue(DataGridColumnHelper.TipoCampoProperty);
                if (!CamposTamanoFijo(tipoCampo))
                {
                    column.Width = (DataGridLength)(int)(Convert.ToDouble(tipoCampo) * proporcion);
                }
            }
        }

        private bool CamposTamanoFijo(TipoCampos TipoCampo)
        {
            return FixedSizeCampos.Contains(TipoCampo); 
        }

        /// <summary>
        /// Depth-first: each child is checked and then its subtree before the next sibling; returns
        /// null when no ScrollViewer lies below dep.
        /// </summary>
        public static ScrollViewer GetScrollbar(DependencyObject dep)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(dep); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(dep, i);
                if (child is ScrollViewer)
                    return (ScrollViewer)child;

                ScrollViewer scrollViewer = GetScrollbar(child);
                if (scrollViewer != null)
                    return scrollViewer;
            }

            return null;
        }
     }

}
