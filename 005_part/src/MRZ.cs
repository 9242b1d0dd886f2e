/*
 * Turns recognized machine-readable-zone text into a typed result: Generator strips and splits the
 * raw text and passes the lines to MrzDnie or MrzPasaporte depending on the line count. The
 * properties read fixed positions from the protected Lineas array and from the virtual Nacimiento,
 * Validez and NombreCompleto values, mapping certain characters with SoloLetras and SoloNumeros.
 * Dates go through MinDate to pick a century, and CheckDigit computes a weighted modulo-10 digit
 * that CheckDigitCorrect compares with the digit read.
 */
using System;
using System.Linq;
using System.Text;

public class MRZ
{
    public enum MRZTipos
    {
        Dnie = 0,
        MrvA = 1,
        MrvB = 2
    }

    /// <summary>
    /// Stored only through the matching properties; nothing in this class reads them.
    /// </summary>
    private int width;
    private int height;
    private int coefficientSize;
    private int contrast;
    /// <summary>
    /// Id and Nacion read the first line, so it must exist and hold at least five characters or
    /// Substring throws.
    /// </summary>
    protected string[] Lineas;
    /// <summary>
    /// These readonly fields are never assigned here, so the base properties return null unless
    /// overridden.
    /// </summary>
    private readonly string error;
    private readonly string nombreCompleto;
    private readonly string nacimiento;
    private readonly string validez;

    public MRZ()
    {
    }

    public static iMRZ Generator(string Entrada)
    {
        // Both removals run before the split, and RemoveEmptyEntries drops blank lines, so a
        // trailing separator does not change the count that picks the result type; a null Entrada
        // throws.
        Entrada = Entrada.Replace(p.bz(478999309), string.Empty).Replace(p.bz(478999301), string.Empty);
        string[] Lineas = Entrada.Split(new string[] { p.bz(478999325) }, System.StringSplitOptions.RemoveEmptyEntries);
        // Exactly two lines go to MrzPasaporte; any other count, zero included, goes to MrzDnie.
        if (Lineas.Length != 2)
        {
            MrzDnie ResultadoD = new MrzDnie(Lineas);
            return ResultadoD;
        }
        else
        {
            MrzPasaporte ResultadoP = new MrzPasaporte(Lineas);
            return ResultadoP;
        }
    }

    public int Width
    {
        get
        {
            return width;
        }
        set
        {
            width = value;
        }
    }

    public int Height
    {
        get
        {
            return height;
        }
        set
        {
            height = value;
        }
    }

    public int CoefficientSize
    {
        get
        {
            return coefficientSize;
        }
        set
        {
            coefficientSize = value;
        }
    }

    public int Contrast
    {
        get
        {
            return contrast;
        }
        set
        {
            contrast = value;
        }
    }

    public virtual string Error
    {
        get
        {
            return error;
        }
    }

    public bool HayError
    {
        get
        {
            // Only an Error equal to string.Empty counts as success; a null Error makes HayError
            // true.
            return Error != string.Empty;
        }
    }

    public virtual string NombreCompleto
    {
        get
        {
            return nombreCompleto;
        }
    }

    protected virtual string Nacimiento
    {
        get
        {
            return nacimiento;
        }
    }
    protected virtual string Validez
    {
        get
        {
            return validez;
        }
    }

    public string Id
    {
        get
        {
            // Characters 0-1 here and 2-4 in Nacion go through SoloLetras, so '<' fillers become
            // spaces and are trimmed.
            return SoloLetras(Lineas[0].Substring(0, 2));
        }
    }

    public string Nacion
    {
        get
        {
            return SoloLetras(Lineas[0].Substring(2, 3));
        }
    }

