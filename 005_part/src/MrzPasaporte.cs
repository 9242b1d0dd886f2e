/// <summary>
/// Passport or visa MRZ, ICAO 9303: two lines of 44 characters (passport and MRV-A) or 36 (MRV-B).
/// Line 1: document code (0-1), issuing state (2-4), name from 5 on, surnames and given names
/// separated by '&lt;&lt;'.
/// Line 2: document number (0-8) and check (9), nationality (10-12), birth YYMMDD (13-18) and check
/// (19), sex (20), expiry YYMMDD (21-26) and check (27), optional data from 28 on.
/// </summary>
public class MrzPasaporte : MRZ, iMRZ
{
    public MrzPasaporte(string[] Lineas)
    {
        this.Lineas = Lineas;
    }

    public MRZTipos MRZTipo
    {
        get
        {
            return Lineas[0].Length == 36 ? MRZTipos.MrvB : MRZTipos.MrvA;
        }
    }

    public int CoeTam
    {
        get
        {
            return CoefficientSize;
        }
        set
        {
            CoefficientSize = value;
        }
    }

    public string DocNum
    {
        get
        {
            return Lineas[1].Substring(0, 9).Replace('<', ' ').Trim();
        }
    }

    /// <summary>
    /// The personal number: 14 characters on the 44-character layout (the passport keeps its own
    /// check digits after them), 8 on MRV-B.
    /// </summary>
    public string DNI
    {
        get
        {
            return Lineas[1].Substring(28, MRZTipo == MRZTipos.MrvB ? 8 : 14).Replace('<', ' ').Trim();
        }
    }

    /// <summary>
    /// A two-line MRZ has no second optional data field.
    /// </summary>
    public string Extra
    {
        get
        {
            return string.Empty;
        }
    }

    public string Sexo
    {
        get
        {
            return SoloLetras(Lineas[1].Substring(20, 1));
        }
    }

    public string Nacionalidad
    {
        get
        {
            return SoloLetras(Lineas[1].Substring(10, 3));
        }
    }

    public override string NombreCompleto
    {
        get
        {
            // The OCR callers read this before HayError, so a short first line gives empty text.
            return Lineas[0].Length < 5 ? string.Empty : SoloLetras(Lineas[0].Substring(5));
        }
    }

    protected override string Nacimiento
    {
        get
        {
            return SoloNumeros(Lineas[1].Substring(13, 6));
        }
    }

    protected override string Validez
    {
        get
        {
            return SoloNumeros(Lineas[1].Substring(21, 6));
        }
    }

    /// <summary>
    /// string.Empty when both lines have 44 or both 36 characters, the dates are digits and the
    /// document number, birth and expiry check digits match.
    /// </summary>
    public override string Error
    {
        get
        {
            if (Lineas.Length != 2)
            {
                return "Se esperaban 2 líneas";
            }
            if (Lineas[0].Length != Lineas[1].Length || (Lineas[0].Length != 44 && Lineas[0].Length != 36))
            {
                return "Se esperaban líneas de 44 o 36 caracteres";
            }
            if (!EsSoloNumeros(Nacimiento) || !EsSoloNumeros(Validez))
            {
                return "Fecha no numérica";
            }
            if (!CheckDigitCorrect(Lineas[1].Substring(0, 9), SoloNumeros(Lineas[1].Substring(9, 1)))
                || !CheckDigitCorrect(Nacimiento, SoloNumeros(Lineas[1].Substring(19, 1)))
                || !CheckDigitCorrect(Validez, SoloNumeros(Lineas[1].Substring(27, 1))))
            {
                return "Dígito de control incorrecto";
            }
            return string.Empty;
        }
    }
}
