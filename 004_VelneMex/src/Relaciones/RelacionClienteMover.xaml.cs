/*
 * Runs a modal dialog that moves one client entry (ReCId) to a grouping of another exam. On load,
 * CargaFechas fills ListBoxFechas with upcoming exams and picks a starting row. Each selection
 * change calls CargaCabeceras, which loads that exam's groupings into DataGridPrfSec and
 * preselects one. Abre must set the public fields first, since the load and selection steps read
 * them. Accepting runs Grabar, which assigns the grid's selected grouping to the client entry and
 * notifies listeners of RelacionClientes.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using VelneMex.Controles;

namespace VelneMex.Relaciones
{
    /// <summary>
    ///     Interaction logic for RelacionClienteMover.xaml
    /// </summary>
    public partial class RelacionClienteMover : BaseControlModal
    {
        /// <summary>
        /// Exam the client entry currently belongs to; used to preselect it in the list and to
        /// decide when IndexPrfSec applies.
        /// </summary>
        public Guid RelId;
        public Guid JptId;
        public Guid ReTId;
        /// <summary>
        /// Client entry that Grabar reassigns.
        /// </summary>
        public Guid ReCId;
        /// <summary>
        /// In section mode, grid rows whose OrigenId differs from this are dropped.
        /// </summary>
        public Guid ReAPrfSec;
        public int PTiCode;
        /// <summary>
        /// Grid row restored when the original exam is shown in professor mode.
        /// </summary>
        public int IndexPrfSec;
        /// <summary>
        /// True means professor groupings and false means sections; it changes both the preselected
        /// exam and the grid filter.
        /// </summary>
        private bool DepenPrf;

        public RelacionClienteMover()
        {
            InitializeComponent();
            Loaded += RelacionClienteMover_Loaded;
            // Each new selection reloads the grid for that exam; setting SelectedIndex in
            // CargaFechas also goes through here.
            ListBoxFechas.SelectionChanged += ListBoxFechas_SelectionChanged;
        }

        private void RelacionClienteMover_Loaded(object sender, RoutedEventArgs e)
        {
            CargaFechas();
        }

        private void ListBoxFechas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection change that adds nothing, such as clearing the list, leaves the grid as
            // it is.
            if (e.AddedItems.Count == 0)
            {
                return;
            }
            var drv = (DataRowView) e.AddedItems[0];
            CargaCabeceras((Guid) drv["RelId"]);
        }

        //Carga combo contenido
        private async void CargaFechas()
        {
            // Only exams from today onward are offered (the traffic office filters only PTiCode 1, as
            // on the exam lists screen). When there are none, the list is emptied and the right-hand
            // grid stays unloaded.
            var dt = await DbCore.BusRelaciones(PTiCode, PTiCode == 1 ? (object)JptId : null, ReTId, null, Ahora.Today.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), null);

            if (dt.Rows.Count == 0)
            {
                ListBoxFechas.ItemsSource = null;
                return;
            }

            // Text columns for display; the DateTime columns stay untouched.
            dt.Columns.Add("sRelFechaIni");
            dt.Columns.Add("sRelFechaFin");
            for (var i = 0; i < dt.Rows.Count; i++)
            {
                if (dt.Rows[i]["RelFechaIni"] != DBNull.Value)
                {
                    // "{0:d }" is a custom format because of its trailing space, so it yields the
                    // day number without a leading zero rather than the short date. The text is
                    // weekday, day, "de" and month name in the current culture. A null date leaves
                    // its text column empty.
                    dt.Rows[i]["sRelFechaIni"] = string.Format(
                        "{0:dddd}, {0:d }de {0:MMMM}", dt.Rows[i]["RelFechaIni"]);
                }
                if (dt.Rows[i]["RelFechaFin"] != DBNull.Value)
                {
                    dt.Rows[i]["sRelFechaFin"] = string.Format(
                        "{0:dddd}, {0:d }de {0:MMMM}", dt.Rows[i]["RelFechaFin"]);
                }
            }

            ComboUtils.CargaItemsSource(ListBoxFechas, dt);
            // Professor mode looks for the client's current exam; if it is not among the upcoming
            // ones, nothing is selected and the grid stays unloaded. Section mode always starts on
            // the first exam.
            if (DepenPrf)
            {
                for (var i = 0; i < dt.Rows.Count; i++)
                {
                    //Si el examen es el mismo, coloca el cursor en él
                    if ((Guid) dt.Rows[i]["RelId"] == RelId)
                    {
                        ListBoxFechas.SelectedIndex = i;
                        break;
                    }
                }
            }
            else
            {
                ListBoxFechas.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The parameter hides the field of the same name; this.RelId still refers to the client's
        /// current exam.
        /// </summary>
        private async void CargaCabeceras(Guid RelId)
        {
            Wait(DataGridPrfSec);

            var dtPrfSec = await DbCore.GetRelacionAgrupacionesRelacion(DepenPrf, RelId);
            if (!DepenPrf)
            {
                foreach (DataRow drPrfSec in dtPrfSec.Rows)
                {
                    if ((Guid) drPrfSec["OrigenId"] != ReAPrfSec)
                    {
                        // Rows marked deleted are left out of DefaultView, so the grid shows only
                        // groupings whose OrigenId equals ReAPrfSec.
                        drPrfSec.Delete();
                    }
                }
            }

            DataGridPrfSec.DataContext = dtPrfSec.DefaultView;
            // Back on the original exam in professor mode, the caller's row index is restored;
            // every other case starts at the first row.
            if (DepenPrf && RelId == this.RelId)
            {
                DataGridPrfSec.SelectedIndex = IndexPrfSec;
            }
            else
            {
                DataGridPrfSec.SelectedIndex = 0;
            }
            EndWait(DataGridPrfSec);
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            if (Grabar())
            {
                base.Aceptar_Click(sender, e);
            }
        }

        private bool Grabar()
        {
            // The Value column holds the target grouping id. With no row selected, nothing is
            // written.
            var drPrfSec = DataGridPrfSec.SelectedItem as DataRowView;
            if (drPrfSec != null)
            {
                var ReAIdNueva = (Guid) drPrfSec["Value"];
                if (DbCore.SetRelacionCliente(ReCId, ReAIdNueva))
                {
                    NotificarDatosGuardados(1, new string[] {"RelacionClientes"});
                }
            }
            // Returns true in every case, so the dialog closes even when nothing was selected or
            // the write reported false.
            return true;
        }

        public static bool Abre(Guid RelId, int PTiCode, Guid JptId, Guid ReTId, bool DepenPrf, Guid ReCId, int IndexPrfSec,
            Guid ReAPrfSec)
        {
            // Fields are set through the initializer before the modal shows, so the Loaded handler
            // sees them.
            var f = new RelacionClienteMover
            {RelId = RelId, PTiCode = PTiCode, JptId = JptId, DepenPrf = DepenPrf, ReTId = ReTId, ReCId = ReCId,
            IndexPrfSec = IndexPrfSec, ReAPrfSec = ReAPrfSec};
            return new BaseModal().Abre(
                       "Mover fecha",
                       f,
                       null,
                       "Aceptar",
                       "Cancelar",
                       MahApps.Metro.IconPacks.PackIconMaterialKind.Check,
                       MahApps.Metro.IconPacks.PackIconMaterialKind.Close,
                       false,
                       false) == true;
        }
    }
}
