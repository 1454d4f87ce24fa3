/*
 * Forwards each IPluginLog call unchanged to PluginContext.Log. Error chooses the overload with or
 * without an exception, so a null exception is never passed on.
 */
using System;
using Resto.Front.Api;

namespace Telvovio.Front.Plugin.Logging
{
    internal sealed class PluginContextLog : IPluginLog
    {
        public void Info(string message)
        {
            PluginContext.Log.Info(message);
        }

        public void Warn(string message)
        {
            PluginContext.Log.Warn(message);
        }

        public void Error(string message, Exception? ex = null)
        {
            if (ex != null)
            {
                PluginContext.Log.Error(message, ex);
            }
            else
            {
                PluginContext.Log.Error(message);
            }
        }
    }
}
