namespace BelbeLia.Services;

public class FileSystemService
{
    public string ReadAllText(string path) => File.ReadAllText(path);

    public void WriteAllText(string path, string content) => File.WriteAllText(path, content);
}
