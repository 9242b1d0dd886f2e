namespace PasarelaTcp
{
    /// <summary>
    /// Document sent by the phone as JSON (the byte arrays travel as base64). TipoDoc is the integer
    /// of ServerPasarela.TiposDoc / LectorDni.Tipos; Foto1 is the front (or the only) photo and Foto2
    /// the back, null when there is none.
    /// </summary>
    public class PasarelaAltaDoc
    {
        public int TipoDoc { get; set; }
        public byte[] Foto1 { get; set; }
        public byte[] Foto2 { get; set; }
    }
}
