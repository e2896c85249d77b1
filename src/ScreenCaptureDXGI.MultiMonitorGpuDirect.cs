/*
 * Composites two to four screen captures, given as Direct3D 11 shader resource views, into one
 * DeckLink video frame on the GPU, then copies the result into the frame's buffer. Both public
 * methods follow the same order. They check GPU state, lazily build the compute shaders, and
 * create or recreate an output texture with its unordered access view and a CPU-readable staging
 * twin sized to the frame. They then compute each monitor's placement, upload it as constants,
 * dispatch the shader chosen by the scaling mode, copy to staging, map it and copy rows into the
 * frame. The first method writes one 32-bit value per output pixel and the YUV method writes one
 * per two pixels. They share the device, context, constant buffer, sampler, capture counter and
 * scaling mode with the rest of the partial class, but each keeps its own textures and first-use
 * log flag.
 */
using System;
using System.Collections.Concurrent;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using DeckLinkAPI;
using D3D11 = SharpDX.Direct3D11;
using DXGIFormat = SharpDX.DXGI.Format;
using D3D11Device = SharpDX.Direct3D11.Device;
using D3D11Resource = SharpDX.Direct3D11.Resource;
using D3D11Usage = SharpDX.Direct3D11.ResourceUsage;

namespace ScreenLink
{
    /// <summary>
    /// Version 1.82b: Multi-monitor GPU direct rendering for recording
    /// Direct GPU rendering with no CPU round-trip for multi-monitor recording
    /// </summary>
    public partial class ScreenCaptureDXGI
    {
        /// <summary>
        /// GPUDIRECT: Render multi-monitor composite directly to DeckLink output buffer
        /// No CPU round-trip - renders directly from GPU memory to recording buffer
        /// </summary>
        public unsafe bool CompositeMultiMonitorGPUDirect(
            IDeckLinkVideoFrame destFrame,
            ShaderResourceView srv1, int src1Width, int src1Height,
            ShaderResourceView srv2, int src2Width, int src2Height,
            ShaderResourceView srv3, int src3Width, int src3Height,
            ShaderResourceView srv4, int src4Width, int src4Height)
        {
            // Returns false without touching the frame when GPU acceleration is off or the device
            // or context is missing, so no Direct3D call below runs on a null object.
            if (!m_gpuAccelAvailable || m_device == null || m_context == null)
                return false;

            // At least two sources are required; srv3 and srv4 are optional and may be null.
            if (srv1 == null || srv2 == null)
                return false;

            // Get output dimensions
            int destWidth = destFrame.GetWidth();
            // destFrame must be non-null, and these size calls run before the try block, so an
            // exception from them reaches the caller instead of becoming a false return.
            int destHeight = destFrame.GetHeight();
            // destRowBytes is the frame's stride in bytes and decides between the single-copy and
            // per-row readback below.
            int destRowBytes = destFrame.GetRowBytes();

            // Calculate monitor count
            int monitorCount = 2;  // Minimum 2 for multi-monitor
            // The count follows the optional slots: a non-null srv3 gives 3 and a non-null srv4
            // gives 4, and the value feeds both the layout calculation and the shader constants.
            if (srv3 != null) monitorCount = 3;
            if (srv4 != null) monitorCount = 4;

            // Every GPU call below is inside this try, so any exception is logged and turned into
            // a false return.
            try
            {
                // LAZY INITIALIZE: Shader (on first use)
                if (m_csMultiMonitorComposite == null)
                {
                    // Initialize multi-monitor shader (first multi-monitor use)
                    InitializeMultiMonitorShader();
                }

                // Create or recreate output texture if dimensions changed
                if (m_gpuOutputTexture_MM == null || 
                    m_gpuOutputTexture_MM.Description.Width != destWidth ||
                    m_gpuOutputTexture_MM.Description.Height != destHeight)
                {
                    // The view is released before its texture, and the staging texture is released
                    // too because CopyResource needs source and destination of identical size and
                    // format.
                    m_gpuOutputUAV_MM?.Dispose();
                    m_gpuOutputTexture_MM?.Dispose();
                    m_gpuStagingTexture_MM?.Dispose();

                    // The compute shader writes this texture through the UAV. R32_UInt holds one
                    // 32-bit value per pixel, so a 1920-pixel row is 7680 bytes. Default usage
                    // keeps it GPU-only, which is why a separate staging texture is needed for
                    // readback.
                    m_gpuOutputTexture_MM = new D3D11.Texture2D(m_device, new D3D11.Texture2DDescription
                    {
                        Width = destWidth,
                        Height = destHeight,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = DXGIFormat.R32_UInt,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = D3D11Usage.Default,
                        BindFlags = D3D11.BindFlags.UnorderedAccess,
                        CpuAccessFlags = D3D11.CpuAccessFlags.None,
                        OptionFlags = D3D11.ResourceOptionFlags.None
                    });

                    // The view refers to this specific texture, so it is rebuilt whenever the
                    // texture is; it is bound to compute slot u0 below.
                    m_gpuOutputUAV_MM = new D3D11.UnorderedAccessView(m_device, m_gpuOutputTexture_MM);

                    // This staging twin has CPU read access and no bind flags. Only this texture
                    // can be mapped for reading, and it mirrors the output's size and format so
                    // CopyResource can target it.
                    m_gpuStagingTexture_MM = new D3D11.Texture2D(m_device, new D3D11.Texture2DDescription
                    {
                        Width = destWidth,
                        Height = destHeight,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = DXGIFormat.R32_UInt,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = D3D11Usage.Staging,
                        BindFlags = D3D11.BindFlags.None,
                        CpuAccessFlags = D3D11.CpuAccessFlags.Read,
                        OptionFlags = D3D11.ResourceOptionFlags.None
                    });
                }

                // Calculate layout
                int dst1X, dst1Y, dst1Width, dst1Height;
                int dst2X, dst2Y, dst2Width, dst2Height;
                int dst3X, dst3Y, dst3Width, dst3Height;
                int dst4X, dst4Y, dst4Width, dst4Height;
                // Fills the placement of each monitor in the output from the source sizes, the
                // count and StackedLayout. Unused slots still get values because every out
                // parameter must be assigned and all of them are sent to the shader.
                CalculateMultiMonitorLayoutGPU(destWidth, destHeight, 
                    src1Width, src1Height, src2Width, src2Height,
                    src3Width, src3Height, src4Width, src4Height,
                    monitorCount, StackedLayout,
                    out dst1X, out dst1Y, out dst1Width, out dst1Height,
                    out dst2X, out dst2Y, out dst2Width, out dst2Height,
                    out dst3X, out dst3Y, out dst3Width, out dst3Height,
                    out dst4X, out dst4Y, out dst4Width, out dst4Height);

                // Update constant buffer
                var constants = new MultiMonitorConstants
                {
                    destWidth = (uint)destWidth,
                    destHeight = (uint)destHeight,
                    monitorCount = (uint)monitorCount,
                    src1Width = (uint)src1Width,
                    src1Height = (uint)src1Height,
                    dst1X = (uint)dst1X,
                    dst1Y = (uint)dst1Y,
                    dst1Width = (uint)dst1Width,
                    dst1Height = (uint)dst1Height,
                    src2Width = (uint)src2Width,
                    src2Height = (uint)src2Height,
                    dst2X = (uint)dst2X,
                    dst2Y = (uint)dst2Y,
                    dst2Width = (uint)dst2Width,
                    dst2Height = (uint)dst2Height,
                    src3Width = (uint)src3Width,
                    src3Height = (uint)src3Height,
                    dst3X = (uint)dst3X,
                    dst3Y = (uint)dst3Y,
                    dst3Width = (uint)dst3Width,
                    dst3Height = (uint)dst3Height,
                    src4Width = (uint)src4Width,
                    src4Height = (uint)src4Height,
                    dst4X = (uint)dst4X,
                    dst4Y = (uint)dst4Y,
                    dst4Width = (uint)dst4Width,
                    dst4Height = (uint)dst4Height
                };

                // WriteDiscard hands back fresh memory for the whole constant buffer, so the full
                // struct is written on each call rather than patched. It is unmapped before the
                // dispatch that reads it.
                var mapped = m_context.MapSubresource(m_gpuMultiMonitorConstantBuffer, 0, D3D11.MapMode.WriteDiscard, D3D11.MapFlags.None);
                Utilities.Write(mapped.DataPointer, ref constants);
                m_context.UnmapSubresource(m_gpuMultiMonitorConstantBuffer, 0);

                // Set shader and run
                D3D11.ComputeShader activeShader;
                // Any scaling mode other than Bicubic or Lanczos falls through to the base
                // composite shader.
                switch (m_multiMonitorScalingMode)
                {
                    case ScalingMode.Bicubic: activeShader = m_csMultiMonitorCompositeBicubic; break;
                    case ScalingMode.Lanczos: activeShader = m_csMultiMonitorCompositeLanczos; break;
                    default:                  activeShader = m_csMultiMonitorComposite; break;
                }
                m_context.ComputeShader.Set(activeShader);
                m_context.ComputeShader.SetConstantBuffer(0, m_gpuMultiMonitorConstantBuffer);
                // Sources go to slots t0 to t3 in order, and a null srv3 or srv4 is bound as null,
                // which clears that slot. monitorCount in the constants carries how many sources
                // are present.
                m_context.ComputeShader.SetShaderResource(0, srv1);
                m_context.ComputeShader.SetShaderResource(1, srv2);
                m_context.ComputeShader.SetShaderResource(2, srv3);
                m_context.ComputeShader.SetShaderResource(3, srv4);
                m_context.ComputeShader.SetUnorderedAccessView(0, m_gpuOutputUAV_MM);
                m_context.ComputeShader.SetSampler(0, m_gpuSamplerState);

                // Dispatch compute shader
                int dispatchX = (destWidth + 15) / 16;
                // Ceiling division gives enough 16-wide groups to reach every pixel. For
                // 1920x1080, dispatchX = 1935/16 = 120 and dispatchY = 1095/16 = 68, which spans
                // 1088 rows, 8 past the frame edge.
                int dispatchY = (destHeight + 15) / 16;
                m_context.Dispatch(dispatchX, dispatchY, 1);

                // Copy to staging for CPU read
                m_context.CopyResource(m_gpuOutputTexture_MM, m_gpuStagingTexture_MM);
                // Flush submits the queued dispatch and copy; the Read map below waits until the
                // GPU has finished the copy before returning the pointer.
                m_context.Flush();

                // Read back
                var stagingMapped = m_context.MapSubresource(
                    m_gpuStagingTexture_MM, 0, D3D11.MapMode.Read, D3D11.MapFlags.None);

                // The finally unmaps the staging texture on every way out of this block, including
                // the early false return and exceptions, before the outer catch runs.
                try
                {
                    // The frame's byte pointer is used only inside this using block, so the whole
                    // copy must finish before it is disposed.
                    using (var destAccess = new SignalGenerator.BufferAccess(destFrame))
                    {
                        IntPtr destPtr = destAccess.FrameBytePtr;
                        // A zero pointer ends with false, skipping the capture count, while the
                        // finally still unmaps the staging texture.
                        if (destPtr == IntPtr.Zero)
                            return false;

                        byte* pSrc = (byte*)stagingMapped.DataPointer.ToPointer();
                        byte* pDst = (byte*)destPtr.ToPointer();
                        int srcRowPitch = stagingMapped.RowPitch;

                        // When the mapped pitch equals the frame stride, rows are contiguous in
                        // both buffers, so one copy of height times stride bytes moves the whole
                        // image.
                        if (srcRowPitch == destRowBytes)
                        {
                            System.Buffer.MemoryCopy(pSrc, pDst, destHeight * destRowBytes, destHeight * destRowBytes);
                        }
                        else
                        {
                            // Otherwise each row is copied on its own using the smaller stride.
                            // For example, a padded pitch of 8192 against a 7680-byte frame row
                            // copies 7680 bytes per row and skips 512 padding bytes.
                            int rowBytes = Math.Min(srcRowPitch, destRowBytes);
                            for (int y = 0; y < destHeight; y++)
                            {
                                System.Buffer.MemoryCopy(
                                    pSrc + (y * srcRowPitch),
                                    pDst + (y * destRowBytes),
                                    destRowBytes, rowBytes);
                            }
                        }
                    }

                    // Counted only after a frame has been fully copied. The flag logs the first
                    // success of this path once, separate from the YUV path's flag.
                    m_gpuCaptureCount++;
                    if (!m_gpuFirstMultiMonitorLogged)
                    {
                        Debug.LogEvent($"GPU acceleration: First DIRECT multi-monitor composite ({monitorCount} monitors, no CPU round-trip)");
                        m_gpuFirstMultiMonitorLogged = true;
                    }

                    return true;
                }
                finally
                {
                    m_context.UnmapSubresource(m_gpuStagingTexture_MM, 0);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged before reporting failure; the cached
                // textures stay in place for the next call.
                Debug.LogError($"GPU direct multi-monitor composite failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// GPUDIRECT YUV VARIANT: Render multi-monitor composite directly to YUV output
        /// No CPU round-trip - GPU RGB→YUV conversion
        /// </summary>
        public unsafe bool CompositeMultiMonitorGPUDirectYUV(
            IDeckLinkVideoFrame destFrame,
            ShaderResourceView srv1, int src1Width, int src1Height,
            ShaderResourceView srv2, int src2Width, int src2Height,
            ShaderResourceView srv3, int src3Width, int src3Height,
            ShaderResourceView srv4, int src4Width, int src4Height)
        {
            // Same preconditions as the per-pixel path: GPU available, device and context present,
            // and both srv1 and srv2 supplied.
            if (!m_gpuAccelAvailable || m_device == null || m_context == null)
                return false;

            if (srv1 == null || srv2 == null)
                return false;

            int destWidth = destFrame.GetWidth();
            int destHeight = destFrame.GetHeight();
            int destRowBytes = destFrame.GetRowBytes();

            int monitorCount = 2;
            if (srv3 != null) monitorCount = 3;
            if (srv4 != null) monitorCount = 4;

            try
            {
                // Lazy init
                if (m_csMultiMonitorCompositeYUV == null)
                    InitializeMultiMonitorShader();

                // Create YUV output textures
                if (m_gpuOutputTextureYUV_MM == null ||
                    m_gpuOutputTextureYUV_MM.Description.Width != destWidth / 2 ||
                    m_gpuOutputTextureYUV_MM.Description.Height != destHeight)
                {
                    // The existing texture is compared against destWidth / 2 because each 32-bit
                    // texel carries two pixels. With integer division, 1921 and 1920 both give
                    // 960, so that change does not rebuild it.
                    m_gpuOutputUAV_YUV_MM?.Dispose();
                    m_gpuOutputTextureYUV_MM?.Dispose();
                    m_gpuStagingTextureYUV_MM?.Dispose();

                    // A 1920-pixel line becomes 960 texels of 4 bytes, 3840 bytes per row, which
                    // is the pitch compared against the frame stride during readback.
                    m_gpuOutputTextureYUV_MM = new D3D11.Texture2D(m_device, new D3D11.Texture2DDescription
                    {
                        Width = destWidth / 2,  // UYVY = 2 pixels per uint32
                        Height = destHeight,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = DXGIFormat.R32_UInt,  // UYVY as uint32
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = D3D11Usage.Default,
                        BindFlags = D3D11.BindFlags.UnorderedAccess,
                        CpuAccessFlags = D3D11.CpuAccessFlags.None,
                        OptionFlags = D3D11.ResourceOptionFlags.None
                    });

                    m_gpuOutputUAV_YUV_MM = new D3D11.UnorderedAccessView(m_device, m_gpuOutputTextureYUV_MM);

                    // This is the YUV output's staging twin, matched in size and format so
                    // CopyResource can fill it and the CPU can map it for reading.
                    m_gpuStagingTextureYUV_MM = new D3D11.Texture2D(m_device, new D3D11.Texture2DDescription
                    {
                        Width = destWidth / 2,
                        Height = destHeight,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = DXGIFormat.R32_UInt,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = D3D11Usage.Staging,
                        BindFlags = D3D11.BindFlags.None,
                        CpuAccessFlags = D3D11.CpuAccessFlags.Read,
                        OptionFlags = D3D11.ResourceOptionFlags.None
                    });
                }

                // Calculate layout
                int dst1X, dst1Y, dst1Width, dst1Height;
                int dst2X, dst2Y, dst2Width, dst2Height;
                int dst3X, dst3Y, dst3Width, dst3Height;
                int dst4X, dst4Y, dst4Width, dst4Height;
                // Layout and constants carry full-frame pixel sizes here, even though the output
                // texture is half as wide.
                CalculateMultiMonitorLayoutGPU(destWidth, destHeight,
                    src1Width, src1Height, src2Width, src2Height,
                    src3Width, src3Height, src4Width, src4Height,
                    monitorCount, StackedLayout,
                    out dst1X, out dst1Y, out dst1Width, out dst1Height,
                    out dst2X, out dst2Y, out dst2Width, out dst2Height,
                    out dst3X, out dst3Y, out dst3Width, out dst3Height,
                    out dst4X, out dst4Y, out dst4Width, out dst4Height);

                // Update constant buffer
                var constants = new MultiMonitorConstants
                {
                    destWidth = (uint)destWidth,
                    destHeight = (uint)destHeight,
                    monitorCount = (uint)monitorCount,
                    src1Width = (uint)src1Width,
                    src1Height = (uint)src1Height,
                    dst1X = (uint)dst1X,
                    dst1Y = (uint)dst1Y,
                    dst1Width = (uint)dst1Width,
                    dst1Height = (uint)dst1Height,
                    src2Width = (uint)src2Width,
                    src2Height = (uint)src2Height,
                    dst2X = (uint)dst2X,
                    dst2Y = (uint)dst2Y,
                    dst2Width = (uint)dst2Width,
                    dst2Height = (uint)dst2Height,
                    src3Width = (uint)src3Width,
                    src3Height = (uint)src3Height,
                    dst3X = (uint)dst3X,
                    dst3Y = (uint)dst3Y,
                    dst3Width = (uint)dst3Width,
                    dst3Height = (uint)dst3Height,
                    src4Width = (uint)src4Width,
                    src4Height = (uint)src4Height,
                    dst4X = (uint)dst4X,
                    dst4Y = (uint)dst4Y,
                    dst4Width = (uint)dst4Width,
                    dst4Height = (uint)dst4Height
                };

                // The same constant buffer as the per-pixel path is rewritten here, and its
                // previous contents are discarded.
                var mapped = m_context.MapSubresource(m_gpuMultiMonitorConstantBuffer, 0, D3D11.MapMode.WriteDiscard, D3D11.MapFlags.None);
                Utilities.Write(mapped.DataPointer, ref constants);
                m_context.UnmapSubresource(m_gpuMultiMonitorConstantBuffer, 0);

                // Set YUV shader and run
                D3D11.ComputeShader activeYUVShader;
                // The scaling mode picks among the YUV shader variants, using the base YUV shader
                // for any mode other than Bicubic or Lanczos.
                switch (m_multiMonitorScalingMode)
                {
                    case ScalingMode.Bicubic: activeYUVShader = m_csMultiMonitorCompositeYUVBicubic; break;
                    case ScalingMode.Lanczos: activeYUVShader = m_csMultiMonitorCompositeYUVLanczos; break;
                    default:                  activeYUVShader = m_csMultiMonitorCompositeYUV; break;
                }
                m_context.ComputeShader.Set(activeYUVShader);
                m_context.ComputeShader.SetConstantBuffer(0, m_gpuMultiMonitorConstantBuffer);
                m_context.ComputeShader.SetShaderResource(0, srv1);
                m_context.ComputeShader.SetShaderResource(1, srv2);
                m_context.ComputeShader.SetShaderResource(2, srv3);
                m_context.ComputeShader.SetShaderResource(3, srv4);
                // Output goes to the half-width YUV texture through u0, while inputs, constants
                // and sampler use the same slots as the per-pixel path.
                m_context.ComputeShader.SetUnorderedAccessView(0, m_gpuOutputUAV_YUV_MM);
                m_context.ComputeShader.SetSampler(0, m_gpuSamplerState);

                // Groups are counted over texels, not pixels. For 1920x1080, dispatchX = (960 +
                // 15)/16 = 60 and dispatchY = 68.
                int dispatchX = ((destWidth / 2) + 15) / 16;
                int dispatchY = (destHeight + 15) / 16;
                m_context.Dispatch(dispatchX, dispatchY, 1);

                // Copy and read back
                m_context.CopyResource(m_gpuOutputTextureYUV_MM, m_gpuStagingTextureYUV_MM);
                // Submits the dispatch and copy so the following Read map waits for finished data.
                m_context.Flush();

                var stagingMapped = m_context.MapSubresource(
                    m_gpuStagingTextureYUV_MM, 0, D3D11.MapMode.Read, D3D11.MapFlags.None);

                try
                {
                    using (var destAccess = new SignalGenerator.BufferAccess(destFrame))
                    {
                        IntPtr destPtr = destAccess.FrameBytePtr;
                        if (destPtr == IntPtr.Zero)
                            return false;

                        byte* pSrc = (byte*)stagingMapped.DataPointer.ToPointer();
                        byte* pDst = (byte*)destPtr.ToPointer();
                        int srcRowPitch = stagingMapped.RowPitch;

                        // The single copy applies when the mapped pitch equals the frame stride,
                        // for example 3840 bytes for a 1920-wide frame when the row has no
                        // padding.
                        if (srcRowPitch == destRowBytes)
                        {
                            System.Buffer.MemoryCopy(pSrc, pDst, destHeight * destRowBytes, destHeight * destRowBytes);
                        }
                        else
                        {
                            // When the strides differ, each row copies min(pitch, stride) bytes
                            // from its own offset in each buffer.
                            int rowBytes = Math.Min(srcRowPitch, destRowBytes);
                            for (int y = 0; y < destHeight; y++)
                            {
                                System.Buffer.MemoryCopy(
                                    pSrc + (y * srcRowPitch),
                                    pDst + (y * destRowBytes),
                                    destRowBytes, rowBytes);
                            }
                        }
                    }

                    // The YUV path has its own first-log flag, so each path logs its first success
                    // on its own while both add to the shared capture counter.
                    m_gpuCaptureCount++;
                    if (!m_gpuFirstMultiMonitorLoggedYUV)
                    {
                        Debug.LogEvent($"GPU acceleration: First DIRECT multi-monitor YUV composite ({monitorCount} monitors, no CPU round-trip)");
                        m_gpuFirstMultiMonitorLoggedYUV = true;
                    }

                    return true;
                }
                finally
                {
                    // Runs on every exit from the readback block, including the zero-pointer
                    // return.
                    m_context.UnmapSubresource(m_gpuStagingTextureYUV_MM, 0);
                }
            }
            catch (Exception ex)
            {
                // Any failure after the preconditions ends here as a logged message and a false
                // result.
                Debug.LogError($"GPU direct multi-monitor YUV composite failed: {ex.Message}");
                return false;
            }
        }
    }
}
