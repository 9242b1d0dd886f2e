using System;
using System.Drawing;
using System.Threading.Tasks;
using Xunit;

public class MrzTests
{
    // Made-up documents in the ICAO 9303 layouts, with valid check digits: a TD1 ID card and a TD3 passport.
    private const string Td1 = "IDESPXYZ123456312345678Z<<<<<<\n8001014F3106028ESP<<<<<<<<<<<9\nPEREZ<GOMEZ<<ANA<<<<<<<<<<<<<<\n";
    private const string Td3 = "P<ESPGARCIA<LOPEZ<<JUAN<<<<<<<<<<<<<<<<<<<<<\nAB12345671ESP8001014M3106028<<<<<<<<<<<<<<04\n";

    private static void AssertStringTableMissing(Exception error)
    {
        Assert.IsType<InvalidOperationException>(error);
        Assert.Contains("string table", error.Message);
    }

    [Fact]
    public void Generator_stops_because_the_hidden_string_table_is_missing()
    {
        // Its separators are hidden strings, so neither layout gets as far as j or l.
        AssertStringTableMissing(Record.Exception(() => MRZ.Generator(Td1)));
        AssertStringTableMissing(Record.Exception(() => MRZ.Generator(Td3)));
    }

    [Fact]
    public async Task ProcessImage_reports_the_worker_failure_to_its_caller()
    {
        // Worker_DoWork needs the hidden tessdata path; the failure must come back through
        // WorkerPlan.Run instead of being rethrown on a thread-pool thread.
        using (Bitmap image = new Bitmap(40, 20))
        {
            AssertStringTableMissing(await Record.ExceptionAsync(() => new OCR().ProcessImage(image)));
        }
    }

    [Fact]
    public void Unreadable_text_gives_an_error_and_an_empty_name_without_throwing()
    {
        // ProcessBySizes and ProcessSimple read NombreCompleto before HayError, and Generator
        // sends any line count but two, zero included, to j.
        iMRZ empty = new j(new string[0]);
        iMRZ scrap = new l(new[] { "P<E", "AB1" });
        Assert.True(empty.HayError);
        Assert.Equal(string.Empty, empty.NombreCompleto);
        Assert.True(scrap.HayError);
        Assert.Equal(string.Empty, scrap.NombreCompleto);
    }

    [Fact]
    public void Birth_year_is_never_moved_into_the_future()
    {
        var fechas = new Fechas();
        int year = DateTime.Today.Year;
        // 45 was read as 2045 with the former fixed pivot of 1950.
        Assert.Equal(1945, fechas.Nacimiento(new DateTime(1945, 5, 1)).Year);
        Assert.Equal(year, fechas.Nacimiento(new DateTime(year - 100, 1, 1)).Year);
        Assert.Equal(year - 99, fechas.Nacimiento(new DateTime(year - 99, 1, 1)).Year);
    }

    /// <summary>Applies the birth-date pivot of MRZ.DateNacimiento, whose YY prefix is a hidden string.</summary>
    private sealed class Fechas : MRZ
    {
        public DateTime Nacimiento(DateTime fecha)
        {
            return MinDate(fecha, DateTime.Today.Year - 99);
        }
    }
}
