/*
 * Runs a loopback-only HTTP API process and manages its start-up and shutdown. StartUpAsync works
 * through a fixed order of steps: generate the token, pick a port from cupperstorm.json, take a
 * per-port mutex and a per-mail-DB mutex, prepare the DB, start the server, write the encrypted
 * storm_proc.dat, start the pipes and start background receive. Any failure after the mutexes are
 * taken releases what is held. ValidateRequest is handed to the server as its request filter, and
 * ShutdownAsync undoes the steps in reverse. The lazily built facade, scanner and HTTP clients are
 * shared statically, alongside a Windows service lifetime and the router with the API routes.
 */
using System.Reflection;
using Dalsanix.App;
using Dalsanix.Core;
using Dalsanix.Core.Ipc;
using Dalsanix.Http;
using Dalsanix.Http.Http;
using Dalsanix.Http.RequestHandlers.Rest;
using Dalsanix.Http.Routing;
using CupperReputation;
using CupperStorm;
using CupperStorm.Api.Handlers;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

namespace CupperStorm
{
    /// <summary>
    /// Nearly all state here is static, including the token, port and both mutexes. Only
    /// StartUpAsync, ShutdownAsync and the cleanup helper use the instance field, so a second
    /// instance in the same process would overwrite the same static state.
    /// </summary>
    internal class CupperStormApplication
    {
        /// <summary>
        /// Stays null until both mutexes are held and the port is checked.
        /// CleanupStartupFailureAsync and ShutdownAsync test it to decide whether there is a server
        /// to stop.
        /// </summary>
        private IHttpServer? _httpServer;

        /// <summary>
        /// StartUpAsync calls this once with the resolved port. The default passes ValidateRequest
        /// as the validator, so every request goes through the host, origin and token checks below;
        /// a replacement factory decides what validation applies.
        /// </summary>
        internal static Func<int, IHttpServer> HttpServerFactory { get; set; } =
            port => new LocalHttpServer(HttpServerWebRoot, port, HttpServerRouter, ValidateRequest);

        /// <summary>
        /// Built when the type is initialized, so HttpServerWebRoot is read at that moment rather
        /// than at start-up.
        /// </summary>
        private static readonly Router _router = new CupperStormRouter(HttpServerWebRoot);

        /// <summary>
        /// Both pipe servers are started only when CommandPipeEnabled is true, and both receive the
        /// same onShutdown callback.
        /// </summary>
        private static readonly StormCommandServer _cmd_server =
            new StormCommandServer(CupperPipe.StormCommandPipeName);

        private static readonly StormCommandServer _service_server =
            new StormCommandServer(CupperPipe.ReceiveServicePipeName);

        /// <summary>
        /// Built on first access to Data, which also forces ReputationScanner to be created.
        /// ShutdownAsync checks IsValueCreated so that it never builds the facade just to stop it.
        /// </summary>
        private static readonly Lazy<CupperFacade> _data = new Lazy<CupperFacade>(
            () => StormComposition.Create(ReputationScanner));

        /// <summary>
        /// The DB directory, the shared reputation client and ReputationManifestUrl are read when
        /// the scanner is first created. Changing the URL after that first use has no effect.
        /// </summary>
        private static readonly Lazy<CupperReputation.ProReputationScanner> _reputationScanner = new(
            () => new CupperReputation.ProReputationScanner(
                ReputationDbDir, HttpClients.Reputation, ReputationManifestUrl));

        private static readonly Lazy<StormHttpClients> _httpClients =
            new Lazy<StormHttpClients>(StormHttpClients.Create);

        /// <summary>
        /// Read only by the scanner factory above, so any override must be set before
        /// ReputationScanner or Data is first touched.
        /// </summary>
        public static string ReputationManifestUrl { get; set; } =
            "https://renravel.example/products/Cupper/DB/reputation-manifest.json";

        /// <summary>
        /// Cupperストアと判定器の共有インスタンス。
        /// </summary>
        public static CupperFacade Data => _data.Value;

        /// <summary>
        /// 何度も生成しない共有HTTPクライアント群。
        /// </summary>
        public static StormHttpClients HttpClients => _httpClients.Value;

        /// <summary>
        /// 評判DBを用いる共有スキャナ。
        /// </summary>
        public static CupperReputation.ProReputationScanner ReputationScanner => _reputationScanner.Value;

