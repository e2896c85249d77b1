/*
 * Captures the duplicated desktop through three entry points: a full-frame copy into a raw BGRA
 * buffer, a copy of a clipped region into a raw buffer, and a fill of a DeckLink video frame that
 * converts to ARGB and optionally scales on the CPU. Each capture first rebuilds
 * m_outputDuplication when it is null. It then acquires a frame without waiting, copies it on the
 * GPU into a CPU-readable staging texture, maps it, copies the rows out, and unmaps. A finally
 * block disposes the acquired resource and releases the frame. The GPU and CPU frame counters kept
 * here are reported when CleanupGpuResources tears down the GPU resources, and that teardown
 * disables the GPU path.
 */
using System;
using System.Threading.Tasks;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using DeckLinkAPI;

namespace ScreenLink
{
    /// <summary>
    /// Screen capture using DXGI Desktop Duplication API.
    /// Hardware-accelerated capture using D3D11.
    ///
    /// Multi-monitor support: monitors can be composited side-by-side and scaled to output size.
    /// </summary>
    public partial class ScreenCaptureDXGI : IDisposable
    {
        #region GPU Resource Cleanup

        /// <summary>
        /// Releases all GPU texture, shader, and buffer resources.
        /// Marks GPU acceleration as unavailable afterwards.
        /// </summary>
        private void CleanupGpuResources()
        {
            // Log session statistics before cleanup
            int totalCaptures = m_gpuCaptureCount + m_cpuCaptureCount;
            // The guard keeps the percentage from dividing by zero when no frame was ever
            // captured. In that case nothing is logged.
            if (totalCaptures > 0)
            {
                // Example: 90 GPU frames and 10 CPU frames give 90 * 100 / 100 = 90.0, logged as
                // "90.0% GPU".
                float gpuPercent = (float)m_gpuCaptureCount * 100f / totalCaptures;
                Debug.LogEvent($"Screen capture: Session stats - GPU: {m_gpuCaptureCount} frames, CPU: {m_cpuCaptureCount} frames ({gpuPercent:F1}% GPU)");
            }

            // Single-source resources
            m_gpuInputSRV?.Dispose();
            // Each field is set to null right after disposal. A second call to this method then
            // finds null and skips it through the ?. operator.
            m_gpuInputSRV = null;

            m_gpuCapturedSRV?.Dispose();
            m_gpuCapturedSRV = null;

            // Within each group, the views are released ahead of the textures they were created
            // over.
            m_gpuCapturedTexture?.Dispose();
            m_gpuCapturedTexture = null;

            // BGRA output resources
            m_gpuOutputUAV?.Dispose();
            m_gpuOutputUAV = null;

            m_gpuOutputUAVYUV?.Dispose();
            m_gpuOutputUAVYUV = null;

            m_gpuOutputTexture?.Dispose();
            m_gpuOutputTexture = null;

            m_gpuOutputTextureYUV?.Dispose();
            m_gpuOutputTextureYUV = null;

            m_gpuStagingTexture?.Dispose();
            m_gpuStagingTexture = null;

            m_gpuStagingTextureYUV?.Dispose();
            m_gpuStagingTextureYUV = null;

            m_gpuConstantBuffer?.Dispose();
            m_gpuConstantBuffer = null;

            m_gpuSamplerState?.Dispose();
            m_gpuSamplerState = null;

            m_gpuPointSamplerState?.Dispose();
            m_gpuPointSamplerState = null;

            // Single-source compute shaders
            m_csConvertScale?.Dispose();
            m_csConvertScale = null;

            m_csConvertScaleYUV?.Dispose();
            m_csConvertScaleYUV = null;

            m_csConvertScalePoint?.Dispose();
            m_csConvertScalePoint = null;

            m_csConvertScaleYUVPoint?.Dispose();
            m_csConvertScaleYUVPoint = null;

            m_csConvertScaleBicubic?.Dispose();
            m_csConvertScaleBicubic = null;

            m_csConvertScaleYUVBicubic?.Dispose();
            m_csConvertScaleYUVBicubic = null;

            m_csConvertScaleLanczos?.Dispose();
            m_csConvertScaleLanczos = null;

            m_csConvertScaleYUVLanczos?.Dispose();
            m_csConvertScaleYUVLanczos = null;

            m_csConvertPassthrough?.Dispose();
            m_csConvertPassthrough = null;

            m_csConvertPassthroughYUV?.Dispose();
            m_csConvertPassthroughYUV = null;

            // Multi-monitor resources
            m_gpuMonitor1SRV?.Dispose();
            // Only the four fixed monitor slots are released here, each as a view and then a
            // texture further down.
            m_gpuMonitor1SRV = null;
            m_gpuMonitor2SRV?.Dispose();
            m_gpuMonitor2SRV = null;
            m_gpuMonitor3SRV?.Dispose();
            m_gpuMonitor3SRV = null;
            m_gpuMonitor4SRV?.Dispose();
            m_gpuMonitor4SRV = null;

            m_gpuMonitor1Texture?.Dispose();
            m_gpuMonitor1Texture = null;
            m_gpuMonitor2Texture?.Dispose();
            m_gpuMonitor2Texture = null;
            m_gpuMonitor3Texture?.Dispose();
            m_gpuMonitor3Texture = null;
            m_gpuMonitor4Texture?.Dispose();
            m_gpuMonitor4Texture = null;

            m_gpuMultiMonitorConstantBuffer?.Dispose();
            m_gpuMultiMonitorConstantBuffer = null;

            // BGRA multi-monitor shaders
            m_csMultiMonitorComposite?.Dispose();
            m_csMultiMonitorComposite = null;

            m_csMultiMonitorCompositeYUV?.Dispose();
            m_csMultiMonitorCompositeYUV = null;

            m_csMultiMonitorCompositeBicubic?.Dispose();
            m_csMultiMonitorCompositeBicubic = null;

            m_csMultiMonitorCompositeYUVBicubic?.Dispose();
            m_csMultiMonitorCompositeYUVBicubic = null;

            m_csMultiMonitorCompositeLanczos?.Dispose();
            m_csMultiMonitorCompositeLanczos = null;

            m_csMultiMonitorCompositeYUVLanczos?.Dispose();
            m_csMultiMonitorCompositeYUVLanczos = null;

            // Panoramic shaders
            m_csPanoramicComposite?.Dispose();
            m_csPanoramicComposite = null;

            m_csPanoramicCompositeYUV?.Dispose();
            m_csPanoramicCompositeYUV = null;

            m_csPanoramicCompositeBicubic?.Dispose();
            m_csPanoramicCompositeBicubic = null;

            m_csPanoramicCompositeYUVBicubic?.Dispose();
            m_csPanoramicCompositeYUVBicubic = null;

            m_csPanoramicCompositeLanczos?.Dispose();
            m_csPanoramicCompositeLanczos = null;

            m_csPanoramicCompositeYUVLanczos?.Dispose();
            m_csPanoramicCompositeYUVLanczos = null;

            m_gpuPanoramicConstantBuffer?.Dispose();
            m_gpuPanoramicConstantBuffer = null;

            // YUV multi-monitor output resources
            m_gpuOutputUAV_YUV_MM?.Dispose();
            m_gpuOutputUAV_YUV_MM = null;

            m_gpuOutputTextureYUV_MM?.Dispose();
            m_gpuOutputTextureYUV_MM = null;

            m_gpuStagingTextureYUV_MM?.Dispose();
            m_gpuStagingTextureYUV_MM = null;

            // BGRA multi-monitor output resources
            m_gpuOutputUAV_MM?.Dispose();
            m_gpuOutputUAV_MM = null;

            m_gpuOutputTexture_MM?.Dispose();
            m_gpuOutputTexture_MM = null;

            m_gpuStagingTexture_MM?.Dispose();
            m_gpuStagingTexture_MM = null;

            // Cleared last, so later calls to CaptureDirectToFrame take the CPU branch even when
            // m_useGpuAcceleration is still set.
            m_gpuAccelAvailable = false;
        }
        #endregion

