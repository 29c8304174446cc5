namespace Shared.Contracts;

/// <summary>
/// The program's data folder, under the user's own profile, and the files kept in it.
/// </summary>
public static class AppPaths
{
    private static string dataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TetherNode");

    /// <summary>
    /// Created on first use, so callers can write into it straight away. Tests point it at a
    /// folder of their own.
    /// </summary>
    public static string DataDirectory
    {
        get
        {
            Directory.CreateDirectory(dataDirectory);
            return dataDirectory;
        }
        internal set => dataDirectory = value;
    }

    /// <summary>
    /// The full path of a file in the data folder.
    /// </summary>
    public static string File(string fileName) => Path.Combine(DataDirectory, fileName);
}
