namespace JalveMex
{
    /// <summary>
    /// Property names are lowercase, so Newtonsoft.Json writes lowercase keys by default.
    /// </summary>
    public class ReqData
    {
        public string clientName { get; set; }
        public string data { get; set; }
    }
}
