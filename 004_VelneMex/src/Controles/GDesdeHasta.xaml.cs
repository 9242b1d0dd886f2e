/*
 * Date range picker with a start picker (DateIni) and an end picker (DateFin), both computed from
 * a reference date. With ForzadoDia1 the range is the whole month of the reference; otherwise it
 * starts at the reference and ends DistanciaDias days and DistanciaMeses months later. Setting the
 * reference, ForzadoDia1 or either distance recomputes the range, and the arrow buttons move the
 * reference one step before recomputing. Picker changes are copied into the Desde and Hasta
 * dependency properties and property changes back into the pickers.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Controles
{
    /// <summary>
    /// Lógica de interacción para GDesdeHasta.xaml
    /// </summary>
    public partial class GDesdeHasta : UserControl
    {
        /// <summary>
        /// Reference date the range is computed from; it starts as Ahora.Today.
        /// </summary>
        DateTime _FechaReferencia = Ahora.Today;

        bool _ForzadoDia1 = true;
        int _DistanciaDias;
        int _DistanciaMeses;
        bool _SolaHasta = true;

        public GDesdeHasta() {
            InitializeComponent();
            Width = 312;
            // SetCurrentValue updates the dependency property without replacing a binding on it,
            // so two-way bindings receive picker edits.
            DateIni.SelectedDateChanged += (s, e) => SetCurrentValue(DesdeProperty, Desde);
            DateFin.SelectedDateChanged += (s, e) => SetCurrentValue(HastaProperty, Hasta);
        }

        // Desde and Hasta can be bound from a screen's XAML (Tasas, Ranking), so they are dependency properties kept in step with the pickers.
        public static readonly DependencyProperty DesdeProperty = DependencyProperty.Register("Desde", typeof(DateTime), typeof(GDesdeHasta),
            new FrameworkPropertyMetadata(DateTime.MinValue, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((GDesdeHasta)d).DateIni.SelectedDate = (DateTime)e.NewValue));
        /// <summary>
        /// Any change to this property, whether from a binding or the setter, is pushed into
        /// DateFin.
        /// </summary>
        public static readonly DependencyProperty HastaProperty = DependencyProperty.Register("Hasta", typeof(DateTime), typeof(GDesdeHasta),
            new FrameworkPropertyMetadata(DateTime.MinValue, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((GDesdeHasta)d).DateFin.SelectedDate = (DateTime)e.NewValue));

        private void GDesdeHasta_Loaded(object sender, RoutedEventArgs e) {
            CalculaFechas();
        }

        public DateTime FechaReferencia {
            get { return _FechaReferencia; }
            set { _FechaReferencia = value; CalculaFechas(); }
        }
        [System.Reflection.Obfuscation(Feature = "renaming")]
        public DateTime Desde {
            // An empty picker reads as DateTime.MinValue.
            get { return DateIni.SelectedDate ?? DateTime.MinValue; }
            set { SetValue(DesdeProperty, value); DateIni.SelectedDate = value; }
        }
        [System.Reflection.Obfuscation(Feature = "renaming")]
        public DateTime Hasta {
            get { return DateFin.SelectedDate ?? DateTime.MinValue; }
            set { SetValue(HastaProperty, value); DateFin.SelectedDate = value; }
        }

        public bool ForzadoDia1 {
            get { return _ForzadoDia1; }
            set { _ForzadoDia1 = value; CalculaFechas(); }
        }

        public bool SolaHasta {
            get {return _SolaHasta;}
            set {
                _SolaHasta = value;
                // With only the end date shown, the start picker is hidden and grid column 1
                // shrinks to zero width; otherwise the column takes a star share of 100.
                DateIni.Visibility = _SolaHasta ? Visibility.Collapsed : Visibility.Visible;
                if (_SolaHasta) {
                    Grid1.ColumnDefinitions[1].Width = new GridLength(0,GridUnitType.Pixel);
                } else {
                    Grid1.ColumnDefinitions[1].Width = new GridLength(100, GridUnitType.Star);
                }
            }
        }
        public int DistanciaDias {
            get { return _DistanciaDias; }
            set { _DistanciaDias = value; CalculaFechas(); }
        }
        public int DistanciaMeses {
            get { return _DistanciaMeses; }
            set { _DistanciaMeses = value; CalculaFechas(); }
        }

        void CalculaFechas() {
            // DateIni.Tag holds the marker "NoAutoBusqueda" only while both pickers are being set
            // here; its previous value is then restored.
            object Dx = DateIni.Tag;
            DateIni.Tag = "NoAutoBusqueda";
            if (ForzadoDia1) {
                // Whole month runs from day 1 to DaysInMonth. For example, a reference in a 30-day
                // month gives day 1 to day 30, and a leap-year February gives day 1 to day 29.
                DateIni.SelectedDate = new DateTime(_FechaReferencia.Year, _FechaReferencia.Month, 1);
                DateFin.SelectedDate = new DateTime(_FechaReferencia.Year, _FechaReferencia.Month, DateTime.DaysInMonth(_FechaReferencia.Year, _FechaReferencia.Month));
            } else {
                DateIni.SelectedDate = _FechaReferencia;
                // Days are added before months, which matters near month ends. For example,
                // DistanciaDias 6 with DistanciaMeses 0 gives a seven-day range counting both
                // ends.
                DateFin.SelectedDate = _FechaReferencia.AddDays(_DistanciaDias).AddMonths(_DistanciaMeses);
            }
            DateIni.Tag = Dx;
        }

        private void ButtonMasFecha_Click(object sender, RoutedEventArgs e) {
            // With both distances zero, the step is one month when ForzadoDia1 is set and one day
            // otherwise. Otherwise the reference moves by the full distance, so the new start
            // equals the previous end.
            if (_DistanciaMeses == 0 && _DistanciaDias == 0) {
                if (ForzadoDia1) {
                    _FechaReferencia = _FechaReferencia.AddMonths(1);
                } else {
                    _FechaReferencia = _FechaReferencia.AddDays(1);
                }
            } else {
                _FechaReferencia = _FechaReferencia.AddDays(_DistanciaDias).AddMonths(_DistanciaMeses);
            }
            CalculaFechas();
        }

        private void ButtonMenosFecha_Click(object sender, RoutedEventArgs e) {
            if (_DistanciaMeses == 0 && _DistanciaDias == 0) {
                if (ForzadoDia1) {
                    _FechaReferencia = _FechaReferencia.AddMonths(-1);
                } else {
                    _FechaReferencia = _FechaReferencia.AddDays(-1);
                }
            } else {
                // Going back subtracts days first, then months, so near month ends it is not
                // always the exact inverse of the forward step.
                _FechaReferencia = _FechaReferencia.AddDays(_DistanciaDias * -1).AddMonths(_DistanciaMeses * -1);
            }
            CalculaFechas();
        }

        public bool Validate(bool Silenciado=false) {
            // Both dates must be present; Silenciado only suppresses the warning and does not
            // change the result.
            if (!DateIni.SelectedDate.HasValue || !DateFin.SelectedDate.HasValue) {
                if (!Silenciado) {
                    Base.Alertas.Aviso("Es necesario la fecha desde y la fecha hasta");
                }
                return false;
            }
            return true;
        }

        private void DateIni_SelectedDateChanged(object sender, SelectionChangedEventArgs e) {
            if (!DateIni.SelectedDate.HasValue) {
                return;
            }
            // A date picked by hand becomes the new reference, snapped to day 1 when ForzadoDia1
            // is set, so later button steps start from it.
            _FechaReferencia = ForzadoDia1 ? new DateTime(DateIni.SelectedDate.Value.Year, DateIni.SelectedDate.Value.Month, 1) : DateIni.SelectedDate.Value;
        }
    }
}
