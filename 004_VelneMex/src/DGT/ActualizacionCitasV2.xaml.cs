/*
 * Once loaded, the dialog forces a sync and then updates appointment data from the DGT appointment
 * web service on a background task. UpdateCitas works in two query passes. The first re-checks
 * stored appointments on their own request date. The second checks pending requests over a ten-day
 * window. The appointments returned are then gathered into relations with groupings, clients and
 * charges, and obsolete rows are deleted. Progress goes out as a decimal fraction through the
 * EventoProgreso callback, which Inicia marshals to the UI. Status text goes through
 * EstadoProgresos via LanzaEnOtroHilo. The final message string is shown before the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TorleLio;
using TorleLio.WS;
using DevComponents.WPF.Controls;
using VelneMex.Controles;
using static VelneMex.Controles.Alertas;
using static VelneMex.Controles.Base;

namespace VelneMex.DGT
{
    /// <summary>
    /// Lógica de interacción para ActualizacionCitasV2.xaml
    /// </summary>
    public partial class ActualizacionCitasV2
    {
        /// <summary>
        /// Reset to false only once, before the relation loop, and then OR-accumulated across every
        /// relation of the run. Once it turns true, the charge tables are added to the notification
        /// list again after each later relation.
        /// </summary>
        private bool HayCargos;


        /// <summary>
        /// InitializeComponent builds the XAML controls that Inicia uses; the work itself waits for
        /// the Loaded event.
        /// </summary>
        public ActualizacionCitasV2()
        {
            InitializeComponent();
            Loaded += ActualizacionCitas_Loaded;
        }

        private void ActualizacionCitas_Loaded(object sender, RoutedEventArgs e)
        {
            Inicia();
        }

        /// <summary>
        /// The sync is awaited first so that the appointment queries read freshly synchronised
        /// local data. Inicia ends by calling the base Aceptar_Click, not the override, so closing
        /// the dialog does not start another run.
        /// </summary>
        private async void Inicia()
        {
            //Sincronizar antes de Sincronizar Citas
            await DbCore.ConServer.Sincronizar(true, false, false);//Forzamos la sincronización

            // This default is always replaced by the string that UpdateCitas returns.
            string Resultado = "No hay nada nuevo que actualizar";

            PanelComprobando.Visibility = Visibility.Visible;
            // The button bar stays hidden for the whole run, so the dialog cannot be accepted or
            // cancelled while the update is working.
            BaseModal.Botonera.Visibility = Visibility.Collapsed;
            Progress2.Value = 0;
            Resultado = await UpdateCitas((mSender, mE) =>
            {
                Base.LanzaEnUI((b, c) => Progress2.Value = Convert.ToDouble(mSender));
            });

            // Awaited, so the dialog closes only after this notice has been handled.
            await Base.Alertas.Aviso(Resultado, null, Animaciones.Si, true, true);

            //Cerrar
            base.Aceptar_Click(null, null);
        }

        /// <summary>
        /// Accepting runs the whole update again rather than closing; closing happens inside Inicia
        /// through the base implementation.
        /// </summary>
        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            Inicia();
        }

        /// <summary>
        /// Cancelling adds nothing of its own and keeps the base behaviour.
        /// </summary>
        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }

        /// <summary>
        /// The body runs in Task.Run, and the three locals below are captured and changed inside
        /// it. Per-row web service failures are collected rather than thrown. A failure in the
        /// query passes returns a generic DGT error message. Any exception that escapes the task is
        /// caught here, and its message chain becomes the result.
        /// </summary>
        public async Task<string> UpdateCitas(EventHandler EventoProgreso)
        {
            // Sum of the row counts returned by UpdateCitasPteExamenNoAsync; a positive total
            // selects the "updated" message at the end.
            var NumUpdates = 0;
            // Table names handed to NotificarDatosGuardados; the same name can appear more than
            // once.
            var NombreTablas = new List<string>();
            // Each failed ConsultaCitasAsync call is stored as an Exception whose message starts
            // with "Actualizando" or "Consultando". The final message counts failures by that
            // prefix.
            var excepciones = new List<Exception>();

            try
            {
                // Nothing inside touches controls directly; status and progress reach the UI only
                // through LanzaEnOtroHilo and the callback.
                return await Task.Run(async () =>
                {
                    // If any exception occurs in the two passes or in the timestamp updates,
                    // relation creation and cleanup are skipped, and the generic service error
                    // string is returned instead.
                    try
                    {
                        // Distinct request ids whose query came back without errors; each one
                        // later has its update timestamp set.
                        List<Guid> CitPetIdList = new List<Guid> { };

                        DataTable dtCit = await DbCore.GetCitasActualizar(); //Citas de Admin, Sel, Prov
                        DataTable dt = dtCit;
                        // Counts rows handled across both passes; if it is non-zero, "Citas" joins
                        // the notification list.
                        var iCitasPeticion = 0;
                        if (dt.Rows.Count > 0)
                        {
                            var progres = new decimal();
                            var Resultado = 1;

                            // Mode 1 shows the checking panel with the total count; the suffix
                            // adds "s" for any count other than one.
                            Base.LanzaEnOtroHilo(100, true, (b, c) => EstadoProgresos(1, string.Format("Actualizando... {0} cita{1}", dt.Rows.Count(), dt.Rows.Count() == 1 ? "" : "s")));
                            foreach (DataRow dr in dt.Rows)
                            {
                                Base.LanzaEnOtroHilo(100, true, (b, c) => EstadoProgresos(2, string.Format("Actualizando... {0} de {1} citas procesadas.", Resultado, dt.Rows.Count)));

                                // Start and end date are both CitFechaPeticionCita, so each stored
                                // appointment is queried for its own request day only.
                                var consultaCitasRequest = new ConsultaCitasRequest
                                {
                                    identificacion = new identificacion
                                    {
                                        doiUsuario = DbCore.doiUsuario,
                                        codigoSecAutoescuela = dr["CitPetCodigoSecAutoescuela"].ToString()
                                    },
                                    fechaInicial = (DateTime)dr["CitFechaPeticionCita"],
                                    fechaFinal = (DateTime)dr["CitFechaPeticionCita"],
                                    tipoCita = dr["CitPetTipoCita"].ToString(),
                                    doiAspirante = dr["CitDoiAlumno"].ToString(),
                                    solicitaJustificante = false
                                };

                                ConsultaCitasResponse Response;
                                // A failed call does not stop the loop. It is recorded with its
                                // appointment type and applicant id, and the row is handled as if
                                // no response came back.
                                try
                                {
                                    Response = await BaseWS.WS.ConsultaCitasAsync(consultaCitasRequest).ConfigureAwait(false);
                                }
                                catch
                                {
                                    excepciones.Add(new Exception("Actualizando: " + consultaCitasRequest.tipoCita + ". " + consultaCitasRequest.doiAspirante));
                                    Response = null;
                                }

                                // Only responses reporting zero errors are applied. The request id
                                // is recorded even when no citation ends up matching.
                                if (Response != null && Response.respuestaConsultaCitas.numErrores == 0)
                                {
                                    if (!CitPetIdList.Contains(dr.Field<Guid>("CitCiPetId")))
                                    {
                                        CitPetIdList.Add(dr.Field<Guid>("CitCiPetId"));
                                    }

                                    if (Response.respuestaConsultaCitas.fechaCita != null)
                                    {
                                        foreach (var mDato in Response.respuestaConsultaCitas.fechaCita)
                                        {
                                            // Dates with no students are skipped, together with
                                            // their citation lists.
                                            if (mDato.numeroAlumnos > 0)
                                            {
                                                foreach (var ma in mDato.listadoCitaciones)
                                                {
                                                    // Only a citation whose converted exam date equals
                                                    // the stored CitFechaExamen is written. Others
                                                    // returned for the same day are ignored in this
                                                    // pass.
                                                    if (ma.fechaExamen.DateTimeToRomance() == dr.Field<DateTime>("CitFechaExamen"))
                                                    {
                                                        NumUpdates += DbCore.UpdateCitasPteExamenNoAsync(mDato.fechaPeticionCita.DateTimeToRomance(), ma, dr.Field<Guid>("CitId"));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // Counters and progress advance for every row in this pass,
                                // including rows whose call failed.
                                iCitasPeticion++;
                                Resultado++;
                                progres = (decimal)Resultado / dt.Rows.Count();
                                EventoProgreso.Invoke(progres, null);
                            }
                        }

                        //Relaciones, Ninguna con Fecha examen, subir citas.
                        DataTable dtPte = await DbCore.GetCitasPteExamen(); //Todas las Peticiones excepto la primera (Admin, Sel, Prov)
                        // The second pass reuses dt, so the status lambdas below read this table's
                        // row count.
                        dt = dtPte;
                        if (dt.Rows.Count > 0)
                        {
                            var progres = new decimal();
                            var Resultado = 1;
                            Base.LanzaEnOtroHilo(100, true, (b, c) => EstadoProgresos(1, string.Format("Consultando... {0} cita{1}", dt.Rows.Count(), dt.Rows.Count() == 1 ? "" : "s")));

                            foreach (DataRow dr in dt.Rows)
                            {
                                Base.LanzaEnOtroHilo(100, true, (b, c) => EstadoProgresos(2, string.Format("Consultando... {0} de {1} citas.", Resultado, dt.Rows.Count)));

                                // The window runs from the request date to nine days after it. A
                                // request dated the 1st is therefore queried through the 10th.
                                var consultaCitasRequest = new ConsultaCitasRequest
                                {
                                    identificacion = new identificacion
                                    {
                                        doiUsuario = DbCore.doiUsuario,
                                        codigoSecAutoescuela = dr["CitPetCodigoSecAutoescuela"].ToString()
                                    },
                                    fechaInicial = (DateTime)dr["CitPetFechaPeticionCita"],
                                    fechaFinal = ((DateTime)dr["CitPetFechaPeticionCita"]).AddDays(9),
                                    tipoCita = dr["CitPetTipoCita"].ToString(),
                                    doiAspirante = dr["CitDoiAlumno"].ToString(),
                                    solicitaJustificante = false
                                };


                                ConsultaCitasResponse Response;
                                try
                                {
                                    Response = await BaseWS.WS.ConsultaCitasAsync(consultaCitasRequest);
                                }
                                catch
                                {
                                    excepciones.Add(new Exception("Consultando: " + consultaCitasRequest.tipoCita + ". " + consultaCitasRequest.doiAspirante));
                                    Response = null;
                                }
                                // Unlike the first pass, a failed call here leaves iCitasPeticion
                                // and progress unchanged for that row.
                                if (Response != null)
                                {
                                    if (Response.respuestaConsultaCitas.numErrores == 0)
                                    {
                                        if (!CitPetIdList.Contains((Guid)dr["CitCiPetId"]))
                                        {
                                            CitPetIdList.Add((Guid)dr["CitCiPetId"]);
                                        }

                                        if (Response.respuestaConsultaCitas.fechaCita != null)
                                        {
                                            foreach (var mDato in Response.respuestaConsultaCitas.fechaCita)
                                            {
                                                if (mDato.numeroAlumnos != 0)
                                                {
                                                    foreach (var ma in mDato.listadoCitaciones)
                                                    {
                                                        // A citation is accepted if its exam is at least two
                                                        // days after the request date DGT returns, or if it
                                                        // has no exam date (MinValue). With a request on the
                                                        // 10th, exams from the 12th on are stored, and one
                                                        // on the 11th is skipped.
                                                        if (ma.fechaExamen.DateTimeToRomance() >= mDato.fechaPeticionCita.DateTimeToRomance().AddDays(2)
                                                            || ma.fechaExamen.DateTimeToRomance() == DateTime.MinValue)
                                                        {
                                                            NumUpdates += DbCore.UpdateCitasPteExamenNoAsync(mDato.fechaPeticionCita.DateTimeToRomance(), ma, (Guid)dr["CitId"]);
                                                            // The stored request date is overwritten with the
                                                            // date DGT returned for each accepted citation.
                                                            DbCore.setCampo("CitasPeticion", (Guid)dr["CitCiPetId"], "CitPetFechaPeticionCita", mDato.fechaPeticionCita.DateTimeToRomance());
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    iCitasPeticion++;

                                    Resultado++;
                                    progres = (decimal)Resultado / dt.Rows.Count();
                                    EventoProgreso.Invoke(progres, null);
                                }
                            }
                        }

                        //Actualizar BBDD Peticiones de Cita.
                        foreach (var f in CitPetIdList)
                        {
                            // Every request id with an error-free response gets the current time,
                            // and "CitasPeticion" is listed once per id.
                            DbCore.setCampo("CitasPeticion", f, "CitPetFechaUpdate", Ahora.Now);
                            NombreTablas.Add("CitasPeticion");
                        }

                        if (iCitasPeticion > 0)
                        {
                            NombreTablas.Add("Citas");
                        }
                    }
                    catch
                    {
                        // The callback is driven to complete before the error text is returned.
                        EventoProgreso.Invoke(decimal.One, null);
                        return "Error del servicio de la DGT, actualice de nuevo de nuevo";
                    }

                    //Crear Relaciones.
                    var cits = DbCore.GetRelacionesACrear();

                    // Each row of cits describes one relation to build, with its start and end
                    // dates and its appointment type.
                    HayCargos = false;
                    foreach (DataRow dr in cits.Rows)
                    {
                        // The clients to link are read for the relation's date range. Their rows
                        // are filled in and saved further down.
                        var clientes = DbCore.GetRelacionesClienteACrear((DateTime)dr["RelFechaIni"], (DateTime)dr["RelFechaFin"]);

                        object EmpleadoAsociado = DBNull.Value;
                        // Each type letter selects its group constant; any other letter leaves the
                        // employee as DBNull.
                        switch (dr["CitPetTipoCita"].ToString())
                        {
                            case "T":									//tasa teorico
                                EmpleadoAsociado = DbCore.ConstanteRelacionGruposAUESTeorico;
                                break;

                            case "D":									//tasa destreza
                                EmpleadoAsociado = DbCore.ConstanteRelacionGruposAUESDestreza;
                                break;

                            case "C":									//tasa circulacion
                                EmpleadoAsociado = DbCore.ConstanteRelacionGruposAUESCirculacion;
                                break;
                        }

                        // An existing relation is looked up for the section's SecJptId and this
                        // employee. Dates are formatted as dd/MM/yyyy with the invariant culture,
                        // so the text does not depend on the machine's culture. Start and end date
                        // are each passed twice.
                        var dtA = DbCore.BusRelacionesNoAsync(1,
                            (Guid)DbCore.Cache.drSeccion["SecJptId"],
                            DBNull.Value,
                            EmpleadoAsociado,
                            ((DateTime)dr["RelFechaIni"]).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
                            ((DateTime)dr["RelFechaIni"]).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
                            ((DateTime)dr["RelFechaFin"]).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
                            ((DateTime)dr["RelFechaFin"]).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
                        );

                        DataTable dtRelacion;
                        Guid Rid;
                        // If a relation is found, the first matching row is reused. Otherwise a
                        // new one is created and "Relaciones" is listed.
                        if (dtA.Rows.Count > 0)
                        {
                            Rid = (Guid)dtA.Rows[0]["RelId"];
                            dtRelacion = DbCore.getTableNoAsync("vistaRelaciones", Rid);
                        }
                        else
                        {
                            Rid = DbCore.RelacionAltaAUES((Guid)DbCore.Cache.drSeccion["SecJptId"],
                                (DateTime)dr["RelFechaIni"],
                                (DateTime)dr["RelFechaFin"],
                                EmpleadoAsociado);
                            dtRelacion = DbCore.getTableNoAsync("vistaRelaciones", Rid);
                            NombreTablas.Add("Relaciones");
                        }

                        DataTable dtRelacionAgrupaciones;
                        // Theory ("T") relations load groupings with false and all other types
                        // with true. The matching below follows the same split, by section for "T"
                        // and by user profile for the rest.
                        if (dr["CitPetTipoCita"].ToString().Equals("T"))
                        {
                            dtRelacionAgrupaciones = DbCore.GetRelacionAgrupacionesNoAsync(false, Rid);
                        }
                        else
                        {
                            dtRelacionAgrupaciones = DbCore.GetRelacionAgrupacionesNoAsync(true, Rid);
                        }

                        dtRelacionAgrupaciones.TableName = "RelacionAgrupaciones";
                        NombreTablas.Add(dtRelacionAgrupaciones.TableName);


                        // Only a newly created relation gets its grouping rows filled in. Each row
                        // receives a fresh id, the relation id and an order of 0, 1, 2 and so on
                        // in row order. Three columns are then dropped before setDataTable.
                        if (dtA.Rows.Count.Equals(0))
                        {
                            var j = 0;
                            foreach (DataRow rr in dtRelacionAgrupaciones.Rows)
                            {
                                rr["ReAId"] = Guid.NewGuid();
                                rr["ReARelId"] = Rid;
                                rr["Activo"] = true;
                                rr["ReAOrden"] = j;
                                j++;
                            }

                            dtRelacionAgrupaciones.Columns.Remove("Display");
                            dtRelacionAgrupaciones.Columns.Remove("Value");
                            dtRelacionAgrupaciones.Columns.Remove("Activo");

                            DbCore.setDataTable(dtRelacionAgrupaciones, false);
                        }

                        //Cargos pago Si es Por Tasa
                        List<KeyValuePair<Guid, Guid>> citids = new List<KeyValuePair<Guid, Guid>>();

                        if (dr["CitPetTipoCita"].ToString().Equals("T"))
                        {
                            // Each client takes the id of the first grouping whose section matches
                            // its _CliSecId. If none matches, aso[0] throws, and the error leaves
                            // through the outer catch of UpdateCitas.
                            foreach (DataRow cli in clientes.Rows)
                            {
                                DataRow[] aso = dtRelacionAgrupaciones.Select(string.Format("ReASecId = '{0}'", cli["_CliSecId"]));
                                cli["ReCReAId"] = aso[0]["ReAId"];

                                // Pairs of (appointment id, relation-client id), applied to the
                                // appointments after the clients are saved.
                                citids.Add(new KeyValuePair<Guid, Guid>((Guid)cli["_CitId"], (Guid)cli["ReCId"]));
                            }
                        }
                        else
                        {
                            foreach (DataRow cli in clientes.Rows)
                            {
                                // Non-theory clients are matched by their ReCPrfUsuId instead; the
                                // same rule applies when no grouping matches.
                                DataRow[] aso = dtRelacionAgrupaciones.Select(string.Format("ReAPrfUsuId = '{0}'", cli["ReCPrfUsuId"]));
                                cli["ReCReAId"] = aso[0]["ReAId"];

                                citids.Add(new KeyValuePair<Guid, Guid>((Guid)cli["_CitId"], (Guid)cli["ReCId"]));
                            }
                        }

                        #region //Modificación del 08/09/2017 para descubrir si se desvincula una cita, luego eliminar el cargo de la relación anterior.
                        // QuitarCamposDiferentePrefijo trims columns from clientes before saving.
                        // The copy keeps every column, including _CliSecId and ReCUsuId, which the
                        // charge loop reads.
                        DataTable dtRelCliCheck = clientes.Copy();
                        #endregion

                        Dal.DbBase.QuitarCamposDiferentePrefijo(clientes);
                        DbCore.setDataTable(clientes, false);
                        NombreTablas.Add("RelacionClientes");

                        foreach (KeyValuePair<Guid, Guid> item in citids)
                        {
                            // Each appointment is linked to the relation-client row it was
                            // assigned to.
                            DbCore.SetCitasCitReCIdNoAsync(item.Key, item.Value);
                        }

                        NombreTablas.Add("Citas");

                        // Charges are set per client against the relation's first row. A single
                        // true result is enough to list the charge tables.
                        foreach (DataRow item in dtRelCliCheck.Rows)
                        {
                            //Modificación del 08/09/2017 para luego eliminar los cargos.
                            HayCargos |= DbCore.SetRelacion_Cargos(item, dtRelacion.Rows[0],
                                DbCore.SecSaldAut, (Guid)item["_CliSecId"], (Guid)item["ReCUsuId"]);
                        }

                        if (HayCargos)
                        {
                            NombreTablas.AddRange(new[] { "Cargos", "Pagos", "Movimientos", "Clases" });
                        }
                    }

                    //Eliminar las citas y agrupaciones sin relaciones.
                    if (DbCore.DeleteCitasObsoletas() > 0)
                    {
                        // Rows removed by the cleanup are reported so that the views holding those
                        // tables refresh.
                        NombreTablas.AddRange(new[] { "Citas", "CitasPeticion" });
                    }
                    if (DbCore.DeleteAgrupacionesHuerfanas() > 0)
                    {
                        NombreTablas.Add("RelacionAgrupaciones");
                    }

                    // Sent once, after all relations are processed, with every table name gathered
                    // in this run.
                    NotificarDatosGuardados(1, NombreTablas);

                    // The callback receives the final fraction before the message is built.
                    EventoProgreso.Invoke(decimal.One, null);


                    // Any recorded service failure replaces the normal result message.
                    if (excepciones.Count() > 0)
                    {
                        #region Preparar cadena

                        var Conta = 0;
                        var Conta2 = 0;
                        foreach (var v in excepciones)
                        {
                            // Failures are counted by their message prefix; only the consultation
                            // count appears in the text.
                            if (v.Message.StartsWith("Consultando"))
                            {
                                Conta++;
                            }
                            else if (v.Message.StartsWith("Actualizando"))
                            {
                                Conta2++;
                            }
                        }

                        var ResultadoFinal = "Actualización finalizada. ";
                        if (Conta == 1)
                        {
                            ResultadoFinal += "1 error en DGT en la consulta.";
                        }
                        else if (Conta > 1)
                        {
                            ResultadoFinal += string.Format("{0} errores en DGT en la consulta.", Conta);
                        }

                        // The retry note is always added. For three consultation failures the
                        // message reads "Actualización finalizada. 3 errores en DGT en la
                        // consulta." followed by this line.
                        ResultadoFinal += "\nActualice de nuevo para reintentar la cita con error.";

                        #endregion

                        return ResultadoFinal;
                    }

                    // Without recorded failures, the message depends only on whether any
                    // appointment row was updated.
                    return NumUpdates > 0 ? "Se han actualizado las citaciones" : "No hay nada nuevo que actualizar";
                });
            }
            catch (Exception ex)
            {
                // Reached when an exception escapes the background task, for example a missing
                // grouping match. The button bar is hidden again before the message is returned.
                BaseModal.Botonera.Visibility = Visibility.Collapsed;
                var mensaje = string.Empty;

                // The whole inner-exception chain is walked, one message per line. An exception
                // with a single inner exception gives two lines.
                while (ex != null)
                {
                    mensaje += ex.Message + Environment.NewLine;
                    ex = ex.InnerException;
                }
                return mensaje;
            }
        }

        /// <summary>
        /// Mode 1 shows only the checking panel and mode 2 only the progress panel; any other value
        /// hides both. Both labels get the text, and the checking label adds the DGT suffix.
        /// </summary>
        private void EstadoProgresos(int nPro, string progress)
        {
            PanelComprobando.Visibility = nPro == 1 ? Visibility.Visible : Visibility.Collapsed;
            PanelProgreso.Visibility = nPro == 2 ? Visibility.Visible : Visibility.Collapsed;
            LabelComprobando.Content = progress + " con DGT";
            LabelProgreso.Content = progress;
        }
    }
}
