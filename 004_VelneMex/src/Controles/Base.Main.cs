using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TorleLio;

namespace VelneMex.Controles
{
    /// <summary>
    /// Raíz de todas las pantallas: acceso a datos, alertas, traductor, privilegios y utilidades comunes.
    /// </summary>
    public partial class Base : UserControl, IDisposable
    {
        #region Estáticos
        public static dbAccess DbCore { get; private set; }
        public static Alertas Alertas { get; private set; }
        public static Traductor Traductor { get; private set; }

        /// <summary>Contador de cargas que lanza PostCarga (ComboUtils lo incrementa).</summary>
        public static Invocador BaseInvocador { get; private set; }

        public static class InicioBase
        {
            public static void Inicia()
            {
                if (DbCore != null) return;
                DbCore = new dbAccess(Assembly.GetExecutingAssembly().GetName().Version);
                Traductor = new Traductor();
                Alertas = new Alertas();
                DbCore.ConServer.EventoNotificaSincronizado = MainWindow.Current.NotificaSincronizado;
                DbCore.ConServer.EventoNotificaSincronizadoFileSever = MainWindow.Current.NotificaSincronizadoFS;
                DbCore.ConServer.EventoReStart = (s, e) => LanzaEnUI((b, c) => App.Reiniciar());
                DbCore.ConServer.EventoStop = (s, e) => LanzaEnUI((b, c) => App.CerrarAplicacion());
            }
        }

        public static System.Timers.Timer LanzaEnOtroHilo(EventHandler Evento) => LanzaEnOtroHilo(1, true, Evento);

        public static System.Timers.Timer LanzaEnOtroHilo(int ms, EventHandler Evento) => LanzaEnOtroHilo(ms, true, Evento);

        /// <summary>Lanza el evento pasados ms milisegundos, en el hilo de la interfaz (EnUI) o en el del temporizador.</summary>
        public static System.Timers.Timer LanzaEnOtroHilo(int ms, bool EnUI, EventHandler Evento)
        {
            var Timer = new System.Timers.Timer(Math.Max(1, ms)) { AutoReset = false };
            Timer.Elapsed += (s, e) =>
            {
                Timer.Dispose();
                if (App.Cerrando) return;
                if (EnUI) LanzaEnUI(Evento);
                else Evento(Timer, e);
            };
            Timer.Start();
            return Timer;
        }

        public static System.Timers.Timer LanzaEnOtroHilo(TimeSpan Espera, bool EnUI, EventHandler Evento) => LanzaEnOtroHilo((int)Espera.TotalMilliseconds, EnUI, Evento);

        public static DispatcherOperation LanzaEnUI(EventHandler Evento)
        {
            return Application.Current?.Dispatcher.BeginInvoke(Evento, null, EventArgs.Empty);
        }

        public static IEnumerable<T> FindVisualChildren<T>(object Padre) where T : DependencyObject
        {
            if (!(Padre is DependencyObject d) || !(d is Visual || d is System.Windows.Media.Media3D.Visual3D)) yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                DependencyObject Hijo = VisualTreeHelper.GetChild(d, i);
                if (Hijo is T t) yield return t;
                foreach (T Nieto in FindVisualChildren<T>(Hijo)) yield return Nieto;
            }
        }

        public static T GetVisualChild<T>(DependencyObject Padre) where T : DependencyObject => FindVisualChildren<T>(Padre).FirstOrDefault();

        public static List<T> GetLogicalChildCollection<T>(DependencyObject Padre) where T : DependencyObject
        {
            var Lista = new List<T>();
            foreach (object Hijo in LogicalTreeHelper.GetChildren(Padre))
            {
                if (!(Hijo is DependencyObject d)) continue;
                if (d is T t) Lista.Add(t);
                Lista.AddRange(GetLogicalChildCollection<T>(d));
            }
            return Lista;
        }

        public static DependencyObject FindParent(Type Tipo, DependencyObject Hijo)
        {
            DependencyObject d = Hijo;
            while (d != null)
            {
                DependencyObject p = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : null;
                d = p ?? LogicalTreeHelper.GetParent(d);
                if (d != null && Tipo.IsInstanceOfType(d)) return d;
            }
            return null;
        }

        public static bool FileIsHidden(string Fichero)
        {
            return (File.GetAttributes(Fichero) & FileAttributes.Hidden) == FileAttributes.Hidden;
        }
        #endregion

        #region Instancia
        public string Tabla = string.Empty;
        public string PrivilegiosTabla = string.Empty;
        public string NombreTab = string.Empty;
        public string SuscritoCambiosTablas = string.Empty;
        public Botonera Botonera;
        public bool EsHija;
        public Guid IdAnterior = Guid.Empty;
        protected Button BtnEnviar;

        private bool _PrimerLoaded = true;
        private bool _SoloLectura;
        private bool _NoVisible;
        private bool Renderizado;
        private int _AutoSalida;
        private DispatcherTimer TimerAutoSalida;
        private EventHandler EventoEnviar;
        private readonly HashSet<FrameworkElement> EnEspera = new HashSet<FrameworkElement>();

