namespace CFDI.Draberex.Core.EntityObjects.Enums
{
    /// <summary>
    /// Enum que representa las etapas en las que el proceso descargador suele pasar por.
    /// Todos los pasos dentro de las ejecuciones.
    /// </summary>
    public enum ProcessStep
    {
        /// <summary>
        /// Values 0 to 9 run implicitly in declaration order, so inserting a member shifts every
        /// later stored value.
        /// </summary>
        InitializatingProcess = 0,
        DownloadingMetadata,
        GettingMissingInvoices,
        DownloadingMissingInvoices,
        SendingPeriodRequests,
        ValidatingMissingInvoices,
        FinishingProcess,
        SendingNotifications,
        AbortingExecution,
        CatchingUncaughedException,
        /// <summary>
        /// Set apart at 99 so it stays fixed when steps are added.
        /// </summary>
        UnknownStep = 99
    }
}
