/*
 * Multiplexes one WebSocket between agent and harbor. Outbound JSON and binary frames go through a
 * single send lock. Reverse RPCs register a completion source under a fresh RequestId before
 * sending, and streamed calls register a channel the same way. ServeAsync is the only reader: it
 * assembles whole messages, answers pings, and completes pending calls or feeds channels by
 * RequestId. It writes binary chunks into per-stream pipes and hands every other text frame to
 * DispatchAsync, which calls the handler and replies unless the frame is one-way. When the loop
 * ends, its cleanup fails or closes everything still registered.
 */
using System.Collections.Concurrent;
using System.IO.Pipelines;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;

namespace Harbor.Agent.Sdk;

/// <summary>
/// 一条 agent↔harbor WS 连接上的话务复用：
///
/// - 反向 RPC（agent→harbor）：<see cref="CallAsync"/> 发带唯一 RequestId 的帧，
///   在 WS 接收回路上按 RequestId 完成对应的 <c>TaskCompletionSource</c>。
/// - 流式响应：<see cref="StreamCallAsync"/> 为 RequestId 登记一个 channel，接收回路把匹配的
///   中间帧推入该 channel，调用方以 <c>await foreach</c> 逐个读取。
/// - 正向话务（harbor→agent）：其余帧分发给 <see cref="IAgentHandler"/>；
///   one-way 帧（<see cref="FrameTypes.IsOneWay"/>）不回响应。
/// - 二进制帧：按 streamId 路由到本连接登记的入站流。
/// </summary>
public sealed class AgentConnection
{
    // pause/resume 阈值取自 Kestrel:输出队列上限 1 MiB,低位 512 KiB。阈值只兜背压,从不丢数据。
    private const int PauseWriterThreshold = 1024 * 1024;
    /// <summary>
    /// A writer paused at the 1 MiB mark resumes only after the reader has consumed enough to leave
    /// fewer than 512 KiB buffered, so writes proceed in bursts rather than stalling and waking on
    /// every chunk.
    /// </summary>
    private const int ResumeWriterThreshold = 512 * 1024;

    private readonly WebSocket _ws;
    private readonly IAgentHandler _handler;
    private readonly Action<string> _log;
    /// <summary>
    /// Outstanding reverse RPCs keyed by RequestId. The receive loop removes an entry with
    /// TryRemove before completing it, so one response completes one call. The awaiting method's
    /// finally also removes the entry, which covers timeouts and cancellation.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Open streamed calls keyed by RequestId. Unlike _pending, the receive loop only looks entries
    /// up and leaves them in place, so every chunk with that RequestId reaches the same channel.
    /// StreamCallAsync removes the entry when its enumeration ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, Channel<JsonElement>> _streaming = new();

    /// <summary>
    /// 入站二进制流注册表。接收回路把本表未登记 streamId 的二进制帧直接丢弃;
    /// 注册只在内存中、与本 WS 连接绑定——连接一断即全部收口。
    /// </summary>
    private readonly ConcurrentDictionary<Guid, InboundStream> _inboundBinary = new();

    /// <summary>按 RequestId 等待用户身份判决的哨兵;收到 DeliverUserIdentityDecision 帧时完成。</summary>
    internal readonly ConcurrentDictionary<string, TaskCompletionSource<UserIdentityDecision>> IdentityWaiters = new();

    // WebSocket 不允许并发 SendAsync,文本帧与二进制帧共用此锁串行发送。
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    // 单个入站 WS 消息的累积上限(64 MiB):ReceiveAsync 循环累积整帧,
    // 超限关连接(1009),防多帧累积撑爆进程内存。
    public const int MaxInboundMessageBytes = 64 * 1024 * 1024;


    /// <summary>
    /// The constructor only stores its arguments. No response, stream chunk or binary data is
    /// delivered until ServeAsync is running on this instance.
    /// </summary>
    internal AgentConnection(WebSocket ws, IAgentHandler handler, Action<string> log, string? harborInstanceId = null)
    {
        _ws = ws;
        _handler = handler;
        _log = log;
        HarborInstanceId = harborInstanceId ?? "";
    }

    /// <summary>
    /// 对端 harbor 的实例 id,由建立连接方传入;未提供时为空串。
    /// </summary>
    public string HarborInstanceId { get; }

    /// <summary>RequestId 用 GUID 即可 (n 格式免破折号)。</summary>
    internal static string NewReqId() => Guid.NewGuid().ToString("n");

