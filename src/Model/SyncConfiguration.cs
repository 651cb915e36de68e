namespace BLAM.Model
{
    /// <summary>
    /// A MessageType 1 message from the log puller baseline queue.
    /// </summary>
    public class SyncConfiguration
    {
        public int MessageType { get; set; }
        public string Stereotype { get; set; }
        public string Guid { get; set; }
    }
}
