using MailKit;
using MailKit.Net.Imap;
using MailSeek.Core.Diagnostics;
using MailSeek.Core.Settings;

namespace MailSeek.Core.Sources.Imap;

/// <summary>
/// Waits on the server for changes to an account's inbox (IMAP IDLE) and calls back when one
/// comes: a message arrived, went, or had its flags changed. A lost connection is made again after
/// a pause, until the watcher is disposed.
/// </summary>
public sealed class ImapWatcher : IDisposable
{
    /// <summary>Servers drop an IDLE after about half an hour; it is renewed well before that.</summary>
    static readonly TimeSpan IdleRenewal = TimeSpan.FromMinutes(9);
    static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);

    readonly ImapSource _source;
    readonly Action _onChange;
    readonly CancellationTokenSource _stop = new();
    Task? _loop;
    volatile bool _watching;

    public ImapWatcher(MailAccountSetting account, Action onChange)
    {
        _source = new ImapSource(account);
        _onChange = onChange;
    }

    /// <summary>Whether a live connection is waiting on the server now.</summary>
    public bool Watching => _watching;

    public void Start() => _loop ??= Task.Run(RunAsync);

    async Task RunAsync()
    {
        var ct = _stop.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var client = _source.Connect(ct);
                var inbox = client.Inbox;
                inbox.Open(FolderAccess.ReadOnly, ct);
                inbox.CountChanged += Changed;
                inbox.MessageExpunged += Changed;
                inbox.MessageFlagsChanged += Changed;
                _watching = true;
                while (!ct.IsCancellationRequested && client.IsConnected)
                {
                    using var renew = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    renew.CancelAfter(IdleRenewal);
                    if (client.Capabilities.HasFlag(ImapCapabilities.Idle))
                        await client.IdleAsync(renew.Token, ct).ConfigureAwait(false);
                    else
                    {
                        // Without IDLE the inbox is asked every half minute instead.
                        await Task.Delay(RetryDelay, ct).ConfigureAwait(false);
                        await client.NoOpAsync(ct).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex)
            {
                Log.Debug($"[{_source.DefaultDisplayName}] watching the inbox: {ex.Message}");
            }
            _watching = false;
            try { await Task.Delay(RetryDelay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
    }

    void Changed(object? sender, EventArgs e)
    {
        try { _onChange(); }
        catch (Exception ex) { Log.Warn("new mail callback: " + ex.Message); }
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); } catch { }
        _stop.Dispose();
    }
}
