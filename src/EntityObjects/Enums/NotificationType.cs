namespace CFDI.Draberex.Core.EntityObjects.Enums
{
    /// <summary>
    /// Types of notification errors.
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// None is 0, so an unset notification has no kind; later members follow as 1, 2, 3.
        /// </summary>
        None = 0,
        DataError,
        SquareError,
        Information
    }
}
