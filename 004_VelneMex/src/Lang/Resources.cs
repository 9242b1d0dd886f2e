using VelneMex.Controles;

namespace VelneMex.Lang
{
    /// <summary>
    /// Literales de las pantallas de usuarios, pasados por el traductor.
    /// </summary>
    public static class Resources
    {
        private static string T(string Literal) => Base.Traductor?.Traduce(Literal) ?? Literal;

        public static string Alumno => T("Alumno");
        public static string Brirara => T("Brirara");
        public static string DIA => T("Día");
        public static string DNINIE => T("DNI/NIE");
        public static string Domingo => T("Domingo");
        public static string Email => T("Email");
        public static string EmpleadoTemporal => T("Empleado temporal");
        public static string Entidad => T("Entidad");
        public static string FAlta => T("F. alta");
        public static string Gestion => T("Gestión");
        public static string HorarioFinal => T("Horario final");
        public static string HorarioInicio => T("Horario inicio");
        public static string Horarios => T("Horarios");
        public static string Jueves => T("Jueves");
        public static string Lunes => T("Lunes");
        public static string Martes => T("Martes");
        public static string Miercoles => T("Miércoles");
        public static string Minutos2 => T("Minutos");
        public static string Movil => T("Móvil");
        public static string Nacionalidad => T("Nacionalidad");
        public static string Nombre => T("Nombre");
        public static string Observaciones => T("Observaciones");
        public static string PerfilUsuario => T("Perfil de usuario");
        public static string Practica => T("Práctica");
        public static string Reciente => T("Reciente");
        public static string Sabado => T("Sábado");
        public static string Seccion => T("Sección");
        public static string Sesiones => T("Sesiones");
        public static string Teorica => T("Teórica");
        public static string Viernes => T("Viernes");
    }
}