        #region Scaling Optimization

        /// <summary>
        /// Pre-computes scaling tables for faster per-frame scaling.
        /// </summary>
        private void PrecomputeScalingTables()
        {
            // Scale factors: how much to reduce source to reach output
            float scaleX = (float)m_sourceWidth / (float)m_outputWidth;
            // Both ratios are source pixels per output pixel. Example: a 1920-wide source and a
            // 1280-wide output give scaleX = 1.5. An output larger than the source gives a ratio
            // below 1.
            float scaleY = (float)m_sourceHeight / (float)m_outputHeight;

            // Cache source pitch
            m_srcPitch = m_sourceWidth * 4;

            // Pre-compute X lookup tables
            m_srcX0 = new int[m_outputWidth];
            // The three X tables hold, per output column, the byte offset of the left and right
            // source pixels and the blend weight between them. They are sized from m_outputWidth,
            // so they must be rebuilt whenever the source or output size changes.
            m_srcX1 = new int[m_outputWidth];
            m_xLerp = new float[m_outputWidth];

            // Sampling is aligned to the top-left corner, not to pixel centres. Example with
            // scaleX 1.5: output x = 3 maps to srcX = 4.5, so x0 = 4 (offset 16), x1 = 5 (offset
            // 20), and the lerp is 0.5.
            for (int x = 0; x < m_outputWidth; x++)
            {
                float srcX = x * scaleX;
                int x0 = (int)srcX;
                // On the last source column x1 is clamped back onto x0, so the right-hand tap
                // never reads past the row.
                int x1 = Math.Min(x0 + 1, m_sourceWidth - 1);
                m_srcX0[x] = x0 * 4;
                m_srcX1[x] = x1 * 4;
                m_xLerp[x] = srcX - x0;
            }

            // Pre-compute Y row offsets
            m_srcY0 = new int[m_outputHeight];
            // The Y tables hold byte offsets of whole rows. They use m_srcPitch = width * 4, which
            // assumes tightly packed rows with no padding in the data these tables are used on.
            m_srcY1 = new int[m_outputHeight];
            m_yLerp = new float[m_outputHeight];

            for (int y = 0; y < m_outputHeight; y++)
            {
                // Same corner-aligned mapping as the X tables. y1 is clamped to the last row, so
                // the bottom output rows blend the last row with itself.
                float srcY = y * scaleY;
                int y0 = (int)srcY;
                int y1 = Math.Min(y0 + 1, m_sourceHeight - 1);
                m_srcY0[y] = y0 * m_srcPitch;
                m_srcY1[y] = y1 * m_srcPitch;
                m_yLerp[y] = srcY - y0;
            }
        }
        #endregion

