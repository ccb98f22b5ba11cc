/*
 * Holds the root folder for external data, which starts as the executable's folder.
 * SetRootFromExecutable moves it up the given number of levels, stopping at the filesystem root.
 * For returns a subfolder under the root and creates it if needed.
 */
namespace Dalsanix.Core;

/// <summary>
/// 外部化データ（DB・設定・ログ等）の起点ディレクトリ。
/// </summary>
public static class CupperHome
{
    public static string Root { get; private set; } = AppContext.BaseDirectory;

    /// <summary>実行ファイルのあるフォルダから levels 階層上を起点にする。</summary>
    public static void SetRootFromExecutable(int levels)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        for (int i = 0; i < levels && dir.Parent != null; i++) dir = dir.Parent;
        Root = dir.FullName;
    }

    /// <summary>Root/name。無ければ作る。</summary>
    public static string For(string name)
    {
        var path = Path.Combine(Root, name);
        Directory.CreateDirectory(path);
        return path;
    }
}
