using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Controles
{
    /// <summary>
    /// Groupbox personalizado para los filtros en el listados generales
    /// </summary>
    [System.Windows.Markup.ContentProperty(nameof(Campos))]
    public class FiltroBox : GroupBox
    {
        /// <summary>
        /// Los controles escritos dentro del filtro: uno solo es el contenido; si hay varios se colocan en fila en un WrapPanel
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<UIElement> Campos { get; } = new System.Collections.ObjectModel.ObservableCollection<UIElement>();
        private WrapPanel PanelCampos;
        /// <summary>
        /// Array con lo tipos admitidos
        /// </summary>
        private readonly List<Type> TiposValidos = new List<Type>(new Type[]
            { typeof(TextBox), typeof(ComboBox), typeof(DatePicker), typeof(RadioButton), typeof(CheckBox), typeof(GComboActivo), typeof(GComboBox), typeof(GTextBox) });
        /// <summary>
        /// DataTable que contiene los nombres de los campos involucrados en el filtro
        /// </summary>
        public DataTable dtFiltro;

        /// <summary>
        /// Establece los registros que se están mostrando del listado en la cabecera
        /// </summary>
        public int nReg
        {
            // Rewrites the header as "Title  (n registros)". Everything from the first '(' on is
            // dropped and rebuilt, so a title must not contain '('.
            set
            {
                if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                {
                    string[] nombre = Header.ToString().Split('(');
                    // For example, 1 gives "(1 registro)" and 5 or 0 gives "(5 registros)" or "(0
                    // registros)". The plural 's' is appended after translation.
                    Header = nombre[0].Trim() + "  (" + value.ToString() + " " + Base.Traductor.Traduce("registro") + (value == 1 ? "" : "s") + ")";
                }
            }
            get
            {
                // The count is not stored, so the getter always returns 0.
                return 0;
            }
        }
        /// <summary>
        /// Título del recuadro del filtro
        /// </summary>
        public object TituloBox { get => Header; set => Header = value; }
        /// <summary>
        /// La fila con los valores del filtro
        /// </summary>
        public DataRow drFiltro
        {
            get
            {
                // The row exists only after Prepara. Before that, and in the designer, this is
                // null.
                if (dtFiltro != null && dtFiltro.Rows.Count > 0)
                {
                    return dtFiltro.Rows[0];
                }
                return null;
            }
        }
        /// <summary>
        /// Guards the header translation so it happens once, even if Loaded fires again.
        /// </summary>
        private bool YaTraducidoHeader;
        /// <summary>
        /// Set once Prepara finishes, so later Prepara calls do not translate the fields a second
        /// time.
        /// </summary>
        private bool YaTraducido;

        /// <summary>
        /// Construye el groupbox para usarlo en los filtros
        /// </summary>
        public FiltroBox()
        {
            Campos.CollectionChanged += (b, c) =>
            {
                if (Campos.Count == 1) { Content = Campos[0]; return; }
                if (PanelCampos == null) { Content = null; PanelCampos = new WrapPanel(); PanelCampos.Children.Add(Campos[0]); Content = PanelCampos; }
                foreach (UIElement mCampo in c.NewItems) PanelCampos.Children.Add(mCampo);
            };
            // In the designer the control has no Loaded hook, and no translation is done.
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            {
                // Si estamos en el diseñador nos vamos
                return;
            }

            Loaded += (b, c) =>
            {
                if (!YaTraducidoHeader)
                {
                    YaTraducidoHeader = true;
                    // An empty header gets a default title before it is translated.
                    if (Header == null || Header.ToString() == string.Empty)
                    {
                        Header = "Filtro de listado";
                    }
                    // Header is translated as an object. The count is added later by nReg and
                    // stays outside the translation.
                    Header = Base.Traductor.Traduce(Header);
                }
            };
        }

        /// <summary>
        /// Prepara el filtro
        /// </summary>
        public void Prepara(BaseListado mBaseListado)
        {
            // Creamos la linea de parámetros
            dtFiltro = new DataTable();
            // Recorremos los controles que haya en el contenido del GroupBox
            foreach (Control Campo in Base.FindVisualChildren<Control>((DependencyObject)Content))
            {
                // Comprobamos que controles son
                if (!TiposValidos.Contains(Campo.GetType())) continue;
                // Text-like fields get a floating watermark and a 150 px minimum width. A string
                // Tag of "NoMinWidth" opts a field out.
                if (Campo.GetType() != typeof(CheckBox) && Campo.GetType() != typeof(RadioButton)
                    && (Campo.Tag == null || Campo.Tag.GetType() != typeof(string) || Campo.Tag.ToString() != "NoMinWidth"))
                {
                    Campo.SetValue(TextBoxHelper.UseFloatingWatermarkProperty, true);
                    Campo.MinWidth = 150;
                    Campo.VerticalAlignment = VerticalAlignment.Top;
                }
                // Recogemos los valores de los campos según la clase
                System.Windows.Data.BindingExpression Binding = null;
                // The first bound property in this order decides the column name. A control with
                // several bindings uses only the first one found.
                Binding = Campo.GetBindingExpression(TextBox.TextProperty);
                if (Binding == null) Binding = Campo.GetBindingExpression(ComboBox.TextProperty);
                if (Binding == null) Binding = Campo.GetBindingExpression(CheckBox.IsCheckedProperty);
                if (Binding == null) Binding = Campo.GetBindingExpression(RadioButton.IsCheckedProperty);
                if (Binding == null) Binding = Campo.GetBindingExpression(System.Windows.Controls.Primitives.Selector.SelectedValueProperty);
                if (Binding == null) Binding = Campo.GetBindingExpression(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty);
                if (Binding == null) Binding = Campo.GetBindingExpression(DatePicker.SelectedDateProperty);
                if (Binding == null) continue;
                // Recogemos el nombre con que el control está enlazado
                string Enlace = Binding.ParentBinding.Path.Path;
                // A field whose binding has no path is not part of the filter.
                if (string.IsNullOrEmpty(Enlace)) continue;
                // Añadiendo datos al DataTable
                if (dtFiltro.Columns.Contains(Enlace)) continue;
                if (!YaTraducido)
                {
                    Base.Traductor.TraduceControl(Campo);
                }
                // The column type follows the control: text as string, ComboBox and GComboBox as
                // Guid, GComboActivo as int, DatePicker as DateTime, and RadioButton and CheckBox
                // as bool. Bindings must produce values of these types.
                if (Campo.GetType() == typeof(TextBox))
                {
                    dtFiltro.Columns.Add(Enlace);
                    ((TextBox)Campo).TextChanged += (b, c) =>
                    {
                        // Comprobamos que no tenga el tag para no hacer la búsqueda automática
                        if (Campo.Tag == null || Campo.Tag.ToString() != "NoAutoBusqueda")
                        {
                            if (mBaseListado != null && mBaseListado.IsVisible)
                            {
                                mBaseListado.AutoBusqueda();
                            }
                        }
                    };
                }
                // Handled the same as TextBox. The separate check exists because type matching is
                // exact.
                if (Campo.GetType() == typeof(GTextBox))
                {
                    dtFiltro.Columns.Add(Enlace);
                    ((TextBox)Campo).TextChanged += (b, c) =>
                    {
                        // Comprobamos que no tenga el tag para no hacer la búsqueda automática
                        if (Campo.Tag == null || Campo.Tag.ToString() != "NoAutoBusqueda")
                        {
                            if (mBaseListado != null && mBaseListado.IsVisible)
                            {
                                mBaseListado.AutoBusqueda();
                            }
                        }
                    };
                }
                if (Campo.GetType() == typeof(ComboBox))
                {
                    dtFiltro.Columns.Add(Enlace, typeof(System.Guid));
                    ((ComboBox)Campo).SelectionChanged += (b, c) =>
                    {
                        // Comprobamos que no tenga el tag para no hacer la búsqueda automática
                        if (Campo.Tag == null || Campo.Tag.ToString() != "NoAutoBusqueda")
                        {
                            if (mBaseListado != null && mBaseListado.IsVisible)
                            {
                                mBaseListado.AutoBusqueda();
                            }
                        }
                    };
                }
                if (Campo.GetType() == typeof(GComboBox))
                {
                    dtFiltro.Columns.Add(Enlace, typeof(System.Guid));
                    ((ComboBox)Campo).SelectionChanged += (b, c) =>
                    {
                        // Comprobamos que no tenga el tag para no hacer la búsqueda automática
                        if (Campo.Tag == null || Campo.Tag.ToString() != "NoAutoBusqueda")
                        {
                            if (mBaseListado != null && mBaseListado.IsVisible)
                            {
                                mBaseListado.AutoBusqueda();
                            }
                        }
                    };
                }
                if (Campo.GetType() == typeof(GComboActivo))
                {
                    dtFiltro.Columns.Add(Enlace, typeof(int));
                    ((ComboBox)Campo).SelectionChanged += (b, c) =>
                    {
                        // Comprobamos que no tenga el tag para no hacer la búsqueda automática
                        if (Campo.Tag == null || Campo.Tag.ToString() != "NoAutoBusqueda")
                        {
                            if (mBaseListado != null && mBaseListado.IsVisible)
                            {
                                mBaseListado.AutoBusqueda();
                            }
                        }
                    };
                }
                if (Campo.GetType() == typeof(DatePicker))
                {
                    dtFiltro.Columns.Add(Enlace, typeof(DateTime));
                    ((DatePicker)Campo).SelectedDateChanged += (b, c) =>
                    {
                        // Comprobamos que no tenga el tag para no hacer la búsqueda automática
                        if (Campo.Tag == null || Campo.Tag.ToString() != "NoAutoBusqueda")
                        {
                            if (mBaseListado != null && mBaseListado.IsVisible)
                            {
                                mBaseListado.AutoBusqueda();
                            }
                        }
                    };
                }
                if (Campo.GetType() == typeof(RadioButton))
                {
                    // Radio buttons and check boxes use Click rather than a checked event, so
                    // changes made from code do not start a search.
                    dtFiltro.Columns.Add(Enlace, typeof(bool));
                    ((RadioButton)Campo).Click += (b, c) =>
                    {
                        // Comprobamos que no tenga el tag para no hacer la búsqueda automática
                        if (Campo.Tag == null || Campo.Tag.ToString() != "NoAutoBusqueda")
                        {
                            if (mBaseListado != null && mBaseListado.IsVisible)
                            {
                                mBaseListado.AutoBusqueda();
                            }
                        }
                    };
                }
                if (Campo.GetType() == typeof(CheckBox))
                {
                    dtFiltro.Columns.Add(Enlace, typeof(bool));
                    ((CheckBox)Campo).Click += (b, c) =>
                    {
                        // Comprobamos que no tenga el tag para no hacer la búsqueda automática
                        if (Campo.Tag == null || Campo.Tag.ToString() != "NoAutoBusqueda")
                        {
                            if (mBaseListado != null && mBaseListado.IsVisible)
                            {
                                mBaseListado.AutoBusqueda();
                            }
                        }
                    };
                }
            }
            // Añadimos la fila
            dtFiltro.Rows.Add(dtFiltro.NewRow());
            // Calling Prepara again builds a new table with new handlers. The handlers already
            // attached stay in place as well.
            YaTraducido = true;
        }

        private string _AddFiltroTexto(string Titulo, string Valor)
        {
            // Empty titles or values are left out. A title that is already used is added only once
            // per FiltroTexto call.
            if (Valor != string.Empty && Titulo != string.Empty && !Titulos.Contains(Titulo))
            {
                Titulos.Add(Titulo);
                // For example, "Cliente: Pérez  ". Each entry ends with two spaces.
                return Titulo + ": " + Valor + "  ";
            }
            return "";
        }

        private List<string> Titulos = new List<string>();
        /// <summary>
        /// Devuelve el título con lo valores del filtro para añadirlo al título del algún informe, por ejemplo
        /// </summary>
        public string FiltroTexto
        {
            get
            {
                // The list of used titles is reset on each read, so duplicates are suppressed only
                // within a single summary.
                Titulos = new List<string>();
                string Resultado = string.Empty;
                foreach (Control mControl in Base.FindVisualChildren<Control>((DependencyObject)Content))
                {
                    if (!TiposValidos.Contains(mControl.GetType())) continue;
                    // Miramos si es un combobox, con  el título en la propiedad Watermark
                    var mComboBox = mControl as ComboBox;
                    // Fields take part only if their watermark is a string, because that is used
                    // as the title. The value is the displayed text, not the selected value.
                    if (mComboBox != null && mComboBox.GetValue(TextBoxHelper.WatermarkProperty).GetType() == typeof(string))
                    {
                        Resultado += _AddFiltroTexto(mComboBox.GetValue(TextBoxHelper.WatermarkProperty).ToString(), mComboBox.Text);
                    }
                    // Miramos si es un checkbox, con el título en Content o, si no, en Tag
                    var mCheckBox = mControl as CheckBox;
                    if (mCheckBox != null)
                    {
                        // A check box always contributes "Si" or "No", so it always appears in the
                        // summary, even when unchecked.
                        if (mCheckBox.Content is string)
                        {
                            Resultado += _AddFiltroTexto(mCheckBox.Content.ToString(), mCheckBox.IsChecked == true ? "Si" : "No");
                        }
                        else if (mCheckBox.Tag is string)
                        {
                            Resultado += _AddFiltroTexto(mCheckBox.Tag.ToString(), mCheckBox.IsChecked == true ? "Si" : "No");
                        }
                    }
                    // Miramos si es un textbox con el título en la propiedad Watermark
                    var mTextBox = mControl as TextBox;
                    // This branch also covers GTextBox values shown as text.
                    if (mTextBox != null && mTextBox.GetValue(TextBoxHelper.WatermarkProperty).GetType() == typeof(string))
                    {
                        Resultado += _AddFiltroTexto(mTextBox.GetValue(TextBoxHelper.WatermarkProperty).ToString(), mTextBox.Text);
                    }
                    // Miramos si es un DatePicker con el título en la propiedad Watermark
                    var mDatePicker = mControl as DatePicker;
                    if (mDatePicker != null && mDatePicker.GetValue(TextBoxHelper.WatermarkProperty).GetType() == typeof(string))
                    {
                        // An empty date is left out. Dates are formatted as dd/MM/yyyy whatever
                        // the current culture.
                        if (mDatePicker.SelectedDate != null)
                        {
                            Resultado += _AddFiltroTexto(mDatePicker.GetValue(TextBoxHelper.WatermarkProperty).ToString(), ((DateTime)mDatePicker.SelectedDate).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                        }
                    }
                }
                return Resultado;
            }
        }
    }
}
