namespace Common.Services.Interfaces
{
    public interface IDatabaseRoot
    {
        /// <summary>
        /// The folder that holds the SQLite file.
        /// </summary>
        string DatabaseRoot { get; }
    }
}
