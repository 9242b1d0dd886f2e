namespace VelneMex.Diario
{
    /// <summary>
    /// Cita del diario: la clase (o examen) que un elemento del diario representa; AppointmentHelper la adjunta a cualquier elemento.
    /// </summary>
    public class DiarioCita
    {
    }
}
