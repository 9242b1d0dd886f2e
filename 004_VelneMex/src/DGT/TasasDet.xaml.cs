using System;
using System.Data;
using System.Windows;
using Dal;
using VelneMex.Controles;
using static VelneMex.Controles.Base;

namespace VelneMex.DGT
{
    /// <summary>Alta o edición de una tasa de la DGT (tabla Tasas) en un modal.</summary>
    public partial class TasasDet : BaseControlModal
    {
        Guid TasId;
        DataSet dsBase;

        public TasasDet()
        {
            InitializeComponent();
            Loaded += TasasDet_Loaded;
        }

        /// <summary>Devuelve true si se grabó la tasa.</summary>
        public static bool Abre(Guid TasId)
        {
            return new BaseModal().Abre("Tasa", new TasasDet() { TasId = TasId }) == true;
        }

        private async void TasasDet_Loaded(object sender, RoutedEventArgs e)
        {
            dsBase = new DataSet();
            DataTable dt = await DbCore.getTable("Tasas", TasId, "", "");
            if (dt.Rows[0]["TasFecha"] == DBNull.Value) dt.Rows[0]["TasFecha"] = Ahora.Today;
            DataContext = dt.DefaultView[0];
            dsBase.Tables.Add(dt);
            ComboUtils.CargaComboAsync(ComboTasa, DbCore.getComboTasaTipos(true, 100));
        }

        /// <summary>Sin número de tasa no se graba y el modal sigue abierto.</summary>
        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            DataRow dr = dsBase.Tables[0].Rows[0];
            if (dr["TasNumero"] == DBNull.Value || string.IsNullOrEmpty(dr["TasNumero"].ToString()))
            {
                Alertas.Aviso("El número de tasa es obligatorio.");
                return;
            }
            DbBase.QuitarCamposDiferentePrefijo(dsBase);
            DbCore.setDataSet(dsBase);
            base.Aceptar_Click(sender, e);
        }
    }
}
