/*
 * Captures one monitor through DXGI desktop duplication and prepares the GPU resources that turn
 * each captured BGRA frame into a packed 32-bit output frame: ARGB with one word per pixel, or
 * 4:2:2 YCbCr with one word per pixel pair. GetMonitors lists every adapter output with a 1-based
 * index, and Initialize takes one of its DXGIMonitorInfo entries to open the duplication, size the
 * textures and decide whether scaling tables are needed. Initialize must run first, because it
 * sets the device, context and sizes that InitializeGpuAcceleration reads to build compute
 * shaders, output, staging and captured textures, samplers and the constant buffer. HLSL sources
 * are compiled once per process into static bytecode under a lock and shared by every instance,
 * while each instance creates its own shader objects on its own device. A GPU setup failure is
 * logged and caught inside InitializeGpuAcceleration, so Initialize can still return true, and
 * UseGpuAcceleration then reads false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.D3DCompiler;
using AlphaMode = SharpDX.DXGI.AlphaMode;
using MapFlags = SharpDX.Direct3D11.MapFlags;
using Device = SharpDX.Direct3D11.Device;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace ScreenLink
{
    public partial class ScreenCaptureDXGI : IDisposable
    {
        // GPU Acceleration properties
        public bool UseGpuAcceleration
        {
            // Reads true only when a caller has asked for GPU work and InitializeGpuAcceleration
            // has finished building its resources; if either is false, the result is false.
            get { return m_useGpuAcceleration && m_gpuAccelAvailable; }
            // Stores the request alone. InitializeGpuAcceleration resets only the availability
            // flag, so a request made before or after Initialize survives re-initialisation.
            // Setting true on a device below Feature Level 11.0 still reads back false.
            set { m_useGpuAcceleration = value; }
        }
        
        public bool GpuAccelerationAvailable
        {
            // False from the start of each InitializeGpuAcceleration run until its last resource
            // is created and the constants are uploaded, and set false again if any step throws.
            get { return m_gpuAccelAvailable; }
        }
        
        /// <summary>
        /// Both counters are reset to zero each time InitializeGpuAcceleration runs, so they count
        /// from the latest initialisation.
        /// </summary>
        public int GpuCaptureCount => m_gpuCaptureCount;
        public int CpuCaptureCount => m_cpuCaptureCount;
        
        // Panoramic stacked mode - when true, overlay heights are excluded from Y offset calculations
        public bool StackedLayout { get; set; } = false;
        
        // GPU Device accessors for shared texture access by DeckLinkOutput
        public Device GpuDevice => m_device;
        /// <summary>
        /// Either the immediate context of the device this instance created, or the context passed
        /// to Initialize. A Direct3D 11 immediate context is not thread-safe, so code sharing it
        /// must not issue commands at the same time as this class, which maps the constant buffer
        /// through it.
        /// </summary>
        public DeviceContext GpuContext => m_context;
        /// <summary>
        /// View over m_gpuCapturedTexture at source size in B8G8R8A8_UNorm; shaders reading it get
        /// red, green and blue in .r, .g and .b whatever the memory byte order. It stays null until
        /// InitializeGpuAcceleration reaches its creation.
        /// </summary>
        public ShaderResourceView GpuCapturedSRV => m_gpuCapturedSRV;
        /// <summary>
        /// Linear min, mag and mip filtering with clamped U, V and W addressing, so a sample past
        /// an edge repeats the edge texel instead of wrapping to the far side.
        /// </summary>
        public SamplerState GpuSamplerState => m_gpuSamplerState;
        
        // Monitor position for window-to-cursor conversion (multi-monitor support)
        public int MonitorLeft => m_monitorLeft;
        /// <summary>
        /// Copied from the monitor passed to Initialize. GetMonitors takes these values from the
        /// DXGI desktop bounds, so a monitor to the left of or above the primary has negative
        /// values.
        /// </summary>
        public int MonitorTop => m_monitorTop;
        
        /// <summary>
        /// Set by Initialize when width or height differ. A 3840x2160 monitor sent to 1920x1080
        /// gives true, and 1920x1080 to 1920x1080 gives false; only true builds the CPU scaling
        /// tables.
        /// </summary>
        public bool NeedsScaling => m_needsScaling;
        
        public bool CaptureCursor
        {
            get { return m_captureCursor; }
            set { m_captureCursor = value; }
        }
        
        /// <summary>
        /// Worked out in Initialize as outputHeight / 1080 with a floor of 1.0. An output height of
        /// 2160 gives 2.0, 4320 gives 4.0, and 720 gives 1.0 rather than 0.67, so the scale never
        /// drops below 1.0.
        /// </summary>
        public float CursorScale => m_cursorScale;
        
        // CPU path fields
        private int m_numCores;
        /// <summary>
        /// The 10-bit black code of video-range BT.709 signals, the same 64 that the static
        /// constructor adds as the base of every s_8to10_SMPTE entry.
        /// </summary>
        private const int kSmpteBlackLevel = 64;
        
        // Scaling optimization: check if we can skip scaling entirely
        private bool m_needsScaling = false;  // True if source != output size
        
        // Cursor settings
        private bool m_cursorDebugLogged = false;
        
        // GPU-ACCELERATED CAPTURE
        #region GPU Acceleration Code (SharpDX)
        
        private bool m_gpuAccelAvailable = false;
        private int m_gpuCaptureCount = 0;
        private int m_cpuCaptureCount = 0;
        /// <summary>
        /// Both are reset to false by InitializeGpuAcceleration, so they start over after each
        /// initialisation.
        /// </summary>
        private bool m_gpuFirstCaptureLogged = false;
        private bool m_gpuFirstYUVCaptureLogged = false;
        
        // Output format flag
        public enum OutputPixelFormat
        {
            /// <summary>
            /// On the GPU path, one R32_UInt word per pixel, packed A, R, G, B from the low byte to
            /// the high. Its little-endian bytes therefore read A, R, G, B in memory.
            /// </summary>
            ARGB8,      // 4:4:4:4 (8-bit per component)
            /// <summary>
            /// One R32_UInt word per two horizontal pixels, packed U, Y0, V, Y1 from the low byte
            /// to the high. This is why the YUV output and staging textures are half the output
            /// width.
            /// </summary>
            YCbCr422    // 4:2:2 (chroma subsampled)
        }
        
        // GPU Resources
        private ComputeShader m_csConvertScale;
        /// <summary>
        /// m_csConvertScale and this YUV twin come from the base sources. When both ratios are
        /// exactly 1.0 and the sizes match, they copy texels one to one. Otherwise each output
        /// pixel takes the source texel at the truncated product of its index and ratio, so for
        /// 3840 to 1920 (ratio 2.0), output column 5 reads column 10 with no filtering. The UYVY
        /// twin writes full-range values in its 1:1 branch and video-range values in its scaled
        /// branch: white gives Y 254 and then 234, black 0 and then 16.
        /// </summary>
        private ComputeShader m_csConvertScaleYUV;
        /// <summary>
        /// Unordered-access views that the compute shaders write through, one over each output
        /// texture. This one covers the full-width ARGB texture, and the YUV view covers the
        /// half-width one.
        /// </summary>
        private UnorderedAccessView m_gpuOutputUAV;
        private UnorderedAccessView m_gpuOutputUAVYUV;
        /// <summary>
        /// Output size, R32_UInt, Default usage with unordered-access binding: a 1920x1080 output
        /// gives 1920x1080 words.
        /// </summary>
        private Texture2D m_gpuOutputTexture;
        /// <summary>
        /// Half the output width by integer division, so 1920 pixels become 960 words, each holding
        /// a pixel pair.
        /// </summary>
        private Texture2D m_gpuOutputTextureYUV;
        /// <summary>
        /// The CPU cannot map a Default-usage texture, so reading a result back needs these Staging
        /// textures of matching size and format, created with CPU read access.
        /// </summary>
        private Texture2D m_gpuStagingTexture;
        private Texture2D m_gpuStagingTextureYUV;
        /// <summary>
        /// Dynamic, CPU-writable and sized by Utilities.SizeOf&lt;GpuConstants&gt;.
        /// InitializeGpuAcceleration fills it once, mapping with WriteDiscard, with the sizes and
        /// ratios for this source and output.
        /// </summary>
        private Buffer m_gpuConstantBuffer;
        
        // Scaling Mode
        /// <summary>
        /// The shader objects for every mode are created during GPU initialisation whatever this
        /// value is, so changing it does not need a reinitialise.
        /// </summary>
        public ScalingMode OutputScalingMode
        {
            get { return m_scalingMode; }
            set { m_scalingMode = value; }
        }

        // Multi-monitor filter mode - controls GPU filtering when compositing multiple monitors
        // Default is Bilinear for better performance with 3D rendering
        public ScalingMode MultiMonitorScalingMode 
        { 
            get { return m_multiMonitorScalingMode; }
            set { m_multiMonitorScalingMode = value; }
        }
        
        /// <summary>
        /// Built from the point sources. Their filtering is whatever sampler is bound at s0: linear
        /// when m_gpuSamplerState is bound, nearest when m_gpuPointSamplerState is bound.
        /// </summary>
        private ComputeShader m_csConvertScalePoint;
        private ComputeShader m_csConvertScaleYUVPoint;
        /// <summary>
        /// Catmull-Rom 4x4 filters that use only srcWidth, srcHeight, dstWidth and dstHeight from
        /// the constants. They have no 1:1 branch, so equal sizes also go through the 16-tap sum.
        /// There the fraction is 0, cubic(0) gives weights 0, 1, 0, 0, and in exact arithmetic the
        /// centre texel comes back unchanged.
        /// </summary>
        private ComputeShader m_csConvertScaleBicubic;
        private ComputeShader m_csConvertScaleYUVBicubic;
        /// <summary>
        /// The ARGB Lanczos shader copies 1:1 when ratios and sizes match. Otherwise it sums a 6x6
        /// block of source texels around (index + 0.5) * ratio, with positions clamped to the
        /// source edges, weights each texel with the Lanczos-3 kernel, divides by the weight total
        /// and saturates. The saturation is needed because negative lobes can push a channel
        /// outside 0 to 1.
        /// </summary>
        private ComputeShader m_csConvertScaleLanczos;
        private ComputeShader m_csConvertScaleYUVLanczos;
        private UnorderedAccessView m_gpuOutputUAVPoint;
        private UnorderedAccessView m_gpuOutputUAVYUVPoint;
        private UnorderedAccessView m_gpuOutputUAVBicubic;
        private UnorderedAccessView m_gpuOutputUAVYUVBicubic;
        private UnorderedAccessView m_gpuOutputUAVLanczos;
        private UnorderedAccessView m_gpuOutputUAVYUVLanczos;
        
        // Passthrough shaders
        private ComputeShader m_csConvertPassthrough;
        /// <summary>
        /// The passthrough shaders assume a source equal to the output and read at DTid directly,
        /// with no ratio. The ARGB one writes alpha as 0xFF, whereas the base shader's 1:1 branch
        /// keeps the captured alpha. Its UYVY twin clamps Y to 16..235 and chroma to 16..240: white
        /// gives Y 235, black gives 16, and any grey gives U and V of 128, because each chroma
        /// coefficient row sums to zero.
        /// </summary>
        private ComputeShader m_csConvertPassthroughYUV;
        
        /// <summary>
        /// Source-size B8G8R8A8_UNorm texture with Default usage and shader-resource binding only.
        /// It is the input that every shader string here declares at register t0.
        /// </summary>
        private Texture2D m_gpuCapturedTexture;
        private ShaderResourceView m_gpuCapturedSRV;
        private SamplerState m_gpuSamplerState;
        
        /// <summary>
        /// MinMagMipPoint with clamped addressing; bound at s0, it makes the point shaders fetch
        /// the nearest texel instead of blending four.
        /// </summary>
        private SamplerState m_gpuPointSamplerState;
        private ShaderResourceView m_gpuInputSRV;

        // Multi-monitor and panoramic composite resources: one source texture per monitor, and
        // output and staging textures at the frame size (_MM), ARGB and 2vuy
        private Texture2D m_gpuMonitor1Texture;
        private Texture2D m_gpuMonitor2Texture;
        private Texture2D m_gpuMonitor3Texture;
        private Texture2D m_gpuMonitor4Texture;
        private ShaderResourceView m_gpuMonitor1SRV;
        private ShaderResourceView m_gpuMonitor2SRV;
        private ShaderResourceView m_gpuMonitor3SRV;
        private ShaderResourceView m_gpuMonitor4SRV;
        private Texture2D m_gpuOutputTexture_MM;
        private UnorderedAccessView m_gpuOutputUAV_MM;
        private Texture2D m_gpuStagingTexture_MM;
        private Texture2D m_gpuOutputTextureYUV_MM;
        private UnorderedAccessView m_gpuOutputUAV_YUV_MM;
        private Texture2D m_gpuStagingTextureYUV_MM;
        private Buffer m_gpuMultiMonitorConstantBuffer;
        private Buffer m_gpuPanoramicConstantBuffer;
        private ComputeShader m_csMultiMonitorComposite;
        private ComputeShader m_csMultiMonitorCompositeYUV;
        private ComputeShader m_csMultiMonitorCompositeBicubic;
        private ComputeShader m_csMultiMonitorCompositeYUVBicubic;
        private ComputeShader m_csMultiMonitorCompositeLanczos;
        private ComputeShader m_csMultiMonitorCompositeYUVLanczos;
        private ComputeShader m_csPanoramicComposite;
        private ComputeShader m_csPanoramicCompositeYUV;
        private ComputeShader m_csPanoramicCompositeBicubic;
        private ComputeShader m_csPanoramicCompositeYUVBicubic;
        private ComputeShader m_csPanoramicCompositeLanczos;
        private ComputeShader m_csPanoramicCompositeYUVLanczos;
        /// <summary>
        /// Static like the other bytecode fields, so compiled panoramic code outlives any one
        /// instance and is shared by all of them.
        /// </summary>
        private static byte[] s_bytecodePanoramicBilinear;
        private static byte[] s_bytecodePanoramicBilinearYUV;
        private static byte[] s_bytecodePanoramicBicubic;
        private static byte[] s_bytecodePanoramicBicubicYUV;
        private static byte[] s_bytecodePanoramicLanczos;
        private static byte[] s_bytecodePanoramicLanczosYUV;
        private bool m_gpuFirstMultiMonitorLogged = false;
        private bool m_gpuFirstMultiMonitorLoggedYUV = false;

        // Capture resources of the CPU path: a staging texture for a region, and the bilinear
        // lookup tables (byte offsets of the two source columns and rows, and their weights)
        private Texture2D m_scaledTexture;
        private Texture2D m_regionStagingTexture;
        private int m_regionStagingWidth;
        private int m_regionStagingHeight;
        private int m_srcPitch;
        private int[] m_srcX0;
        private int[] m_srcX1;
        private int[] m_srcY0;
        private int[] m_srcY1;
        private float[] m_xLerp;
        private float[] m_yLerp;
        private bool m_lastLoggedPassthrough;
        private ScalingMode? m_lastLoggedScalingMode;

        // Pre-computed resources
        private static ushort[] s_8to10_SMPTE;
        /// <summary>
        /// Indexed by an 8-bit value; the static constructor fills it with full-range 12-bit codes
        /// from 0 to 4095.
        /// </summary>
        private static ushort[] s_8to12_Full;
        
        /// <summary>
        /// Initialize sets this to four bytes per output pixel whatever the format, so a
        /// 1920-pixel-wide output gives 7680.
        /// </summary>
        private int m_destRowBytes;
        /// <summary>
        /// Set equal to m_destRowBytes in Initialize.
        /// </summary>
        private int m_deckLinkRowBytes;
        
        // GPU Constant Buffer structure (MUST match HLSL cbuffer layout!)
        [StructLayout(LayoutKind.Sequential)]
        private struct GpuConstants
        {
            /// <summary>
            /// Eight 4-byte fields make 32 bytes, a multiple of the 16 bytes that a Direct3D 11
            /// constant buffer size must be. Sequential layout keeps the order srcWidth, srcHeight,
            /// dstWidth, dstHeight, xRatio, yRatio, then two padding words, in line with the
            /// cbuffer in every shader string here. Reordering or adding a field on this side alone
            /// would feed wrong values to the shaders.
            /// </summary>
            public uint srcWidth;
            public uint srcHeight;
            public uint dstWidth;
            public uint dstHeight;
            public float xRatio;
            public float yRatio;
            public uint padding0;  // MUST match HLSL float2 padding
            public uint padding1;
        }
        
        // Embedded HLSL compute shader source (will be compiled at runtime)
        private const string kComputeShaderBGRAtoARGB = @"
Texture2D<float4> gCaptured : register(t0);
RWTexture2D<uint> gOutput : register(u0);

cbuffer Constants : register(b0)
{
    uint srcWidth;
    uint srcHeight;
    uint dstWidth;
    uint dstHeight;
    float xRatio;
    float yRatio;
    float2 padding;
};

static const uint SMPTE[521] = {
    64,65,66,67,68,69,70,71,72,73,74,75,76,77,78,79,80,82,83,84,85,86,87,88,
    89,90,91,92,93,94,95,96,97,98,99,100,101,102,103,104,105,106,107,108,109,110,
    111,112,113,114,115,116,117,118,119,120,121,122,123,124,125,126,127,128,129,
    130,131,132,133,134,135,136,137,138,139,140,141,142,143,144,145,146,147,148,
    149,150,151,152,153,154,155,156,157,158,159,160,161,162,163,164,165,166,167,
    168,169,170,171,172,173,174,175,176,177,178,179,180,181,182,183,184,185,186,
    187,188,189,190,191,192,193,194,195,196,197,198,199,200,201,202,203,204,205,
    206,207,208,209,210,211,212,213,214,215,216,217,218,219,220,221,222,223,224,
    225,226,227,228,229,230,231,232,233,234,235,236,237,238,239,240,241,242,243,
    244,245,246,247,248,249,250,251,252,253,254,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,
    255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255
};

[numthreads(16, 16, 1)]
void main(uint3 DTid : SV_DispatchThreadID)
{
    if (DTid.x >= dstWidth || DTid.y >= dstHeight) return;
    
    // PASSTHROUGH & XRATIO CHECK:
    // If we're upscaling a narrow source (e.g. 192px) to a wide target (e.g. 3840px),
    // we must use the selected scaling algorithm (BICUBIC/LANCZOS) to avoid blockiness.
    // However, if xRatio is 1.0 (1:1 mapping or downscaling), we prefer this passthrough
    // unless specified otherwise.
    
    if (xRatio == 1.0 && yRatio == 1.0 && srcWidth == dstWidth && srcHeight == dstHeight)
    {
        float4 bgra = gCaptured[DTid.xy];
        uint a = uint(bgra.a * 255.0 + 0.5);
        uint r = uint(bgra.r * 255.0 + 0.5);
        uint g = uint(bgra.g * 255.0 + 0.5);
        uint b = uint(bgra.b * 255.0 + 0.5);
        
        uint pixel = uint(a) | (uint(r) << 8) | (uint(g) << 16) | (uint(b) << 24);
        gOutput[DTid.xy] = pixel;
        return;
    }
    
    // SCALED VERSION
    uint xScaled = uint(DTid.x * xRatio);
    uint yScaled = uint(DTid.y * yRatio);
    
    if (xScaled >= srcWidth || yScaled >= srcHeight) return;
    
    float4 bgra = gCaptured[int2(xScaled, yScaled)];
    uint alpha = uint(bgra.a * 255.0 + 0.5);
    uint red = uint(bgra.r * 255.0 + 0.5);
    uint green = uint(bgra.g * 255.0 + 0.5);
    uint blue = uint(bgra.b * 255.0 + 0.5);
    
    // 8-bit ARGB output
    uint pixel = uint(alpha) | (uint(red) << 8) | (uint(green) << 16) | (uint(blue) << 24);
    gOutput[DTid.xy] = pixel;
}";

        /// <summary>
        /// One thread per output pair: each uint carries two horizontal pixels, so this shader runs
        /// over the half-width YUV texture. In the scaled branch, pixel indices past the right edge
        /// are clamped to the last column, and a row outside the source returns without writing.
        /// </summary>
        private const string kComputeShaderBGRAtoUYVY = @"
Texture2D<float4> gCaptured : register(t0);
RWTexture2D<uint> gOutput : register(u0);

cbuffer Constants : register(b0)
{
    uint srcWidth;
    uint srcHeight;
    uint dstWidth;
    uint dstHeight;
    float xRatio;
    float yRatio;
    float2 padding;
};

// Full-range 8-bit BT.709 YUV conversion
[numthreads(16, 16, 1)]
void main(uint3 DTid : SV_DispatchThreadID)
{
    if (DTid.x >= dstWidth || DTid.y >= dstHeight) return;
    
    // PASSTHROUGH & XRATIO CHECK:
    if (xRatio == 1.0 && yRatio == 1.0 && srcWidth == dstWidth && srcHeight == dstHeight)
    {
        float4 px0_bgra = gCaptured[uint2(DTid.x * 2, DTid.y)];
        float4 px1_bgra = gCaptured[uint2(DTid.x * 2 + 1, DTid.y)];
        
        // BT.709 YCbCr conversion
        half u_px0 = half(px0_bgra.r * -0.0972f + px0_bgra.g * -0.3342f + px0_bgra.b * 0.4314f + 0.5019f);
        half v_px0 = half(px0_bgra.r * 0.4314f + px0_bgra.g * -0.3982f + px0_bgra.b * -0.0332f + 0.5019f);
        half y_px0 = half(px0_bgra.r * 0.2235f + px0_bgra.g * 0.707325f + px0_bgra.b * 0.06945f);
        float yy_px0 = (float(y_px0) * (255.0f / 256.0f));
        float uu_px0 = (float(u_px0) * (255.0f / 256.0f));
        float vv_px0 = (float(v_px0) * (255.0f / 256.0f));
        
        half u_px1 = half(px1_bgra.r * -0.0972f + px1_bgra.g * -0.3342f + px1_bgra.b * 0.4314f + 0.5019f);
        half v_px1 = half(px1_bgra.r * 0.4314f + px1_bgra.g * -0.3982f + px1_bgra.b * -0.0332f + 0.5019f);
        half y_px1 = half(px1_bgra.r * 0.2235f + px1_bgra.g * 0.707325f + px1_bgra.b * 0.06945f);
        float yy_px1 = (float(y_px1) * (255.0f / 256.0f));
        
        uint u_final = uint(uu_px0 * 255.0f + 0.5f);
        uint y0_final = uint(yy_px0 * 255.0f + 0.5f);
        uint v_final = uint(vv_px0 * 255.0f + 0.5f);
        uint y1_final = uint(yy_px1 * 255.0f + 0.5f);
        
        uint temp = u_final | (y0_final << 8) | (v_final << 16) | (y1_final << 24);
        gOutput[DTid.xy] = temp;
        return;
    }
    
    // SCALED VERSION
    uint xScaled0 = uint((DTid.x * 2) * xRatio);
    uint xScaled1 = uint((DTid.x * 2 + 1) * xRatio);
    uint yScaled = uint(DTid.y * yRatio);
    
    if (yScaled >= srcHeight) return;
    
    // Convert two BGRA pixels to YUV422
    float4 px0_bgra = gCaptured[uint2(xScaled0 < srcWidth ? xScaled0 : srcWidth - 1, yScaled)];
    float4 px1_bgra = gCaptured[uint2(xScaled1 < srcWidth ? xScaled1 : srcWidth - 1, yScaled)];
    
    // BT.709 YCbCr conversion with SMPTE swing
    half u_px0 = half(px0_bgra.r * -0.0972f + px0_bgra.g * -0.3342f + px0_bgra.b * 0.4314f + 0.5019f);
    half v_px0 = half(px0_bgra.r * 0.4314f + px0_bgra.g * -0.3982f + px0_bgra.b * -0.0332f + 0.5019f);
    half y_px0 = half(px0_bgra.r * 0.2235f + px0_bgra.g * 0.707325f + px0_bgra.b * 0.06945f);
    float yy_px0 = (float(y_px0) * (219.0f / 256.0f)) + (16.0f / 256.0f);
    float uu_px0 = (float(u_px0) * (224.0f / 256.0f)) + (16.0f / 256.0f);
    float vv_px0 = (float(v_px0) * (224.0f / 256.0f)) + (16.0f / 256.0f);
    
    half u_px1 = half(px1_bgra.r * -0.0972f + px1_bgra.g * -0.3342f + px1_bgra.b * 0.4314f + 0.5019f);
    half v_px1 = half(px1_bgra.r * 0.4314f + px1_bgra.g * -0.3982f + px1_bgra.b * -0.0332f + 0.5019f);
    half y_px1 = half(px1_bgra.r * 0.2235f + px1_bgra.g * 0.707325f + px1_bgra.b * 0.06945f);
    float yy_px1 = (float(y_px1) * (219.0f / 256.0f)) + (16.0f / 256.0f);
    float uu_px1 = (float(u_px1) * (224.0f / 256.0f)) + (16.0f / 256.0f);
    float vv_px1 = (float(v_px1) * (224.0f / 256.0f)) + (16.0f / 256.0f);
    
    // Average chroma and pack as 8-bit values
    uint u_final = uint(((uu_px0 + uu_px1) / 2.0f) * 255.0f + 0.5f);
    uint y0_final = uint(yy_px0 * 255.0f + 0.5f);
    uint v_final = uint(((vv_px0 + vv_px1) / 2.0f) * 255.0f + 0.5f);
    uint y1_final = uint(yy_px1 * 255.0f + 0.5f);
    
    uint pixel = u_final | (y0_final << 8) | (v_final << 16) | (y1_final << 24);
    gOutput[DTid.xy] = pixel;
}";

        /// <summary>
        /// Samples through whatever sampler is bound at s0, using the output pixel centre as UV.
        /// The filtering therefore follows that sampler, and xRatio and yRatio are not used. It
        /// packs A, R, G, B from the low byte to the high, the frame's byte order.
        /// </summary>
        private const string kComputeShaderBGRAtoARGBPoint = @"
Texture2D<float4> gCaptured : register(t0);
RWTexture2D<uint> gOutput : register(u0);
SamplerState gSampler : register(s0);

cbuffer Constants : register(b0)
{
    uint srcWidth;
    uint srcHeight;
    uint dstWidth;
    uint dstHeight;
    float xRatio;
    float yRatio;
    float2 padding;
};

[numthreads(16, 16, 1)]
void main(uint3 DTid : SV_DispatchThreadID)
{
    if (DTid.x >= dstWidth || DTid.y >= dstHeight) return;
    float2 uv = float2((float(DTid.x) + 0.5f) / float(dstWidth), (float(DTid.y) + 0.5f) / float(dstHeight));
    float4 bgra = gCaptured.SampleLevel(gSampler, uv, 0);
    uint alpha = uint(bgra.a * 255.0 + 0.5);
    uint red = uint(bgra.r * 255.0 + 0.5);
    uint green = uint(bgra.g * 255.0 + 0.5);
    uint blue = uint(bgra.b * 255.0 + 0.5);
    uint pixel = uint(alpha) | (uint(red) << 8) | (uint(green) << 16) | (uint(blue) << 24);
    gOutput[DTid.xy] = pixel;
}";

        /// <summary>
        /// Uses the same UV sampling for both pixels of a pair, 2x and 2x+1. Chroma comes from the
        /// first pixel only, and the four 8-bit values are packed U, Y0, V, Y1 from the low byte
        /// to the high.
        /// </summary>
        private const string kComputeShaderBGRAtoUYVYPoint = @"
Texture2D<float4> gCaptured : register(t0);
RWTexture2D<uint> gOutput : register(u0);
SamplerState gSampler : register(s0);

cbuffer Constants : register(b0)
{
    uint srcWidth;
    uint srcHeight;
    uint dstWidth;
    uint dstHeight;
    float xRatio;
    float yRatio;
    float2 padding;
};

[numthreads(16, 16, 1)]
void main(uint3 DTid : SV_DispatchThreadID)
{
    if (DTid.x >= dstWidth || DTid.y >= dstHeight) return;
    // YUV422 has 2 pixels per uint32, so we sample at DTid.x * 2
    float2 uv0 = float2((float(DTid.x * 2) + 0.5f) / float(dstWidth), (float(DTid.y) + 0.5f) / float(dstHeight));
    float2 uv1 = float2((float(DTid.x * 2 + 1) + 0.5f) / float(dstWidth), (float(DTid.y) + 0.5f) / float(dstHeight));
    float4 px0_bgra = gCaptured.SampleLevel(gSampler, uv0, 0);
    float4 px1_bgra = gCaptured.SampleLevel(gSampler, uv1, 0);
    
    half u_px0 = half(px0_bgra.r * -0.0972f + px0_bgra.g * -0.3342f + px0_bgra.b * 0.4314f + 0.5019f);
    half v_px0 = half(px0_bgra.r * 0.4314f + px0_bgra.g * -0.3982f + px0_bgra.b * -0.0332f + 0.5019f);
    half y_px0 = half(px0_bgra.r * 0.2235f + px0_bgra.g * 0.707325f + px0_bgra.b * 0.06945f);
    float yy_px0 = (float(y_px0) * (255.0f / 256.0f));
    float uu_px0 = (float(u_px0) * (255.0f / 256.0f));
    float vv_px0 = (float(v_px0) * (255.0f / 256.0f));
    
    half u_px1 = half(px1_bgra.r * -0.0972f + px1_bgra.g * -0.3342f + px1_bgra.b * 0.4314f + 0.5019f);
    half v_px1 = half(px1_bgra.r * 0.4314f + px1_bgra.g * -0.3982f + px1_bgra.b * -0.0332f + 0.5019f);
    half y_px1 = half(px1_bgra.r * 0.2235f + px1_bgra.g * 0.707325f + px1_bgra.b * 0.06945f);
    float yy_px1 = (float(y_px1) * (255.0f / 256.0f));
    
    uint u_final = uint(uu_px0 * 255.0f + 0.5f);
    uint y0_final = uint(yy_px0 * 255.0f + 0.5f);
    uint v_final = uint(vv_px0 * 255.0f + 0.5f);
    uint y1_final = uint(yy_px1 * 255.0f + 0.5f);
    
    uint temp = u_final | (y0_final << 8) | (v_final << 16) | (y1_final << 24);
    gOutput[DTid.xy] = temp;
}";

        /// <summary>
        /// Catmull-Rom bicubic over a 4x4 block. Each output centre maps to coord = uv * size -
        /// 0.5, whose floor picks the second tap and whose fraction sets the weights. For 1920 sent
        /// to 3840, output column 10 gives coord 4.75, taps on columns 3 to 6, and weights -0.0234,
        /// 0.2266, 0.8672 and -0.0703, which sum to 1. The negative outer weights can push a
        /// channel outside 0 to 1 near sharp edges, so each channel is saturated before packing A,
        /// R, G, B.
        /// </summary>
        private const string kComputeShaderBGRAtoARGBBicubic = @"
Texture2D<float4> gCaptured : register(t0);
RWTexture2D<uint> gOutput : register(u0);
SamplerState gSampler : register(s0);

cbuffer Constants : register(b0) {
    uint srcWidth; uint srcHeight; uint dstWidth; uint dstHeight;
    float xRatio; float yRatio; float2 padding;
};

// Catmull-Rom (a = -0.5) weights of the taps at -1, 0, 1 and 2 for fraction x
float4 cubic(float x) {
    float x2 = x * x;
    float x3 = x2 * x;
    return float4(-0.5 * x3 + x2 - 0.5 * x, 1.5 * x3 - 2.5 * x2 + 1.0, -1.5 * x3 + 2.0 * x2 + 0.5 * x, 0.5 * x3 - 0.5 * x2);
}

[numthreads(16, 16, 1)]
void main(uint3 DTid : SV_DispatchThreadID)
{
    if (DTid.x >= dstWidth || DTid.y >= dstHeight) return;
    float2 uv = float2((float(DTid.x) + 0.5f) / float(dstWidth), (float(DTid.y) + 0.5f) / float(dstHeight));
    float2 texSize = float2(srcWidth, srcHeight);
    float2 coord = uv * texSize - 0.5f;
    float2 index = floor(coord);
    float2 offset = coord - index;
    
    int2 pos = int2(index);
    float4 c00 = gCaptured[pos + int2(-1, -1)];
    float4 c10 = gCaptured[pos + int2( 0, -1)];
    float4 c20 = gCaptured[pos + int2( 1, -1)];
    float4 c30 = gCaptured[pos + int2( 2, -1)];
    float4 c01 = gCaptured[pos + int2(-1,  0)];
    float4 c11 = gCaptured[pos];
    float4 c21 = gCaptured[pos + int2( 1,  0)];
    float4 c31 = gCaptured[pos + int2( 2,  0)];
    float4 c02 = gCaptured[pos + int2(-1,  1)];
    float4 c12 = gCaptured[pos + int2( 0,  1)];
    float4 c22 = gCaptured[pos + int2( 1,  1)];
    float4 c32 = gCaptured[pos + int2( 2,  1)];
    float4 c03 = gCaptured[pos + int2(-1,  2)];
    float4 c13 = gCaptured[pos + int2( 0,  2)];
    float4 c23 = gCaptured[pos + int2( 1,  2)];
    float4 c33 = gCaptured[pos + int2( 2,  2)];

    float4 k0 = cubic(offset.x);
    float4 k1 = cubic(offset.y);
    
    float4 res = (c00 * k0.x + c10 * k0.y + c20 * k0.z + c30 * k0.w) * k1.x +
                 (c01 * k0.x + c11 * k0.y + c21 * k0.z + c31 * k0.w) * k1.y +
                 (c02 * k0.x + c12 * k0.y + c22 * k0.z + c32 * k0.w) * k1.z;
    
    float4 bgra = (c03 * k0.x + c13 * k0.y + c23 * k0.z + c33 * k0.w) * k1.w + res;
    
    uint alpha = uint(saturate(bgra.a) * 255.0 + 0.5);
    uint red = uint(saturate(bgra.r) * 255.0 + 0.5);
    uint green = uint(saturate(bgra.g) * 255.0 + 0.5);
    uint blue = uint(saturate(bgra.b) * 255.0 + 0.5);
    gOutput[DTid.xy] = uint(alpha) | (uint(red) << 8) | (uint(green) << 16) | (uint(blue) << 24);
}";

        /// <summary>
        /// Runs the same 4x4 filter twice per thread, once for each pixel of the pair, saturating
        /// each result as the ARGB twin does. It then packs 8-bit U, Y0, V, Y1 with chroma taken
        /// from the first pixel.
        /// </summary>
        private const string kComputeShaderBGRAtoUYVYBicubic = @"
Texture2D<float4> gCaptured : register(t0);
RWTexture2D<uint> gOutput : register(u0);
SamplerState gSampler : register(s0);

cbuffer Constants : register(b0) {
    uint srcWidth; uint srcHeight; uint dstWidth; uint dstHeight;
    float xRatio; float yRatio; float2 padding;
};

// Catmull-Rom (a = -0.5) weights of the taps at -1, 0, 1 and 2 for fraction x
float4 cubic(float x) {
    float x2 = x * x;
    float x3 = x2 * x;
    return float4(-0.5 * x3 + x2 - 0.5 * x, 1.5 * x3 - 2.5 * x2 + 1.0, -1.5 * x3 + 2.0 * x2 + 0.5 * x, 0.5 * x3 - 0.5 * x2);
}

[numthreads(16, 16, 1)]
void main(uint3 DTid : SV_DispatchThreadID)
{
    if (DTid.x >= dstWidth || DTid.y >= dstHeight) return;
    float2 uv0 = float2((float(DTid.x * 2) + 0.5f) / float(dstWidth), (float(DTid.y) + 0.5f) / float(dstHeight));
    float2 uv1 = float2((float(DTid.x * 2 + 1) + 0.5f) / float(dstWidth), (float(DTid.y) + 0.5f) / float(dstHeight));
    
    float2 texSize = float2(srcWidth, srcHeight);
    float2 coord0 = uv0 * texSize - 0.5f;
    float2 index0 = floor(coord0);
    float2 offset0 = coord0 - index0;
    int2 pos0 = int2(index0);
    
    float4 c00 = gCaptured[pos0 + int2(-1, -1)]; float4 c10 = gCaptured[pos0 + int2( 0, -1)]; float4 c20 = gCaptured[pos0 + int2( 1, -1)]; float4 c30 = gCaptured[pos0 + int2( 2, -1)];
    float4 c01 = gCaptured[pos0 + int2(-1,  0)]; float4 c11 = gCaptured[pos0]; float4 c21 = gCaptured[pos0 + int2( 1,  0)]; float4 c31 = gCaptured[pos0 + int2( 2,  0)];
    float4 c02 = gCaptured[pos0 + int2(-1,  1)]; float4 c12 = gCaptured[pos0 + int2( 0,  1)]; float4 c22 = gCaptured[pos0 + int2( 1,  1)]; float4 c32 = gCaptured[pos0 + int2( 2,  1)];
    float4 c03 = gCaptured[pos0 + int2(-1,  2)]; float4 c13 = gCaptured[pos0 + int2( 0,  2)]; float4 c23 = gCaptured[pos0 + int2( 1,  2)]; float4 c33 = gCaptured[pos0 + int2( 2,  2)];

    float4 k0 = cubic(offset0.x); float4 k1 = cubic(offset0.y);
    float4 res0 = (c00 * k0.x + c10 * k0.y + c20 * k0.z + c30 * k0.w) * k1.x + (c01 * k0.x + c11 * k0.y + c21 * k0.z + c31 * k0.w) * k1.y + (c02 * k0.x + c12 * k0.y + c22 * k0.z + c32 * k0.w) * k1.z;
    float4 px0_bgra = saturate((c03 * k0.x + c13 * k0.y + c23 * k0.z + c33 * k0.w) * k1.w + res0);

    // Repeat for px1
    float2 coord1 = uv1 * texSize - 0.5f;
    float2 index1 = floor(coord1);
    float2 offset1 = coord1 - index1;
    int2 pos1 = int2(index1);
    
    c00 = gCaptured[pos1 + int2(-1, -1)]; c10 = gCaptured[pos1 + int2( 0, -1)]; c20 = gCaptured[pos1 + int2( 1, -1)]; c30 = gCaptured[pos1 + int2( 2, -1)];
    c01 = gCaptured[pos1 + int2(-1,  0)]; c11 = gCaptured[pos1]; c21 = gCaptured[pos1 + int2( 1,  0)]; c31 = gCaptured[pos1 + int2( 2,  0)];
    c02 = gCaptured[pos1 + int2(-1,  1)]; c12 = gCaptured[pos1 + int2( 0,  1)]; c22 = gCaptured[pos1 + int2( 1,  1)]; c32 = gCaptured[pos1 + int2( 2,  1)];
    c03 = gCaptured[pos1 + int2(-1,  2)]; c13 = gCaptured[pos1 + int2( 0,  2)]; c23 = gCaptured[pos1 + int2( 1,  2)]; c33 = gCaptured[pos1 + int2( 2,  2)];

    float4 k2 = cubic(offset1.x); float4 k3 = cubic(offset1.y);
    float4 res1 = (c00 * k2.x + c10 * k2.y + c20 * k2.z + c30 * k2.w) * k3.x + (c01 * k2.x + c11 * k2.y + c21 * k2.z + c31 * k2.w) * k3.y + (c02 * k2.x + c12 * k2.y + c22 * k2.z + c32 * k2.w) * k3.z;
    float4 px1_bgra = saturate((c03 * k2.x + c13 * k2.y + c23 * k2.z + c33 * k2.w) * k3.w + res1);
    
    half u_px0 = half(px0_bgra.r * -0.0972f + px0_bgra.g * -0.3342f + px0_bgra.b * 0.4314f + 0.5019f);
    half v_px0 = half(px0_bgra.r * 0.4314f + px0_bgra.g * -0.3982f + px0_bgra.b * -0.0332f + 0.5019f);
    half y_px0 = half(px0_bgra.r * 0.2235f + px0_bgra.g * 0.707325f + px0_bgra.b * 0.06945f);
    float yy_px0 = (float(y_px0) * (255.0f / 256.0f));
    float uu_px0 = (float(u_px0) * (255.0f / 256.0f));
    float vv_px0 = (float(v_px0) * (255.0f / 256.0f));
    
    half u_px1 = half(px1_bgra.r * -0.0972f + px1_bgra.g * -0.3342f + px1_bgra.b * 0.4314f + 0.5019f);
    half v_px1 = half(px1_bgra.r * 0.4314f + px1_bgra.g * -0.3982f + px1_bgra.b * -0.0332f + 0.5019f);
    half y_px1 = half(px1_bgra.r * 0.2235f + px1_bgra.g * 0.707325f + px1_bgra.b * 0.06945f);
    float yy_px1 = (float(y_px1) * (255.0f / 256.0f));
    
    uint u_final = uint(uu_px0 * 255.0f + 0.5f);
    uint y0_final = uint(yy_px0 * 255.0f + 0.5f);
    uint v_final = uint(vv_px0 * 255.0f + 0.5f);
    uint y1_final = uint(yy_px1 * 255.0f + 0.5f);
    
    gOutput[DTid.xy] = u_final | (y0_final << 8) | (v_final << 16) | (y1_final << 24);
}";

        // LANCZOS SHADERS (High Precision Downscaling)
        private const string kComputeShaderBGRAtoARGBLanczos = @"
Texture2D<float4> gCaptured : register(t0);
RWTexture2D<uint> gOutput : register(u0);
SamplerState gSampler : register(s0);

cbuffer Constants : register(b0) {
    uint srcWidth; uint srcHeight; uint dstWidth; uint dstHeight;
    float xRatio; float yRatio; float2 padding;
};

static const float PI = 3.14159265358979323846f;

float sinc(float x) {
    if (x == 0.0f) return 1.0f;
    x = x * PI;
    return sin(x) / x;
}

float lanczos(float x, float taps) {
    return abs(x) < taps ? sinc(x) * sinc(x / taps) : 0.0f;
}

[numthreads(16, 16, 1)]
void main(uint3 DTid : SV_DispatchThreadID)
{
    if (DTid.x >= dstWidth || DTid.y >= dstHeight) return;
    
    // PASSTHROUGH & XRATIO CHECK
    if (xRatio == 1.0 && yRatio == 1.0 && srcWidth == dstWidth && srcHeight == dstHeight)
    {
        float4 bgra = gCaptured[DTid.xy];
        uint a = uint(bgra.a * 255.0 + 0.5);
        uint r = uint(bgra.r * 255.0 + 0.5);
        uint g = uint(bgra.g * 255.0 + 0.5);
        uint b = uint(bgra.b * 255.0 + 0.5);
        
        uint pixel = uint(a) | (uint(r) << 8) | (uint(g) << 16) | (uint(b) << 24);
        gOutput[DTid.xy] = pixel;
        return;
    }
    
    // High-Precision Lanczos-3 Downscaling
    float2 center = float2(DTid.x + 0.5f, DTid.y + 0.5f) * float2(xRatio, yRatio);
    float4 awgt = 0;
    float wtsum = 0;
    float windowSize = max(1.0f, xRatio) * 3.0f; // 3 lobes

    // Brute force 2D kernel search within 6x6 (3 lobes)
    for (float iy = -2.5f; iy <= 2.5f; iy += 1.0f) {
        for (float ix = -2.5f; ix <= 2.5f; ix += 1.0f) {
            float wy = lanczos(float(DTid.y) * yRatio - center.y + iy + 0.5f, 3.0f);
            float wx = lanczos(float(DTid.x) * xRatio - center.x + ix + 0.5f, 3.0f);
            float wt = wx * wy;
            
            int2 pos = int2(center.x + ix, center.y + iy);
            pos = clamp(pos, int2(0,0), int2(srcWidth-1, srcHeight-1));
            
            awgt += gCaptured[pos] * wt;
            wtsum += wt;
        }
    }
    
    float4 bgra = saturate(awgt / wtsum);
    uint alpha = uint(bgra.a * 255.0 + 0.5);
    uint red = uint(bgra.r * 255.0 + 0.5);
    uint green = uint(bgra.g * 255.0 + 0.5);
    uint blue = uint(bgra.b * 255.0 + 0.5);
    
    gOutput[DTid.xy] = uint(alpha) | (uint(red) << 8) | (uint(green) << 16) | (uint(blue) << 24);
}";

        /// <summary>
        /// Each thread filters two output pixels, 2x and 2x+1, over the same 6x6 offsets, each
        /// around its own centre (index + 0.5) * ratio, with reads clamped to the source. Both
        /// weighted sums are divided by wtsum, the total of the first pixel's weights. The 1:1
        /// branch writes full-range values with chroma from the first pixel, while the filtered
        /// branch writes video range with U and V averaged over the pair.
        /// </summary>
        private const string kComputeShaderBGRAtoUYVYLanczos = @"
Texture2D<float4> gCaptured : register(t0);
RWTexture2D<uint> gOutput : register(u0);
SamplerState gSampler : register(s0);

cbuffer Constants : register(b0) {
    uint srcWidth; uint srcHeight; uint dstWidth; uint dstHeight;
    float xRatio; float yRatio; float2 padding;
};

static const float PI = 3.14159265358979323846f;

float sinc(float x) {
    if (x == 0.0f) return 1.0f;
    x = x * PI;
    return sin(x) / x;
}

float lanczos(float x, float taps) {
    return abs(x) < taps ? sinc(x) * sinc(x / taps) : 0.0f;
}

[numthreads(16, 16, 1)]
void main(uint3 DTid : SV_DispatchThreadID)
{
    if (DTid.x >= dstWidth || DTid.y >= dstHeight) return;
    
    // PASSTHROUGH & XRATIO CHECK
    if (xRatio == 1.0 && yRatio == 1.0 && srcWidth == dstWidth && srcHeight == dstHeight)
    {
        float4 px0_bgra = gCaptured[uint2(DTid.x * 2, DTid.y)];
        float4 px1_bgra = gCaptured[uint2(DTid.x * 2 + 1, DTid.y)];
        
        // BT.709 YCbCr conversion
        half u_px0 = half(px0_bgra.r * -0.0972f + px0_bgra.g * -0.3342f + px0_bgra.b * 0.4314f + 0.5019f);
        half v_px0 = half(px0_bgra.r * 0.4314f + px0_bgra.g * -0.3982f + px0_bgra.b * -0.0332f + 0.5019f);
        half y_px0 = half(px0_bgra.r * 0.2235f + px0_bgra.g * 0.707325f + px0_bgra.b * 0.06945f);
        float yy_px0 = (float(y_px0) * (255.0f / 256.0f));
        float uu_px0 = (float(u_px0) * (255.0f / 256.0f));
        float vv_px0 = (float(v_px0) * (255.0f / 256.0f));
        
        half u_px1 = half(px1_bgra.r * -0.0972f + px1_bgra.g * -0.3342f + px1_bgra.b * 0.4314f + 0.5019f);
        half v_px1 = half(px1_bgra.r * 0.4314f + px1_bgra.g * -0.3982f + px1_bgra.b * -0.0332f + 0.5019f);
        half y_px1 = half(px1_bgra.r * 0.2235f + px1_bgra.g * 0.707325f + px1_bgra.b * 0.06945f);
        float yy_px1 = (float(y_px1) * (255.0f / 256.0f));
        
        uint u_final = uint(uu_px0 * 255.0f + 0.5f);
        uint y0_final = uint(yy_px0 * 255.0f + 0.5f);
        uint v_final = uint(vv_px0 * 255.0f + 0.5f);
        uint y1_final = uint(yy_px1 * 255.0f + 0.5f);
        
        uint temp = u_final | (y0_final << 8) | (v_final << 16) | (y1_final << 24);
        gOutput[DTid.xy] = temp;
        return;
    }
    
    // High-Precision Lanczos-3 Downscaling
    float2 center0 = float2((DTid.x * 2) + 0.5f, DTid.y + 0.5f) * float2(xRatio, yRatio);
    float2 center1 = float2((DTid.x * 2 + 1) + 0.5f, DTid.y + 0.5f) * float2(xRatio, yRatio);
    
    float4 awgt0 = 0, awgt1 = 0;
    float wtsum = 0;

    for (float iy = -2.5f; iy <= 2.5f; iy += 1.0f) {
        for (float ix = -2.5f; ix <= 2.5f; ix += 1.0f) {
            float wy = lanczos(float(DTid.y) * yRatio - center0.y + iy + 0.5f, 3.0f);
            float wx = lanczos(float(DTid.x * 2) * xRatio - center0.x + ix + 0.5f, 3.0f);
            float wt1 = lanczos(float(DTid.x * 2 + 1) * xRatio - center1.x + ix + 0.5f, 3.0f) * wy;
            
            awgt0 += gCaptured[int2(clamp(center0.x + ix, 0, srcWidth-1), clamp(center0.y + iy, 0, srcHeight-1))] * (wx * wy);
            awgt1 += gCaptured[int2(clamp(center1.x + ix, 0, srcWidth-1), clamp(center1.y + iy, 0, srcHeight-1))] * wt1;
            wtsum += wx * wy;
        }
    }
    
    float4 px0_bgra = saturate(awgt0 / wtsum);
    float4 px1_bgra = saturate(awgt1 / wtsum);
    
    half u_px0 = half(px0_bgra.r * -0.0972f + px0_bgra.g * -0.3342f + px0_bgra.b * 0.4314f + 0.5019f);
    half v_px0 = half(px0_bgra.r * 0.4314f + px0_bgra.g * -0.3982f + px0_bgra.b * -0.0332f + 0.5019f);
    half y_px0 = half(px0_bgra.r * 0.2235f + px0_bgra.g * 0.707325f + px0_bgra.b * 0.06945f);
    float yy_px0 = (float(y_px0) * (219.0f / 256.0f)) + (16.0f / 256.0f);
    float uu_px0 = (float(u_px0) * (224.0f / 256.0f)) + (16.0f / 256.0f);
    float vv_px0 = (float(v_px0) * (224.0f / 256.0f)) + (16.0f / 256.0f);
    
    half u_px1 = half(px1_bgra.r * -0.0972f + px1_bgra.g * -0.3342f + px1_bgra.b * 0.4314f + 0.5019f);
    half v_px1 = half(px1_bgra.r * 0.4314f + px1_bgra.g * -0.3982f + px1_bgra.b * -0.0332f + 0.5019f);
    half y_px1 = half(px1_bgra.r * 0.2235f + px1_bgra.g * 0.707325f + px1_bgra.b * 0.06945f);
    float yy_px1 = (float(y_px1) * (219.0f / 256.0f)) + (16.0f / 256.0f);
    float uu_px1 = (float(u_px1) * (224.0f / 256.0f)) + (16.0f / 256.0f);
    float vv_px1 = (float(v_px1) * (224.0f / 256.0f)) + (16.0f / 256.0f);
    
    uint u_final = uint(((uu_px0 + uu_px1) / 2.0f) * 255.0f + 0.5f);
    uint y0_final = uint(yy_px0 * 255.0f + 0.5f);
    uint v_final = uint(((vv_px0 + vv_px1) / 2.0f) * 255.0f + 0.5f);
    uint y1_final = uint(yy_px1 * 255.0f + 0.5f);
    
    uint pixel = u_final | (y0_final << 8) | (v_final << 16) | (y1_final << 24);
    gOutput[DTid.xy] = pixel;
}";

        /// <summary>
        /// 1:1 copy for a source the size of the output: each thread loads its own pixel and
        /// writes it opaque as A, R, G, B bytes.
        /// </summary>
        private const string kComputeShaderBGRAtoARGBPassthrough = @"
Texture2D<float4> gCaptured : register(t0);
RWTexture2D<uint> gOutput : register(u0);

cbuffer Constants : register(b0)
{
    uint srcWidth;
    uint srcHeight;
    uint dstWidth;
    uint dstHeight;
    float xRatio;
    float yRatio;
    float2 padding;
};

[numthreads(16, 16, 1)]
void main(uint3 DTid : SV_DispatchThreadID)
{
    if (DTid.x >= dstWidth || DTid.y >= dstHeight) return;
    float4 bgra = gCaptured[DTid.xy];
    uint r = uint(bgra.r * 255.0f + 0.5f);
    uint g = uint(bgra.g * 255.0f + 0.5f);
    uint b = uint(bgra.b * 255.0f + 0.5f);
    gOutput[DTid.xy] = 0xFF | (r << 8) | (g << 16) | (b << 24);
}";

        /// <summary>
        /// 1:1 UYVY for a source the size of the output: one thread per pixel pair of the
        /// half-width texture, BT.709 video range, chroma from the pair's average, bytes U, Y0, V,
        /// Y1 as in the multi-monitor composite.
        /// </summary>
        private const string kComputeShaderBGRAtoUYVYPassthrough = @"
Texture2D<float4> gCaptured : register(t0);
RWTexture2D<uint> gOutput : register(u0);

cbuffer Constants : register(b0)
{
    uint srcWidth;
    uint srcHeight;
    uint dstWidth;
    uint dstHeight;
    float xRatio;
    float yRatio;
    float2 padding;
};

static const float3 yCoeff = float3(0.2126f, 0.7152f, 0.0722f) * (219.0f / 255.0f);
static const float3 uCoeff = float3(-0.1146f, -0.3854f, 0.5f) * (224.0f / 255.0f);
static const float3 vCoeff = float3(0.5f, -0.4542f, -0.0458f) * (224.0f / 255.0f);

[numthreads(16, 16, 1)]
void main(uint3 DTid : SV_DispatchThreadID)
{
    uint x = DTid.x * 2;
    if (x >= dstWidth || DTid.y >= dstHeight) return;
    float3 rgb0 = gCaptured[uint2(x, DTid.y)].rgb;
    float3 rgb1 = gCaptured[uint2(min(x + 1, dstWidth - 1), DTid.y)].rgb;
    float3 rgbAvg = (rgb0 + rgb1) * 0.5f;
    float y0 = clamp(16.0f/255.0f + dot(rgb0, yCoeff), 16.0f/255.0f, 235.0f/255.0f);
    float y1 = clamp(16.0f/255.0f + dot(rgb1, yCoeff), 16.0f/255.0f, 235.0f/255.0f);
    float u = clamp(128.0f/255.0f + dot(rgbAvg, uCoeff), 16.0f/255.0f, 240.0f/255.0f);
    float v = clamp(128.0f/255.0f + dot(rgbAvg, vCoeff), 16.0f/255.0f, 240.0f/255.0f);
    uint ub = uint(u * 255.0f + 0.5f);
    uint y0b = uint(y0 * 255.0f + 0.5f);
    uint vb = uint(v * 255.0f + 0.5f);
    uint y1b = uint(y1 * 255.0f + 0.5f);
    gOutput[DTid.xy] = ub | (y0b << 8) | (vb << 16) | (y1b << 24);
}";

        #endregion
        
        // Screen capture resources
        private Device m_device;
        /// <summary>
        /// Source-size B8G8R8A8_UNorm staging texture with CPU read access. Initialize creates it
        /// whether or not GPU acceleration succeeds later.
        /// </summary>
        private Texture2D m_stagingTexture;
        private DeviceContext m_context;
        /// <summary>
        /// Created in Initialize against m_device for the output found at m_adapterIndex and
        /// m_outputIndex.
        /// </summary>
        private OutputDuplication m_outputDuplication;
        /// <summary>
        /// Positions in the enumeration order that GetMonitors reports. Initialize uses them to
        /// look the adapter and output up again.
        /// </summary>
        private int m_adapterIndex;
        private int m_outputIndex;
        
        // Monitor position for window-to-cursor conversion
        private int m_monitorLeft;
        private int m_monitorTop;
        
        // Output resources
        private int m_sourceWidth;
        /// <summary>
        /// The source size comes from the monitor's desktop bounds and the output size from the
        /// caller. The ratios in the constant buffer are source divided by output.
        /// </summary>
        private int m_sourceHeight;
        private int m_outputWidth;
        private int m_outputHeight;
        
        /// <summary>
        /// Read-only views of the sizes stored by Initialize.
        /// </summary>
        public int SourceWidth => m_sourceWidth;
        public int SourceHeight => m_sourceHeight;
        public int OutputWidth => m_outputWidth;
        public int OutputHeight => m_outputHeight;
        
        // Output format tracking
        private OutputPixelFormat m_outputFormat = OutputPixelFormat.ARGB8;
        
        // Disposal flags
        private bool m_disposed = false;
        
        public bool IsDisposed => m_disposed;
        
        // Shader bytecode cache
        private static byte[] s_bytecodeARGB;
        /// <summary>
        /// One bytecode array per shader source, filled by EnsureShadersCached and shared by every
        /// instance. Shader objects are bound to a device, so each instance builds its own from
        /// these arrays.
        /// </summary>
        private static byte[] s_bytecodeUYVY;
        private static byte[] s_bytecodeARGBPoint;
        private static byte[] s_bytecodeUYVYPoint;
        private static byte[] s_bytecodeARGBBicubic;
        private static byte[] s_bytecodeUYVYBicubic;
        private static byte[] s_bytecodeARGBLanczos;
        private static byte[] s_bytecodeUYVYLanczos;
        private static byte[] s_bytecodeARGBPassthrough;
        private static byte[] s_bytecodeUYVYPassthrough;
        /// <summary>
        /// Serialises first-time compilation, so concurrent Initialize calls on different instances
        /// compile each source only once.
        /// </summary>
        private static readonly object s_shaderCacheLock = new object();
        /// <summary>
        /// Set only after all ten sources compile. If any compile throws, it stays false and the
        /// next call tries all ten again.
        /// </summary>
        private static bool s_shadersCached = false;
        /// <summary>
        /// Separate flag for the panoramic bytecode; EnsureShadersCached does not set it.
        /// </summary>
        private static bool s_panoramicShadersCached = false;
        
        /// <summary>
        /// Runs once before the type is first used and fills both 256-entry tables, so any byte
        /// value can index them without a range check.
        /// </summary>
        static ScreenCaptureDXGI()
        {
            // Initialize scaling lookup tables
            s_8to10_SMPTE = new ushort[256];
            s_8to12_Full = new ushort[256];
            for (int i = 0; i < 256; i++)
            {
                // Scales 0..255 onto 876 steps above the black code 64, with the +127 rounding to
                // nearest: 0 gives 64, 128 gives 504 and 255 gives 940.
                s_8to10_SMPTE[i] = (ushort)(64 + ((i * 876 + 127) / 255));
                // Bit replication: the byte is moved up four bits and its top nibble copied into
                // the low four. So 0 gives 0, 128 gives 2056 and 255 gives 4095, spanning the full
                // 12-bit range.
                s_8to12_Full[i] = (ushort)((i << 4) | (i >> 4));
            }
        }
        
        /// <summary>
        /// Walks every DXGI adapter and each of its outputs, turning an output's desktop bounds
        /// into one DXGIMonitorInfo. AdapterIndex and OutputIndex record where the output was
        /// found, so Initialize can reopen the same output.
        /// </summary>
        public static List<DXGIMonitorInfo> GetMonitors()
        {
            var monitors = new List<DXGIMonitorInfo>();
            // Counts across all adapters in enumeration order, so the first output of the second
            // adapter follows the last output of the first adapter.
            int globalIndex = 1;  // 1-based index for screen capture selection (matches GDI)
            
            // The factory, adapters and outputs are COM objects released by the using blocks as
            // soon as each description is read. A DXGI exception here is not caught and reaches
            // the caller.
            using (var factory = new Factory1())
            {
                // GetAdapterCount1 is read again on each pass; an adapter with no outputs adds no
                // entry.
                for (int adapterIdx = 0; adapterIdx < factory.GetAdapterCount1(); adapterIdx++)
                {
                    using (var adapter = factory.GetAdapter1(adapterIdx))
                    {
                        for (int outputIdx = 0; outputIdx < adapter.GetOutputCount(); outputIdx++)
                        {
                            using (var output = adapter.GetOutput(outputIdx))
                            {
                                var desc = output.Description;
                                bool isPrimary = false;
                                
                                // Determine primary monitor by checking bounds against desktop
                                IntPtr hMonitor = MonitorFromPoint(
                                    new POINT { 
                                        x = (desc.DesktopBounds.Left + desc.DesktopBounds.Right) / 2, 
                                        y = (desc.DesktopBounds.Top + desc.DesktopBounds.Bottom) / 2 
                                    }, 
                                    1u);
                                
                                // With flag 1 (MONITOR_DEFAULTTOPRIMARY), a centre point on no
                                // monitor still yields the primary's handle. The bounds comparison
                                // below is therefore what stops a different output from being
                                // marked primary.
                                if (hMonitor != IntPtr.Zero)
                                {
                                    MONITORINFO mi = new MONITORINFO();
                                    // GetMonitorInfo needs cbSize set to the structure size before
                                    // the call.
                                    mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                                    if (GetMonitorInfo(hMonitor, ref mi))
                                    {
                                        // 1 = MONITORINFOF_PRIMARY
                                        isPrimary = (mi.dwFlags & 1) != 0 && 
                                                    mi.rcMonitor.Left == desc.DesktopBounds.Left &&
                                                    mi.rcMonitor.Top == desc.DesktopBounds.Top;
                                    }
                                }

                                // Width and height are differences of the desktop bounds: left
                                // -1920 and right 0 give a width of 1920 and a Left of -1920.
                                monitors.Add(new DXGIMonitorInfo
                                {
                                    AdapterIndex = adapterIdx,
                                    OutputIndex = outputIdx,
                                    DeviceName = desc.DeviceName,
                                    Width = desc.DesktopBounds.Right - desc.DesktopBounds.Left,
                                    Height = desc.DesktopBounds.Bottom - desc.DesktopBounds.Top,
                                    Left = desc.DesktopBounds.Left,
                                    Top = desc.DesktopBounds.Top,
                                    Index = globalIndex++,
                                    IsPrimary = isPrimary
                                });
                            }
                        }
                    }
                }
            }
            
            // Empty when DXGI reports no adapters or no outputs.
            return monitors;
        }
        
        /// <summary>
        /// Passes null for both device and context, so this overload always has Initialize create a
        /// device of its own.
        /// </summary>
        public bool Initialize(DXGIMonitorInfo monitor, int outputWidth, int outputHeight, OutputPixelFormat outputFormat = OutputPixelFormat.ARGB8)
        {
            return Initialize(monitor, outputWidth, outputHeight, outputFormat, null, null);
        }
        
        /// <summary>
        /// Returns false, after Cleanup, when any step before GPU setup throws, for example an
        /// adapter or output index no longer present or DuplicateOutput failing. GPU setup errors
        /// are caught inside InitializeGpuAcceleration and do not change the result.
        /// </summary>
        public bool Initialize(DXGIMonitorInfo monitor, int outputWidth, int outputHeight, OutputPixelFormat outputFormat, 
                               Device sharedDevice, DeviceContext sharedContext)
        {
            try
            {
                // The sizes and format stored here are read by PrecomputeScalingTables and
                // InitializeGpuAcceleration, so they must be set before either of those runs.
                m_adapterIndex = monitor.AdapterIndex;
                m_outputIndex = monitor.OutputIndex;
                m_sourceWidth = monitor.Width;
                m_sourceHeight = monitor.Height;
                m_outputWidth = outputWidth;
                m_outputHeight = outputHeight;
                m_outputFormat = outputFormat;  // Store output format
                
                // Check if scaling is needed
                m_needsScaling = (m_sourceWidth != m_outputWidth) || (m_sourceHeight != m_outputHeight);
                
                m_numCores = Math.Max(1, Environment.ProcessorCount);
                m_monitorLeft = monitor.Left;  // Store for multi-monitor cursor position conversion
                m_monitorTop = monitor.Top;
                m_numCores = Math.Max(1, Environment.ProcessorCount);
                
                // Calculate cursor scale based on ACTUAL OUTPUT height (not capture region)
                // This ensures cursor appears at consistent visual size on display
                // 1080p = 1.0x, 4K = 2.0x, 8K = 4.0x - cursor scales with the final output resolution
                m_cursorScale = Math.Max(1.0f, (float)outputHeight / 1080.0f);
                m_cursorDebugLogged = false;  // Reset debug log for re-initialization
                Debug.LogEvent(string.Format("Cursor scale: {0:F2} (outputHeight={1}, baseSize={2}, effectiveSize={3})", 
                    m_cursorScale, outputHeight, kBaseCursorSize, (int)(kBaseCursorSize * m_cursorScale)));
                
                // Row bytes: 4 bytes per output pixel
                m_destRowBytes = m_outputWidth * 4;
                m_deckLinkRowBytes = m_destRowBytes;
                
                // Create D3D11 device
                if (sharedDevice != null && sharedContext != null)
                {
                    // Reuse existing device (faster!)
                    m_device = sharedDevice;
                    m_context = sharedContext;
                    // Records whether this instance created the device; the other branch sets it
                    // true.
                    m_ownsDevice = false;
                    
                    // Get adapter from existing device
                    using (var factory = new Factory1())
                    using (var adapter = factory.GetAdapter1(m_adapterIndex))
                    using (var output = adapter.GetOutput(m_outputIndex))
                    using (var output1 = output.QueryInterface<Output1>())
                    {
                        // Duplication is opened on the shared device. The factory, adapter and
                        // outputs are looked up only to reach Output1, and are released once the
                        // call returns.
                        m_outputDuplication = output1.DuplicateOutput(m_device);
                    }
                }
                else
                {
                    // Create new device
                    using (var factory = new Factory1())
                    using (var adapter = factory.GetAdapter1(m_adapterIndex))
                    {
                        // The device is created on the same adapter, found by index, that owns the
                        // output, so the duplication and the textures live on one GPU.
                        m_device = new Device(adapter, DeviceCreationFlags.BgraSupport);
                        m_context = m_device.ImmediateContext;
                        m_ownsDevice = true;
                        
                        using (var output = adapter.GetOutput(m_outputIndex))
                        using (var output1 = output.QueryInterface<Output1>())
                        {
                            m_outputDuplication = output1.DuplicateOutput(m_device);
                        }
                    }
                }
                
                // Create staging texture for CPU reading
                m_stagingTexture = new Texture2D(m_device, new Texture2DDescription
                {
                    Width = m_sourceWidth,
                    Height = m_sourceHeight,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                    BindFlags = BindFlags.None,
                    CpuAccessFlags = CpuAccessFlags.Read,
                    OptionFlags = ResourceOptionFlags.None
                });
                
                // Pre-compute scaling lookup tables
                if (m_needsScaling)
                {
                    // Only a scaled capture builds the source-offset and weight arrays; a 1:1
                    // capture skips them.
                    PrecomputeScalingTables();
                }
                
                // Initialize GPU acceleration if requested
                InitializeGpuAcceleration();
                
                // Reached even when GPU setup failed, because InitializeGpuAcceleration catches
                // its own errors; UseGpuAcceleration then reads false.
                return true;
            }
            catch (Exception)
            {
                Cleanup();
                return false;
            }
        }
        
        /// <summary>
        /// Compiles all ten conversion sources as cs_5_0 with entry point main. cs_5_0 needs
        /// Feature Level 11.0, which InitializeGpuAcceleration checks before calling here.
        /// </summary>
        private static void EnsureShadersCached()
        {
            // Fast path without taking the lock once every source has been compiled.
            if (s_shadersCached) return;
            
            lock (s_shaderCacheLock)
            {
                // Checked again under the lock, so a thread that waited while another compiled
                // does not compile a second time.
                if (s_shadersCached) return;
                
                Debug.LogEvent("GPU acceleration: First-time shader compilation (will be cached for future use)...");
                // The timing covers only this first compilation; later instances leave through the
                // checks above and log nothing here.
                var compileStopwatch = System.Diagnostics.Stopwatch.StartNew();
                
                    // Compile standard 8-bit shaders
                    using (var result = ShaderBytecode.Compile(kComputeShaderBGRAtoARGB, "main", "cs_5_0", ShaderFlags.OptimizationLevel3))
                    {
                        // A compile error throws and leaves s_shadersCached false. The exception
                        // reaches the catch in InitializeGpuAcceleration, which turns the GPU path
                        // off.
                        if (result.HasErrors) throw new Exception("ARGB shader: " + result.Message);
                        s_bytecodeARGB = result.Bytecode.Data;
                    }
                    
                    using (var result = ShaderBytecode.Compile(kComputeShaderBGRAtoUYVY, "main", "cs_5_0", ShaderFlags.OptimizationLevel3))
                    {
                        if (result.HasErrors) throw new Exception("UYVY shader: " + result.Message);
                        s_bytecodeUYVY = result.Bytecode.Data;
                    }
                    
                    using (var result = ShaderBytecode.Compile(kComputeShaderBGRAtoARGBPoint, "main", "cs_5_0", ShaderFlags.OptimizationLevel3))
                    {
                        if (result.HasErrors) throw new Exception("ARGB Point shader: " + result.Message);
                        s_bytecodeARGBPoint = result.Bytecode.Data;
                    }
                    
                    using (var result = ShaderBytecode.Compile(kComputeShaderBGRAtoUYVYPoint, "main", "cs_5_0", ShaderFlags.OptimizationLevel3))
                    {
                        if (result.HasErrors) throw new Exception("UYVY Point shader: " + result.Message);
                        s_bytecodeUYVYPoint = result.Bytecode.Data;
                    }
                    
                    using (var result = ShaderBytecode.Compile(kComputeShaderBGRAtoARGBBicubic, "main", "cs_5_0", ShaderFlags.OptimizationLevel3))
                    {
                        if (result.HasErrors) throw new Exception("ARGB Bicubic shader: " + result.Message);
                        s_bytecodeARGBBicubic = result.Bytecode.Data;
                    }
                    
                    using (var result = ShaderBytecode.Compile(kComputeShaderBGRAtoUYVYBicubic, "main", "cs_5_0", ShaderFlags.OptimizationLevel3))
                    {
                        if (result.HasErrors) throw new Exception("UYVY Bicubic shader: " + result.Message);
                        s_bytecodeUYVYBicubic = result.Bytecode.Data;
                    }
                    
                    using (var result = ShaderBytecode.Compile(kComputeShaderBGRAtoARGBLanczos, "main", "cs_5_0", ShaderFlags.OptimizationLevel3))
                    {
                        if (result.HasErrors) throw new Exception("ARGB Lanczos shader: " + result.Message);
                        s_bytecodeARGBLanczos = result.Bytecode.Data;
                    }
                    
                    using (var result = ShaderBytecode.Compile(kComputeShaderBGRAtoUYVYLanczos, "main", "cs_5_0", ShaderFlags.OptimizationLevel3))
                    {
                        if (result.HasErrors) throw new Exception("UYVY Lanczos shader: " + result.Message);
                        s_bytecodeUYVYLanczos = result.Bytecode.Data;
                    }
                    
                    // A failure in the last two compiles leaves the earlier arrays filled but the
                    // flag false, so the next call compiles all ten again.
                    using (var result = ShaderBytecode.Compile(kComputeShaderBGRAtoARGBPassthrough, "main", "cs_5_0", ShaderFlags.OptimizationLevel3))
                    {
                        if (result.HasErrors) throw new Exception("ARGB Passthrough shader: " + result.Message);
                        s_bytecodeARGBPassthrough = result.Bytecode.Data;
                    }

                    using (var result = ShaderBytecode.Compile(kComputeShaderBGRAtoUYVYPassthrough, "main", "cs_5_0", ShaderFlags.OptimizationLevel3))
                    {
                        if (result.HasErrors) throw new Exception("UYVY Passthrough shader: " + result.Message);
                        s_bytecodeUYVYPassthrough = result.Bytecode.Data;
                    }
                    
                s_shadersCached = true;
                
                compileStopwatch.Stop();
                Debug.LogEvent($"GPU acceleration: Shader compilation complete ({compileStopwatch.ElapsedMilliseconds}ms) - cached for instant reuse");
            }
        }
        
        /// <summary>
        /// Builds every GPU object for the sizes already stored by Initialize, which must have set
        /// m_device, m_context and both sizes first. It resets state, checks the feature level,
        /// fills the bytecode cache, creates shaders, textures, views, the buffer and samplers,
        /// then uploads the constants. Any exception is logged and caught here.
        /// </summary>
        private void InitializeGpuAcceleration()
        {
            // Resetting first means that an early return or a caught exception leaves the GPU path
            // off, with both counters at zero.
            m_gpuAccelAvailable = false;
            m_gpuFirstCaptureLogged = false;
            m_gpuFirstYUVCaptureLogged = false;
            m_gpuCaptureCount = 0;
            m_cpuCaptureCount = 0;
            
            try
            {
                // Get GPU information
                string gpuVendor = "Unknown GPU";
                // Used only for the log line: the DXGI device leads to its adapter, whose
                // description names the GPU. Trailing NUL characters are trimmed, and any null
                // along the chain falls back to Unknown GPU.
                var dxgiDevice = m_device.QueryInterface<SharpDX.DXGI.Device>();
                var adapter = dxgiDevice?.GetParent<SharpDX.DXGI.Adapter>();
                var desc = adapter?.Description;
                gpuVendor = desc?.Description?.TrimEnd('\0') ?? "Unknown GPU";
                adapter?.Dispose();
                dxgiDevice?.Dispose();
                
                Debug.LogEvent($"GPU acceleration: Initializing on {gpuVendor} (Feature Level: {m_device.FeatureLevel})");
                
                // Check if feature level supports compute shaders
                if (m_device.FeatureLevel < SharpDX.Direct3D.FeatureLevel.Level_11_0)
                {
                    Debug.LogError($"GPU acceleration: Device does not support compute shaders (requires D3D Feature Level 11.0, have {m_device.FeatureLevel})");
                    // Returns before anything is created, so nothing needs releasing and
                    // m_gpuAccelAvailable stays false.
                    return;
                }
                
                // Compile compute shaders
                    Debug.LogEvent("GPU acceleration: Compiling compute shaders...");
                    
                    // Ensure base 8-bit shaders are compiled/cached
                    EnsureShadersCached();
                    
                    // Create base shaders (reuse cached bytecode)
                    m_csConvertScale = new ComputeShader(m_device, s_bytecodeARGB, null);
                    // Shader objects belong to m_device, so each instance creates its own from the
                    // shared bytecode. One is built per mode here, so OutputScalingMode can change
                    // without rebuilding anything.
                    m_csConvertScaleYUV = new ComputeShader(m_device, s_bytecodeUYVY, null);
                    
                    m_csConvertScalePoint = new ComputeShader(m_device, s_bytecodeARGBPoint, null);
                    m_csConvertScaleYUVPoint = new ComputeShader(m_device, s_bytecodeUYVYPoint, null);
                    
                    // Bicubic shaders
                    m_csConvertScaleBicubic = new ComputeShader(m_device, s_bytecodeARGBBicubic, null);
                    m_csConvertScaleYUVBicubic = new ComputeShader(m_device, s_bytecodeUYVYBicubic, null);
                    
                    // Lanczos is high-quality GPU shader
                    m_csConvertScaleLanczos = new ComputeShader(m_device, s_bytecodeARGBLanczos, null);
                    m_csConvertScaleYUVLanczos = new ComputeShader(m_device, s_bytecodeUYVYLanczos, null);
                    
                    // 8-bit Passthrough
                    m_csConvertPassthrough = new ComputeShader(m_device, s_bytecodeARGBPassthrough, null);
                    m_csConvertPassthroughYUV = new ComputeShader(m_device, s_bytecodeUYVYPassthrough, null);
                
                // Create GPU textures
                Debug.LogEvent("GPU acceleration: Creating GPU textures and views...");

                // Create output textures (UAV)
                // Packed 32-bit output format
                m_gpuOutputTexture = new Texture2D(m_device, new Texture2DDescription
                {
                    Width = m_outputWidth,
                    Height = m_outputHeight,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = SharpDX.DXGI.Format.R32_UInt,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.UnorderedAccess,
                    CpuAccessFlags = CpuAccessFlags.None,
                    OptionFlags = ResourceOptionFlags.None
                });
                
                // YUV output texture (for chroma subsampled or passthrough)
                m_gpuOutputTextureYUV = new Texture2D(m_device, new Texture2DDescription
                {
                    Width = m_outputWidth / 2,
                    Height = m_outputHeight,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = SharpDX.DXGI.Format.R32_UInt,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.UnorderedAccess,
                    CpuAccessFlags = CpuAccessFlags.None,
                    OptionFlags = ResourceOptionFlags.None
                });
                
                // Staging textures for CPU readback (Standard)
                m_gpuStagingTexture = new Texture2D(m_device, new Texture2DDescription
                {
                    Width = m_outputWidth,
                    Height = m_outputHeight,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = SharpDX.DXGI.Format.R32_UInt,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                    BindFlags = BindFlags.None,
                    CpuAccessFlags = CpuAccessFlags.Read,
                    OptionFlags = ResourceOptionFlags.None
                });
                
                m_gpuStagingTextureYUV = new Texture2D(m_device, new Texture2DDescription
                {
                    Width = m_outputWidth / 2,
                    Height = m_outputHeight,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = SharpDX.DXGI.Format.R32_UInt,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                    BindFlags = BindFlags.None,
                    CpuAccessFlags = CpuAccessFlags.Read,
                    OptionFlags = ResourceOptionFlags.None
                });
                
                // Create unordered access views (UAV)
                m_gpuOutputUAV = new UnorderedAccessView(m_device, m_gpuOutputTexture);
                // Each view is tied to its texture. R32_UInt matches the uint RWTexture2D that
                // every shader string declares at u0.
                m_gpuOutputUAVYUV = new UnorderedAccessView(m_device, m_gpuOutputTextureYUV);
                
                // Create constant buffer (unified for all shaders)
                m_gpuConstantBuffer = new Buffer(
                    m_device,
                    Utilities.SizeOf<GpuConstants>(),
                    ResourceUsage.Dynamic,
                    BindFlags.ConstantBuffer,
                    CpuAccessFlags.Write,
                    ResourceOptionFlags.None,
                    0);
                
                // Create sampler state (linear filtering, clamped edges)
                m_gpuSamplerState = new SamplerState(m_device, new SamplerStateDescription
                {
                    Filter = Filter.MinMagMipLinear,
                    AddressU = TextureAddressMode.Clamp,
                    AddressV = TextureAddressMode.Clamp,
                    AddressW = TextureAddressMode.Clamp,
                    MaximumAnisotropy = 1,
                    ComparisonFunction = Comparison.Never,
                    MinimumLod = 0,
                    MaximumLod = float.MaxValue
                });
                // Point filtering for the nearest-neighbour shaders
                m_gpuPointSamplerState = new SamplerState(m_device, new SamplerStateDescription
                {
                    Filter = Filter.MinMagMipPoint,
                    AddressU = TextureAddressMode.Clamp,
                    AddressV = TextureAddressMode.Clamp,
                    AddressW = TextureAddressMode.Clamp,
                    MaximumAnisotropy = 1,
                    ComparisonFunction = Comparison.Never,
                    MinimumLod = 0,
                    MaximumLod = float.MaxValue
                });
                
                // Create GPU texture for captured screen data
                m_gpuCapturedTexture = new Texture2D(m_device, new Texture2DDescription
                {
                    Width = m_sourceWidth,
                    Height = m_sourceHeight,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.ShaderResource,
                    CpuAccessFlags = CpuAccessFlags.None,
                    OptionFlags = ResourceOptionFlags.None
                });
                
                m_gpuCapturedSRV = new ShaderResourceView(m_device, m_gpuCapturedTexture);
                
                // Pre-compute constants and upload to GPU
                var constants = new GpuConstants
                {
                    srcWidth = (uint)m_sourceWidth,
                    srcHeight = (uint)m_sourceHeight,
                    dstWidth = (uint)m_outputWidth,
                    dstHeight = (uint)m_outputHeight,
                    xRatio = (float)m_sourceWidth / m_outputWidth,
                    yRatio = (float)m_sourceHeight / m_outputHeight,
                    padding0 = 0,  // Must match HLSL float2 padding
                    padding1 = 0
                };
                
                // Computed once. A 3840x2160 source sent to 1920x1080 gives xRatio and yRatio of
                // 2.0, while equal sizes give exactly 1.0, so the shaders' xRatio == 1.0 test
                // holds for a 1:1 capture. The two padding words fill the float2 at the end of the
                // cbuffer, and the whole struct is written into the WriteDiscard mapping in one
                // block.
                Utilities.Write(
                    m_context.MapSubresource(m_gpuConstantBuffer, 0, SharpDX.Direct3D11.MapMode.WriteDiscard, 
                        SharpDX.Direct3D11.MapFlags.None).DataPointer, ref constants);
                // The buffer must be unmapped before a dispatch can read it.
                m_context.UnmapSubresource(m_gpuConstantBuffer, 0);
                
                // Set only after the last GPU object exists and the constants are uploaded, so
                // true means every resource built above is present.
                m_gpuAccelAvailable = true;
                
                // Recomputed the same way as m_needsScaling, for the log line only.
                bool needsScaling = (m_sourceWidth != m_outputWidth) || (m_sourceHeight != m_outputHeight);
                
                Debug.LogEvent("GPU acceleration: ENABLED (RGB + YUV) - " + gpuVendor);
                Debug.LogEvent($"GPU acceleration: Source={m_sourceWidth}x{m_sourceHeight}, Output={m_outputWidth}x{m_outputHeight}, Scaling={(needsScaling ? "Yes" : "No")}");
            }
            catch (Exception ex)
            {
                Debug.LogError("GPU acceleration: Initialization failed - " + ex.Message);
                
                // Clean up partial resources
                CleanupGpuResources();
                
                // Initialize does not see this failure and still returns true.
                m_gpuAccelAvailable = false;
                Debug.LogEvent("GPU acceleration: DISABLED - will use CPU path");
            }
        }
    }
}
