namespace CFDI.Draberex.Core.EntityObjects.Enums
{
    /// <summary>
    /// Enum que representa el tipo de mensaje que se está escribiendo dentro del log de ejecuciones.
    /// </summary>
    public enum eLogType 
    { 
        /// <summary>
        /// Undefined is 0, so an unset type is never mistaken for Information.
        /// </summary>
        Undefined = 0,
        Information,
        Warning,
        Error
    }
}
