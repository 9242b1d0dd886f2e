/*
 * Copies the "RelacionClientes" rows into a new "_RelacionClientes" print table and inserts a
 * trailer row after each client whose auxiliary vehicle is not shared. It then pads the table with
 * blank rows up to the "minrows" report parameter. Along the way it gathers distinct shared
 * auxiliary plates and asks the database, row by row, until one vehicle turns out to be shared.
 * Both findings become text lines in LineaExtra1 or LineaExtra2 of the form row.
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;

namespace VelneMex.Impresion
{
    [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
    public partial class FormRelacionVehCompartido : BaseForm
    {
        public FormRelacionVehCompartido()
        {
            InitializeComponent();
        }

        protected override async Task BaseLoaded()
        {
            await base.BaseLoaded();

            #region Si tenemos un MinRows podemos crear el datatable "RelacionClientes" con MinRows registros

            // Without a "minrows" report parameter, no padding rows are added.
            int minRows = 0;
            if (mPreImpresion.ReporteParams.ContainsKey("minrows"))
                minRows = Convert.ToInt32(mPreImpresion.ReporteParams["minrows"]);

            DataSet ds = PreImpresion.Current.ds;
            DataTable dt = ds.Tables["RelacionClientes"];
            DataRow drAgrup = ds.Tables["RelacionAgrupaciones"].Rows[0];
            DataRow drRelaciones = ds.Tables["Relaciones"].Rows[0];

            if (ds.Tables.Contains("_RelacionClientes")) ds.Tables.Remove("_RelacionClientes");

            DataTable dtNuevo = dt.Clone();
            dtNuevo.TableName = "_RelacionClientes";
            string compartidos = string.Empty;
            List<string> listCompartidos = new List<string>();

            bool compartido = false;
            foreach (DataRow dr in dt.Rows)
            {
                dtNuevo.Rows.Add(dr.ItemArray);

                if (dr["ReCVehIdAux"] != DBNull.Value)
                {
                    // A non-shared auxiliary vehicle gets its own row right after its client,
                    // showing its plate under a "Remolque:" label.
                    if (!(bool)dr["PerVehAuxCompartido"])
                    {
                        DataRow drTit = dtNuevo.NewRow();
                        drTit["_VehMatricula"] = dr["_VehMatricula_VehMatriculaAux"];
                        drTit["PerNombre"] = "Remolque:";
                        drTit["PerAbreviatura"] = "Remolque:";
                        dtNuevo.Rows.Add(drTit);
                    }
                    else
                    {
                        string matric = dr["_VehMatricula_VehMatriculaAux"].ToString();
                        // Shared auxiliary plates are collected only for relations whose
                        // ReTReRCode is 3, and the list keeps each plate once, so plates A, B, A
                        // give two entries.
                        if ((int)drRelaciones["ReTReRCode"] == 3 && !listCompartidos.Contains(matric))
                        {
                            Fun.Concatena(ref compartidos, matric, ", ", true);
                            listCompartidos.Add(matric);
                        }
                    }
                }
                // Once one vehicle is found shared, the database is not queried for the remaining
                // rows.
                if (!compartido && dr["ReCVehId"] != DBNull.Value)
                    compartido = await DbCore.HayRelacionVehCompartido((Guid)drAgrup["ReARelId"], (Guid)drAgrup["ReAId"], (Guid)dr["ReCVehId"]);
            }

            // Example: 3 copied rows and minrows 10 add 7 blank rows, while more rows than minrows
            // add none.
            while (dtNuevo.Rows.Count < minRows)
            {
                dtNuevo.Rows.Add(dtNuevo.NewRow());
            }

            ds.Tables.Add(dtNuevo);

            // creo el campo LineaExtra2 aunque no haya datos para que aparezca el Cuadro de texto en el InfoForm
            if (!dtForm.Columns.Contains("LineaExtra1"))
                dtForm.Columns.Add("LineaExtra1", typeof(string));
            if (!dtForm.Columns.Contains("LineaExtra2"))
                dtForm.Columns.Add("LineaExtra2", typeof(string));

            // The companion-vehicle text takes LineaExtra1 when there is any, and the
            // shared-vehicle text then falls to LineaExtra2; otherwise the shared-vehicle text
            // uses LineaExtra1.
            string campoLinea = "LineaExtra1";

            if (compartidos != string.Empty)
            {
                drForm[campoLinea] = "Vehículo acompañante: " + compartidos;
                campoLinea = "LineaExtra2";
            }

            if (compartido)
                drForm[campoLinea] = "Vehículo compartido: SI";

            #endregion Si tenemos un MinRows podemos crear el datatable "RelacionClientes" con MinRows registros
        }
    }
}
