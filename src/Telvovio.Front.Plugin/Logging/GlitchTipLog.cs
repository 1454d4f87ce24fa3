using System;

namespace Telvovio.Front.Plugin.Logging
{
    /// <summary>
    /// Wraps the real log so every <c>Error</c> that goes through it is also sent to GlitchTip.
    ///
    /// Only <c>Error</c> is forwarded: <c>Info</c>/<c>Warn</c> are sync chatter and would turn
    /// the error inbox into noise. Reporting is best-effort — GlitchTip being down must never
    /// stop the inner log from being written.
    /// </summary>
    internal sealed class GlitchTipLog : IPluginLog
    {
        private readonly IPluginLog _inner;
        private readonly GlitchTipReporter _reporter;

        public GlitchTipLog(IPluginLog inner, GlitchTipReporter reporter)
        {
            _inner = inner;
            _reporter = reporter;
        }

        public void Info(string message) => _inner.Info(message);
        public void Warn(string message) => _inner.Warn(message);

        public void Error(string message, Exception ex = null)
        {
            // The inner log is written before capture is tried, so a GlitchTip failure can never
            // cost the local record, and the caller still sees only the inner log's behaviour.
            _inner.Error(message, ex);
            try { _reporter.Capture(message, ex); } catch { /* reporting must never throw into callers */ }
        }
    }
}
