namespace BLAM.Model
{
    /// <summary>
    /// A MessageType 2 message, handed on to the log puller.
    /// </summary>
    public class SyncParameters
    {
        public int MessageType { get; set; }
        public string Guid { get; set; }
    }
}
