/*
 * Binds a combo box of tasas to the CampoTasId column of a DataRowView data context, fills it from
 * the database through Base.DbCore and records when a tasa has been printed. Inicia(bool) loads
 * the list for TaTCode and can preselect a row, while Inicia(Guid) loads one tasa only. AddTable
 * puts that tasa's data into a report DataSet, and ImpresoCorrecto confirms the print and marks
 * the tasa as used.
 */
using System;
using System.Data;
using System.Windows.Controls;
using System.Windows.Data;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace VelneMex.Controles {
class ComboTasa:ComboBox {
        #region Propiedades

        public string TaTCode { get; set; } = string.Empty;


        public string CampoTasId { get; set; } = "TasId";

        #endregion

        #region Constructor
        public ComboTasa() {
            // The binding path is read here, so it uses the value CampoTasId holds at
            // construction. Setting CampoTasId later changes the column the other methods write,
            // but not this binding.
            Binding b = new Binding(CampoTasId);
            SetBinding(SelectedValueProperty, b);
        }
        #endregion

        #region Inicia
        public async System.Threading.Tasks.Task Inicia(bool AutoAsigna = true, bool SoloSecIdSel = true) {
            SetValue(TextBoxHelper.UseFloatingWatermarkProperty, true);
            SetValue(TextBoxHelper.WatermarkProperty, "Tasa (" + TaTCode + ")");
            ComboUtils.CargaCombo(this, await Base.DbCore.getComboTasa(TaTCode, true, SoloSecIdSel));
            // Preselection takes the "Value" of the item at index 1, the second row, so it needs
            // at least two items. If the data context is not set yet, the write is tried once more
            // through Base.LanzaEnOtroHilo with a 500 delay, and is skipped if the context is
            // still null.
            if (AutoAsigna && Items.Count >= 2) {
                if (_DataContext != null) {
                    _DataContext[CampoTasId] = ((DataView)ItemsSource)[1]["Value"];
                } else {
                    Base.LanzaEnOtroHilo(500, (b, c) => {
                        if (_DataContext != null) {
                            _DataContext[CampoTasId] = ((DataView)ItemsSource)[1]["Value"];
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Direct cast of DataContext: it is null when no context is set and throws if the context
        /// is another type.
        /// </summary>
        private DataRowView _DataContext => (DataRowView)DataContext;

        public async System.Threading.Tasks.Task Inicia(System.Guid TasId) {
            SetValue(TextBoxHelper.UseFloatingWatermarkProperty, true);
            SetValue(TextBoxHelper.WatermarkProperty, "Tasa (" + TaTCode + ")");
            // A non-empty TasId is written into the row. Guid.Empty instead means the id is read
            // from the row, which must then hold a Guid. Either way only that one tasa is loaded.
            if (TasId != Guid.Empty) {
                _DataContext[CampoTasId] = TasId;
            } else {
                TasId = (Guid)_DataContext[CampoTasId];
            }
            ComboUtils.CargaCombo(this, await Base.DbCore.getComboTasaSoloUna(TasId));
        }
        #endregion

        #region AddTable
        public void AddTable(DataSet ds) {
            // Any earlier "Tasas" table is removed first so the DataSet holds only one table of
            // that name.
            if (ds.Tables.Contains("Tasas")) {
                ds.Tables.Remove("Tasas");
            }
            // With no context, or a null or DBNull id, the table is queried with Guid.Empty.
            DataTable Dt = Base.DbCore.getTableNoAsync("Tasas", _DataContext == null || _DataContext[CampoTasId] == null || _DataContext[CampoTasId] == DBNull.Value ? Guid.Empty : (Guid)_DataContext[CampoTasId]);
            // An empty result gets one blank row so the report still has a row to bind to.
            if (Dt.Rows.Count == 0) {
                Dt.Rows.Add(Dt.NewRow());
            }
            ds.Tables.Add(Dt);
        }
        #endregion

        public async System.Threading.Tasks.Task<bool> ImpresoCorrecto(string NombreReporte) {
            // With no tasa selected there is nothing to mark, so the print counts as correct.
            if (_DataContext == null || _DataContext[CampoTasId] == null || _DataContext[CampoTasId] == DBNull.Value) {
                return true;
            }
            // Affirmative means the user wants to reprint, so false is returned and no use is
            // recorded.
            if (await Base.Alertas.Pregunta("Comprueba que la impresión ha sido correcta. No podrá volver a imprimir esta Tasa ¿Desea volver a imprimir?") == MessageDialogResult.Affirmative) {
                return false;
            }
            string[] Nombres = { "vistaClientes", "vistaSecciones", "vistaUsuarios", "vistaVehiculos" };
            string[] Campos = { "_CliIdentificador", "_SecIdentificador", "_UsuIdentificador", "_VehNombre" };
            // The first of the four views that has a row for Base.DbCore.IdSeleccionado adds its
            // paired field on a new line of NombreReporte. For example, a match in vistaSecciones
            // appends _SecIdentificador and the loop stops.
            for (int i = 0; i < Nombres.Length; i++) {
                DataTable Dt = Base.DbCore.getTableNoAsync(Nombres[i], Base.DbCore.IdSeleccionado);
                if (Dt != null && Dt.Rows.Count > 0) {
                    NombreReporte += Environment.NewLine + Dt.Rows[0][Campos[i]]?.ToString();
                    break;
                }
            }
            // The use is stored with the current time, the selected user and the extended report
            // name.
            Base.DbCore.SetUsoTasa((Guid)_DataContext[CampoTasId], Ahora.Now, Base.DbCore.UsuIdSeleccionada, NombreReporte);
            return true;
        }
    }
}
