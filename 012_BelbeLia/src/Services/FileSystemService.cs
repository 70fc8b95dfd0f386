namespace BelbeLia.Services;

// Reads and writes text files inside one folder (the user's local application data, BelbeLia); a path that
// resolves outside it is refused.
public class FileSystemService
{
    private readonly string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeLia");

    public string ReadAllText(string path) => File.ReadAllText(Inside(path));

    public void WriteAllText(string path, string content)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Inside(path), content);
    }

    private string Inside(string path)
    {
        var full = Path.GetFullPath(path, _folder);
        if (!full.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new UnauthorizedAccessException($"Path outside {_folder}: {path}");
        return full;
    }
}
