using System;

namespace Telvovio.Front.Plugin.Logging
{
    /// <summary>The plugin's own log: the host log, and the wrappers that also ship records or report errors.</summary>
    public interface IPluginLog
    {
        void Info(string message);
        void Warn(string message);
        /// <summary>
        /// Callers may pass ex as null or omit it when no exception applies.
        /// </summary>
        void Error(string message, Exception ex = null);
    }
}
