/*
 * Accumulates rows for one table and renders them as a single INSERT INTO ... SELECT ... UNION ALL
 * SELECT ... script with the values embedded as SQL literals. Callers fill the public column list
 * and add one value list per row in the same column order, then call GetScript, which renders the
 * script and clears both lists, so each batch is emitted once.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dal
{
    public class InsertScriptBuilder
    {
        public List<string> scriptParamNamesComun = new List<string>();
        public List<List<object>> scriptParamValuesComun = new List<List<object>>();
        public string Table = string.Empty;

        public InsertScriptBuilder(string Table)
        {
            this.Table = Table;
        }

        public void ClearScript()
        {
            this.scriptParamValuesComun.Clear();
            this.scriptParamNamesComun.Clear();

            return;
        }

        public bool ScriptPending()
        {
            // Pending is judged by column names, not rows, so names set with no rows still report
            // true while GetScript returns an empty string.
            return this.scriptParamNamesComun.Count > 0;
        }

        public string GetScript()
        {
            if (this.scriptParamValuesComun.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(" INSERT INTO " + Table + " ( " + StringJoiner.Join(this.scriptParamNamesComun) + " ) ");

            int n = 0;
            StringBuilder sbcampos = new StringBuilder();
            foreach (var linea in this.scriptParamValuesComun)
            {
                sbcampos.Clear();
                foreach (object campo in linea)
                {
                    StringJoiner.AppendQuoted(ref sbcampos, SetFormatoCampo(campo), " , ", true, string.Empty);
                }

                sb.AppendLine("SELECT " + sbcampos.ToString());
                n++;
                // UNION ALL goes only between rows: with three rows it is written after the first
                // and second, not after the third.
                if (n < this.scriptParamValuesComun.Count) { sb.AppendLine(" UNION ALL"); }
            }

            ClearScript();

            return sb.ToString();
        }

        private string SetFormatoCampo(object Campo)
        {
            if (Campo == null) { return "NULL"; }
            if (Campo.GetType() == typeof(System.DBNull)) { return "NULL"; }
            if (Campo.GetType() == typeof(decimal) || Campo.GetType() == typeof(double))
            {
                // The comma is swapped for a dot so a culture that prints 12,5 still yields the
                // SQL literal 12.5.
                return Campo.ToString().Replace(',', '.');
            }

            if (Campo.GetType() == typeof(int) || Campo.GetType() == typeof(Int16) || Campo.GetType() == typeof(Int32) || Campo.GetType() == typeof(Int64))
            {
                return Campo.ToString();
            }

            if (Campo.GetType() == typeof(DateTime))
            {
                return "'" + ((DateTime)Campo).ToString("yyyyMMdd HH:mm:ss") + "'";
            }

            // Everything else becomes a quoted string with embedded quotes doubled, so it's
            // becomes 'it''s'.
            return "'" + Campo.ToString().Replace("'", "''") + "'";
        }
    }
}
