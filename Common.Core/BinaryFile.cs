namespace Common.Core
{
    /// <summary>
    /// What the program keeps between starts: the save folder.
    /// </summary>
    public class BinaryFile
    {
        public string Path { get; set; }
    }
}
