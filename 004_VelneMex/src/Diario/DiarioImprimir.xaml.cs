/*
 * Collects the ticked teachers or vehicles and the chosen calendar day, then fills dsImprimir with
 * tables for a daily and weekly printout: booked lessons for the day and for its Monday-to-Sunday
 * week, copies of those with empty free slots added, and details of the selection. Aceptar_Click
 * drives the flow: it reads ids from the bound view, queries DbCore and calls PonHorariosVacios
 * once for the day and once for the week. Teacher free slots come from their stored schedules,
 * vehicle free slots from a fixed half-hour grid. In week mode the slots are pivoted so each row
 * holds one entry per weekday column.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace VelneMex.Diario
{
    /// <summary>
    /// Lógica de interacción para DiarioImprimir.xaml
    /// </summary>
    public partial class DiarioImprimir : BaseControlModal
    {
        /// <summary>
        /// The Loaded handler is wired here, so the list binding and the starting date are taken
        /// only once the calendar exists.
        /// </summary>
        public DiarioImprimir()
        {
            InitializeComponent();
            Loaded += DiarioImprimir_Loaded;
        }

        private void DiarioImprimir_Loaded(object sender, RoutedEventArgs e)
        {
            // dv has to be set by the caller before the control loads; its rows need boolean
            // "Activo" and Guid "Value" columns, which Aceptar_Click reads.
            List.ItemsSource = dv;

            // The date shown on load is kept so the calendar mouse-leave handler can tell whether
            // the user picked a different day. The calendar must already have a selected date
            // here, or Value throws.
            selFecha = mCalendar.SelectedDate.Value;

        }

        private DateTime selFecha;
        /// <summary>
        /// When true, the ticked ids are treated as teacher ids; when false, as vehicle ids. This
        /// also picks which query fills the "Seleccion" data.
        /// </summary>
        public bool OwnerKeyPrf { get; set; }

        /// <summary>
        /// Reading needs a selected date. Setting also moves DisplayDate so the calendar shows the
        /// month that holds the new day.
        /// </summary>
        public DateTime Fecha
        {
            get { return mCalendar.SelectedDate.Value; }
            set
            {
                mCalendar.SelectedDate = value;
                mCalendar.DisplayDate = value;
            }
        }

        /// <summary>
        /// Rows of the selectable list bound on load; each ticked row adds its "Value" id to the
        /// request.
        /// </summary>
        public DataView dv;
        /// <summary>
        /// Rebuilt on every accept; it ends up holding "Clases", "ClasesWeek", the free-slot table
        /// for one of the two modes and the selection table.
        /// </summary>
        public DataSet dsImprimir;

        /// <summary>
        /// Nothing happens without a selected date. The steps are: gather ids, check at least one
        /// is ticked, load the day and add its free slots, load the week and add its free slots,
        /// load the selection details, and only then pass control to the base accept. The method is
        /// async void, so callers such as the calendar handlers do not wait for it.
        /// </summary>
        public override async void Aceptar_Click(object sender, RoutedEventArgs e)
        {

            if (mCalendar.SelectedDate != null)
            {
                dsImprimir = new DataSet();
                List<Guid> PrfIds = new List<Guid>();
                List<Guid> VihIdsu = new List<Guid>();

                // Each ticked row goes to only one list, chosen by OwnerKeyPrf, so the other list
                // stays empty and PonHorariosVacios skips that branch.
                foreach (DataRowView dr in (DataView)List.ItemsSource)
                    if ((bool)dr["Activo"])
                        if (OwnerKeyPrf)
                            PrfIds.Add((Guid)dr["Value"]);
                        else
                            VihIdsu.Add((Guid)dr["Value"]);

                // In teacher mode this becomes a comma-separated list of the ids in SQL form for
                // the recipients query. In vehicle mode it stays empty.
                string PrfId = string.Empty;
                if (OwnerKeyPrf)
                {
                    if (PrfIds.Count == 0)
                    {
                        Alertas.Toast("Seleccione al menos un profesor.", ToastTipos.Info);
                        return;
                    }

                    foreach (Guid Prf in PrfIds)
                        Fun.Concatena(ref PrfId, Fun.ToSql(Prf), ", ");
                }
                else
                {
                    if (VihIdsu.Count == 0)
                    {
                        Alertas.Toast("Seleccione al menos un vehículo.", ToastTipos.Info);
                        return;
                    }
                }


                // The day's booked lessons, queried with the same date as start and end.
                // PonHorariosVacios reads that equality as single-day mode.
                DataTable Dat = await DbCore.Diario(PrfIds, VihIdsu, Fecha, Fecha, true);
                // Recipients for the daily sending type, filtered by the teacher id list built
                // above.
                DataTable Email = await DbCore.GetEnviar("Usu", PrfId, TorleLio.dbAccess.TiposEnvio.Diario);

                foreach (DataRow Row in Email.Rows)
                {
                    // Spaces are removed before validation and before storing, so an address typed
                    // with stray spaces still passes; rows that fail validation are dropped.
                    if (Fun.ValidateEmail(Row["Destinatario"].ToString().ToString().Replace(" ", "")))
                    {

                        ListaEmails.Add(Row["Destinatario"].ToString().ToString().Replace(" ", ""));
                    }
                }

                // Any earlier "Clases" table is removed first, because a DataSet rejects two
                // tables with the same name.
                Dat.TableName = "Clases";
                if (dsImprimir.Tables.Contains("Clases"))
                    dsImprimir.Tables.Remove("Clases");

                dsImprimir.Tables.Add(Dat);

                // Single-day call, so this adds "ClasesConVacios": the day's lessons plus a row
                // for each free slot.
                await PonHorariosVacios(Dat, PrfIds, VihIdsu, Fecha, Fecha);

                // DayOfWeek gives Sunday as 0; mapping it to 7 gives Monday=1 … Sunday=7. Example:
                // a Wednesday is 3, so FechaIni = Fecha − 2 days, a Monday; a Sunday is 7, so it
                // goes back 6 days to the Monday before.
                int DiaSemana = (int)Fecha.DayOfWeek;
                if (DiaSemana == 0) DiaSemana = 7;
                DateTime FechaIni = Fecha.AddDays(1 - DiaSemana);
                DateTime FechaFin = FechaIni.AddDays(6);

                // Lessons for the whole Monday-to-Sunday week. Because the range now spans seven
                // days, the next PonHorariosVacios call builds the pivoted "ClasesConVaciosWeek"
                // table.
                Dat = await DbCore.Diario(PrfIds, VihIdsu, FechaIni, FechaFin, true);
                Dat.TableName = "ClasesWeek";

                if (dsImprimir.Tables.Contains("ClasesWeek"))
                    dsImprimir.Tables.Remove("ClasesWeek");
                dsImprimir.Tables.Add(Dat);

                await PonHorariosVacios(Dat, PrfIds, VihIdsu, FechaIni, FechaFin);

                if (OwnerKeyPrf)
                    Dat = await DbCore.DiarioProfesores(PrfIds);
                else
                    Dat = await DbCore.DiarioVehiculos(VihIdsu);


                if (dsImprimir.Tables.Contains("Seleccion"))
                    dsImprimir.Tables.Remove("Seleccion");

                // The week start is written into row 0 so the report can head the week. The table
                // returned for the selection must therefore have at least one row.
                Dat.Columns.Add("FechaIni", typeof(DateTime));
                Dat.Rows[0]["FechaIni"] = FechaIni;

                dsImprimir.Tables.Add(Dat);

                // Runs only after every table is in dsImprimir, and never on the early returns
                // above.
                base.Aceptar_Click(sender, null);

            }
        }

        /// <summary>
        /// Adds free-slot rows for each teacher and vehicle id over FechaIni..FechaFin and stores
        /// the result in dsImprimir. With one day it stores a copy of dt with empty slots appended
        /// ("ClasesConVacios"). With a range it stores a grid ("ClasesConVaciosWeek") where column
        /// suffixes 1–7 are weekdays and each row takes the next lesson or slot of each day for one
        /// owner.
        /// </summary>
        private async Task PonHorariosVacios(DataTable dt, List<Guid> PrfIds, List<Guid> VihIds, DateTime FechaIni, DateTime FechaFin)
        {
            // Schedules are fetched for teacher ids only; vehicle slots do not use them.
            DataTable DatHorarios = await DbCore.Horarios(PrfIds, FechaIni, FechaFin);

            DataTable DatClases = dt.Copy();
            DatClases.TableName = "ClasesConVacios";

            // Picks the mode: equal dates mean one day; a range means the weekly grid.
            bool FechaSelDistinta = !FechaIni.Equals(FechaFin);

            DataTable DatClasesWeek = new DataTable();
            DatClasesWeek.TableName = "ClasesConVaciosWeek";
            // Only these five dt columns are repeated per day in the grid; other class columns are
            // left out of it.
            List<string> ColumnsRows = new List<string>() { "_ClaDiaSem", "ClaFecha", "_CliNombreCompleto", "ClaMinutos", "ClaObs" };
            if (FechaSelDistinta)
            {
                DatClasesWeek.Columns.Add("ClaSelId", typeof(Guid));

                foreach (DataColumn Column in dt.Columns)
                {
                    if (ColumnsRows.Contains(Column.ColumnName))
                    {
                        // TotalDays for Monday..Sunday is 6, so each listed column gets suffixes 1
                        // to 7, matching the Monday=1 … Sunday=7 numbers used to fill them. A
                        // range not starting on Monday would misalign the two.
                        for (int i = 1; i <= FechaFin.Subtract(FechaIni).TotalDays + 1; i++)
                        {
                            DatClasesWeek.Columns.Add(Column.ColumnName + i.ToString(), Column.DataType);
                        }
                    }
                }
            }


            // An empty copy of the grid's schema, taken before any rows are added. Each owner's
            // pivoted rows are merged into it, and it keeps the name "ClasesConVaciosWeek".
            DataTable dtClone2 = DatClasesWeek.Clone();


            foreach (Guid PrfId in PrfIds)
            {
                foreach (DateTime Dia in DbCore.CadaDia(FechaIni, FechaFin))
                {
                    int ClaDiaSem = (int)Dia.DayOfWeek;
                    if (ClaDiaSem == 0) ClaDiaSem = 7;

                    if (FechaSelDistinta)
                    {
                        DataTable DatClass = dt.Copy();
                        // Week mode first copies each booked lesson of this owner on this day into
                        // the grid table, under the day-suffixed columns, tagged with the owner in
                        // ClaSelId.
                        foreach (DataRow RowClass in DatClass.Select("ClaPrfUsuId = '" + PrfId + "' and ClaFecha >= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 00:00:00' and ClaFecha <= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 23:59:59'"))
                        {
                            DataRow drClass2 = DatClasesWeek.NewRow();
                            foreach (DataColumn ColumnRow in RowClass.Table.Columns)
                            {
                                if (ColumnsRows.Contains(ColumnRow.ColumnName))
                                {
                                    drClass2[ColumnRow.ColumnName + ClaDiaSem.ToString()] = RowClass[ColumnRow.ColumnName];
                                }
                            }
                            drClass2["ClaSelId"] = PrfId;
                            DatClasesWeek.Rows.Add(drClass2);
                        }
                    }

                    // Schedule rows apply when they belong to this teacher, are active on this
                    // weekday (HorD1…HorD7) and this day falls inside their optional start and end
                    // dates; a null bound is open.
                    foreach (DataRow RowHorario in DatHorarios.Select("HorUsuId = '" + PrfId + "' and HorD" + ClaDiaSem + "=1 and (HorFInicio is null or HorFInicio <= '" + Dia.ToString() + "') and (HorFFinal is null or HorFFinal >= '" + Dia.ToString() + "')"))
                    {
                        int MinHoras = Convert.ToInt32(RowHorario["HorMinutos"].ToString());
                        // Walks the slots from start to end time in steps of HorMinutos. Example:
                        // 08:00–10:00 with 30 gives 480, 510, 540, 570, that is 08:00 to 09:30.
                        // HorMinutos must be positive for the loop to advance.
                        for (int IdHorario = HoraToMinutos(RowHorario["HorHInicio"].ToString()); IdHorario < HoraToMinutos(RowHorario["HorHFinal"].ToString()); IdHorario += MinHoras)
                        {
                            string hora = MinutosToHora(IdHorario);
                            string fechacompleta = Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " " + hora;


                            // A lesson starting exactly at the slot time already fills it, so no
                            // empty row is added.
                            if (dt.Select("ClaPrfUsuId = '" + PrfId + "' and ClaFecha = '" + fechacompleta + "'").Length == 0)
                            {
                                DataRow[] drsAntes = dt.Select("ClaPrfUsuId = '" + PrfId + "' and ClaFecha < '" + fechacompleta + "' and ClaFecha >= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 00:00:00' and ClaFecha <= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 23:59:59'", "ClaFecha");
                                // Lessons of the same day starting after the slot but before it
                                // ends, that is within MinHoras minutes.
                                DataRow[] drsDespues = dt.Select("ClaPrfUsuId = '" + PrfId + "' and ClaFecha > '" + fechacompleta + "' and ClaFecha < '" + Convert.ToDateTime(fechacompleta).AddMinutes(MinHoras) + "' and ClaFecha >= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 00:00:00' and ClaFecha <= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 23:59:59'", "ClaFecha");
                                // A lesson starting inside the slot makes it unusable, so the slot
                                // is skipped.
                                if (drsDespues.Length != 0)
                                    continue;
                                if (drsAntes.Length != 0)
                                {
                                    // Only the latest earlier lesson of the day is checked, since
                                    // the rows are sorted by ClaFecha.
                                    string hora2 = ((DateTime)drsAntes[drsAntes.Length - 1]["ClaFecha"]).ToString("HH:mm");
                                    // If an earlier lesson that day starts at 7:00 and lasts 30
                                    // minutes, it ends at 7:30. That is not past a 7:30 slot, so
                                    // the slot is kept. A lesson that starts inside the slot also
                                    // drops it.
                                    if (HoraToMinutos(hora2) + (int)drsAntes[drsAntes.Length - 1]["ClaMinutos"] > IdHorario//7:00+30<=7:30
                                        || drsDespues.Length != 0)
                                        continue;
                                }

                                // The empty slot has no client or notes, only day, time, length
                                // and owner, so the report can print it as free.
                                DataRow drClass2 = DatClases.NewRow();

                                drClass2["_ClaDiaSem"] = ClaDiaSem;
                                drClass2["ClaFecha"] = Convert.ToDateTime(fechacompleta);
                                drClass2["ClaMinutos"] = RowHorario["HorMinutos"];
                                drClass2["ClaPrfUsuId"] = PrfId;
                                DatClases.Rows.Add(drClass2);

                                // In week mode the same slot also goes into the grid under the
                                // column for its weekday.
                                if (FechaSelDistinta)
                                {
                                    DataRow drClass2Week = DatClasesWeek.NewRow();

                                    drClass2Week["_ClaDiaSem" + ClaDiaSem.ToString()] = ClaDiaSem;
                                    drClass2Week["ClaFecha" + ClaDiaSem.ToString()] = Convert.ToDateTime(fechacompleta);
                                    drClass2Week["ClaMinutos" + ClaDiaSem.ToString()] = RowHorario["HorMinutos"];
                                    drClass2Week["ClaSelId"] = PrfId;
                                    DatClasesWeek.Rows.Add(drClass2Week);
                                }
                            }
                        }
                    }
                }
                // Pivots this teacher's grid rows: for each day, its entries sorted by time become
                // a list. The grid then gets as many rows as the longest list, and row i holds the
                // i-th entry of each day.
                if (FechaSelDistinta)
                {
                    ArrayList DRows = new ArrayList();
                    int intMaximoElementos = 0;
                    foreach (DateTime Dia in DbCore.CadaDia(FechaIni, FechaFin))
                    {
                        int ClaDiaSem = (int)Dia.DayOfWeek;
                        if (ClaDiaSem == 0) ClaDiaSem = 7;
                        // The filter keeps only this owner's rows whose column for this day holds
                        // a time on that day. Rows from other days have that column null and drop
                        // out.
                        DataRow[] drsWeek = ((DataTable)DatClasesWeek.Copy()).Select("ClaSelId = '" + PrfId + "' and ClaFecha" + ClaDiaSem + " >= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 00:00:00' and ClaFecha" + ClaDiaSem + " <= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 23:59:59'", "ClaFecha" + ClaDiaSem);
                        // Example: 3 entries on Monday and 5 on Tuesday give 5 grid rows; Monday's
                        // columns stay empty in the last two.
                        intMaximoElementos = drsWeek.Length > intMaximoElementos ? drsWeek.Length : intMaximoElementos;
                        DRows.Add(drsWeek);
                    }
                    int intDiaSem = 0;

                    // Rows are pre-created here so the fill loop can address them by index.
                    DataTable DatClasesWeek2 = DatClasesWeek.Clone();
                    while (DatClasesWeek2.Rows.Count < intMaximoElementos)
                    {
                        DataRow drClass2 = DatClasesWeek2.NewRow();
                        DatClasesWeek2.Rows.Add(drClass2);
                    }

                    // intDiaSem counts the lists from 1 in day order, which matches the weekday
                    // suffix because the range starts on Monday.
                    foreach (DataRow[] DRowArray in DRows)
                    {
                        intDiaSem++;
                        int i = 0;
                        foreach (DataRow DataRow in DRowArray)
                        {
                            DatClasesWeek2.Rows[i].SetField("_ClaDiaSem"+ intDiaSem, DataRow["_ClaDiaSem" + intDiaSem]);
                            DatClasesWeek2.Rows[i].SetField("ClaFecha" + intDiaSem, DataRow["ClaFecha" + intDiaSem]);
                            DatClasesWeek2.Rows[i].SetField("_CliNombreCompleto" + intDiaSem, DataRow["_CliNombreCompleto" + intDiaSem]);
                            DatClasesWeek2.Rows[i].SetField("ClaObs" + intDiaSem, DataRow["ClaObs" + intDiaSem]);
                            DatClasesWeek2.Rows[i].SetField("ClaMinutos" + intDiaSem, DataRow["ClaMinutos" + intDiaSem]);
                            DatClasesWeek2.Rows[i].SetField("ClaSelId", PrfId);
                            i++;
                        }
                    }
                    // Merge appends this owner's pivoted rows, so the final grid lists owners one
                    // after another.
                    dtClone2.Merge(DatClasesWeek2);
                }
            }




            // Vehicles follow the same steps as teachers, but with no stored schedule: every day
            // is checked against a fixed grid.
            foreach (Guid VihId in VihIds)
            {
                foreach (DateTime Dia in DbCore.CadaDia(FechaIni, FechaFin))
                {
                    int ClaDiaSem = (int)Dia.DayOfWeek;
                    if (ClaDiaSem == 0) ClaDiaSem = 7;

                    if (FechaSelDistinta)
                    {
                        DataTable DatClass = dt.Copy();
                        foreach (DataRow RowClass in DatClass.Select("ClaVehId = '" + VihId + "' and ClaFecha >= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 00:00:00' and ClaFecha <= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 23:59:59'"))
                        {
                            DataRow drClass2 = DatClasesWeek.NewRow();
                            foreach (DataColumn ColumnRow in RowClass.Table.Columns)
                            {
                                if (ColumnsRows.Contains(ColumnRow.ColumnName))
                                {
                                    drClass2[ColumnRow.ColumnName + ClaDiaSem.ToString()] = RowClass[ColumnRow.ColumnName];
                                }
                            }
                            drClass2["ClaSelId"] = VihId;
                            DatClasesWeek.Rows.Add(drClass2);
                        }
                    }

                    int MinHoras = Convert.ToInt32("30".ToString());
                    // The grid runs from 360 to 1350 minutes, 06:00 through 22:30, giving 34 slots
                    // of 30 minutes.
                    for (int IdHorario = HoraToMinutos("06:00".ToString()); IdHorario < HoraToMinutos("23:00".ToString()); IdHorario += MinHoras)
                    {
                        string hora = MinutosToHora(IdHorario);
                        string fechacompleta = Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " " + hora;

                        if (dt.Select("ClaVehId = '" + VihId + "' and ClaFecha = '" + fechacompleta + "'").Length == 0)
                        {
                            DataRow[] drsAntes = dt.Select("ClaVehId = '" + VihId + "' and ClaFecha < '" + fechacompleta + "' and ClaFecha >= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 00:00:00' and ClaFecha <= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 23:59:59'", "ClaFecha");
                            DataRow[] drsDespues = dt.Select("ClaVehId = '" + VihId + "' and ClaFecha > '" + fechacompleta + "' and ClaFecha < '" + Convert.ToDateTime(fechacompleta).AddMinutes(MinHoras) + "' and ClaFecha >= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 00:00:00' and ClaFecha <= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 23:59:59'", "ClaFecha");
                            // Unlike the teacher branch, a lesson starting inside the slot drops
                            // it only when an earlier lesson exists that day. Otherwise the slot
                            // is kept.
                            if (drsAntes.Length != 0)
                            {
                                string hora2 = ((DateTime)drsAntes[drsAntes.Length - 1]["ClaFecha"]).ToString("HH:mm");
                                if (HoraToMinutos(hora2) + (int)drsAntes[drsAntes.Length - 1]["ClaMinutos"] > IdHorario//7:00+30<=7:30
                                    || drsDespues.Length != 0)
                                    continue;
                            }

                            DataRow drClass2 = DatClases.NewRow();

                            drClass2["_ClaDiaSem"] = ClaDiaSem;
                            drClass2["ClaFecha"] = Convert.ToDateTime(fechacompleta);
                            // Vehicle slots always get the fixed 30-minute length.
                            drClass2["ClaMinutos"] = MinHoras;
                            drClass2["ClaVehId"] = VihId;
                            DatClases.Rows.Add(drClass2);

                            if (FechaSelDistinta)
                            {
                                DataRow drClass2Week = DatClasesWeek.NewRow();

                                drClass2Week["_ClaDiaSem" + ClaDiaSem.ToString()] = ClaDiaSem;
                                drClass2Week["ClaFecha" + ClaDiaSem.ToString()] = Convert.ToDateTime(fechacompleta);
                                drClass2Week["ClaMinutos" + ClaDiaSem.ToString()] = MinHoras;
                                drClass2Week["ClaSelId"] = VihId;
                                DatClasesWeek.Rows.Add(drClass2Week);
                            }
                        }
                    }
                }
                // Same pivot as for teachers, keyed by the vehicle id in ClaSelId.
                if (FechaSelDistinta)
                {
                    ArrayList DRows = new ArrayList();
                    int intMaximoElementos = 0;
                    foreach (DateTime Dia in DbCore.CadaDia(FechaIni, FechaFin))
                    {
                        int ClaDiaSem = (int)Dia.DayOfWeek;
                        if (ClaDiaSem == 0) ClaDiaSem = 7;
                        DataRow[] drsWeek = ((DataTable)DatClasesWeek.Copy()).Select("ClaSelId = '" + VihId + "' and ClaFecha" + ClaDiaSem + " >= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 00:00:00' and ClaFecha" + ClaDiaSem + " <= '" + Dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " 23:59:59'", "ClaFecha" + ClaDiaSem);
                        intMaximoElementos = drsWeek.Length > intMaximoElementos ? drsWeek.Length : intMaximoElementos;
                        DRows.Add(drsWeek);
                    }
                    int intDiaSem = 0;

                    DataTable DatClasesWeek2 = DatClasesWeek.Clone();
                    while (DatClasesWeek2.Rows.Count < intMaximoElementos)
                    {
                        DataRow drClass2 = DatClasesWeek2.NewRow();
                        DatClasesWeek2.Rows.Add(drClass2);
                    }

                    foreach (DataRow[] DRowArray in DRows)
                    {
                        intDiaSem++;
                        int i = 0;
                        foreach (DataRow DataRow in DRowArray)
                        {
                            DatClasesWeek2.Rows[i].SetField("_ClaDiaSem" + intDiaSem, DataRow["_ClaDiaSem" + intDiaSem]);
                            DatClasesWeek2.Rows[i].SetField("ClaFecha" + intDiaSem, DataRow["ClaFecha" + intDiaSem]);
                            DatClasesWeek2.Rows[i].SetField("_CliNombreCompleto" + intDiaSem, DataRow["_CliNombreCompleto" + intDiaSem]);
                            DatClasesWeek2.Rows[i].SetField("ClaObs" + intDiaSem, DataRow["ClaObs" + intDiaSem]);
                            DatClasesWeek2.Rows[i].SetField("ClaMinutos" + intDiaSem, DataRow["ClaMinutos" + intDiaSem]);
                            DatClasesWeek2.Rows[i].SetField("ClaSelId", VihId);
                            i++;
                        }
                    }
                    dtClone2.Merge(DatClasesWeek2);
                }
            }

            // Only one free-slot table is stored per call, chosen by the mode; an earlier table
            // with the same name is removed first.
            if (FechaSelDistinta)
            {
                if (dsImprimir.Tables.Contains("ClasesConVaciosWeek"))
                    dsImprimir.Tables.Remove("ClasesConVaciosWeek");
                dsImprimir.Tables.Add(dtClone2);
            }
            if (!FechaSelDistinta)
            {
                if (dsImprimir.Tables.Contains("ClasesConVacios"))
                    dsImprimir.Tables.Remove("ClasesConVacios");
                dsImprimir.Tables.Add(DatClases);
            }
        }

        /// <summary>
        /// Reads hours and minutes from the first two colon-separated parts; any seconds part is
        /// ignored. Example: "07:30" gives 7×60+30 = 450. The text must hold at least one colon.
        /// </summary>
        private int HoraToMinutos(string Hora)
        {
            string[] HoraSecs = Hora.Split(':');
            return Convert.ToInt32(HoraSecs[0]) * 60 + Convert.ToInt32(HoraSecs[1]);
        }

        /// <summary>
        /// Inverse of HoraToMinutos with zero padding. Example: 450 gives hour 7 and remainder 30,
        /// so "07:30".
        /// </summary>
        private string MinutosToHora(int Minutos)
        {
            int Hora = Minutos / 60;
            return Hora.ToString().PadLeft(2, '0') + ":" + (Minutos - (Hora * 60)).ToString().PadLeft(2, '0');

        }

        /// <summary>
        /// Re-runs the accept only when the calendar date differs from the one taken at load.
        /// </summary>
        private void Calendar_MouseLeave(object sender, MouseButtonEventArgs e)
        {
            if (Fecha != selFecha) Aceptar_Click(sender, null);
        }

        /// <summary>
        /// Both branches make the same call, so a double click accepts whatever the date.
        /// </summary>
        private void Calendar_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Fecha != selFecha)
            {
                Aceptar_Click(sender, null);
            }
            else
                Aceptar_Click(sender, null);
        }

        /// <summary>
        /// Stays the same list across accepts; each accept adds the validated, space-free recipient
        /// addresses.
        /// </summary>
        public List<string> ListaEmails = new List<string>();

    }
}
