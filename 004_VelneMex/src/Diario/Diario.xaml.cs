using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using VelneMex.Controles;

namespace VelneMex.Diario
{
    /// <summary>Semana (o día) que muestra el diario; quien lo abre la fija antes de cargarlo.</summary>
    public class DiarioCalendario
    {
        public DateTime WeekViewStartDate { get; set; } = Ahora.Today;
        public DateTime WeekViewEndDate { get; set; } = Ahora.Today;
    }

    /// <summary>
    /// Diario: clases del día de la sección seleccionada, por profesor (SaveDiarioVisualizacion 0) o por vehículo (1).
    /// </summary>
    public partial class Diario : Controles.Base
    {
        public DiarioCalendario CalendarView { get; } = new DiarioCalendario();

        /// <summary>Abierto desde el menú: recuerda la visualización y la selección entre sesiones.</summary>
        public bool GrabarPreferencias { get; set; }
        public int SaveDiarioVisualizacion { get; set; }
        public Guid SaveDiarioSelId { get; set; }

        private bool Cargando = true;

        public Diario()
        {
            InitializeComponent();
            Loaded += Diario_Loaded;
        }

        private async void Diario_Loaded(object sender, RoutedEventArgs e)
        {
            if (GrabarPreferencias)
            {
                SaveDiarioVisualizacion = ConfigLocal.Read("DiarioVisualizacion", 0);
                Guid.TryParse(ConfigLocal.Read("DiarioSelId", string.Empty, ConCheckSum.No), out Guid SelId);
                SaveDiarioSelId = SelId;
            }
            DateFecha.SelectedDate = CalendarView.WeekViewStartDate;
            ComboVisualizacion.SelectedIndex = SaveDiarioVisualizacion;
            await CargaSel();
            Cargando = false;
            await CargaClases();
        }

        /// <summary>Profesores de la sección o vehículos; la selección vacía es "todos".</summary>
        private async Task CargaSel()
        {
            DataTable dt = SaveDiarioVisualizacion == 0 ? await DbCore.getComboUsuariosAsync(true, false, true, false, true) : await DbCore.getComboVehiculos(true);
            ComboSel.ItemsSource = dt.DefaultView;
            ComboSel.SelectedValue = SaveDiarioSelId;
        }

        private List<Guid> Ids(bool Todos)
        {
            if (!Todos && ComboSel.SelectedValue is Guid Id && Id != Guid.Empty)
                return new List<Guid> { Id };
            return ((DataView)ComboSel.ItemsSource).Cast<DataRowView>().Select(r => (Guid)r["Value"]).ToList();
        }

        private async Task CargaClases()
        {
            if (Cargando || DateFecha.SelectedDate == null || ComboSel.ItemsSource == null) return;
            DateTime Fecha = DateFecha.SelectedDate.Value;
            List<Guid> Sel = Ids(false);
            try
            {
                DataGridClases.ItemsSource = (await DbCore.Diario(SaveDiarioVisualizacion == 0 ? Sel : null, SaveDiarioVisualizacion == 1 ? Sel : null, Fecha, Fecha)).DefaultView;
            }
            catch (Exception ex)
            {
                Alertas.Toast(ex);
            }
        }

        private async void ComboVisualizacion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Cargando) return;
            SaveDiarioVisualizacion = ComboVisualizacion.SelectedIndex;
            SaveDiarioSelId = Guid.Empty;
            GrabaPreferencias();
            await CargaSel();
            await CargaClases();
        }

        private async void Filtro_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (Cargando) return;
            SaveDiarioSelId = ComboSel.SelectedValue is Guid Id ? Id : Guid.Empty;
            GrabaPreferencias();
            await CargaClases();
        }

        private void GrabaPreferencias()
        {
            if (!GrabarPreferencias) return;
            ConfigLocal.Write("DiarioVisualizacion", SaveDiarioVisualizacion.ToString(), ConCheckSum.No);
            ConfigLocal.Write("DiarioSelId", SaveDiarioSelId.ToString(), ConCheckSum.No);
        }

        /// <summary>Imprime el diario del día: la lista marca los seleccionados (o todos).</summary>
        private void BtnImprimir_Click(object sender, RoutedEventArgs e)
        {
            if (DateFecha.SelectedDate == null || ComboSel.ItemsSource == null) return;
            DataTable dt = ((DataView)ComboSel.ItemsSource).Table.Copy();
            List<Guid> Sel = Ids(false);
            dt.Columns.Add("Activo", typeof(bool));
            foreach (DataRow r in dt.Rows)
                r["Activo"] = Sel.Contains((Guid)r["Value"]);
            DiarioImprimir mDiarioImprimir = new DiarioImprimir
            {
                dv = dt.DefaultView,
                OwnerKeyPrf = SaveDiarioVisualizacion == 0,
                Fecha = DateFecha.SelectedDate.Value
            };
            if (new BaseModal().Abre(Traduce("Imprimir diario"), mDiarioImprimir) == true)
                Impresion.PreImpresion.Abre("Diario", "Clases", mDiarioImprimir.dsImprimir, "", mDiarioImprimir.ListaEmails);
        }
    }
}
