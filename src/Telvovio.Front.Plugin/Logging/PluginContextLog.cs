namespace Telvovio.Front.Plugin.Logging
{
    internal sealed class PluginContextLog : IPluginLog
    {
        public void Info(string message)
        {
            global::Resto.Front.Api.PluginContext.Log.Info(message);
        }

        public void Warn(string message)
        {
            global::Resto.Front.Api.PluginContext.Log.Warn(message);
        }

        public void Error(string message, System.Exception? ex = null)
        {
            if (ex != null)
            {
                global::Resto.Front.Api.PluginContext.Log.Error(message, ex);
            }
            else
            {
                global::Resto.Front.Api.PluginContext.Log.Error(message);
            }
        }
    }
}
