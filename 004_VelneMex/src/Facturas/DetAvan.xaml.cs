/*
 * A modal dialog that edits one FraExperto record, which stores four filters: concepts, client
 * types, permissions and client groups. Each filter is kept as a list of ids, and an empty list
 * means all of them. On load the record goes into dsBase, four in-memory _XTodos flags are added,
 * and four list boxes load asynchronously. Once all four have filled, PostCarga ticks the Activo
 * rows from the stored lists. Aceptar_Click reverses this by rebuilding the ids and names from the
 * Activo rows and saving dsBase. Both methods walk the same parallel arrays of suffixes and tables
 * in the same order.
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.IconPacks;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelneMex.Facturas
{
    public class VMDetRectificativas
    {
        public DataView FraLin { get; set; }
        public DataView Conceptos { get; set; }

    }

    public partial  class DetAvan : BaseControlModal
    {
        /// <summary>
        /// Reassigned from the loaded row, so after load it holds the id stored in the record.
        /// </summary>
        public Guid FExId;
        /// <summary>
        /// Written into FExFrSId only when the loaded record has none.
        /// </summary>
        public Guid FaSId;

        /// <summary>
        /// The four tables behind the list boxes are set by the load callbacks and stay null until
        /// each list has filled.
        /// </summary>
        DataTable dtCon;
        DataTable dtPer;
        DataTable dtTip;
        DataTable dtGru;
        DataSet dsBase;
        public int CodPosSeleccionado;

        public DetAvan()
        {
            InitializeComponent();
            this.Loaded += DetAvan_Loaded;
        }

        /// <summary>
        /// Returns the FExId argument, not the field that DetAvan_Loaded reassigns. A modal result
        /// of false or null gives Guid.Empty.
        /// </summary>
        public static Guid Abre(Guid FaSId, Guid FExId)
        {
            DetAvan _NewReg1 = new DetAvan { FaSId = FaSId, FExId = FExId };
            BaseModal ventana = new BaseModal();

            if (ventana.Abre("Configuración", _NewReg1, null, "Aceptar", "Cancelar", PackIconMaterialKind.ContentSave, PackIconMaterialKind.Close) != true)
                return Guid.Empty;

            return FExId;
        }

        /// <summary>
        /// Gives null both when nothing is loaded and when the first table is empty, so callers can
        /// rely on a non-null result only after a record was found.
        /// </summary>
        private DataTable dtBase
        {
            get
            {
                if (dsBase != null && dsBase.Tables.Count > 0 && dsBase.Tables[0].Rows.Count > 0)
                    return dsBase.Tables[0];
                return null;
            }
        }

        public DataRow DrBase
        {
            get
            {
                if (dsBase != null && dsBase.Tables.Count > 0 && dsBase.Tables[0].Rows.Count > 0)
                    return dsBase.Tables[0].Rows[0];
                return null;
            }
        }

        /// <summary>
        /// Aceptar stays disabled until PostCarga re-enables it, so saving cannot run before the
        /// Activo columns and _XTodos flags exist.
        /// </summary>
        private async void DetAvan_Loaded(object sender, RoutedEventArgs e)
        {
            BaseModal.BtnAceptar.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            Wait(MainPanel);

            DataTable dtConfig = await DbCore.getTable("FraExperto", FExId);
            // A missing record closes the dialog through the cancel path, and nothing below runs.
            if (dtConfig.Rows.Count == 0)
            {
                base.Cancelar_Click(sender, e);
                return;
            }

            dsBase = new DataSet();
            dsBase.Tables.Add(dtConfig);

            // A record without a series gets empty id lists, which PostCarga reads as "all" for
            // every filter.
            if (dtConfig.Rows[0]["FExFrSId"] == DBNull.Value)
            {
                DrBase["FExFrSId"] = FaSId;
                DrBase["FExConIds"] = string.Empty;
                DrBase["FExTipIds"] = string.Empty;
                DrBase["FExPerIds"] = string.Empty;
                DrBase["FExGruIds"] = string.Empty;
            }

            FExId = (Guid)dtConfig.Rows[0]["FExId"];
            // These flag columns exist only in memory. PostCarga fills them, and CheckBox_Click
            // and Aceptar_Click cast them to bool.
            dtBase.Columns.Add(new DataColumn("_ConTodos", typeof(bool)));
            dtBase.Columns.Add(new DataColumn("_TipTodos", typeof(bool)));
            dtBase.Columns.Add(new DataColumn("_PerTodos", typeof(bool)));
            dtBase.Columns.Add(new DataColumn("_GruTodos", typeof(bool)));

            // Binding to the first row's view makes the form edit the same row that DrBase
            // returns.
            this.DataContext = dtConfig.DefaultView[0];

            // PostCarga must run only after all four lists have loaded, since it reads dtCon,
            // dtTip, dtPer and dtGru.
            Invocador mInvocador = new Invocador(4, (s, ee) => { PostCarga(); });


            // Each callback takes the table under the list's DataView, so later ticks on Activo
            // are made on the rows the list shows.
            ComboUtils.CargaItemsSourceAsync(ListCon, DbCore.getComboConceptosTodos(false), (_sender, _e) =>
            {
                dtCon = (DataTable)(((ListBox)_sender).ItemsSource as DataView).Table;
                mInvocador.Inc();
            });

            ComboUtils.CargaItemsSourceAsync(ListTip, DbCore.getComboClienteTipos(true, false), (_sender, _e) =>
            {
                dtTip = (DataTable)(((ListBox)_sender).ItemsSource as DataView).Table;
                mInvocador.Inc();
            });

            ComboUtils.CargaItemsSourceAsync(ListPer, DbCore.getComboPermisosTodos(false), (_sender, _e) =>
            {
                dtPer = (DataTable)(((ListBox)_sender).ItemsSource as DataView).Table;
                mInvocador.Inc();
            });

            ComboUtils.CargaItemsSourceAsync(ListGru, DbCore.getComboGrupoClientes(true, false), (_sender, _e) =>
            {
                dtGru = (DataTable)(((ListBox)_sender).ItemsSource as DataView).Table;
                mInvocador.Inc();
            });
        }

        /// <summary>
        /// For each filter, this adds an Activo column defaulting to false and ticks the rows whose
        /// id appears in the stored list. For example, a stored "a, b" splits into "a" and "b", and
        /// a row is ticked only when Fun.ToSql of its value equals one of them.
        /// </summary>
        protected override void PostCarga()
        {
            string[] CamposIds = new string[] { "Con", "Tip", "Per", "Gru" };
            DataTable[] dtTipos = new DataTable[] { dtCon, dtTip, dtPer, dtGru };

            for (int i = 0; i < CamposIds.Length; i++)
            {
                // Rows that already exist take the column's DefaultValue, so unticked rows read
                // false rather than DBNull.
                if (!dtTipos[i].Columns.Contains("Activo"))
                    dtTipos[i].Columns.Add(new DataColumn("Activo", typeof(bool)) { DefaultValue = false });
                if (DrBase["FEx" + CamposIds[i] + "Ids"].ToString() != string.Empty)
                {
                    foreach (DataRow Dr in dtTipos[i].Rows)
                    {
                        // The list is split as Aceptar_Click writes it, so only whole ids count as
                        // selected.
                        Dr["Activo"] = DrBase["FEx" + CamposIds[i] + "Ids"].ToString().Split(new[] { ", " }, StringSplitOptions.None).Contains(Fun.ToSql(Dr["value"]));
                    }
                }
                // The flag is true exactly when the stored list is empty.
                DrBase["_" + CamposIds[i] + "Todos"] = (DrBase["FEx" + CamposIds[i] + "Ids"].ToString() == string.Empty);
            }
            // Called with nulls only to apply the list visibility for the flags just set.
            CheckBox_Click(null, null);

            Mouse.OverrideCursor = null;
            EndWait(MainPanel);
            BaseModal.BtnAceptar.IsEnabled = true;
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            string[] CamposIds = new string[] { "Con", "Tip", "Per", "Gru" };
            DataTable[] dtTipos = new DataTable[] { dtCon, dtTip, dtPer, dtGru };

            for (int i = 0; i < CamposIds.Length; i++)
            {
                StringBuilder Ids = new StringBuilder();
                StringBuilder Noms = new StringBuilder();
                // PostCarga has set every flag before Aceptar is enabled, so this cast reads a
                // bool.
                if (((bool)DrBase["_" + CamposIds[i] + "Todos"]) == false)
                {
                    foreach (DataRow Dr in dtTipos[i].Rows)
                    {
                        if ((bool)Dr["Activo"])
                        {
                            Fun.Concatena(ref Ids, Fun.ToSql(Dr["value"]), ", ", true);
                            Fun.Concatena(ref Noms, Dr["display"].ToString(), ", ", true);
                        }
                    }
                }
                DrBase["FEx" + CamposIds[i] + "Ids"] = Ids.ToString();
                DrBase["FEx" + CamposIds[i] + "Nombre"] = Fun.MaxLength(Noms.ToString() == string.Empty ? "Todos" : Noms.ToString(), 512);
            }

            if (dsBase.Tables.Contains("information_schema.columns"))
                dsBase.Tables.Remove("information_schema.columns");

            Dal.DbBase.QuitarCamposDiferentePrefijo(dsBase);
            DbCore.setDataSet(dsBase);

            base.Aceptar_Click(sender, e);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }

        /// <summary>
        /// Hides each list whose flag is set. While no record is loaded, nothing changes.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (DrBase != null)
            {
                this.ListCon.Visibility = ((bool)DrBase["_ConTodos"]) ? Visibility.Collapsed : Visibility.Visible;
                this.ListTip.Visibility = ((bool)DrBase["_TipTodos"]) ? Visibility.Collapsed : Visibility.Visible;
                this.ListPer.Visibility = ((bool)DrBase["_PerTodos"]) ? Visibility.Collapsed : Visibility.Visible;
                this.ListGru.Visibility = ((bool)DrBase["_GruTodos"]) ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
}
