using TorleLio;
using Dal;
using VelneMex.Controles;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static VelneMex.Controles.Base;


namespace VelneMex.Alumnos.Listado
{
    /// <summary>
    /// One row of the filter panel. The static tables and PanelCampos must be set before the first
    /// row is built, because the constructor loads its combos from them.
    /// </summary>
    class CampoFiltro
    {
        public static StackPanel PanelCampos; /// Se pone aquí una referencia al panel donde se meten los filtos para solicitar acceso por el constructor y accdeer desde los métodos de objeto
        public static DataTable dtCampos; /// Se guarda el origen de datos para los combos de campo para pasarseselo a las filas a medida que se van añadiendo
        public static DataTable dtOperadores; /// Se guarda el origen de datos para los combos de campo para pasarseselo a las filas a medida que se van añadiendo
        public static DataTable dtExamenes; /// Se guarda el origen de datos para los combos de campo para pasarseselo a las filas a medida que se van añadiendo
        public static DataTable dtCamposExamenes; /// Se guarda el origen de datos para los combos de campo para pasarseselo a las filas a medida que se van añadiendo
        public static DataTable dtPredefinidos; /// Se guarda el origen de datos para los combos de campo para pasarseselo a las filas a medida que se van añadiendo
        public static DataTable dtComboCamposPredefinidos; /// Se guarda el origen de datos para los combos de campo para pasarseselo a las filas a medida que se van añadiendo
        public static DataTable dtComboCamposExamenes; /// Se guarda el origen de datos para los combos de campo para pasarseselo a las filas a medida que se van añadiendo
        public static DataTable dtComboCamposClientes; /// Se guarda el origen de datos para los combos de campo para pasarseselo a las filas a medida que se van añadiendo
        public static DataTable dtPrfExa; /// Se guardan los comboes de persona y sección para cuando se seleccione un filtro predefinido
        public static DataTable dtSecExa; /// Se guardan los comboes de persona y sección para cuando se seleccione un filtro predefinido

        /// <summary>
        /// Rows in the same order as their grids in PanelCampos. EsUltimo, EsPenultimo and Ultimo
        /// rely on this order matching the screen.
        /// </summary>
        public static List<CampoFiltro> lCamposFiltro;

        public Grid mGrid;
        public GButton BorraFiltro;
        public ComboBox ComboCampo;
        public ComboBox ComboCampoExamen;
        public ComboBox ComboOperador;
        public ComboBox ComboExamen;
        public ComboBox ComboPredefinidos;
        /// <summary>
        /// These combos are shared by every row. Picking a predefined filter writes selected
        /// indexes into them.
        /// </summary>
        public static ComboBox ComboTipo;
        public static ComboBox ComboPermiso;
        public static ComboBox ComboSeccion;
        public static ComboBox ComboTarifa;
        public static ComboBox ComboGrupo;
        public static ComboBox ComboActivo;
        public static ComboBox ComboOrden;

        public TextBox TextBox1;
        public TextBox TextBox2;
        public DatePicker DatePicker1;
        public DatePicker DatePicker2;
        public ComboBox ComboSecExa;
        public ComboBox ComboPrfExa;

        /// <summary>
        /// Resets the list and the panel to one blank row. Call it only after PanelCampos and the
        /// data tables are assigned.
        /// </summary>
        public static void InitCamposFiltro()
        {
            lCamposFiltro = new List<CampoFiltro>();
            CampoFiltro Fila1 = new CampoFiltro();
            PanelCampos.Children.Clear();
            PanelCampos.Children.Add(Fila1.mGrid);
            lCamposFiltro.Add(Fila1);
        }

