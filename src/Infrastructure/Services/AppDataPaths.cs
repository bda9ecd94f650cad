namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Local files of the client live under LocalApplicationData/ZenveVan/.</summary>
public static class AppDataPaths
{
    public static string Root
    {
        get
        {
            // The Create option makes the system folder exist before it is combined.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "ZenveVan");
            // Runs on every access. It does nothing when the folder already exists.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string File(string name) => Path.Combine(Root, name);
}
