/*
 * Fills the practice-user combo, then loads the chosen user's row from vistaUsuarios and publishes
 * it as the _UsuPractica table in the shared print dataset. CargaInicial must finish BaseLoaded
 * before it touches the combo or drForm. It then calls CargaDatos once before the base initial
 * load, and only after that starts watching edits to the form row.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using TorleLio;
using static VelneMex.Controles.Base;

namespace VelneMex.Impresion
{
    [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
    public partial class FormPrfPractica
    {
        public FormPrfPractica() {
            InitializeComponent();
        }

        public override async Task CargaInicial() {
            await BaseLoaded();

            // Inicialmente, recargamos el listado de usuarios con todos los datos
            var comboPractica = ComboPractica;

            //Cargamos de forma ansincrona
            ComboUtils.CargaComboAsync(comboPractica, DbCore.getComboUsuariosAsync(false, false, true, true), (b, c) => ComboUtils.ComboSelect(comboPractica, DbCore.GetUsuIdPractica(DbCore.IdSeleccionado)));
            
            await CargaDatos();

            await base.CargaInicial();

            this.dtForm.RowChanged += DtForm_RowChanged;
        }

        public override async Task CargaDatos() {
            if (ComboPractica.SelectedValue == null) {
                // The handler is detached so that writing the fallback user id into the form row
                // does not raise DtForm_RowChanged in the middle of loading.
                this.dtForm.RowChanged -= DtForm_RowChanged;

                drForm["UsuPrfId"] = DbCore.GetUsuIdPractica(DbCore.IdSeleccionado);

                this.dtForm.RowChanged += DtForm_RowChanged;
            }


            var guId = ComboPractica.SelectedValue != null ? (Guid) ComboPractica.SelectedValue : DbCore.GetUsuIdPractica(DbCore.IdSeleccionado);
            var dt = await DbCore.getTable("vistaUsuarios", guId);

            dt.TableName = "_UsuPractica";
            DbCore.TrataDNIs(dt);

            // The old table is removed first because DataSet.Tables.Add rejects a second table
            // with the same name.
            if (mPreImpresion.ds.Tables.Contains(dt.TableName)) mPreImpresion.ds.Tables.Remove(dt.TableName);
            mPreImpresion.ds.Tables.Add(dt);
        }
    }
}
