/*
 * Inserts one record per ItemTasa and, for each item, a set of detail rows cloned from a template
 * table, all through one IDbAccess inside Task.Run. Each item gets a new Guid that is sent as an
 * insert parameter and stamped on every one of its detail rows, which ties those details to the
 * item. The return value sums the SqlInsert results, so an empty list returns 0. Failures go to
 * ExcepcionesDespachador.Despacha before an Exception with an empty message is thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Métodos (bbm)

        public async Task<int> InsertarItemsTasa(List<ItemTasa> items, DateTime fecha, string referencia, DataTable plantilla)
        {
            try
            {
                return await Task.Run(() =>
                {
                    IDbAccess db = CreateDbAccess(false);
                    int total = 0;

                    foreach (ItemTasa item in items)
                    {
                        Guid codItem = Guid.NewGuid();

                        db.AddParam(SqlTextCatalog.ResolveString(-486854299), codItem);
                        db.AddParam(SqlTextCatalog.ResolveString(-486854383), item.Tipo.ToString());
                        db.AddParam(SqlTextCatalog.ResolveString(-486854400), item.Numero);
                        db.AddParam(SqlTextCatalog.ResolveString(-486854352), fecha);
                        db.AddParam(SqlTextCatalog.ResolveString(-486854367), referencia);
                        db.AddParam(SqlTextCatalog.ResolveString(-486854356), item.Importe);
                        db.AddParam(SqlTextCatalog.ResolveString(-486853949), item.Orden);

                        total += db.SqlInsert(SqlTextCatalog.ResolveString(-486850565));

                        // Copying for each item leaves plantilla untouched, so every item starts
                        // from the same rows, and the column is removed only from the copy.
                        DataTable detalle = plantilla.Copy();
                        detalle.Columns.Remove(SqlTextCatalog.ResolveString(-486853940));

                        // The copy belongs to no DataSet, so it can be added to this new one.
                        DataSet ds = new DataSet();
                        ds.Tables.Add(detalle);

                        foreach (DataRow row in detalle.Rows)
                        {
                            row[SqlTextCatalog.ResolveString(-486853890)] = Guid.NewGuid();
                            row[SqlTextCatalog.ResolveString(-486853910)] = codItem;
                        }

                        detalle.AcceptChanges();
                        db.DataSetManager(ds, false);
                    }

                    return total;
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        #endregion
    }
}
