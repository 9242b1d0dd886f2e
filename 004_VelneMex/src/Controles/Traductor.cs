/*
 * Translates UI text through a lookup table that Inicia loads asynchronously; until it finishes,
 * every call returns its input unchanged. Traducir translates only the core between the first and
 * last positions given by Base.Fun and keeps the text around it. A core with no match is added to
 * the table so that later lookups find it; when the configuration flag is set, it is also sent to
 * Base.DbCore. TituloSel is a header control whose title is translated once when it is built.
 */
using TorleLio;
using MahApps.Metro.Controls;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace VelneMex.Controles
{
    public partial class TituloSel:Base
    {
        public TituloSel()
        {
            this.InitializeComponent();
            // In the designer no data access runs, so translation is skipped.
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this)) return;
            this.LabelHeader.Content = Traduce(LabelHeader.Content);
        }
        /// <summary>
        /// Reading Titulo throws when the header content is null.
        /// </summary>
        public  string Titulo { get { return LabelHeader.Content.ToString(); } set { LabelHeader.Content=value; } }
        public string Nombre { get { return LabelNombre.Text; } set { LabelNombre.Text = value; } }
    }
    public class Traductor
    {      

        /// <summary>
        /// Loaded from ConfigLocal.AdminNuevosLiterales in Inicia; it decides whether unmatched
        /// literals are sent to the database.
        /// </summary>
        bool NuevosLiteralres;
        System.Data.DataTable dt;
        System.Data.DataView dv;

        #region traductor

        public Traductor()
        {

        }

        /// <summary>
        /// Must be awaited before translations take effect; until then dv is null and lookups are
        /// skipped.
        /// </summary>
        public async Task Inicia()
        {
            NuevosLiteralres=ConfigLocal.AdminNuevosLiterales;
            dt = await Base.DbCore.GetTraducciones("es");
            // Lookups through dv.Find then match literals regardless of letter case.
            dt.CaseSensitive = false;

            dv = dt.DefaultView;
            // DataView.Find searches the sort key, so this sort has to be in place before any
            // lookup.
            dv.Sort = "LitLiteral";
        }
        public bool Iniciado
        {
            get { return dv != null; }
        }

        public string Traduce(object ATraducir)
        {
            if (ATraducir == null) return null;
            // Empty text returns empty without a lookup, while null stays null.
            if (string.IsNullOrEmpty(ATraducir.ToString())) return string.Empty;
            
            return Traducir(ATraducir);
            
        }
        public void TraduceControl(Control mControl)
        {
            // Only string content is translated; a CheckBox without content is skipped.
            if (mControl is CheckBox && ((CheckBox)mControl).Content is string)
                 ((CheckBox)mControl).Content = Base.Traductor.Traduce(((CheckBox)mControl).Content);
            if (mControl is RadioButton && ((RadioButton)mControl).Content is string) 
                 ((RadioButton)mControl).Content = Base.Traductor.Traduce(((RadioButton)mControl).Content);
           

            // Matches the exact Label type, so subclasses of Label are not translated, unlike the
            // CheckBox and RadioButton tests above.
            if (mControl.GetType() == typeof(System.Windows.Controls.Label)) 
                 ((System.Windows.Controls.Label)mControl).Content = Base.Traductor.Traduce(((System.Windows.Controls.Label)mControl).Content);

            // The MahApps watermark attached property is read from any control, and only a
            // non-null value is rewritten.
            object water=mControl.GetValue(TextBoxHelper.WatermarkProperty);
            if(water!=null) mControl.SetValue(TextBoxHelper.WatermarkProperty,Base.Traductor.Traduce(water));
        }

         private string  Traducir(object ATraducir)
        {
            if (ATraducir == null) return null;
            string StrTraducir = ATraducir.ToString();
            // Text of zero or one character is returned unchanged.
            if (StrTraducir.Length <= 1) return StrTraducir;
            if (dv == null) return StrTraducir;

            int iletra = Base.Fun.IniLetra(StrTraducir);
            int fletra = Base.Fun.FinLetra(StrTraducir);
            if (iletra < 0 || fletra < 0) return StrTraducir;
            // Makes fletra an exclusive end: if the bounds for " Hola: " are 1 and 4, then sletra
            // is "Hola", spre is " " and spos is ":".
            fletra++;
            string sletra = StrTraducir.Substring(iletra, fletra - iletra);
            
            string spre = string.Empty;
            if(iletra>0) spre = StrTraducir.Substring(0, iletra);
            string spos = string.Empty;
            if (fletra != StrTraducir.Length)  spos= StrTraducir.Substring(fletra);
           

            // Looks up the trimmed core; the prefix and suffix are joined back around the
            // translation.
            int Fila = dv.Find(sletra);
            if (Fila >= 0)
            {
                // A row whose translation is DBNull returns the original text whole.
                if (dv[Fila]["TraTraduccion"] != DBNull.Value)  return  spre   + dv[Fila]["TraTraduccion"].ToString() + spos;
                else return StrTraducir;
            }
            else
            {
                lock (this)
                {
                    // The database is only told about the literal when the configuration flag is
                    // set; the local row is added either way.
                    if (NuevosLiteralres) Base.DbCore.AddLiteral(sletra);
                    // Adds the core with a null second column value, so the table now holds a row
                    // for this literal.
                    dt.Rows.Add(sletra, DBNull.Value);
                    return  StrTraducir;
                }
            }
        }

        #endregion
    }
}