        /// <summary>
        /// Only the delete button and the field combo go into the grid here. The other controls are
        /// built but stay detached until CamposFila places them for the chosen field.
        /// </summary>
        public CampoFiltro()
        {
            mGrid = new Grid();

            // Star widths are proportional. The nine columns sum to 740, so this column gets
            // 50/740 of the row width.
            ColumnDefinition ColDef = new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) };
            mGrid.ColumnDefinitions.Add(ColDef); //BtnBorraFiltro
            ColDef = new ColumnDefinition { Width = new GridLength(90, GridUnitType.Star) };
            mGrid.ColumnDefinitions.Add(ColDef); //ComboCampo
            ColDef = new ColumnDefinition { Width = new GridLength(90, GridUnitType.Star) };
            mGrid.ColumnDefinitions.Add(ColDef); // combo operador/ examenes codigo
            ColDef = new ColumnDefinition { Width = new GridLength(90, GridUnitType.Star) };
            mGrid.ColumnDefinitions.Add(ColDef); // combo examenes campos
            ColDef = new ColumnDefinition { Width = new GridLength(90, GridUnitType.Star) };
            mGrid.ColumnDefinitions.Add(ColDef); // combo examenes operador
            ColDef = new ColumnDefinition { Width = new GridLength(90, GridUnitType.Star) };
            mGrid.ColumnDefinitions.Add(ColDef); // TextBox1/ DateTimePicker1/ ComboPredefinidos / CamboExamenes secciones
            ColDef = new ColumnDefinition { Width = new GridLength(90, GridUnitType.Star) };
            mGrid.ColumnDefinitions.Add(ColDef); // TextBox2/ DateTimePicker2 / ComboExamenes profesores
            ColDef = new ColumnDefinition { Width = new GridLength(75, GridUnitType.Star) };
            mGrid.ColumnDefinitions.Add(ColDef); // examenes que tiene / no tiene / Promo / Permiso
            ColDef = new ColumnDefinition { Width = new GridLength(75, GridUnitType.Star) };
            mGrid.ColumnDefinitions.Add(ColDef); // Sección / Tarifa


            #region Controles de fila
            // Tag points back to this row so the click handler can find it. The button stays
            // disabled until the row gets a field.
            BorraFiltro = new GButton() { Tag = this , Content = "Borrar", Margin = new Thickness(2), IsEnabled = false };
            BorraFiltro.SetValue(Grid.ColumnProperty, 0);
            BorraFiltro.Click += BorrarFiltro_Click;
            mGrid.Children.Add(BorraFiltro);

            ComboCampo = new ComboBox() { Tag = this, Margin = new Thickness(2) };
            ComboCampo.SetValue(Grid.ColumnProperty, 1);
            ComboUtils.CargaCombo(ComboCampo, dtCampos, true, true);
            // Index 0 is set before the handler is attached, so the initial selection never
            // triggers row creation.
            ComboCampo.SelectedIndex = 0;
            ComboCampo.SelectionChanged += ComboCampo_SelectionChanged;
            ComboCampo.DropDownOpened += ComboCampo_DropDownOpened;
            mGrid.Children.Add(ComboCampo);

            ComboExamen = new ComboBox { Margin = new Thickness(2) };
            ComboUtils.CargaCombo(ComboExamen, dtExamenes, true, true);
            ComboExamen.SelectedIndex = 0;

            ComboPredefinidos = new ComboBox { Margin = new Thickness(2) };
            ComboUtils.CargaCombo(ComboPredefinidos, dtPredefinidos, true, true);
            ComboPredefinidos.SelectionChanged += ComboPredefinidos_SelectionChanged;

