using System;

namespace TorleLio
{
    // El catálogo de textos SQL es un recurso que no forma parte del código fuente.
    internal static class SqlTextCatalog
    {
        internal static string ResolveString(int id)
        {
            throw new InvalidOperationException("The SQL string table of TorleLio is not available (id " + id + ").");
        }
    }
}
