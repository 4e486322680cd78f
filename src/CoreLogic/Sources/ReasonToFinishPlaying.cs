namespace CoreLogic.Sources
{
    /// <summary>
    /// Why a stream ended, read back from its FinishReason once it stops.
    /// </summary>
    public enum ReasonToFinishPlaying
    {
        StoppedByUser,
        DeviceLost
    }
}