            ComboSecExa = new ComboBox { Margin = new Thickness(2) };
            ComboUtils.CargaCombo(ComboSecExa, dtSecExa, true, true);
            ComboSecExa.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, "Sección");
            ComboSecExa.SetValue(MahApps.Metro.Controls.TextBoxHelper.UseFloatingWatermarkProperty, true);
            ComboSecExa.SetValue(MahApps.Metro.Controls.TextBoxHelper.ClearTextButtonProperty, true);
            // -1 means no section. GetFiltro adds the section clause only when the index is above
            // -1.
            ComboSecExa.SelectedIndex = -1;

            ComboPrfExa = new ComboBox { Margin = new Thickness(2) };
            ComboUtils.CargaCombo(ComboPrfExa, dtPrfExa, true, true);
            ComboPrfExa.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, "Profesor");
            ComboPrfExa.SetValue(MahApps.Metro.Controls.TextBoxHelper.UseFloatingWatermarkProperty, true);
            ComboPrfExa.SetValue(MahApps.Metro.Controls.TextBoxHelper.ClearTextButtonProperty, true);
            ComboPrfExa.SelectedIndex = -1;

            ComboExamen = new ComboBox { Margin = new Thickness(2) };
            ComboUtils.CargaCombo(ComboExamen, dtExamenes, true, true);
            ComboExamen.SelectedIndex = 0;

            ComboCampoExamen = new ComboBox { Margin = new Thickness(2) };
            ComboUtils.CargaCombo(ComboCampoExamen, dtCamposExamenes, true, true);
            ComboCampoExamen.SelectedIndex = 0;
            ComboCampoExamen.SelectionChanged += ComboCampoExamen_SelectionChanged;

            ComboOperador = new ComboBox { Margin = new Thickness(2) };
            ComboUtils.CargaCombo(ComboOperador, dtOperadores, true, true);
            ComboOperador.SelectedIndex = 0;
            ComboOperador.SelectionChanged += ComboOperador_SelectionChanged;

            TextBox1 = new TextBox {  Margin = new Thickness(2) };
            // Spans two columns until the "Entre" operator needs room for the second value.
            TextBox1.SetValue(Grid.ColumnSpanProperty, 2);
            TextBox2 = new TextBox { Margin = new Thickness(2) , Visibility = Visibility.Hidden };
            // The default range covers the current month: for a 30-day month, day 1 to day 30.
            DatePicker1 = new DatePicker { Margin = new Thickness(2), SelectedDate = new DateTime(Ahora.Today.Year, Ahora.Today.Month, 1), Visibility = Visibility.Hidden};
            DatePicker2 = new DatePicker { Margin = new Thickness(2), SelectedDate = new DateTime(Ahora.Today.Year, Ahora.Today.Month, DateTime.DaysInMonth(Ahora.Today.Year, Ahora.Today.Month)), Visibility = Visibility.Hidden};
            #endregion Controles de fila
        }

        /// <summary>
        /// Builds this row's SQL condition. The operator value is a format string taking {0} and
        /// {1}. An empty string means the row adds nothing.
        /// </summary>
        public string GetFiltro
        {
            get
            {
                // carga caso de no tener nada con la primera columna, no hace falta más análisis, no se empleará esta línea de filtro.
                if (ComboCampo.SelectedValue == null || ComboCampo.SelectedValue.ToString().Trim() == string.Empty)
                    return "";

                // A predefined value must contain '#'. The condition is the text before the first
                // '#'.
                if (ComboCampo.Text == "--Predefinidos--")
                    return ComboPredefinidos.SelectedValue == null ? "" : ComboPredefinidos.SelectedValue.ToString().Substring(0, ComboPredefinidos.SelectedValue.ToString().IndexOf("#"));

                // * * * * Columna principal * * * *
                string Linea = string.Empty;
                // 1 => carga caso de fecha
                string LineaC = string.Empty;
                // 2 => carga caso de texto (1 valor o 2 valores)
                if (ComboCampo.Text.ToLower().Contains("fecha"))
                {
                    // The end date gets 23:59:59 so the whole last day is included. The invariant
                    // culture keeps the dd/MM/yyyy separators fixed whatever the user's culture.
                    Linea = ComboOperador.SelectedIndex == 0 || DatePicker1.SelectedDate == null || DatePicker2.SelectedDate == null
                        ? "" :
                          $"{ComboCampo.SelectedValue.ToString()}" 
                          + string.Format(ComboOperador.SelectedValue.ToString(), 
                                          DatePicker1.SelectedDate.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), 
                                         (DatePicker2.SelectedDate.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)+ " 23:59:59"));
                }
                else if (ComboCampo.SelectedValue.ToString().Contains("_CliCargo") || ComboCampo.SelectedValue.ToString().Contains("_CliPago") || ComboCampo.SelectedValue.ToString().Contains("_CliSaldo"))
                {
                    // Amounts are parsed with the current culture and any comma is turned into a
                    // dot for SQL. For example, "12,5" parsed under a comma culture becomes 12.5.
                    // An unparsable amount sets a condition that matches no row.
                    string sVal1 = string.Empty;
                    if (TextBox1.Text.ToString().Length > 0)
                    {
                        try
                        {
                            sVal1 = Convert.ToDecimal(TextBox1.Text.ToString()).ToString().Replace(',', '.');
                        }
                        catch
                        {
                            Linea = " 1 != 1 ";
                        }
                    }

                    string sVal2 = string.Empty;
                    if (TextBox2.Text.ToString().Length > 0)
                    {
                        try
                        {
                            sVal2 = Convert.ToDecimal(TextBox2.Text.ToString()).ToString().Replace(',', '.');
                        }
                        catch
                        {
                            Linea = " 1 != 1 ";
                        }
                    }

                    // This literal must match the sentinel set in both catch blocks character for
                    // character.
                    if (Linea != " 1 != 1 ")
                    {
                        // Quotes are stripped from the operator format so the amounts go in as
                        // numeric literals.
                        Linea =   ComboOperador.SelectedIndex == 0
                            ? "" :
                            $"{ComboCampo.SelectedValue.ToString()}"
                            + string.Format(ComboOperador.SelectedValue.ToString().Replace("'",""), sVal1, sVal2);
                    }
                }
                else if (ComboCampo.Text.StartsWith("Examen "))
                {
                    // Index 0 gives an always-true condition. Otherwise every '$' in the exam
                    // value is replaced by the field value.
                    Linea =    ComboExamen.SelectedIndex == 0 
                        ? "1=1" :
                        ComboExamen.SelectedValue.ToString().Replace("$", ComboCampo.SelectedValue.ToString());

                    // Si se añade Sección o Persona a este filtro se ha de añadir al final la intersección de los exámenes seleccionados con
                    // los exámenes con la sección/persona solicitados
                    if (ComboSecExa.SelectedIndex > -1)
                    {
                        // The selected value is wrapped in braces inside quotes.
                        Linea += " AND SecId" + ComboCampo.SelectedValue.ToString() + " = '{" + ComboSecExa.SelectedValue.ToString() + "}' ";
                    }
                    if (ComboPrfExa.SelectedIndex > -1)
                    {
                        Linea += " AND PrfUsuId" + ComboCampo.SelectedValue.ToString() + " = '{" + ComboPrfExa.SelectedValue.ToString() + "}' ";
                    }
                }
                else
                {
                    // Single quotes are doubled so the user's text stays inside the SQL literal.
                    Linea =   ComboOperador.SelectedIndex == 0 
                              ? "" : 
                                $"{ComboCampo.SelectedValue.ToString()}" 
                                        + string.Format(ComboOperador.SelectedValue.ToString(), 
                                                        TextBox1.Text.Replace("'", "''"), 
                                                        TextBox2.Text.Replace("'", "''"));
                            
                }
                // The exam sub-field condition reuses the row's operator and inputs, joined with
                // AND.
                if (ComboCampoExamen.SelectedIndex > 0)
                {
                    LineaC =    ComboCampoExamen.Text.ToLower().Contains("fecha")
                                ? ComboOperador.SelectedIndex == 0 || DatePicker1.SelectedDate == null || DatePicker2.SelectedDate == null
                                    ? "" 
                                    : " AND " + $"{ComboCampoExamen.SelectedValue.ToString()}" 
                                                + string.Format(ComboOperador.SelectedValue.ToString(),
                                                                DatePicker1.SelectedDate.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                                                                (DatePicker2.SelectedDate.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 23:59:59"))
                                : ComboOperador.SelectedIndex == 0 
                                    ? "" 
                                    : " AND " + $"{ComboCampoExamen.SelectedValue.ToString()}"
                                                + string.Format(ComboOperador.SelectedValue.ToString(),
                                                                TextBox1.Text.Replace("'", "''"),
                                                                TextBox2.Text.Replace("'", "''"));
                    // '$' in the sub-field condition is replaced by the main field value.
                    LineaC = ComboCampo.SelectedIndex == 0 ? "" : LineaC.Replace("$", ComboCampo.SelectedValue.ToString());
                }
                return Linea + LineaC;

            }
        }

        /// <summary>
        /// logica para mostrar Textboxes o Datepickers  en función del campo seleccionado
        /// Proceso que lanza en otro thread por que sino me da un bug visual
        /// </summary>
        private void CamposVisibles()
        {
            // Operator index 11 is "Entre", which shows the second input and narrows the first to
            // one column. This depends on the row order of dtOperadores.
            LanzaEnOtroHilo((c, d) =>
            {
                // CASO FECHA
                if (ComboCampo.Text.ToLower().Contains("fecha") || ComboCampoExamen.Text.ToLower().Contains("fecha"))
                {
                    TextBox1.Visibility = Visibility.Hidden;
                    TextBox2.Visibility = Visibility.Hidden;
                    DatePicker1.Visibility = Visibility.Visible;
                    DatePicker2.Visibility = ComboOperador.SelectedIndex == 11 ? Visibility.Visible : Visibility.Hidden; // Entre
                    DatePicker1.SetValue(Grid.ColumnSpanProperty, ComboOperador.SelectedIndex == 11 ? 1 : 2);
                }
                else // CASO TXT
                {
                    DatePicker1.Visibility = Visibility.Hidden;
                    DatePicker2.Visibility = Visibility.Hidden;
                    TextBox1.Visibility = Visibility.Visible;
                    TextBox2.Visibility = ComboOperador.SelectedIndex == 11 ? Visibility.Visible : Visibility.Hidden; // Entre
                    TextBox1.SetValue(Grid.ColumnSpanProperty, ComboOperador.SelectedIndex == 11 ? 1 : 2);
                }
            });
        }

        /// <summary>
        /// Proceso que lanza en otro thread por que sino me da un bug visual
        /// </summary>
        private void CamposFila()
        {
            // Places controls in the grid according to the kind of field. For a predefined filter,
            // only its combo goes into column 2.
            LanzaEnOtroHilo((c, d) =>
            {
                string campo = ComboCampo.SelectedValue.ToString();
                if (ComboCampo.Text == string.Empty || ComboCampo.Text == "--Predefinidos--")
                {
                    if (ComboCampo.Text == "--Predefinidos--")
                    {
                        ComboPredefinidos.SetValue(Grid.ColumnProperty, 2);
                        mGrid.Children.Add(ComboPredefinidos);
                    }
                    return;
                }

                // EXAMEN
                if (ComboCampo.Text.StartsWith("Examen "))
                {
                    ComboExamen.SetValue(Grid.ColumnProperty, 2);
                    mGrid.Children.Add(ComboExamen);

                    ComboCampoExamen.SetValue(Grid.ColumnProperty, 3);
                    mGrid.Children.Add(ComboCampoExamen);
                    ComboOperador.SetValue(Grid.ColumnProperty, 4);
                    mGrid.Children.Add(ComboOperador);

                    TextBox1.SetValue(Grid.ColumnProperty, 5);
                    mGrid.Children.Add(TextBox1);
                    TextBox2.SetValue(Grid.ColumnProperty, 6);
                    mGrid.Children.Add(TextBox2);
                    DatePicker1.SetValue(Grid.ColumnProperty, 5);
                    mGrid.Children.Add(DatePicker1);
                    DatePicker2.SetValue(Grid.ColumnProperty, 6);
                    mGrid.Children.Add(DatePicker2);

                    // "Examen te" fields get the section combo and the other exam fields get the
                    // teacher combo. Both go in column 7.
                    if (ComboCampo.Text.StartsWith("Examen te"))
                    {
                        ComboSecExa.SetValue(Grid.ColumnProperty, 7);
                        mGrid.Children.Add(ComboSecExa);
                    }
                    else
                    {
                        ComboPrfExa.SetValue(Grid.ColumnProperty, 7);
                        mGrid.Children.Add(ComboPrfExa);
                    }
                }
                else // clientes
                {
                    ComboOperador.SetValue(Grid.ColumnProperty, 2);
                    mGrid.Children.Add(ComboOperador);

                    TextBox1.SetValue(Grid.ColumnProperty, 3);
                    mGrid.Children.Add(TextBox1);
                    TextBox2.SetValue(Grid.ColumnProperty, 4);
                    mGrid.Children.Add(TextBox2);
                    DatePicker1.SetValue(Grid.ColumnProperty, 3);
                    mGrid.Children.Add(DatePicker1);
                    DatePicker2.SetValue(Grid.ColumnProperty, 4);
                    mGrid.Children.Add(DatePicker2);
                }

                CamposVisibles();
            });
        }

        // Indica si esta fila es la penúltima de la coleccion
        bool EsPenultimo => lCamposFiltro.Count - 2 == lCamposFiltro.IndexOf(this);

        // Indica si esta fila es la última de la coleccion
        bool EsUltimo => lCamposFiltro.Count - 1 == lCamposFiltro.IndexOf(this);

        // Devuelve la última fila de la coleccion
        CampoFiltro Ultimo => lCamposFiltro[lCamposFiltro.Count - 1];

        private void ComboCampoExamen_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Si los criterios están en un filtro predefinido no se ejecuta ninguna
            if (ComboCampo.Text != "--Predefinidos--")
                CamposVisibles();
        }
        
        /// <summary>
        /// Cuando se modifica la eleccion del combo predefinidos
        /// </summary>
        private void ComboPredefinidos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboCampo.Text == "--Predefinidos--")
            {
                // Part 0 holds the condition and parts 1 to 7 hold indexes for the shared combos,
                // so at least 8 parts are required. A non-numeric part falls back to index 0.
                string[] Valores = ComboPredefinidos.SelectedValue.ToString().Split('#');
                ComboTipo.SelectedIndex = int.TryParse(Valores[1], out int t) ? t : 0;
                ComboPermiso.SelectedIndex = int.TryParse(Valores[2], out t) ? t : 0;
                ComboSeccion.SelectedIndex = int.TryParse(Valores[3], out t) ? t : 0;
                ComboTarifa.SelectedIndex = int.TryParse(Valores[4], out t) ? t : 0;
                ComboGrupo.SelectedIndex = int.TryParse(Valores[5], out t) ? t : 0;
                ComboActivo.SelectedIndex = int.TryParse(Valores[6], out t) ? t : 0;
                ComboOrden.SelectedIndex = int.TryParse(Valores[7], out t) ? t : 0;
            }
            else
                CamposVisibles();
        }

        /// <summary>
        /// An empty row keeps the full list. A row with a field only reloads the list for its own
        /// kind.
        /// </summary>
        private void ComboCampo_DropDownOpened(object sender, EventArgs e)
        {
            if (ComboCampo.SelectedValue == null || ComboCampo.SelectedValue.ToString().Trim() == string.Empty)
                return;

            RecargaCombos();
        }

        // Proceso que lanza en otro thread por que sino me da un bug visual
        private void RecargaCombos()
        {
            LanzaEnOtroHilo((c, d) =>
            {
                if (ComboCampo.Text == "--Predefinidos--")
                {
                    ComboUtils.CargaItemsSource(ComboCampo, dtComboCamposPredefinidos);
                    return;
                }

                // GESTIÓN COMBOS EXAMENES
                if (ComboCampo.Text.StartsWith("Examen te"))
                {
                    // Narrows the list to Com/Esp for these exams and to Man/Cir for the others.
                    // CopyToDataTable throws if no row matches.
                    ComboUtils.CargaItemsSource(ComboCampo, dtComboCamposExamenes.Select("Value ='Com' OR Value='Esp'").CopyToDataTable());
                    return;
                }
                if (ComboCampo.Text.StartsWith("Examen "))
                {
                    ComboUtils.CargaItemsSource(ComboCampo, dtComboCamposExamenes.Select("Value ='Man' OR Value='Cir'").CopyToDataTable());
                    return;
                }

                // GESTIÓN CAMPOS CLIENTE
                ComboUtils.CargaItemsSource(ComboCampo, dtComboCamposClientes);
                return;
            });
        }

        private void ComboCampo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox combo = (ComboBox)sender;
            CampoFiltro ctrl = (CampoFiltro)combo.Tag;
            // If this row is next to the trailing blank row, that blank row is dropped instead,
            // and this row becomes the blank last one. Otherwise this row removes itself.
            if (combo.SelectedIndex == 0 && combo.SelectedItem.ToString() == string.Empty) // combo sin elección
            {
                if (EsPenultimo)
                {
                    PanelCampos.Children.Remove(Ultimo.mGrid);
                    lCamposFiltro.Remove(Ultimo);
                    return;
                }
                PanelCampos.Children.Remove(ctrl.mGrid);
                lCamposFiltro.Remove(ctrl);
                return;
            }
            // Choosing a field in the last row appends a new blank row, so the panel always ends
            // with an empty row.
            if (combo.SelectedItem != null && combo.SelectedItem.ToString() != string.Empty && EsUltimo) // selección en el último combo
            {
                BorraFiltro.IsEnabled = true;
                CampoFiltro nuevaFila = new CampoFiltro();
                PanelCampos.Children.Add(nuevaFila.mGrid);
                lCamposFiltro.Add(nuevaFila);
                CamposFila();
            }
        }

        private void ComboOperador_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CamposVisibles();
        }

        private void BorrarFiltro_Click(object sender, RoutedEventArgs e)
        {
            // The Tag was set to the owning row in the constructor.
            CampoFiltro ctrl = (CampoFiltro)((GButton)sender).Tag;
            PanelCampos.Children.Remove(ctrl.mGrid);
            lCamposFiltro.Remove(ctrl);
        }


    }
}
