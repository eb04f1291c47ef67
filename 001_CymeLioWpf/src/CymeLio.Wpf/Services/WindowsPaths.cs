using System.IO;

namespace CymeLio.Wpf.Services;

/// <summary>Thư mục dữ liệu của ứng dụng: <c>--data &lt;thư mục&gt;</c> nếu có, nếu không thì LocalAppData\CymeLio.</summary>
public static class WindowsPaths
{
    public static string DataDirectory(string[] args)
    {
        var index = Array.IndexOf(args, "--data");
        return index >= 0 && index + 1 < args.Length
            ? Path.GetFullPath(args[index + 1])
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CymeLio");
    }
}
