/*
 * Runs a modal dialog that splits an exam: the user unchecks some of the exam's groupings
 * (professors or sections, depending on DepenPrf) and picks a new exam date. Abre fills the
 * fields, presets the date and shows the control through BaseModal. On load, the active groupings
 * are fetched and bound to ListBox1, and clicks toggle their Activo flags. Accepting validates the
 * selection and the date, searches for an exam already on that date, then passes the still-checked
 * rows to DbCore.DivExamen and notifies listeners.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using VelneMex.Controles;

namespace VelneMex.Relaciones
{
    /// <summary>
    ///     Interaction logic for DivExamen.xaml
    /// </summary>
    public partial class DivExamen : BaseControlModal
    {
        /// <summary>
        /// Exam id used to load the groupings and sent to DbCore.DivExamen.
        /// </summary>
        public Guid RelId;
        /// <summary>
        /// Passed to the overlap search in Aceptar_Click.
        /// </summary>
        public Guid RelReGId;
        /// <summary>
        /// True shows professors and false shows sections. It chooses both the groupings query and
        /// the list label, and Abre sets it before the control loads.
        /// </summary>
        private bool DepenPrf = true;
        /// <summary>
        /// Original end date; accepting is refused while the picked date equals it.
        /// </summary>
        private DateTime RelFechaFinOrig;
        /// <summary>
        /// Used as both bounds of the start range in the overlap search.
        /// </summary>
        private DateTime RelFechaIni;

        public DivExamen()
        {
            InitializeComponent();
            Loaded += DivExamen_Loaded;
        }

        public static bool Abre(Guid RelId, DateTime RelFechaIni, DateTime RelFechaFin, bool DepenPrf, Guid RelReGId)
        {
            var f = new DivExamen
            {
                RelId = RelId,
                DepenPrf = DepenPrf,
                RelFechaFinOrig = RelFechaFin,
                RelFechaIni = RelFechaIni,
                RelReGId = RelReGId
            };

            // Preset one day after the original end, so the default choice already passes the
            // "must differ" check in Aceptar_Click.
            f.RelFechaFin.SelectedDate = RelFechaFin.AddDays(1);

            if (!DepenPrf)
            {
                f.LabelList.Content = "Secciones";
            }
            else
            {
                f.LabelList.Content = "Profesores";
            }
            // Blocks until the modal closes; only a true result counts as accepted.
            return new BaseModal().Abre(
                       "Dividir examen",
                       f,
                       null,
                       "Aceptar",
                       "Cancelar",
                       MahApps.Metro.IconPacks.PackIconMaterialKind.Check,
                       MahApps.Metro.IconPacks.PackIconMaterialKind.Close,
                       false,
                       false) == true;
        }

        private async void DivExamen_Loaded(object sender, RoutedEventArgs e)
        {
            // Rows come back with an Activo flag. Inactive ones are removed, so the list shows
            // only the groupings currently active for this exam.
            var dtSec = await DbCore.GetRelacionAgrupaciones(DepenPrf, RelId);

            dtSec.TableName = "RelacionAgrupaciones";
            // Select returns a separate array, so removing from Rows in the loop does not disturb
            // it. Remove drops the rows entirely, so later Rows.Count counts only the groupings
            // that were active on load.
            var drs = dtSec.Select("Activo = false");
            for (var i = 0; i < drs.Length; i++)
            {
                dtSec.Rows.Remove(drs[i]);
            }
            ComboUtils.CargaItemsSource(ListBox1, dtSec);
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // The list's bound DataView gives back the table filled on load, now carrying the
            // user's Activo toggles.
            var dtAgrupaciones = ((DataView)ListBox1.ItemsSource).Table;

            var drAgrupacionesOn = dtAgrupaciones.Select("Activo = true");

            // If every row is still checked, nothing was set apart to split. Example: 3 rows with
            // 3 checked stops here, while 3 rows with 2 checked goes on.
            if (dtAgrupaciones.Rows.Count == drAgrupacionesOn.Length)
            {
                Alertas.Toast("Debe deseleccionar algún elemento para dividir", ToastTipos.Warning);
                return;
            }

            // A single grouping cannot be split. With one checked row the previous check already
            // fires, so this catches a lone unchecked row.
            if (dtAgrupaciones.Rows.Count <= 1)
            {
                Alertas.Toast("No es posible dividir este examen", ToastTipos.Warning);
                return;
            }

            if (RelFechaFin.SelectedDate == null)
            {
                Alertas.Toast("La fecha examen es obligatoria ", ToastTipos.Warning);
                return;
            }

            // The preset of end plus one day differs from the original, so this only trips when
            // the user picks the original date back.
            if (RelFechaFinOrig == RelFechaFin.SelectedDate)
            {
                Alertas.Toast("La fecha examen debe ser distinta a la original", ToastTipos.Warning);
                return;
            }

            //Comprobar solapamiento con exámenes convocados
            if (
                DbCore.BusRelacionesNoAsync(
                    BusRelaciones.PTiCode,
                    BusRelaciones.PTiCode == 1 ? (object) BusRelaciones.JptId : DBNull.Value,
                    DBNull.Value,
                    RelReGId,
                    RelFechaIni.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    RelFechaIni.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    RelFechaFin.SelectedDate.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    RelFechaFin.SelectedDate.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                    ).Rows.Count > 0
                )
            {
                // Reached when the synchronous search returns any row. It passes JptId only for
                // PTiCode 1, fixes the start range to RelFechaIni and the end range to the new
                // date, all as invariant dd/MM/yyyy strings; the dialog stays open.
                Alertas.Toast("Revise la fecha de presentación, existe examen en ese fecha", ToastTipos.Warning);
                return;
            }

            // With no row checked the split call is skipped, and the dialog still closes through
            // the base call below.
            if (drAgrupacionesOn.Length >= 1)
            {
                // SelectedDate is known non-null from the earlier check. A positive return
                // triggers the success toast and announces both named tables so open views can
                // reload.
                if (DbCore.DivExamen((DateTime) RelFechaFin.SelectedDate, RelId, drAgrupacionesOn, RelObs.Text, RelCodigo.Text) > 0)
                {
                    Alertas.Toast("Se ha dividido el examen correctamente");
                    NotificarDatosGuardados(1, new[] {"Relaciones", "RelacionAgrupaciones"});
                }
            }

            // Runs whether or not DivExamen reported changes, closing the dialog as accepted.
            base.Aceptar_Click(null, null);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Scans every row; as soon as one is still active, the uncheck stands.
            foreach (DataRow dr in ((DataView) ListBox1.ItemsSource).Table.Rows)
            {
                if ((bool) dr["Activo"])
                {
                    return;
                }
            }
            // No active row is left, so the box is re-checked to keep at least one grouping
            // selected.
            Alertas.Toast("No se puede desmarcar, es necesario marcar alguno");
            ((CheckBox) sender).IsChecked = true;
        }


        private void ListSecciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection is cleared at the end so clicking the same row again toggles it back. That
            // clearing raises this event again with no added items, and this guard makes the
            // second call do nothing.
            if (e.AddedItems.Count > 0)
            {
                var itemsource = (DataRowView) e.AddedItems[0];
                foreach (DataColumn dc in itemsource.DataView.Table.Columns)
                {
                    // Every column whose name ends in Activo is flipped, so clicking a row toggles
                    // it like its checkbox.
                    if (dc.ColumnName.EndsWith("Activo"))
                    {
                        itemsource[dc.Ordinal] = !((bool) itemsource[dc.Ordinal]);
                    }
                }
            }
            ((ListBox) sender).SelectedItem = null;
        }
    }
}
