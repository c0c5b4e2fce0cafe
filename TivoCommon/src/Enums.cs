namespace TivoCommon
{
    /// <summary>
    /// The result of a call.
    /// </summary>
    public enum TivoError
    {
        NoError = 0,
        GeneralError = 1,
        InvalidArgumentError = 2,
        Unauthorized = 3,
        TIVO_WEB_ERROR = 4,
        TIVO_NO_INFO = 5,
        TivoMAKInvalid = 6,
        TivoOffline = 7,
        ServiceUnavailable = 8,
        Forbidden = 9,
        GeneralDownloadError = 10,
        DestinationFileError = 11
    }

    /// <summary>
    /// The state of a copy job, in the order the queue sorts them.
    /// </summary>
    public enum JobStatus
    {
        Waiting = 0,
        Active = 1,
        Complete = 2,
        Failed = 3
    }

    /// <summary>
    /// The icon a DVR shows beside a recording.
    /// </summary>
    public enum CustomIcon
    {
        None = 0,
        SAVED = 1,
        SUGGESTION = 2,
        RECORDING = 3,
        CAUTION = 4,
        CAUTION_URGENT = 5,
        COPY_PROTECTED = 6
    }
}