    /// <summary>
    /// A TraceId already set on the frame wins. Only a frame without one picks up the ambient
    /// AgentTrace value, so replies sent from inside a handler inherit the trace of the frame being
    /// handled.
    /// </summary>
    internal async Task SendFrameAsync(Frame frame, CancellationToken ct)
    {
        if (frame.TraceId is null)
        {
            var scoped = AgentTrace.Current;
            // The with expression produces a modified copy, so the caller's frame object keeps its
            // null TraceId.
            if (!string.IsNullOrEmpty(scoped)) frame = frame with { TraceId = scoped };
        }
        // Serialization happens before the lock is taken, so a large payload does not hold up
        // other senders while it is being encoded.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, Wire.Json);
        // If ct is cancelled while waiting for the lock, WaitAsync throws and nothing is sent. The
        // finally releases only after the lock has actually been acquired.
        await _sendLock.WaitAsync(ct);
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// The manifest passed in is mutated, so its SdkVersion stays set after the call. The Hello
    /// frame gets a fresh RequestId, but nothing is registered in _pending, so this method does not
    /// wait for any reply.
    /// </summary>
    internal Task SendHelloAsync(Manifest manifest, CancellationToken ct)
    {
        // 每次握手把本 SDK 的发行版本写进 manifest.sdkVersion（<see cref="SdkBuild.Version"/>）。
        manifest.SdkVersion = SdkBuild.Version;
        return SendFrameAsync(new Frame(FrameTypes.Hello, NewReqId(), JsonSerializer.SerializeToElement(manifest, Wire.Json)), ct);
    }

    /// <summary>
    /// agent→harbor 反向 RPC:发出请求帧并等待同 RequestId 的响应。
    /// <paramref name="timeout"/> 只覆盖本次调用的等待超时,缺省用 <see cref="CallTimeout"/>;
    /// 耗时长的调用(如图像生成)可传入 <see cref="ImageCallTimeout"/>。
    /// </summary>
    public async Task<JsonElement> CallAsync(
        string type,
        object payload,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        // 响应等待任务(详见 <see cref="CallAsyncDeferred"/> 的解释)
        var deferred = await CallAsyncDeferred(type, payload, ct, timeout).ConfigureAwait(false);
        // The first await covers only the send. The second waits for the matching response, so a
        // send failure and a response failure or timeout both surface from this one call.
        return await deferred.ConfigureAwait(false);
    }

    /// <summary>
    /// 发送请求并在发出后立即返回「响应到达即完成」的任务。在接收回路的回调中发起调用时,
    /// 调用方可先 await 本方法(发出请求)、释放回路后再 await 返回的任务;
    /// 返回的任务自带超时与错误处理,应当被 await。
    /// </summary>
    public async Task<Task<JsonElement>> CallAsyncDeferred(
        string type,
        object payload,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        var reqId = NewReqId();
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline on
        // the receive loop when ServeAsync calls TrySetResult. Without it, slow caller code would
        // block delivery of every later frame.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before the frame is sent. A response that arrives immediately
        // then already finds its completion source; registering after the send could let the
        // response fall through to DispatchAsync.
        _pending[reqId] = tcs;
        try
        {
            await SendFrameAsync(new Frame(type, reqId, JsonSerializer.SerializeToElement(payload, Wire.Json)), ct);
        }
        catch
        {
            // A failed or cancelled send removes the registration so no orphan entry stays in the
            // table, then rethrows the original exception.
            _pending.TryRemove(reqId, out _);
            throw;
        }
        // The wait task is returned without being awaited, and its timeout clock starts only now,
        // after the frame has gone out. If no timeout is given, the current static CallTimeout is
        // read at this point.
        return AwaitPendingAsync(reqId, tcs, ct, timeout ?? CallTimeout);
    }

    /// <summary>
    /// <see cref="CallAsyncDeferred"/> 的静默超时版:传输途中的每次活动(见 <see cref="StreamActivity"/>)
    /// 都重置计时,只有连续静默超过 <paramref name="idle"/> 才超时。<paramref name="idle"/> 每轮
    /// 求值一次;超时抛 <see cref="TimeoutException"/> 并摘除 pending 槽。
    /// </summary>
    internal async Task<Task<JsonElement>> CallAsyncDeferredIdle(
        string type,
        object payload,
        StreamActivity activity,
        Func<TimeSpan> idle,
        CancellationToken ct = default)
    {
        var reqId = NewReqId();
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[reqId] = tcs;
        try
        {
            // Same send-then-register pattern as CallAsyncDeferred. The only difference is that
            // the returned task measures silence through the StreamActivity instead of a fixed
            // deadline.
            await SendFrameAsync(new Frame(type, reqId, JsonSerializer.SerializeToElement(payload, Wire.Json)), ct);
        }
        catch
        {
            _pending.TryRemove(reqId, out _);
            throw;
        }
        return AwaitPendingIdleAsync(reqId, tcs, activity, idle, ct);
    }

    /// <summary>
    /// Each pass recomputes the time left from the latest activity and then waits for either the
    /// response or that delay. If the delay wins, the loop re-checks, so fresh beats extend the
    /// deadline. Example: with a 90 s window and a last beat 30 s ago, remaining is 60 s. If no
    /// beat follows, the next pass computes a value ≤ 0 and throws TimeoutException.
    /// </summary>
    private async Task<JsonElement> AwaitPendingIdleAsync(
        string reqId,
        TaskCompletionSource<JsonElement> tcs,
        StreamActivity activity,
        Func<TimeSpan> idle,
        CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var window = idle();
                // beats is compared against Environment.TickCount64, so it is the millisecond tick
                // of the last activity. While entered is true a write is in progress, and the full
                // window is granted no matter how old the last beat is.
                var (beats, entered) = activity.Snapshot();
                // In-flight work holds the clock at zero; otherwise the deadline rides the last beat.
                var remaining = entered ? window : window - TimeSpan.FromMilliseconds(Environment.TickCount64 - beats);
                if (remaining <= TimeSpan.Zero)
                    throw new TimeoutException(
                        $"harbor-agent: {activity.Name} stream idle timeout ({window.TotalSeconds:0.###}s without activity)");
                // Linking to ct lets caller cancellation end the delay early rather than after the
                // whole remaining window.
                using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var delay = Task.Delay(remaining, delayCts.Token);
                var finished = await Task.WhenAny(tcs.Task, delay).ConfigureAwait(false);
                // tcs.Task may also be faulted, for example with agent_unreachable from
                // ServeAsync's cleanup. Awaiting it rethrows that exception to the caller.
                if (finished == tcs.Task)
                    return await tcs.Task.ConfigureAwait(false);
                // delay expired — loop: either the window re-opened (fresh beats) or the next pass times out.
                delayCts.Cancel();
                // A delay cancelled by ct completes without throwing inside WhenAny, so
                // cancellation is surfaced here instead. The completion source itself is left
                // untouched.
                ct.ThrowIfCancellationRequested();
            }
        }
        finally
        {
            // Removal happens on every exit path: the response returned, the idle timeout, a
            // caller cancellation, or a faulted result.
            _pending.TryRemove(reqId, out _);
        }
    }

    /// <summary>
    /// The timeout and ct share one linked token. When either fires, the registration cancels the
    /// completion source, so the caller sees a TaskCanceledException in both cases and cannot tell
    /// a timeout from a cancellation by exception type. Example: with the 90 s default, no response
    /// within 90 s after sending cancels the call.
    /// </summary>
    private async Task<JsonElement> AwaitPendingAsync(
        string reqId,
        TaskCompletionSource<JsonElement> tcs,
        CancellationToken ct,
        TimeSpan timeout)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            // Disposing the registration on exit stops a later timer tick from touching a
            // completion source that has already finished.
            await using var reg = cts.Token.Register(() => tcs.TrySetCanceled());
            return await tcs.Task;
        }
        finally
        {
            _pending.TryRemove(reqId, out _);
        }
    }

    /// <summary>
    /// 流式调用:发出请求帧后,把同 RequestId 的每个响应帧逐个 yield 给调用方
    /// (<c>await foreach</c>)。连接断开、调用方取消或两帧间隔超过 <see cref="CallTimeout"/> 时结束。
    /// </summary>
    public async IAsyncEnumerable<JsonElement> StreamCallAsync(
        string type,
        object payload,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // As an async iterator, none of this body runs until the first MoveNextAsync. The request
        // frame is therefore not sent until the caller starts enumerating.
        var reqId = NewReqId();
        var channel = Channel.CreateUnbounded<JsonElement>(new UnboundedChannelOptions
        {
            // 双工 channel, 单一消费者 + 单一生产者 (AgentConnection 的接收回路)
            SingleReader = true,
            SingleWriter = true,
        });
        // The channel is registered before sending, so the first chunk cannot arrive ahead of its
        // registration. No end-of-stream marker is recognised here: the stream ends only by
        // timeout, cancellation or channel closure.
        _streaming[reqId] = channel;

        try
        {
            await SendFrameAsync(new Frame(type, reqId, JsonSerializer.SerializeToElement(payload, Wire.Json)), ct);

            while (true)
            {
                // 每读一个 chunk 都重新起算 CallTimeout:流式响应可长时间持续,
                // 只要相邻 chunk 的间隔不超时就不中断。
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Example: chunks arriving every 60 s keep the stream alive indefinitely under the
                // 90 s default. A single 91 s gap ends it.
                cts.CancelAfter(CallTimeout);
                JsonElement item;
                try
                {
                    item = await channel.Reader.ReadAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Both caller cancellation and the per-chunk timeout end the enumeration
                    // quietly. The consumer sees a normal end rather than an exception.
                    yield break;
                }
                catch (ChannelClosedException)
                {
                    // channel 关闭 = 接收回路退出 (WS disconnect); 提前跳出
                    yield break;
                }
                yield return item;
            }
        }
        finally
        {
            // This also runs when the consumer stops enumerating early, because disposing the
            // enumerator executes the finally. Chunks that arrive later no longer find a channel.
            _streaming.TryRemove(reqId, out _);
        }
    }

    /// <summary>
    /// 为 <paramref name="streamId"/> 登记一个入站二进制流,返回供调用方流式读取的
    /// <see cref="PipeReader"/>。应在发出关联的 RPC 帧之前登记;登记只在本连接的内存表中,
    /// 连接一断即收口。写端按 1 MiB / 512 KiB 的 pause/resume 阈值施加背压,
    /// 背压经接收回路传回 WS 读取。同一 streamId 重复登记抛 <see cref="InvalidOperationException"/>。
    /// </summary>
    public PipeReader OpenInboundBinary(Guid streamId) => OpenInboundBinary(streamId, out _);

    /// <summary>
    /// The returned StreamActivity is the one RouteBinaryAsync touches for this stream's frames,
    /// and it is the type CallAsyncDeferredIdle watches for silence.
    /// </summary>
    internal PipeReader OpenInboundBinary(Guid streamId, out StreamActivity activity)
    {
        // minimumSegmentSize=-1:使用默认段大小。
        var pipe = new Pipe(new PipeOptions(
            pool: null,
            minimumSegmentSize: -1,
            pauseWriterThreshold: PauseWriterThreshold,
            resumeWriterThreshold: ResumeWriterThreshold,
            readerScheduler: null,
            writerScheduler: null,
            useSynchronizationContext: false));
        activity = new StreamActivity("read");
        // On a duplicate streamId the newly built pipe is simply discarded, and the stream already
        // registered under that id is left untouched.
        if (!_inboundBinary.TryAdd(streamId, new InboundStream(pipe, activity)))
            throw new InvalidOperationException($"binary stream {streamId} already open");
        return pipe.Reader;
    }

    /// <summary>
    /// 收口一个入站二进制流。<paramref name="ex"/> 非空则把异常交给 reader,已入队的数据
    /// 照读完、之后 <c>ReadAsync</c> 以该异常结束;<c>null</c> 视同 eof。幂等:
    /// 不在册的 streamId 即 no-op。
    /// </summary>
    public void CompleteInboundBinary(Guid streamId, Exception? ex = null)
    {
        // Removing the entry before completing means later binary frames with this id are dropped
        // as unknown by RouteBinaryAsync instead of writing to a completed pipe.
        if (_inboundBinary.TryRemove(streamId, out var inbound))
            inbound.Pipe.Writer.Complete(ex);
    }

    /// <summary>
    /// 收口本连接上仍在册的全部入站二进制流(WS 连接断开时),同
    /// <see cref="ServeAsync"/> finally 分支对 <c>_pending</c> / <c>_streaming</c>
    /// 的收口;<paramref name="ex"/> 非空把异常带给每个 reader。
    /// </summary>
    private void CompleteAllInboundBinary(Exception? ex)
    {
        // The Keys collection is a snapshot. TryRemove guards against a concurrent
        // CompleteInboundBinary or eof frame removing the same entry, so each pipe writer is
        // completed by only one path.
        foreach (var streamId in _inboundBinary.Keys)
        {
            if (_inboundBinary.TryRemove(streamId, out var inbound))
                inbound.Pipe.Writer.Complete(ex);
        }
    }

    /// <summary>
    /// 发送一个二进制数据块(agent→harbor 方向)。本方法把 payload 包成一帧发出,
    /// 调用方负责把数据分块后逐块调用。帧格式见 <see cref="BinaryFrame"/>。
    /// <paramref name="payload"/> 超过 <c>MaxChunk=64 KiB</c> 时抛
    /// <see cref="ArgumentOutOfRangeException"/>。
    /// </summary>
    public async Task SendBinaryAsync(
        Guid streamId,
        uint seq,
        byte flags,
        ReadOnlyMemory<byte> payload,
        CancellationToken ct)
    {
        // The size check runs before encoding and before taking the send lock, so an oversized
        // chunk is rejected without touching the socket.
        if (payload.Length > BinaryFrame.MaxChunk)
            throw new ArgumentOutOfRangeException(nameof(payload), payload.Length,
                $"payload exceeds MaxChunk={BinaryFrame.MaxChunk}; caller must chunk before calling SendBinaryAsync");
        var frame = BinaryFrame.Encode(
            new BinaryFrameHeader(BinaryFrame.CurrentVersion, streamId, seq, flags),
            payload.Span);
        // Binary frames share the text-frame lock, so a binary message is never interleaved with a
        // JSON frame on the socket.
        await _sendLock.WaitAsync(ct);
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, endOfMessage: true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// The loop exits on a close message, an empty text message, socket state other than Open,
    /// cancellation, or an exception from reading or parsing. Every exit runs the finally cleanup.
    /// Binary frames are routed inline, while other forward frames are handed to DispatchAsync on
    /// the thread pool, so handlers may run concurrently and finish out of order.
    /// </summary>
    internal async Task ServeAsync(CancellationToken ct)
    {
        try
        {
            while (_ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var msg = await ReadRawMessageAsync(ct);
                if (msg is null) break;
                if (msg.Value.Type == WebSocketMessageType.Binary)
                {
                    // 二进制帧(harbor→agent):解出帧头后按 streamId 路由到入站流。
                    if (BinaryFrame.TryDecode(msg.Value.Bytes, out var binHeader, out var binHeaderLength))
                    {
                        // Awaiting here means that a paused pipe, one holding 1 MiB unread, stops
                        // the whole receive loop. No further frames, including RPC responses for
                        // other requests, are read until the reader drains below 512 KiB.
                        await RouteBinaryAsync(binHeader, msg.Value.Bytes.AsMemory(binHeaderLength));
                    }
                    else
                    {
                        _log($"malformed binary frame (len={msg.Value.Bytes.Length}), dropping");
                    }
                    continue;
                }
                // An empty text message is treated like a disconnect: the loop ends and cleanup
                // runs.
                if (msg.Value.Bytes.Length == 0) break;
                // A JsonException from malformed text escapes the loop, which ends serving for the
                // whole connection and triggers the finally cleanup.
                var frame = JsonSerializer.Deserialize<Frame>(msg.Value.Bytes, Wire.Json);
                if (frame is null) continue;

                // 保活应答:harbor→agent 的 ping 回 pong(RequestId 匹配);pong 本身无回响
                if (frame.Type == FrameTypes.Ping)
                {
                    // The pong reuses the ping's RequestId and TraceId so harbor can match it. No
                    // entry in _pending is involved.
                    await SendFrameAsync(new Frame(FrameTypes.Pong, frame.RequestId, null, frame.TraceId), ct);
                    continue;
                }
                if (frame.Type == FrameTypes.Pong) continue;

                // 反向 RPC 响应?
                if (_pending.TryRemove(frame.RequestId, out var tcs))
                {
                    // Pending calls are checked before streams and before dispatch. Any frame
                    // whose RequestId matches an outstanding call is therefore taken as its
                    // response, whatever the frame's Type. A missing payload yields a default
                    // JsonElement.
                    tcs.TrySetResult(frame.Payload ?? default);
                    continue;
                }
                // 流式响应 chunk? 推入对应 channel,
                // 由 StreamCallAsync 的 consumer 逐个 yield 出去
                if (_streaming.TryGetValue(frame.RequestId, out var streamChannel))
                {
                    // TryWrite on an unbounded channel succeeds unless the channel is already
                    // completed. Chunks are therefore buffered without limit if the consumer reads
                    // slowly.
                    streamChannel.Writer.TryWrite(frame.Payload ?? default);
                    continue;
                }
                // 正向话务?
                _ = Task.Run(() => DispatchAsync(frame, ct), CancellationToken.None);
            }
        }
        finally
        {
            // 连接断开: 所有 pending 调用以 agent_unreachable 收口;
            // 流式通道关闭; 入站二进制流同样以 agent_unreachable 收口,
            // 避免 ReadAsync 永悬
            foreach (var kv in _pending)
                kv.Value.TrySetException(new HarborAgentException("agent_unreachable"));
            // Completing without an exception means a consumer waiting in StreamCallAsync gets
            // ChannelClosedException once the buffer is empty, and ends quietly. The pending and
            // streaming entries themselves are removed by their owners' finally blocks.
            foreach (var kv in _streaming)
                kv.Value.Writer.TryComplete();
            // Unlike streamed calls, binary readers get an agent_unreachable exception, so a
            // disconnect is distinguishable from a normal eof.
            CompleteAllInboundBinary(new HarborAgentException("agent_unreachable"));
        }
    }

    /// <summary>
    /// 二进制帧按帧头路由:已登记 streamId 的帧把 payload 写入该流的 <see cref="PipeWriter"/>
    /// (写入受背压配速);eof 帧写完后收口并摘表;abort 帧以 <c>read_stream_aborted</c> 收口并摘表。
    /// 不在册的 streamId(迟到或未知)只记日志并丢弃。
    /// </summary>
    private async ValueTask RouteBinaryAsync(BinaryFrameHeader header, ReadOnlyMemory<byte> payload)
    {
        // Abort is checked before any payload is written, and eof is checked after. A final chunk
        // may therefore carry data: a 10-byte frame flagged eof writes its 10 bytes and then
        // completes the pipe.
        if (!_inboundBinary.TryGetValue(header.StreamId, out var inbound))
        {
            _log($"binary frame for unknown streamId {header.StreamId} (seq={header.Seq}), dropping");
            return;
        }
        var writer = inbound.Pipe.Writer;
        if (BinaryFrame.IsAbort(header))
        {
            // abort:接收端以异常收口并摘表,此后同 streamId 的帧按不在册丢弃
            inbound.Activity.Touch();
            // The pipe is completed before the entry is removed. Because RouteBinaryAsync only
            // runs on the single receive loop, no other frame for this stream is routed in
            // between.
            writer.Complete(new HarborAgentException("read_stream_aborted"));
            _inboundBinary.TryRemove(header.StreamId, out _);
            return;
        }
        if (payload.Length > 0)
        {
            // Enter and Exit bracket the write, including any wait caused by backpressure.
            // AwaitPendingIdleAsync treats an entered stream as active, so a slow reader does not
            // turn into an idle timeout.
            inbound.Activity.Enter();
            try
            {
                await writer.WriteAsync(payload).ConfigureAwait(false);
            }
            finally
            {
                inbound.Activity.Exit();
            }
        }
        else
        {
            // Zero-length chunk: nothing actually rides flush, so record the beat by hand — a stream
            // that stalls on empty frames is still a stream that is alive.
            inbound.Activity.Touch();
        }
        // An eof with no payload is also valid here. The empty-payload branch has already recorded
        // the beat before the pipe is completed.
        if (BinaryFrame.IsEof(header))
        {
            // eof:收口写端并摘表
            writer.Complete();
            _inboundBinary.TryRemove(header.StreamId, out _);
        }
    }

    /// <summary>
    /// The reply reuses the incoming frame's Type and RequestId. A HarborAgentException becomes a
    /// reason carrying its Code without logging. Any other exception, including cancellation, is
    /// logged and answered as internal_error. Handler cases that answer ok=false themselves do so
    /// by catching their own exceptions before these outer handlers see them.
    /// </summary>
    private async Task DispatchAsync(Frame frame, CancellationToken ct)
    {
        // 帧自携追踪（AgentTrace）：为本帧的处理登记作用域，让 handler 内
        // 发出的帧自动带上 traceId。
        using var traceScope = AgentTrace.Push(frame.TraceId);
        object response;
        try
        {
            var payload = frame.Payload ?? default;
            switch (frame.Type)
            {
                case FrameTypes.DeliverMessage:
                    var evt = JsonSerializer.Deserialize<DeliverMessage>(payload, Wire.Json)!;
                    // ResolveInstance is checked before DryRun. A frame with both flags set gets
                    // only the instance verdict, and OnDryRunAsync is not called.
                    if (evt.ResolveInstance)
                    {
                        // 实例解析帧：返实例判决，不投递消息。
                        response = BuildResolveInstanceResult(await _handler.OnResolveInstanceAsync(this, evt, ct));
                        break;
                    }
                    if (evt.DryRun)
                    {
                        // 干跑预应答：只返回判决，绝不投递。
                        // 'cannot' 时附带 error / reason。
                        var res = await _handler.OnDryRunAsync(this, evt, ct);
                        // Example: a verdict of "cannot" produces ok=false with error and reason.
                        // Any other verdict string produces ok=true with only the verdict.
                        response = res.Verdict == "cannot"
                            ? new { ok = false, verdict = res.Verdict, error = res.Error, reason = res.Reason }
                            : new { ok = true, verdict = res.Verdict };
                        break;
                    }
                    try
                    {
                        // Only TaskRejectedException becomes a structured ok=false here, and it is
                        // not logged. Other exceptions from delivery fall through to the outer
                        // catch as internal_error.
                        await _handler.OnDeliverMessageAsync(this, evt, ct);
                        response = new { ok = true };
                    }
                    catch (TaskRejectedException tre)
                    {
                        // 按类别拒绝:kind 进响应帧;
                        // 空串按旧形状发帧(不带 kind 字段)
                        response = string.IsNullOrEmpty(tre.Kind)
                            ? new { ok = false, reason = tre.Reason }
                            : new { ok = false, reason = tre.Reason, kind = tre.Kind };
                    }
                    break;

                // The window is created with the dispatch token and disposed as soon as the
                // handler returns or throws, so it spans exactly the tool handler call.
                case FrameTypes.InvokeProvidedTool:
                    // 工具调用在 ToolInvokeWindow 的生存期内执行(见 ToolInvokeWindow.cs)
                    using (var window = new ToolInvokeWindow(
                               JsonSerializer.Deserialize<InvokeProvidedToolRequest>(payload, Wire.Json)!, ct))
                        response = await _handler.OnInvokeProvidedToolAsync(this, window.Request, ct);
                    break;

                case FrameTypes.CheckPermission:
                    var perm = await _handler.OnCheckPermissionAsync(
                        this,
                        JsonSerializer.Deserialize<CheckPermissionRequest>(payload, Wire.Json)!,
                        ct);
                    response = new { allow = perm.Allow, cacheSeconds = perm.CacheSeconds };
                    break;

                case FrameTypes.DeliverPendingNotification:
                    try
                    {
                        await _handler.OnDeliverPendingNotificationAsync(this,
                            JsonSerializer.Deserialize<PendingNotification>(payload, Wire.Json)!, ct);
                        response = new { ok = true };
                    }
                    catch (HandlerNotImplementedException)
                    {
                        // 未实现的待办投递不杀连接——响应 ok=false,Harbor 把待办退回保留;
                        // 并在日志记一次未实现
                        _log("DeliverPendingNotification(#20) 未实现：待办已退回 Harbor 保留。你若是 context owner，必须重写 OnDeliverPendingNotificationAsync");
                        response = new { ok = false, reason = "handler_not_implemented" };
                    }
                    break;

                case FrameTypes.NotifyContextLifecycle:
                    await _handler.OnContextLifecycleAsync(this,
                        JsonSerializer.Deserialize<ContextLifecycle>(payload, Wire.Json)!, ct);
                    response = new { ok = true };
                    break;

                case FrameTypes.ResyncContexts:
                    await _handler.OnResyncAsync(this,
                        JsonSerializer.Deserialize<ResyncContexts>(payload, Wire.Json)!, ct);
                    response = new { ok = true };
                    break;

                case FrameTypes.NotifyContextStyle:
                    await _handler.OnContextStyleAsync(this,
                        JsonSerializer.Deserialize<NotifyContextStyle>(payload, Wire.Json)!, ct);
                    response = new { ok = true };
                    break;

                case FrameTypes.NotifyContextSecrecy:
                    await _handler.OnContextSecrecyAsync(this,
                        JsonSerializer.Deserialize<NotifyContextSecrecy>(payload, Wire.Json)!, ct);
                    response = new { ok = true };
                    break;

                case FrameTypes.NotifyLlmSilence:
                    await _handler.OnLlmSilenceAsync(this,
                        JsonSerializer.Deserialize<NotifyLlmSilence>(payload, Wire.Json)!, ct);
                    response = new { ok = true };
                    break;

                case FrameTypes.NotifyParticipantRead:
                    await _handler.OnParticipantReadAsync(this,
                        JsonSerializer.Deserialize<NotifyParticipantRead>(payload, Wire.Json)!, ct);
                    response = new { ok = true };
                    break;

                // --- Scene 摘要与恢复 ---
                case FrameTypes.RequestSceneSummary:
                    try
                    {
                        var summary = await _handler.OnSceneSummaryRequestedAsync(this,
                            JsonSerializer.Deserialize<RequestSceneSummary>(payload, Wire.Json)!, ct);
                        // A null, empty or whitespace-only summary is answered as empty_summary
                        // rather than sent as an empty string.
                        response = string.IsNullOrWhiteSpace(summary)
                            ? new { ok = false, reason = "empty_summary" }
                            : new { summary };
                    }
                    catch (HandlerNotImplementedException)
                    {
                        // 同 DeliverPendingNotification:未实现的摘要请求不杀连接——响应 scene_restore_unsupported,
                        // 并在日志记一次未实现
                        _log("RequestSceneSummary(#45) 未实现：已回 scene_restore_unsupported。若 manifest 声明了 SceneRestore=true，必须重写 OnSceneSummaryRequestedAsync");
                        response = new { ok = false, reason = "scene_restore_unsupported" };
                    }
                    break;

                case FrameTypes.RestoreScene:
                    try
                    {
                        await _handler.OnRestoreSceneAsync(this,
                            JsonSerializer.Deserialize<RestoreScene>(payload, Wire.Json)!, ct);
                        response = new { ok = true };
                    }
                    catch (HandlerNotImplementedException)
                    {
                        _log("RestoreScene(#46) 未实现：已回 scene_restore_unsupported");
                        response = new { ok = false, reason = "scene_restore_unsupported" };
                    }
                    break;

                // Every storage frame type listed here must also have a case in
                // DispatchStorageAsync; a type missing there comes back as an unknown_frame
                // reason.
                case FrameTypes.StorageBeginUpload:
                case FrameTypes.StorageAbortUpload:
                case FrameTypes.StorageEnsureContainer:
                case FrameTypes.StorageDeleteContainer:
                case FrameTypes.StorageGetDownloadUrl:
                case FrameTypes.StorageElevateContext:
                case FrameTypes.StorageCommitUpload:
                case FrameTypes.StorageRename:
                case FrameTypes.StorageDelete:
                case FrameTypes.StorageCopy:
                case FrameTypes.StorageList:
                    // 容器与文件存储帧统一交给 DispatchStorageAsync,
                    // 由它把 handler 的异常收口成响应
                    response = await DispatchStorageAsync(_handler, this, frame.Type, payload, ct, _log);
                    break;

                case FrameTypes.NotifyAutostart:
                    await _handler.OnAutostartAsync(this,
                        JsonSerializer.Deserialize<NotifyAutostart>(payload, Wire.Json)!, ct);
                    response = new { ok = true };
                    break;

                case FrameTypes.DeliverUserIdentityDecision:
                {
                    var decision = JsonSerializer.Deserialize<UserIdentityDecision>(payload, Wire.Json)!;
                    // 投递进等待哨兵(若已超时被丢弃则自然 no-op), 并照常交 handler
                    if (IdentityWaiters.TryRemove(decision.RequestId, out var waiter))
                        waiter.TrySetResult(decision);
                    await _handler.OnUserIdentityDecisionAsync(this, decision, ct);
                    response = new { ok = true };
                    break;
                }

                case FrameTypes.DeliverReminder:
                    await _handler.OnReminderAsync(this,
                        JsonSerializer.Deserialize<DeliverReminder>(payload, Wire.Json)!, ct);
                    response = new { ok = true };
                    break;

                case FrameTypes.NotifyAgentSettings:
                    await _handler.OnAgentSettingsAsync(this,
                        JsonSerializer.Deserialize<NotifyAgentSettings>(payload, Wire.Json)!, ct);
                    response = new { ok = true };
                    break;

                case FrameTypes.ApproveBudget:
                    var budgetRequest = JsonSerializer.Deserialize<ApproveBudgetRequest>(payload, Wire.Json)!;
                    BudgetApproval? approval = null;
                    // Handler failures other than cancellation are caught here rather than in the
                    // outer catch. They are logged and become a decline instead of internal_error.
                    try { approval = await _handler.OnApproveBudgetAsync(this, budgetRequest, ct); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { _log($"dispatch {frame.Type} failed: {ex.Message}"); }
                    // null 或抛异常 = 拒绝(见 BudgetApproval 的说明)
                    approval ??= BudgetApproval.Decline("budget request declined");
                    response = new { approved = approval.Approved, reason = approval.Reason };
                    break;

                case FrameTypes.ContextClosing:
                    await _handler.OnContextClosingAsync(this,
                        JsonSerializer.Deserialize<ContextClosing>(payload, Wire.Json)!, ct);
                    response = new { ok = true };
                    break;

                default:
                    // The unknown-frame reply carries only a reason, with no ok field, in the same
                    // shape as the outer exception replies.
                    response = new { reason = "unknown_frame:" + frame.Type };
                    break;
            }
        }
        catch (HarborAgentException hae)
        {
            response = new { reason = hae.Code };
        }
        catch (Exception ex)
        {
            _log($"dispatch {frame.Type} failed: {ex.Message}");
            response = new { reason = "internal_error" };
        }

        // one-way 帧不回响应:无论 handler 成功还是抛异常,都不向 harbor 发回帧
        if (FrameTypes.IsOneWay(frame.Type)) return;

        // A reply that cannot be sent, for example because the socket has closed or ct was
        // cancelled, is only logged. The handler's work is not undone.
        try
        {
            await SendFrameAsync(
                new Frame(frame.Type, frame.RequestId, JsonSerializer.SerializeToElement(response, Wire.Json)), ct);
        }
        catch (Exception ex)
        {
            _log($"send response failed: {ex.Message}");
        }
    }

    /// <summary>
    /// 容器与文件存储十一类帧的分发。<see cref="StorageException"/> 以 <c>ok=false + error/doclibCode/
    /// message/retryable/traceId</c> 响应;<see cref="HandlerNotImplementedException"/> 收口成
    /// <c>storage_unsupported</c>;其余异常一律 <c>internal</c>。
    /// </summary>
    internal static async Task<object> DispatchStorageAsync(
        IAgentHandler h, AgentConnection conn, string type, JsonElement p, CancellationToken ct,
        Action<string> log)
    {
        // Operations with no result answer with an empty object. Operations that return a value
        // pass the handler's object through unchanged as the payload. ElevateContext and List
        // convert a null result into an empty array so the reply always has its field.
        try
        {
            switch (type)
            {
                case FrameTypes.StorageEnsureContainer:
                    await h.OnStorageEnsureContainerAsync(conn,
                        JsonSerializer.Deserialize<StorageEnsureContainer>(p, Wire.Json)!, ct);
                    return new { };
                case FrameTypes.StorageBeginUpload:
                    return await h.OnStorageBeginUploadAsync(conn,
                        JsonSerializer.Deserialize<StorageBeginUpload>(p, Wire.Json)!, ct);
                case FrameTypes.StorageCommitUpload:
                    return await h.OnStorageCommitUploadAsync(conn,
                        JsonSerializer.Deserialize<StorageCommitUpload>(p, Wire.Json)!, ct);
                case FrameTypes.StorageAbortUpload:
                    await h.OnStorageAbortUploadAsync(conn,
                        JsonSerializer.Deserialize<StorageAbortUpload>(p, Wire.Json)!, ct);
                    return new { };
                case FrameTypes.StorageGetDownloadUrl:
                    return await h.OnStorageGetDownloadUrlAsync(conn,
                        JsonSerializer.Deserialize<StorageGetDownloadUrl>(p, Wire.Json)!, ct);
                case FrameTypes.StorageRename:
                    await h.OnStorageRenameAsync(conn,
                        JsonSerializer.Deserialize<StorageRename>(p, Wire.Json)!, ct);
                    return new { };
                case FrameTypes.StorageDelete:
                    await h.OnStorageDeleteAsync(conn,
                        JsonSerializer.Deserialize<StorageDelete>(p, Wire.Json)!, ct);
                    return new { };
                case FrameTypes.StorageCopy:
                    return await h.OnStorageCopyAsync(conn,
                        JsonSerializer.Deserialize<StorageCopy>(p, Wire.Json)!, ct);
                case FrameTypes.StorageElevateContext:
                {
                    var et = await h.OnStorageElevateContextAsync(conn,
                        JsonSerializer.Deserialize<StorageElevateContext>(p, Wire.Json)!, ct);
                    return new { failed = et?.Failed ?? Array.Empty<StorageFailedItem>() };
                }
                case FrameTypes.StorageDeleteContainer:
                    return await h.OnStorageDeleteContainerAsync(conn,
                        JsonSerializer.Deserialize<StorageDeleteContainer>(p, Wire.Json)!, ct);
                case FrameTypes.StorageList:
                {
                    var sl = await h.OnStorageListAsync(conn,
                        JsonSerializer.Deserialize<StorageList>(p, Wire.Json)!, ct);
                    return new { files = sl?.Files ?? Array.Empty<StorageFileInfo>() };
                }
                default:
                    return new { reason = "unknown_frame:" + type };
            }
        }
        catch (HandlerNotImplementedException)
        {
            // 同 DeliverPendingNotification / RequestSceneSummary:不杀连接——响应 storage_unsupported,并在日志记一次未实现
            log($"{type} 未实现：已回 storage_unsupported。声明了 Manifest.SupportsStorage=true 的 agent 必须重写全部十一个 OnStorage*Async");
            return new { ok = false, reason = "storage_unsupported" };
        }
        catch (StorageException ex)
        {
            // A dictionary is used so that doclibCode and traceId appear only when non-empty,
            // rather than being serialized as null. Example: a StorageException with Code "x" and
            // no DoclibCode yields ok, error, message and retryable only.
            var o = new Dictionary<string, object?>
            {
                ["ok"] = false,
                // Code 为空时落底 internal,避免发出 error:null 帧
                ["error"] = string.IsNullOrEmpty(ex.Code) ? "internal" : ex.Code,
                ["message"] = ex.Message,
                ["retryable"] = ex.Retryable,
            };
            if (!string.IsNullOrEmpty(ex.DoclibCode)) o["doclibCode"] = ex.DoclibCode;
            if (!string.IsNullOrEmpty(ex.TraceId)) o["traceId"] = ex.TraceId;
            return o;
        }
        catch (Exception ex)
        {
            log($"{type} handler failed: {ex.Message}");
            // The exception message is sent to harbor as well as logged.
            return new { ok = false, error = "internal", message = ex.Message };
        }
    }

    /// <summary>
    /// 从 WebSocket 接收一条完整消息(跨帧累积直到 EndOfMessage)。返回 null=连接关闭;
    /// 单条消息累积字节超过 <see cref="MaxInboundMessageBytes"/> 时打日志、发
    /// MessageTooBig(1009)、关连接并抛异常。供 <see cref="ServeAsync"/> 使用。
    /// </summary>
    private async Task<(WebSocketMessageType Type, byte[] Bytes)?> ReadRawMessageAsync(CancellationToken ct)
    {
        // The 8 KiB buffer is reused for each fragment, and the MemoryStream accumulates them.
        // Example: a 20000-byte message arrives in at least three receives, such as 8192, 8192 and
        // 3616 bytes, before EndOfMessage.
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        WebSocketMessageType messageType = WebSocketMessageType.Text;
        WebSocketReceiveResult result;
        do
        {
            result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            // A close message discards any fragments already accumulated and reports the
            // connection as closed.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            // The message type is taken from each fragment in turn, so the last fragment's type is
            // the one returned.
            messageType = result.MessageType; // binary vs text — dispatch locally
            // The limit is checked before copying, so the stream never holds more than
            // MaxInboundMessageBytes. A message already at 64 MiB is rejected on the next
            // non-empty fragment.
            if (ms.Length + result.Count > MaxInboundMessageBytes)
            {
                _log($"inbound {messageType} message exceeds {MaxInboundMessageBytes} bytes, closing connection (1009)");
                try
                {
                    await _ws.CloseAsync(WebSocketCloseStatus.MessageTooBig, "message too big", CancellationToken.None);
                }
                catch { /* 已在关闭/已断开 */ }
                // The exception escapes ServeAsync's loop, so the finally cleanup fails pending
                // calls and completes inbound streams.
                throw new InvalidOperationException(
                    $"harbor-agent: inbound message exceeds {MaxInboundMessageBytes} bytes");
            }
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return (messageType, ms.ToArray());
    }

    /// <summary>
    /// 实例解析响应：把 <see cref="ResolveResult"/> 判决映射为解析帧响应。
    /// 不认识的判决一律回 <c>unsupported</c>。
    /// </summary>
    private static object BuildResolveInstanceResult(ResolveResult res)
    {
        // Only "new" leaves the switch. Every other verdict returns a fixed shape directly.
        switch (res.Verdict)
        {
            case "existing":
                // existing：复用已有实例,带回 participantId。
                return new
                {
                    ok = true,
                    resolve = res.Verdict,
                    participantId = res.ParticipantId,
                };
            case "new":
                break;
            case "error":
                // agent 自报的拒绝判决,原样带回 reason / error
                return new { ok = false, verdict = res.Verdict, reason = res.Reason, error = res.Error };
            default:
                // 不认识的判决折 unsupported,绝不落进新建分支
                return new { ok = true, resolve = "unsupported" };
        }

        // Example: a "new" verdict with InstanceLabel set and RoutingNote empty yields ok, resolve
        // and instanceLabel, and no routingNote key.
        var extras = new Dictionary<string, object?> { ["ok"] = true, ["resolve"] = res.Verdict };
        if (!string.IsNullOrEmpty(res.InstanceLabel))
            extras["instanceLabel"] = res.InstanceLabel;
        if (!string.IsNullOrEmpty(res.RoutingNote))
            extras["routingNote"] = res.RoutingNote;
        return extras;
    }

    /// <summary>
    /// 反向 RPC 响应的默认等待超时,默认 90s。
    /// </summary>
    public static TimeSpan CallTimeout { get; set; } = TimeSpan.FromSeconds(90);

    /// <summary>
    /// 耗时较长的图像类调用(如 <c>image.generate</c>)的响应等待窗口,默认 620s。
    /// </summary>
    public static TimeSpan ImageCallTimeout { get; set; } = TimeSpan.FromSeconds(620);

    /// <summary>
    /// 读二进制流的静默超时:不是固定总时长,而是最大允许的静默间隔——每次活动
    /// (见 <see cref="StreamActivity"/>)都重置计时。默认 90s。
    /// </summary>
    public static TimeSpan ReadStreamIdleTimeout { get; set; } = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Pairs each inbound pipe with the activity tracker that RouteBinaryAsync updates for that
    /// stream.
    /// </summary>
    private sealed record InboundStream(Pipe Pipe, StreamActivity Activity);
}
