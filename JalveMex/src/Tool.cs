namespace JalveMex
{
    /// <summary>
    /// Same toolId as DataPacket, but data is a plain string, not ReqData.
    /// </summary>
    public class Tool
    {
        public int toolId { get; set; } 
        public string data { get; set; }
    }
}
