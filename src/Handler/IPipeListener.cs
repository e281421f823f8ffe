namespace HAServerService.Handler
{
    /// <summary>
    /// Callbacks for requests that arrive over a pipe: configuration change, enable and disable of
    /// the HA server, and status reporting.
    /// </summary>
    interface IPipeListener
    {
        /// <summary>
        /// Called when [config change].
        /// </summary>
        void OnConfigurationChange();

        /// <summary>
        /// Called when [HA server awake and start requested].
        /// </summary>
        void OnHAServerEnableRequest();

        /// <summary>
        /// Called when [HA server disable request].
        /// </summary>
        void OnHAServerDisableRequest();

        /// <summary>
        /// Called when [status report request].
        /// </summary>
        void OnStatusReportRequest();
    }
}
