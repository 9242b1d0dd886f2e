/*
 * Contract for recognized zone data built by MRZ.Generator and passed back by OCR: kind, error
 * state, document fields, dates and name parts, all read-only.
 */
using AForge.Imaging.Filters;
using System;
using Tesseract;
using System.Drawing.Imaging;

public interface iMRZ
{
    MRZ.MRZTipos MRZTipo { get; }
    bool HayError { get; }
    string Error { get; }

    string Id { get; }

    string Nacion { get; }

    string DocNum { get; }

    string DNI { get; }

    string Extra { get; }

    DateTime DateNacimiento { get; }

    string Sexo { get; }

    DateTime DateValidez { get; }

    string Nacionalidad { get; }

    string NombreCompleto { get; }

    string Nombre { get; }

    string Apellidos { get; }

    string Apellido1 { get; }

    string Apellido2 { get; }

    /// <summary>
    /// The only settable members, holding image settings.
    /// </summary>
    int Width { get; set; }
    int Height { get; set; }
    int CoeTam { get; set; }
    int Contrast { get; set; }
}