        #region Capture Recovery

        /// <summary>
        /// Rebuilds the duplication for the same adapter and output on the existing device. If that
        /// fails, the field stays null, and each capture method tries again before its first check.
        /// </summary>
        private void ReinitializeDuplication()
        {
            // Any failure leaves m_outputDuplication null. The null check at the start of every
            // capture method then triggers another attempt on the next call.
            try
            {
                // The old duplication is disposed before the new one is created, so the same
                // output is never held by two duplications here.
                m_outputDuplication?.Dispose();
                m_outputDuplication = null;

                // A fresh factory walks to the adapter at m_adapterIndex and the output at
                // m_outputIndex. The using blocks release these temporary objects, and only the
                // duplication is kept.
                using (var factory = new Factory1())
                using (var adapter = factory.GetAdapter1(m_adapterIndex))
                using (var output = adapter.GetOutput(m_outputIndex))
                using (var output1 = output.QueryInterface<Output1>())
                {
                    // The duplication is created on m_device, so acquired desktop textures belong
                    // to the same device that m_context copies with.
                    m_outputDuplication = output1.DuplicateOutput(m_device);
                }
            }
            catch
            {
                // Will try again next frame
            }
        }
        #endregion

        #region Capture Methods

        /// <summary>
        /// Captures to a raw BGRA byte buffer.
        /// </summary>
        public unsafe bool CaptureToBuffer(IntPtr bufferPtr, int bufferSize)
        {
            // The rebuild comes first, so a duplication lost on an earlier frame can be restored
            // and used in this same call.
            if (!m_disposed && m_outputDuplication == null) ReinitializeDuplication();
            // Returning false here means no frame was acquired, so the caller's buffer is left
            // untouched.
            if (m_disposed || m_outputDuplication == null || m_context == null || bufferPtr == IntPtr.Zero)
                return false;

            // The buffer is laid out with no row padding. Example: 1920 x 1080 x 4 = 8,294,400
            // bytes are needed, and anything smaller is rejected before a frame is acquired.
            int requiredSize = m_sourceWidth * m_sourceHeight * 4;
            if (bufferSize < requiredSize)
                return false;

            // The resource is declared outside the try so the finally block can dispose it on
            // every exit path.
            SharpDX.DXGI.Resource screenResource = null;
            try
            {
                // A timeout of 0 makes this a poll. When the desktop has not changed, the call
                // returns a failure result instead of blocking.
                var result = m_outputDuplication.TryAcquireNextFrame(
                    0,
                    out var frameInfo,
                    out screenResource);

                // A lost duplication is rebuilt at once, and this call still returns false on the
                // next check.
                if (result.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code)
                    ReinitializeDuplication();
                // Every failure code, including a timeout with no new frame, ends the call here.
                // The finally block still runs.
                if (result.Failure || screenResource == null)
                    return false;

                // The CPU counter is raised as soon as a frame is acquired, before the copy and
                // map have succeeded.
                m_cpuCaptureCount++;

                // The whole desktop texture is copied into m_stagingTexture, which must match the
                // source size and format for CopyResource. The temporary Texture2D interface is
                // released right after.
                using (var screenTexture = screenResource.QueryInterface<Texture2D>())
                {
                    m_context.CopyResource(screenTexture, m_stagingTexture);
                }

                // Mapping for read makes the copied pixels visible to the CPU. The mapped RowPitch
                // can be wider than the visible width times 4.
                var mapped = m_context.MapSubresource(
                    m_stagingTexture,
                    0,
                    MapMode.Read,
                    SharpDX.Direct3D11.MapFlags.None);

                try
                {
                    byte* dst = (byte*)bufferPtr;
                    byte* src = (byte*)mapped.DataPointer;
                    int destPitch = m_sourceWidth * 4;
                    int srcPitch = mapped.RowPitch;

                    // With no padding, one block copy of requiredSize bytes is enough. Otherwise
                    // each row is copied separately so the padding bytes are skipped.
                    if (srcPitch == destPitch)
                    {
                        System.Buffer.MemoryCopy(src, dst, requiredSize, requiredSize);
                    }
                    else
                    {
                        // The pointers enter the parallel lambda as IntPtr and are cast back per
                        // row. Each row touches a disjoint part of the source and the destination.
                        IntPtr srcPtr = (IntPtr)src;
                        IntPtr dstPtr = (IntPtr)dst;
                        Parallel.For(0, m_sourceHeight, y =>
                        {
                            byte* srcRow = (byte*)srcPtr + y * srcPitch;
                            byte* dstRow = (byte*)dstPtr + y * destPitch;
                            System.Buffer.MemoryCopy(srcRow, dstRow, destPitch, destPitch);
                        });
                    }

                    // Draw cursor if enabled (CPU path, no scaling)
                    if (m_captureCursor)
                    {
                        // Source == destination dimensions, so scale factors are 1.0
                        DrawCursorOnBuffer(dst, m_sourceWidth, m_sourceHeight, destPitch, false, 1.0f, 1.0f);
                    }

                    // The cursor has already been drawn into the caller's buffer at this point, at
                    // unit scale because the output matches the source size.
                    return true;
                }
                finally
                {
                    // Unmap runs even if copying or cursor drawing throws, so the staging texture
                    // can be mapped again on the next frame.
                    m_context.UnmapSubresource(m_stagingTexture, 0);
                }
            }
            catch (SharpDXException ex) when (ex.ResultCode.Code == SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code)
            {
                // A timeout raised as an exception is treated like the polled case: the frame is
                // skipped without rebuilding.
                return false;
            }
            catch (SharpDXException ex) when (ex.ResultCode.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code)
            {
                // A lost duplication raised as an exception is rebuilt here, just as when it comes
                // back as a result code.
                ReinitializeDuplication();
                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                screenResource?.Dispose();
                // ReleaseFrame runs on every exit, including early returns after a failed acquire.
                // Any exception it throws is discarded so the return value already chosen stands.
                try { m_outputDuplication?.ReleaseFrame(); } catch { }
            }
        }

