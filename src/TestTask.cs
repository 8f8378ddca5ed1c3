namespace UsabilityStudio
{
    /// <summary>
    /// A logged task of a session, as the older database keeps it.
    /// </summary>
    public class TestTask
    {
        public int ikey { get; set; }
        public int SessionKey { get; set; }
        public string Title { get; set; } = "";
        public int Type { get; set; }
    }
}
