/*
 * Shows a header bound to the identifying row of a client, loaded through DbCore.CliIdentificador.
 * The row is cached in static fields shared by every instance, so a title for the same id reuses
 * it without a query until ResetCache clears it. Loading starts when CliId or IdForzado is set. It
 * also starts on Loaded when BaseTab.EspecialClientes is on and the selection is not the
 * new-record id.
 */
using System.Data;
using System;
using VelneMex;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.ComponentModel;

namespace VelneMex.Controles
{
    public partial class TituloSelAlu : Base
    {
        /// <summary>
        /// Cache shared across all instances: the id last loaded successfully and its view.
        /// </summary>
        private static Guid LastId = Guid.Empty;
        private static DataView Lastdv = null;
        
        private Guid _CliId = Guid.Empty;

        public TituloSelAlu()
        {
            InitializeComponent();
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            Loaded += TituloSelAlu_Loaded;
            LabelHeader.Content = Traduce(LabelHeader.Content);
        }

        public Guid CliId
        {
            get
            {
                // An empty _CliId means none was set on this control, so the global
                // DbCore.IdSeleccionado is used.
                return _CliId != Guid.Empty ? _CliId : DbCore.IdSeleccionado;
            }
            set
            {
                _CliId = value;
                // The returned task is not awaited, so the setter returns before the row arrives.
                CargaTitulo();
            }
        }

        /// <summary>
        /// Id del alumno impuesto desde fuera (normalmente enlazado); al cambiar pasa a CliId y recarga el título.
        /// </summary>
        public static readonly DependencyProperty IdForzadoProperty = DependencyProperty.Register(nameof(IdForzado), typeof(Guid), typeof(TituloSelAlu),
            new PropertyMetadata(Guid.Empty, (d, e) => ((TituloSelAlu)d).CliId = (Guid)e.NewValue));
        public Guid IdForzado { get => (Guid)GetValue(IdForzadoProperty); set => SetValue(IdForzadoProperty, value); }

        public static void ResetCache()
        {
            LastId = Guid.Empty;
            Lastdv = null;
        }

        private async void TituloSelAlu_Loaded(object sender, RoutedEventArgs e)
        {
            if (BaseTab.EspecialClientes && DbCore.IdSeleccionado != DbCore.ConstanteNuevoId)
            {
                await CargaTitulo();
                // A null DataContext after loading means no row was found for the id.
                if (DataContext == null)
                {
                    BaseTab.NecesitaActualizacionBusqueda = true;
                    FindParentBaseTab()?.CambiarTab("Listado");
                    Alertas.Toast("No hay selección", ToastTipos.Warning);
                }
            }
        }

        /// <summary>
        /// Called from CargaTitulo only after a row has been found.
        /// </summary>
        private void ActualizarCliIdSeleccionado()
        {
            if (
                BaseTab.EspecialClientes 
                && DbCore.IdSeleccionado != DbCore.ConstanteNuevoId
                && DbCore.IdSeleccionado != BaseTab.CliIdSeleccionado)
            {
                BaseTab.CliIdSeleccionado = CliId;
            }
        }

        private async Task CargaTitulo()
        {
            // The cache is keyed on the effective CliId, so only the same client reuses the
            // cached row.
            if (CliId != LastId)
            {
                // Cleared first so the previous client's row is not shown while the query runs; if
                // nothing comes back it stays null and the cache keeps its old entry.
                DataContext = null;

                DataTable dt = await DbCore.CliIdentificador(CliId);
                if (dt != null && dt.Rows.Count > 0)
                {
                    ActualizarCliIdSeleccionado();
                    DataContext = dt.DefaultView[0];
                    LastId = CliId;
                    Lastdv = dt.DefaultView;
                }
            }
            else if (Lastdv != null && Lastdv.Count > 0)
            {
                DataContext = Lastdv[0];
            }
        }

        public string Titulo { get { return LabelHeader.Content.ToString(); } set { LabelHeader.Content = value; } }
        /// <summary>
        /// Reports the shared cache, so it is true for any instance once some title has loaded,
        /// whatever this control's own load state.
        /// </summary>
        public bool IsLoaded { get { return Lastdv != null && Lastdv.Count >0; } }
    }
}
