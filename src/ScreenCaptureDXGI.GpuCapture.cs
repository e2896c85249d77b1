/*
 * Moves desktop frames from Desktop Duplication through Direct3D 11 compute shaders and into
 * DeckLink video frames, or into a GPU texture for later use. The two single-screen paths follow
 * the same order: acquire a frame without waiting, wrap it in a shader resource view, bind the
 * shader for the current scaling mode, and dispatch it. They then copy the output to a
 * CPU-readable staging texture, map it, copy rows into the frame and optionally draw the cursor.
 * The multi-monitor path instead uploads CPU pixel buffers into per-monitor textures, computes a
 * centred layout and writes it to a constant buffer before dispatching. Every path shares one
 * device context, the mode-change logging flags and the capture counter, and each single-screen
 * path releases its acquired frame in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using DeckLinkAPI;
using D3DDevice = SharpDX.Direct3D11.Device;
using DXGIResource = SharpDX.DXGI.Resource;
using SDXGIAdapter = SharpDX.DXGI.Adapter;
using BufferAccess = ScreenLink.SignalGenerator.BufferAccess;

namespace ScreenLink
{
    /// <summary>
    /// DXGI Desktop Duplication API capture - Windows 8+ hardware-accelerated screen capture
    /// </summary>
    public partial class ScreenCaptureDXGI : IDisposable
    {
        /// <summary>
        /// GPU-accelerated capture and scale - all processing on GPU, no CPU pixel access
        /// Captures Desktop Duplication frame, scales with GPU shader, copies to destFrame
        /// </summary>
        private unsafe bool CaptureDirectToFrameGPU(IDeckLinkVideoFrame destFrame)
        {
            // A false result means nothing was written to destFrame, so the caller must not send
            // the frame as a fresh capture.
            if (!m_gpuAccelAvailable || m_csConvertScale == null)
                return false;

            // The destination frame's own size drives both the dispatch grid and the row copy, so
            // the GPU output and staging textures must already match it.
            int outputWidth = destFrame.GetWidth();
            int outputHeight = destFrame.GetHeight();
            int destRowBytes = destFrame.GetRowBytes();

            // These are declared outside the try so the finally block can dispose whichever of
            // them were created before a return or exception.
            DXGIResource screenResource = null;
            Texture2D sourceTexture = null;
            ShaderResourceView sourceSRV = null;

            try
            {
                // Acquire frame from Desktop Duplication (0ms timeout for non-blocking)
                var result = m_outputDuplication.TryAcquireNextFrame(0, out var frameInfo, out screenResource);
                // After access is lost the duplication is rebuilt, but this call still reports no
                // frame because the failed result falls through to the next check.
                if (result.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code)
                    ReinitializeDuplication();
                if (result.Failure || screenResource == null)
                {
                    // No new frame available - frame not captured
                    return false;
                }

                // Query the texture interface from the resource
                sourceTexture = screenResource.QueryInterface<Texture2D>();

                // Create shader resource view for the captured texture
                sourceSRV = new ShaderResourceView(m_device, sourceTexture);

                // Select compute shader based on scaling mode
                var samplerToUse = m_gpuSamplerState;
                ComputeShader shaderToUse;
                string shaderModeName;

                // Nearest-neighbour samples through the point sampler; the other shaders load
                // texels themselves or filter linearly.
                if (!m_needsScaling)
                {
                    // Passthrough: no scaling needed, use dedicated passthrough shader
                    // Avoids int/float conversion errors when source == destination
                    shaderToUse = m_csConvertPassthrough;
                    shaderModeName = "Passthrough";
                }
                else
                {
                    // Select scaling shader based on mode
                    switch (m_scalingMode)
                    {
                        case ScalingMode.NearestNeighbor:
                            shaderToUse = m_csConvertScalePoint;
                            shaderModeName = "NearestNeighbor";
                            samplerToUse = m_gpuPointSamplerState;
                            break;
                        case ScalingMode.Bicubic:
                            shaderToUse = m_csConvertScaleBicubic;
                            shaderModeName = "Bicubic";
                            break;
                        case ScalingMode.Lanczos:
                            shaderToUse = m_csConvertScaleLanczos;
                            shaderModeName = "Lanczos";
                            break;
                        default: // Bilinear
                            shaderToUse = m_csConvertScale;
                            shaderModeName = "Bilinear";
                            break;
                    }
                }

                // Log when mode changes
                bool currentPassthrough = !m_needsScaling;
                // Logs once per change. It logs when passthrough switches on or off, or, while
                // scaling, when the mode differs from the last logged one (for example Bilinear to
                // Lanczos). Passthrough logs only on its transition. These flags are shared with
                // the YUV path.
                if (currentPassthrough != m_lastLoggedPassthrough ||
                    (m_needsScaling && (m_lastLoggedScalingMode == null || m_lastLoggedScalingMode.Value != m_scalingMode)))
                {
                    m_lastLoggedPassthrough = currentPassthrough;
                    m_lastLoggedScalingMode = m_scalingMode;
                    Debug.LogEvent($"RGB capture using {shaderModeName} scaling");
                }

                // Set compute shader and resources
                m_context.ComputeShader.Set(shaderToUse);
                // Slot 0 of each binding type holds the constants, source view, output view and
                // sampler. The four scaling shaders and the passthrough shader are all bound
                // through these same slots.
                m_context.ComputeShader.SetConstantBuffer(0, m_gpuConstantBuffer);
                m_context.ComputeShader.SetShaderResource(0, sourceSRV);
                m_context.ComputeShader.SetUnorderedAccessView(0, m_gpuOutputUAV);
                m_context.ComputeShader.SetSampler(0, samplerToUse);

                // Dispatch compute shader (16x16 thread groups)
                int threadGroupsX = (outputWidth + 15) / 16;
                // Groups of 16x16 threads, rounded up. Example: 1920x1080 gives (1935/16)=120 by
                // (1095/16)=68 groups, that is 1920x1088 threads, so the last row of groups
                // reaches past the frame.
                int threadGroupsY = (outputHeight + 15) / 16;
                m_context.Dispatch(threadGroupsX, threadGroupsY, 1);

                // Copy GPU result directly to staging texture (no CPU texture read)
                m_context.CopyResource(m_gpuOutputTexture, m_gpuStagingTexture);
                // Flush submits the dispatch and copy now. The read map below waits on the staging
                // texture, so it returns this frame's pixels.
                m_context.Flush();

                // Map staging texture and copy to DeckLink frame
                var mappedResource = m_context.MapSubresource(m_gpuStagingTexture, 0, MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
                // The try/finally guarantees the staging texture is unmapped on every exit,
                // including the early return for a missing frame pointer and any exception from
                // copying or cursor drawing.
                try
                {
                    // BufferAccess gives a raw pointer to the DeckLink frame's bytes. The using
                    // block disposes it before the staging texture is unmapped.
                    using (var bufferAccess = new BufferAccess(destFrame))
                    {
                        IntPtr destFramePtr = bufferAccess.FrameBytePtr;
                        // Without a destination pointer the copy is skipped. The finally blocks
                        // still unmap, dispose and release the frame.
                        if (destFramePtr == IntPtr.Zero)
                            return false;

                        byte* srcPtr = (byte*)mappedResource.DataPointer.ToPointer();
                        byte* dstPtr = (byte*)destFramePtr.ToPointer();
                        int srcRowPitch = mappedResource.RowPitch;

                        // When both row strides agree, the whole image is one contiguous block.
                        // Example: 1920 pixels at 4 bytes is 7680 bytes a row, times 1080 rows,
                        // giving 8,294,400 bytes in one copy.
                        if (srcRowPitch == destRowBytes)
                        {
                            System.Buffer.MemoryCopy(srcPtr, dstPtr, outputHeight * destRowBytes, outputHeight * destRowBytes);
                        }
                        else
                        {
                            // Row pitches differ when the mapped texture pads its rows. Each row
                            // is then copied on its own, limited to the shorter of the two strides
                            // so neither buffer is overrun.
                            int copyBytesPerRow = Math.Min(srcRowPitch, destRowBytes);
                            for (int y = 0; y < outputHeight; y++)
                            {
                                // The third argument is the space available in the destination
                                // row, and the fourth is the number of bytes actually copied.
                                System.Buffer.MemoryCopy(srcPtr + y * srcRowPitch, dstPtr + y * destRowBytes, destRowBytes, copyBytesPerRow);
                            }
                        }

                        // Draw cursor if enabled
                        if (m_captureCursor)
                        {
                            // The cursor position is in source-desktop pixels, so it is scaled to
                            // the output. Example: a 2560-wide desktop into a 1920-wide frame
                            // gives scaleX 0.75.
                            float scaleX = (float)outputWidth / (float)m_sourceWidth;
                            float scaleY = (float)outputHeight / (float)m_sourceHeight;
                            DrawCursorOnBuffer(dstPtr, outputWidth, outputHeight, destRowBytes, isARGB: true, scaleX, scaleY);
                        }
                    }
                    // True is returned only after the full copy and optional cursor overlay. The
                    // finally blocks still run after this return.
                    return true;
                }
                finally
                {
                    // Unmapping is required before the staging texture can be the target of the
                    // next CopyResource.
                    m_context.UnmapSubresource(m_gpuStagingTexture, 0);
                }
            }
            catch (Exception ex)
            {
                // Any failure in acquiring, binding, mapping or copying is logged and turned into
                // a false result instead of propagating.
                Debug.LogError($"GPU capture failed: {ex.Message}");
                return false;
            }
            finally
            {
                // The view is disposed before the texture it was created on, then the resource it
                // was queried from. The frame is released after that.
                sourceSRV?.Dispose();
                sourceTexture?.Dispose();
                screenResource?.Dispose();
                // The frame is released even on the early-failure paths. Any exception from the
                // release is swallowed so cleanup never replaces the method's result.
                try { m_outputDuplication?.ReleaseFrame(); } catch { }
            }
        }

        /// <summary>
        /// GPU-accelerated capture and scale with YCbCr 4:2:2 (UYVY) output
        /// Captures Desktop Duplication frame, scales with GPU shader, converts to UYVY, copies to destFrame
        /// </summary>
        public unsafe bool CaptureDirectToYUVFrameGPU(IDeckLinkVideoFrame destFrame)
        {
            // Rebuilds the duplication first if an earlier reinitialization left none, unless the
            // object is disposed.
            if (!m_disposed && m_outputDuplication == null) ReinitializeDuplication();
            // Only the bilinear YUV shader is checked here. The other YUV shaders are chosen below
            // by mode.
            if (!m_gpuAccelAvailable || m_csConvertScaleYUV == null)
                return false;

            int outputWidth = destFrame.GetWidth();
            int outputHeight = destFrame.GetHeight();
            int destRowBytes = destFrame.GetRowBytes();

            DXGIResource screenResource = null;
            Texture2D sourceTexture = null;
            ShaderResourceView sourceSRV = null;

            try
            {
                // Acquire frame from Desktop Duplication (0ms timeout for non-blocking)
                var result = m_outputDuplication.TryAcquireNextFrame(0, out var frameInfo, out screenResource);
                // Same handling as the RGB path: a lost duplication is rebuilt, and this call
                // returns false with no frame.
                if (result.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code)
                    ReinitializeDuplication();
                if (result.Failure || screenResource == null)
                {
                    // No new frame available - frame not captured
                    return false;
                }

                // Query the texture interface from the resource
                sourceTexture = screenResource.QueryInterface<Texture2D>();

                // Create shader resource view for the captured texture
                sourceSRV = new ShaderResourceView(m_device, sourceTexture);

                // Select compute shader based on scaling mode
                var samplerToUse = m_gpuSamplerState;
                ComputeShader shaderToUse;
                string shaderModeName;

                // The shader choice mirrors the RGB path, but each shader writes the UYVY output
                // through the YUV output view.
                if (!m_needsScaling)
                {
                    // Passthrough: no scaling needed, use dedicated passthrough shader
                    // Avoids int/float conversion errors when source == destination
                    shaderToUse = m_csConvertPassthroughYUV;
                    shaderModeName = "Passthrough";
                }
                else
                {
                    // Select scaling shader based on mode
                    switch (m_scalingMode)
                    {
                        case ScalingMode.NearestNeighbor:
                            shaderToUse = m_csConvertScaleYUVPoint;
                            shaderModeName = "NearestNeighbor";
                            samplerToUse = m_gpuPointSamplerState;
                            break;
                        case ScalingMode.Bicubic:
                            shaderToUse = m_csConvertScaleYUVBicubic;
                            shaderModeName = "Bicubic";
                            break;
                        case ScalingMode.Lanczos:
                            shaderToUse = m_csConvertScaleYUVLanczos;
                            shaderModeName = "Lanczos";
                            break;
                        default: // Bilinear
                            shaderToUse = m_csConvertScaleYUV;
                            shaderModeName = "Bilinear";
                            break;
                    }
                }

                // Log when mode changes
                bool currentPassthrough = !m_needsScaling;
                // These logging flags are the same fields the RGB path updates, so each path's
                // mode-change check compares against whatever either path logged last.
                if (currentPassthrough != m_lastLoggedPassthrough ||
                    (m_needsScaling && (m_lastLoggedScalingMode == null || m_lastLoggedScalingMode.Value != m_scalingMode)))
                {
                    m_lastLoggedPassthrough = currentPassthrough;
                    m_lastLoggedScalingMode = m_scalingMode;
                    Debug.LogEvent($"YUV capture using {shaderModeName} scaling");
                }

                // Set compute shader and resources
                m_context.ComputeShader.Set(shaderToUse);
                m_context.ComputeShader.SetConstantBuffer(0, m_gpuConstantBuffer);
                m_context.ComputeShader.SetShaderResource(0, sourceSRV);
                // The YUV output view and the YUV staging texture below are separate from the RGB
                // ones, so the two paths do not overwrite each other's results.
                m_context.ComputeShader.SetUnorderedAccessView(0, m_gpuOutputUAVYUV);
                m_context.ComputeShader.SetSampler(0, samplerToUse);

                // Dispatch compute shader (16x16 thread groups)
                // Note: For YUV at half width, divide X by 2
                int threadGroupsX = (outputWidth / 2 + 15) / 16;
                int threadGroupsY = (outputHeight + 15) / 16;
                m_context.Dispatch(threadGroupsX, threadGroupsY, 1);

                // Copy GPU result directly to staging texture (no CPU texture read)
                m_context.CopyResource(m_gpuOutputTextureYUV, m_gpuStagingTextureYUV);
                m_context.Flush();

                // Map staging texture and copy to DeckLink frame
                var mappedResource = m_context.MapSubresource(m_gpuStagingTextureYUV, 0, MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
                try
                {
                    using (var bufferAccess = new BufferAccess(destFrame))
                    {
                        IntPtr destFramePtr = bufferAccess.FrameBytePtr;
                        if (destFramePtr == IntPtr.Zero)
                            return false;

                        byte* srcPtr = (byte*)mappedResource.DataPointer.ToPointer();
                        byte* dstPtr = (byte*)destFramePtr.ToPointer();
                        int srcRowPitch = mappedResource.RowPitch;

                        // Same stride rule as the RGB path. The destination here holds 2 bytes per
                        // pixel, for example 3840 bytes per row at 1920 wide.
                        if (srcRowPitch == destRowBytes)
                        {
                            System.Buffer.MemoryCopy(srcPtr, dstPtr, outputHeight * destRowBytes, outputHeight * destRowBytes);
                        }
                        else
                        {
                            // Rows are copied one by one when the mapped pitch includes padding.
                            int copyBytesPerRow = Math.Min(srcRowPitch, destRowBytes);
                            for (int y = 0; y < outputHeight; y++)
                            {
                                System.Buffer.MemoryCopy(srcPtr + y * srcRowPitch, dstPtr + y * destRowBytes, destRowBytes, copyBytesPerRow);
                            }
                        }

                        // Draw cursor if enabled (YUV/UYVY format)
                        if (m_captureCursor)
                        {
                            float scaleX = (float)outputWidth / (float)m_sourceWidth;
                            float scaleY = (float)outputHeight / (float)m_sourceHeight;
                            // The cursor is drawn directly into the packed UYVY bytes, using the
                            // same source-to-output scale as the RGB path.
                            DrawCursorOnUYVYBuffer(dstPtr, outputWidth, outputHeight, destRowBytes, scaleX, scaleY);
                        }
                    }

                    // The counter is also incremented by the raw-texture and multi-monitor paths,
                    // so it counts successful GPU frames of every kind.
                    m_gpuCaptureCount++;

                    // Log first successful GPU capture at INFO level
                    if (!m_gpuFirstYUVCaptureLogged)
                    {
                        // The flag is set before logging, so this message appears once per object
                        // lifetime.
                        m_gpuFirstYUVCaptureLogged = true;
                        Debug.LogEvent("GPU acceleration: First YUV frame captured successfully via GPU path");
                    }

                    return true;
                }
                finally
                {
                    // Unmapped on every exit, as in the RGB path.
                    m_context.UnmapSubresource(m_gpuStagingTextureYUV, 0);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"GPU YUV capture failed: {ex.Message}");
                return false;
            }
            finally
            {
                sourceSRV?.Dispose();
                sourceTexture?.Dispose();
                screenResource?.Dispose();
                // Release errors are swallowed here too, for the same reason as in the RGB path.
                try { m_outputDuplication?.ReleaseFrame(); } catch { }
            }
        }

        /// <summary>
        /// Capture frame from Desktop Duplication directly to GPU texture (zero-copy)
        /// </summary>
        public bool CaptureToGpuTexture()
        {
            // This path leaves the frame on the GPU. It copies the duplicated desktop into
            // m_gpuCapturedTexture for later GPU work, with no mapping or CPU copy.
            if (!m_disposed && m_outputDuplication == null) ReinitializeDuplication();
            // m_gpuCapturedTexture must already exist. CopyResource requires it to match the
            // desktop texture's size and format.
            if (!m_gpuAccelAvailable || m_gpuCapturedTexture == null)
                return false;

            DXGIResource screenResource = null;
            Texture2D sourceTexture = null;

            try
            {
                try
                {
                    // A zero timeout returns at once. An unchanged desktop gives a failed result
                    // rather than a frame.
                    var result = m_outputDuplication.TryAcquireNextFrame(0, out var frameInfo, out screenResource);
                    if (result.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code)
                        ReinitializeDuplication();
                    if (result.Failure || screenResource == null)
                    {
                        // No new frame available - frame not captured
                        return false;
                    }

                    sourceTexture = screenResource.QueryInterface<Texture2D>();
                    // The copy is queued on the context. The texture stays valid after the
                    // acquired frame is released in the finally block.
                    m_context.CopyResource(sourceTexture, m_gpuCapturedTexture);
                    // Counted as a success as soon as the copy is queued.
                    m_gpuCaptureCount++;
                    return true;
                }
                catch (SharpDXException ex) when (ex.ResultCode.Code == SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code)
                {
                    // A timeout surfacing as an exception is treated like an empty result: no
                    // frame, no log.
                    return false;
                }
                catch (SharpDXException ex) when (ex.ResultCode.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code)
                {
                    // A lost duplication is rebuilt so the next call can acquire again. This call
                    // reports no frame.
                    ReinitializeDuplication();
                    return false;
                }
                catch
                {
                    // Every other failure is swallowed silently and reported as no frame.
                    return false;
                }
            }
            finally
            {
                // Cleanup matches the other paths: the interfaces are disposed, then the frame is
                // released with errors ignored.
                sourceTexture?.Dispose();
                screenResource?.Dispose();
                try { m_outputDuplication?.ReleaseFrame(); } catch { }
            }
        }

        #region GPU Multi-Monitor Methods

        /// <summary>
        /// Calculates multi-monitor layout positions and scales using floating-point precision
        /// </summary>
        private void CalculateMultiMonitorLayoutGPU(
            int destWidth, int destHeight,
            int src1Width, int src1Height,
            int src2Width, int src2Height,
            int src3Width, int src3Height,
            int src4Width, int src4Height,
            int monitorCount, bool stacked,
            out int x1, out int y1, out int w1, out int h1,
            out int x2, out int y2, out int w2, out int h2,
            out int x3, out int y3, out int w3, out int h3,
            out int x4, out int y4, out int w4, out int h4)
        {
            // Calculate quadrant sizes
            if (!stacked || monitorCount <= 2)
            {
                // Horizontal: each monitor gets a full-height column
                int quadrantWidth = destWidth / monitorCount;

                // Each source is scaled by the smaller of its width and height ratios, so it fits
                // its column and keeps its aspect ratio. Example: 1920x1080 output, two monitors:
                // 960 wide columns; a 1920x1080 source gets min(0.5, 1.0)=0.5, so it becomes
                // 960x540.
                float scale1 = Math.Min((float)quadrantWidth / (float)src1Width, (float)destHeight / (float)src1Height);
                w1 = (int)(src1Width * scale1); h1 = (int)(src1Height * scale1);

                float scale2 = Math.Min((float)quadrantWidth / (float)src2Width, (float)destHeight / (float)src2Height);
                w2 = (int)(src2Width * scale2); h2 = (int)(src2Height * scale2);

                // Monitors 3 and 4 stay at size zero unless the count includes them and their
                // width is positive. A zero size leaves them out of the total width.
                w3 = 0; h3 = 0;
                if (monitorCount >= 3 && src3Width > 0)
                {
                    float scale3 = Math.Min((float)quadrantWidth / (float)src3Width, (float)destHeight / (float)src3Height);
                    w3 = (int)(src3Width * scale3); h3 = (int)(src3Height * scale3);
                }

                w4 = 0; h4 = 0;
                if (monitorCount >= 4 && src4Width > 0)
                {
                    float scale4 = Math.Min((float)quadrantWidth / (float)src4Width, (float)destHeight / (float)src4Height);
                    w4 = (int)(src4Width * scale4); h4 = (int)(src4Height * scale4);
                }

                // The scaled widths are laid side by side and the row is centred. In the
                // two-monitor example, the total is 1920 and startX is 0.
                int totalWidth = w1 + w2 + w3 + w4;
                int startX = (destWidth - totalWidth) / 2;
                // Each monitor is centred vertically on its own. In the example, y is (1080-540)/2
                // = 270.
                x1 = startX; y1 = (destHeight - h1) / 2;
                x2 = startX + w1; y2 = (destHeight - h2) / 2;
                // With fewer monitors, the unused slots get y 0. Their x is the end of the row,
                // and their size is zero.
                x3 = startX + w1 + w2; y3 = monitorCount >= 3 ? (destHeight - h3) / 2 : 0;
                x4 = startX + w1 + w2 + w3; y4 = monitorCount >= 4 ? (destHeight - h4) / 2 : 0;
            }
            else
            {
                // Stacked: 2x2 grid
                int halfWidth = destWidth / 2;
                // Each cell of the 2x2 grid is half the output in both directions. Example:
                // 1920x1080 gives 960x540 cells.
                int halfHeight = destHeight / 2;

                // Monitor 1: top-left
                float scale1 = Math.Min((float)halfWidth / (float)src1Width, (float)halfHeight / (float)src1Height);
                // Same fit-inside rule as the horizontal case, but against one grid cell. A
                // 1920x1080 source becomes 960x540.
                w1 = (int)(src1Width * scale1); h1 = (int)(src1Height * scale1);

                // Monitor 2: top-right
                float scale2 = Math.Min((float)halfWidth / (float)src2Width, (float)halfHeight / (float)src2Height);
                w2 = (int)(src2Width * scale2); h2 = (int)(src2Height * scale2);

                // Monitor 3: bottom row
                w3 = 0; h3 = 0;
                // Monitor 3 is only sized when the count reaches 3 and its width is positive.
                if (monitorCount >= 3 && src3Width > 0)
                {
                    float scale3 = Math.Min((float)halfWidth / (float)src3Width, (float)halfHeight / (float)src3Height);
                    w3 = (int)(src3Width * scale3); h3 = (int)(src3Height * scale3);
                }

                // Monitor 4: bottom-right when stacked
                w4 = 0; h4 = 0;
                if (monitorCount >= 4 && src4Width > 0)
                {
                    float scale4 = Math.Min((float)halfWidth / (float)src4Width, (float)halfHeight / (float)src4Height);
                    w4 = (int)(src4Width * scale4); h4 = (int)(src4Height * scale4);
                }

                // Calculate top row positions
                int topRowWidth = w1 + w2;
                // The top row is centred across the full width and each monitor is centred
                // vertically in the upper half. Four 960x540 tiles give x1 0, x2 960 and y 0.
                int topStartX = (destWidth - topRowWidth) / 2;
                x1 = topStartX; y1 = (halfHeight - h1) / 2;
                x2 = topStartX + w1; y2 = (halfHeight - h2) / 2;

                // Calculate bottom positions based on monitor count
                if (monitorCount == 3)
                {
                    // With three monitors, the third is centred alone in the bottom row. A
                    // 960-wide tile gets x (1920-960)/2 = 480 and y 540.
                    x3 = (destWidth - w3) / 2;
                    y3 = halfHeight + (halfHeight - h3) / 2;
                    x4 = 0; y4 = 0;
                }
                else if (monitorCount >= 4)
                {
                    // With four monitors, the bottom pair is centred as a row in the lower half,
                    // like the top pair.
                    int bottomRowWidth = w3 + w4;
                    int bottomStartX = (destWidth - bottomRowWidth) / 2;
                    x3 = bottomStartX; y3 = halfHeight + (halfHeight - h3) / 2;
                    x4 = bottomStartX + w3; y4 = halfHeight + (halfHeight - h4) / 2;
                }
                else
                {
                    // 2 monitors - no bottom row
                    x3 = 0; y3 = 0;
                    // Only two monitors reach this branch, so slots 3 and 4 get zero positions to
                    // match their zero sizes.
                    x4 = 0; y4 = 0;
                }
            }
        }

        /// <summary>
        /// Composites two to four CPU-side BGRA monitor buffers into one DeckLink frame on the GPU.
        /// It ensures textures exist, uploads the pixels, writes the layout to a constant buffer,
        /// dispatches the shader for the scaling mode, then reads back through a staging texture.
        /// It returns false without touching the frame when GPU resources are missing or any step
        /// throws.
        /// </summary>
        public unsafe bool CompositeMultiMonitorGPU(IDeckLinkVideoFrame destFrame, byte[] buffer1, int src1Width, int src1Height, byte[] buffer2, int src2Width, int src2Height, byte[] buffer3, int src3Width, int src3Height, byte[] buffer4, int src4Width, int src4Height, bool fillBlack)
        {
            // Unlike the single-screen paths, this path needs no duplication. It only needs the
            // device, the context and GPU support.
            if (!m_gpuAccelAvailable || m_device == null || m_context == null)
            {
                return false;
            }

            // The destination frame's size sets the output texture size and the layout bounds.
            int destWidth = destFrame.GetWidth();
            int destHeight = destFrame.GetHeight();
            int destRowBytes = destFrame.GetRowBytes();

            // Determine monitor count from non-null buffers
            int monitorCount = 2;
            // The count comes from which optional buffers are non-null. A non-null buffer4 alone
            // makes the count 4.
            if (buffer3 != null) monitorCount = 3;
            if (buffer4 != null) monitorCount = 4;

            try
            {
                // Initialize multi-monitor shader if needed
                if (m_csMultiMonitorComposite == null)
                {
                    // The composite shaders are created lazily on the first composite call.
                    InitializeMultiMonitorShader();
                }

                // Runs before the uploads, so each texture already matches its monitor's current
                // size, or is absent for a zero size.
                EnsureMultiMonitorTextures(src1Width, src1Height, src2Width, src2Height, src3Width, src3Height, src4Width, src4Height);

                // Create output texture if needed
                if (m_gpuOutputTexture_MM == null || m_gpuOutputTexture_MM.Description.Width != destWidth || m_gpuOutputTexture_MM.Description.Height != destHeight)
                {
                    // The output view, output texture and staging texture are disposed and rebuilt
                    // together, so all three always share the destination size.
                    m_gpuOutputUAV_MM?.Dispose();
                    m_gpuOutputTexture_MM?.Dispose();
                    m_gpuStagingTexture_MM?.Dispose();

                    // One 32-bit unsigned value per output pixel, written by the shader through an
                    // unordered access view. This makes each row 4 bytes per pixel for the copy
                    // below.
                    var outputDesc = new Texture2DDescription
                    {
                        Width = destWidth,
                        Height = destHeight,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = SharpDX.DXGI.Format.R32_UInt,
                        SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                        Usage = ResourceUsage.Default,
                        BindFlags = BindFlags.UnorderedAccess,
                        CpuAccessFlags = CpuAccessFlags.None,
                        OptionFlags = ResourceOptionFlags.None
                    };

                    // The view must be created after the texture it targets.
                    m_gpuOutputTexture_MM = new Texture2D(m_device, outputDesc);
                    m_gpuOutputUAV_MM = new UnorderedAccessView(m_device, m_gpuOutputTexture_MM);

                    var stagingDesc = new Texture2DDescription
                    {
                        Width = destWidth,
                        Height = destHeight,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = SharpDX.DXGI.Format.R32_UInt,
                        SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                        Usage = ResourceUsage.Staging,
                        BindFlags = BindFlags.None,
                        CpuAccessFlags = CpuAccessFlags.Read,
                        OptionFlags = ResourceOptionFlags.None
                    };
                    // The staging copy has CPU read access and no bind flags, so it can be mapped
                    // but not bound to a shader.
                    m_gpuStagingTexture_MM = new Texture2D(m_device, stagingDesc);
                }

                // Upload buffers to GPU textures
                UploadBufferToTexture(buffer1, m_gpuMonitor1Texture, src1Width, src1Height);
                // Monitors 1 and 2 are uploaded unconditionally and need valid textures. Each
                // buffer must hold width*4*height bytes.
                UploadBufferToTexture(buffer2, m_gpuMonitor2Texture, src2Width, src2Height);

                // Upload monitor 3 if present
                if (buffer3 != null && m_gpuMonitor3Texture != null)
                {
                    // Upload is skipped when monitor 3's texture is absent because its size was
                    // zero. Its shader slot is then bound empty.
                    UploadBufferToTexture(buffer3, m_gpuMonitor3Texture, src3Width, src3Height);
                }

                // Upload monitor 4 if present
                if (buffer4 != null && m_gpuMonitor4Texture != null)
                {
                    UploadBufferToTexture(buffer4, m_gpuMonitor4Texture, src4Width, src4Height);
                }

                // Calculate layout
                CalculateMultiMonitorLayoutGPU(destWidth, destHeight, src1Width, src1Height, src2Width, src2Height, src3Width, src3Height, src4Width, src4Height,
                    monitorCount, StackedLayout, out int x1, out int y1, out int w1, out int h1,
                    out int x2, out int y2, out int w2, out int h2,
                    out int x3, out int y3, out int w3, out int h3,
                    out int x4, out int y4, out int w4, out int h4);

                // Update constant buffer with layout data
                var constants = new MultiMonitorConstants
                {
                    destWidth = (uint)destWidth,
                    destHeight = (uint)destHeight,
                    monitorCount = (uint)monitorCount,
                    src1Width = (uint)src1Width, src1Height = (uint)src1Height,
                    dst1X = (uint)x1, dst1Y = (uint)y1, dst1Width = (uint)w1, dst1Height = (uint)h1,
                    src2Width = (uint)src2Width, src2Height = (uint)src2Height,
                    dst2X = (uint)x2, dst2Y = (uint)y2, dst2Width = (uint)w2, dst2Height = (uint)h2,
                    src3Width = (uint)src3Width, src3Height = (uint)src3Height,
                    dst3X = (uint)x3, dst3Y = (uint)y3, dst3Width = (uint)w3, dst3Height = (uint)h3,
                    src4Width = (uint)src4Width, src4Height = (uint)src4Height,
                    dst4X = (uint)x4, dst4Y = (uint)y4, dst4Width = (uint)w4, dst4Height = (uint)h4
                };

                // WriteDiscard gives fresh buffer memory, so the whole constants struct must be
                // written each call.
                var mappedMC = m_context.MapSubresource(m_gpuMultiMonitorConstantBuffer, 0, MapMode.WriteDiscard, SharpDX.Direct3D11.MapFlags.None);
                // Copies the struct exactly as laid out in memory. Its field order must match what
                // the shader reads from the constant buffer.
                Utilities.Write(mappedMC.DataPointer, ref constants);
                // The buffer has to be unmapped before the dispatch can use it.
                m_context.UnmapSubresource(m_gpuMultiMonitorConstantBuffer, 0);

                // Select shader based on scaling mode
                ComputeShader shaderToUse;
                // Bicubic and Lanczos each have their own shader. Any other mode,
                // nearest-neighbour included, uses the default composite shader, with the linear
                // sampler bound below.
                switch (m_multiMonitorScalingMode)
                {
                    case ScalingMode.Bicubic:
                        shaderToUse = m_csMultiMonitorCompositeBicubic;
                        break;
                    case ScalingMode.Lanczos:
                        shaderToUse = m_csMultiMonitorCompositeLanczos;
                        break;
                    default:
                        shaderToUse = m_csMultiMonitorComposite;
                        break;
                }

                // Set compute shader and resources
                m_context.ComputeShader.Set(shaderToUse);
                m_context.ComputeShader.SetConstantBuffer(0, m_gpuMultiMonitorConstantBuffer);
                // Source slots 0 to 3 hold monitors 1 to 4 in order. An absent monitor's view is
                // null, so its slot is bound empty.
                m_context.ComputeShader.SetShaderResource(0, m_gpuMonitor1SRV);
                m_context.ComputeShader.SetShaderResource(1, m_gpuMonitor2SRV);
                m_context.ComputeShader.SetShaderResource(2, m_gpuMonitor3SRV);
                m_context.ComputeShader.SetShaderResource(3, m_gpuMonitor4SRV);
                m_context.ComputeShader.SetUnorderedAccessView(0, m_gpuOutputUAV_MM);
                // The same sampler is bound in every multi-monitor mode.
                m_context.ComputeShader.SetSampler(0, m_gpuSamplerState);

                // Dispatch compute shader
                int threadGroupsX = (destWidth + 15) / 16;
                // The grid covers the full output, rounded up to 16x16 groups, so the background
                // outside the monitor rectangles is also written by the shader.
                int threadGroupsY = (destHeight + 15) / 16;
                m_context.Dispatch(threadGroupsX, threadGroupsY, 1);

                // Copy result to staging and map
                m_context.CopyResource(m_gpuOutputTexture_MM, m_gpuStagingTexture_MM);
                // Submits the dispatch and copy before the blocking read map.
                m_context.Flush();

                // The read map waits for the queued copy, so the rows hold this composite.
                var mappedResult = m_context.MapSubresource(m_gpuStagingTexture_MM, 0, MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
                try
                {
                    using (var bufferAccess = new BufferAccess(destFrame))
                    {
                        IntPtr destFramePtr = bufferAccess.FrameBytePtr;
                        // A missing frame pointer aborts the copy. The finally block still unmaps.
                        if (destFramePtr == IntPtr.Zero)
                            return false;

                        // Copy to destination frame (optimized memcpy)
                        byte* srcPtr = (byte*)mappedResult.DataPointer.ToPointer();
                        byte* dstPtr = (byte*)destFramePtr.ToPointer();
                        int srcRowPitch = mappedResult.RowPitch;

                        // The stride rule matches the single-screen paths: one block copy when
                        // pitches agree, otherwise row by row at the shorter stride.
                        if (srcRowPitch == destRowBytes)
                        {
                            System.Buffer.MemoryCopy(srcPtr, dstPtr, destHeight * destRowBytes, destHeight * destRowBytes);
                        }
                        else
                        {
                            int copyBytesPerRow = Math.Min(srcRowPitch, destRowBytes);
                            for (int y = 0; y < destHeight; y++)
                            {
                                System.Buffer.MemoryCopy(srcPtr + y * srcRowPitch, dstPtr + y * destRowBytes, destRowBytes, copyBytesPerRow);
                            }
                        }
                    }

                    // Shares the single-screen paths' counter of successful GPU frames.
                    m_gpuCaptureCount++;

                    // Log first successful GPU multi-monitor composite at INFO level
                    if (!m_gpuFirstMultiMonitorLogged)
                    {
                        // The first success is logged once, with the monitor count from that call.
                        Debug.LogEvent($"GPU acceleration: First multi-monitor frame composited via GPU ({monitorCount} monitors)");
                        m_gpuFirstMultiMonitorLogged = true;
                    }

                    return true;
                }
                finally
                {
                    // Unmapped on every exit so the staging texture can receive the next copy.
                    m_context.UnmapSubresource(m_gpuStagingTexture_MM, 0);
                }
            }
            catch (Exception ex)
            {
                // Failures in shader creation, texture creation, upload, mapping or copying are
                // all reported as false.
                Debug.LogError($"GPU multi-monitor composite failed: {ex.Message}");
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Keeps one B8G8R8A8 source texture and view per monitor at its current size. An absent
        /// monitor (size 0) has neither, so its slot is bound empty.
        /// </summary>
        private void EnsureMultiMonitorTextures(int src1Width, int src1Height, int src2Width, int src2Height, int src3Width, int src3Height, int src4Width, int src4Height)
        {
            // Each slot is checked on its own, so resizing one monitor rebuilds only that
            // monitor's texture and view.
            EnsureMonitorTexture(ref m_gpuMonitor1Texture, ref m_gpuMonitor1SRV, src1Width, src1Height);
            EnsureMonitorTexture(ref m_gpuMonitor2Texture, ref m_gpuMonitor2SRV, src2Width, src2Height);
            EnsureMonitorTexture(ref m_gpuMonitor3Texture, ref m_gpuMonitor3SRV, src3Width, src3Height);
            EnsureMonitorTexture(ref m_gpuMonitor4Texture, ref m_gpuMonitor4SRV, src4Width, src4Height);
        }

        /// <summary>
        /// The ref parameters let this method replace or clear the caller's fields directly.
        /// </summary>
        private void EnsureMonitorTexture(ref Texture2D texture, ref ShaderResourceView srv, int width, int height)
        {
            // A texture of the same size is reused, so steady-state frames allocate nothing.
            if (texture != null && texture.Description.Width == width && texture.Description.Height == height)
                return;

            // The view is disposed before the texture it was created on. Both fields are set to
            // null so a later size-zero call leaves nothing disposed still referenced.
            srv?.Dispose();
            srv = null;
            texture?.Dispose();
            texture = null;
            // A zero or negative size leaves both fields null, which is how an absent monitor is
            // represented.
            if (width <= 0 || height <= 0)
                return;

            // Default usage with a shader-resource binding: the GPU reads it through the view, and
            // the CPU fills it through UpdateSubresource.
            texture = new Texture2D(m_device, new Texture2DDescription
            {
                Width = width,
                Height = height,
                MipLevels = 1,
                ArraySize = 1,
                Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None
            });
            // The view is created after the texture succeeds. If the texture call throws, both
            // fields stay null.
            srv = new ShaderResourceView(m_device, texture);
        }

        /// <summary>
        /// Copies a tightly packed BGRA buffer (width * 4 bytes a row) into a source texture.
        /// </summary>
        private void UploadBufferToTexture(byte[] buffer, Texture2D texture, int width, int height)
        {
            // The row pitch is width*4, and the third argument is the whole-image size. Example:
            // 1920x1080 gives 7680 bytes a row and 8,294,400 bytes total.
            m_context.UpdateSubresource(buffer, texture, 0, width * 4, width * 4 * height);
        }
    }
}