        /// <summary>
        /// 評判DB（reputation.db）の配置ディレクトリ（Storm 配下の DB/ サブディレクトリ）。</summary>
        public static string ReputationDbDir => Path.Combine(CupperHome.For("Storm"), "DB");

        public static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// HTTP API の認可トークン。
        /// 起動ごとに再生成し、storm_proc.dat へ書き出す。
        /// </summary>
        public static string ApiToken { get; private set; } = string.Empty;

        /// <summary>
        /// Turns 32 random bytes into 64 lowercase hex characters. A new value is made on each
        /// StartUpAsync call.
        /// </summary>
        private static string GenerateApiToken() =>
            Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        /// <summary>
        /// 受信リクエストを検証する（ループバックbindに加えて多層防御）。
        /// - URL のホストがループバック以外なら403（DNS rebinding対策）。
        /// - /api/ では Origin ヘッダがあるのにローカル以外なら403（ブラウザクロスサイト対策）。
        /// - /api/ は X-Cupper-Token が一致しなければ401（トークン認可）。
        /// </summary>
        public static int ValidateRequest(HttpRequestInfo req)
        {
            if (!IsLocalHostName(req.Url.Host))
                return 403;

            var path = req.Url.AbsolutePath;
            // The prefix test is case-insensitive, so /API/ping is guarded as well. A path such as
            // /apix matches neither test and skips the origin and token checks.
            if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/api", StringComparison.OrdinalIgnoreCase))
            {
                var origin = req.Headers["Origin"];
                if (!string.IsNullOrEmpty(origin) && !IsLocalOrigin(origin))
                    return 403;

                // A missing header becomes the empty string, which IsValidToken always rejects.
                var token = req.Headers["X-Cupper-Token"] ?? string.Empty;
                if (!IsValidToken(token))
                    return 401;
            }
            // Non-zero results are HTTP status codes; 0 is returned only after every applicable
            // check passed.
            return 0;
        }

        private static bool IsValidToken(string token)
        {
            // Before StartUpAsync sets ApiToken it is empty, so every request to /api is refused
            // rather than an empty header matching an empty token.
            if (string.IsNullOrEmpty(ApiToken) || string.IsNullOrEmpty(token)) return false;
            // FixedTimeEquals returns false for byte arrays of different lengths. For equal
            // lengths its running time does not depend on where the first differing byte is.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(token),
                System.Text.Encoding.UTF8.GetBytes(ApiToken));
        }

        private static bool IsLocalHostName(string hostName)
        {
            if (string.IsNullOrEmpty(hostName)) return false;
            var h = hostName.Trim().Trim('[', ']').ToLowerInvariant();
            return h == "localhost" || h == "127.0.0.1" || h == "::1";
        }

        /// <summary>
        /// Parses a Host header value that may carry a port, handing only the host part to
        /// IsLocalHostName.
        /// </summary>
        private static bool IsLocalHostHeader(string hostHeader)
        {
            if (string.IsNullOrEmpty(hostHeader)) return false;
            var h = hostHeader.Trim();
            string host;
            if (h.StartsWith("["))
            {
                var close = h.IndexOf(']');
                // For a bracketed IPv6 form such as "[::1]:65498", the text between the brackets
                // is checked. A missing closing bracket returns false.
                return close > 0 && IsLocalHostName(h.Substring(1, close - 1));
            }
            var colon = h.LastIndexOf(':');
            // Everything after the last colon is cut: "localhost:8080" becomes "localhost", and a
            // value with no colon is checked whole.
            host = colon > 0 ? h.Substring(0, colon) : h;
            return IsLocalHostName(host);
        }

        private static bool IsLocalOrigin(string origin)
        {
            // A value that is not an absolute URI fails TryCreate and is treated as non-local, so
            // the caller answers 403.
            if (Uri.TryCreate(origin, UriKind.Absolute, out var u))
                return IsLocalHostName(u.Host);
            return false;
        }

        /// <summary>
        /// CupperStorm の InformationalVersion（AssemblyInformationalVersion）。
        /// アプリ表示向けに、SemVerビルドメタデータ（`+` 以降）を除いて返す。
        /// </summary>
        public static string Version
        {
            get
            {
                // Falls back to "0.0.0" when the assembly carries no informational version
                // attribute.
                var full = typeof(CupperStormApplication).Assembly
                    .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion ?? "0.0.0";
                // For example "1.4.2+abc123" has '+' at index 5 and yields "1.4.2"; a value
                // without '+' is returned unchanged.
                var plusIndex = full.IndexOf('+');
                return plusIndex < 0 ? full : full[..plusIndex];
            }
        }

