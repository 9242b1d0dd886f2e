namespace TorleLio.Utils {

    /// <summary>
    /// Modo de error
    /// </summary>
    public enum errorMode {
        /// <summary>
        /// Default value of errorMode, since it is the first member.
        /// </summary>
        errExit,
        errIgnore
    }
}
