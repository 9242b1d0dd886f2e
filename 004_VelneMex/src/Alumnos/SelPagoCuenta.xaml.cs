/*
 * Modal that lists the selected client's on-account payments, lets the user mark them by double
 * click and shows the sum of the marked amounts. Abre returns the whole table, including its Sel
 * column, when the modal is accepted and null otherwise, so callers filter on Sel themselves. The
 * Loaded handler loads the data and marks the last row when none is marked. Every toggle
 * recalculates the one-row total table.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelneMex.Alumnos {
    /// <summary>
    /// Lógica de interacción para SelPagoCuenta.xaml
    /// </summary>
    public partial class SelPagoCuenta:BaseControlModal {
        public DataTable dt;
        /// <summary>
        /// Clone of dt's schema holding a single row whose PagImporte is the sum over marked rows.
        /// </summary>
        public DataTable dtTotal;
        public SelPagoCuenta() {
            InitializeComponent();
            Loaded += SelPagoCuenta_Loaded;
        }
        public static new DataTable Abre() {
            SelPagoCuenta frm = new SelPagoCuenta();
            Controles.BaseModal mod = new Controles.BaseModal();

            if (mod.Abre("Dinero a cuenta", frm) == true) {
                return frm.dt;
            } else {
                return null;
            }
        }
        private async void SelPagoCuenta_Loaded(object sender, RoutedEventArgs e) {
            DataGrid2.IsReadOnly = false;
            DataGrid2.CanUserDeleteRows = false;
            DataGrid2.CanUserAddRows = false;
            DataGrid2.CanUserSortColumns = false;

            dt = await Controles.Base.DbCore.GetdtACuentaAsync(Controles.Base.DbCore.IdSeleccionado);
            // The Sel column is added here with default false, so loaded rows start unmarked and
            // the check below marks the last row whenever any rows exist.
            System.Data.DataColumn dc = new DataColumn("Sel", typeof(bool)) { DefaultValue = false };
            dt.Columns.Add(dc);
            dtTotal = dt.Clone();
            dtTotal.Rows.Add(dtTotal.NewRow());

            if (dt.Rows.Count > 0) {
                if (dt.Select("Sel=True").Length == 0) {
                    dt.Rows[dt.Rows.Count - 1]["Sel"] = true;
                }
            }

            DataGrid2.DataContext = dt.DefaultView;
            CalculaTotal();
            DataGridIr(DataGrid2);

        }

        private void CalculaTotal() {
            // Runs through LanzaEnOtroHilo and sums PagImporte over rows with Sel=True; marked
            // amounts of 50 and 25.5 give 75.5. The guard writes 0 when nothing is marked, because
            // Compute would return DBNull, which Convert.ToDecimal rejects.
            Controles.Base.LanzaEnOtroHilo((object nada, EventArgs arg) => {
                if (dt.Rows.Count > 0 && dt.Select("Sel=True").Length != 0) {
                    dtTotal.Rows[0]["PagImporte"] = Convert.ToDecimal(dt.Compute("SUM(PagImporte)", "Sel=True"));
                } else {
                    dtTotal.Rows[0]["PagImporte"] = 0;
                }
                DataGridTotal.DataContext = dtTotal.DefaultView;
            });
        }
        public override void Aceptar_Click(object sender, RoutedEventArgs e) {
            base.Aceptar_Click(null, null);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e) {
            base.Cancelar_Click(sender, e);
        }

        /// <summary>
        /// Flips the clicked row's Sel flag and recalculates the total right away.
        /// </summary>
        private void DataGrid2_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            DataRowView dr = DataGrid2.SelectedItem as DataRowView;
            if (dr != null) {
                dr["Sel"] = !(bool)dr["Sel"];
                CalculaTotal();
            }
        }
    }
}