        /// <summary>
        /// Captures a specific region to a raw BGRA byte buffer.
        /// Uses GPU CopySubresourceRegion to copy only the specified region directly.
        /// </summary>
        /// <param name="bufferPtr">Destination buffer pointer</param>
        /// <param name="bufferSize">Buffer size in bytes</param>
        /// <param name="srcX">X offset of the region in the screen</param>
        /// <param name="srcY">Y offset of the region in the screen</param>
        /// <param name="regionWidth">Width of the region to capture</param>
        /// <param name="regionHeight">Height of the region to capture</param>
        /// <returns>True if successful, false if failed</returns>
        public unsafe bool CaptureRegionToBuffer(IntPtr bufferPtr, int bufferSize, int srcX, int srcY, int regionWidth, int regionHeight)
        {
            // Same entry checks as the full-frame copy: rebuild a missing duplication, then give
            // up if the object is disposed or the pointer is zero.
            if (!m_disposed && m_outputDuplication == null) ReinitializeDuplication();
            if (m_disposed || m_outputDuplication == null || m_context == null || bufferPtr == IntPtr.Zero)
                return false;

            // Clamp negative offsets to 0 and adjust width/height accordingly
            // This handles cases where letterboxing causes negative source coordinates
            if (srcX < 0)
            {
                // A negative offset shrinks the region by the overhang. Example: srcX = -40 with
                // width 1920 becomes srcX = 0 with width 1880.
                regionWidth += srcX; // Reduce width by the negative amount
                srcX = 0;
            }
            if (srcY < 0)
            {
                regionHeight += srcY; // Reduce height by the negative amount
                srcY = 0;
            }

            // Clamp region to screen bounds
            if (srcX + regionWidth > m_sourceWidth)
                regionWidth = m_sourceWidth - srcX;
            // The far edges are clamped after the offsets, so both sides are trimmed. Example on a
            // 1920-wide screen: srcX = 100 with width 1920 becomes width 1820.
            if (srcY + regionHeight > m_sourceHeight)
                regionHeight = m_sourceHeight - srcY;

            // Ensure we still have a valid region
            if (regionWidth <= 0 || regionHeight <= 0)
                return false;

            // The buffer is checked against the trimmed region, tightly packed at regionWidth * 4
            // bytes per row.
            int requiredSize = regionWidth * regionHeight * 4;
            if (bufferSize < requiredSize)
                return false;

            // Create or recreate region staging texture if needed
            if (m_regionStagingTexture == null ||
                m_regionStagingWidth < regionWidth ||
                m_regionStagingHeight < regionHeight)
            {
                // The staging texture only grows and is reused while it is large enough. Smaller
                // regions use its top-left corner.
                m_regionStagingTexture?.Dispose();

                // Each dimension keeps the larger of the old and new sizes. Example: a 800x600
                // texture and a 1000x400 request give a 1000x600 texture.
                int stagingWidth = Math.Max(regionWidth, m_regionStagingWidth);
                int stagingHeight = Math.Max(regionHeight, m_regionStagingHeight);

                // Staging usage with CPU read access and no bind flags is what lets this texture
                // be mapped for reading. The BGRA format matches the desktop copy.
                var stagingDesc = new Texture2DDescription
                {
                    Width = stagingWidth,
                    Height = stagingHeight,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm,
                    SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                    Usage = SharpDX.Direct3D11.ResourceUsage.Staging,
                    BindFlags = SharpDX.Direct3D11.BindFlags.None,
                    CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags.Read,
                    OptionFlags = SharpDX.Direct3D11.ResourceOptionFlags.None
                };

                m_regionStagingTexture = new Texture2D(m_device, stagingDesc);
                m_regionStagingWidth = stagingWidth;
                m_regionStagingHeight = stagingHeight;
            }

            // From here on, the acquire, release and error handling follow the same pattern as
            // CaptureToBuffer.
            SharpDX.DXGI.Resource screenResource = null;
            try
            {
                var result = m_outputDuplication.TryAcquireNextFrame(
                    0,
                    out var frameInfo,
                    out screenResource);

                if (result.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code)
                    ReinitializeDuplication();
                if (result.Failure || screenResource == null)
                    return false;

                // As in the full-frame copy, the frame is counted right after it is acquired.
                m_cpuCaptureCount++;

                using (var screenTexture = screenResource.QueryInterface<Texture2D>())
                {
                    // Use GPU CopySubresourceRegion to copy only the needed region
                    var srcBox = new ResourceRegion(
                        srcX, srcY, 0,
                        srcX + regionWidth, srcY + regionHeight, 1);

                    // The box has exclusive right and bottom edges and a depth of 0 to 1. It is
                    // copied to (0,0,0) of the staging texture, so only the region crosses to the
                    // staging copy.
                    m_context.CopySubresourceRegion(
                        screenTexture, 0, srcBox,
                        m_regionStagingTexture, 0, 0, 0, 0);
                }

                // RowPitch describes the whole staging width, which may be wider than the region.
                // The padded case is then common even when the driver adds no alignment.
                var mapped = m_context.MapSubresource(
                    m_regionStagingTexture,
                    0,
                    MapMode.Read,
                    SharpDX.Direct3D11.MapFlags.None);

                try
                {
                    byte* dst = (byte*)bufferPtr;
                    byte* src = (byte*)mapped.DataPointer;
                    int destPitch = regionWidth * 4;
                    int srcPitch = mapped.RowPitch;

                    // Equal pitches mean the staging texture is exactly the region's width, so one
                    // block copy covers every row.
                    if (srcPitch == destPitch)
                    {
                        // No padding, direct copy
                        int totalBytes = regionWidth * regionHeight * 4;
                        System.Buffer.MemoryCopy(src, dst, totalBytes, totalBytes);
                    }
                    else
                    {
                        // Copy row by row to handle padding
                        IntPtr srcPtr = (IntPtr)src;
                        IntPtr dstPtr = (IntPtr)dst;
                        // Each row reads regionWidth * 4 bytes from the start of a staging row.
                        // Columns beyond the region in a wider texture are skipped.
                        Parallel.For(0, regionHeight, y =>
                        {
                            byte* srcRow = (byte*)srcPtr + y * srcPitch;
                            byte* dstRow = (byte*)dstPtr + y * destPitch;
                            System.Buffer.MemoryCopy(srcRow, dstRow, destPitch, destPitch);
                        });
                    }

                    return true;
                }
                finally
                {
                    // Always unmapped so the reused region texture is free for the next map.
                    m_context.UnmapSubresource(m_regionStagingTexture, 0);
                }
            }
            catch (SharpDXException ex) when (ex.ResultCode.Code == SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code)
            {
                return false;
            }
            catch (SharpDXException ex) when (ex.ResultCode.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code)
            {
                ReinitializeDuplication();
                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                screenResource?.Dispose();
                try { m_outputDuplication?.ReleaseFrame(); } catch { }
            }
        }

