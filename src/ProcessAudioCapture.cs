/*
 * Captures the audio rendered by a single process through Windows process-loopback activation and
 * passes it, as mono float buffers, to a callback on a background task. The constructor starts a
 * worker that initializes COM, activates an audio client asynchronously through a Completion
 * handler, and opens it in shared, event-driven loopback mode at 48 kHz, 16-bit stereo. It then
 * completes Ready and drains packets each time the event fires. Dispose cancels the shared token,
 * which wakes the wait, ends the loop and lets the worker release the client and COM.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using NAudio.Wasapi.CoreAudioApi.Interfaces;

namespace WallpaperMusic;

public sealed partial class ProcessAudioCapture : IDisposable
{
    /// <summary>
    /// Receives the asynchronous activation result; IAgileObject lets the system call it from any thread.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    public sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        /// <summary>
        /// Running continuations asynchronously keeps awaiting code off the system thread that
        /// delivers the callback.
        /// </summary>
        public readonly TaskCompletionSource<IAudioClient> Result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Passed by reference to the activation call; its Data block is unmanaged memory owned by
        /// this object until Free runs.
        /// </summary>
        public PropVariant Variant;
        /// <summary>
        /// Three uints make a 12-byte block, matching the Size and the allocation in the
        /// constructor.
        /// </summary>
        private struct Activation { public uint Type, Pid, Mode; }
        public Completion(int pid)
        {
            Variant = new() { Type = 65, Size = 12, Data = Marshal.AllocCoTaskMem(12) };
            Marshal.StructureToPtr(new Activation { Type = 1, Pid = (uint)pid, Mode = 0 }, Variant.Data, false);
        }
        /// <summary>
        /// The exchange lets only the first caller free the block, so the callback and a failed
        /// activation can both call Free without a double free.
        /// </summary>
        public void Free() { var data = Interlocked.Exchange(ref Variant.Data, 0); if (data != 0) Marshal.FreeCoTaskMem(data); }
        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            // A failed HRESULT becomes an exception on Result. The blob is freed once activation
            // has finished, whatever the outcome.
            try { operation.GetActivateResult(out var result, out var value); Marshal.ThrowExceptionForHR(result); Result.TrySetResult((IAudioClient)value); }
            catch (Exception error) { Result.TrySetException(error); }
            finally { Free(); }
        }
    }
    /// <summary>
    /// Only the type, size and data pointer are set; the fixed offsets and 24-byte size must match
    /// the native variant the activation call reads.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct PropVariant
    {
        [FieldOffset(0)] public ushort Type;
        [FieldOffset(8)] public uint Size;
        [FieldOffset(16)] public IntPtr Data;
    }
    [DllImport("Mmdevapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int ActivateAudioInterfaceAsync(string path, ref Guid iid, ref PropVariant activation, IActivateAudioInterfaceCompletionHandler completion, out IActivateAudioInterfaceAsyncOperation operation);
    [DllImport("ole32.dll")] private static extern int CoInitializeEx(IntPtr reserved, uint flags);
    [DllImport("ole32.dll")] private static extern void CoUninitialize();

    private readonly Task _worker;
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set to 1 by the first Dispose; later calls see the nonzero value and return.
    /// </summary>
    private int _disposed;

    internal Task Ready => _ready.Task;

    public ProcessAudioCapture(int pid, Action<float[]> samples, Action<Exception> failed)
    {
        _worker = Task.Run(() =>
        {
            // The HRESULT is kept so that CoUninitialize runs only when initialization succeeded.
            int initialized = CoInitializeEx(IntPtr.Zero, 0); AudioClient? client = null;
            try
            {
                // Blocks the worker until activation finishes; cancellation or the 8-second
                // timeout throws and falls through to the handlers below.
                client = ActivateAsync(pid, _stop.Token).GetAwaiter().GetResult();
                using var captured = new AutoResetEvent(false);
                var format = new WaveFormat(48000, 16, 2);
                // AutoConvertPcm lets the system convert the process's mix into the requested
                // 16-bit stereo format; with EventCallback, the event set below signals when data
                // is available.
                client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback, 0, 0, format, Guid.Empty);
                client.SetEventHandle(captured.SafeWaitHandle.DangerousGetHandle());
                var capture = client.AudioCaptureClient; client.Start();
                _ready.TrySetResult();
                var handles = new[] { _stop.Token.WaitHandle, captured };
                while (!_stop.IsCancellationRequested)
                {
                    // Index 0 is the stop token; the 200 ms timeout makes the loop recheck
                    // cancellation even without audio.
                    if (WaitHandle.WaitAny(handles, 200) == 0) break;
                    while (!_stop.IsCancellationRequested && capture.GetNextPacketSize() > 0)
                    {
                        var data = capture.GetBuffer(out var frames, out var flags);
                        try
                        {
                            var buffer = new float[frames];
                            // Buffers flagged silent are delivered as all zeros without reading
                            // the data.
                            if ((flags & AudioClientBufferFlags.Silent) == 0)
                            {
                                var pcm = new short[frames * 2];
                                Marshal.Copy(data, pcm, 0, pcm.Length);
                                // Each frame is a left and a right short. Their sum over 65536 is
                                // their average scaled to [-1, 1); 16384 on both channels gives
                                // 32768 / 65536 = 0.5.
                                for (int index = 0; index < frames; index++) buffer[index] = (pcm[index * 2] + pcm[index * 2 + 1]) / 65536f;
                            }
                            // The callback runs synchronously, and the buffer is released only
                            // after it returns.
                            samples(buffer);
                        }
                        finally { capture.ReleaseBuffer(frames); }
                    }
                }
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { _ready.TrySetCanceled(); }
            catch (Exception error) { _ready.TrySetException(error); if (!_stop.IsCancellationRequested) failed(error); }
            finally { if (client is not null) { try { client.Stop(); } catch { } client.Dispose(); } if (initialized >= 0) CoUninitialize(); }
        });
    }

    private static async Task<AudioClient> ActivateAsync(int pid, CancellationToken token)
    {
        var completion = new Completion(pid);
        var iid = typeof(IAudioClient).GUID;
        var result = ActivateAudioInterfaceAsync(@"VAD\Process_Loopback", ref iid, ref completion.Variant, completion, out var operation);
        // A synchronous failure means no callback will arrive to free the blob, so it is freed
        // here.
        if (result < 0) { completion.Free(); Marshal.ThrowExceptionForHR(result); }
        try { return new(await completion.Result.Task.WaitAsync(TimeSpan.FromSeconds(8), token).ConfigureAwait(false)); }
        catch { _ = completion.Result.Task.ContinueWith(task => { if (task.Status == TaskStatus.RanToCompletion) Marshal.ReleaseComObject(task.Result); }, TaskScheduler.Default); throw; }
        finally { if (operation is not null) Marshal.ReleaseComObject(operation); GC.KeepAlive(completion); }
    }
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // If the worker does not finish within two seconds, the token source is disposed only
        // after it ends, so the worker never reads a disposed token.
        _stop.Cancel(); if (_worker.Wait(TimeSpan.FromSeconds(2))) _stop.Dispose(); else _ = _worker.ContinueWith(_ => _stop.Dispose(), TaskScheduler.Default);
    }
}
