/*
 * Builds the datasets for a practice-sheet report in PreImpresion.Current.ds. It loads the
 * practice user chosen in ComboPractica, plus filtered copies of the client's _Relaciones and
 * _Clases tables. The Destreza and Circulacion flags are kept opposite by their click handlers.
 * They choose "Maniobra" or "Circulación" relations and class type 2 or 3. When Vacia is true, the
 * copies keep only their schema and get no rows. CargaInicial sets the defaults, starts the combo
 * load, runs CargaDatos and only then attaches the row-change handler.
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace VelneMex.Impresion {


  [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
  public partial class FormFichaPractica : BaseForm {
    public FormFichaPractica() {
      InitializeComponent();
    }

    public override async Task CargaInicial() {
      await BaseLoaded();

      drForm["Destreza"] = false;
      drForm["Circulacion"] = true;
      drForm["Vacia"] = false;

      // The combo load is not awaited. Its callback selects the client's practice user once the
      // items arrive, so CargaDatos can run while SelectedValue is still null.
      ComboUtils.CargaComboAsync(ComboPractica, DbCore.getComboUsuariosAsync(false), (s, ev) =>
             ComboUtils.ComboSelect(ComboPractica, DbCore.GetUsuIdPractica(DbCore.IdSeleccionado)));

      await CargaDatos();
      dtForm.RowChanged += DtForm_RowChanged;
    }


    private void CheckBoxDestreza_Click(object sender, RoutedEventArgs e) {
      // Clicking either box sets the other to the opposite value, so exactly one of the two
      // practice types is active.
      drForm["Circulacion"] = !(bool)drForm["Destreza"];
    }

    private void CheckBoxCirculacion_Click(object sender, RoutedEventArgs e) {
      drForm["Destreza"] = !(bool)drForm["Circulacion"];
    }

    public override async Task CargaDatos() {
      await base.CargaDatos();
      DataTable _UsuPractica;

      if (!DBNull.Value.Equals(drForm["Destreza"])) {

        DataSet ds = PreImpresion.Current.ds;


        if (ComboPractica.SelectedValue == null) {
          // The handler is detached so that writing UsuPrfId here does not raise
          // DtForm_RowChanged.
          dtForm.RowChanged -= DtForm_RowChanged;
          drForm["UsuPrfId"] = DbCore.GetUsuIdPractica(DbCore.IdSeleccionado);
          dtForm.RowChanged += DtForm_RowChanged;
        }

        // If the combo has no selection yet, the practice user is taken from the client instead.
        Guid UsuPrfId = (ComboPractica.SelectedValue != null) ? (Guid)ComboPractica.SelectedValue : DbCore.GetUsuIdPractica(DbCore.IdSeleccionado);

        _UsuPractica = await DbCore.getTable("vistaUsuarios", UsuPrfId);
        _UsuPractica.TableName = "_UsuPractica";
        DbCore.TrataDNIs(_UsuPractica);

        // The previous copy is replaced, because DataSet.Tables.Add rejects a duplicate name.
        if (ds.Tables.Contains("_UsuPractica"))
          ds.Tables.Remove("_UsuPractica");

        ds.Tables.Add(_UsuPractica);

        List<DataTable> listTables = DbCore.GetClienteDTReportesNoAsync(DbCore.IdSeleccionado, true, false);

        DataTable Relaciones = null;
        foreach (DataTable Tabla in listTables)
          if (Tabla.TableName == "_Relaciones") {
            Relaciones = Tabla;
            break;
          }



        if (ds.Tables.Contains("_RelacionesPractica"))
          ds.Tables.Remove("_RelacionesPractica");

        // Clone copies only the schema. Rows are copied through ItemArray, because a DataRow
        // cannot be added to a second table.
        DataTable RelacionesPractica = Relaciones.Clone();
        RelacionesPractica.TableName = "_RelacionesPractica";

        // With Destreza true, the filter is "ReTNombre = 'Maniobra' and ReTPTiCode = 1".
        string Nombre = ((bool)drForm["Destreza"]) ? "Maniobra" : "Circulación";

        if (!(bool)drForm["Vacia"])
          foreach (DataRow dr in Relaciones.Select("ReTNombre = '" + Nombre + "' and ReTPTiCode = 1"))
            RelacionesPractica.Rows.Add(dr.ItemArray);

        ds.Tables.Add(RelacionesPractica);
        Relaciones = null;
        foreach (DataTable Tabla in listTables)
          if (Tabla.TableName == "_Clases") {
            Relaciones = Tabla;
            break;
          }

        if (ds.Tables.Contains("_ClasesPractica"))
          ds.Tables.Remove("_ClasesPractica");

        DataTable ClasesPractica = Relaciones.Clone();
        ClasesPractica.TableName = "_ClasesPractica";


        // Destreza selects class type 2 and Circulación selects type 3. Only the chosen practice
        // user's classes are kept, and those with ClaCEsCode 3 or 4 are left out.
        Nombre = ((bool)drForm["Destreza"]) ? "2" : "3";

        if (!(bool)drForm["Vacia"])
          foreach (DataRow dr in Relaciones.Select("ClaPrfUsuId = '" + UsuPrfId + "' and ConCTiCode = " + Nombre + " and ConPTiCode = 1 and ClaCEsCode not in (3, 4)")) {

            // These formatted values are written into the source _Clases row before its values are
            // copied. For example, a ClaKMIni of 1200 becomes "1200 Km".
            if (dr["ClaKMIni"] != DBNull.Value)
              dr["_ClaKMIni"] = dr["ClaKMIni"].ToString() + " Km";
            if (dr["ClaKMFin"] != DBNull.Value)
              dr["_ClaKMFin"] = dr["ClaKMFin"].ToString() + " Km";

            // The last character of the zone name and of the code is dropped, so "ABC;" becomes
            // "ABC".
            if (dr["_ClaZoENombre"] != DBNull.Value)
              dr["_ClaZoENombre"] = dr["_ClaZoENombre"].ToString().Substring(0, dr["_ClaZoENombre"].ToString().Length - 1);

            if (dr["_ClaEjTCodigo"] != DBNull.Value)
              dr["_ClaEjTCodigo"] = dr["_ClaEjTCodigo"].ToString().Substring(0, dr["_ClaEjTCodigo"].ToString().Length - 1);
            ClasesPractica.Rows.Add(dr.ItemArray);
          }

        ds.Tables.Add(ClasesPractica);
      }
    }
  }
}
