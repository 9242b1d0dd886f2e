using Dal.Password;

namespace TorleLio
{
    public static class PassPolicyExtensions
    {
        /// <summary>
        /// Contraseña por defecto tal cual (sin checksum): la que se enseña al usuario y la que se graba al
        /// crear o reiniciar, que CorrectPass admite en claro hasta que se cambia.
        /// </summary>
        public static string GetDefaultPass(this PassPolicy Policity) => Policity.GetDefaultPass(false);
    }
}
