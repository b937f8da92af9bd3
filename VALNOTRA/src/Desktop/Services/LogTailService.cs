/*
 * Follows one log file's tail. ReadAllAsync loads the whole file into a bounded in-memory line
 * queue, and after Start a background loop polls on a timer, decoding only bytes past a stored
 * offset and raising LinesAppended with the new lines that pass the filter. Polls, ReadAllAsync
 * and Snapshot all take one single-slot semaphore, so the offset, decoder, partial-line carry and
 * queue change under one holder at a time. When the file is shorter than the offset, that state is
 * cleared, the file is reread from the start, and Reset fires before the lines of that reread.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// 跟随一个日志文件的尾部:先从头把已有内容读进内存缓冲,再定时轮询读出新追加的行。
///
/// 读取侧用 <see cref="System.IO.FileShare.ReadWrite"/> 加 Delete 共享打开,不妨碍写入方继续写。
/// 读游标是字节偏移:文件变短时视为被截断或替换,游标回到开头重读。
/// </summary>
public sealed class LogTailService : IAsyncDisposable, IDisposable
{
    private readonly string _filePath;
    private readonly TimeSpan _pollInterval;
    private readonly int _maxBufferedLines;
    private readonly Encoding _encoding;
    /// <summary>
    /// One stateful decoder lives as long as the object, so a multi-byte character split across two
    /// reads or two polls is completed on the next read; ResetStateLocked clears it whenever the
    /// offset returns to zero.
    /// </summary>
    private readonly Decoder _decoder;

    // 读侧状态机。_gate 把后台轮询与 Snapshot / ReadAllAsync 串行化,
    // 同一个文件同一时刻只有一份读句柄、一份游标。
    private readonly SemaphoreSlim _gate = new(1, 1);
    private long _offset;
    /// <summary>
    /// Holds the characters after the last newline seen; they become a line only when a '\n'
    /// arrives, so a half-written last line stays out of the queue and out of events until it is
    /// finished.
    /// </summary>
    private readonly StringBuilder _carry = new();
    private bool _bomChecked;
    private readonly Queue<string> _buffer = new();
    private Func<string, bool>? _filter;
    private volatile string? _lastError;

    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <param name="filePath">要跟随的日志文件绝对路径。</param>
    /// <param name="maxBufferedLines">内存尾部缓冲的行数上限,至少 1。</param>
    /// <param name="encoding">读文件用的编码,默认 UTF-8 无 BOM。</param>
    public LogTailService(
        string filePath,
        int maxBufferedLines = 2000,
        Encoding? encoding = null,
        TimeSpan? pollInterval = null)
    {
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        _maxBufferedLines = Math.Max(1, maxBufferedLines);
        _encoding = encoding ?? new UTF8Encoding(false);
        _decoder = _encoding.GetDecoder();
        _pollInterval = pollInterval ?? TimeSpan.FromMilliseconds(500);
    }

    /// <summary>被跟随的文件绝对路径。</summary>
    public string FilePath => _filePath;

    /// <summary>后台补漏追踪是否在跑。</summary>
    public bool IsRunning => _loop is { IsCompleted: false };

    /// <summary>
    /// 最近一次轮询/读取因 IO 失败(文件被占用未释放 / 文件消失)而跳过的异常消息;
    /// 下一次成功打开目标时清空。
    /// </summary>
    public string? LastError => _lastError;

    /// <summary>后台补漏追踪到的新行(过滤器放行之后的部分)。</summary>
    public event EventHandler<IReadOnlyList<string>>? LinesAppended;

    /// <summary>
    /// 文件变短(被截断或替换):缓冲已经清空、游标回到开头重读,
    /// 订阅方(面板)应该丢掉自己那份缓冲重载一次。
    /// </summary>
    public event EventHandler? Reset;

    /// <summary>
    /// 设过滤器后,<see cref="Snapshot"/> 与 <see cref="LinesAppended"/> 都只含匹配行,
    /// 直接拷贝缓冲内存,不碰盘。<paramref name="useRegex"/> 为假时把 <paramref name="pattern"/>
    /// 当字面量,免得用户输入的点号、括号悄悄变成正则语义。<paramref name="caseSensitive"/>
    /// 只作用于匹配方式。
    /// pattern 非法时抛 <see cref="RegexParseException"/>(是 <see cref="ArgumentException"/>),
    /// UI 在编辑当下调 <see cref="TrySetFilter"/> 做即时校验。
    /// </summary>
    public void SetFilter(string pattern, bool useRegex = false, bool caseSensitive = false)
    {
        if (string.IsNullOrEmpty(pattern))
        {
            _filter = null;
            return;
        }

        if (useRegex)
        {
            var opts = RegexOptions.None;
            if (!caseSensitive) opts |= RegexOptions.IgnoreCase;
            // The 250 ms timeout bounds each line's match; a line whose match times out counts as
            // not matching, instead of throwing out of Snapshot or a poll.
            var rx = new Regex(pattern, opts, TimeSpan.FromMilliseconds(250));
            _filter = line => { try { return rx.IsMatch(line); } catch (RegexMatchTimeoutException) { return false; } };
        }
        else
        {
            var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            _filter = line => line.Contains(pattern, cmp);
        }
    }

    /// <summary>不抛异常的校验版 <see cref="SetFilter"/>,供 UI 在编辑当下做即时校验。</summary>
    public bool TrySetFilter(string pattern, bool useRegex = false, bool caseSensitive = false)
    {
        try { SetFilter(pattern, useRegex, caseSensitive); return true; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// 内存尾部缓冲(已应用过滤器)。只读内存,不碰盘。
    /// </summary>
    public IReadOnlyList<string> Snapshot()
    {
        _gate.Wait();
        try
        {
            // The filter is read once into a local, so the whole list is filtered by the same
            // filter even if SetFilter runs meanwhile; filtering only picks what is returned, and
            // the queue keeps every line.
            var f = _filter;
            return f is null ? _buffer.ToList() : _buffer.Where(f).ToList();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// 清空内存缓冲并从盘上整文件重读一遍。订阅方在收到 <see cref="Reset"/> 后先
    /// 调它清掉自己那份缓冲,再把返回值灌回来,缓冲与读游标永远指向同一个文件;
    /// 只是丢掉订阅方自己的缓冲却不动这边会让两边分叉。
    /// </summary>
    public async Task<IReadOnlyList<string>> ReadAllAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Clearing first makes the reread start at byte zero with a fresh decoder and an empty
            // carry; if the file is missing or cannot be opened, the result is empty.
            ResetStateLocked();
            if (File.Exists(_filePath))
            {
                try
                {
                    await using var fs = OpenRead();
                    await DrainLocked(fs, sink: null, ct).ConfigureAwait(false);
                    _lastError = null;
                }
                catch (IOException ex) { _lastError = ex.Message; }
                catch (UnauthorizedAccessException ex) { _lastError = ex.Message; }
            }
            var f = _filter;
            return f is null ? _buffer.ToList() : _buffer.Where(f).ToList();
        }
        finally { _gate.Release(); }
    }

    /// <summary>开始后台补漏追踪;已在跑时什么都不做。</summary>
    public void Start()
    {
        if (IsRunning) return;
        _cts = new CancellationTokenSource();
        _loop = RunLoopAsync(_cts.Token);
    }

    /// <summary>停止后台补漏追踪并等 IO 循环收尾。</summary>
    public async Task StopAsync()
    {
        var cts = _cts;
        var loop = _loop;
        // Clearing the fields before awaiting makes IsRunning report false at once and lets a
        // later Start create a new loop; a second StopAsync finds no token source and returns.
        if (cts is null) return;
        _cts = null;
        _loop = null;
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        if (loop is not null)
        {
            try { await loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        cts.Dispose();
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(_pollInterval);
        try
        {
            // One poll runs before the first tick, so existing new bytes are picked up without
            // waiting a full interval.
            await SafePollAsync(ct).ConfigureAwait(false);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await SafePollAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    // 轮询层兜底:任何未预料的异常(UTF-8 解码遇非法字节、路径被改成目录等)
    // 绝不能逃出循环,否则后台补漏追踪就永久停了。
    private async Task SafePollAsync(CancellationToken ct)
    {
        try { await PollOnceAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { _lastError = ex.Message; }
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        var reset = false;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        List<string>? newLines;
        try
        {
            FileStream fs;
            try { fs = OpenRead(); }
            catch (FileNotFoundException) { return; }
            catch (DirectoryNotFoundException) { return; }
            catch (IOException ex) { _lastError = ex.Message; return; }
            catch (UnauthorizedAccessException ex) { _lastError = ex.Message; return; }

            _lastError = null;
            await using (fs)
            {
                var length = fs.Length;
                // A length below the offset means the file was truncated or replaced; for example,
                // offset 5,000 and length 1,200 clears the queue and rereads all 1,200 bytes in
                // this same poll.
                if (length < _offset)
                {
                    ResetStateLocked();
                    reset = true;
                }
                if (length == _offset && !reset) return;
                newLines = new List<string>();
                try
                {
                    await DrainLocked(fs, newLines, ct).ConfigureAwait(false);
                }
                catch (IOException ex) { _lastError = ex.Message; }
            }
        }
        finally { _gate.Release(); }

        // Events are raised only after the semaphore is released; it is not reentrant, so a
        // handler calling Snapshot or ReadAllAsync while it was still held would block.
        if (reset) Reset?.Invoke(this, EventArgs.Empty);

        if (newLines is { Count: > 0 })
        {
            var f = _filter;
            var visible = f is null ? newLines : newLines.Where(f).ToList();
            if (visible.Count > 0) LinesAppended?.Invoke(this, visible);
        }
    }

    /// <summary>
    /// 从当前游标读到文件尾:按 8 KB 分块解码(多字节字符跨块时 Decoder 状态自己攒着),
    /// 每块读完才推进游标。
    /// </summary>
    private async Task DrainLocked(FileStream fs, List<string>? sink, CancellationToken ct)
    {
        fs.Seek(_offset, SeekOrigin.Begin);
        var bytes = new byte[8 * 1024];
        var chars = new char[_encoding.GetMaxCharCount(bytes.Length)];
        int n;
        while ((n = await fs.ReadAsync(bytes.AsMemory(0, bytes.Length), ct).ConfigureAwait(false)) > 0)
        {
            var charCount = _decoder.GetChars(bytes, 0, n, chars, 0);
            AppendCharsLocked(chars, charCount, sink);
            // The offset moves by bytes read, not chars decoded: the bytes of an incomplete
            // character are already counted and held in the decoder, so the next read continues
            // right after them.
            _offset += n;
        }
    }

    private void AppendCharsLocked(char[] chars, int count, List<string>? sink)
    {
        var start = 0;
        if (!_bomChecked)
        {
            _bomChecked = true;
            // Only the first batch of decoded characters after a reset is checked, so a U+FEFF
            // later in the file is kept as text.
            if (count > 0 && chars[0] == '\uFEFF') start = 1;
        }
        for (var i = start; i < count; i++)
        {
            var c = chars[i];
            if (c == '\n')
            {
                var line = _carry.ToString();
                // A trailing '\r' is dropped so CRLF files yield the same lines as LF files; a
                // lone '\r' elsewhere stays in the text.
                if (line.Length > 0 && line[^1] == '\r') line = line[..^1];
                PushLocked(line);
                sink?.Add(line);
                _carry.Clear();
            }
            else
            {
                _carry.Append(c);
            }
        }
    }

    private void PushLocked(string line)
    {
        _buffer.Enqueue(line);
        while (_buffer.Count > _maxBufferedLines) _buffer.Dequeue();
    }

    private void ResetStateLocked()
    {
        _offset = 0;
        _decoder.Reset();
        _carry.Clear();
        _bomChecked = false;
        _buffer.Clear();
    }

    private FileStream OpenRead() =>
        new(
            _filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 4096,
            useAsync: true);

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _gate.Dispose();
    }

    public void Dispose()
    {
        // StopAsync runs on a thread-pool thread and is waited on, so its awaits do not need the
        // caller's synchronization context to finish; any failure is swallowed and the semaphore
        // is still disposed.
        try { Task.Run(StopAsync).GetAwaiter().GetResult(); } catch { }
        _gate.Dispose();
    }
}
