/*
 * Seeds and refreshes a group of configuration-held account values, then turns each row returned
 * by getBusFacturas into rows in three DataSets and passes each DataSet to generaFichero.
 * RunExportAsync first writes nine default settings when the -486876845 setting reads as an empty
 * string, then runs seven check-and-reset blocks; each one calls resetCuenta, writes null to its
 * setting and records a string in savedHandler.Items. The main loop builds numbered entries in
 * journalEntries, one row per entry in journalTotals and account rows in invoicesSet. It uses
 * IncludeAll to choose which of two column pairs receives each amount, and it sums detail amounts
 * per tax Guid taken from ivaContaTable. Progress goes out through Completed, and the three
 * generaFichero calls run only after every source row has been processed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace TorleLio
{
    public partial class dbAccess
    {
        private sealed partial class AsyncReportRequest
        {
            /// <summary>
            /// Returns 0 once all three files have been handed to generaFichero. The setting and
            /// reset phase runs on every call, before any export data is read, so a failure in the
            /// export still leaves those settings changed. An exception raised inside the row loop
            /// is first passed to ExcepcionesDespachador.Despacha. A new Exception with an empty
            /// message is then thrown, so the caller does not receive the original exception
            /// object.
            /// </summary>
            internal async Task<int> RunExportAsync()
            {
                // savedHandler collects a string for each reset block that runs. Host is set to
                // this request so the handler holds a reference to it when OnDataSaved is invoked
                // later.
                DataSavedHandler savedHandler = new DataSavedHandler();
                savedHandler.Host = this;
                // Set by any of the seven reset blocks. It decides whether Privilegios.Inicia is
                // called and whether the final item is added to savedHandler.Items.
                bool cuentasActualizadas = false;
                savedHandler.Items = new List<string>();
                // The default-writing block runs only while the -486876845 setting reads as an
                // empty string. The last SetConfig in the block writes that same key, so on later
                // calls the block is skipped as long as the value stays non-empty.
                if (Db.Privilegios.GetConfig(SqlTextCatalog.ResolveString(-486876845), true)=="")
                { //Creamos cuentas
                    // The -486876862 and -486876807 settings both receive the -486876813 value.
                    // Because the guard key is written last, an exception from any earlier
                    // SetConfig leaves the guard empty, and the whole block repeats on the next
                    // call.
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876862),
                        SqlTextCatalog.ResolveString(-486876813),
                        0);
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876807),
                        SqlTextCatalog.ResolveString(-486876813),
                        0);
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876817),
                        SqlTextCatalog.ResolveString(-486876900),
                        0);
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876918),
                        SqlTextCatalog.ResolveString(-486876869),
                        0);
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876895),
                        SqlTextCatalog.ResolveString(-486876463),
                        0);
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876449),
                        SqlTextCatalog.ResolveString(-486876467),
                        0);
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876421),
                        SqlTextCatalog.ResolveString(-486876444),
                        0);
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876526),
                        SqlTextCatalog.ResolveString(-486876542),
                        0);
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876845),
                        SqlTextCatalog.ResolveString(-486876536),
                        0);
                }
                // Every reset block uses the same test. It runs when GetConfigInt for its setting
                // returns 1, or when MaxConta, asked for a table key, a column key and the
                // setting's current value, gives a result that ToInt(…, 0) turns into 0. Both
                // parts are evaluated against the settings as they stand at that moment, including
                // writes made by the blocks before it.
                if (Db.Privilegios.GetConfigInt(
                    SqlTextCatalog.ResolveString(-486876862),
                    true)==1 ||
                    Db.sqlFormatter.ToInt(Db.MaxConta(
                            SqlTextCatalog.ResolveString(-486876490),
                            SqlTextCatalog.ResolveString(-486876862),
                            Db.Privilegios.GetConfig(
                            SqlTextCatalog.ResolveString(-486876862),
                            true),
                            0), 0)==0)
                {//Actualizamos cuenta
                    // resetCuenta receives the column key, the setting's current value, the table
                    // key, two more catalog strings, null and 0. The SetConfig call that follows
                    // writes null under the same key that supplied the value here.
                    Db.resetCuenta(
                        SqlTextCatalog.ResolveString(-486876862),
                        Db.Privilegios.GetConfig(
                        SqlTextCatalog.ResolveString(-486876862),
                        true),
                        SqlTextCatalog.ResolveString(-486876490),
                        SqlTextCatalog.ResolveString(-486807471),
                        SqlTextCatalog.ResolveString(-486876505),
                        null, 0);
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876862),
                        null, 0);
                    // The string added is the table key passed to MaxConta. Several blocks share a
                    // table key, so Items can hold duplicates. For example, a call in which both
                    // the -486876807 and -486876817 blocks run adds -486876592 twice.
                    cuentasActualizadas = true;
                    savedHandler.Items.Add(SqlTextCatalog.ResolveString(-486876490));
                }
                if ((Db.Privilegios.GetConfigInt(SqlTextCatalog.ResolveString(-486876807), true))==1 ||
                    (Db.sqlFormatter.ToInt(Db.MaxConta(
                        SqlTextCatalog.ResolveString(-486876592),
                        SqlTextCatalog.ResolveString(-486876602),
                        Db.Privilegios.GetConfig(SqlTextCatalog.ResolveString(-486876807), true), 0), 0) == 0))
                {//Actualizamos cuenta
                    // The last argument repeats the first block's MaxConta lookup. It reads the
                    // -486876862 setting at this point, after the first block may already have
                    // called resetCuenta and written null to it. Moving this block ahead of the
                    // first one would change the value passed.
                    Db.resetCuenta(
                        SqlTextCatalog.ResolveString(-486876602),
                        Db.Privilegios.GetConfig(
                        SqlTextCatalog.ResolveString(-486876807),
                        true),
                        SqlTextCatalog.ResolveString(-486876592),
                        SqlTextCatalog.ResolveString(-486804417),
                        SqlTextCatalog.ResolveString(-486876553),
                        SqlTextCatalog.ResolveString(-486824344),
                        Db.sqlFormatter.ToInt(Db.MaxConta(
                            SqlTextCatalog.ResolveString(-486876490),
                            SqlTextCatalog.ResolveString(-486876862),
                            Db.Privilegios.GetConfig(SqlTextCatalog.ResolveString(-486876862), true), 0), 0));
                    // The -486876807 setting is written after resetCuenta has already read it, so
                    // the reset always sees the value from before this block.
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876807),
                        null, 0);
                    cuentasActualizadas = true;
                    savedHandler.Items.Add(SqlTextCatalog.ResolveString(-486876592));
                }
                // Uses the same table and column keys as the block before it, but reads the
                // -486876817 setting. Its resetCuenta call passes -486876576 and 0 as the last two
                // arguments, where the previous block passed -486824344 and a MaxConta result.
                if ((Db.Privilegios.GetConfigInt(
                    SqlTextCatalog.ResolveString(-486876817),
                    true)==1) ||
                (Db.sqlFormatter.ToInt(Db.MaxConta(
                        SqlTextCatalog.ResolveString(-486876592),
                        SqlTextCatalog.ResolveString(-486876602),
                        Db.Privilegios.GetConfig(SqlTextCatalog.ResolveString(-486876817), true), 0), 0) == 0))
                {//Actualizamos cuenta
                    Db.resetCuenta(
                        SqlTextCatalog.ResolveString(-486876602),
                        Db.Privilegios.GetConfig(
                        SqlTextCatalog.ResolveString(-486876817),
                        true),
                        SqlTextCatalog.ResolveString(-486876592),
                        SqlTextCatalog.ResolveString(-486804417),
                        SqlTextCatalog.ResolveString(-486876553),
                        SqlTextCatalog.ResolveString(-486876576), 0);
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876817),
                        null, 0);
                    cuentasActualizadas = true;
                    savedHandler.Items.Add(SqlTextCatalog.ResolveString(-486876592));
                }
                // The -486876918 and -486876895 settings share the -486876568 table key and the
                // same reset arguments. The same two strings are also used later as the cAccount
                // column name on detail rows, chosen by IncludeAll.
                if ((Db.Privilegios.GetConfigInt(SqlTextCatalog.ResolveString(-486876918), true)==1) ||
                    (Db.sqlFormatter.ToInt(Db.MaxConta(SqlTextCatalog.ResolveString(-486876568), SqlTextCatalog.ResolveString(-486876918), Db.Privilegios.GetConfig(SqlTextCatalog.ResolveString(-486876918), true), 0), 0) == 0))
                {//Actualizamos cuenta
                    Db.resetCuenta(
                        SqlTextCatalog.ResolveString(-486876918),
                        Db.Privilegios.GetConfig(
                        SqlTextCatalog.ResolveString(-486876918),
                        true),
                        SqlTextCatalog.ResolveString(-486876568),
                        SqlTextCatalog.ResolveString(-486804969),
                        SqlTextCatalog.ResolveString(-486876648),
                        null,
                        0);
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876918),
                        null, 0);
                    cuentasActualizadas = true;
                    savedHandler.Items.Add(SqlTextCatalog.ResolveString(-486876568));
                }
                // The MaxConta lookup here reads its value from the -486876895 setting, and the
                // reset below also uses -486876895.
                if ((Db.Privilegios.GetConfigInt(SqlTextCatalog.ResolveString(-486876895), true)==1) ||
                    (Db.sqlFormatter.ToInt(Db.MaxConta(SqlTextCatalog.ResolveString(-486876568), SqlTextCatalog.ResolveString(-486876895), Db.Privilegios.GetConfig(SqlTextCatalog.ResolveString(-486876895), true), 0), 0) == 0))
                {//Actualizamos cuenta
                    // The arguments are the same as in the -486876918 block except for the setting
                    // key. If both blocks run, -486876568 appears twice in savedHandler.Items.
                    Db.resetCuenta(
                        SqlTextCatalog.ResolveString(-486876895),
                        Db.Privilegios.GetConfig(
                        SqlTextCatalog.ResolveString(-486876895),
                        true),
                        SqlTextCatalog.ResolveString(-486876568),
                        SqlTextCatalog.ResolveString(-486804969),
                        SqlTextCatalog.ResolveString(-486876648),
                        null,
                        0);
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876895),
                        null, 0);
                    cuentasActualizadas = true;
                    savedHandler.Items.Add(SqlTextCatalog.ResolveString(-486876568));
                }
                // Uses the -486876663 table key. The -486876421 string is also read later as a
                // column of ivaContaTable rows, where it supplies the account for the per-tax
                // rows.
                if ((Db.Privilegios.GetConfigInt(
                    SqlTextCatalog.ResolveString(-486876421),
                    true)==1) ||
                    (Db.sqlFormatter.ToInt(
                        Db.MaxConta(
                            SqlTextCatalog.ResolveString(-486876663),
                            SqlTextCatalog.ResolveString(-486876421),
                            Db.Privilegios.GetConfig(SqlTextCatalog.ResolveString(-486876421), true),
                            0), 0)==0))
                {//Actualizamos cuenta
                    Db.resetCuenta(
                        SqlTextCatalog.ResolveString(-486876421),
                        Db.Privilegios.GetConfig(
                        SqlTextCatalog.ResolveString(-486876421),
                        true),
                        SqlTextCatalog.ResolveString(-486876663), SqlTextCatalog.ResolveString(-486804885),
                        SqlTextCatalog.ResolveString(-486876613), null,
                        0);
                    Db.Privilegios.SetConfig(SqlTextCatalog.ResolveString(-486876421), null, 0);
                    cuentasActualizadas = true;
                    savedHandler.Items.Add(SqlTextCatalog.ResolveString(-486876663));
                }
                // Shares the table key and reset arguments with the -486876421 block and differs
                // only in the setting it reads and clears.
                if ((Db.Privilegios.GetConfigInt(
                    SqlTextCatalog.ResolveString(-486876526),
                    true) == 1) ||
                    (Db.sqlFormatter.ToInt(
                        Db.MaxConta(
                        SqlTextCatalog.ResolveString(-486876663),
                        SqlTextCatalog.ResolveString(-486876526),
                        Db.Privilegios.GetConfig(
                        SqlTextCatalog.ResolveString(-486876526),
                        true),
                        0), 0)==0))
                {//Actualizamos cuenta
                    // As in every reset block, the setting's value is read inside the argument
                    // list, before the SetConfig below writes null to that key.
                    Db.resetCuenta(
                        SqlTextCatalog.ResolveString(-486876526),
                        Db.Privilegios.GetConfig(
                        SqlTextCatalog.ResolveString(-486876526),
                        true),
                        SqlTextCatalog.ResolveString(-486876663),
                        SqlTextCatalog.ResolveString(-486804885),
                        SqlTextCatalog.ResolveString(-486876613),
                        null,
                        0);
                    Db.Privilegios.SetConfig(
                        SqlTextCatalog.ResolveString(-486876526),
                        null, 0);
                    cuentasActualizadas = true;
                    savedHandler.Items.Add(SqlTextCatalog.ResolveString(-486876663));
                }
                // Privilegios.Inicia is called once, however many blocks ran, and only after all
                // of them. The -486876636 string is then appended as the last item in the list.
                if (cuentasActualizadas)
                {
                    Db.Privilegios.Inicia();
                    savedHandler.Items.Add(SqlTextCatalog.ResolveString(-486876636));
                }
                // Queued on every call, including when no block ran. In that case OnDataSaved
                // receives an empty Items list. The TimeSpan passed here is one second.
                Db.LanzaEnOtroHilo(new TimeSpan(0, 0, 1), true, new EventHandler(savedHandler.OnDataSaved));

                // The three null-filled groups of arguments and the two trailing true values are
                // fixed. Only the date range, the client and vehicle filters, IncludeAll and
                // Filter vary. The (Guid) cast throws before any export row is built if Filter
                // does not hold a Guid.
                DataSet clientsSet = await Db.getBusFacturas(
                    true, IncludeAll,
                    (Guid)Filter,
                    StartDate,
                    EndDate,
                    ClientFilter, VehicleFilter,
                    null, null, string.Empty, string.Empty,
                    null, null, null, null, null, null, null, true, true
                    );
                // Every row of this table must carry a distinct Guid in the -486804885 column. The
                // per-row dictionaries below are filled with Dictionary.Add, so a repeated Guid
                // throws ArgumentException inside the try.
                DataTable ivaContaTable = Db.getDataSetIvaConta(IncludeAll);
                // All three DataSets come from bEsquemaDS with the same InvoiceFilter. Only
                // Tables[0] of each is filled, and each DataSet is written to its own file after
                // the loop.
                DataSet journalEntries = Db.bEsquemaDS(SqlTextCatalog.ResolveString(-486876201), (Guid)InvoiceFilter);
                DataSet invoicesSet = Db.bEsquemaDS(
                            SqlTextCatalog.ResolveString(-486876222),
                            (Guid)InvoiceFilter);
                DataSet journalTotals = Db.bEsquemaDS(
                            SqlTextCatalog.ResolveString(-486876211),
                            (Guid)InvoiceFilter);

                // Lives for the whole loop, not for one source row. An account string seen in any
                // detail row therefore gets exactly one account row in invoicesSet across the
                // entire export.
                List<string> addedAccounts = new List<string>();
                // Read once, before the loop. It is the account written on the second balancing
                // row of each extra entry in detailed mode.
                string companyLabel = Db.Privilegios.GetConfig(SqlTextCatalog.ResolveString(-486876845), true)+ SqlTextCatalog.ResolveString(-486876168);
                DataRow dtNewSDE;
                DataRow dtNewHead;
                DataRow dtNewProv;
                DataRow dtNewTax;
                decimal progresoActual = Decimal.Zero;
                int index = 0;
                // Sets how often progress is reported: a tenth of the row count, limited to the
                // range 16 to 256. For example, 50 rows give 5, raised to 16; 5000 rows give 500,
                // cut to 256. With 0 rows the value is 16 and the loop body never runs.
                int count = clientsSet.Tables[0].Rows.Count / 10;
                if (count > 256)
                {
                    count = 256;
                }
                if (count < 16)
                {
                    count = 16;
                }
                // Numbers entries consecutively across all three DataSets. Each source row takes
                // the next number, and detailed mode takes one more. For example, with IsDetailed
                // the first row uses 1 for its main entry and 2 for the balancing entry, and the
                // second row uses 3 and 4.
                int entryNumber = 0;
                try
                {
                    foreach (DataRow currentInvoice in clientsSet.Tables[0].Rows)
                    {
                        entryNumber++;
                        index++;
                        //Cabecera
                        dtNewHead = journalEntries.Tables[0].NewRow();
                        // The header row of each entry puts the -486876411 amount into one column
                        // pair. With IncludeAll it goes into -486876389 (rounded) and -486876384
                        // (through ToAmount); otherwise into -486876361 and -486875951. The other
                        // pair is set to 0.
                        journalEntries.Tables[0].Rows.Add(dtNewHead);
                        Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876181), false);
                        Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876272), entryNumber);
                        Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486826637), currentInvoice.Field<DateTime>(SqlTextCatalog.ResolveString(-486818404)));
                        Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876222), currentInvoice[SqlTextCatalog.ResolveString(-486876260)].ToString());
                        Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876238), false);
                        string invoiceDescription;
                        // The null-conditional calls mean that a null PaymentFilter or column
                        // value adds nothing to the text. String concatenation treats null as
                        // empty, so no exception is thrown.
                        if (!IncludeAll)
                        {
                            invoiceDescription= SqlTextCatalog.ResolveString(-486876227) + currentInvoice[SqlTextCatalog.ResolveString(-486876331)]?.ToString();
                        }
                        else
                        {
                            invoiceDescription= SqlTextCatalog.ResolveString(-486876337) + PaymentFilter?.ToString() + SqlTextCatalog.ResolveString(-486819789) + currentInvoice[SqlTextCatalog.ResolveString(-486808834)]?.ToString();
                        }
                        // The same text is written to both description columns. It is reused for
                        // every detail row and per-tax row of this entry and for the journalTotals
                        // row.
                        Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876294), invoiceDescription);
                        Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876309), invoiceDescription);

                        // Both columns of the chosen pair come from the same -486876411 value: one
                        // is rounded by RoundAmount and the other goes through ToAmount. The same
                        // pairing is used everywhere below.
                        if (IncludeAll)
                        {
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876389), Db.RoundAmount(
                            (decimal)currentInvoice[SqlTextCatalog.ResolveString(-486876411)]));
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876361), 0);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876384), Db.ToAmount(
                            currentInvoice[SqlTextCatalog.ResolveString(-486876411)]));
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486875951), 0);
                        }
                        else
                        {
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876389), 0);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876361), Db.RoundAmount(
                            (decimal)currentInvoice[SqlTextCatalog.ResolveString(-486876411)]));
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876384), 0);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486875951), Db.ToAmount(
                            currentInvoice[SqlTextCatalog.ResolveString(-486876411)]));
                        }
                        // Field<int> throws when the -486808834 column holds DBNull. That happens
                        // inside the try, so a single such row stops the export before any file is
                        // written.
                        Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486875967), System.Data.DataRowExtensions.Field<int>(currentInvoice, SqlTextCatalog.ResolveString(-486808834)));
                        Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486875917), SqlTextCatalog.ResolveString(-486824344));

                        // One invoicesSet row is added for every source row, with no check against
                        // addedAccounts. A source account that appears on several rows is
                        // therefore written several times, unlike detail accounts.
                        dtNewProv = invoicesSet.Tables[0].NewRow();
                        invoicesSet.Tables[0].Rows.Add(dtNewProv);
                        Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486875933), currentInvoice[SqlTextCatalog.ResolveString(-486876260)].ToString());
                        Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486875927), currentInvoice[SqlTextCatalog.ResolveString(-486876012)].ToString());
                        Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486876022), currentInvoice[SqlTextCatalog.ResolveString(-486875984)].ToString());
                        // Unlike the neighbouring columns, -486876079 is copied as the stored
                        // object instead of being turned into a string.
                        Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486875999), currentInvoice[SqlTextCatalog.ResolveString(-486876079)]);
                        Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486876092), currentInvoice[SqlTextCatalog.ResolveString(-486876044)].ToString());
                        Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486876049), currentInvoice[SqlTextCatalog.ResolveString(-486876129)].ToString());
                        Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486876110), currentInvoice[SqlTextCatalog.ResolveString(-486876126)].ToString());
                        Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486875696), false);
                        Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486875709), false);
                        Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486875661), false);

                        // One journalTotals row per entry number, carrying only the number and the
                        // description.
                        dtNewSDE = journalTotals.Tables[0].NewRow();
                        journalTotals.Tables[0].Rows.Add(dtNewSDE);
                        Db.SetColumnValue(dtNewSDE, SqlTextCatalog.ResolveString(-486876272), entryNumber);
                        Db.SetColumnValue(dtNewSDE, SqlTextCatalog.ResolveString(-486875652), invoiceDescription);

                        // All three dictionaries are rebuilt for every source row, with one key
                        // for each ivaContaTable Guid, so sums never carry over from the previous
                        // row. Their contents drive the per-tax rows written after the detail
                        // loop.
                        Dictionary<Guid, bool> flags = new Dictionary<Guid, bool>();
                        foreach (DataRow aTax in ivaContaTable.Rows)
                        {
                            flags.Add((Guid)aTax[SqlTextCatalog.ResolveString(-486804885)], false);
                        }
                        Dictionary<Guid, decimal> amounts = new Dictionary<Guid, decimal>();
                        foreach (DataRow aTax in ivaContaTable.Rows)
                        {
                            amounts.Add((Guid)aTax[SqlTextCatalog.ResolveString(-486804885)], 0);
                        }
                        Dictionary<Guid, decimal> taxTotals = new Dictionary<Guid, decimal>();
                        foreach (DataRow aTax in ivaContaTable.Rows)
                        {
                            taxTotals.Add((Guid)aTax[SqlTextCatalog.ResolveString(-486804885)], 0);
                        }
                        // Awaited once per source row, using the -486818351 Guid. Only the first
                        // returned table is read.
                        DataTable[] DetsInvoice = await Db.getDetFacturas((Guid)currentInvoice[
                            SqlTextCatalog.ResolveString(-486818351)]);
                        // cAccount holds a column name, not an account. The detail row's value in
                        // that column becomes the account for the detail entry row and the key for
                        // addedAccounts.
                        string cAccount = IncludeAll ? SqlTextCatalog.ResolveString(-486876918) :
                            SqlTextCatalog.ResolveString(-486876895);
                        foreach (DataRow dtt in DetsInvoice[0].Rows)
                        {
                            // Detail rows whose -486808450 value is zero produce nothing: no entry
                            // row, no flag and no sum. The (decimal) cast throws if that column is
                            // DBNull.
                            if ((decimal)dtt[SqlTextCatalog.ResolveString(-486808450)] != Decimal.Zero)
                            {
                                dtNewTax = journalEntries.Tables[0].NewRow();
                                journalEntries.Tables[0].Rows.Add(dtNewTax);
                                // Setting flags through the indexer works for any Guid. The
                                // amounts line that follows reads before it writes, so a detail
                                // Guid missing from ivaContaTable throws KeyNotFoundException
                                // there.
                                flags[(Guid)dtt[
                                    SqlTextCatalog.ResolveString(-486818214)]] = true;
                                // For example, two details with the same Guid and -486808470
                                // values of 100 and 50, with -486808450 values of 21 and 10.5,
                                // leave amounts at 150 and taxTotals at 31.5.
                                amounts[(Guid)dtt[
                                    SqlTextCatalog.ResolveString(-486818214)]] += Db.ToAmount(dtt[
                                    SqlTextCatalog.ResolveString(-486808470)]);
                                taxTotals[(Guid)dtt[
                                    SqlTextCatalog.ResolveString(-486818214)]] += Db.ToAmount(dtt[SqlTextCatalog.ResolveString(-486808450)]);
                                Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486876272), entryNumber);
                                Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486826637),
                                    currentInvoice.Field<DateTime>(SqlTextCatalog.ResolveString(-486818404)));
                                Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486876222),
                                            dtt[cAccount].ToString());
                                Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486876181), false);
                                Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486876238), false);
                                Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486876294), invoiceDescription);
                                Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486876309), invoiceDescription);
                                // The amount is placed in the pair opposite to the one used by the
                                // header. With IncludeAll the header uses -486876389/-486876384
                                // and the detail uses -486876361/-486875951, and without
                                // IncludeAll the sides swap.
                                if (IncludeAll)
                                {
                                    Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486876389), 0);
                                    Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486876361),
                                            Db.RoundAmount((decimal)dtt[
                                            SqlTextCatalog.ResolveString(-486808450)]));
                                    Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486876384), 0);
                                    Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486875951),
                                            Db.ToAmount(dtt[SqlTextCatalog.ResolveString(-486808450)]));
                                }
                                else
                                {
                                    Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486876361), 0);
                                    Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486876389),
                                            Db.RoundAmount((decimal)dtt[
                                            SqlTextCatalog.ResolveString(-486808450)]));
                                    Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486875951), 0);
                                    Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486876384),
                                            Db.ToAmount(dtt[SqlTextCatalog.ResolveString(-486808450)]));
                                }
                                Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486875967), System.Data.DataRowExtensions.Field<int>(currentInvoice, SqlTextCatalog.ResolveString(-486808834)));
                                Db.SetColumnValue(dtNewTax, SqlTextCatalog.ResolveString(-486875917), SqlTextCatalog.ResolveString(-486824344));
                                //Crear solo el primero
                                if (!addedAccounts.Contains(dtt[
                                    cAccount].ToString()))
                                {
                                    // Only the first detail row that carries a given account adds
                                    // a row here, anywhere in the export. Its -486818229 text
                                    // becomes the stored description, and later rows with the same
                                    // account do not change it.
                                    dtNewProv = invoicesSet.Tables[0].NewRow();
                                    invoicesSet.Tables[0].Rows.Add(dtNewProv);
                                    addedAccounts.Add(dtt[
                                        cAccount].ToString());
                                    Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486875933),dtt[
                                        cAccount].ToString());
                                    Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486875927),dtt[
                                        SqlTextCatalog.ResolveString(-486818229)].ToString());
                                    Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486875696), false);
                                    Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486875709), false);
                                    Db.SetColumnValue(dtNewProv, SqlTextCatalog.ResolveString(-486875661), false);
                                }
                            }
                        }
                        // After the details, the per-tax rows are built from the sums gathered
                        // above.
                        DataRow dtaltrBas;
                        foreach (DataRow ataltrBas in ivaContaTable.Rows)
                        {
                            // A per-tax row is emitted only when the row's -486875666 flag is
                            // false and at least one non-zero detail of this source row used its
                            // Guid. The (bool) cast throws if that column is DBNull.
                            if (!(bool)ataltrBas[
                                SqlTextCatalog.ResolveString(-486875666)] && flags[
                                    (Guid)ataltrBas[
                                    SqlTextCatalog.ResolveString(-486804885)]])
                            {
                                dtaltrBas = journalEntries.Tables[0].NewRow();
                                journalEntries.Tables[0].Rows.Add(dtaltrBas);
                                Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486876272), entryNumber);
                                Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486826637), currentInvoice.Field<DateTime>(SqlTextCatalog.ResolveString(-486818404)));
                                // The account comes from the ivaContaTable row's -486876421
                                // column, and -486875747 receives the source row's -486876260
                                // value.
                                Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486876222),
                                    ataltrBas[SqlTextCatalog.ResolveString(-486876421)].ToString());
                                Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486875747),
                                    currentInvoice[SqlTextCatalog.ResolveString(-486876260)].ToString());
                                // -486875768 receives the rounded taxTotals sum, and -486875719
                                // receives the same sum unrounded.
                                Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486875768),
                                    Db.RoundAmount(taxTotals[
                                        (Guid)ataltrBas[SqlTextCatalog.ResolveString(-486804885)]]));
                                Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486875719),
                                    taxTotals[
                                        (Guid)ataltrBas[
                                        SqlTextCatalog.ResolveString(-486804885)]]);
                                // The -486847309 decimal is copied as it is from the ivaContaTable
                                // row. A DBNull there fails the cast.
                                Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486875734),
                                    (decimal)ataltrBas[SqlTextCatalog.ResolveString(-486847309)]);
                                Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486876181), false);
                                Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486876238), false);
                                Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486876294), invoiceDescription);
                                Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486876309), invoiceDescription);
                                Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486875967),
                                    System.Data.DataRowExtensions.Field<int>(currentInvoice, SqlTextCatalog.ResolveString(-486808834)));
                                Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486875917),
                                    SqlTextCatalog.ResolveString(-486824344));
                                // The amounts sum is placed in the same pair as the detail rows,
                                // which is opposite to the header's pair.
                                if (IncludeAll)
                                {
                                    Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486876389), 0);
                                    Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486876361),
                                        Db.RoundAmount(amounts[(Guid)ataltrBas[SqlTextCatalog.ResolveString(-486804885)]]));
                                    Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486876384), 0);
                                    Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486875951),
                                        Db.ToAmount(amounts[(Guid)ataltrBas[SqlTextCatalog.ResolveString(-486804885)]]));
                                }
                                else
                                {
                                    Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486876361), 0);
                                    Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486876389),
                                        Db.RoundAmount(amounts[(Guid)ataltrBas[SqlTextCatalog.ResolveString(-486804885)]]));
                                    Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486875951), 0);
                                    Db.SetColumnValue(dtaltrBas, SqlTextCatalog.ResolveString(-486876384),
                                        Db.ToAmount(amounts[(Guid)ataltrBas[SqlTextCatalog.ResolveString(-486804885)]]));
                                }
                            }
                        }

                        // Detailed mode adds a separate entry under the next number. Its first row
                        // repeats the source account with the amount on the side opposite to the
                        // header. Its second row uses companyLabel with the amount on the header's
                        // side, so the two rows offset each other.
                        if (IsDetailed)
                        {
                            // Built like invoiceDescription but with its own prefixes, so the
                            // extra entry can be told apart from the main entry.
                            string descripcionCuadre = IncludeAll
                                ? SqlTextCatalog.ResolveString(-486875830) + PaymentFilter?.ToString() + SqlTextCatalog.ResolveString(-486819789) + currentInvoice[SqlTextCatalog.ResolveString(-486808834)]?.ToString()
                                : SqlTextCatalog.ResolveString(-486875824) + currentInvoice[SqlTextCatalog.ResolveString(-486876331)]?.ToString();
                            // Incremented before any row is written, so both rows of this entry
                            // and its journalTotals row share the new number.
                            entryNumber++;
                            dtNewHead = journalEntries.Tables[0].NewRow();
                            journalEntries.Tables[0].Rows.Add(dtNewHead);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876272), entryNumber);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486826637), currentInvoice.Field<DateTime>(SqlTextCatalog.ResolveString(-486818404)));
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876222), currentInvoice[SqlTextCatalog.ResolveString(-486876260)].ToString());
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876181), false);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876238), false);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876294), descripcionCuadre);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876309), descripcionCuadre);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486875967), System.Data.DataRowExtensions.Field<int>(currentInvoice, SqlTextCatalog.ResolveString(-486808834)));
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486875917), SqlTextCatalog.ResolveString(-486824344));
                            if (IncludeAll)
                            {
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876389), 0);
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876361), Db.RoundAmount(
                                (decimal)currentInvoice[SqlTextCatalog.ResolveString(-486876411)]));
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876384), 0);
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486875951), Db.ToAmount(
                                currentInvoice[SqlTextCatalog.ResolveString(-486876411)]));
                            }
                            else
                            {
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876361), 0);
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876389), Db.RoundAmount(
                                (decimal)currentInvoice[SqlTextCatalog.ResolveString(-486876411)]));
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486875951), 0);
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876384), Db.ToAmount(
                                currentInvoice[SqlTextCatalog.ResolveString(-486876411)]));
                            }
                            // Second row of the extra entry. The account is companyLabel, and the
                            // amount sits on the same pair that the main header used.
                            dtNewHead = journalEntries.Tables[0].NewRow();
                            journalEntries.Tables[0].Rows.Add(dtNewHead);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876272), entryNumber);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486826637), currentInvoice.Field<DateTime>(SqlTextCatalog.ResolveString(-486818404)));
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876222), companyLabel);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876181), false);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876238), false);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876294), descripcionCuadre);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876309), descripcionCuadre);
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486875967), System.Data.DataRowExtensions.Field<int>(currentInvoice, SqlTextCatalog.ResolveString(-486808834)));
                            Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486875917), SqlTextCatalog.ResolveString(-486824344));
                            if (IncludeAll)
                            {
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876389), Db.RoundAmount(
                                (decimal)currentInvoice[SqlTextCatalog.ResolveString(-486876411)]));
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876361), 0);
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876384), Db.ToAmount(
                                currentInvoice[SqlTextCatalog.ResolveString(-486876411)]));
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486875951), 0);
                            }
                            else
                            {
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876361), Db.RoundAmount(
                                (decimal)currentInvoice[SqlTextCatalog.ResolveString(-486876411)]));
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876389), 0);
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486875951), Db.ToAmount(
                                currentInvoice[SqlTextCatalog.ResolveString(-486876411)]));
                                Db.SetColumnValue(dtNewHead, SqlTextCatalog.ResolveString(-486876384), 0);
                            }
                            // The extra entry also gets its own journalTotals row, keeping exactly
                            // one totals row per entry number.
                            dtNewSDE = journalTotals.Tables[0].NewRow();
                            journalTotals.Tables[0].Rows.Add(dtNewSDE);
                            Db.SetColumnValue(dtNewSDE, SqlTextCatalog.ResolveString(-486876272), entryNumber);
                            Db.SetColumnValue(dtNewSDE, SqlTextCatalog.ResolveString(-486875652), descripcionCuadre);
                        }

                        // For example, 100 rows give a count of 16, so progress is reported at
                        // rows 16, 32, 48, 64, 80 and 96. Those are fractions 0.16 to 0.96, and
                        // the call after the loop reports 1. The division is safe because this
                        // line runs only when there is at least one row.
                        if (index % count == 0)
                        {
                            progresoActual = (decimal)index / (decimal)clientsSet.Tables[0].Rows.Count;
                            Completed(progresoActual, null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Despacha receives the original exception. The exception thrown afterwards
                    // has an empty message, and no file is written because the generaFichero calls
                    // come after this block.
                    ExcepcionesDespachador.Despacha(ex);
                    throw new Exception(string.Empty);
                }
                // Each file name is Tag followed by a fixed suffix. A null Tag leaves only the
                // suffix, because string concatenation treats null as empty.
                generaFichero(journalEntries, Tag?.ToString() + SqlTextCatalog.ResolveString(-486875779));
                generaFichero(invoicesSet, Tag?.ToString() + SqlTextCatalog.ResolveString(-486875886));
                generaFichero(journalTotals, Tag?.ToString() + SqlTextCatalog.ResolveString(-486875897));
                // Reports completion with a value of 1 after all three files have been handed
                // over, whatever progress values were sent during the loop.
                Completed(Decimal.One, null);
                // The only value this method returns. Failures come out as exceptions, never as
                // another return value.
                return 0;
            }
        }
    }
}
