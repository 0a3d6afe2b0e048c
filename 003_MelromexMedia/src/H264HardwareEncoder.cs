namespace Melromex.Media;

using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Threading;

/// <summary>
/// H.264 encoder over a hardware Media Foundation MFT.
///
/// MFT_ENUM_FLAG_HARDWARE is combined with MFT_ENUM_FLAG_SORTANDFILTER, so the
/// first transform that activates for the NV12 to H.264 pair is used. Both
/// synchronous and asynchronous MFTs are driven.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class H264HardwareEncoder : IDisposable
{
    /// <summary>
    /// Async hardware MFTs publish the sample on METransformHaveOutput, so this runs
    /// on the calling thread by pumping the event queue until a sample arrives or the
    /// budget ends. After the frame is submitted, OutputWaitMs of silence ends the
    /// call; before that, SubmitWaitMs bounds the wait for a NeedInput credit.
    /// </summary>
    private const int OutputWaitMs = 120;
    private const int SubmitWaitMs = 300;

    private readonly IMFTransform _transform;
    private readonly IMFMediaEventGenerator? _events;
    private readonly int _inputStreamId;
    private readonly int _outputStreamId;
    private readonly bool _outputProvidesSamples;
    private readonly int _outputSampleBytes;
    private readonly int _nv12Bytes;
    private readonly long _frameDuration;
    /// <summary>
    /// MFRequestCodecOptimizedStreamHeaders delivers SPS/PPS on the sample first
    /// flagged clean point. A streamed manifest has no group-wide init segment, so
    /// a receiver that missed the very first sample never creates its decoder.
    /// Prepending the header to every clean-point output makes each keyframe
    /// self-sufficient.
    /// </summary>
    private readonly byte[]? _sequenceHeader;

    private int _needInputCredits;
    private readonly System.Collections.Generic.List<byte[]> _pending = new();
    private long _frameIndex;
    private bool _disposed;

    public int Width { get; }
    public int Height { get; }

    /// <summary>
    /// True when the MFT is in its documented asynchronous mode, which requires
    /// the caller to drive MediaEvents (need-input / have-output) rather than
    /// polling ProcessOutput (MF_E_TRANSFORM_NEED_MORE_INPUT).
    /// </summary>
    public bool IsAsync => _events is not null;

    private H264HardwareEncoder(
        IMFTransform transform,
        IMFMediaEventGenerator? events,
        int inputStreamId,
        int outputStreamId,
        bool outputProvidesSamples,
        int outputSampleBytes,
        int width,
        int height,
        int fps,
        byte[]? sequenceHeader)
    {
        _transform = transform;
        _events = events;
        _inputStreamId = inputStreamId;
        _outputStreamId = outputStreamId;
        _outputProvidesSamples = outputProvidesSamples;
        _outputSampleBytes = outputSampleBytes;
        Width = width;
        Height = height;
        // The input buffer is sized once here, so every frame passed to Encode must match Width
        // and Height.
        _nv12Bytes = VideoColor.Nv12Size(width, height);
        // Sample times are in 100-nanosecond units, so 30 fps gives 10,000,000 / 30 = 333,333 per
        // frame; Max(1, fps) keeps a zero rate from dividing by zero.
        _frameDuration = 10_000_000L / Math.Max(1, fps);
        _sequenceHeader = sequenceHeader;
    }

    /// <summary>
    /// Create and configure a hardware encoder. Returns null when MF is absent,
    /// no hardware MFT exists, or configuration fails. Width and height are
    /// rounded to even values first (VideoColor.Even).
    /// </summary>
    public static H264HardwareEncoder? TryCreate(int width, int height, int fps, bool sharpText = false)
    {
        // NV12 subsamples chroma by two in both directions, so odd sizes are rounded first; the
        // 32-pixel check below runs on the rounded values.
        width = VideoColor.Even(width);
        height = VideoColor.Even(height);
        // A stream smaller than 32 pixels needs none of the hardware path's benefit.
        if (width < 32 || height < 32 || fps < 1)
            return null;

        // Every successful Acquire is paired with exactly one Release: on each failure path below,
        // or in Dispose once the encoder exists.
        if (!MediaFoundationRuntime.Acquire())
            return null;

        IMFTransform? transform = null;
        try
        {
            transform = MftFactory.Activate(
                MF.CategoryVideoEncoder,
                MF.EnumFlagHardware | MF.EnumFlagSortAndFilter,
                MF.VideoFormatNv12,
                MF.VideoFormatH264);
            if (transform is null)
            {
                MediaFoundationRuntime.Release();
                return null;
            }

            // Configure returns null without releasing the transform, so this caller owns both the
            // COM release and the runtime release.
            var encoder = Configure(transform, width, height, fps, sharpText);
            if (encoder is null)
            {
                Marshal.ReleaseComObject(transform);
                MediaFoundationRuntime.Release();
            }
            return encoder;
        }
        catch (COMException)
        {
            if (transform is not null) Marshal.ReleaseComObject(transform);
            MediaFoundationRuntime.Release();
            return null;
        }
    }

    private static H264HardwareEncoder? Configure(IMFTransform transform, int width, int height, int fps, bool sharpText)
    {
        bool isAsync = false;

        if (transform.GetAttributes(out var attributes) == 0)
        {
            try
            {
                var asyncAttr = MF.TRANSFORM_ASYNC;
                // A missing attribute or a zero value both leave the transform treated as
                // synchronous.
                if (attributes.GetUINT32(ref asyncAttr, out var asyncFlag) == 0 && asyncFlag != 0)
                {
                    // Async MFTs refuse SetInputType/SetOutputType until they are
                    // unlocked.
                    var unlock = MF.TRANSFORM_ASYNC_UNLOCK;
                    if (attributes.SetUINT32(ref unlock, 1) != 0)
                        return null;
                    isAsync = true;
                }

                // Reduces the hardware pipeline depth.
                var lowLatency = MF.LOW_LATENCY;
                // The result is ignored; a transform without low-latency support still encodes.
                attributes.SetUINT32(ref lowLatency, 1);
            }
            finally
            {
                Marshal.ReleaseComObject(attributes);
            }
        }

        int inputStreamId = 0, outputStreamId = 0;
        unsafe
        {
            int* ids = stackalloc int[2];
            // A failing GetStreamIDs is taken to mean fixed stream ids, so both stay 0.
            if (transform.GetStreamIDs(1, (nint)ids, 1, (nint)(ids + 1)) == 0)
            {
                inputStreamId = ids[0];
                outputStreamId = ids[1];
            }
        }

        // The output type is set before the input type, because H.264 encoders accept an input
        // type only once the output format is known.
        if (!SetOutputType(transform, outputStreamId, width, height, fps, sharpText))
            return null;
        if (!SetInputType(transform, inputStreamId, width, height, fps))
            return null;

        // GOP and latency hints are applied after both types are committed and before streaming
        // starts.
        ApplyCodecApi(transform, fps);

        // Read after the output type is committed and before streaming begins.
        var sequenceHeader = ReadSequenceHeader(transform, outputStreamId);

        if (transform.GetOutputStreamInfo(outputStreamId, out var info) != 0)
            return null;
        bool providesSamples = (info.dwFlags & MF.OUTPUT_STREAM_PROVIDES_SAMPLES) != 0;
        // With no size reported, the output buffer falls back to the larger of 256 KiB and one
        // byte per pixel, e.g. 1920x1080 gives 2,073,600 bytes.
        int sampleBytes = info.cbSize > 0 ? info.cbSize : Math.Max(256 * 1024, width * height);

        // Begin-streaming must come before start-of-stream; both results are ignored.
        transform.ProcessMessage(MF.MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero);
        transform.ProcessMessage(MF.MESSAGE_NOTIFY_START_OF_STREAM, IntPtr.Zero);

        // Async MFTs return MF_E_TRANSFORM_NEED_MORE_INPUT forever when polled
        // instead of driven by METransformNeedInput/METransformHaveOutput events.
        var events = isAsync ? transform as IMFMediaEventGenerator : null;
        // An async transform that exposes no event generator cannot be driven, so creation fails
        // instead.
        if (isAsync && events is null)
            return null;

        return new H264HardwareEncoder(transform, events, inputStreamId, outputStreamId,
            providesSamples, sampleBytes, width, height, fps, sequenceHeader);
    }

    private static bool SetOutputType(IMFTransform transform, int streamId, int width, int height, int fps, bool sharpText)
    {
        if (MF.MFCreateMediaType(out var type) != 0)
            return false;
        try
        {
            var majorKey = MF.MT_MAJOR_TYPE;
            var majorVal = MF.MajorTypeVideo;
            type.SetGUID(ref majorKey, ref majorVal);

            var subKey = MF.MT_SUBTYPE;
            var subVal = MF.VideoFormatH264;
            type.SetGUID(ref subKey, ref subVal);

            var bitrateKey = MF.MT_AVG_BITRATE;
            type.SetUINT32(ref bitrateKey, sharpText ? SharpTextBitrate(width, height, fps) : TargetBitrate(width, height, fps));

            var frameSizeKey = MF.MT_FRAME_SIZE;
            type.SetUINT64(ref frameSizeKey, MF.PackRatio(width, height));

            var frameRateKey = MF.MT_FRAME_RATE;
            type.SetUINT64(ref frameRateKey, MF.PackRatio(fps, 1));

            var parKey = MF.MT_PIXEL_ASPECT_RATIO;
            type.SetUINT64(ref parKey, MF.PackRatio(1, 1));

            // Attribute value 2 is MFVideoInterlace_Progressive.
            var progKey = MF.MT_INTERLACE_MODE;
            type.SetUINT32(ref progKey, MF.InterlaceModeProgressive);

            var profKey = MF.MT_MPEG2_PROFILE;
            type.SetUINT32(ref profKey, MF.H264ProfileMain);

            var gopKey = MF.MT_MAX_KEYFRAME_SPACING;
            // Keyframe spacing is two seconds of frames, e.g. 60 at 30 fps; ApplyCodecApi sets the
            // same value as the GOP size.
            type.SetUINT32(ref gopKey, fps * 2);

            return transform.SetOutputType(streamId, type, 0) == 0;
        }
        finally
        {
            Marshal.ReleaseComObject(type);
        }
    }

    private static bool SetInputType(IMFTransform transform, int streamId, int width, int height, int fps)
    {
        if (MF.MFCreateMediaType(out var type) != 0)
            return false;
        try
        {
            var majorKey = MF.MT_MAJOR_TYPE;
            var majorVal = MF.MajorTypeVideo;
            type.SetGUID(ref majorKey, ref majorVal);

            var subKey = MF.MT_SUBTYPE;
            var subVal = MF.VideoFormatNv12;
            type.SetGUID(ref subKey, ref subVal);

            var frameSizeKey = MF.MT_FRAME_SIZE;
            type.SetUINT64(ref frameSizeKey, MF.PackRatio(width, height));

            var frameRateKey = MF.MT_FRAME_RATE;
            type.SetUINT64(ref frameRateKey, MF.PackRatio(fps, 1));

            var parKey = MF.MT_PIXEL_ASPECT_RATIO;
            type.SetUINT64(ref parKey, MF.PackRatio(1, 1));

            var progKey = MF.MT_INTERLACE_MODE;
            type.SetUINT32(ref progKey, MF.InterlaceModeProgressive);

            return transform.SetInputType(streamId, type, 0) == 0;
        }
        finally
        {
            Marshal.ReleaseComObject(type);
        }
    }

    /// <summary>
    /// CODECAPI_AVEncMPVGOPSize caps the keyframe interval. Short GOPs bound how long
    /// a receiver that missed the initial clean-point waits before its first
    /// decodable sample arrives. A failed call only leaves the MFT defaults in
    /// place, so it is not escalated.
    /// </summary>
    private static void ApplyCodecApi(IMFTransform transform, int fps)
    {
        if (transform is not ICodecAPI codecApi)
            return;
        try
        {
            // The value is boxed as uint because the codec property expects an unsigned 32-bit
            // variant.
            object gopSize = (uint)(fps * 2);
            var gopKey = MF.CODECAPI_AVEncMPVGOPSize;
            codecApi.SetValue(ref gopKey, ref gopSize);

            // Low-latency mode for screen content.
            object lowLatency = true;
            var llKey = MF.LOW_LATENCY;
            codecApi.SetValue(ref llKey, ref lowLatency);
        }
        catch (COMException)
        {
            // Optional hint; never fatal.
        }
    }

    private static byte[]? ReadSequenceHeader(IMFTransform transform, int streamId)
    {
        if (transform.GetOutputCurrentType(streamId, out var type) != 0 || type is null)
            return null;
        try
        {
            var key = MF.MT_MPEG_SEQUENCE_HEADER;
            // A missing or empty header yields null, and clean-point outputs are then passed
            // through unchanged.
            if (type.GetBlobSize(ref key, out var size) != 0 || size <= 0)
                return null;

            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (type.GetBlob(ref key, buffer, size, IntPtr.Zero) != 0)
                    return null;
                var header = new byte[size];
                Marshal.Copy(buffer, header, 0, size);
                return header;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(type);
        }
    }

    private static int TargetBitrate(int width, int height, int fps)
    {
        // One bit per eight pixels per frame, e.g. 1280x720 at 30 fps is 3,456,000 bps, clamped to
        // 0.4 to 8 Mbps; the long math keeps large frames from overflowing int.
        long bps = (long)width * height * fps / 8;
        return (int)Math.Clamp(bps, 400_000L, 8_000_000L);
    }

    /// <summary>
    /// Bit rate for the dedicated encoder behind an adaptive whole-screen stream.
    /// </summary>
    private static int SharpTextBitrate(int width, int height, int fps)
    {
        // Three times the plain rate with fps floored at 10, e.g. 1920x1080 at 5 fps counts as 10
        // and gives 7,776,000 bps, clamped to 2.5 to 8 Mbps.
        long bps = (long)width * height * Math.Max(fps, 10) * 3 / 8;
        return (int)Math.Clamp(bps, 2_500_000L, 8_000_000L);
    }

    /// <summary>
    /// Requests an IDR on the next frame.
    /// </summary>
    public void RequestKeyFrame()
    {
        // Without ICodecAPI, or after Dispose, the request is silently dropped.
        if (_disposed || _transform is not ICodecAPI codec)
            return;

        try
        {
            object force = 1u;
            var key = MF.CODECAPI_AVEncVideoForceKeyFrame;
            codec.SetValue(ref key, ref force);
        }
        catch (COMException) { }
    }

    /// <summary>
    /// Returns Annex-B H.264 data for the frame, or null if the MFT produced no
    /// output yet. This method only copies into managed arrays so the MFT never
    /// holds a pointer across calls.
    /// </summary>
    public unsafe byte[]? Encode(nint bgra, int stride)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Input is converted before the pump runs, so frame time advances even when the transform
        // refuses the frame.
        var sample = CreateInputSample(bgra, stride);
        try
        {
            if (_events is not null)
                PumpAsync(sample);
            else
                PumpSync(sample);
        }
        finally
        {
            Marshal.ReleaseComObject(sample);
        }

        // The result may also hold output from earlier frames, concatenated in the order it was
        // drained.
        return TakePending();
    }

    /// <summary>
    /// Concatenates everything drained since the previous call. Hardware MFTs can
    /// hold back a frame, so the first Encode may report zero samples. Draining
    /// into a queue keeps every produced sample and reports nothing only when the
    /// pipeline is genuinely empty.
    /// </summary>
    private byte[]? TakePending()
    {
        if (_pending.Count == 0)
            return null;

        var combined = new byte[_pending.Sum(p => p.Length)];
        int at = 0;
        foreach (var piece in _pending)
        {
            piece.CopyTo(combined, at);
            at += piece.Length;
        }
        _pending.Clear();
        return combined;
    }

    private unsafe IMFSample CreateInputSample(nint bgra, int stride)
    {
        if (MF.MFCreateMemoryBuffer(_nv12Bytes, out var buffer) != 0)
            throw new COMException("MFCreateMemoryBuffer failed");

        nint dst;
        int maxLength, curLength;
        if (buffer.Lock(out dst, out maxLength, out curLength) != 0)
        {
            Marshal.ReleaseComObject(buffer);
            throw new COMException("IMFMediaBuffer::Lock failed");
        }
        try
        {
            // The NV12 stride equals Width because the buffer was sized for tight rows.
            VideoColor.BgraToNv12((byte*)bgra, stride, (byte*)dst, Width, Width, Height);
        }
        finally
        {
            buffer.Unlock();
        }
        // Without the current length the transform would see an empty buffer.
        buffer.SetCurrentLength(_nv12Bytes);

        if (MF.MFCreateSample(out var sample) != 0)
        {
            Marshal.ReleaseComObject(buffer);
            throw new COMException("MFCreateSample failed");
        }

        sample.AddBuffer(buffer);
        // The sample now holds its own reference, so the local one is dropped.
        Marshal.ReleaseComObject(buffer);

        sample.SetSampleTime(_frameIndex * _frameDuration);
        sample.SetSampleDuration(_frameDuration);
        _frameIndex++;

        return sample;
    }

    private void PumpSync(IMFSample sample)
    {
        // A refused frame is skipped.
        if (_transform.ProcessInput(_inputStreamId, sample, 0) != MF.S_OK)
            return;
        // The drain stops on the first non-success result, normally need-more-input, after
        // collecting every ready sample.
        while (DrainOneOutput())
        {
        }
    }

    private void PumpAsync(IMFSample sample)
    {
        // The MFT signals output via METransformHaveOutput, so the frame is
        // submitted on the first NeedInput credit and the loop then polls the
        // event queue until a sample arrives or the budget ends.
        var stopwatch = Stopwatch.StartNew();
        var submitted = false;
        while (true)
        {
            // A credit earned during an earlier call is kept in _needInputCredits and spent here,
            // so an async transform can accept a frame immediately.
            if (!submitted && _needInputCredits > 0)
            {
                _needInputCredits--;
                // A refused frame is dropped without retry, and the credit is still spent.
                var hr = _transform.ProcessInput(_inputStreamId, sample, 0);
                if (hr != MF.S_OK)
                    return;
                submitted = true;
                continue;
            }

            if (_events!.GetEvent(MF.EventFlagNoWait, out var e) == MF.S_OK && e is not null)
            {
                int meType;
                try { e.GetTypeInfo(out meType); }
                finally { Marshal.ReleaseComObject(e); }

                if (meType == MF.METransformNeedInput)
                    _needInputCredits++;
                else if (meType == MF.METransformHaveOutput)
                    DrainOneOutput();
                continue;
            }

            // GetEvent returns at once on an empty no-wait queue, so sleep
            // briefly instead of spinning.
            if (submitted)
            {
                // After submission, the call ends as soon as any output is queued; pending output
                // from later events is collected on the next call.
                if (_pending.Count > 0 || stopwatch.ElapsedMilliseconds >= OutputWaitMs)
                    return;
            }
            else if (stopwatch.ElapsedMilliseconds >= SubmitWaitMs)
                return;

            Thread.Sleep(1);
        }
    }

    private bool DrainOneOutput()
    {
        // When the MFT does not provide samples, the caller supplies one sized
        // from the output stream info.
        var output = new MFT_OUTPUT_DATA_BUFFER { dwStreamID = _outputStreamId };
        IMFSample? provided = null;

        if (!_outputProvidesSamples)
        {
            if (MF.MFCreateSample(out var created) != 0)
                return false;

            provided = created;
            if (MF.MFCreateMemoryBuffer(_outputSampleBytes, out var outBuffer) != 0)
            {
                Marshal.ReleaseComObject(provided);
                return false;
            }

            provided.AddBuffer(outBuffer);
            Marshal.ReleaseComObject(outBuffer);
            // Hand the MFT a COM pointer to the caller-provided sample.
            output.pSample = Marshal.GetComInterfaceForObject(provided, typeof(IMFSample));
        }

        try
        {
            // The returned event collection and status are handled in the finally block.
            int hr = _transform.ProcessOutput(0, 1, ref output, out _);
            if (hr == MF.MF_E_TRANSFORM_STREAM_CHANGE)
            {
                // After a stream change the new type is committed and this attempt reports no
                // output; once the type is taken the sync loop drains again, else the held output
                // would keep refusing every later frame.
                return RenegotiateOutput();
            }
            if (hr != MF.S_OK)
                return false;

            // A caller-provided sample is read through the managed wrapper; otherwise the
            // transform's returned pointer is wrapped.
            var sample = provided ?? (output.pSample != IntPtr.Zero
                ? (IMFSample)Marshal.GetObjectForIUnknown(output.pSample)
                : null);
            if (sample is null)
                return false;
            try
            {
                var stream = CopyOut(sample);
                if (stream is not null)
                    _pending.Add(stream);
            }
            finally
            {
                if (provided is null)
                    Marshal.ReleaseComObject(sample);
            }
            return true;
        }
        finally
        {
            // This releases the reference from GetComInterfaceForObject or the one returned by the
            // transform, in both cases.
            if (output.pSample != IntPtr.Zero)
                Marshal.Release(output.pSample);
            if (provided is not null)
                Marshal.ReleaseComObject(provided);
            if (output.pEvents != IntPtr.Zero)
                Marshal.Release(output.pEvents);
        }
    }

    /// <summary>
    /// Copies the sample into one array, or returns null when it is empty. On a
    /// clean point the sequence header is prepended unless the output already
    /// starts with a parameter set.
    /// </summary>
    private byte[]? CopyOut(IMFSample sample)
    {
        if (sample.ConvertToContiguousBuffer(out var buffer) != MF.S_OK)
            return null;
        try
        {
            nint src;
            int maxLength, curLength;
            if (buffer.Lock(out src, out maxLength, out curLength) != MF.S_OK)
                return null;
            try
            {
                if (curLength <= 0)
                    return null;

                var data = new byte[curLength];
                Marshal.Copy(src, data, 0, curLength);

                if (_sequenceHeader is { Length: > 0 })
                {
                    var cleanPointKey = MF.SampleExtension_CleanPoint;
                    // A missing clean-point attribute counts as not a keyframe, so no header is
                    // added.
                    if (sample.GetUINT32(ref cleanPointKey, out var cleanPoint) == MF.S_OK && cleanPoint != 0)
                    {
                        // MFT output may already carry the sequence header inline;
                        // only prepend when it does not.
                        if (!H264Bitstream.StartsWithParameterSet(data))
                        {
                            var prefixed = new byte[_sequenceHeader.Length + data.Length];
                            _sequenceHeader.CopyTo(prefixed, 0);
                            data.CopyTo(prefixed, _sequenceHeader.Length);
                            return prefixed;
                        }
                    }
                }

                return data;
            }
            finally
            {
                buffer.Unlock();
            }
        }
        finally
        {
            Marshal.ReleaseComObject(buffer);
        }
    }

    private bool RenegotiateOutput()
    {
        if (_transform.GetOutputAvailableType(_outputStreamId, 0, out var type) != 0 || type is null)
            return false;
        try
        {
            // The first available type is taken; true when the transform accepts it.
            return _transform.SetOutputType(_outputStreamId, type, 0) == MF.S_OK;
        }
        finally
        {
            Marshal.ReleaseComObject(type);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            // End of stream and end streaming are sent before the flush, so the transform stops
            // before its queued data is discarded; undrained output is lost.
            _transform.ProcessMessage(MF.MESSAGE_NOTIFY_END_OF_STREAM, IntPtr.Zero);
            _transform.ProcessMessage(MF.MESSAGE_NOTIFY_END_STREAMING, IntPtr.Zero);
            _transform.ProcessMessage(MF.MESSAGE_COMMAND_FLUSH, IntPtr.Zero);
        }
        catch (COMException) { }

        _pending.Clear();
        // The transform is released before the runtime, because MFShutdown may run here when this
        // is the last user.
        Marshal.ReleaseComObject(_transform);
        MediaFoundationRuntime.Release();
    }
}
