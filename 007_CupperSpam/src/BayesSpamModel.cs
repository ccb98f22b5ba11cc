/*
 * Scores mail text as spam with a binary ML.NET classifier, which is either trained from labelled
 * samples or loaded from a model file at a fixed path. Train fits a text-featurizing and
 * logistic-regression pipeline, swaps the model and its prediction engine together under one lock,
 * and then saves to that path. Load restores both from the file. PredictSpamProbability turns a
 * mail into one text through SpamSample.BuildText and scores it, returning -1 whenever no engine
 * exists, so callers must read a negative result as no verdict.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers;
using Microsoft.ML.Transforms.Text;
using Dalsanix.Core;
using Dalsanix.Mail.Models;

namespace CupperSpam;

/// <summary>
/// 二値スパム分類器。ML.NET で学習したモデルを使い、メールのスパム確率を返します。
/// </summary>
/// <remarks>
/// <para>
/// 学習済みモデル（ML.NET の <c>Save</c> 出力＝<c>DataViewSchema</c> 同梱 .zip）はコンストラクタで指定したパスに
/// 保存・読み込みされます。
/// </para>
/// <para>
/// 学習パイプライン: <c>Text</c> → <c>FeaturizeText</c>（単語 n-gram 1..2、文字 n-gram 1..3）→
/// <c>SdcaLogisticRegression</c>（二値分類・ロジスティック、Platt 校正）。
/// </para>
/// </remarks>
public sealed class BayesSpamModel
{
    /// <summary>スパムと見なす既定の確率しきい値。</summary>
    public const double DefaultSpamThreshold = 0.92;
    /// <summary>学習に必要な各クラスの最小件数。下回る場合は不十分と判断して学習を見送ります。</summary>
    public const int MinSamplesPerClass = 30;

    private readonly string _modelPath;
    /// <summary>
    /// The fixed seed makes repeated training on the same samples produce the same model.
    /// </summary>
    private readonly MLContext _ml = new(seed: 1);
    private ITransformer? _model;                                                            // null で未学習→判定は必ず棄権
    private PredictionEngine<SpamInput, SpamPrediction>? _engine;                             // PredictionEngine はスレッド安全でないため _gate 配下で参照
    private readonly object _gate = new();                                                     // _model/_engine の排他

    public BayesSpamModel(string modelPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(modelPath);
        // No file access happens here; the instance abstains until Load or a successful Train sets
        // the engine.
        _modelPath = modelPath;
    }

    /// <summary>学習済みモデルが即座に使える状態かどうか。</summary>
    public bool IsReady { get { lock (_gate) return _engine is not null; } }

    /// <summary>学習済みモデルをディスクから読み込む（エラー時は棄権＝<see cref="PredictSpamProbability"/> が負数を返す）。</summary>
    public void Load()
    {
        try
        {
            // A missing file returns without clearing a model that this instance has already
            // trained.
            if (!File.Exists(_modelPath)) return;                                              // 未学習は期待動作
            lock (_gate)                                                                       // 読み込みは _gate 配下
            {
                using var fs = File.OpenRead(_modelPath);
                // The input schema stored with the model is discarded, because only the
                // transformer is needed to build the engine.
                _model = _ml.Model.Load(fs, out _);
                _engine = _ml.Model.CreatePredictionEngine<SpamInput, SpamPrediction>(_model);  // 以降の判定はこのエンジンを使う
            }
            CpLog.Info($"{nameof(BayesSpamModel)}: 学習済みモデルを読み込みました（{_modelPath}）。");
        }
        catch (Exception ex)
        {
            // A failure while opening, deserializing or building the engine ends here, so a
            // corrupt file puts the instance into abstain mode instead of throwing to the caller.
            CpLog.Warn($"{nameof(BayesSpamModel)}: モデル読み込みに失敗しました（判定は棄権）: {ex.Message}");
            lock (_gate) { _model = null; _engine = null; }                                    // 不整合状態→棄権モードへ切り戻し
        }
    }

    /// <summary>学習データで分類器を学習・保存します。件数不足ならスキップ（false）。</summary>
    public bool Train(IReadOnlyList<SpamSample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        var spams = samples.Count(s => s.IsSpam);
        var hams  = samples.Count - spams;
        // Both classes need at least 30 samples. For example, 40 spam and 25 ham give hams=25,
        // which is below 30, so nothing is trained and any current model is kept.
        if (spams < MinSamplesPerClass || hams < MinSamplesPerClass)
        {
            CpLog.Info($"{nameof(BayesSpamModel)}: 学習サンプル不足のためスキップ（spam={spams}, ham={hams}, 各{MinSamplesPerClass}必要）。");
            return false;
        }
        try
        {
            // Samples are copied into the private row type so that ML.NET maps its Text and Label
            // columns by property name.
            var input = samples.Select(s => new SpamInput { Text = s.Text, Label = s.IsSpam }).ToList();
            var data  = _ml.Data.LoadFromEnumerable(input);
            var options = new TextFeaturizingEstimator.Options
            {
                WordFeatureExtractor = new WordBagEstimator.Options { NgramLength = 2, UseAllLengths = true },  // n-gram 1..2
                CharFeatureExtractor = new WordBagEstimator.Options { NgramLength = 3, UseAllLengths = true },  // 文字 n-gram 1..3
                CaseMode = TextNormalizingEstimator.CaseMode.Lower,
                KeepDiacritics = true,                                                           // 「üeber」「naïve」などのアクセント差を保持する
                KeepPunctuations = false
            };
            var pipeline = _ml.Transforms.Text.FeaturizeText("Features", options, "Text")
                             .Append(_ml.BinaryClassification.Trainers.SdcaLogisticRegression(labelColumnName: "Label", featureColumnName: "Features"));
            // Fitting runs outside the lock, so predictions keep using the previous engine, or
            // keep abstaining, while training is in progress.
            var model = pipeline.Fit(data);
            lock (_gate) { _model = model; _engine = _ml.Model.CreatePredictionEngine<SpamInput, SpamPrediction>(model); }  // 学習完了時に判定エンジンも差し替え
            // The engine is swapped before the file is written, so if creating the directory or
            // saving throws, Train returns false while the new model is already serving
            // predictions.
            var directory = Path.GetDirectoryName(_modelPath);
            // A bare file name has no directory part, so the file is created relative to the
            // current directory.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            using (var fs = File.Create(_modelPath)) _ml.Model.Save(model, data.Schema, fs);  // data.Schema を同梱→次回 Load で利用可能
            CpLog.Info($"{nameof(BayesSpamModel)}: 学習完了・保存しました（spam={spams}, ham={hams}, path={_modelPath}）。");
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from fitting or saving are logged with the exception and turned into
            // false rather than rethrown.
            CpLog.Err($"{nameof(BayesSpamModel)}: 学習に失敗しました: {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>メールのスパム確率（0～1）を返します。未学習・モデル不正はエラーとせず負値（棄権）を返します。</summary>
    public double PredictSpamProbability(EmailDTO mail)
    {
        ArgumentNullException.ThrowIfNull(mail);
        // A null mail throws here, whereas the text path below maps null text to an empty string.
        return PredictSpamProbabilityRaw(SpamSample.BuildText(mail));
    }

    /// <summary>特徴抽出済みの連結テキストからスパム確率を判定します。学習時と同じ連結規則で抽出した文字列に対して用います。</summary>
    public double PredictSpamProbabilityRaw(string featureText)
    {
        lock (_gate) // PredictionEngine はスレッド安全でないため、参照と Predict を _gate 配下で行う
        {
            if (_engine is null) return -1;                                                  // モデル未学習→判定は棄権
            return _engine.Predict(new SpamInput { Text = featureText ?? string.Empty }).Probability;  // .Probability は Platt 校正済みのスパム確率
        }
    }

    // --- ML.NET 用データ型 ---
    private sealed class SpamInput
    {
        public string Text { get; set; } = string.Empty;                                                   // 連結テキスト（SpamSample.BuildText と同一規則）
        public bool Label { get; set; }                                                                     // true = スパム、false = 正常
    }
    private sealed class SpamPrediction
    {
        [ColumnName("PredictedLabel")] public bool Predicted { get; set; }                                 // SdcaLogisticRegression が出力する予測ラベル
        public float Probability { get; set; }                                                              // Platt 校正済みのスパム確率（0～1）
        public float Score { get; set; }                                                                    // 線形決定関数の生値（参考用）
    }
}
