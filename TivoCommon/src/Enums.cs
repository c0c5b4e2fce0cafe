namespace TivoCommon
{
    /// <summary>
    /// The result of a call; the files name several values more than once, and each spelling of
    /// one value stays an alias of it.
    /// </summary>
    public enum TivoError
    {
        NoError = 0,
        TIVO_SUCCESS = NoError,
        SUCCESS = NoError,
        NONE = NoError,
        None = NoError,
        NO_ERROR = NoError,
        GeneralError = 1,
        InvalidArgumentError = 2,
        Unauthorized = 3,
        TIVO_UNAUTHORIZED = Unauthorized,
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
        queued = Waiting,
        Active = 1,
        active = Active,
        Complete = 2,
        transfer_complete = Complete,
        Failed = 3,
        transfer_failed = Failed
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
        ctRecording = RECORDING,
        CAUTION = 4,
        expiring = CAUTION,
        CAUTION_URGENT = 5,
        COPY_PROTECTED = 6
    }
}
