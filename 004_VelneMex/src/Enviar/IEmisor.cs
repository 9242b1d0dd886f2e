/*
 * Disposable message sender with a TiposEnvio type, a title, a body, recipients and attachments.
 * Recipients are added from a single string, from a name and destination, or from two DataTable
 * columns. Iniciar and Enviar run asynchronously and return bool.
 */
using static TorleLio.dbAccess;
using System;
using System.Data;
using System.Threading.Tasks;


namespace VelneMex.Enviar
{
    public interface IEmisor : IDisposable
    {
        TiposEnvio TipoEnvio { get; }
        Task<bool> Iniciar(bool AutoEnvio = true);

        string Titulo { get; set; }
        string Cuerpo { get; set; }

        int Add(string Destinatarios);
        bool Add(string Destinatario, string Nombre);
        int Add(DataTable dt, string CampoDestinatario, string CampoNombre);
        int Count { get; }

        void Adjuntar(string Fichero);

        Task<bool> Enviar();

        bool Valido(string Destinatario);
    }
}
