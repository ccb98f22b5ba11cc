/*
 * Tests BayesSpamModel training, prediction, saving and loading against a model file in a unique
 * temp folder that Dispose deletes after each test. Samples builds synthetic spam and ham texts
 * whose wording cycles through six offers or topics. The tests use MinSamplesPerClass to sit
 * exactly at, or one below, the training limit.
 */
using CupperSpam;

namespace CupperSpam.Tests;

public class BayesSpamModelTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps tests from sharing a model file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cupperspam_" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The model subfolder does not exist beforehand, so a successful Train must create it.
    /// </summary>
    private string ModelPath => Path.Combine(_dir, "model", "spam.zip");

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private static List<SpamSample> Samples(int spam, int ham)
    {
        string[] offers = ["prize", "casino bonus", "cheap pills", "crypto profit", "gift card", "lottery win"];
        string[] topics = ["meeting notes", "build report", "lunch plan", "invoice draft", "release schedule", "code review"];
        var list = new List<SpamSample>();
        // i % 6 cycles through the offers, e.g. sample 7 uses "casino bonus", while i also varies
        // the sender and link.
        for (var i = 0; i < spam; i++)
            list.Add(new() { IsSpam = true, Text = SpamSample.BuildText($"winner{i}@promo-deals.top", $"Claim your {offers[i % 6]} now",
                $"Congratulations! You won a {offers[i % 6]}. Click http://promo-deals.top/claim/{i} to claim your free reward today.", "") });
        for (var i = 0; i < ham; i++)
            list.Add(new() { IsSpam = false, Text = SpamSample.BuildText($"colleague{i}@example.com", $"Re: {topics[i % 6]}",
                $"Hi, attached are the {topics[i % 6]} for this week. Let me know what you think before Friday. Thanks, Ken", "") });
        return list;
    }

    [Fact]
    public void TrainRefusesTooFewSamplesOfEitherClass()
    {
        var model = new BayesSpamModel(ModelPath);

        // Each call has one class one short of the limit and the other at 60, so a short class on
        // either side must refuse.
        Assert.False(model.Train(Samples(BayesSpamModel.MinSamplesPerClass - 1, 60)));
        Assert.False(model.Train(Samples(60, BayesSpamModel.MinSamplesPerClass - 1)));
        Assert.False(model.IsReady);
        // A refused training writes no model file, and prediction then returns -1.
        Assert.False(File.Exists(ModelPath));
        Assert.Equal(-1, model.PredictSpamProbabilityRaw("anything"));
    }

    [Fact]
    public void TrainedModelPredictsSavesLoadsAndAbstainsOnDamagedFile()
    {
        var spamMail = SpamRuleJudgeTests.Mail("lucky@promo-deals.top", "Claim your prize now", "Congratulations! You won a prize. Click http://promo-deals.top/claim to claim your free reward today.");
        var hamMail = SpamRuleJudgeTests.Mail("boss@example.com", "Re: meeting notes", "Hi, attached are the meeting notes for this week. Thanks, Ken");
        var model = new BayesSpamModel(ModelPath);

        // Exactly the minimum of spam is enough, with ham five above it.
        Assert.True(model.Train(Samples(BayesSpamModel.MinSamplesPerClass, BayesSpamModel.MinSamplesPerClass + 5)));
        Assert.True(File.Exists(ModelPath));
        var spamP = model.PredictSpamProbability(spamMail);
        var hamP = model.PredictSpamProbability(hamMail);
        Assert.True(spamP > BayesSpamModel.DefaultSpamThreshold, $"spam {spamP}");
        Assert.InRange(hamP, 0, 0.2);

        var loaded = new BayesSpamModel(ModelPath);
        loaded.Load();
        Assert.True(loaded.IsReady);
        // A reloaded model must reproduce both probabilities to five decimal places.
        Assert.Equal(spamP, loaded.PredictSpamProbability(spamMail), 5);
        Assert.Equal(hamP, loaded.PredictSpamProbability(hamMail), 5);

        // Overwrites the saved file with a few bytes that are not a whole model. Load must then
        // leave the model not ready, with prediction returning -1, rather than throwing.
        File.WriteAllBytes(ModelPath, [0x50, 0x4B, 0x03, 0x04, 1, 2, 3]);
        var damaged = new BayesSpamModel(ModelPath);
        damaged.Load();
        Assert.False(damaged.IsReady);
        Assert.Equal(-1, damaged.PredictSpamProbability(spamMail));
    }
}
