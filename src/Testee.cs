namespace UsabilityStudio
{
    /// <summary>
    /// A person who takes part in the tests.
    /// </summary>
    public class Testee
    {
        public int ikey { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Profile { get; set; } = "";
        public int Age { get; set; }
    }
}