        public static string Home => CupperHome.For("Storm");

        /// <summary>受信データ（メールDB）の置き場。</summary>
        public static string DataDir => CupperHome.For("DB");

        /// <summary>
        /// Holds storm_proc.dat and key.dat, both written or read by WriteServerInfoFile and
        /// DeleteServerInfoFile.
        /// </summary>
        public static string DatDir => Path.Combine(Home, "dat");

        public static string ConfigDir => Path.Combine(Home, "config");

        /// <summary>
        /// ログ出力ディレクトリ。
        /// 候補を順に試し、書き込めた最初のディレクトリを返す:
        /// 1. cupperstorm.json の <c>LogDirectory</c>（config 配下、なければ BaseDir の cupperstorm.json から読む）
        /// 2. Home/logs
        /// 3. BaseDir/logs
        /// 4. BaseDir
        /// </summary>
        public static string LogDir => _logDir.Value;

        /// <summary>
        /// The Lazy means the candidates are probed and the test file is written only on the first
        /// read of LogDir; the result is then fixed for the process.
        /// </summary>
        private static readonly Lazy<string> _logDir = new Lazy<string>(ResolveLogDirectory);

        /// <summary>
        /// Candidates are tried in list order. For example, a configured directory on a read-only
        /// drive is skipped and Home/logs is used if it can be written.
        /// </summary>
        private static string ResolveLogDirectory()
        {
            var candidates = new List<string>();

            var configured = ReadLogDirectoryFromConfig();
            if (!string.IsNullOrWhiteSpace(configured))
                candidates.Add(configured);

            candidates.Add(Path.Combine(Home, "logs"));
            candidates.Add(Path.Combine(BaseDir, "logs"));
            // BaseDir appears both as the last candidate and as the fallback below, so it is
            // returned even when it cannot be written.
            candidates.Add(BaseDir);

            foreach (var dir in candidates)
            {
                if (TryEnsureWritable(dir))
                    return dir;
            }

            // いずれも書けない場合の最後の保険。
            return BaseDir;
        }