        public Base()
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            InicioBase.Inicia();
            Loaded += Base_Loaded;
        }

        private async void Base_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await BaseLoaded();
            }
            catch (Exception ex)
            {
                App.ShowException(ex);
            }
            if (Renderizado) return;
            Renderizado = true;
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(ContentRendered));
        }

        /// <summary>Cierto solo en la primera lectura: lo que se guarda con él se hace una sola vez.</summary>
        public bool PrimerLoaded
        {
            get
            {
                bool Primero = _PrimerLoaded;
                _PrimerLoaded = false;
                return Primero;
            }
        }

        public bool SoloLectura
        {
            get => _SoloLectura;
            set
            {
                _SoloLectura = value;
                IsEnabled = !value;
                Opacity = value ? 0.7 : 1;
                SoloLectura_Change();
            }
        }

        /// <summary>Sin privilegio de visualización el contenido queda oculto.</summary>
        public bool NoVisible
        {
            get => _NoVisible;
            set
            {
                _NoVisible = value;
                if (Content is UIElement Contenido) Contenido.Visibility = value ? Visibility.Hidden : Visibility.Visible;
            }
        }

        /// <summary>Minutos sin actividad tras los que la pantalla vuelve atrás.</summary>
        public int AutoSalida
        {
            get => _AutoSalida;
            set
            {
                _AutoSalida = value;
                if (TimerAutoSalida == null)
                {
                    TimerAutoSalida = new DispatcherTimer();
                    TimerAutoSalida.Tick += (s, e) =>
                    {
                        TimerAutoSalida.Stop();
                        if (MainWindow.Current?.ActualNavegacion == this) MainWindow.Current.BackNavegacion();
                    };
                    PreviewMouseMove += (s, e) => ReiniciaAutoSalida();
                    PreviewKeyDown += (s, e) => ReiniciaAutoSalida();
                    Unloaded += (s, e) => TimerAutoSalida.Stop();
                }
                ReiniciaAutoSalida();
            }
        }

        private void ReiniciaAutoSalida()
        {
            TimerAutoSalida.Stop();
            if (_AutoSalida <= 0) return;
            TimerAutoSalida.Interval = TimeSpan.FromMinutes(_AutoSalida);
            TimerAutoSalida.Start();
        }

        protected bool FotoModoEdiccion
        {
            get => FindParentBaseTab()?.Foto.ModoEdicion == true;
            set
            {
                BaseTab Tab = FindParentBaseTab();
                if (Tab != null && Tab.Foto.ImaTabla != string.Empty) Tab.Foto.ModoEdicion = value;
            }
        }

        protected void CargaFoto(Guid Id)
        {
            BaseTab Tab = FindParentBaseTab();
            if (Tab != null && Tab.ConFoto && Tab.Foto.ImaTabla != string.Empty) Tab.Foto.ImaOrigenId = Id;
        }

        public string Traduce(object ATraducir) => Traductor.Traduce(ATraducir);

        public override string ToString() => (NombreTab + " " + Tabla).Trim();

        /// <summary>Código del privilegio de la pantalla: tabla (o la de privilegios) y pestaña.</summary>
        public string GetCode() => ((PrivilegiosTabla != string.Empty ? PrivilegiosTabla : Tabla) + " " + NombreTab).Trim();

        public bool GetPrivilegio(string Code, TiposPrivilegio Tipo = TiposPrivilegio.Privado)
        {
            return DbCore.Privilegios.GetPrivilegio(Code, Tipo);
        }

        /// <summary>Sin el privilegio se abre la petición remota a un usuario que lo tenga.</summary>
        public bool PedirPrivilegio(string Code, TiposPrivilegio Tipo = TiposPrivilegio.Privado, string Seleccion = null)
        {
            if (GetPrivilegio(Code, Tipo)) return true;
            return global::VelneMex.Privilegios.PedirPrivilegio.Abrir(Code, Tipo, Seleccion);
        }

        public virtual bool SinControlPrivilegios() => false;
        public virtual bool SinControlPrivilegiosEditar() => false;
        public virtual bool SinControlPrivilegiosVisualizar() => false;

        public void Wait(params FrameworkElement[] Controles)
        {
            foreach (FrameworkElement c in Controles)
            {
                if (c == null || !EnEspera.Add(c)) continue;
                c.IsEnabled = false;
                c.Opacity = 0.6;
                c.Cursor = Cursors.Wait;
            }
        }

        public void EndWait(params FrameworkElement[] Controles)
        {
            foreach (FrameworkElement c in Controles)
            {
                if (c == null || !EnEspera.Remove(c)) continue;
                c.IsEnabled = true;
                c.Opacity = 1;
                c.Cursor = null;
            }
        }

        public void Disabled(params FrameworkElement[] Controles)
        {
            foreach (FrameworkElement c in Controles) if (c != null) c.IsEnabled = false;
        }

        public void EndDisabled(params FrameworkElement[] Controles)
        {
            foreach (FrameworkElement c in Controles) if (c != null) c.IsEnabled = true;
        }

        /// <summary>Selecciona la fila index; fuera de rango (-1) la última.</summary>
        public void DataGridIr(DataGrid mDataGrid, int index = 0)
        {
            if (mDataGrid == null || mDataGrid.Items.Count == 0) return;
            if (index < 0 || index >= mDataGrid.Items.Count) index = mDataGrid.Items.Count - 1;
            mDataGrid.SelectedIndex = index;
            mDataGrid.ScrollIntoView(mDataGrid.Items[index]);
        }

        /// <summary>Sin índice se busca la fila del registro seleccionado.</summary>
        public void SeleccionaDataGrid(DataGrid mDataGrid, int index = -1)
        {
            if (index < 0) SeleccionaDataGrid(mDataGrid, DbCore.IdSeleccionado);
            else DataGridIr(mDataGrid, index);
        }

        public void SeleccionaDataGrid(DataGrid mDataGrid, Guid Id)
        {
            for (int i = 0; i < mDataGrid.Items.Count; i++)
            {
                if (mDataGrid.Items[i] is System.Data.DataRowView dr && dr[0] is Guid g && g == Id)
                {
                    DataGridIr(mDataGrid, i);
                    return;
                }
            }
            DataGridIr(mDataGrid, 0);
        }

        public DependencyObject FindParent(Type Tipo) => FindParent(Tipo, this);
        public BaseTab FindParentBaseTab() => FindParent(typeof(BaseTab)) as BaseTab;
        public BaseMasterTab FindParentBaseMasterTab() => FindParent(typeof(BaseMasterTab)) as BaseMasterTab;

        public void SetEventoEnviar(EventHandler Evento)
        {
            EventoEnviar = Evento;
            if (BtnEnviar?.Parent is UIElement Panel) Panel.Visibility = Visibility.Visible;
        }

        protected void Enviar_Click(object sender, RoutedEventArgs e) => EventoEnviar?.Invoke(sender, e);

        /// <summary>PostCarga se lanza con retraso cuando han terminado nCargas cargas (combos...).</summary>
        protected void SetPostCarga(int nCargas = 1, int retraso = 100)
        {
            BaseInvocador = new Invocador(nCargas, (s, e) =>
            {
                BaseInvocador = null;
                LanzaEnOtroHilo(retraso, (b, c) => PostCarga());
            });
        }

        protected void SetPostCarga(int seg) => SetPostCarga(1, seg);

        protected virtual void PostCarga()
        {
        }

        public void NotificarDatosGuardados(int nReg, IEnumerable<string> Tablas, bool SincronizadoInmediato = false)
        {
            if (nReg <= 0) return;
            DbCore.ConServer.DatosGuardados(nReg, Tablas.ToList(), SincronizadoInmediato);
            MainWindow.Current?.mViewModelPie?.NotificarDatosGuardados(nReg);
        }

        public void NotificarDatosGuardados(int nReg, params string[] Tablas) => NotificarDatosGuardados(nReg, (IEnumerable<string>)Tablas);

        /// <summary>Edición con un clic: la celda que recibe el foco entra en edición.</summary>
        protected void DataGrid_CellGotFocus(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is DataGridCell && sender is DataGrid Grid) Grid.BeginEdit(e);
        }

        protected bool ValidaCampo(FrameworkElement Campo, DependencyProperty Propiedad)
        {
            Campo.GetBindingExpression(Propiedad)?.ValidateWithoutUpdate();
            return !Validation.GetHasError(Campo);
        }

        protected void AbrirVentanaHija(Base Hija) => MainWindow.Current.AddNavegacion(Hija, true, DbCore.IdSeleccionado);

        protected void AbrirAyuda(object sender, RoutedEventArgs e) => AbrirAyudaAsync(GetCode());

        /// <summary>Abre la ayuda del tema en la dirección configurada (UrlAyuda).</summary>
        public async Task AbrirAyudaAsync(string Tema)
        {
            string Url = ConfigLocal.Read("UrlAyuda", string.Empty);
            if (Url == string.Empty || !await ConServer.IsConnectionSuccessful(Url))
            {
                Alertas.Toast("Ayuda no disponible", ToastTipos.Warning);
                return;
            }
            ModalWeb.Abre(Traduce("Ayuda") + ": " + Tema, Url + Uri.EscapeDataString(Tema));
        }

        protected virtual void ContentRendered()
        {
        }

        protected virtual Task BaseLoaded() => Task.CompletedTask;

        protected virtual void SoloLectura_Change()
        {
        }

        public virtual void CambiosEnTabla(string Tabla)
        {
        }

        public virtual void CambioTema(bool Claro)
        {
        }

        public virtual void Dispose()
        {
            TimerAutoSalida?.Stop();
            EventoEnviar = null;
            DataContext = null;
        }
        #endregion
    }
}
