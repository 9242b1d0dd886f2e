/*
 * Fills dtForm's image fields and the two side combos from the shared _Imagenes table.
 * CargaInicial first retypes ImgAnv and ImgRev as strings and adds ImgAuto. It then scans
 * _Imagenes for default anverso and reverso values and for a row whose Display starts with a
 * TiposDoc name. Both combos are loaded from that one table, and they are preselected only when no
 * automatic image was found. CargaDatos later clears ImgAuto once either combo holds a selection.
 */
using VelneMex.Controles;
using System;
using System.Threading.Tasks;
using System.Data;

namespace VelneMex.Impresion
{
	[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
	public partial class FormDocumentosDNI : BaseForm
    {
        /// <summary>
        /// Initialised at construction from PreImpresion.Current, so the _Imagenes table read below
        /// is whatever that DataSet holds when the form is created.
        /// </summary>
        readonly DataSet ds = PreImpresion.Current.ds;
        public FormDocumentosDNI()
        {
            InitializeComponent();
        }
        public async override Task CargaInicial()
        {
            await base.BaseLoaded();

            DataTable _Imagenes = ds.Tables["_Imagenes"];
            // Dropping and re-adding places these columns at the end of dtForm as string columns
            // and discards any values they held.
            dtForm.Columns.Remove("ImgAnv");
            dtForm.Columns.Add("ImgAnv", typeof(string));
            dtForm.Columns.Remove("ImgRev");
            dtForm.Columns.Add("ImgRev", typeof(string));
            dtForm.Columns.Add("ImgAuto", typeof(string));
            string SelectedValueAnverso = string.Empty, SelectedValueReverso = string.Empty;
 
            // When several rows match, the last one wins for each of the three values. A Display
            // containing both words still sets both combo defaults but skips the automatic-image
            // check.
            foreach (DataRow dr in _Imagenes.Rows)
            {
                if (dr["Display"].ToString().ToLower().Contains("anverso"))
                    SelectedValueAnverso = dr["Value"].ToString();
                if (dr["Display"].ToString().ToLower().Contains("reverso"))
                    SelectedValueReverso = dr["Value"].ToString();
                if (dr["Display"].ToString().ToLower().Contains("reverso") && dr["Display"].ToString().ToLower().Contains("anverso"))
                    continue;

                // Case-sensitive prefix match on an enum name plus a space, unlike the lower-cased
                // word checks above. For example, a Display of "Dnie3 anverso" sets the anverso
                // default and also ImgAuto, so the combo preselection below is skipped.
                if (dr["Display"].ToString().StartsWith(TiposDoc.Dnie4.ToString() + " ")
                    || dr["Display"].ToString().StartsWith(TiposDoc.Dnie3.ToString() + " ")
                    || dr["Display"].ToString().StartsWith(TiposDoc.Dnie.ToString() + " ")
                    || dr["Display"].ToString().StartsWith(TiposDoc.Nie.ToString() + " ")
                    || dr["Display"].ToString().StartsWith(TiposDoc.Nie2.ToString() + " ")
                    || dr["Display"].ToString().StartsWith(TiposDoc.Pass.ToString() + " ")
                    || dr["Display"].ToString().StartsWith(TiposDoc.Dni.ToString() + " "))
                {
                    drForm["ImgAuto"] = dr["Value"].ToString();
                }
            }

            ComboUtils.CargaCombo(ComboAnverso, _Imagenes, true, true);
            ComboUtils.CargaCombo(ComboReverso, _Imagenes, true, true);

            // Runs only after both combos are loaded, because ComboSelect needs their items.
            if (drForm["ImgAuto"].ToString().Length == 0) Controles.Base.LanzaEnOtroHilo((s, e) =>
           {
               if (!SelectedValueAnverso.Equals(string.Empty)) ComboUtils.ComboSelect(ComboAnverso, SelectedValueAnverso);
               if (!SelectedValueReverso.Equals(string.Empty)) ComboUtils.ComboSelect(ComboReverso, SelectedValueReverso);
           });

            // Subscribed last so the column changes and ImgAuto writes above don't raise it.
            dtForm.RowChanged += DtForm_RowChanged;
        }
        public async override Task CargaDatos()
        {
            await base.CargaDatos();
            // A selection in either combo clears ImgAuto, so a side chosen by hand takes priority
            // over the automatic image.
            if (this.ComboAnverso.SelectedIndex > -1 || this.ComboReverso.SelectedIndex > -1)
                drForm["ImgAuto"] = string.Empty;
        }
        /// <summary>
        /// Names matched as Display prefixes in CargaInicial; their order here does not affect
        /// which row wins.
        /// </summary>
        public enum TiposDoc
        {
            Dnie4, Dnie3, Dnie, Nie, Nie2, Pass, Dni
        }
    }
}
