namespace Common.Services.Interfaces
{
    public interface IResources
    {
        /// <summary>
        /// Returns the resource string from either the PCL's resources or a specific platform's resource.
        /// </summary>
        /// <param name="name">Name of string to retrieve.</param>
        /// <returns>Appropriate language string.</returns>
        string GetString(string name);

        /// <summary>
        /// Separate from GetString, so callers can read the language without looking up a resource.
        /// </summary>
        string GetFirstLanguage();
    }
}
