/// <summary>
/// ID card (DNIe) MRZ, ICAO 9303 TD1: three lines of 30 characters.
/// Line 1: document code (0-1), issuing state (2-4), document number (5-13), its check digit (14),
/// optional data (15-29), which on the DNIe holds the DNI number.
/// Line 2: birth YYMMDD (0-5) and check (6), sex (7), expiry YYMMDD (8-13) and check (14), nationality
/// (15-17), optional data (18-28), composite check (29).
/// Line 3: name, surnames and given names separated by '&lt;&lt;'.
/// </summary>
public class MrzDnie : MRZ, iMRZ
{
    public MrzDnie(string[] Lineas)
    {
        this.Lineas = Lineas;
    }

    public MRZTipos MRZTipo
    {
        get
        {
            return MRZTipos.Dnie;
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
            return Lineas[0].Substring(5, 9).Replace('<', ' ').Trim();
        }
    }

    public string DNI
    {
        get
        {
            return Lineas[0].Substring(15, 15).Replace('<', ' ').Trim();
        }
    }

    public string Extra
    {
        get
        {
            return Lineas[1].Substring(18, 11).Replace('<', ' ').Trim();
        }
    }

    public string Sexo
    {
        get
        {
            return SoloLetras(Lineas[1].Substring(7, 1));
        }
    }

    public string Nacionalidad
    {
        get
        {
            return SoloLetras(Lineas[1].Substring(15, 3));
        }
    }

    public override string NombreCompleto
    {
        get
        {
            // The OCR callers read this before HayError, so an incomplete MRZ gives empty text.
            return Lineas.Length < 3 ? string.Empty : SoloLetras(Lineas[2]);
        }
    }

    protected override string Nacimiento
    {
        get
        {
            return SoloNumeros(Lineas[1].Substring(0, 6));
        }
    }

    protected override string Validez
    {
        get
        {
            return SoloNumeros(Lineas[1].Substring(8, 6));
        }
    }

    /// <summary>
    /// string.Empty when there are three lines of 30 characters, the dates are digits and the
    /// document number, birth, expiry and composite check digits match.
    /// </summary>
    public override string Error
    {
        get
        {
            if (Lineas.Length != 3)
            {
                return "Se esperaban 3 líneas";
            }
            foreach (var Linea in Lineas)
            {
                if (Linea.Length != 30)
                {
                    return "Se esperaban líneas de 30 caracteres";
                }
            }
            if (!EsSoloNumeros(Nacimiento) || !EsSoloNumeros(Validez))
            {
                return "Fecha no numérica";
            }
            if (!CheckDigitCorrect(Lineas[0].Substring(5, 9), SoloNumeros(Lineas[0].Substring(14, 1)))
                || !CheckDigitCorrect(Nacimiento, SoloNumeros(Lineas[1].Substring(6, 1)))
                || !CheckDigitCorrect(Validez, SoloNumeros(Lineas[1].Substring(14, 1))))
            {
                return "Dígito de control incorrecto";
            }
            // The composite check covers line 1 from the document number on and line 2 up to the
            // optional data, without sex and nationality.
            string Compuesto = Lineas[0].Substring(5, 25) + Lineas[1].Substring(0, 7) + Lineas[1].Substring(8, 7) + Lineas[1].Substring(18, 11);
            if (!CheckDigitCorrect(Compuesto, SoloNumeros(Lineas[1].Substring(29, 1))))
            {
                return "Dígito de control compuesto incorrecto";
            }
            return string.Empty;
        }
    }
}
