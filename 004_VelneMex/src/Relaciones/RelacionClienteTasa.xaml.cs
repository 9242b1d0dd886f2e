/*
 * Runs a modal dialog for choosing a fee to attach to a client entry row. On load, only a row
 * without ReCTasId gets a fee combo, filled with the "2.1" fees and preset to index 1 when that
 * entry exists. Accepting with a choice above index 0 builds a usage text, writes the fee id into
 * the row and records the fee use. The text holds the client identifier and the exam start date,
 * found through the entry's grouping.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using VelneMex.Controles;
using MahApps.Metro.Controls;

namespace VelneMex.Relaciones
{
    public partial class RelacionClienteTasa : BaseControlModal
    {
        /// <summary>
        /// Caller's row; Aceptar_Click writes the chosen fee id back into it.
        /// </summary>
        private DataRow dr;

        public RelacionClienteTasa()
        {
            InitializeComponent();
            Loaded += RelacionClienteTasa_Loaded;
        }

        public static bool Abre(DataRow dr)
        {
            var f = new RelacionClienteTasa {dr = dr};
            return new BaseModal().Abre(
                       "Tasas disponibles",
                       f,
                       null,
                       "Aceptar",
                       "Cancelar",
                       MahApps.Metro.IconPacks.PackIconMaterialKind.Check,
                       MahApps.Metro.IconPacks.PackIconMaterialKind.Close,
                       false,
                       false) == true;
        }

        private void RelacionClienteTasa_Loaded(object sender, RoutedEventArgs e)
        {
            // A row that already has a fee gets no combo items, so SelectedIndex stays at -1 and
            // accepting only closes the dialog.
            if (dr["ReCTasId"] == DBNull.Value)
            {
                ComboTasa1.SetValue(TextBoxHelper.UseFloatingWatermarkProperty, true);
                ComboTasa1.SetValue(TextBoxHelper.WatermarkProperty, "Tasa (2.1)");
                ComboUtils.CargaComboAsync(ComboTasa1, DbCore.getComboTasa("2.1"), (o, e1) =>
                {
                    // Runs after the async fill; index 1 is picked only when the combo holds more
                    // than one item.
                    if (ComboTasa1.Items.Count > 1)
                    {
                        ComboTasa1.SelectedIndex = 1;
                    }
                });
            }
        }

        public override async void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // Index 0 is excluded; with nothing above it, no fee is assigned.
            if (ComboTasa1.SelectedIndex > 0)
            {
                var ReCCliId = (Guid)dr["ReCCliId"];

                var crl = Environment.NewLine;

                var Uso = "Solicitud prueba de Aptitud" + crl +
                          (await DbCore.GetCampo("vistaClientes", "_CliIdentificador", ReCCliId));

                var ReCReAId = (Guid)dr["ReCReAId"];
                // Chained lookups: the entry's grouping gives the exam id, and that exam gives the
                // start date appended to the text.
                var ReARelId = (Guid) (await DbCore.GetCampo("RelacionAgrupaciones", "ReARelId", ReCReAId));

                Uso += crl + "Fecha relación: " + 
                      Fun.ToFechaString(
                          (await DbCore.GetCampo("Relaciones", "RelFechaIni", ReARelId))
                          );

                // The fee id goes into the caller's row, and the use is recorded with the current
                // time, the selected user and the usage text.
                dr["ReCTasId"] = (Guid)ComboTasa1.SelectedValue;
                DbCore.SetUsoTasa((Guid)ComboTasa1.SelectedValue, Ahora.Now, DbCore.UsuIdSeleccionada, Uso);
                NotificarDatosGuardados(1 , new List<string> {"Tasas"}, true);
            }
            // In this async void method the awaits come first, so the dialog closes only after the
            // lookups finish.
            base.Aceptar_Click(null, null);
        }
    }
}
