/*
 * Builds a one-row DataTable named "Form" from the bound input controls in the form's content and
 * sets it as the DataContext, so edits made through the controls land in that row. On first load,
 * Prepara scans the visual tree, adds one typed column per binding path and adds an empty row;
 * CargaInicial then loads data and subscribes to row changes. Each row change schedules a reload
 * through CargaDatos followed by mPreImpresion.Refresh, and EnRefresco suppresses further reloads
 * until that finishes. The row-change handler is detached on unload, on table disposal and before
 * the table is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using TorleLio;
using VelneMex.Controles;
using MahApps.Metro.Controls;
using MahApps.Metro.IconPacks;

namespace VelneMex.Impresion
{
    public class BaseForm : Controles.Base
    {
        public virtual bool EnParteSuperior => true;
        public PreImpresion mPreImpresion;
        public string Fichero = string.Empty;
        public BaseForm()
        {
            Unloaded += BaseForm_Unloaded;
        }

        /// <summary>
        /// Commas in Fichero become underscores, so "a,b" gives "Reportes_a_b".
        /// </summary>
        public string GrupoReportesCfg => "Reportes_" + Fichero.Replace(",", "_");

        /// <summary>
        /// Makes BaseLoaded run its body once per instance; later calls, such as the one from
        /// CargaInicial, return at once.
        /// </summary>
        bool YaLoaded = false;
        /// <summary>
        /// Stays true from a row change until its scheduled reload finishes, so changes in between
        /// start no second reload.
        /// </summary>
        bool EnRefresco = false;
        /// <summary>
        /// Set at the end of the first Prepara, so controls are translated only during that first
        /// scan.
        /// </summary>
        bool YaTraducido = false;
        public DataSet dsForm;

        /// <summary>
        /// Matched by exact type in Prepara, so a subclass of any listed control is skipped.
        /// </summary>
        readonly List<Type> TiposValidos = new List<Type>(new[] { typeof(TextBox), typeof(ComboBox), typeof(DatePicker), typeof(RadioButton), typeof(CheckBox), typeof(GComboActivo), typeof(GComboBox), typeof(DateTimePicker), typeof(ComboTasa), typeof(NumericUpDown) });

        protected override async Task BaseLoaded()
        {
            if (YaLoaded)
                return;
            YaLoaded = true;
            await base.BaseLoaded();
            Prepara();
            // Needs the row added at the end of Prepara; each control's binding path then reads
            // and writes the column of that name.
            DataContext = dtForm.DefaultView[0];
        }

        public virtual async Task CargaInicial()
        {
            await BaseLoaded();
            await CargaDatos();
            // Subscribed only after CargaDatos, so values written during the initial load do not
            // schedule a reload.
            dtForm.RowChanged += DtForm_RowChanged;
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        private void BaseForm_Unloaded(object sender, RoutedEventArgs e)
        {
            if (dtForm != null)
            {
                dtForm.RowChanged -= DtForm_RowChanged;
            }
        }

        public virtual bool ValidacionPreviaImpresion() => true;

        public virtual async Task<bool> ImpresoCorrecto(string NombreReporte) => true;

        /// <summary>
        /// Starts at most one reload at a time; mPreImpresion must be set before a change arrives,
        /// as the callback calls Refresh on it.
        /// </summary>
        protected virtual void DtForm_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            if (EnRefresco)
                return;
            EnRefresco = true;
            LanzaEnOtroHilo(200, async (b, c) =>
            {
                await CargaDatos();
                mPreImpresion.Refresh();
                EnRefresco = false;
                return;
            });
        }

        public virtual async Task CargaDatos()
        {
        }

        /// <summary>
        /// Null while dsForm is null.
        /// </summary>
        public DataTable dtForm => dsForm?.Tables["Form"];
        /// <summary>
        /// Null both when the table is missing and when it has no rows, since a null count compares
        /// unequal to zero and then the null-conditional index also yields null.
        /// </summary>
        public DataRow drForm => dtForm?.Rows.Count == 0 ? null : dtForm?.Rows[0];

        public void Prepara()
        {
            // Detaches from the old table before dsForm is replaced, so it no longer triggers
            // reloads.
            if (dtForm != null)
                dtForm.RowChanged -= DtForm_RowChanged;
            dsForm = new DataSet();
            dsForm.Tables.Add(new DataTable("Form"));
            dsForm.Tables[0].Disposed += (b, c) =>
            {
                if (dtForm != null)
                {
                    dtForm.RowChanged -= DtForm_RowChanged;
                }
            };
            foreach (Control fe in FindVisualChildren<Control>((DependencyObject)this.Content))
            {
                if (TiposValidos.Contains(fe.GetType()))
                {
                    BindingExpression bindingExpression = null;
                    // Properties are tried in a fixed order and the first non-null binding wins; a
                    // control bound on two of them only gets a column for the first.
                    bindingExpression = fe.GetBindingExpression(TextBox.TextProperty);
                    if (bindingExpression == null)
                        bindingExpression = fe.GetBindingExpression(ComboBox.TextProperty);
                    if (bindingExpression == null)
                        bindingExpression = fe.GetBindingExpression(ToggleButton.IsCheckedProperty);
                    if (bindingExpression == null)
                        bindingExpression = fe.GetBindingExpression(ToggleButton.IsCheckedProperty);
                    if (bindingExpression == null)
                        bindingExpression = fe.GetBindingExpression(Selector.SelectedValueProperty);
                    if (bindingExpression == null)
                        bindingExpression = fe.GetBindingExpression(Selector.SelectedIndexProperty);
                    if (bindingExpression == null)
                        bindingExpression = fe.GetBindingExpression(DatePicker.SelectedDateProperty);
                    if (bindingExpression == null)
                        bindingExpression = fe.GetBindingExpression(DateTimePicker.SelectedDateTimeProperty);
                    if (bindingExpression == null)
                        bindingExpression = fe.GetBindingExpression(NumericUpDown.ValueProperty);

                    if (bindingExpression != null)
                    {
                        // The binding path becomes the column name; when several controls share a
                        // path, the first one found sets the column type.
                        string nombre = bindingExpression.ParentBinding.Path.Path;
                        if (!string.IsNullOrEmpty(nombre))
                        {
                            // A control whose type matches none of the checks below adds no
                            // column.
                            if (!dtForm.Columns.Contains(nombre))
                            {
                                if (!YaTraducido)
                                {
                                    Traductor.TraduceControl(fe);
                                }
                                // The column type follows the control type, so a value written
                                // through the binding is stored with that type. A TextBox column
                                // has no type given and holds strings. ComboBox, GComboBox and
                                // ComboTasa hold Guid, GComboActivo and NumericUpDown hold int.
                                if (fe.GetType() == typeof(TextBox))
                                {
                                    dtForm.Columns.Add(nombre);
                                }
                                if (fe.GetType() == typeof(ComboBox) || fe.GetType() == typeof(GComboBox) || fe.GetType() == typeof(ComboTasa))
                                {
                                    dtForm.Columns.Add(nombre, typeof(Guid));
                                }
                                if (fe.GetType() == typeof(GComboActivo))
                                {
                                    dtForm.Columns.Add(nombre, typeof(int));
                                }
                                if (fe.GetType() == typeof(DatePicker) || fe.GetType() == typeof(DateTimePicker))
                                {
                                    dtForm.Columns.Add(nombre, typeof(DateTime));
                                }
                                if (fe.GetType() == typeof(RadioButton))
                                {
                                    dtForm.Columns.Add(nombre, typeof(bool));
                                }
                                if (fe.GetType() == typeof(CheckBox))
                                {
                                    dtForm.Columns.Add(nombre, typeof(bool));
                                }
                                if (fe.GetType() == typeof(NumericUpDown))
                                {
                                    dtForm.Columns.Add(nombre, typeof(int));
                                }
                            }
                        }
                    }
                }
            }
            // The single row starts with DBNull in every column, and drForm and the DataContext
            // both point at it.
            dtForm.Rows.Add(dtForm.NewRow());
            // Later calls to Prepara rebuild the columns without translating again.
            YaTraducido = true;
        }
    }
}