        /// <summary>
        /// The config directory's file is tried before BaseDir's. Only a file that is missing or
        /// throws moves the search on to the next path.
        /// </summary>
        private static string? ReadLogDirectoryFromConfig()
        {
            var paths = new[]
            {
                Path.Combine(ConfigDir, "cupperstorm.json"),
                Path.Combine(BaseDir, "cupperstorm.json"),
            };

            foreach (var path in paths)
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    // Invalid JSON or an unreadable file throws here. The catch logs a warning and
                    // continues with the next path.
                    using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                    if (doc.RootElement.TryGetProperty("LogDirectory", out var v)
                        && v.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var val = v.GetString();
                        if (!string.IsNullOrWhiteSpace(val))
                            return val;
                    }
                    // A file that exists and parses but has no usable LogDirectory ends the
                    // search; the BaseDir file is not consulted in that case.
                    return null;
                }
                catch (Exception ex)
                {
                    CpLog.Warn($"cupperstorm.json の読み込みに失敗しました（{path}）: {ex.Message}");
                }
            }
            return null;
        }

        /// <summary>
        /// Creates the directory, then writes and deletes an empty ".write_test" file. Any
        /// exception along the way, such as missing permission, gives false.
        /// </summary>
        private static bool TryEnsureWritable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                var test = Path.Combine(dir, ".write_test");
                File.WriteAllText(test, string.Empty);
                File.Delete(test);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string HttpServerWebRoot => Path.Combine(CupperHome.Root, "bin", "ui");

        /// <summary>
        /// Used when no port spec resolves to any items and as the value of HttpServerPortNo before
        /// _httpPort is set.
        /// </summary>
        private const int DefaultHttpPort = 65498;
        // cupperstorm.json の設定から決定された待ち受けポート。起動時に一度だけ設定される。
        private static int? _httpPort;
        /// <summary>
        /// Per-port named mutex, held from TryAcquireSingleInstance until ReleaseInstanceMutex.
        /// </summary>
        private static System.Threading.Mutex? _instanceMutex;
        /// <summary>
        /// Named mutex keyed by the mail DB file path. It stops a second writer process from using
        /// the same DB even when it listens on another port.
        /// </summary>
        private static System.Threading.Mutex? _mailDbMutex;

        /// <summary>統括 HTTP API の待ち受けポート（cupperstorm.json の Server.Ports から決定）。</summary>
        public static int HttpServerPortNo => _httpPort ?? DefaultHttpPort;

        /// <summary>
        /// cupperstorm.json の Server.Ports から待ち受けポートを決定する。
        /// 候補をシャッフルした順に空きポートを探す。すべて使用中なら null。</summary>
        private static int? ResolveFreeHttpPort()
        {
            // The AsService spec applies when running as a Windows service and the AsCommand spec
            // otherwise; the other spec is ignored.
            var (asService, asCmd) = ReadServerPortSpecs();
            var spec = WindowsServiceHelpers.IsWindowsService() ? asService : asCmd;
            var items = ParsePortItems(spec);
            // An empty or wholly invalid spec returns the default port without probing it.
            // StartUpAsync's later IsPortInUse check still catches a busy default.
            if (items.Count == 0)
                return DefaultHttpPort;

            var seen = new HashSet<int>();
            var candidates = new List<int>();
            // Expands ranges and drops repeats. For example "65498,65497-65493" gives 65498 then
            // 65497 down to 65493, six candidates, and overlapping items are counted once.
            foreach (var (lo, hi) in items)
                for (int p = lo; p <= hi; p++)
                    if (seen.Add(p)) candidates.Add(p);
            // Randomizes the order in which candidates are probed, so the first free port found
            // varies between starts.
            Shuffle(candidates);

            foreach (var port in candidates)
            {
                if (!IsPortInUse(port))
                {
                    CpLog.Info($"待ち受けポートを決定しました: {port}（spec=\"{spec}\"、候補 {candidates.Count} / 確認順に空き検出）");
                    return port;
                }
            }

            // Returns null only after logging any known owner of every candidate. StartUpAsync
            // then returns false before taking any mutex.
            CpLog.Err($"スペック内のポートはすべて使用中です（候補 {candidates.Count}、spec=\"{spec}\"）。起動を中止します。");
            foreach (var port in candidates)
            {
                var owner = PortOwnerLookup.DescribeOwner(port);
                if (owner != null) CpLog.Err($"  ポート {port} の占有プロセス: {owner}");
            }
            return null;
        }

        /// <summary>ポート指定文字列（"65498,65497-65493" 形式）を (Low, High) ペアのリストに変換する。
        /// 単独ポートは (p, p) として扱う。</summary>
        private static List<(int Low, int High)> ParsePortItems(string? spec)
        {
            var result = new List<(int, int)>();
            if (string.IsNullOrWhiteSpace(spec)) return result;
            foreach (var raw in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Requiring dash > 0 keeps "-5" out of the range branch; it then parses as -5 and
                // fails IsValidPort. An item such as "1-2-3" fails the second parse and is skipped
                // silently.
                var dash = raw.IndexOf('-');
                if (dash > 0)
                {
                    if (int.TryParse(raw[..dash].Trim(), out int lo) && int.TryParse(raw[(dash + 1)..].Trim(), out int hi)
                        && IsValidPort(lo) && IsValidPort(hi))
                    {
                        // Reversed ranges are accepted: "65497-65493" is stored as (65493, 65497).
                        if (lo > hi) (lo, hi) = (hi, lo);
                        result.Add((lo, hi));
                    }
                }
                else if (int.TryParse(raw.Trim(), out int p) && IsValidPort(p))
                    result.Add((p, p));
            }
            return result;
        }

        private static void Shuffle(List<int> list)
        {
            // Fisher–Yates shuffle in place using the shared Random. A list of 0 or 1 items is
            // left as is.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Random.Shared.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        /// <summary>
        /// Accepts 1 through 65535; 0 and negatives are rejected.
        /// </summary>
        private static bool IsValidPort(int p) => p > 0 && p <= 65535;

        /// <summary>cupperstorm.json の <c>Server.Ports</c> から AsService / AsCommand を読み取る。
        /// 欠損・不正時は (null, null)。</summary>
        private static (string? AsService, string? AsCommand) ReadServerPortSpecs()
        {
            // Follows the same first-existing-file rule as ReadLogDirectoryFromConfig: a parsed
            // file without Server.Ports returns (null, null) without trying the next path.
            var paths = new[]
            {
                Path.Combine(ConfigDir, "cupperstorm.json"),
                Path.Combine(BaseDir, "cupperstorm.json"),
            };

            foreach (var path in paths)
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                    if (doc.RootElement.TryGetProperty("Server", out var sv)
                        && sv.TryGetProperty("Ports", out var ports))
                    {
                        // Each key is read on its own, so a file with only AsCommand yields (null,
                        // "...") and the service side falls back to the default port.
                        return (ReadSpecValue(ports, "AsService"), ReadSpecValue(ports, "AsCommand"));
                    }
                    return (null, null);
                }
                catch (Exception ex)
                {
                    CpLog.Warn($"cupperstorm.json（ポート設定）の読み込みに失敗しました（{path}）: {ex.Message}");
                }
            }
            return (null, null);
        }

        private static string? ReadSpecValue(System.Text.Json.JsonElement ports, string name)
        {
            if (!ports.TryGetProperty(name, out var v)) return null;
            // Numbers are kept as raw text, so "AsService": 65498 becomes "65498" and parses like
            // a string spec. Booleans, arrays and objects give null.
            return v.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => v.GetString(),
                System.Text.Json.JsonValueKind.Number => v.GetRawText(),
                _ => null,
            };
        }

        public static Router HttpServerRouter => _router;

        /// <summary>コマンドパイプ（名前付きパイプ StormCommandServer）を生成・起動するか。
        /// サービスとして動作していない場合のみ有効。</summary>
        public static bool CommandPipeEnabled => !WindowsServiceHelpers.IsWindowsService();

        /// <summary>
        /// 評判DBを旧配置（DataDir 直下 reputation.db）から Storm/DB に移行する。
        /// 新配置に既に DB があればそれを優先し旧ファイルを削除する。
        /// </summary>
        private static void MigrateReputationDbLocation()
        {
            // Runs on every StartUpAsync. A failure only logs a warning and leaves the old file in
            // place, so the next start attempts the move again.
            try
            {
                var oldPath = Path.Combine(DataDir, "reputation.db");
                if (!File.Exists(oldPath)) return;
                Directory.CreateDirectory(ReputationDbDir);
                var newPath = Path.Combine(ReputationDbDir, "reputation.db");
                // When both files exist the new one is kept and the old one is deleted without
                // comparing their contents.
                if (File.Exists(newPath))
                {
                    // 新配置を優先し、旧ファイルは消す。
                    File.Delete(oldPath);
                    CpLog.Info($"CupperStorm: 旧配置の reputation.db を削除しました（新配置あり: {newPath}）。");
                }
                else
                {
                    File.Move(oldPath, newPath);
                    CpLog.Info($"CupperStorm: reputation.db を新配置へ移動しました（{oldPath} → {newPath}）。");
                }
            }
            catch (Exception ex)
            {
                CpLog.Warn($"CupperStorm: reputation.db の配置移行に失敗しました（次回起動時に再試行）: {ex.Message}");
            }
        }

        /// <summary>
        /// 統括 HTTP API を起動する。ポート決定・二重起動防止・DB初期化・HTTP待ち受け・
        /// storm_proc.dat の書き出し・コマンドパイプの開始を順に行う。
        /// </summary>
        public async Task<bool> StartUpAsync(Action? onShutdown = null, CancellationToken cancellationToken = default)
        {
            // Each failure branch below returns false. Once the instance mutex is held, every
            // branch releases what it has taken before returning.
            CpLog.Info($"CupperStorm v{Version} を起動します。");

            // 認可トークンは待ち受け開始前に確定させる
            ApiToken = GenerateApiToken();

            // Returning here happens before any mutex is taken, so there is nothing to release.
            var port = ResolveFreeHttpPort();
            if (port is null)
                return false;
            // Must be set before WriteServerInfoFile, which writes HttpServerPortNo into
            // storm_proc.dat.
            _httpPort = port.Value;

            if (!TryAcquireSingleInstance(port.Value))
            {
                CpLog.Warn($"CupperStorm はポート {port.Value} で既に起動しています。二重起動を中止します。");
                return false;
            }

            // ポート別Mutexを取るだけでは別ポートで同一DBにライタが2つ立ち得るため、
            // DBファイル単位のプロセス間Mutexも取る。隔離環境は CUPPER_MAILDB でDBを分ける。
            var mailDbPath = CupperMailDB.DbFilePath;
            // On failure, ReleaseInstanceMutex frees the port mutex taken just above; _mailDbMutex
            // is still null and is skipped.
            if (!TryAcquireMutex(CupperSingleInstance.ForMailDb(mailDbPath), out _mailDbMutex))
            {
                CpLog.Err($"メールDB '{mailDbPath}' は既に別の Cupper プロセス（CupperStorm または OSS CupperService）が使用しています。同一DBへの二重ライタを避けるため CupperStorm の起動を中止します。隔離環境で起動する場合は CUPPER_MAILDB で DB も分けてください。");
                ReleaseInstanceMutex();
                return false;
            }

            // Checked again after the mutexes because time has passed since ResolveFreeHttpPort.
            // The default port from an empty spec is also probed here for the first time.
            if (IsPortInUse(port.Value))
            {
                var owner = PortOwnerLookup.DescribeOwner(port.Value);
                var suffix = owner != null ? $"（占有プロセス: {owner}）" : string.Empty;
                CpLog.Err($"ポート {port.Value} は既に他のプロセスが使用しています{suffix}。CupperStorm の起動を中止します。");
                ReleaseInstanceMutex();
                return false;
            }

            // 旧プロセスの書き残しを消す
            DeleteServerInfoFile();

            // データストア作成とメールDBスキーマの初期化。
            Directory.CreateDirectory(DataDir);
            // The DB directory is created first, before the schema is initialized.
            CupperMailDB.InitializeSchema();

            // 旧配置の reputation.db を Storm/DB へ移行する。
            MigrateReputationDbLocation();

            // From here on _httpServer is non-null, so CleanupStartupFailureAsync also stops the
            // server.
            _httpServer = HttpServerFactory(port.Value);
            var allUp = await _httpServer.StartAsync(cancellationToken).ConfigureAwait(false);
            if (!allUp)
            {
                CpLog.Err($"ポート {port.Value} のHTTP待ち受けを開始できないため CupperStorm の起動を中止します。");
                await CleanupStartupFailureAsync().ConfigureAwait(false);
                return false;
            }

            // 稼働中ポートとトークンを storm_proc.dat に書き出し、CupperAgent 等が接続できるようにする。
            if (!WriteServerInfoFile())
            {
                // The file carries the port and token that clients need, so running without it
                // aborts start-up and cleans up the HTTP listener.
                CpLog.Err("storm_proc.dat を書き出せないため CupperAgent から接続できません。CupperStorm の起動を中止します。");
                await CleanupStartupFailureAsync().ConfigureAwait(false);
                return false;
            }

            // サービスとして動作時はコマンドパイプを開始しない（CommandPipeEnabled 参照）。
            if (CommandPipeEnabled)
            {
                // Both pipe servers get the caller's shutdown callback before each Start call.
                _cmd_server.ShutdownRequested = onShutdown;
                _cmd_server.Start();
                _service_server.ShutdownRequested = onShutdown;
                _service_server.Start();
            }
            else
            {
                CpLog.Info("サービス起動のためコマンドパイプ（StormCommandServer）は無効です。停止は Stop-Service を使用してください。");
            }

            // 常駐受信: 共有ファサードを組み立て、登録済みアカウントのバックグラウンド定期受信を始める。
            await Data.StartBackgroundReceiveAsync().ConfigureAwait(false);
            // Start-up reports success only after background receive has begun.
            return true;
        }

        /// <summary>
        /// ポートごとの OS 名前付き Mutex を取得する（成功なら true）。
        /// 異常終了で取り残された Mutex は Abandon 例外で成功扱いにする。
        /// </summary>
        private static bool TryAcquireSingleInstance(int port)
            => TryAcquireMutex($"CupperStorm_Port_{port}", out _instanceMutex);

        /// <summary>
        /// WaitOne(0) does not block. The mutex is handed out through the out parameter only when
        /// it is owned; otherwise it is disposed and the result is false.
        /// </summary>
        private static bool TryAcquireMutex(string name, out System.Threading.Mutex? acquired)
        {
            acquired = null;
            var mutex = new System.Threading.Mutex(false, name);
            try
            {
                // 即時に所有できなければ他プロセスが保持している
                if (!mutex.WaitOne(0))
                {
                    mutex.Dispose();
                    return false;
                }
            }
            catch (System.Threading.AbandonedMutexException)
            {
                // 前プロセスが異常終了して取り残した Mutex は所有権が得られるので成功扱い
            }

            // The caller's field keeps the owned mutex alive until ReleaseMutex disposes it.
            acquired = mutex;
            return true;
        }

        /// <summary>
        /// Called from the mail-DB failure branch, from CleanupStartupFailureAsync and from
        /// ShutdownAsync. Null fields are skipped, so repeated calls are harmless.
        /// </summary>
        private static void ReleaseInstanceMutex()
        {
            ReleaseMutex(ref _instanceMutex);
            ReleaseMutex(ref _mailDbMutex);
        }

        private static void ReleaseMutex(ref System.Threading.Mutex? mutex)
        {
            // A Mutex may only be released by the thread that acquired it. After awaits with
            // ConfigureAwait(false) the releasing thread can differ, and the resulting exception
            // is caught and logged at debug level before disposal.
            try { mutex?.ReleaseMutex(); }
            catch (Exception ex) { CpLog.Debug($"Mutex の明示解放をスキップしました: {ex.Message}"); }
            mutex?.Dispose();
            // Nulling the field makes a later call, such as ShutdownAsync after a failed start, a
            // no-op.
            mutex = null;
        }

        /// <summary>
        /// 統括HTTP API（HttpServer）が待ち受けるポートが既に使用中かを返す。
        /// GetActiveTcpListeners のスナップショットは古い情報になり得るため、一致時は実際に bind を試して確認する
        /// （Bind 成功 = 空き、SocketException = 使用中）。
        /// 確認自体に失敗した場合は空きとして扱う。
        /// </summary>
        private static bool IsPortInUse(int port)
        {
            try
            {
                // A port absent from the listener snapshot is free. A port present in it is
                // confirmed by trying to bind the loopback address.
                foreach (var ep in System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                {
                    if (ep.Port == port)
                    {
                        CpLog.Debug($"[PortCheck] port {port}: listener detected at {ep} — verifying with bind test");
                        try
                        {
                            using var testListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
                            testListener.Start();
                            testListener.Stop();
                            CpLog.Debug($"[PortCheck] port {port}: bind succeeded (false positive in GetActiveTcpListeners) — treating as free");
                            return false;
                        }
                        catch (System.Net.Sockets.SocketException ex)
                        {
                            var owner = PortOwnerLookup.DescribeOwner(port);
                            var ownerSuffix = owner != null ? $" / 占有プロセス: {owner}" : string.Empty;
                            CpLog.Debug($"[PortCheck] port {port}: bind failed ({ex.SocketErrorCode}) — treating as in-use{ownerSuffix}");
                            return true;
                        }
                    }
                }
                // Any other failure, for example while reading the listener table, also ends in
                // false, meaning free.
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Stops work in reverse start order: background receive, then the pipes, the HTTP server,
        /// storm_proc.dat and finally the mutexes. Each stop step runs only if its part was
        /// started.
        /// </summary>
        public async Task ShutdownAsync(CancellationToken cancellationToken = default)
        {
            // Skips the facade entirely if it was never built, rather than creating it only to
            // stop it.
            if (_data.IsValueCreated)
                await Data.StopBackgroundReceiveAsync().ConfigureAwait(false);
            if (CommandPipeEnabled)
            {
                _cmd_server.Stop();
                _service_server.Stop();
            }
            if (_httpServer is not null)
            {
                await _httpServer.StopAsync(cancellationToken).ConfigureAwait(false);
                _httpServer = null;
            }
            DeleteServerInfoFile();
            ReleaseInstanceMutex();
        }

        /// <summary>
        /// 起動アボートの後始末。HTTPリスナー・storm_proc.dat・Mutex を後続起動へ残さない。
        /// 早期分岐では _httpServer が null のため停止は行わない。
        /// </summary>
        private async Task CleanupStartupFailureAsync()
        {
            // Also used by failure branches before the HTTP server exists, where only the file
            // deletion and mutex release have effect.
            if (_httpServer is not null)
            {
                await _httpServer.StopAsync(CancellationToken.None).ConfigureAwait(false);
                _httpServer = null;
            }
            DeleteServerInfoFile();
            ReleaseInstanceMutex();
        }

        /// <summary>
        /// A missing file is not an error, and a failed delete is only logged; neither stops the
        /// caller.
        /// </summary>
        private static void DeleteServerInfoFile()
        {
            try
            {
                var path = Path.Combine(DatDir, "storm_proc.dat");
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                CpLog.Warn($"storm_proc.dat の削除に失敗しました: {ex.Message}");
            }
        }

        /// <summary>
        /// 稼働中のポート・PID・トークン等をJSONにまとめ、暗号化して storm_proc.dat に書き出す。
        /// </summary>
        private static bool WriteServerInfoFile()
        {
            try
            {
                // The directory and key file must exist before Encrypt is called below.
                Directory.CreateDirectory(DatDir);
                // 暗号鍵(key.dat)を初期化しておく
                CryptoUtil.Init(Path.Combine(DatDir, "key.dat"));
                // UpdatedAt is Unix time in milliseconds. Token is the value clients must send as
                // X-Cupper-Token to reach /api.
                var json = new System.Text.Json.Nodes.JsonObject
                {
                    ["Port"] = HttpServerPortNo,
                    ["UpdatedAt"] = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    ["Pid"] = Environment.ProcessId,
                    ["ExePath"] = Environment.ProcessPath ?? string.Empty,
                    ["Version"] = Version,
                    ["Token"] = ApiToken,
                };
                var path = Path.Combine(DatDir, "storm_proc.dat");
                // Any exception, including from key initialization or encryption, returns false
                // and makes StartUpAsync abort.
                File.WriteAllText(path, CryptoUtil.Encrypt(json.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true })));
                CpLog.Info($"storm_proc.dat を書き出しました: {Path.GetFullPath(path)}（Port={HttpServerPortNo}, Pid={Environment.ProcessId}）。");
                return true;
            }
            catch (Exception ex)
            {
                CpLog.Err($"storm_proc.dat の書き出しに失敗しました: {ex.Message}", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Service lifetime for the Windows host. The two constructors mirror the two base overloads
    /// and differ only in the service options they pass, and both set the same capabilities through
    /// InitParams.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal class CupperStormLifetime : WindowsServiceLifetime
    {
        private readonly Microsoft.Extensions.Logging.ILogger<CupperStormLifetime> _logger;

        public CupperStormLifetime(
            Microsoft.Extensions.Hosting.IHostEnvironment environment,
            Microsoft.Extensions.Hosting.IHostApplicationLifetime applicationLifetime,
            Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
            Microsoft.Extensions.Options.IOptions<Microsoft.Extensions.Hosting.HostOptions> optionsAccessor,
            Microsoft.Extensions.Logging.ILogger<CupperStormLifetime> logger)
            : base(environment, applicationLifetime, loggerFactory, optionsAccessor)
        {
            _logger = logger;
            InitParams();
        }

        public CupperStormLifetime(
            Microsoft.Extensions.Hosting.IHostEnvironment environment,
            Microsoft.Extensions.Hosting.IHostApplicationLifetime applicationLifetime,
            Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
            Microsoft.Extensions.Options.IOptions<Microsoft.Extensions.Hosting.HostOptions> optionsAccessor,
            Microsoft.Extensions.Options.IOptions<Microsoft.Extensions.Hosting.WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor,
            Microsoft.Extensions.Logging.ILogger<CupperStormLifetime> logger)
            : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
        {
            _logger = logger;
            InitParams();
        }

        /// <summary>
        /// Accepts stop and system-shutdown requests but not pause and continue.
        /// </summary>
        private void InitParams()
        {
            CanShutdown = true;
            CanStop = true;
            CanPauseAndContinue = false;
        }

        /// <summary>
        /// Logs to both the host logger and CpLog, then leaves start handling to the base lifetime.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            _logger.LogInformation("OnStart");
            CpLog.Debug("Starting Up service...");
            base.OnStart(args);
        }

        protected override void OnStop()
        {
            _logger.LogInformation("OnStop");
            CpLog.Debug("Stopping service...");
            base.OnStop();
        }

        /// <summary>
        /// Shutdown is logged with the same CpLog text as stop, then handled by the base lifetime.
        /// </summary>
        protected override void OnShutdown()
        {
            _logger.LogInformation("OnShutdown");
            CpLog.Debug("Stopping service...");
            base.OnShutdown();
        }
    }

    /// <summary>
    /// Routes resolve under the web root given to the base class. The constructor calls
    /// SetupRoutigns, which is expected to read SetupStaticRoutings.
    /// </summary>
    internal class CupperStormRouter : Router
    {
        public CupperStormRouter(string wwwroot) : base(wwwroot)
        {
            SetupRoutigns();
        }

        public override RoutingMap SetupStaticRoutings()
        {
            // Both /api routes pass through the origin and token checks in ValidateRequest; "/" is
            // subject only to the loopback host check.
            var result = new RoutingMap();
            result.Add("/", new EmptyResultRequestHandler());
            result.Add("/api/ping", new PingApiRequestHandler());
            result.Add("/api/summarize", new SummarizeApiRequestHandler());
            return result;
        }
    }
}
