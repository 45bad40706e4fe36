namespace CFDI.Draberex.Core.EntityObjects.Enums
{
    /// <summary>
    /// Enum que representa el nivel de privacidad del  mansaje que se está intentando registrar.
    /// </summary>
    public enum eLogLevel
    {
        /// <summary>
        /// UserAndSupport is 0, so an unassigned level defaults to it.
        /// </summary>
        UserAndSupport,
        User,
        Support,
    }
}
