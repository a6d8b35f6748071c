namespace JalveMex
{
    public class DataPacket
    {
        /// <summary>
        /// Left at 0 if absent from the JSON; data stays null.
        /// </summary>
        public int toolId { get; set; }
        public ReqData data { get; set; }
    }
}
