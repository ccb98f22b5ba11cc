/*
 * Holds the texts the updater window shows, as four fixed instances for Japanese, English,
 * Simplified Chinese and Traditional Chinese. For picks one by trimmed language code, BuildTitle
 * fills the version into the title, and the Detail formats take progress numbers. Every property
 * is required and init-only, so each instance must set all seventeen texts and none can change
 * after construction.
 */
namespace CupperUpdater;

/// <summary>
/// cupper_updater.exe が自身で描画する画面・完了メッセージの文言。
/// </summary>
internal sealed class UpdaterStrings
{
    /// <summary>
    /// Title is a format string whose {0} receives the version in BuildTitle; TitleNoVersion is
    /// used when the version is null or blank.
    /// </summary>
    public required string Title { get; init; }
    public required string TitleNoVersion { get; init; }
    public required string WaitingExit { get; init; }
    public required string Downloading { get; init; }
    public required string Verifying { get; init; }
    public required string Extracting { get; init; }
    public required string Copying { get; init; }
    public required string Launching { get; init; }
    public required string Canceling { get; init; }
    public required string Cancel { get; init; }
    public required string ErrorTitle { get; init; }
    public required string ErrorDownload { get; init; }
    public required string ErrorApply { get; init; }
    public required string ErrorContinue { get; init; }
    public required string ErrorLayout { get; init; }
    /// <summary>
    /// DetailMegabytes shows two numbers with one decimal, e.g. 12.345 and 48 give "12.3 MB / 48.0
    /// MB" (separators follow the current culture); DetailFiles takes two counts, as in "3 / 10
    /// files".
    /// </summary>
    public required string DetailMegabytes { get; init; }
    public required string DetailFiles { get; init; }

    /// <summary>タイトル（バージョン付き／バージョン無し）を組み立てて返す。</summary>
    public string BuildTitle(string version) => string.IsNullOrWhiteSpace(version) ? TitleNoVersion : string.Format(Title, version);

    /// <summary>言語コードに一致する翻訳を返す（未対応の言語は英語）。</summary>
    public static UpdaterStrings For(string lang) => (lang ?? "ja").Trim() switch
    {
        "en" => English,
        "zh-CN" => SimplifiedChinese,
        "zh-TW" => TraditionalChinese,
        "ja" => Japanese,
        _ => English,
    };

    /// <summary>
    /// Matching in For is exact and case-sensitive after Trim: "ja" and " ja " pick this set, "JA"
    /// or "ja-JP" fall to English, and a null code is treated as "ja".
    /// </summary>
    private static readonly UpdaterStrings Japanese = new()
    {
        Title = "Cupper自動更新: ver.{0}に更新しています",
        TitleNoVersion = "Cupper のアップデート",
        WaitingExit = "アプリケーションの終了を待っています…",
        Downloading = "更新プログラムをダウンロードしています…",
        Verifying = "ダウンロードしたファイルを検証しています…",
        Extracting = "ファイルを展開しています…",
        Copying = "ファイルを更新しています…",
        Launching = "更新が完了しました。Cupper を起動します…",
        Canceling = "キャンセルしています…",
        Cancel = "キャンセル",
        ErrorTitle = "更新エラー",
        ErrorDownload = "更新プログラムのダウンロードまたは検証に失敗しました。",
        ErrorApply = "更新の適用に失敗しました。ファイルは更新前の状態に戻しました。",
        ErrorContinue = "更新は行われませんでした。現在のバージョンのまま Cupper を起動します。",
        ErrorLayout = "この配置は自動更新に対応していません。実行中の Cupper が、更新プログラムの想定する場所にありません。ファイルは一切変更していません。",
        DetailMegabytes = "{0:N1} MB / {1:N1} MB",
        DetailFiles = "{0} / {1} ファイル",
    };

    /// <summary>
    /// English is also returned for any code For does not recognize, including an empty or
    /// whitespace-only one.
    /// </summary>
    private static readonly UpdaterStrings English = new()
    {
        Title = "Cupper Auto Update: updating to ver.{0}",
        TitleNoVersion = "Cupper Update",
        WaitingExit = "Waiting for the application to exit…",
        Downloading = "Downloading the update…",
        Verifying = "Verifying the downloaded file…",
        Extracting = "Extracting files…",
        Copying = "Updating files…",
        Launching = "Update complete. Starting Cupper…",
        Canceling = "Canceling…",
        Cancel = "Cancel",
        ErrorTitle = "Update error",
        ErrorDownload = "Failed to download or verify the update.",
        ErrorApply = "Failed to apply the update. Files were restored to their previous state.",
        ErrorContinue = "The update was not applied. Cupper will start with the current version.",
        ErrorLayout = "This installation layout does not support automatic updates: the running Cupper is not where the updater expects it. No files were changed.",
        DetailMegabytes = "{0:N1} MB / {1:N1} MB",
        DetailFiles = "{0} / {1} files",
    };

    /// <summary>
    /// Selected only by the exact code "zh-CN"; codes such as "zh" or "zh-Hans" get English.
    /// </summary>
    private static readonly UpdaterStrings SimplifiedChinese = new()
    {
        Title = "Cupper 自动更新：正在更新到 ver.{0}",
        TitleNoVersion = "Cupper 更新",
        WaitingExit = "正在等待应用程序退出…",
        Downloading = "正在下载更新…",
        Verifying = "正在校验下载的文件…",
        Extracting = "正在解压文件…",
        Copying = "正在更新文件…",
        Launching = "更新完成。正在启动 Cupper…",
        Canceling = "正在取消…",
        Cancel = "取消",
        ErrorTitle = "更新错误",
        ErrorDownload = "更新的下载或校验失败。",
        ErrorApply = "更新应用失败。文件已恢复到更新前的状态。",
        ErrorContinue = "未执行更新。将以当前版本启动 Cupper。",
        ErrorLayout = "此安装布局不支持自动更新：正在运行的 Cupper 不在更新程序预期的位置。未更改任何文件。",
        DetailMegabytes = "{0:N1} MB / {1:N1} MB",
        DetailFiles = "{0} / {1} 个文件",
    };

    /// <summary>
    /// Selected only by "zh-TW"; "zh-HK" or "zh-Hant" get English. Each set keeps the same
    /// placeholders, since BuildTitle and the progress text pass the same arguments whatever the
    /// language.
    /// </summary>
    private static readonly UpdaterStrings TraditionalChinese = new()
    {
        Title = "Cupper 自動更新：正在更新至 ver.{0}",
        TitleNoVersion = "Cupper 更新",
        WaitingExit = "正在等待應用程式結束…",
        Downloading = "正在下載更新…",
        Verifying = "正在驗證下載的檔案…",
        Extracting = "正在解壓縮檔案…",
        Copying = "正在更新檔案…",
        Launching = "更新完成。正在啟動 Cupper…",
        Canceling = "正在取消…",
        Cancel = "取消",
        ErrorTitle = "更新錯誤",
        ErrorDownload = "更新的下載或驗證失敗。",
        ErrorApply = "更新套用失敗。檔案已還原為更新前的狀態。",
        ErrorContinue = "未執行更新。將以目前版本啟動 Cupper。",
        ErrorLayout = "此安裝配置不支援自動更新：正在執行的 Cupper 不在更新程式預期的位置。未變更任何檔案。",
        DetailMegabytes = "{0:N1} MB / {1:N1} MB",
        DetailFiles = "{0} / {1} 個檔案",
    };
}
