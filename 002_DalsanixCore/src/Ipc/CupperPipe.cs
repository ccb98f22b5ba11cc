/*
 * Defines the base pipe names and adds an optional suffix read from an environment variable, so
 * instances started in parallel for tests get separate pipes.
 */
namespace Dalsanix.Core.Ipc;

/// <summary>
/// Cupper外部プロセスとのパイプ名の定義
/// </summary>
public static class CupperPipe
{
    /// <summary>
    /// CupperStormのパイプサーバー
    /// </summary>
    public const string StormCommandPipe = "cupper.storm.cmd";

    /// <summary>
    /// CupperStormから見たNOTIFYの受信口
    /// </summary>
    public const string ReceiveServicePipe = "cupper.service.cmd";

    /// <summary>
    /// 同時起動インスタンスをテストする際に、パイプ名にサフィックスをつける。
    /// </summary>
    public const string PipeSuffixEnvVar = "CUPPER_PIPE_SUFFIX";

    /// <summary>
    /// Computed on every read, so a change to the environment variable takes effect at the next
    /// access.
    /// </summary>
    public static string StormCommandPipeName => WithSuffix(StormCommandPipe);
    public static string ReceiveServicePipeName => WithSuffix(ReceiveServicePipe);

    /// <summary>
    /// ベース名に<see cref="PipeSuffixEnvVar"/>をつけた名前を返します
    /// </summary>
    private static string WithSuffix(string baseName)
    {
        var suffix = Environment.GetEnvironmentVariable(PipeSuffixEnvVar);
        // A null, empty or whitespace-only suffix leaves the base name unchanged; a suffix of " a
        // " gives "cupper.storm.cmd.a".
        return string.IsNullOrWhiteSpace(suffix) ? baseName : $"{baseName}.{suffix.Trim()}";
    }
}
