namespace Telvovio.Front.Plugin.Logging
{
    /// <summary>Shipping levels in rising order; a record ships at or above the granted level, and Off ships none.</summary>
    internal enum LogShipLevel
    {
        Info,
        Warn,
        Error,
        /// <summary>
        /// Off must stay last: it ranks above every real level, so nothing ships.
        /// </summary>
        Off,
    }
}