        /// <summary>
        /// Captures directly to VideoFrame
        /// This avoids duplicate buffer copies by writing directly to DeckLink's frame buffer
        /// </summary>
        public unsafe bool CaptureDirectToFrame(IDeckLinkVideoFrame destFrame)
        {
            // The duplication is rebuilt before the GPU/CPU choice, so both paths see a live
            // duplication when one can be created.
            if (!m_disposed && m_outputDuplication == null) ReinitializeDuplication();
            if (m_disposed || m_outputDuplication == null || m_context == null || destFrame == null)
                return false;

            // Use GPU path if available
            if (m_useGpuAcceleration && m_gpuAccelAvailable)
            {
                // A GPU failure returns false for this frame instead of falling through to the CPU
                // path. Only successes are counted and the first one is logged.
                bool gpuSuccess = CaptureDirectToFrameGPU(destFrame);
                if (gpuSuccess)
                {
                    m_gpuCaptureCount++;
                    if (!m_gpuFirstCaptureLogged)
                    {
                        m_gpuFirstCaptureLogged = true;
                        Debug.LogEvent("GPU acceleration: First frame captured successfully via GPU path");
                    }
                }
                return gpuSuccess;
            }

            // CPU path
            if (m_cpuCaptureCount == 0 && !m_gpuFirstCaptureLogged)
            {
                // This message repeats on each call until a CPU frame is counted, because the
                // counter only rises after a frame is fully written.
                Debug.LogEvent("Screen capture: Using CPU path");
            }
            // The output size comes from the destination frame, not the configured output fields.
            // It decides between the direct copy and the scaling branch.
            int destWidth = destFrame.GetWidth();
            int destHeight = destFrame.GetHeight();
            int destRowBytes = destFrame.GetRowBytes();
            SharpDX.DXGI.Resource screenResource = null;

            try
            {
                var result = m_outputDuplication.TryAcquireNextFrame(
                    0,
                    out var frameInfo,
                    out screenResource);

                if (result.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code)
                    ReinitializeDuplication();
                if (result.Failure || screenResource == null)
                    return false;

                using (var screenTexture = screenResource.QueryInterface<Texture2D>())
                {
                    m_context.CopyResource(screenTexture, m_stagingTexture);
                }

                // The same staging texture as the full-frame copy is mapped, so the scaling loops
                // below read the whole desktop at m_sourceWidth x m_sourceHeight.
                var mapped = m_context.MapSubresource(
                    m_stagingTexture,
                    0,
                    MapMode.Read,
                    SharpDX.Direct3D11.MapFlags.None);

                try
                {
                    // The destination pointer is valid only inside this using block, so all writes
                    // and cursor drawing happen within it.
                    using (var videoBuffer = new SignalGenerator.BufferAccess(destFrame))
                    {
                        IntPtr destPtr = videoBuffer.FrameBytePtr;
                        // An early return here skips the counter increment. The unmap in the outer
                        // finally still runs.
                        if (destPtr == IntPtr.Zero)
                            return false;

                        byte* srcBase = (byte*)mapped.DataPointer;
                        byte* dstBase = (byte*)destPtr;
                        // Source rows advance by the mapped RowPitch and destination rows by the
                        // frame's row bytes. The two are kept apart because either may include
                        // padding.
                        int srcPitch = mapped.RowPitch;
                        int srcWidth = m_sourceWidth;
                        int srcHeight = m_sourceHeight;

                        // Same size - optimized direct copy with BGRA→ARGB conversion
                        // Both source (BGRA from DXGI) and destination are 4 bytes per pixel
                        // Conversion: read as UInt32, reverse the byte order, force alpha to 255
                        if (srcWidth == destWidth && srcHeight == destHeight)
                        {
                            // Rows are independent, so they are split across threads. Every writer
                            // touches only its own destination row.
                            Parallel.For(0, destHeight, y =>
                            {
                                uint* srcRow = (uint*)(srcBase + y * srcPitch);
                                uint* dstRow = (uint*)(dstBase + y * destRowBytes);

                                // Process 8 pixels at a time for better vectorization
                                int x = 0;
                                // The unrolled loop runs only while all eight pixels fit. Example
                                // for width 1366: simdEnd = 1359, the last block starts at 1352,
                                // and pixels 1360 to 1365 fall to the scalar tail. Widths under 8
                                // use only the tail.
                                int simdEnd = destWidth - 7;
                                for (; x < simdEnd; x += 8)
                                {
                                    uint* s = srcRow + x;
                                    uint* d = dstRow + x;

                                    // BGRA (DXGI) → ARGB (DeckLink)
                                    // Read as UInt32: [B, G, R, A] in little-endian memory order
                                    // Written memory order: [0xFF, R, G, B]
                                    uint p0 = s[0], p1 = s[1], p2 = s[2], p3 = s[3];
                                    uint p4 = s[4], p5 = s[5], p6 = s[6], p7 = s[7];

                                    // Worked pixel: source bytes B=10 G=20 R=30 A=80 read as
                                    // 0x80302010 and become 0x102030FF, stored as bytes FF 30 20
                                    // 10. Source alpha is dropped and replaced with 0xFF.
                                    d[0] = 0x000000FF | ((p0 & 0x00FF0000) >> 8) | (p0 & 0x0000FF00) << 8 | (p0 & 0x000000FF) << 24;
                                    d[1] = 0x000000FF | ((p1 & 0x00FF0000) >> 8) | (p1 & 0x0000FF00) << 8 | (p1 & 0x000000FF) << 24;
                                    d[2] = 0x000000FF | ((p2 & 0x00FF0000) >> 8) | (p2 & 0x0000FF00) << 8 | (p2 & 0x000000FF) << 24;
                                    d[3] = 0x000000FF | ((p3 & 0x00FF0000) >> 8) | (p3 & 0x0000FF00) << 8 | (p3 & 0x000000FF) << 24;
                                    d[4] = 0x000000FF | ((p4 & 0x00FF0000) >> 8) | (p4 & 0x0000FF00) << 8 | (p4 & 0x000000FF) << 24;
                                    d[5] = 0x000000FF | ((p5 & 0x00FF0000) >> 8) | (p5 & 0x0000FF00) << 8 | (p5 & 0x000000FF) << 24;
                                    d[6] = 0x000000FF | ((p6 & 0x00FF0000) >> 8) | (p6 & 0x0000FF00) << 8 | (p6 & 0x000000FF) << 24;
                                    d[7] = 0x000000FF | ((p7 & 0x00FF0000) >> 8) | (p7 & 0x0000FF00) << 8 | (p7 & 0x000000FF) << 24;
                                }

                                // Scalar tail
                                for (; x < destWidth; x++)
                                {
                                    // Same conversion as the unrolled block, one pixel at a time.
                                    uint p = srcRow[x];
                                    dstRow[x] = 0x000000FF | ((p & 0x00FF0000) >> 8) | (p & 0x0000FF00) << 8 | (p & 0x000000FF) << 24;
                                }
                            });

                            // Draw cursor if enabled (CPU path, no scaling)
                            if (m_captureCursor)
                            {
                                // The cursor goes on after conversion, so it overlays the ARGB
                                // image at unit scale.
                                DrawCursorOnBuffer(dstBase, destWidth, destHeight, destRowBytes, true, 1.0f, 1.0f);
                            }
                        }
                        else
                        {
                            // Scaling needed - apply selected scaling mode
                            float xRatio = (float)srcWidth / destWidth;
                            // The ratios are source pixels per destination pixel. Example: 1920 to
                            // 1280 gives 1.5, and upscaling gives a value below 1.
                            float yRatio = (float)srcHeight / destHeight;

                            // Any mode other than the three named cases uses the bilinear branch.
                            switch (m_scalingMode)
                            {
                                case ScalingMode.NearestNeighbor:
                                    Parallel.For(0, destHeight, y =>
                                    {
                                        // Centre sampling. Example with ratio 1.5: output rows 0,
                                        // 1 and 2 read source rows 0, 2 and 3. The clamp guards
                                        // the last row against float rounding.
                                        int srcY = (int)((y + 0.5f) * yRatio);
                                        srcY = Math.Min(srcY, srcHeight - 1);
                                        byte* srcRow = srcBase + srcY * srcPitch;
                                        byte* dstRow = dstBase + y * destRowBytes;

                                        for (int x = 0; x < destWidth; x++)
                                        {
                                            int srcX = (int)((x + 0.5f) * xRatio);
                                            srcX = Math.Min(srcX, srcWidth - 1);
                                            int srcIdx = srcX * 4;
                                            byte* p = dstRow + x * 4;
                                            // Bytes are written as A, R, G, B, the same memory
                                            // order the direct-copy path produces.
                                            p[0] = 255;
                                            p[1] = srcRow[srcIdx + 2]; // R
                                            p[2] = srcRow[srcIdx + 1]; // G
                                            p[3] = srcRow[srcIdx + 0]; // B
                                        }
                                    });
                                    break;

                                case ScalingMode.Bicubic:
                                    Parallel.For(0, destHeight, y =>
                                    {
                                        // Centre-aligned mapping: output x = 1 at ratio 1.5 gives
                                        // 1.75. When upscaling, the first pixel can map below
                                        // zero, for example -0.25 at ratio 0.5.
                                        float srcYf = (y + 0.5f) * yRatio - 0.5f;
                                        byte* dstRow = dstBase + y * destRowBytes;

                                        for (int x = 0; x < destWidth; x++)
                                        {
                                            float srcXf = (x + 0.5f) * xRatio - 0.5f;

                                            // Floor, not a cast, keeps negative positions correct.
                                            // -0.25 gives px = -1 and dx = 0.75, while a cast
                                            // would give 0.
                                            int px = (int)Math.Floor(srcXf);
                                            int py = (int)Math.Floor(srcYf);
                                            float dx = srcXf - px;
                                            float dy = srcYf - py;

                                            float r = 0, g = 0, b = 0;
                                            // A 4x4 neighbourhood from -1 to +2 around px, py.
                                            // Out-of-range taps are clamped to the edge pixel,
                                            // which repeats the border.
                                            for (int j = -1; j <= 2; j++)
                                            {
                                                int sy = Math.Max(0, Math.Min(py + j, srcHeight - 1));
                                                float wy = CubicWeight(j - dy);
                                                byte* srcRow = srcBase + sy * srcPitch;

                                                for (int i = -1; i <= 2; i++)
                                                {
                                                    int sx = Math.Max(0, Math.Min(px + i, srcWidth - 1));
                                                    float wx = CubicWeight(i - dx) * wy;
                                                    int srcIdx = sx * 4;

                                                    b += srcRow[srcIdx + 0] * wx;
                                                    g += srcRow[srcIdx + 1] * wx;
                                                    r += srcRow[srcIdx + 2] * wx;
                                                }
                                            }

                                            byte* p = dstRow + x * 4;
                                            p[0] = 255;
                                            // The weighted sums are not divided by a weight total
                                            // here. Clamping to 0..255 keeps any overshoot within
                                            // byte range.
                                            p[1] = (byte)Math.Max(0, Math.Min(255, r));
                                            p[2] = (byte)Math.Max(0, Math.Min(255, g));
                                            p[3] = (byte)Math.Max(0, Math.Min(255, b));
                                        }
                                    });
                                    break;

                                case ScalingMode.Lanczos:
                                    Parallel.For(0, destHeight, y =>
                                    {
                                        float srcYf = (y + 0.5f) * yRatio - 0.5f;
                                        byte* dstRow = dstBase + y * destRowBytes;

                                        for (int x = 0; x < destWidth; x++)
                                        {
                                            float srcXf = (x + 0.5f) * xRatio - 0.5f;

                                            int px = (int)Math.Floor(srcXf);
                                            int py = (int)Math.Floor(srcYf);
                                            float dx = srcXf - px;
                                            float dy = srcYf - py;

                                            float r = 0, g = 0, b = 0, weightSum = 0;
                                            // A 6x6 neighbourhood from -2 to +3 with a lobe count
                                            // of 3. As with the bicubic case, edge taps are
                                            // clamped to the border.
                                            for (int j = -2; j <= 3; j++)
                                            {
                                                int sy = Math.Max(0, Math.Min(py + j, srcHeight - 1));
                                                float wy = LanczosWeight(j - dy, 3);
                                                byte* srcRow = srcBase + sy * srcPitch;

                                                for (int i = -2; i <= 3; i++)
                                                {
                                                    int sx = Math.Max(0, Math.Min(px + i, srcWidth - 1));
                                                    float wx = LanczosWeight(i - dx, 3) * wy;
                                                    int srcIdx = sx * 4;

                                                    b += srcRow[srcIdx + 0] * wx;
                                                    g += srcRow[srcIdx + 1] * wx;
                                                    r += srcRow[srcIdx + 2] * wx;
                                                    weightSum += wx;
                                                }
                                            }

                                            // The sums are normalised by the total weight so the
                                            // kernel's weights need not add to 1. The guard avoids
                                            // dividing by zero.
                                            if (weightSum > 0)
                                            {
                                                r /= weightSum;
                                                g /= weightSum;
                                                b /= weightSum;
                                            }

                                            byte* p = dstRow + x * 4;
                                            p[0] = 255;
                                            p[1] = (byte)Math.Max(0, Math.Min(255, r));
                                            p[2] = (byte)Math.Max(0, Math.Min(255, g));
                                            p[3] = (byte)Math.Max(0, Math.Min(255, b));
                                        }
                                    });
                                    break;

                                default: // Bilinear
                                    Parallel.For(0, destHeight, y =>
                                    {
                                        // This branch is corner-aligned like
                                        // PrecomputeScalingTables, but computes its positions
                                        // inline per frame. y1 is clamped to the last row.
                                        float srcYf = y * yRatio;
                                        int srcYi = (int)srcYf;
                                        int srcYi2 = Math.Min(srcYi + 1, srcHeight - 1);
                                        float yLerp = srcYf - srcYi;
                                        float yLerpInv = 1.0f - yLerp;

                                        byte* srcRow0 = srcBase + srcYi * srcPitch;
                                        byte* srcRow1 = srcBase + srcYi2 * srcPitch;
                                        byte* dstRow = dstBase + y * destRowBytes;

                                        for (int x = 0; x < destWidth; x++)
                                        {
                                            // Example at ratio 1.5: x = 3 gives 4.5, so source
                                            // pixels 4 and 5 are blended with weight 0.5 each.
                                            float srcXf = x * xRatio;
                                            int srcXi = (int)srcXf;
                                            int srcXi2 = Math.Min(srcXi + 1, srcWidth - 1);
                                            float xLerp = srcXf - srcXi;
                                            float xLerpInv = 1.0f - xLerp;

                                            int idx00 = srcXi * 4;
                                            int idx10 = srcXi2 * 4;

                                            // Bilinear interpolation (BGRA source → ARGB destination)
                                            float w00 = xLerpInv * yLerpInv;
                                            float w10 = xLerp * yLerpInv;
                                            float w01 = xLerpInv * yLerp;
                                            float w11 = xLerp * yLerp;

                                            // The four weights add to 1, so each channel stays
                                            // within 0..255. The cast truncates instead of
                                            // rounding.
                                            byte b = (byte)(srcRow0[idx00+0] * w00 + srcRow0[idx10+0] * w10 + srcRow1[idx00+0] * w01 + srcRow1[idx10+0] * w11);
                                            byte g = (byte)(srcRow0[idx00+1] * w00 + srcRow0[idx10+1] * w10 + srcRow1[idx00+1] * w01 + srcRow1[idx10+1] * w11);
                                            byte r = (byte)(srcRow0[idx00+2] * w00 + srcRow0[idx10+2] * w10 + srcRow1[idx00+2] * w01 + srcRow1[idx10+2] * w11);

                                            byte* p = dstRow + x * 4;
                                            p[0] = 255;     // A
                                            p[1] = r;
                                            p[2] = g;
                                            p[3] = b;
                                        }
                                    });
                                    break;
                            }

                            // Draw cursor if enabled (CPU path with scaling)
                            if (m_captureCursor)
                            {
                                // Cursor scale factors are the inverse of the sampling ratios,
                                // destination over source. Example: 1280/1920 is about 0.667.
                                float scaleXCursor = (float)destWidth / srcWidth;
                                float scaleYCursor = (float)destHeight / srcHeight;
                                DrawCursorOnBuffer(dstBase, destWidth, destHeight, destRowBytes, true, scaleXCursor, scaleYCursor);
                            }
                        }
                    }

                    // Increment CPU capture counter
                    m_cpuCaptureCount++;

                    // The CPU counter, raised just above, is reached only after the frame is fully
                    // written inside the BufferAccess block.
                    return true;
                }
                finally
                {
                    // Unmapped on every path, including the early return on a null frame pointer.
                    m_context.UnmapSubresource(m_stagingTexture, 0);
                }
            }
            catch (SharpDXException ex) when (ex.ResultCode.Code == SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code)
            {
                // No new desktop frame: the DeckLink frame keeps its earlier contents and false is
                // returned.
                return false;
            }
            catch (SharpDXException ex) when (ex.ResultCode.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code)
            {
                // Same recovery as the other capture methods: rebuild the duplication and skip
                // this frame.
                ReinitializeDuplication();
                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                screenResource?.Dispose();
                // The frame is released on every exit so the next poll can acquire again. Release
                // errors are ignored.
                try { m_outputDuplication?.ReleaseFrame(); } catch { }
            }
        }
        #endregion
    }
}