    public System.DateTime DateNacimiento
    {
        get
        {
            // Nacimiento is read as YYMMDD after a fixed prefix. Non-digits make int.Parse throw,
            // and an impossible month or day makes the DateTime constructor throw. Years before
            // this year - 99 move forward a century, so a birth year never lies in the future.
            return MinDate(new System.DateTime(int.Parse(p.bz(478999317) + Nacimiento.Substring(0, 2)), int.Parse(Nacimiento.Substring(2, 2)), int.Parse(Nacimiento.Substring(4, 2))), System.DateTime.Today.Year - 99);
        }
    }

    public System.DateTime DateValidez
    {
        get
        {
            // Same parsing and exceptions as DateNacimiento, but only years below 2000 move
            // forward a century.
            return MinDate(new System.DateTime(int.Parse(p.bz(478999317) + Validez.Substring(0, 2)), int.Parse(Validez.Substring(2, 2)), int.Parse(Validez.Substring(4, 2))), 2000);
        }
    }

    /// <summary>
    /// Primer nombre del titular o Si el documento contiene más de un nombre, entonces los nombres adicionales deberían ser incluidos separadas por un espacio.
    /// </summary>
    public string Nombre
    {
        get
        {
            // Second non-empty part of NombreCompleto split on the p.bz separator; fewer than two
            // parts throw IndexOutOfRangeException.
            return NombreCompleto.Split(new string[] { p.bz(478999340) }, System.StringSplitOptions.RemoveEmptyEntries)[1];
        }
    }

    /// <summary>
    /// Apellido oficial del titular de el documento. Si el documento contiene más de un apellido, los apellidos se separan por un espacio.
    /// </summary>
    public string Apellidos
    {
        get
        {
            // First part of the same split; an empty NombreCompleto throws
            // IndexOutOfRangeException.
            return NombreCompleto.Split(new string[] { p.bz(478999340) }, System.StringSplitOptions.RemoveEmptyEntries)[0];
        }
    }

    /// <summary>
    /// Primer apellido oficial del titular de el documento.
    /// </summary>
    public string Apellido1
    {
        // Joins words until the text passes five characters or n reaches the word count. As n is 2
        // after the first word, with two or more words the last is never taken: two words give
        // only the first, and A B C with short A and B adds A and B. A first word of six or more
        // characters stops the loop at once.
        get
        {
            string Res = string.Empty;
            int n;
            n = 1;
            foreach (var nom in Apellidos.Split(' '))
            {
                Res += nom + p.bz(478999301);
                n++;
                if (Res.Length > 5 || n == Apellidos.Split(' ').Length)
                {
                    break;
                }
            }
            return Res.Trim();
        }
    }

    public string Apellido2
    {
        get
        {
            // Drops as many leading characters of Apellidos as Apellido1 holds, relying on
            // Apellido1 matching its start.
            return Apellidos.Substring(Apellido1.Length).Trim();
        }
    }

    public override string ToString()
    {
        StringBuilder Res = new StringBuilder();

        foreach (var Linea in Lineas)
        {
            Res.AppendLine(Linea);
        }

        return Res.ToString();
    }

    /// <summary>
    /// 1930-05-01 with Ano 2000 gives 2030-05-01; a 29 February landing in a non-leap year becomes
    /// 28 February, as AddYears does.
    /// </summary>
    protected System.DateTime MinDate(System.DateTime Fecha, int Ano)
    {
        if (Fecha.Year < Ano)
        {
            return Fecha.AddYears(100);
        }
        return Fecha;
    }

