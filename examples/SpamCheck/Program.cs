// SpamCheck: 渡された .eml を受信時と同じ Dalsanix.Mail の変換（RawMessageLoader → Pop3Protocol.BuildFullEmailAsync）で EmailDTO にし、
// SpamRuleJudge の判定と理由を表示する。--train <dir> を付けると <dir>/spam と <dir>/ham の .eml で
// BayesSpamModel を学習し、各メールのスパム確率も表示する（メールを渡さなければ学習サンプル自身の確率）。
using CupperSpam;
using Dalsanix.Mail.Models;
using Dalsanix.Mail.Services;
using Dalsanix.Mail.Services.Pop3;

string? trainDir = null;
var files = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    // "--train" as the last argument has no value and falls through to be treated as a path.
    if (args[i] == "--train" && i + 1 < args.Length) trainDir = args[++i];
    else if (Directory.Exists(args[i])) files.AddRange(Directory.GetFiles(args[i], "*.eml").Order());
    else files.Add(args[i]);
}
if (files.Count == 0 && trainDir is null)
{
    Console.Error.WriteLine("usage: SpamCheck [--train <folder with spam/ and ham/>] <file.eml | folder>...");
    return 2;
}

BayesSpamModel? model = null;
if (trainDir is not null)
{
    var samples = new List<SpamSample>();
    var samplePaths = new List<string>();
    // Spam is read before ham. samplePaths stays index-aligned with samples.
    foreach (var (sub, isSpam) in new[] { ("spam", true), ("ham", false) })
    {
        foreach (var path in Directory.GetFiles(Path.Combine(trainDir, sub), "*.eml").Order())
        {
            samples.Add(new SpamSample { IsSpam = isSpam, Text = SpamSample.BuildText(await ReadAsync(path)) });
            samplePaths.Add(path);
        }
    }
    // A fixed path under temp, so every training run writes the same file.
    model = new BayesSpamModel(Path.Combine(Path.GetTempPath(), "SpamCheck", "spam-model.zip"));
    if (!model.Train(samples))
    {
        Console.Error.WriteLine($"training refused: {BayesSpamModel.MinSamplesPerClass} spam and {BayesSpamModel.MinSamplesPerClass} ham needed");
        return 1;
    }
    // With no mail arguments, the training files themselves are scored, spam first.
    if (files.Count == 0) files = samplePaths;
}

foreach (var path in files)
{
    var mail = await ReadAsync(path);
    var verdict = SpamRuleJudge.Evaluate(mail);
    Console.WriteLine($"{path}: rules {(verdict.IsSpam ? "SPAM" : "ok")} (score {verdict.Score}), sender {SpamRuleJudge.EvaluateSenderAuth(mail)}");
    foreach (var reason in verdict.Reasons) Console.WriteLine($"    {reason}");
    if (model is not null)
    {
        var p = model.PredictSpamProbability(mail);
        // The threshold is inclusive: p equal to DefaultSpamThreshold is marked SPAM.
        Console.WriteLine($"    model p(spam) = {p:0.000}{(p >= BayesSpamModel.DefaultSpamThreshold ? " SPAM" : "")}");
    }
}
return 0;

static async Task<EmailDTO> ReadAsync(string path)
{
    await using var stream = File.OpenRead(path);
    var (message, originHash) = await RawMessageLoader.LoadWithHashAsync(stream, CancellationToken.None);
    return await Pop3Protocol.BuildFullEmailAsync(message, 0, Path.GetFileName(path), originHash);
}
