/*
 * Lists the students that share the current student's DNI/NIE and lets the user flip each one's
 * CliMultiAlu flag by clicking it. The list loads asynchronously. When loading completes, one row
 * or fewer shows a message and hides the list. Otherwise the table becomes dsBase and CalculaHash
 * runs.
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Alumnos
{
    public partial class MultiAlu : BaseDetalle
    {
        public MultiAlu()
        {
            InitializeComponent();
            this.Tabla = "Clientes";
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
        }

        protected override async Task CargaDatos()
        {
            ComboUtils.CargaItemsSourceAsync(ListMulti, DbCore.GetMultiAlu(), (object s, EventArgs ea) =>
            {
                this.dsBase = new DataSet();
                DataTable dt = ((DataView)ListMulti.ItemsSource).Table;
                if (dt.Rows.Count <= 1)
                {
                    LabelFicha.Content = Traduce("No hay más alumnos con este mismo DNI/NIE");
                    ListMulti.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.dsBase.Tables.Add(dt);
                    this.CalculaHash(false);
                }
            });
        }

        private void ListMulti_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selection is cleared after every click, so the same item can be clicked again to
            // toggle it back. That clearing raises this event with no added items, which this
            // check skips.
            if (e.AddedItems.Count > 0)
            {
                DataRowView d = (DataRowView)(e.AddedItems[0]);
                d["CliMultiAlu"] = !(bool)d["CliMultiAlu"];
            }
            ((ListBox)sender).SelectedItem = null;
        }
    }
}
