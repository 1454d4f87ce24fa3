namespace Telvovio.Front.Plugin.Backend
{
    /// <summary>Where the log shipper sends its batches: POST /logs, answered with the server's verdict.</summary>
    public interface ILogShipTransport
    {
        /// <summary>Null on any transport failure or non-2xx answer.</summary>
        LogShipResponse PushLogs(string payloadJson);
    }
}