    /// <summary>
    /// Each character equal to one of the p.bz values becomes the digit in its branch and every
    /// other is copied, one output character per input, so positions stay aligned with Entrada.
    /// </summary>
    protected string SoloNumeros(string Entrada)
    {
        StringBuilder Res = new StringBuilder();
        for (int i = 0; i <= Entrada.Length - 1; i++)
        {
            var n = Entrada[i].ToString();
            if (n == p.bz(478999335) || n == p.bz(478999375) || n == p.bz(478999351) || n == p.bz(478999359))
            {
                Res.Append('1');
            }
            else if (n == p.bz(478999367))
            {
                Res.Append('4');
            }
            else if (n == p.bz(478999391))
            {
                Res.Append('5');
            }
            else if (n == p.bz(478999383))
                Res.Append('6');
            else if (n == p.bz(478999407))
            {
                Res.Append('8');
            }
            else if (n == p.bz(478999399))
            {
                Res.Append('0');
            }
            else if (n == p.bz(478999423))
            {
                Res.Append('9');
            }
            else
            {
                Res.Append(n);
            }
        }
        return Res.ToString();
    }

    /// <summary>
    /// Same one-for-one mapping toward letters; with RemplazaEspacios each '&lt;' becomes a space
    /// and the ends are trimmed, so the length can shrink.
    /// </summary>
    protected string SoloLetras(string Entrada, bool RemplazaEspacios = true)
    {
        StringBuilder Res = new StringBuilder();
        for (int i = 0; i <= Entrada.Length - 1; i++)
        {
            var n = Entrada[i].ToString();
            if (n == p.bz(478999415))
            {
                Res.Append('I');
            }
            else if (n == p.bz(478999439))
            {
                Res.Append('A');
            }
            else if (n == p.bz(478999431))
            {
                Res.Append('S');
            }
            else if (n == p.bz(478999455))
            {
                Res.Append('G');
            }
            else if (n == p.bz(478999447))
            {
                Res.Append('B');
            }
            else if (n == p.bz(478999471))
            {
                Res.Append('O');
            }
            else
            {
                Res.Append(n);
            }
        }

        if (RemplazaEspacios)
        {
            return Res.ToString().Replace('<', ' ').Trim();
        }

        return Res.ToString();
    }

    protected bool CheckDigitCorrect(string Entrada, string Check)
    {
        // A Check equal to the p.bz value passes without computing; otherwise it must equal
        // CheckDigit(Entrada) as text.
        return Check == p.bz(478999463) || CheckDigit(Entrada) == Check;
    }

    /// <summary>
    /// Each character counts as its index in Validos, a '&lt;' absent from it counts 0, and weights
    /// 7, 3, 1 repeat by position; the sum modulo 10 is returned. Values 5, 2, 9 give 35 + 6 + 9 =
    /// 50, so "0"; empty input also gives "0". Any other character returns the p.bz value at once.
    /// </summary>
    protected string CheckDigit(string Entrada)
    {
        int Indice, Total, n;

        char Car;
        string Validos = p.bz(478999487);
        int[] Peso = new int[] { 7, 3, 1 };

        Indice = 0;
        Total = 0;

        for (n = 0; n < Entrada.Length; n++)
        {
            Car = Entrada[n];

            int Ponderacion = 0;
            if (Validos.IndexOf(Car) >= 0)
            {
                Ponderacion = Validos.IndexOf(Car);
            }
            else if (Car != '<')
            {
                return p.bz(478999528);
            }

            Total += Ponderacion * Peso[Indice];
            Indice++;

            if (Indice > Peso.Length - 1)
            {
                Indice = 0;
            }
        }
        return (Total - Total / 10 * 10).ToString();
    }

    /// <summary>
    /// True when every character is in the p.bz set, so an empty string also returns true;
    /// EsSoloNumeros does the same with its own set.
    /// </summary>
    protected bool EsSoloLetras(string Entrada)
    {
        string Validos = p.bz(478999520);

        var chars = Entrada;

        foreach (var Car in chars)
        {
            if (Validos.IndexOf(Car) < 0)
            {
                return false;
            }
        }

        return true;
    }

    protected bool EsSoloNumeros(string Entrada)
    {
        string Validos = p.bz(478999044);

        var chars = Entrada;

        foreach (var Car in chars)
        {
            if (Validos.IndexOf(Car) < 0)
            {
                return false;
            }
        }

        return true;
    }
}
