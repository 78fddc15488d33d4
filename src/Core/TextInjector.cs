/*
 * Sends the computer's text to the phone. Plain ASCII is typed as text messages of at most
 * MaxTextBytes; any other text goes through the phone's clipboard with the paste flag, and once
 * the phone acknowledges that paste its clipboard gets back what it held before (the last text
 * the phone reported, else the computer's clipboard). Every message, typed or sent, goes out
 * through one ordered chain, so a key press never overtakes text still being prepared.
 */
namespace ZenbeLix.Core;

public sealed class TextInjector : IDisposable
{
    private readonly ScrcpySession _session;
    private readonly Func<Task<string?>> _readComputerClipboard;
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;
    private long _sequence;
    private long _restoreSequence;
    private string? _restoreText;
    private string? _phoneClipboard;
    private bool _disposed;

    public TextInjector(ScrcpySession session, Func<Task<string?>> readComputerClipboard)
    {
        _session = session;
        _readComputerClipboard = readComputerClipboard;
        _session.ClipboardAcknowledged += OnAcknowledged;
    }

    /// <summary>Отправляет сообщение после всего, что уже стоит в очереди.</summary>
    public void Send(byte[] message) => Enqueue(() => { _session.Send(message); return Task.CompletedTask; });

    /// <summary>Печатает текст: ASCII — нажатиями, остальное — вставкой через буфер телефона.</summary>
    public void Type(string text)
    {
        if (text.All(char.IsAscii))
        {
            foreach (var chunk in Chunks(text)) Send(ControlMsg.InjectText(chunk));
            return;
        }
        Enqueue(async () =>
        {
            var previous = _phoneClipboard ?? await _readComputerClipboard().ConfigureAwait(false);
            var sequence = Interlocked.Increment(ref _sequence);
            lock (_gate) { _restoreSequence = sequence; _restoreText = previous; }
            _session.Send(ControlMsg.SetClipboard(sequence, text, paste: true));
        });
    }

    /// <summary>Вставляет текст компьютера: он остаётся и в буфере телефона.</summary>
    public void Paste(string text)
        => Enqueue(() => { _session.Send(ControlMsg.SetClipboard(Interlocked.Increment(ref _sequence), text, paste: true)); return Task.CompletedTask; });

    /// <summary>Телефон сообщил, что у него в буфере обмена.</summary>
    public void NotePhoneClipboard(string text) => _phoneClipboard = text;

    private void OnAcknowledged(long sequence)
    {
        string? text;
        lock (_gate)
        {
            if (sequence != _restoreSequence) return;
            text = _restoreText;
            _restoreSequence = 0;
            _restoreText = null;
        }
        if (text is not null) Send(ControlMsg.SetClipboard(0, text, paste: false));
    }

    /// <summary>Куски не длиннее MaxTextBytes (в ASCII байт равен символу).</summary>
    private static IEnumerable<string> Chunks(string text)
    {
        for (int start = 0; start < text.Length; start += ControlMsg.MaxTextBytes)
            yield return text.Substring(start, Math.Min(ControlMsg.MaxTextBytes, text.Length - start));
    }

    private void Enqueue(Func<Task> step)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _tail = _tail.ContinueWith(async _ =>
            {
                try { await step().ConfigureAwait(false); }
                catch (Exception ex) { Log.Error(Lang.T("Сбой отправки текста", "Failure sending text"), ex); }
            }, TaskScheduler.Default).Unwrap();
        }
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
        _session.ClipboardAcknowledged -= OnAcknowledged;
    }
}
