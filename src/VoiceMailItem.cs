namespace TalkMail
{
    /// <summary>
    /// Records whether recording or playback was going on when a pause began.
    /// </summary>
    public enum LastActionBeforePause
    {
        Record = 1,
        Play = 2,
    }

    /// <summary>
    /// Values start at 1, so a zero value is not a named member.
    /// </summary>
    public enum SentStatus
    {
        NotSent = 1,
        Sent = 2,
        Sending = 3,
        Blank = 4,
    }
}
