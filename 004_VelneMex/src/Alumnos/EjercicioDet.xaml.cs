/*
 * Edits one exercise row in a modal dialog that Abre opens with the exercise, class and optional
 * order. On load the row is fetched by EjeId and bound as DataContext. The same table is kept in
 * dsBase, and the zone and type combos are filled. Aceptar_Click checks the required fields on
 * that row and stamps the class and order. It then passes dsBase through
 * Dal.DbBase.QuitarCamposDiferentePrefijo, saves it and only then calls the base accept handler.
 */
using DevComponents.WPF.Controls;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static TorleLio.Fun;

namespace VelneMex.Alumnos
{
    public partial class EjercicioDet : BaseControlModal
    {
        public Guid EjeId;
        public Guid ClaId;
        public Int32 EjeOrden;
        //---
        DataSet dsBase;
        //-----------------------------------
        public EjercicioDet()
        {
            InitializeComponent();
            Loaded += EjercicioDet_Loaded;
            ComboZonasEjercicios.SelectionChanged += ComboZonasEjercicios_SelectionChanged;
        }
        //------------
        public static bool Abre(Guid EjeId, Guid ClaId, Int32 EjeOrden = -1)
        {
            // EjeOrden defaults to -1, which tells Aceptar_Click to leave the row's existing order
            // untouched.
            EjercicioDet det = new EjercicioDet { EjeId = EjeId, ClaId = ClaId, EjeOrden = EjeOrden };
            BaseModal os_modal = new BaseModal();
            // Resultado is nullable, so only an explicit true counts as accepted; null or false
            // both make Abre return false.
            bool? Resultado = os_modal.Abre("Ejercicio", det, null, "Aceptar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.ContentSaveOutline, MahApps.Metro.IconPacks.PackIconMaterialKind.CloseCircleOutline, false,false);
            //--------
            return Resultado == true;
        }
        //-------------------------------
        private async void EjercicioDet_Loaded(object sender, RoutedEventArgs e)
        {
            dsBase = new DataSet();
            // The first row of this table becomes the DataContext, so a row for EjeId must exist.
            // Bindings then edit the same table that Aceptar_Click reads through
            // dsBase.Tables[0].Rows[0].
            DataTable Tabla = await DbCore.getTable("Ejercicios", EjeId);
            //--------
            DataContext = Tabla.DefaultView[0];
            //--------
            dsBase.Tables.Add(Tabla);
            ComboUtils.CargaComboAsync(ComboZonasEjercicios, DbCore.getComboZonasEjercicios(true));
            ComboUtils.CargaComboAsync(ComboEjercicioTipos, DbCore.getComboEjercicioTipos(true));
		}
        //---------------------
        private void ComboZonasEjercicios_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TextBoxZonaNombre.Text = null;
            // The zone name text is cleared on every change. Index 0 reveals the free-text zone
            // name box, and any other choice hides it.
            if (ComboZonasEjercicios.SelectedIndex == 0)
            {
                TextBoxZonaNombre.Visibility = Visibility.Visible;
                return;
            }
            TextBoxZonaNombre.Visibility = Visibility.Collapsed;
        }
        //---------------------
        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            //----
            DataRow dr = dsBase.Tables[0].Rows[0];
            //--- OBLIGATORIOS-----------
            if (dr["EjeEvaluacion"] == DBNull.Value)
            {

				_ = Alertas.Aviso("Debe cumplimentarla evaluación del ejercicio.");
                return;
            }
			//----
			if (dr["EjeFaltasE"] == DBNull.Value || dr["EjeFaltasD"] == DBNull.Value || dr["EjeFaltasL"] == DBNull.Value)
			{
				// Faults are all-or-none. Reaching here means at least one is empty, so any filled
				// one marks a partial entry and is rejected.
				if (dr["EjeFaltasE"] != DBNull.Value || dr["EjeFaltasD"] != DBNull.Value || dr["EjeFaltasL"] != DBNull.Value)
				{
					_ = Alertas.Aviso("Debe cumplimentar todas la faltas del ejercicio en caso de cumplimentar alguna.");
					return;
				}
			}
			//------
			if (ComboZonasEjercicios.SelectedIndex == 0 && dr["EjeZoENombre"].ToString().Length == 0 || ComboZonasEjercicios.SelectedIndex == -1)
            {
				_ = Alertas.Aviso("Debe cumplimentar la zona del ejercicio.");
				return;
            }
			//-----
			if (ComboEjercicioTipos.SelectedIndex == -1)
			{
				_ = Alertas.Aviso("Debe cumplimentar el tipo del ejercicio.");
				return;
			}
			//----
			dr["EjeClaId"] = ClaId;
			// With the default of -1, whatever order the row already had is kept.
			if (EjeOrden != -1)
				dr["EjeOrden"] = EjeOrden;
			//----
			if (dsBase.Tables.Contains("information_schema.columns"))
			{
				// Removed if present, so only the exercise table remains in dsBase when it is
				// filtered and saved.
				dsBase.Tables.Remove("information_schema.columns");
			}
            //-------
            Dal.DbBase.QuitarCamposDiferentePrefijo(dsBase);
            DbCore.setDataSet(dsBase,false);
			// Each early return above skips this call, so the base accept runs only after
			// setDataSet.
			base.Aceptar_Click(sender, e);
		}
		public override void Cancelar_Click(object sender, RoutedEventArgs e)
		{
			base.Cancelar_Click(sender, e);
		}
    }
}
