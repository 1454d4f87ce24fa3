namespace Telvovio.Front.Plugin.Backend
{
    /// <summary>What became of one closed-check push.</summary>
    public enum CheckPushOutcome
    {
        /// <summary>2xx: the check is sent.</summary>
        Delivered,
        /// <summary>Transport failure or any other status: the check stays pending.</summary>
        RetryLater,
        /// <summary>400: the backend will never take this payload, so it is dead-lettered.</summary>
        PayloadInvalid,
    }
}
