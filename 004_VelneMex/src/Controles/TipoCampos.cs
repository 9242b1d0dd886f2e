/*
 * Field kinds, each with a fixed integer. IconoDbl and IconoTriple are exactly two and three times
 * Icono.
 */
using System.Windows.Controls;
using TorleLio;


namespace VelneMex.Controles
{
    public enum TipoCampos
    {
        Hora = 41,
        Fecha = 75,
        FechaHora = 105,
        Icono = 20,
        IconoDbl = 40,
        IconoTriple = 60,
        Abreviatura = 46,
        MasEnano = 39,
        Importe = 38,
        Enano = 50,
        Corto = 80,
        Medio = 120,
        Largo = 150,
        Rating = 110
    }  

}
