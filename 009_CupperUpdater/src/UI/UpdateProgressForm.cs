/*
 * Shows a fixed-size progress dialog for a worker that runs on another thread. The worker watches
 * CancellationToken, reports through SetStage, SetProgress and SetCompleted, and finally calls
 * CloseByWorker. Every one of those calls goes through Ui, which posts to the UI thread when
 * needed and drops the call once the form is disposed. The close box, Esc and the Cancel button
 * only request cancellation, and the form stays open until CloseByWorker lets it close.
 */
namespace CupperUpdater.UI;

/// <summary>
/// 更新中の進捗ウィンドウ。段階の文言・進捗バー（不定表示可）・詳細・キャンセルボタン。
/// Set* と CloseByWorker はワーカースレッドから呼ばれるため UI スレッドへ回す。
/// </summary>
internal sealed class UpdateProgressForm : Form
{
    private readonly UpdaterStrings _s;
    private readonly CancellationTokenSource _cts = new();
    private readonly Label _stage = new() { AutoSize = false, Location = new Point(16, 16), Size = new Size(448, 24) };
    private readonly ProgressBar _bar = new() { Location = new Point(16, 46), Size = new Size(448, 20), Minimum = 0, Maximum = 100 };
    private readonly Label _detail = new() { AutoSize = false, Location = new Point(16, 74), Size = new Size(448, 20) };
    private readonly Button _cancel = new() { Location = new Point(364, 104), Size = new Size(100, 28) };
    /// <summary>
    /// Set only by CloseByWorker; while it is false, OnFormClosing turns every close attempt into a
    /// cancel request.
    /// </summary>
    private bool _closingByWorker;

    public UpdateProgressForm(UpdaterStrings s, string? version)
    {
        _s = s;
        Text = s.BuildTitle(version!);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(480, 146);
        _cancel.Text = s.Cancel;
        _cancel.Click += (_, _) => RequestCancel();
        Controls.AddRange([_stage, _bar, _detail, _cancel]);
        // Esc presses the Cancel button, so it also ends up in RequestCancel.
        CancelButton = _cancel;
    }

    public CancellationToken CancellationToken => _cts.Token;

    public void SetStage(string text, bool indeterminate) => Ui(() =>
    {
        // After cancellation the label keeps the canceling text rather than being overwritten by
        // the worker's next stage.
        if (!_cts.IsCancellationRequested) _stage.Text = text;
        _bar.Style = indeterminate ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
        // Switching back to a determinate bar restarts it at 0%.
        if (!indeterminate) _bar.Value = 0;
        _detail.Text = string.Empty;
    });

    public void SetProgress(int percent, string detail) => Ui(() =>
    {
        _bar.Style = ProgressBarStyle.Blocks;
        // Clamps to the bar's 0..100 range, e.g. 130 shows as 100 and -5 as 0, so an out-of-range
        // percent cannot make Value throw.
        _bar.Value = Math.Max(0, Math.Min(100, percent));
        _detail.Text = detail;
    });

    public void SetCompleted(string text) => Ui(() =>
    {
        _stage.Text = text;
        _bar.Style = ProgressBarStyle.Blocks;
        _bar.Value = 100;
        _cancel.Enabled = false;
    });

    public void CloseByWorker() => Ui(() =>
    {
        _closingByWorker = true;
        Close();
    });

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // ×ボタンはキャンセル扱い。ワーカーが終わって CloseByWorker するまで閉じない。
        if (!_closingByWorker)
        {
            e.Cancel = true;
            RequestCancel();
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _cts.Dispose();
        base.Dispose(disposing);
    }

    private void RequestCancel()
    {
        // The first request wins; later clicks or close attempts do nothing.
        if (_cts.IsCancellationRequested) return;
        _cancel.Enabled = false;
        _stage.Text = _s.Canceling;
        _cts.Cancel();
    }

    private void Ui(Action action)
    {
        if (IsDisposed) return;
        try
        {
            // BeginInvoke queues the action without waiting, so the worker is not blocked on the
            // UI thread. The catches cover the form being disposed, or its handle being
            // unavailable, between the check and the call.
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }
}
