/*
 * Refreshes the locally stored exam appointments (citas) of type 'T' against the DGT appointment
 * query and then builds the relations, client relations and charges those appointments still need.
 * When the window loads, Inicia synchronises with the server and runs UpdateCitas on a background
 * task. A callback moves Progress2 on the UI while it runs, and at the end Inicia shows the
 * resulting message and closes through the base accept handler. UpdateCitas works in ordered
 * phases: re-query processed appointments, query those pending exam results, create missing
 * relations, then delete obsolete appointments and orphaned groupings. Throughout, it collects the
 * names of the tables it touched so listeners are notified once at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using TorleLio.WS;
using DevComponents.WPF.Controls;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using Dal;

namespace VelneMex.DGT
{
    public partial class ActualizacionCitas
    {
        /// <summary>
        /// Reset to false at the start of the relation phase and OR-ed with every
        /// SetRelacion_Cargos result. Once true, Cargos, Pagos, Movimientos and Clases are added to
        /// the table names to notify.
        /// </summary>
        private bool HayCargos;
        public ActualizacionCitas()
        {
            InitializeComponent();
            // The update is started from Loaded, so each time the window is loaded a full cycle
            // runs without user action.
            Loaded += ActualizacionCitas_Loaded;
        }

        private void ActualizacionCitas_Loaded(object sender, RoutedEventArgs e)
        {
            Inicia();
        }

        /// <summary>
        /// Runs one full cycle: synchronise, run UpdateCitas, show its message, close. Because it
        /// is async void, the load handler and Aceptar_Click return at once while it keeps running.
        /// </summary>
        private async void Inicia()
        {
            // Synchronisation is awaited before the checking panel is shown and before any
            // appointment is read.
            await DbCore.ConServer.Sincronizar();
            String result = "No hay nada nuevo que actualizar";
            PanelComprobando.Visibility = Visibility.Visible;
            // The button bar is hidden for the whole run, because its accept button leads to
            // Aceptar_Click, which would start Inicia again.
            BaseModal.Botonera.Visibility = Visibility.Collapsed;
            Progress2.Value = 0;
            result = await UpdateCitas((mSender, mE) => LanzaEnUI((b, c) => Progress2.Value = Convert.ToDouble(mSender)));
            await Alertas.Aviso(result);
            // Calls the base implementation directly and skips this class's override, which would
            // start Inicia again instead of closing.
            base.Aceptar_Click(null, null);
        }

        /// <summary>
        /// Accepting restarts the whole update cycle through Inicia.
        /// </summary>
        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            Inicia();
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }

        /// <summary>
        /// Actualiza las citas pendientes de examen
        /// </summary>
        /// <param name="EventoProgreso">Recibe el progreso de la actualización, de 0 a 1</param>
        /// <returns>Mensaje con el resultado de la actualización</returns>
        public async Task<String> UpdateCitas(EventHandler EventoProgreso)
        {
            // Sum of the row counts returned by UpdateCitasPteExamenNoAsync. Only this value picks
            // the final message, so changes made only through setCampo, new petitions or relation
            // creation still end in "No hay nada nuevo que actualizar".
            int NumUpdates = 0;
            // Names of the tables to notify at the end. The same name may be added many times, for
            // example "CitasPeticion" once per stamped petition.
            List<String> NombreTablas = new List<String>();
            // Each failed service call adds one entry here, and the loop moves on to the next row
            // instead of stopping.
            List<Exception> excepciones = new List<Exception>();
            try
            {
                #region Comprobar avances en la tramitación por parte de la DGT en las citaciones ya tramitadas y en los aspirantes pendientes de examinar
                // All the work runs on the thread pool. The inner try covers only the two query
                // phases, and its catch returns a fixed DGT error message that skips relation
                // creation and cleanup. Exceptions from the later phases leave Task.Run and reach
                // the outer catch, which returns their messages as the result.
                return await Task.Run(async () => {
                    try
                    {
                        // Ids of petitions (CitCiPetId) whose rows got an error-free answer in
                        // either phase. Each id is added once, and each gets CitPetFechaUpdate
                        // stamped after both phases.
                        List<Guid> CitPetIdList = new List<Guid>();
                        DataTable dt = await DbCore.GetCitasActualizar();
                        // Keeps only rows whose CitPetTipoCita is 'T'. Select builds the array of
                        // rows to drop first, so the removal does not change the collection while
                        // it is being walked.
                        foreach (DataRow drf in dt.Select("CitPetTipoCita <> 'T'")) { dt.Rows.Remove(drf); } dt.AcceptChanges();
                        int iCitasPeticion = 0;
                        decimal totalPor = 0;
                        if (dt.Rows.Count > 0)
                        {
                            int Resultado = 1;
                            // The count picks singular or plural, so a single row shows
                            // "Actualizando... 1 cita".
                            LanzaEnOtroHilo(100, true, (b, c) => EstadoProgresos(1, String.Format("Actualizando... {0} cita{1}", dt.Rows.Count(), dt.Rows.Count() == 1 ? "" : "s")));
                            foreach (DataRow dr in dt.Rows)
                            {
                                // Resultado starts at 1, so the text shows the position of the row
                                // being processed, not the number of rows already done.
                                LanzaEnOtroHilo(100, true, (b, c) => EstadoProgresos(2, String.Format("Actualizando... {0} de {1} citas procesadas.", Resultado, dt.Rows.Count)));
                                // In this phase the query covers only the stored request day
                                // (start and end are both CitFechaPeticionCita), for this
                                // applicant, school code and type, with no receipt requested.
                                ConsultaCitasRequest req = new ConsultaCitasRequest
                                {
                                    identificacion = new identificacion { doiUsuario = DbCore.doiUsuario, codigoSecAutoescuela = dr["CitPetCodigoSecAutoescuela"].ToString() },
                                    fechaInicial = (DateTime)dr["CitFechaPeticionCita"],
                                    fechaFinal = (DateTime)dr["CitFechaPeticionCita"],
                                    tipoCita = dr["CitPetTipoCita"].ToString(),
                                    doiAspirante = dr["CitDoiAlumno"].ToString(),
                                    solicitaJustificante = false
                                };
                                ConsultaCitasResponse res = null;
                                try
                                {
                                    // Any exception from the call is replaced by a short entry in
                                    // excepciones. res stays null, so the row is skipped but still
                                    // counted for progress.
                                    res = await TorleLio.BaseWS.WS.ConsultaCitasAsync(req);
                                }
                                catch
                                {
                                    excepciones.Add(new Exception("Actualizando: " + req.tipoCita + ". " + req.doiAspirante));
                                    res = null;
                                }
                                // Only a response with zero errors marks the petition for the
                                // timestamp and is examined.
                                if (res != null && res.respuestaConsultaCitas.numErrores == 0)
                                {
                                    if (!CitPetIdList.Contains(dr.Field<Guid>("CitCiPetId")))
                                    {
                                        CitPetIdList.Add(dr.Field<Guid>("CitCiPetId"));
                                    }
                                    if (res.respuestaConsultaCitas.fechaCita != null)
                                    {
                                        String otrasCitas = String.Empty;
                                        Boolean cita = false;
                                        // Citations are matched when their exam date, after
                                        // DateTimeToRomance, equals the stored CitFechaExamen. In
                                        // this phase cita and otrasCitas are shared by every date
                                        // of the response, so only the first match in the whole
                                        // response updates the row, and later matches become text.
                                        foreach (fechaCita ff in res.respuestaConsultaCitas.fechaCita)
                                        {
                                            if (ff.numeroAlumnos > 0)
                                            {
                                                foreach (citaciones cit in ff.listadoCitaciones)
                                                {
                                                    if (cit.fechaExamen.DateTimeToRomance() == dr.Field<DateTime>("CitFechaExamen"))
                                                    {
                                                        if (!cita)
                                                        {
                                                            // The first match writes the citation's data onto
                                                            // this appointment, and the number of affected rows
                                                            // is added to NumUpdates.
                                                            NumUpdates += DbCore.UpdateCitasPteExamenNoAsync(ff.fechaPeticionCita.DateTimeToRomance(), cit, (Guid)dr["CitId"]);
                                                            cita = true;
                                                        }
                                                        else
                                                        {
                                                            // Each extra match becomes a sentence of the fields
                                                            // it has, uppercased. An hour of 10:30, aula "a1"
                                                            // and estado "apto" give "Otras citas: 10:30. Aula:
                                                            // A1. Estado: APTO., " after the trim and separator
                                                            // below.
                                                            if (cit.horaExamen != null) { otrasCitas += " Otras citas: " + cit.horaExamen + "."; }
                                                            if (cit.aula != null) { otrasCitas += " Aula: " + cit.aula.ToUpper() + "."; }
                                                            if (cit.circuito != null) { otrasCitas += " Circuito: " + cit.circuito.ToUpper() + "."; }
                                                            if (cit.examinador != null) { otrasCitas += " Examinador: " + cit.examinador.ToUpper() + "."; }
                                                            if (cit.doiProfesor != null) { otrasCitas += " Profesor: " + cit.doiProfesor.ToUpper() + "."; }
                                                            if (cit.matricula != null) { otrasCitas += " Matrícula: " + cit.matricula.ToUpper() + "."; }
                                                            otrasCitas += " Estado: " + cit.estado.ToUpper() + ".";
                                                            if (!String.IsNullOrEmpty(otrasCitas)) { otrasCitas = otrasCitas.Trim() + ", "; }
                                                        }
                                                    }
                                                }
                                                if (!String.IsNullOrEmpty(otrasCitas))
                                                {
                                                    // Cuts at the last comma to drop the trailing
                                                    // separator, so "…Estado: APTO., " becomes "…Estado:
                                                    // APTO.". The text is then stored as the
                                                    // appointment's observation.
                                                    otrasCitas = otrasCitas.ToString().Substring(0, otrasCitas.LastIndexOf(","));
                                                    DbCore.UpdateCitasCitReCObsNoAsync((Guid)dr["CitId"], otrasCitas);
                                                }
                                            }
                                        }
                                    }
                                }
                                // These run for every row, including failed calls. Resultado is
                                // incremented before the division, so with 4 rows the values
                                // passed are 0.5, 0.75, 1 and 1.25. iCitasPeticion counts rows
                                // over both phases and decides whether "Citas" is notified.
                                iCitasPeticion += 1;
                                Resultado += 1;
                                totalPor = (decimal)Resultado / dt.Rows.Count();
                                EventoProgreso(totalPor, null);
                            }
                        }
                        #endregion

                        #region Comprobar resultados de los examenes de los aspirantes pendientes de examinarse
                        // Second phase: appointments still pending an exam result, filtered again
                        // to type 'T'. dt is reused for the new table.
                        dt = await DbCore.GetCitasPteExamen();
                        foreach (DataRow drf in dt.Select("CitPetTipoCita <> 'T'")) { dt.Rows.Remove(drf); } dt.AcceptChanges();
                        if (dt.Rows.Count > 0)
                        {
                            totalPor = 0;
                            int Resultado = 1;
                            LanzaEnOtroHilo(100, true, (b, c) => EstadoProgresos(1, String.Format("Consultando... {0} cita{1}", dt.Rows.Count(), dt.Rows.Count() == 1 ? "" : "s")));
                            foreach (DataRow dr in dt.Rows)
                            {
                                LanzaEnOtroHilo(100, true, (b, c) => EstadoProgresos(2, String.Format("Consultando... {0} de {1} citas.", Resultado, dt.Rows.Count)));
                                // Unlike the first phase, the window spans the stored petition
                                // date and the nine days after it. A response may therefore report
                                // a fechaPeticionCita that differs from the stored one, which is
                                // handled below.
                                ConsultaCitasRequest req = new ConsultaCitasRequest
                                {
                                    identificacion = new identificacion { doiUsuario = DbCore.doiUsuario, codigoSecAutoescuela = dr["CitPetCodigoSecAutoescuela"].ToString() },
                                    fechaInicial = (DateTime)dr["CitPetFechaPeticionCita"],
                                    fechaFinal = ((DateTime)dr["CitPetFechaPeticionCita"]).AddDays(9),
                                    tipoCita = dr["CitPetTipoCita"].ToString(),
                                    doiAspirante = dr["CitDoiAlumno"].ToString(),
                                    solicitaJustificante = false
                                };
                                ConsultaCitasResponse res = null;
                                try { res = await TorleLio.BaseWS.WS.ConsultaCitasAsync(req); }
                                catch
                                {
                                    excepciones.Add(new Exception("Consultando: " + req.tipoCita + ". " + req.doiAspirante));
                                    res = null;
                                }

                                // Counters and progress advance only when a response arrived.
                                // After a failed call Resultado stays the same, so the next row
                                // reports the same position.
                                if (res != null)
                                {
                                    if (res.respuestaConsultaCitas.numErrores == 0)
                                    {
                                        if (!CitPetIdList.Contains((Guid)dr["CitCiPetId"]))
                                        {
                                            CitPetIdList.Add((Guid)dr["CitCiPetId"]);
                                        }
                                        if (res.respuestaConsultaCitas.fechaCita != null)
                                        {
                                            foreach (fechaCita ff in res.respuestaConsultaCitas.fechaCita)
                                            {
                                                if (ff.numeroAlumnos != 0)
                                                {
                                                    // In this phase cita and otrasCitas are reset for
                                                    // each date of the response, so each date can update
                                                    // the row once and build its own observation.
                                                    String otrasCitas = String.Empty;
                                                    Boolean cita = false;
                                                    foreach (citaciones cit in ff.listadoCitaciones)
                                                    {
                                                        // Accepts citations whose exam date is at least two
                                                        // days after the request date, or that have none
                                                        // (converted value DateTime.MinValue). With a
                                                        // request on the 10th, an exam on the 12th is
                                                        // accepted and one on the 11th is ignored.
                                                        if (cit.fechaExamen.DateTimeToRomance() >= ff.fechaPeticionCita.DateTimeToRomance().AddDays(2) || cit.fechaExamen.DateTimeToRomance() == DateTime.MinValue)
                                                        {
                                                            if (!cita)
                                                            {
                                                                // If the DGT reports a different request date, the
                                                                // appointment is not updated. It is moved to the
                                                                // petition for that date instead: an existing one
                                                                // found by school code and type (plus teacher and
                                                                // plate when the type is not 'T'), or a newly
                                                                // created one. This branch does not add to
                                                                // NumUpdates.
                                                                if (ff.fechaPeticionCita.DateTimeToRomance() != (DateTime)dr["CitPetFechaPeticionCita"])
                                                                {
                                                                    String TipoCita = dr["CitPetTipoCita"].ToString();
                                                                    String TipoSec = dr["CitPetCodigoSecAutoescuela"].ToString();
                                                                    Guid Guid_CitPetId = Guid.Empty;
                                                                    if (TipoCita == "T") { Guid_CitPetId = DbCore.GetPeticionCitaTra(TipoSec, TipoCita, ff.fechaPeticionCita.DateTimeToRomance()); }
                                                                    else { Guid_CitPetId = DbCore.GetPeticionCitaTra(TipoSec, TipoCita, ff.fechaPeticionCita.DateTimeToRomance(), cit.doiProfesor, cit.matricula); }
                                                                    if (Guid_CitPetId == Guid.Empty)
                                                                    {
                                                                        // The first row of the returned table is filled in
                                                                        // as the new petition, and its first column is read
                                                                        // as the new id.
                                                                        DataTable dtCitPet = DbCore.getTableNoAsync("CitasPeticion", DbCore.ConstanteNuevoId);
                                                                        DataRow dwCitPet = dtCitPet.Rows[0];
                                                                        Guid_CitPetId = (Guid)dwCitPet[0];
                                                                        dwCitPet["CitPetUsuId"] = DbCore.UsuIdSeleccionada;
                                                                        dwCitPet["CitPetDoiUsuario"] = DbCore.doiUsuario;
                                                                        dwCitPet["CitPetCodigoSecAutoescuela"] = TipoSec;
                                                                        dwCitPet["CitPetFechaPeticionCita"] = ff.fechaPeticionCita.DateTimeToRomance();
                                                                        dwCitPet["CitPetTipoCita"] = TipoCita;
                                                                        if (TipoCita != "T")
                                                                        {
                                                                            dwCitPet["CitPetDoiProfesor"] = cit.doiProfesor;
                                                                            dwCitPet["CitPetMatricula"] = cit.matricula;
                                                                        }
                                                                        dwCitPet["CitPetPetEstado"] = "TRAMITADA CON LA DGT";
                                                                        // The new petition is saved and notified at once,
                                                                        // separately from the single notification at the
                                                                        // end.
                                                                        DbCore.setDataTable(dtCitPet);
                                                                        NotificarDatosGuardados(1, "CitasPeticion");
                                                                    }
                                                                    // Relinks the appointment to the petition found or
                                                                    // created for the reported date.
                                                                    DbCore.setCampo("Citas", (Guid)dr["CitId"], "CitCiPetId", Guid_CitPetId);
                                                                }
                                                                else
                                                                {
                                                                    // When the dates agree, the appointment is updated
                                                                    // and the petition date is rewritten with the value
                                                                    // from the response.
                                                                    NumUpdates += DbCore.UpdateCitasPteExamenNoAsync(ff.fechaPeticionCita.DateTimeToRomance(), cit, (Guid)dr["CitId"]);
                                                                    DbCore.setCampo("CitasPeticion", (Guid)dr["CitCiPetId"], "CitPetFechaPeticionCita", ff.fechaPeticionCita.DateTimeToRomance());
                                                                }
                                                                cita = true;
                                                            }
                                                            else
                                                            {
                                                                if (cit.horaExamen != null) { otrasCitas += " Otras citas: " + cit.horaExamen + "."; }
                                                                if (cit.aula != null) { otrasCitas += " Aula: " + cit.aula.ToUpper() + "."; }
                                                                if (cit.circuito != null) { otrasCitas += " Circuito: " + cit.circuito.ToUpper() + "."; }
                                                                if (cit.examinador != null) { otrasCitas += " Examinador: " + cit.examinador.ToUpper() + "."; }
                                                                if (cit.doiProfesor != null) { otrasCitas += " Profesor: " + cit.doiProfesor.ToUpper() + "."; }
                                                                if (cit.matricula != null) { otrasCitas += " Matrícula: " + cit.matricula.ToUpper() + "."; }
                                                                otrasCitas += " Estado: " + cit.estado.ToUpper() + ".";

                                                                if (!String.IsNullOrEmpty(otrasCitas))
                                                                {
                                                                    otrasCitas = otrasCitas.Trim() + ", ";
                                                                }
                                                            }
                                                        }
                                                    }
                                                    if (!String.IsNullOrEmpty(otrasCitas))
                                                    {
                                                        otrasCitas = otrasCitas.ToString().Substring(0, otrasCitas.LastIndexOf(","));
                                                        DbCore.UpdateCitasCitReCObsNoAsync((Guid)dr["CitId"], otrasCitas);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    iCitasPeticion += 1;
                                    Resultado += 1;
                                    totalPor = (decimal)Resultado / dt.Rows.Count();
                                    EventoProgreso(totalPor, null);
                                }
                            }
                        }
                        // Every collected petition gets the current time as its update stamp, and
                        // "CitasPeticion" is added once per id.
                        foreach (Guid iCitCiPetId in CitPetIdList)
                        {
                            DbCore.setCampo("CitasPeticion", iCitCiPetId, "CitPetFechaUpdate", Ahora.Now);
                            NombreTablas.Add("CitasPeticion");
                        }
                        if (iCitasPeticion > 0) { NombreTablas.Add("Citas"); }
                        #endregion
                    }
                    catch
                    {
                        // Any exception in the two query phases forces progress to the end and
                        // returns a fixed message. Rows already written by the update and setCampo
                        // calls stay written, but the final notification is not sent.
                        EventoProgreso(1m, null);
                        return "Error del servicio de la DGT, actualice de nuevo de nuevo";
                    }
                    #region Crear relaciones i relaciones cliente que queden pendientes de hacer.
                    DataTable dtCrear = DbCore.GetRelacionesACrear();
                    // Third phase: only relation rows of type 'T' are kept, and each one gets the
                    // client relations for its RelFechaIni–RelFechaFin range.
                    foreach (DataRow drf in dtCrear.Select("CitPetTipoCita <> 'T'")) { dtCrear.Rows.Remove(drf); } dtCrear.AcceptChanges();
                    HayCargos = false;
                    foreach (DataRow drC in dtCrear.Rows)
                    {
                        DataTable dtRClient = DbCore.GetRelacionesClienteACrear((DateTime)drC["RelFechaIni"], (DateTime)drC["RelFechaFin"]);
                        Object SecJptId = DBNull.Value;
                        // Maps the type to its group constant. Any other value leaves
                        // DBNull.Value.
                        switch (drC["CitPetTipoCita"].ToString())
                        {
                            case "T":
                                SecJptId = DbCore.ConstanteRelacionGruposAUESTeorico;
                                break;
                            case "D":
                                SecJptId = DbCore.ConstanteRelacionGruposAUESDestreza;
                                break;
                            case "C":
                                SecJptId = DbCore.ConstanteRelacionGruposAUESCirculacion;
                                break;
                        }
                        // Looks for an existing relation of this section's SecJptId and group
                        // constant, passing the start date twice and the end date twice as
                        // dd/MM/yyyy with the invariant culture.
                        DataTable dtBRelacion = DbCore.BusRelacionesNoAsync(1, (Guid)DbCore.Cache.drSeccion["SecJptId"], DBNull.Value, SecJptId, ((DateTime)drC["RelFechaIni"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), ((DateTime)drC["RelFechaIni"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), ((DateTime)drC["RelFechaFin"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), ((DateTime)drC["RelFechaFin"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                        // An existing relation is reused through its first row. Otherwise
                        // RelacionAltaAUES creates one, and "Relaciones" is notified.
                        Boolean BuscaRel = dtBRelacion.Rows.Count > 0;
                        Guid RelId;
                        DataTable dtVRelaciones;
                        if (BuscaRel)
                        {
                            RelId = (Guid)dtBRelacion.Rows[0]["RelId"];
                            dtVRelaciones = DbCore.getTableNoAsync("vistaRelaciones", RelId);
                        }
                        else
                        {
                            RelId = DbCore.RelacionAltaAUES((Guid)DbCore.Cache.drSeccion["SecJptId"], (DateTime)drC["RelFechaIni"], (DateTime)drC["RelFechaFin"], SecJptId);
                            dtVRelaciones = DbCore.getTableNoAsync("vistaRelaciones", RelId);
                            NombreTablas.Add("Relaciones");
                        }
                        DataTable dtRelAgru;
                        // The flag passed is false for type 'T' and true for every other type.
                        if ((drC["CitPetTipoCita"].ToString()).Equals("T"))
                        {
                            dtRelAgru = DbCore.GetRelacionAgrupacionesNoAsync(false, RelId);
                        }
                        else
                        {
                            dtRelAgru = DbCore.GetRelacionAgrupacionesNoAsync(true, RelId);
                        }
                        dtRelAgru.TableName = "RelacionAgrupaciones";
                        NombreTablas.Add(dtRelAgru.TableName);
                        // Only a new relation gets its groupings written. They receive new ids,
                        // are linked to RelId and are numbered from 0 in row order, and the helper
                        // columns Display, Value and Activo are removed before saving. For an
                        // existing relation the groupings are only read.
                        if (!BuscaRel)
                        {
                            int Orden = 0;
                            foreach (DataRow drA in dtRelAgru.Rows)
                            {
                                drA["ReAId"] = Guid.NewGuid();
                                drA["ReARelId"] = RelId;
                                drA["Activo"] = true;
                                drA["ReAOrden"] = Orden;
                                Orden += 1;
                            }
                            dtRelAgru.Columns.Remove("Display");
                            dtRelAgru.Columns.Remove("Value");
                            dtRelAgru.Columns.Remove("Activo");
                            DbCore.setDataTable(dtRelAgru);
                        }
                        List<KeyValuePair<Guid, Guid>> lCitReClientes = new List<KeyValuePair<Guid, Guid>>();

                        // Each client relation is pointed at its grouping: by section id
                        // (_CliSecId against ReASecId) for 'T', by teacher user id otherwise. If
                        // no grouping matches, [0] throws and the exception reaches the outer
                        // catch.
                        if ((drC["CitPetTipoCita"].ToString()).Equals("T"))
                        {
                            foreach (DataRow drG in dtRClient.Rows)
                            {
                                DataRow drRA = dtRelAgru.Select(String.Format("ReASecId = '{0}'", drG["_CliSecId"]))[0];
                                drG["ReCReAId"] = drRA["ReAId"];
                                // Records which appointment belongs to which client relation, so
                                // the link can be written after the client relations are saved.
                                lCitReClientes.Add(new KeyValuePair<Guid, Guid>((Guid)drG["_CitId"], (Guid)drG["ReCId"]));
                            }
                        }
                        else
                        {
                            foreach (DataRow drG in dtRClient.Rows)
                            {
                                DataRow drRA = dtRelAgru.Select(String.Format("ReAPrfUsuId = '{0}'", drG["ReCPrfUsuId"]))[0];
                                drG["ReCReAId"] = drRA["ReAId"];
                                lCitReClientes.Add(new KeyValuePair<Guid, Guid>((Guid)drG["_CitId"], (Guid)drG["ReCId"]));
                            }
                        }
                        // The copy is taken before QuitarCamposDiferentePrefijo alters dtRClient.
                        // The charge step below reads _CliSecId and ReCUsuId from this copy.
                        DataTable dtRClientSpare = new DataTable();
                        dtRClientSpare = dtRClient.Copy();
                        Dal.DbBase.QuitarCamposDiferentePrefijo(dtRClient);
                        DbCore.setDataTable(dtRClient);
                        NombreTablas.Add("RelacionClientes");
                        foreach (KeyValuePair<Guid, Guid> kp in lCitReClientes)
                        {
                            // Links each appointment to its client relation only after the client
                            // relations have been saved.
                            DbCore.SetCitasCitReCIdNoAsync(kp.Key, kp.Value);
                        }
                        NombreTablas.Add("Citas");

                        foreach (DataRow drg in dtRClientSpare.Rows)
                        {
                            // The OR keeps HayCargos true once any row reports charges. Since it
                            // is reset only before the outer loop, later relation rows add the
                            // four charge tables again.
                            HayCargos |= DbCore.SetRelacion_Cargos(drg, dtVRelaciones.Rows[0], DbCore.SecSaldAut, (Guid)drg["_CliSecId"], (Guid)drg["ReCUsuId"]);
                        }

                        if (HayCargos) { NombreTablas.AddRange(new List<String>() { "Cargos", "Pagos", "Movimientos", "Clases" }); }
                    }
                    #endregion
                    #region 3. Borrar citas obsoletas y agrupaciones huerfanas

                    // Cleanup runs after relation creation, and tables are notified only when the
                    // delete calls report more than zero.
                    if (DbCore.DeleteCitasObsoletas() > 0)
                    {
                        NombreTablas.AddRange(new List<String>() { "Citas", "CitasPeticion" });
                    }

                    if (DbCore.DeleteAgrupacionesHuerfanas() > 0)
                    {
                        NombreTablas.Add("RelacionAgrupaciones");
                    }

                    #endregion

                    // A single notification with every collected table name, repeats included.
                    NotificarDatosGuardados(1, NombreTablas, true);
                    EventoProgreso(1, null);

                    // The message depends only on NumUpdates; relation and cleanup work does not
                    // change it.
                    return NumUpdates > 0 ? "Se han actualizado las citaciones" : "No hay nada nuevo que actualizar";
                });
            }
            catch (Exception e)
            {
                BaseModal.Botonera.Visibility = Visibility.Collapsed;
                String message = String.Empty;
                // Joins the message of the exception and of each inner exception, one per line,
                // and returns that text as the result.
                while (e != null)
                {
                    message += e.Message + Environment.NewLine;
                    e = e.InnerException;
                }
                return message;
            }
        }
        
        /// <summary>
        /// With nPro 1 only the checking panel is shown, and its label gets the suffix " con DGT".
        /// With nPro 2 only the progress panel is shown. Both labels are set either way.
        /// </summary>
        private void EstadoProgresos(int nPro, String progress)
        {
            PanelComprobando.Visibility = nPro == 1 ? Visibility.Visible : Visibility.Collapsed;
            PanelProgreso.Visibility = nPro == 2 ? Visibility.Visible : Visibility.Collapsed;
            LabelComprobando.Content = progress + " con DGT";
            LabelProgreso.Content = progress;
        }
    }
}
