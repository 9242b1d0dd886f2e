/*
 * Prepares the data for a printed report about the selected client's A1/A2 permit. On load it
 * restores two comma-separated plate lists from local config, and on unload it saves them back.
 * CargaDatos records whether the client holds an A1 or A2 permit, lays the plates out in
 * four-column tables and loads the users of the chosen zone. All of these tables go into
 * mPreImpresion.ds. CargaInicial fills the zone combo and sets defaults before the first
 * CargaDatos, and only then attaches the row-change handler.
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace VelneMex.Impresion {
  [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
  public partial class FormCirculaPerA1A2 : BaseForm {

    public FormCirculaPerA1A2() {
      InitializeComponent();
      Unloaded += FormCirculaPerA1A2_Unloaded;

    }

    /// <summary>
    /// Saves both plate lists under GrupoReportesCfg so that CargaInicial can read them back the
    /// next time the form opens.
    /// </summary>
    private void FormCirculaPerA1A2_Unloaded(object sender, RoutedEventArgs e) {
      ConfigLocal.Write(GrupoReportesCfg, "VehiculosAcom", drForm["VehiculosAcom"].ToString());
      ConfigLocal.Write(GrupoReportesCfg, "Vehiculos", drForm["Vehiculos"].ToString());
    }

    public override async Task CargaInicial() {
      await BaseLoaded();
      ComboUtils.CargaCombo(ComboZona, await DbCore.getComboZonas(true), true, true);
      // The default zone is the one belonging to the currently selected section.
      ComboZona.SelectedValue = (Guid)await DbCore.GetCampo("Secciones", "SecZonId", DbCore.SecIdSeleccionada);
      drForm["VehiculosAcom"] = ConfigLocal.Read(GrupoReportesCfg, "VehiculosAcom");
      drForm["Vehiculos"] = ConfigLocal.Read(GrupoReportesCfg, "Vehiculos");
      drForm["Fecha"] = Ahora.Today.AddYears(2);
      await CargaDatos();
      // The handler is attached only after the defaults and the first load are written, so none of
      // those writes raise DtForm_RowChanged.
      dtForm.RowChanged += DtForm_RowChanged;
    }

    public override async Task CargaDatos() {
      await base.CargaDatos();
      if (!dtForm.Columns.Contains("ConFechaPermisoA"))
        dtForm.Columns.Add("ConFechaPermisoA", typeof(bool));

      // The left join leaves PerId null when the client has no A1 or A2 permit.
      DataTable dt = DbCore.getTableNoAsync("Clientes", DbCore.IdSeleccionado, "left join Permisos on PerId = CliPoseePerId and (PerAbreviatura = 'A1' or PerAbreviatura = 'A2')");
      // If the client query returns no rows, ConFechaPermisoA keeps its previous value.
      if (dt.Rows.Count > 0)
        drForm["ConFechaPermisoA"] = !DBNull.Value.Equals(dt.Rows[0]["PerId"]);


      // Each list is split on commas and filled four plates per row, with i going back to 1 at 5.
      // For example, "a,b,c,d,e" gives row 1 = a..d and row 2 = e.
      foreach (string Campo in new string[2] { "Vehiculos", "VehiculosAcom" }) {
        int i = 1;
        string[] Vehiculos = drForm[Campo].ToString().Split(',');
        dt = new DataTable(Campo);
        dt.Columns.Add("Matricula1");
        dt.Columns.Add("Matricula2");
        dt.Columns.Add("Matricula3");
        dt.Columns.Add("Matricula4");
        DataRow drVehiculos = dt.NewRow();
        dt.Rows.Add(drVehiculos);
        foreach (string s in Vehiculos) {
          if (i == 5) {
            i = 1;
            drVehiculos = dt.NewRow();
            dt.Rows.Add(drVehiculos);
          }
          drVehiculos["Matricula" + i] = s.Trim();
          i++;
        }

        // Blank rows are added until the count is a non-zero multiple of three, so 1 or 2 rows
        // become 3 and 4 rows become 6.
        while (dt.Rows.Count == 0 || dt.Rows.Count % 3 != 0)
          dt.Rows.Add(dt.NewRow());

        // A table left from an earlier load is removed first, because DataSet.Tables.Add rejects a
        // duplicate table name.
        if (mPreImpresion.ds.Tables.Contains(dt.TableName))
          mPreImpresion.ds.Tables.Remove(dt.TableName);

        mPreImpresion.ds.Tables.Add(dt);

      }

      // With no zone selected, the section's zone is used and shown in the combo.
      Guid zonId = (ComboZona.SelectedValue != null) ? (Guid)ComboZona.SelectedValue : Guid.Empty;

      if (zonId == Guid.Empty) {
        zonId = (Guid)await DbCore.GetCampo("Secciones", "SecZonId", DbCore.SecIdSeleccionada);
        ComboZona.SelectedValue = zonId;
      }


      dt = await DbCore.getZonaUsuariosConA(zonId);

      // The same padding, to a multiple of five: 7 users become 10 rows.
      while (dt.Rows.Count == 0 || dt.Rows.Count % 5 != 0)
        dt.Rows.Add(dt.NewRow());

      if (mPreImpresion.ds.Tables.Contains(dt.TableName))
        mPreImpresion.ds.Tables.Remove(dt.TableName);

      mPreImpresion.ds.Tables.Add(dt);

    }

  }
}
