namespace JalveMex
{
    public enum FileTransferStatus
    {
        Ready,
        Queued,
        Uploaded,
        FileToBeReceived,
        Downloading,
        Completed,
        Failed
    }
}
