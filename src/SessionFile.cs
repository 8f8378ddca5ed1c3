namespace UsabilityStudio
{
    /// <summary>
    /// One task of a session, shown in the order of SortOrder.
    /// </summary>
    public class SessionFile
    {
        public int Id { get; set; }
        public int SessionId { get; set; }
        public int SortOrder { get; set; }
        public string Description { get; set; } = "";
        public int TimeLimit { get; set; }
    }
}
