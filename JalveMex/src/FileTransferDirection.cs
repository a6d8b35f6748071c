namespace JalveMex
{
    public enum FileTransferDirection
    {
        Inbound,
        Outbound
    }
}
