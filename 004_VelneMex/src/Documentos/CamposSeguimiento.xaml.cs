/*
 * Edits one follow-up record from the Seguimientos table, found by SegId. On Loaded it fills the
 * combos and reads the row. If the row has no origin yet, it is stamped with the currently
 * selected record, BaseSeguimiento.DocTabla and the selected user. The row is then bound as
 * DataContext and its table is kept in dsBase. Graba checks that row and writes dsBase through
 * DbCore.setDataSet, returning false when nothing is loaded or the concept is empty. Changing the
 * units or the amount recalculates the total field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;
using System.Net.Http;
using System.Xml.Linq;
using System.Printing;
using FastReport;
using System.Xml.XPath;
using System.Web;
using System.Web.UI;
using MahApps.Metro.Controls;

namespace VelneMex.Documentos
{
    public partial class CamposSeguimiento : Controles.Base
    {
        /// <summary>
        /// Read on Loaded to fetch the record, then overwritten with the SegId stored in the
        /// fetched row.
        /// </summary>
        public Guid SegId;
        DataSet dsBase;

        public CamposSeguimiento()
        {
            InitializeComponent();
            if (!DesignerProperties.GetIsInDesignMode(this))
                Loaded += CamposSeguimiento_Loaded;
        }
        

        private async void CamposSeguimiento_Loaded(object sender, RoutedEventArgs e)
        {
            // Clientes records show the client header; every other table uses the generic
            // selected-record header.
            if (BaseSeguimiento.DocTabla != "Clientes")
                TituloSelAlu.Visibility = Visibility.Collapsed;
            else
                TituloSel1.Visibility = Visibility.Collapsed;
            // After the alarm user list loads, an extra "Toda la sección" entry whose value is
            // DBNull is added to it.
            ComboUtils.CargaComboAsync(ComboUsuarioAlarma, DbCore.getComboUsuariosAsync(true, false, false,true,false), (b, c) => {
                ComboUtils.AddComboTodas(((DataView)ComboUsuarioAlarma.ItemsSource).Table, "Toda la sección", DBNull.Value);
                });
            ComboUtils.CargaComboAsync(ComboCreado, DbCore.getComboUsuariosAsync(true, false, false, true, false));
            ComboUtils.CargaComboAsync(ComboOrigen, DbCore.getComboDocTablas());
            ComboUtils.CargaComboAsync(ComboConcepto, DbCore.getSeguimientosConceptos(BaseSeguimiento.DocTabla));

            dsBase = new DataSet();
            DataTable dt = await DbCore.getTable("Seguimientos", SegId, "", "");

            // With no row found, DataContext stays unset and dsBase stays empty, so Graba returns
            // false.
            if (dt.Rows.Count == 0)
                return;

            bool True = false;

            // A null SegOrigenId marks a record not yet linked to anything. It is filled from the
            // current selection, and True tells the lookup below to use DbCore.IdSeleccionado.
            if (dt.Rows[0]["SegOrigenId"] == DBNull.Value)
            {
                True = true;
                dt.Rows[0]["SegOrigenId"] = DbCore.IdSeleccionado;
                dt.Rows[0]["SegTabla"] = BaseSeguimiento.DocTabla;
                dt.Rows[0]["SegUsuId"] = DbCore.UsuIdSeleccionada;
            }

            SegId = (Guid)dt.Rows[0]["SegId"];

            if (BaseSeguimiento.DocTabla == "Clientes")
                TituloSelAlu.CliId = (Guid)dt.Rows[0]["SegOrigenId"];
            else
            {
                SetSeleccionado(DbCore.getDetSeguimientos(True ? DbCore.IdSeleccionado : (Guid)dt.Rows[0]["SegOrigenId"]));
                TituloSel1.Titulo = BaseSeguimiento.DocTabla + " seleccionado";
            }

            // Binding to the row's DataRowView lets edits go into dt.Rows[0], the same row Graba
            // reads through dsBase.
            DataContext = dt.DefaultView[0];

            dsBase.Tables.Add(dt);
        }

        /// <summary>
        /// Shows the first row's _Nombre once the detail query finishes; a null or empty result
        /// leaves the name unchanged.
        /// </summary>
        private async void SetSeleccionado(Task<DataTable> tdt)
        {
            DataTable tlu = await tdt;
            if (tlu != null && tlu.Rows.Count > 0)
            {
                TituloSel1.Nombre = tlu.Rows[0]["_Nombre"].ToString();
            }
        }

        public bool Graba()
        {
            if (dsBase == null || dsBase.Tables.Count == 0 || dsBase.Tables[0].Rows.Count == 0)
                return false;

            DataRow drUsuario = dsBase.Tables[0].Rows[0];

            // DBNull.ToString() gives an empty string, so both a null and an empty concept are
            // rejected here.
            if (drUsuario["SegConcepto"].ToString() == String.Empty)
            {
                Alertas.Toast("El concepto es obligatorio", Controles.ToastTipos.Info, true, false);
                return false;
            }
            // Without an alarm value, the notify flag is forced off before saving.
            if (drUsuario["SegAlarma"] == DBNull.Value)
                drUsuario["SegAvisar"] = false;

            // Removed so that dsBase holds only the record's table when it reaches setDataSet.
            if (dsBase.Tables.Contains("information_schema.columns"))
                dsBase.Tables.Remove("information_schema.columns");

            Dal.DbBase.QuitarCamposDiferentePrefijo(dsBase);

            DbCore.setDataSet(dsBase,false);
            return true;
        }

        private void TextBoxUnidades_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            // Guards against the handler running before TextBoxTotal exists, and the total is left
            // unchanged when the units are empty.
            if (TextBoxTotal != null)
            {
                // Total is units times amount, with 0 passed to Fun.ToDecimal as the fallback; for
                // example, 3 units at 12.50 give 37.50.
                if (TextBoxUnidades.Value != null)
                    TextBoxTotal.Text = ((decimal)TextBoxUnidades.Value.Value * Fun.ToDecimal(TextBoxImporte.Text, 0)).ToString();
            }
        }

        private void TextBoxImporte_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Passes nulls because the recalculation reads the controls directly, not the event
            // arguments.
            TextBoxUnidades_ValueChanged(null, null); //Recalcula el importe
        }
    }
}
