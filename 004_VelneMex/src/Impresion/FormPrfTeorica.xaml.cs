/*
 * Print-preview forms that fill tables of a preview DataSet before a report is rendered. The first
 * three forms use mPreImpresion.ds and the last uses PreImpresion.Current.ds. Each CargaDatos
 * fetches rows through DbCore, renames the resulting DataTable to the name the report reads, and
 * removes any table of that name before adding it, because a DataSet rejects duplicate table
 * names. The two relation-list forms read the date and jefatura id from the first rows of the
 * Relaciones and Jefaturas tables, so those tables must already hold rows. FormRelacionPracticaB
 * reshapes existing tables instead: it snapshots two tables once, rebuilds padded copies from the
 * snapshots on every load, and restores the snapshots when it unloads.
 */
using TorleLio;
using static VelneMex.Controles.Base;
using VelneMex.Log;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Impresion
{
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
    public partial class FormPrfTeorica : BaseForm
    {
        public FormPrfTeorica()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Order matters: the combo load is started, then CargaDatos runs, and only then is
        /// RowChanged hooked, so the form's own initial writes do not raise DtForm_RowChanged.
        /// </summary>
        public override async Task CargaInicial()
        {
            try
            {
                await BaseLoaded();
                // The callback selects the user that DbCore.GetUsuIdTeorica returns for
                // DbCore.IdSeleccionado, which is the same id CargaDatos falls back to while the
                // combo has no selection.
                ComboUtils.CargaComboAsync(ComboTeorica, DbCore.getComboUsuariosAsync(false, true, false), (sender, args) =>
                {
                    ComboUtils.ComboSelect(ComboTeorica, DbCore.GetUsuIdTeorica(DbCore.IdSeleccionado));
                }, true);
                await CargaDatos();
                dtForm.RowChanged += DtForm_RowChanged;
            }
            catch (Exception ex)
            {
                ErrorLog.Current.AddErrorLog(ex);
            }
        }

        /// <summary>
        /// Loads the chosen user's row into the "_UsuTeorica" table. The user comes from the combo
        /// when it has a value, otherwise from GetUsuIdTeorica.
        /// </summary>
        public override async Task CargaDatos()
        {
            if (ComboTeorica.SelectedValue == null)
            {
                // The handler is detached around this write so that seeding UsuPrfId does not
                // raise DtForm_RowChanged, and it is reattached straight after.
                dtForm.RowChanged -= DtForm_RowChanged;
                drForm["UsuPrfId"] = DbCore.GetUsuIdTeorica(DbCore.IdSeleccionado);
                dtForm.RowChanged += DtForm_RowChanged;
            }

            Guid UsuId;

            if (ComboTeorica.SelectedValue != null)
            {
                UsuId = (Guid)ComboTeorica.SelectedValue;
            }
            else
            {
                UsuId = DbCore.GetUsuIdTeorica(DbCore.IdSeleccionado);
            }

            DataTable dt = await DbCore.getTable("vistaUsuarios", UsuId);
            dt.TableName = "_UsuTeorica";

            if (mPreImpresion.ds.Tables.Contains(dt.TableName))
            {
                mPreImpresion.ds.Tables.Remove(dt.TableName);
            }

            // TrataDNIs runs on the detached table, before it joins the DataSet.
            DbCore.TrataDNIs(dt);

            mPreImpresion.ds.Tables.Add(dt);
        }
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
    public partial class FormRelacionListado : BaseForm
    {
        /// <summary>
        /// Section filter used for the last load. Guid.Empty stands for the "Todas" entry added to
        /// the combo.
        /// </summary>
        Guid SecId;

        public FormRelacionListado()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both combos are filled here. Once the section list arrives, a "Todas" row with
        /// Guid.Empty is added and index 0 is selected.
        /// </summary>
        protected async override Task BaseLoaded()
        {
            await base.BaseLoaded();

            ComboUtils.CargaComboAsync(ComboJefatura, DbCore.getComboJefaturas(true));
            ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true), (sender, args) =>
            {
                ComboUtils.AddComboTodas(((DataView)ComboSeccion.ItemsSource).Table, "Todas", Guid.Empty);
                ComboSeccion.SelectedIndex = 0;
            });
        }

        public override async Task CargaDatos()
        {
            // Rows[0] needs at least one row in Relaciones and in Jefaturas; with an empty table
            // this throws.
            DateTime Fecha = (DateTime)mPreImpresion.ds.Tables["Relaciones"].Rows[0]["RelFechaIni"];
            Guid JptId = (Guid)mPreImpresion.ds.Tables["Jefaturas"].Rows[0]["JptId"];
            drForm["Fecha"] = Fecha;
            drForm["JptId"] = JptId;
            SecId = Guid.Empty;
            if (ComboSeccion.SelectedValue != null)
            {
                SecId = (Guid)ComboSeccion.SelectedValue;
            }

            // SecId is Guid.Empty when the combo has no selection, and the same id also filters
            // the Secciones table below.
            DataTable dt = await DbCore.GetRelacionClientesFecha(Fecha, JptId, SecId);
            dt.TableName = "RelacionClientes";
            if (mPreImpresion.ds.Tables.Contains(dt.TableName))
            {
                mPreImpresion.ds.Tables.Remove(dt.TableName);
            }
            mPreImpresion.ds.Tables.Add(dt);

            dt = await DbCore.getSecciones(SecId);
            dt.TableName = "Secciones";
            if (mPreImpresion.ds.Tables.Contains(dt.TableName))
            {
                mPreImpresion.ds.Tables.Remove(dt.TableName);
            }
            mPreImpresion.ds.Tables.Add(dt);
        }
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
    public partial class FormRelacionResumen : BaseForm
    {
        /// <summary>
        /// SecId and Cargado cache the section used for the last summary load, so the summary is
        /// fetched again only when the section changes.
        /// </summary>
        Guid SecId;
        bool Cargado;

        public FormRelacionResumen()
        {
            InitializeComponent();
        }

        protected async override Task BaseLoaded()
        {
            await base.BaseLoaded();

            ComboUtils.CargaComboAsync(ComboJefatura, DbCore.getComboJefaturas(true));
            ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true), (sender, args) =>
            {
                ComboUtils.AddComboTodas(((DataView)ComboSeccion.ItemsSource).Table, "Todas", Guid.Empty);
                ComboSeccion.SelectedIndex = 0;
            });
        }

        public override async Task CargaDatos()
        {
            DateTime Fecha = (DateTime)mPreImpresion.ds.Tables["Relaciones"].Rows[0]["RelFechaIni"];
            Guid JptId = (Guid)mPreImpresion.ds.Tables["Jefaturas"].Rows[0]["JptId"];
            drForm["Fecha"] = Fecha;
            drForm["JptId"] = JptId;

            // The summary is reloaded on the first call, whenever the combo has no selection, or
            // when the selected section differs from SecId. Short-circuiting means the Guid cast
            // runs only when SelectedValue is not null.
            if (!Cargado || ComboSeccion.SelectedValue == null || SecId != (Guid)ComboSeccion.SelectedValue)
            {
                Cargado = true;
                SecId = Guid.Empty;
                if (ComboSeccion.SelectedValue != null)
                {
                    SecId = (Guid)ComboSeccion.SelectedValue;
                }

                DataTable dt = DbCore.GetResumenRelacion(Fecha, JptId, SecId);
                // The Total column is added to the fetched table so the loop below also creates it
                // in dtForm with type int.
                dt.Columns.Add("Total", typeof(int));
                
                foreach (DataColumn dc in dt.Columns)
                {
                    // Each summary column missing from dtForm is added with the same type, and
                    // then the first summary row's value is copied into drForm under that name.
                    if (!dtForm.Columns.Contains(dc.ColumnName))
                    {
                        dtForm.Columns.Add(dc.ColumnName, dc.DataType);
                    }

                    drForm[dc.ColumnName] = dt.Rows[0][dc];
                }
                // CirReser is set after the copy, so any value the summary held for it is replaced
                // by 0.
                drForm["CirReser"] = 0;

                dt = await DbCore.getSecciones(SecId);
                dt.TableName = "Secciones";
                if (mPreImpresion.ds.Tables.Contains(dt.TableName))
                {
                    mPreImpresion.ds.Tables.Remove(dt.TableName);
                }
                mPreImpresion.ds.Tables.Add(dt);
            }

            // Total is recomputed on every call, cached or not, as the sum of every int column in
            // dtForm's first row except Total itself. For example, with int columns A=3, B=5 and
            // CirReser=0, Total becomes 8.
            dtForm.Rows[0]["Total"] = 0;
            foreach (DataColumn dc in dtForm.Columns)
            {
                if (dc.ColumnName != "Total" && dc.DataType == typeof(int))
                {
                    dtForm.Rows[0]["Total"] = (int)dtForm.Rows[0]["Total"] + (int)dtForm.Rows[0][dc];
                }
            }
        }
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
    public partial class FormRelacionPracticaB : BaseForm
    {
        /// <summary>
        /// Shared DataSet whose UsuariosCompleto and RelacionClientesCompleto tables this form
        /// replaces with padded versions.
        /// </summary>
        readonly DataSet ds = PreImpresion.Current.ds;
        /// <summary>
        /// Defaults used unless CargaInicial finds aluprf, prfpag or maxalupag in ReporteParams.
        /// AluPrf is the number of client slots per participant row, PrfPag the number of
        /// participant rows per group, and MaxAluPag the largest _ReCNumCli sum a group may hold.
        /// </summary>
        int AluPrf = 4;
        int PrfPag = 4;
        int MaxAluPag = 12;

        public FormRelacionPracticaB()
        {
            InitializeComponent();
            this.Unloaded += FormRelacionPracticaB_Unloaded;
        }

        /// <summary>
        /// Puts back copies of the untouched snapshots under the working names, so later users of
        /// the DataSet see the tables without the padding rows.
        /// </summary>
        private void FormRelacionPracticaB_Unloaded(object sender, RoutedEventArgs e)
        {
            {
                DataTable dt = ds.Tables["UsuariosCompletoOriginal"].Copy();
                dt.TableName = "UsuariosCompleto";
                if (ds.Tables.Contains(dt.TableName))
                {
                    ds.Tables.Remove(dt.TableName);
                }
                ds.Tables.Add(dt);
            }

            {
                DataTable dt = ds.Tables["RelacionClientesCompletoOriginal"].Copy();
                dt.TableName = "RelacionClientesCompleto";
                if (ds.Tables.Contains(dt.TableName))
                {
                    ds.Tables.Remove(dt.TableName);
                }
                ds.Tables.Add(dt);
            }
        }

        protected async override Task BaseLoaded()
        {
            await base.BaseLoaded();

            // Snapshots are taken only when absent, so the first captured state is kept across
            // reloads and the padding is never applied twice.
            if (!ds.Tables.Contains("UsuariosCompletoOriginal"))
            {
                DataTable dt = ds.Tables["UsuariosCompleto"].Copy();
                dt.TableName = "UsuariosCompletoOriginal";
                ds.Tables.Add(dt);
            }

            if (!ds.Tables.Contains("RelacionClientesCompletoOriginal"))
            {
                DataTable dt = ds.Tables["RelacionClientesCompleto"].Copy();
                dt.TableName = "RelacionClientesCompletoOriginal";
                ds.Tables.Add(dt);
            }
        }

        public override async Task CargaInicial()
        {
            try
            {
                await BaseLoaded();

                if (mPreImpresion.ReporteParams.ContainsKey("aluprf"))
                {
                    AluPrf = Convert.ToInt32(mPreImpresion.ReporteParams["aluprf"]);
                }
                if (mPreImpresion.ReporteParams.ContainsKey("prfpag"))
                {
                    PrfPag = Convert.ToInt32(mPreImpresion.ReporteParams["prfpag"]);
                }
                if (mPreImpresion.ReporteParams.ContainsKey("maxalupag"))
                {
                    MaxAluPag = Convert.ToInt32(mPreImpresion.ReporteParams["maxalupag"]);
                }

                await CargaDatos();

                dtForm.RowChanged += DtForm_RowChanged;
            }
            catch (Exception ex)
            {
                ErrorLog.Current.AddErrorLog(ex);
            }
        }

        /// <summary>
        /// Rebuilds both working tables from the snapshots. Participants with more than AluPrf
        /// clients are split into several rows, every participant row is padded to AluPrf client
        /// rows, blank participants are inserted where requested or where a group would be too
        /// full, and the count is made a multiple of PrfPag.
        /// </summary>
        public override async Task CargaDatos()
        {
            await base.CargaDatos();

            // Blancos lists 1-based positions where a blank participant must be placed. An empty
            // field still splits into one empty entry, which is why the Trim check further down is
            // needed.
            System.Collections.ArrayList Blancos = new System.Collections.ArrayList(drForm["Blancos"].ToString().Split(','));

            DataTable dtParticipantes = ds.Tables["UsuariosCompletoOriginal"].Copy();
            dtParticipantes.TableName = "UsuariosCompleto";
            DataTable dtClientes = ds.Tables["RelacionClientesCompletoOriginal"].Copy();
            dtClientes.TableName = "RelacionClientesCompleto";

            // Clone copies only the schema. Split participant rows collect here and are merged in
            // after the loop.
            DataTable dtPartiNew = dtParticipantes.Clone();

            #region Crear filas Vacias
            foreach (DataRow dr in dtParticipantes.Rows)
            {
                // numfilas is the rounded-up number of AluPrf-sized chunks and cre is the size of
                // the last partial chunk. For cl=10 and AluPrf=4, numfilas=3 and cre=2.
                int cl = Fun.ToInt(dr["_ReCNumCli"], 0);
                int numfilas = cl / AluPrf;
                int cre = cl % AluPrf;
                if (cre != 0)
                    numfilas++;

                // A participant with fewer than AluPrf clients gets placeholder client rows up to
                // AluPrf. For cl=1 three are added. A participant with exactly AluPrf clients
                // enters neither branch.
                while (cl < AluPrf)
                {
                    DataRow Cliente = dtClientes.NewRow();
                    Cliente["_nRow"] = 99999999;
                    Cliente["ReCId"] = Guid.NewGuid();
                    Cliente["ReAPrfUsuId"] = dr["UsuId"];
                    Cliente["ReCOrden"] = 99999999;
                    dtClientes.Rows.Add(Cliente);
                    cl++;
                }

                if (cl > AluPrf)
                {
                    int crear = 1;
                    int pasar = 1;

                    // The participant's clients are numbered 1..cl in ReCOrden, in the order
                    // Select returns them, so that each chunk can be picked by range.
                    foreach (DataRow drc in dtClientes.Select("ReAPrfUsuId = '" + dr["UsuId"] + "'"))
                    {
                        drc["ReCOrden"] = pasar++;
                    }

                    for (int i = 1; i <= numfilas; i++)
                    {
                        Guid Us = Guid.NewGuid();
                        DataRow newusu = dtPartiNew.NewRow();
                        newusu.ItemArray = dr.ItemArray;
                        newusu["UsuId"] = Us;
                        newusu["_ReCNumCli"] = cre != 0 && i == numfilas ? cre : AluPrf;
                        dtPartiNew.Rows.Add(newusu);

                        // Chunk i takes the clients with ReCOrden in [crear, crear+size). For
                        // cl=10 the chunks are 1–4, 5–8 and 9–10, and the last one is padded with
                        // two placeholders.
                        DataRow[] Drc = dtClientes.Select("ReAPrfUsuId = '" + dr["UsuId"] + "' and ReCOrden < " + ((int)newusu["_ReCNumCli"] + crear).ToString() + " and ReCOrden >= " + crear.ToString());
                        crear += (int)newusu["_ReCNumCli"];
                        for (int j = Drc.Length; j < AluPrf; j++)
                        {
                            DataRow ncp = dtClientes.NewRow();
                            ncp["_nRow"] = 99999999;
                            ncp["ReCId"] = Guid.NewGuid();
                            ncp["ReAPrfUsuId"] = Us;
                            ncp["ReCOrden"] = 99999999;
                            dtClientes.Rows.Add(ncp);
                        }
                        foreach (DataRow drc in Drc)
                        {
                            drc["ReAPrfUsuId"] = Us;
                        }
                    }

                    // The original row is marked deleted. The sorted view built below shows only
                    // current rows, so deleted participants are left out of the rebuilt table.
                    dr.Delete();
                }
            }

            dtParticipantes.Merge(dtPartiNew);
            #endregion

            while (true)
            {
                // ordenar participantes
                dtParticipantes.DefaultView.Sort = "ReAOrden ASC, _ReCNumCli DESC";
                // ToTable yields a new table in ReAOrden order, and for equal ReAOrden the row
                // with more clients comes first. An inserted blank, which has 0 clients and shares
                // its ReAOrden with the row before it, therefore lands just after that row, and
                // renumbering then gives it its own position.
                dtParticipantes = dtParticipantes.DefaultView.ToTable();

                int orden = 1;
                // renumerar orden
                foreach (DataRow dr in dtParticipantes.Rows)
                {
                    dr["ReAOrden"] = orden++;
                }

                // Domdular filas por página y renumerar hojas en blanco;
                int Na = 0;
                int Ac = 0;
                int Bl = 0;
                int Num = 0;
                bool insertar = false;

                // Requested blanks are handled one per pass. Each position is removed from Blancos
                // once used, so the while loop keeps making passes until none remain.
                if (Blancos.Count > 0 && drForm["Blancos"].ToString().Trim().Length > 0)
                {
                    foreach (DataRow dr in dtParticipantes.Rows)
                    {
                        Num++;
                        if (Blancos.Contains(Num.ToString()))
                        {
                            Blancos.Remove(Num.ToString());
                            insertar = true;
                            break;
                        }
                        else
                        {
                            // Bl tracks the ReAOrden of the row before the current position (0 at
                            // the first row), which is where the blank is anchored.
                            Bl = Fun.ToInt(dr["ReAOrden"], 0);
                        }
                    }
                }

                if (!insertar)
                {
                    // Sums _ReCNumCli over each group of PrfPag rows. If a full group exceeds
                    // MaxAluPag, a blank goes in after the group's second-to-last row, pushing its
                    // last row into the next group. For example, 4,4,4,4 against 12 gives a sum of
                    // 16, so the group becomes 4,4,4,blank.
                    foreach (DataRow dr in dtParticipantes.Rows)
                    {
                        Ac += Fun.ToInt(dr["_ReCNumCli"], 0);

                        Na++;
                        if (Na % PrfPag == 0)
                        {
                            // Ac is reset only for groups that fit. A group that overflows ends
                            // the scan and causes another pass.
                            if (Ac > MaxAluPag)
                            {
                                insertar = true;
                                break;
                            }
                            Ac = 0;
                        }

                        Bl = Fun.ToInt(dr["ReAOrden"], 0);
                    }
                }

                // No blank was needed in this pass, so the layout is final.
                if (!insertar)
                {
                    break;
                }

                // Añadir participante en blanco
                {
                    Guid NewPrf = Guid.NewGuid();
                    DataRow newprf = dtParticipantes.NewRow();
                    newprf["UsuId"] = NewPrf;
                    newprf["ReAOrden"] = Bl;
                    newprf["_ReCNumCli"] = 0;
                    dtParticipantes.Rows.Add(newprf);
                    for (int f = 0; f < AluPrf; f++)
                    {
                        newprf = dtClientes.NewRow();
                        newprf["_nRow"] = 99999999;
                        newprf["ReCId"] = Guid.NewGuid();
                        newprf["ReAPrfUsuId"] = NewPrf;
                        newprf["ReCOrden"] = 99999999;
                        dtClientes.Rows.Add(newprf);
                    }
                }
            }

            // The participant count is rounded up to a multiple of PrfPag. For 10 rows and PrfPag
            // 4, two blank participants with AluPrf placeholder clients each are appended at the
            // end.
            int Final = dtParticipantes.Rows.Count;
            while (Final % PrfPag != 0)
            {
                Final++;
            }

            while (dtParticipantes.Rows.Count < Final)
            {
                Guid NewPrf = Guid.NewGuid();
                DataRow newprf = dtParticipantes.NewRow();
                newprf["UsuId"] = NewPrf;
                newprf["ReAOrden"] = 99999999;
                newprf["_ReCNumCli"] = 0;
                dtParticipantes.Rows.Add(newprf);
                for (int f = 0; f < AluPrf; f++)
                {
                    newprf = dtClientes.NewRow();
                    newprf["_nRow"] = 99999999;
                    newprf["ReCId"] = Guid.NewGuid();
                    newprf["ReAPrfUsuId"] = NewPrf;
                    newprf["ReCOrden"] = 99999999;
                    dtClientes.Rows.Add(newprf);
                }
            }

            // The shared tables are replaced only at the end, so the snapshots stay untouched and
            // the next CargaDatos starts from them again.
            if (ds.Tables.Contains(dtParticipantes.TableName))
            {
                ds.Tables.Remove(dtParticipantes.TableName);
            }
            ds.Tables.Add(dtParticipantes);

            if (ds.Tables.Contains(dtClientes.TableName))
            {
                ds.Tables.Remove(dtClientes.TableName);
            }
            ds.Tables.Add(dtClientes);
        }
    }
}
