/*
 * Builds and runs the GPU compute path that stitches up to four captured monitor textures into one
 * wide panoramic frame and copies that frame into a DeckLink video frame.
 * InitializePanoramicShader compiles six compute kernels from HLSL text: bilinear, bicubic and
 * Lanczos, each in a 32-bit ARGB form and a packed 2vuy YUV form. The bytecode goes into static
 * fields the first time, so later calls skip compilation and only build this instance's shader
 * objects and constant buffer. ComposePanoramicGPU creates those on first use and sizes its output
 * and staging textures through EnsureComposeTextures. It then uploads the layout constants,
 * dispatches the chosen kernel, copies the result to the staging texture and maps it to copy row
 * by row into the destination frame. Failures are logged and reported as false rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.D3DCompiler;
using AlphaMode = SharpDX.DXGI.AlphaMode;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace ScreenLink
{
    public partial class ScreenCaptureDXGI : IDisposable
    {
        /// <summary>
        /// Creates this instance's six panoramic compute shaders and its dynamic constant buffer on
        /// m_device. HLSL is compiled only while s_panoramicShadersCached is false. The resulting
        /// bytecode is kept in static fields shared by all instances, so later calls, including
        /// those from instances on other devices, only build device objects from it. A compile
        /// error throws with the compiler message and leaves the flag false, so the next call
        /// compiles everything again. ComposePanoramicGPU calls this whenever
        /// m_csPanoramicComposite is still null.
        /// </summary>
        private void InitializePanoramicShader()
        {
            // Shared declarations prepended to every kernel. The slots match the bindings in
            // ComposePanoramicGPU: constants at b0, monitor textures at t0 to t3, the sampler at
            // s0 and the R32_UInt output at u0. The header is eight 4-byte values, 32 bytes, and
            // each monitor block is eight more. Every block therefore starts on a 16-byte register
            // boundary, and the whole buffer is 160 bytes. The C# PanoramicConstants struct must
            // keep exactly this order and packing, or the kernels read shifted values.
            string commonShaderHeader = @"
            cbuffer Constants : register(b0)
            {
                uint destWidth;
                uint destHeight;
                float viewportX;
                float invOutputScale;
                uint monitorCount;
                uint padding1;
                uint padding2;
                uint padding3;
                // Monitor 1
                float mon1NormLeft;
                float mon1NormRight;
                float mon1InvScale;
                uint mon1SrcWidth;
                uint mon1SrcHeight;
                uint mon1Padding1;
                uint mon1Padding2;
                uint mon1Padding3;
                // Monitor 2
                float mon2NormLeft;
                float mon2NormRight;
                float mon2InvScale;
                uint mon2SrcWidth;
                uint mon2SrcHeight;
                uint mon2Padding1;
                uint mon2Padding2;
                uint mon2Padding3;
                // Monitor 3
                float mon3NormLeft;
                float mon3NormRight;
                float mon3InvScale;
                uint mon3SrcWidth;
                uint mon3SrcHeight;
                uint mon3Padding1;
                uint mon3Padding2;
                uint mon3Padding3;
                // Monitor 4
                float mon4NormLeft;
                float mon4NormRight;
                float mon4InvScale;
                uint mon4SrcWidth;
                uint mon4SrcHeight;
                uint mon4Padding1;
                uint mon4Padding2;
                uint mon4Padding3;
            };

            Texture2D<float4> monitor1 : register(t0);
            Texture2D<float4> monitor2 : register(t1);
            Texture2D<float4> monitor3 : register(t2);
            Texture2D<float4> monitor4 : register(t3);
            SamplerState linearSampler : register(s0);
            RWTexture2D<uint> output : register(u0);
            ";

            // Only the flag test happens under the lock. The six compilations below run outside
            // it.
            lock (s_shaderCacheLock)
            {
                // Cache hit: skip compilation, wrap the stored bytecode in shader objects for this
                // device and return.
                if (s_panoramicShadersCached)
                {
                    // Direct3D 11 shader objects belong to the device that created them, so each
                    // instance builds its own from the shared bytecode.
                    m_csPanoramicComposite = new ComputeShader(m_device, s_bytecodePanoramicBilinear);
                    m_csPanoramicCompositeYUV = new ComputeShader(m_device, s_bytecodePanoramicBilinearYUV);
                    m_csPanoramicCompositeBicubic = new ComputeShader(m_device, s_bytecodePanoramicBicubic);
                    m_csPanoramicCompositeYUVBicubic = new ComputeShader(m_device, s_bytecodePanoramicBicubicYUV);
                    m_csPanoramicCompositeLanczos = new ComputeShader(m_device, s_bytecodePanoramicLanczos);
                    m_csPanoramicCompositeYUVLanczos = new ComputeShader(m_device, s_bytecodePanoramicLanczosYUV);
                    // Dynamic with CPU write access, so ComposePanoramicGPU can refill it every
                    // frame with MapSubresource and WriteDiscard. Its size comes from the C#
                    // struct, so a field added there must also be added to the cbuffer in the
                    // header, in the same position.
                    m_gpuPanoramicConstantBuffer = new SharpDX.Direct3D11.Buffer(m_device, Utilities.SizeOf<PanoramicConstants>(),
                        ResourceUsage.Dynamic, BindFlags.ConstantBuffer, CpuAccessFlags.Write, ResourceOptionFlags.None, 0);
                    return;
                }
            }

            // Reached only when no cached bytecode exists yet. The stopwatch times the six
            // compiles and the total is logged once the flag is set.
            Debug.LogEvent("GPU acceleration: First-time panoramic shader compilation...");
            var sw = Stopwatch.StartNew();

            // Output pixel x maps to normX = viewportX + x * invOutputScale, and y maps to y *
            // invOutputScale with no vertical offset. A monitor owns normX from its NormLeft up
            // to, but not including, its NormRight. Monitors are tested in order 1 to 4 and the
            // first match wins; only the first monitorCount are tested at all. Pixels no monitor
            // covers stay opaque black. The local position is scaled by InvScale, moved to the
            // texel centre, then divided by the source size for the sampler. For example, with
            // invOutputScale 2, viewportX 100 and x 50, normX is 200. A monitor with NormLeft 0 and
            // InvScale 1 then reads local X 200, and in a 1920-wide source u = 200.5/1920. Colour
            // is rounded to 0..255 and packed low byte first as 0xFF, R, G, B.
            string panoramicBilinearCode = commonShaderHeader + @"
            [numthreads(16, 16, 1)]
            void main(uint3 dispatchThreadId : SV_DispatchThreadID)
            {
                uint x = dispatchThreadId.x;
                uint y = dispatchThreadId.y;
                if (x >= destWidth || y >= destHeight) return;

                float normX = viewportX + x * invOutputScale;
                float normY = y * invOutputScale;
                float4 color = float4(0, 0, 0, 1);

                // Find which monitor contains this X
                if (monitorCount >= 1 && normX >= mon1NormLeft && normX < mon1NormRight)
                {
                    float localX = (normX - mon1NormLeft) * mon1InvScale;
                    float localY = normY * mon1InvScale;
                    float2 uv = float2((localX + 0.5f) / mon1SrcWidth, (localY + 0.5f) / mon1SrcHeight);
                    color = monitor1.SampleLevel(linearSampler, uv, 0);
                }
                else if (monitorCount >= 2 && normX >= mon2NormLeft && normX < mon2NormRight)
                {
                    float localX = (normX - mon2NormLeft) * mon2InvScale;
                    float localY = normY * mon2InvScale;
                    float2 uv = float2((localX + 0.5f) / mon2SrcWidth, (localY + 0.5f) / mon2SrcHeight);
                    color = monitor2.SampleLevel(linearSampler, uv, 0);
                }
                else if (monitorCount >= 3 && normX >= mon3NormLeft && normX < mon3NormRight)
                {
                    float localX = (normX - mon3NormLeft) * mon3InvScale;
                    float localY = normY * mon3InvScale;
                    float2 uv = float2((localX + 0.5f) / mon3SrcWidth, (localY + 0.5f) / mon3SrcHeight);
                    color = monitor3.SampleLevel(linearSampler, uv, 0);
                }
                else if (monitorCount >= 4 && normX >= mon4NormLeft && normX < mon4NormRight)
                {
                    float localX = (normX - mon4NormLeft) * mon4InvScale;
                    float localY = normY * mon4InvScale;
                    float2 uv = float2((localX + 0.5f) / mon4SrcWidth, (localY + 0.5f) / mon4SrcHeight);
                    color = monitor4.SampleLevel(linearSampler, uv, 0);
                }

                uint r = (uint)(color.r * 255.0f + 0.5f);
                uint g = (uint)(color.g * 255.0f + 0.5f);
                uint b = (uint)(color.b * 255.0f + 0.5f);
                output[uint2(x, y)] = 0xFF | (r << 8) | (g << 16) | (b << 24);
            }";

            // Compiles the entry point main for the cs_5_0 compute profile. The bytecode bytes are
            // stored in a static before the compilation result is disposed at the end of the using
            // block.
            using (var result = ShaderBytecode.Compile(panoramicBilinearCode, "main", "cs_5_0"))
            {
                // The kernel name in the message tells which of the six sources failed. The
                // exception reaches the catch in ComposePanoramicGPU, which logs it and returns
                // false.
                if (result.HasErrors) throw new Exception("Panoramic bilinear shader: " + result.Message);
                s_bytecodePanoramicBilinear = result.Bytecode.Data;
            }

            // Each thread converts two neighbouring output pixels, x and x + 1, into one 32-bit
            // texel at column x / 2. The output texture and the dispatch are therefore half as
            // wide as destWidth, while the bounds test still uses the full destWidth. Each pixel
            // gets its own luma, but both share one U and V taken from their averaged colour.
            // Bytes are stored low to high as U, Y0, V, Y1. Luma is scaled to 219/255 from 16/255
            // and chroma to 224/255 around 128/255. On the 0..255 scale, luma is then clamped to
            // 16..235 and chroma to 16..240. For pure white the luma sum is (16 + 219)/255, 235,
            // and U and V both come to 128. For black, luma is 16 and U and V are 128.
            string panoramicBilinearYUVCode = commonShaderHeader + @"
            static const float3 yCoeff = float3(0.2126f, 0.7152f, 0.0722f) * (219.0f / 255.0f);
            static const float3 uCoeff = float3(-0.1146f, -0.3854f, 0.5f) * (224.0f / 255.0f);
            static const float3 vCoeff = float3(0.5f, -0.4542f, -0.0458f) * (224.0f / 255.0f);

            float3 SamplePanoramic(uint px, uint py)
            {
                float normX = viewportX + px * invOutputScale;
                float normY = py * invOutputScale;
                float4 color = float4(0, 0, 0, 1);

                if (monitorCount >= 1 && normX >= mon1NormLeft && normX < mon1NormRight)
                {
                    float localX = (normX - mon1NormLeft) * mon1InvScale;
                    float localY = normY * mon1InvScale;
                    color = monitor1.SampleLevel(linearSampler, float2((localX + 0.5f) / mon1SrcWidth, (localY + 0.5f) / mon1SrcHeight), 0);
                }
                else if (monitorCount >= 2 && normX >= mon2NormLeft && normX < mon2NormRight)
                {
                    float localX = (normX - mon2NormLeft) * mon2InvScale;
                    float localY = normY * mon2InvScale;
                    color = monitor2.SampleLevel(linearSampler, float2((localX + 0.5f) / mon2SrcWidth, (localY + 0.5f) / mon2SrcHeight), 0);
                }
                else if (monitorCount >= 3 && normX >= mon3NormLeft && normX < mon3NormRight)
                {
                    float localX = (normX - mon3NormLeft) * mon3InvScale;
                    float localY = normY * mon3InvScale;
                    color = monitor3.SampleLevel(linearSampler, float2((localX + 0.5f) / mon3SrcWidth, (localY + 0.5f) / mon3SrcHeight), 0);
                }
                else if (monitorCount >= 4 && normX >= mon4NormLeft && normX < mon4NormRight)
                {
                    float localX = (normX - mon4NormLeft) * mon4InvScale;
                    float localY = normY * mon4InvScale;
                    color = monitor4.SampleLevel(linearSampler, float2((localX + 0.5f) / mon4SrcWidth, (localY + 0.5f) / mon4SrcHeight), 0);
                }
                return color.rgb;
            }

            [numthreads(16, 16, 1)]
            void main(uint3 dispatchThreadId : SV_DispatchThreadID)
            {
                uint x = dispatchThreadId.x * 2;
                uint y = dispatchThreadId.y;
                if (x >= destWidth || y >= destHeight) return;

                float3 rgb0 = SamplePanoramic(x, y);
                float3 rgb1 = SamplePanoramic(x + 1, y);

                float y0 = 16.0f/255.0f + dot(rgb0, yCoeff);
                float y1 = 16.0f/255.0f + dot(rgb1, yCoeff);
                float3 rgbAvg = (rgb0 + rgb1) * 0.5f;
                float u = 128.0f/255.0f + dot(rgbAvg, uCoeff);
                float v = 128.0f/255.0f + dot(rgbAvg, vCoeff);

                y0 = clamp(y0, 16.0f/255.0f, 235.0f/255.0f);
                y1 = clamp(y1, 16.0f/255.0f, 235.0f/255.0f);
                u = clamp(u, 16.0f/255.0f, 240.0f/255.0f);
                v = clamp(v, 16.0f/255.0f, 240.0f/255.0f);

                uint ub = (uint)(u * 255.0f + 0.5f);
                uint y0b = (uint)(y0 * 255.0f + 0.5f);
                uint vb = (uint)(v * 255.0f + 0.5f);
                uint y1b = (uint)(y1 * 255.0f + 0.5f);
                output[uint2(x / 2, y)] = ub | (y0b << 8) | (vb << 16) | (y1b << 24);
            }";

            // Same pattern. A failure here leaves the bilinear bytecode stored but the cache flag
            // unset, so the next attempt compiles all six again.
            using (var result = ShaderBytecode.Compile(panoramicBilinearYUVCode, "main", "cs_5_0"))
            {
                if (result.HasErrors) throw new Exception("Panoramic bilinear YUV shader: " + result.Message);
                s_bytecodePanoramicBilinearYUV = result.Bytecode.Data;
            }

            // Catmull-Rom helpers shared by both bicubic kernels. cubicWeight is the Keys cubic
            // with a = -0.5. It is 1 at distance 0 and 0 at distances 1, 2 and beyond, so
            // whole-number positions reproduce texels exactly. sampleBicubicTex reads the 4 by 4
            // texels from x0 - 1 to x0 + 2 with Load, so it never uses the sampler, and edge
            // texels repeat past the border. For fx 0.5 the four weights are -0.0625, 0.5625,
            // 0.5625 and -0.0625, summing to 1. Dividing by the sum and then saturate bound the
            // overshoot from the negative weights. A non-positive sum gives opaque black.
            string bicubicHelpers = @"
            float cubicWeight(float x)
            {
                x = abs(x);
                if (x < 1.0f) return (1.5f * x - 2.5f) * x * x + 1.0f;
                else if (x < 2.0f) return ((-0.5f * x + 2.5f) * x - 4.0f) * x + 2.0f;
                return 0.0f;
            }

            float4 sampleBicubicTex(Texture2D<float4> tex, uint srcW, uint srcH, float srcX, float srcY)
            {
                int x0 = (int)floor(srcX);
                int y0 = (int)floor(srcY);
                float fx = srcX - x0;
                float fy = srcY - y0;

                float wx[4], wy[4];
                wx[0] = cubicWeight(fx + 1.0f);
                wx[1] = cubicWeight(fx);
                wx[2] = cubicWeight(fx - 1.0f);
                wx[3] = cubicWeight(fx - 2.0f);
                wy[0] = cubicWeight(fy + 1.0f);
                wy[1] = cubicWeight(fy);
                wy[2] = cubicWeight(fy - 1.0f);
                wy[3] = cubicWeight(fy - 2.0f);

                float4 result = float4(0, 0, 0, 0);
                float weightSum = 0.0f;

                [unroll] for (int j = 0; j < 4; j++)
                {
                    int sy = clamp(y0 + j - 1, 0, (int)srcH - 1);
                    [unroll] for (int i = 0; i < 4; i++)
                    {
                        int sx = clamp(x0 + i - 1, 0, (int)srcW - 1);
                        float w = wx[i] * wy[j];
                        result += tex.Load(int3(sx, sy, 0)) * w;
                        weightSum += w;
                    }
                }
                return (weightSum > 0) ? saturate(result / weightSum) : float4(0,0,0,1);
            }
            ";

            // Same per-pixel monitor lookup and ARGB packing as the bilinear kernel. Here localX
            // and localY go to sampleBicubicTex as texel coordinates without the +0.5 centre
            // offset, because the helper floors them and reads texels by index. For example,
            // localX 200.0 gives x0 200 and fx 0, so the result is texel 200 alone. localX 200.5
            // blends texels 199 to 202 with the weights shown above.
            string panoramicBicubicCode = commonShaderHeader + bicubicHelpers + @"
            [numthreads(16, 16, 1)]
            void main(uint3 dispatchThreadId : SV_DispatchThreadID)
            {
                uint x = dispatchThreadId.x;
                uint y = dispatchThreadId.y;
                if (x >= destWidth || y >= destHeight) return;

                float normX = viewportX + x * invOutputScale;
                float normY = y * invOutputScale;
                float4 color = float4(0, 0, 0, 1);

                if (monitorCount >= 1 && normX >= mon1NormLeft && normX < mon1NormRight)
                {
                    float localX = (normX - mon1NormLeft) * mon1InvScale;
                    float localY = normY * mon1InvScale;
                    color = sampleBicubicTex(monitor1, mon1SrcWidth, mon1SrcHeight, localX, localY);
                }
                else if (monitorCount >= 2 && normX >= mon2NormLeft && normX < mon2NormRight)
                {
                    float localX = (normX - mon2NormLeft) * mon2InvScale;
                    float localY = normY * mon2InvScale;
                    color = sampleBicubicTex(monitor2, mon2SrcWidth, mon2SrcHeight, localX, localY);
                }
                else if (monitorCount >= 3 && normX >= mon3NormLeft && normX < mon3NormRight)
                {
                    float localX = (normX - mon3NormLeft) * mon3InvScale;
                    float localY = normY * mon3InvScale;
                    color = sampleBicubicTex(monitor3, mon3SrcWidth, mon3SrcHeight, localX, localY);
                }
                else if (monitorCount >= 4 && normX >= mon4NormLeft && normX < mon4NormRight)
                {
                    float localX = (normX - mon4NormLeft) * mon4InvScale;
                    float localY = normY * mon4InvScale;
                    color = sampleBicubicTex(monitor4, mon4SrcWidth, mon4SrcHeight, localX, localY);
                }

                uint r = (uint)(color.r * 255.0f + 0.5f);
                uint g = (uint)(color.g * 255.0f + 0.5f);
                uint b = (uint)(color.b * 255.0f + 0.5f);
                output[uint2(x, y)] = 0xFF | (r << 8) | (g << 16) | (b << 24);
            }";

            // The bytecode is stored only if compilation succeeds. An exception leaves
            // s_bytecodePanoramicBicubic as it was.
            using (var result = ShaderBytecode.Compile(panoramicBicubicCode, "main", "cs_5_0"))
            {
                if (result.HasErrors) throw new Exception("Panoramic bicubic shader: " + result.Message);
                s_bytecodePanoramicBicubic = result.Bytecode.Data;
            }

            // 2vuy bicubic kernel. SamplePanoramicBicubic does the monitor lookup for one output
            // pixel. main pairs two such pixels into one U, Y0, V, Y1 texel with the same
            // coefficients and clamps as the bilinear YUV kernel. Each thread runs two bicubic
            // samples, 32 texel loads in all.
            string panoramicBicubicYUVCode = commonShaderHeader + bicubicHelpers + @"
            static const float3 yCoeff = float3(0.2126f, 0.7152f, 0.0722f) * (219.0f / 255.0f);
            static const float3 uCoeff = float3(-0.1146f, -0.3854f, 0.5f) * (224.0f / 255.0f);
            static const float3 vCoeff = float3(0.5f, -0.4542f, -0.0458f) * (224.0f / 255.0f);

            float3 SamplePanoramicBicubic(uint px, uint py)
            {
                float normX = viewportX + px * invOutputScale;
                float normY = py * invOutputScale;
                float4 color = float4(0, 0, 0, 1);

                if (monitorCount >= 1 && normX >= mon1NormLeft && normX < mon1NormRight)
                {
                    float localX = (normX - mon1NormLeft) * mon1InvScale;
                    float localY = normY * mon1InvScale;
                    color = sampleBicubicTex(monitor1, mon1SrcWidth, mon1SrcHeight, localX, localY);
                }
                else if (monitorCount >= 2 && normX >= mon2NormLeft && normX < mon2NormRight)
                {
                    float localX = (normX - mon2NormLeft) * mon2InvScale;
                    float localY = normY * mon2InvScale;
                    color = sampleBicubicTex(monitor2, mon2SrcWidth, mon2SrcHeight, localX, localY);
                }
                else if (monitorCount >= 3 && normX >= mon3NormLeft && normX < mon3NormRight)
                {
                    float localX = (normX - mon3NormLeft) * mon3InvScale;
                    float localY = normY * mon3InvScale;
                    color = sampleBicubicTex(monitor3, mon3SrcWidth, mon3SrcHeight, localX, localY);
                }
                else if (monitorCount >= 4 && normX >= mon4NormLeft && normX < mon4NormRight)
                {
                    float localX = (normX - mon4NormLeft) * mon4InvScale;
                    float localY = normY * mon4InvScale;
                    color = sampleBicubicTex(monitor4, mon4SrcWidth, mon4SrcHeight, localX, localY);
                }
                return color.rgb;
            }

            [numthreads(16, 16, 1)]
            void main(uint3 dispatchThreadId : SV_DispatchThreadID)
            {
                uint x = dispatchThreadId.x * 2;
                uint y = dispatchThreadId.y;
                if (x >= destWidth || y >= destHeight) return;

                float3 rgb0 = SamplePanoramicBicubic(x, y);
                float3 rgb1 = SamplePanoramicBicubic(x + 1, y);

                float y0 = 16.0f/255.0f + dot(rgb0, yCoeff);
                float y1 = 16.0f/255.0f + dot(rgb1, yCoeff);
                float3 rgbAvg = (rgb0 + rgb1) * 0.5f;
                float u = 128.0f/255.0f + dot(rgbAvg, uCoeff);
                float v = 128.0f/255.0f + dot(rgbAvg, vCoeff);

                y0 = clamp(y0, 16.0f/255.0f, 235.0f/255.0f);
                y1 = clamp(y1, 16.0f/255.0f, 235.0f/255.0f);
                u = clamp(u, 16.0f/255.0f, 240.0f/255.0f);
                v = clamp(v, 16.0f/255.0f, 240.0f/255.0f);

                uint ub = (uint)(u * 255.0f + 0.5f);
                uint y0b = (uint)(y0 * 255.0f + 0.5f);
                uint vb = (uint)(v * 255.0f + 0.5f);
                uint y1b = (uint)(y1 * 255.0f + 0.5f);
                output[uint2(x / 2, y)] = ub | (y0b << 8) | (vb << 16) | (y1b << 24);
            }";

            // Like the other compiles, a failure throws before the cache flag is set.
            using (var result = ShaderBytecode.Compile(panoramicBicubicYUVCode, "main", "cs_5_0"))
            {
                if (result.HasErrors) throw new Exception("Panoramic bicubic YUV shader: " + result.Message);
                s_bytecodePanoramicBicubicYUV = result.Bytecode.Data;
            }

            // Lanczos with three lobes. scale is the monitor's source texels per output pixel,
            // invOutputScale times its InvScale. Above 1 it stretches the kernel by that factor;
            // upscaling keeps it at 1. The reach on each side is capped at 6 texels, so one pixel
            // reads at most 13 by 13 texels and strong reductions see a truncated kernel. For
            // example, scale 2 gives a reach of ceil(3 * 2) = 6, and scale 4 a reach of ceil(12),
            // capped to 6. lanczosWeight returns 1 at 0 to avoid the 0/0
            // of the sinc form. Edge texels repeat past the border, weights are divided by their
            // sum, and saturate clamps the ringing from negative lobes. A non-positive sum gives
            // opaque black.
            string lanczosHelpers = @"
            static const float PI = 3.14159265359f;

            float lanczosWeight(float x, float a)
            {
                if (x == 0.0f) return 1.0f;
                if (abs(x) >= a) return 0.0f;
                float pix = PI * x;
                return (a * sin(pix) * sin(pix / a)) / (pix * pix);
            }

            float4 sampleLanczosTex(Texture2D<float4> tex, uint srcW, uint srcH, float scale, float srcX, float srcY)
            {
                int x0 = (int)floor(srcX);
                int y0 = (int)floor(srcY);

                float scaleX = max(1.0f, scale);
                float scaleY = scaleX;
                float a = 3.0f;

                int supportX = min((int)ceil(a * scaleX), 6);
                int supportY = min((int)ceil(a * scaleY), 6);

                float4 result = float4(0, 0, 0, 0);
                float weightSum = 0.0f;

                for (int j = -supportY; j <= supportY; j++)
                {
                    int sy = clamp(y0 + j, 0, (int)srcH - 1);
                    float dy = ((float)(y0 + j) - srcY) / scaleY;
                    float wy = lanczosWeight(dy, a);

                    for (int i = -supportX; i <= supportX; i++)
                    {
                        int sx = clamp(x0 + i, 0, (int)srcW - 1);
                        float dx = ((float)(x0 + i) - srcX) / scaleX;
                        float wx = lanczosWeight(dx, a);
                        float w = wx * wy;

                        result += tex.Load(int3(sx, sy, 0)) * w;
                        weightSum += w;
                    }
                }
                return (weightSum > 0) ? saturate(result / weightSum) : float4(0,0,0,1);
            }
            ";

            // Each monitor's scale passed to sampleLanczosTex is invOutputScale times its InvScale.
            string panoramicLanczosCode = commonShaderHeader + lanczosHelpers + @"
            [numthreads(16, 16, 1)]
            void main(uint3 dispatchThreadId : SV_DispatchThreadID)
            {
                uint x = dispatchThreadId.x;
                uint y = dispatchThreadId.y;
                if (x >= destWidth || y >= destHeight) return;

                float normX = viewportX + x * invOutputScale;
                float normY = y * invOutputScale;
                float4 color = float4(0, 0, 0, 1);

                if (monitorCount >= 1 && normX >= mon1NormLeft && normX < mon1NormRight)
                {
                    float localX = (normX - mon1NormLeft) * mon1InvScale;
                    float localY = normY * mon1InvScale;
                    color = sampleLanczosTex(monitor1, mon1SrcWidth, mon1SrcHeight, invOutputScale * mon1InvScale, localX, localY);
                }
                else if (monitorCount >= 2 && normX >= mon2NormLeft && normX < mon2NormRight)
                {
                    float localX = (normX - mon2NormLeft) * mon2InvScale;
                    float localY = normY * mon2InvScale;
                    color = sampleLanczosTex(monitor2, mon2SrcWidth, mon2SrcHeight, invOutputScale * mon2InvScale, localX, localY);
                }
                else if (monitorCount >= 3 && normX >= mon3NormLeft && normX < mon3NormRight)
                {
                    float localX = (normX - mon3NormLeft) * mon3InvScale;
                    float localY = normY * mon3InvScale;
                    color = sampleLanczosTex(monitor3, mon3SrcWidth, mon3SrcHeight, invOutputScale * mon3InvScale, localX, localY);
                }
                else if (monitorCount >= 4 && normX >= mon4NormLeft && normX < mon4NormRight)
                {
                    float localX = (normX - mon4NormLeft) * mon4InvScale;
                    float localY = normY * mon4InvScale;
                    color = sampleLanczosTex(monitor4, mon4SrcWidth, mon4SrcHeight, invOutputScale * mon4InvScale, localX, localY);
                }

                uint r = (uint)(color.r * 255.0f + 0.5f);
                uint g = (uint)(color.g * 255.0f + 0.5f);
                uint b = (uint)(color.b * 255.0f + 0.5f);
                output[uint2(x, y)] = 0xFF | (r << 8) | (g << 16) | (b << 24);
            }";

            // The Lanczos kernels come last. A throw in either leaves the four earlier arrays
            // filled, but they are still recompiled on the next attempt because the flag stays
            // false.
            using (var result = ShaderBytecode.Compile(panoramicLanczosCode, "main", "cs_5_0"))
            {
                if (result.HasErrors) throw new Exception("Panoramic lanczos shader: " + result.Message);
                s_bytecodePanoramicLanczos = result.Bytecode.Data;
            }

            // 2vuy Lanczos kernel. It uses the same pixel pairing and colour conversion as the
            // other YUV kernels. SamplePanoramicLanczos passes each monitor's invOutputScale times
            // its InvScale as the kernel scale. With the 6-texel cap, one sample reads up to 13 by
            // 13 = 169 texels, so one thread may load 338.
            string panoramicLanczosYUVCode = commonShaderHeader + lanczosHelpers + @"
            static const float3 yCoeff = float3(0.2126f, 0.7152f, 0.0722f) * (219.0f / 255.0f);
            static const float3 uCoeff = float3(-0.1146f, -0.3854f, 0.5f) * (224.0f / 255.0f);
            static const float3 vCoeff = float3(0.5f, -0.4542f, -0.0458f) * (224.0f / 255.0f);

            float3 SamplePanoramicLanczos(uint px, uint py)
            {
                float normX = viewportX + px * invOutputScale;
                float normY = py * invOutputScale;
                float4 color = float4(0, 0, 0, 1);

                if (monitorCount >= 1 && normX >= mon1NormLeft && normX < mon1NormRight)
                {
                    float localX = (normX - mon1NormLeft) * mon1InvScale;
                    float localY = normY * mon1InvScale;
                    color = sampleLanczosTex(monitor1, mon1SrcWidth, mon1SrcHeight, invOutputScale * mon1InvScale, localX, localY);
                }
                else if (monitorCount >= 2 && normX >= mon2NormLeft && normX < mon2NormRight)
                {
                    float localX = (normX - mon2NormLeft) * mon2InvScale;
                    float localY = normY * mon2InvScale;
                    color = sampleLanczosTex(monitor2, mon2SrcWidth, mon2SrcHeight, invOutputScale * mon2InvScale, localX, localY);
                }
                else if (monitorCount >= 3 && normX >= mon3NormLeft && normX < mon3NormRight)
                {
                    float localX = (normX - mon3NormLeft) * mon3InvScale;
                    float localY = normY * mon3InvScale;
                    color = sampleLanczosTex(monitor3, mon3SrcWidth, mon3SrcHeight, invOutputScale * mon3InvScale, localX, localY);
                }
                else if (monitorCount >= 4 && normX >= mon4NormLeft && normX < mon4NormRight)
                {
                    float localX = (normX - mon4NormLeft) * mon4InvScale;
                    float localY = normY * mon4InvScale;
                    color = sampleLanczosTex(monitor4, mon4SrcWidth, mon4SrcHeight, invOutputScale * mon4InvScale, localX, localY);
                }
                return color.rgb;
            }

            [numthreads(16, 16, 1)]
            void main(uint3 dispatchThreadId : SV_DispatchThreadID)
            {
                uint x = dispatchThreadId.x * 2;
                uint y = dispatchThreadId.y;
                if (x >= destWidth || y >= destHeight) return;

                float3 rgb0 = SamplePanoramicLanczos(x, y);
                float3 rgb1 = SamplePanoramicLanczos(x + 1, y);

                float y0 = 16.0f/255.0f + dot(rgb0, yCoeff);
                float y1 = 16.0f/255.0f + dot(rgb1, yCoeff);
                float3 rgbAvg = (rgb0 + rgb1) * 0.5f;
                float u = 128.0f/255.0f + dot(rgbAvg, uCoeff);
                float v = 128.0f/255.0f + dot(rgbAvg, vCoeff);

                y0 = clamp(y0, 16.0f/255.0f, 235.0f/255.0f);
                y1 = clamp(y1, 16.0f/255.0f, 235.0f/255.0f);
                u = clamp(u, 16.0f/255.0f, 240.0f/255.0f);
                v = clamp(v, 16.0f/255.0f, 240.0f/255.0f);

                uint ub = (uint)(u * 255.0f + 0.5f);
                uint y0b = (uint)(y0 * 255.0f + 0.5f);
                uint vb = (uint)(v * 255.0f + 0.5f);
                uint y1b = (uint)(y1 * 255.0f + 0.5f);
                output[uint2(x / 2, y)] = ub | (y0b << 8) | (vb << 16) | (y1b << 24);
            }";

            // Last compile. Only after it succeeds is the cache flag below set.
            using (var result = ShaderBytecode.Compile(panoramicLanczosYUVCode, "main", "cs_5_0"))
            {
                if (result.HasErrors) throw new Exception("Panoramic lanczos YUV shader: " + result.Message);
                s_bytecodePanoramicLanczosYUV = result.Bytecode.Data;
            }

            // The flag is set only after all six static arrays hold bytecode, so a caller that
            // sees it true under the lock finds every array filled.
            lock (s_shaderCacheLock)
            {
                s_panoramicShadersCached = true;
            }

            sw.Stop();
            Debug.LogEvent($"GPU acceleration: Panoramic shaders compiled ({sw.ElapsedMilliseconds}ms) - cached for instant reuse");

            // Same device objects as the cache-hit path, built here from the bytecode just
            // compiled.
            m_csPanoramicComposite = new ComputeShader(m_device, s_bytecodePanoramicBilinear);
            m_csPanoramicCompositeYUV = new ComputeShader(m_device, s_bytecodePanoramicBilinearYUV);
            m_csPanoramicCompositeBicubic = new ComputeShader(m_device, s_bytecodePanoramicBicubic);
            m_csPanoramicCompositeYUVBicubic = new ComputeShader(m_device, s_bytecodePanoramicBicubicYUV);
            m_csPanoramicCompositeLanczos = new ComputeShader(m_device, s_bytecodePanoramicLanczos);
            m_csPanoramicCompositeYUVLanczos = new ComputeShader(m_device, s_bytecodePanoramicLanczosYUV);
            m_gpuPanoramicConstantBuffer = new SharpDX.Direct3D11.Buffer(m_device, Utilities.SizeOf<PanoramicConstants>(),
                ResourceUsage.Dynamic, BindFlags.ConstantBuffer, CpuAccessFlags.Write, ResourceOptionFlags.None, 0);
        }

        /// <summary>
        /// Composes the Panoramic frame on the GPU from up to four captured monitor views: output
        /// pixel x shows normalized desktop position viewportX + x * invOutputScale, taken from the
        /// monitor whose normalized span holds it (see the panoramic shaders). Writes ARGB, or 2vuy
        /// when yuv is set, straight into destFrame. Returns false, with nothing written, when the
        /// GPU path is not available or anything fails.
        /// </summary>
        public unsafe bool ComposePanoramicGPU(DeckLinkAPI.IDeckLinkVideoFrame destFrame, float viewportX, float invOutputScale,
            ShaderResourceView srv1, float mon1NormLeft, float mon1NormRight, float mon1InvScale, int mon1SrcWidth, int mon1SrcHeight,
            ShaderResourceView srv2, float mon2NormLeft, float mon2NormRight, float mon2InvScale, int mon2SrcWidth, int mon2SrcHeight,
            ShaderResourceView srv3, float mon3NormLeft, float mon3NormRight, float mon3InvScale, int mon3SrcWidth, int mon3SrcHeight,
            ShaderResourceView srv4, float mon4NormLeft, float mon4NormRight, float mon4InvScale, int mon4SrcWidth, int mon4SrcHeight,
            int monitorCount, bool yuv, ScalingMode scalingMode)
        {
            // Only the first monitor view is required. srv2 to srv4 are bound as given. A kernel
            // samples monitor n only when monitorCount is at least n and the pixel's normX falls
            // inside that monitor's span.
            if (!m_gpuAccelAvailable || m_device == null || m_context == null || srv1 == null)
                return false;

            // The frame's width and height drive both the kernel bounds test and the dispatch
            // size. destRowBytes is the frame's stride, used for the copy-out below.
            int destWidth = destFrame.GetWidth();
            int destHeight = destFrame.GetHeight();
            int destRowBytes = destFrame.GetRowBytes();
            // 2vuy packs a pixel pair into each uint, so its texture and dispatch are half as wide.
            int texelWidth = yuv ? destWidth / 2 : destWidth;

            try
            {
                // Lazy setup on the first call. If compilation throws, the field stays null, the
                // catch below returns false, and the next call tries again.
                if (m_csPanoramicComposite == null)
                    InitializePanoramicShader();

                // ARGB and 2vuy keep separate texture sets, so alternating between them recreates
                // neither; each set is rebuilt only when its own size changes. Example: a 1920 by
                // 1080 frame uses a 1920 by 1080 texture for ARGB and a 960 by 1080 texture for
                // 2vuy.
                if (yuv)
                    EnsureComposeTextures(ref m_gpuOutputTextureYUV_MM, ref m_gpuOutputUAV_YUV_MM, ref m_gpuStagingTextureYUV_MM, texelWidth, destHeight);
                else
                    EnsureComposeTextures(ref m_gpuOutputTexture_MM, ref m_gpuOutputUAV_MM, ref m_gpuStagingTexture_MM, texelWidth, destHeight);

                // Padding fields stay at their default of zero. Values for monitors past
                // monitorCount are still copied, but no kernel branch reaches them. Widths and
                // heights are cast to uint to match the shader's types.
                var constants = new PanoramicConstants
                {
                    destWidth = (uint)destWidth,
                    destHeight = (uint)destHeight,
                    viewportX = viewportX,
                    invOutputScale = invOutputScale,
                    monitorCount = (uint)monitorCount,
                    mon1NormLeft = mon1NormLeft, mon1NormRight = mon1NormRight, mon1InvScale = mon1InvScale,
                    mon1SrcWidth = (uint)mon1SrcWidth, mon1SrcHeight = (uint)mon1SrcHeight,
                    mon2NormLeft = mon2NormLeft, mon2NormRight = mon2NormRight, mon2InvScale = mon2InvScale,
                    mon2SrcWidth = (uint)mon2SrcWidth, mon2SrcHeight = (uint)mon2SrcHeight,
                    mon3NormLeft = mon3NormLeft, mon3NormRight = mon3NormRight, mon3InvScale = mon3InvScale,
                    mon3SrcWidth = (uint)mon3SrcWidth, mon3SrcHeight = (uint)mon3SrcHeight,
                    mon4NormLeft = mon4NormLeft, mon4NormRight = mon4NormRight, mon4InvScale = mon4InvScale,
                    mon4SrcWidth = (uint)mon4SrcWidth, mon4SrcHeight = (uint)mon4SrcHeight
                };
                // WriteDiscard hands back fresh memory for the dynamic buffer, so the whole struct
                // is written on every call. The buffer is unmapped before the dispatch reads it.
                var mappedConstants = m_context.MapSubresource(m_gpuPanoramicConstantBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
                Utilities.Write(mappedConstants.DataPointer, ref constants);
                m_context.UnmapSubresource(m_gpuPanoramicConstantBuffer, 0);

                // Nearest-neighbour and bilinear share the bilinear kernels, as in the multi-monitor
                // composite.
                ComputeShader shaderToUse;
                // Any scaling mode other than Bicubic and Lanczos falls to the default bilinear
                // kernels. yuv then picks the 2vuy form of the chosen filter.
                switch (scalingMode)
                {
                    case ScalingMode.Bicubic:
                        shaderToUse = yuv ? m_csPanoramicCompositeYUVBicubic : m_csPanoramicCompositeBicubic;
                        break;
                    case ScalingMode.Lanczos:
                        shaderToUse = yuv ? m_csPanoramicCompositeYUVLanczos : m_csPanoramicCompositeLanczos;
                        break;
                    default:
                        shaderToUse = yuv ? m_csPanoramicCompositeYUV : m_csPanoramicComposite;
                        break;
                }

                // Read after EnsureComposeTextures, because that call may have replaced these
                // fields with new textures of the current size.
                var outputTexture = yuv ? m_gpuOutputTextureYUV_MM : m_gpuOutputTexture_MM;
                var stagingTexture = yuv ? m_gpuStagingTextureYUV_MM : m_gpuStagingTexture_MM;
                // Binds everything the kernel header declares: the shader, constants at b0, the
                // four views at t0 to t3, the output view at u0 and the sampler at s0. Only the
                // bilinear kernels use the sampler; bicubic and Lanczos read with Load.
                m_context.ComputeShader.Set(shaderToUse);
                m_context.ComputeShader.SetConstantBuffer(0, m_gpuPanoramicConstantBuffer);
                m_context.ComputeShader.SetShaderResource(0, srv1);
                m_context.ComputeShader.SetShaderResource(1, srv2);
                m_context.ComputeShader.SetShaderResource(2, srv3);
                m_context.ComputeShader.SetShaderResource(3, srv4);
                m_context.ComputeShader.SetUnorderedAccessView(0, yuv ? m_gpuOutputUAV_YUV_MM : m_gpuOutputUAV_MM);
                m_context.ComputeShader.SetSampler(0, m_gpuSamplerState);
                // One thread per output texel, in 16 by 16 groups, rounded up. For 1920 by 1080
                // ARGB this is 120 by 68 groups. The 68 row groups cover 1088 rows, and threads
                // for the eight extra rows return at the bounds test. For 2vuy the width is 960
                // texels, which gives 60 groups.
                m_context.Dispatch((texelWidth + 15) / 16, (destHeight + 15) / 16, 1);

                // The UAV texture has no CPU access, so it is copied into the CPU-readable staging
                // twin of identical size and format. Flush then submits the queued dispatch and
                // copy to the GPU.
                m_context.CopyResource(outputTexture, stagingTexture);
                m_context.Flush();

                // A read map without a do-not-wait flag blocks until the GPU has finished the
                // copy, so the bytes below are the completed frame.
                var mapped = m_context.MapSubresource(stagingTexture, 0, MapMode.Read, MapFlags.None);
                try
                {
                    // BufferAccess supplies the frame's byte pointer for the scope of this using
                    // block. A zero pointer returns false, and the finally below still unmaps the
                    // staging texture.
                    using (var access = new SignalGenerator.BufferAccess(destFrame))
                    {
                        IntPtr destPtr = access.FrameBytePtr;
                        if (destPtr == IntPtr.Zero)
                            return false;

                        // src advances by the staging RowPitch and dst by destRowBytes, so any
                        // padding at the end of either row is skipped.
                        byte* src = (byte*)mapped.DataPointer;
                        byte* dst = (byte*)destPtr;
                        // Rows are copied one at a time because the staging row pitch can differ
                        // from the frame stride. Each copy takes the smaller of the two widths.
                        // Example: a 1920-wide ARGB frame holds 7680 pixel bytes per row, and a
                        // 2vuy frame holds 3840, the same as 960 four-byte texels.
                        int rowBytes = Math.Min(mapped.RowPitch, destRowBytes);
                        for (int y = 0; y < destHeight; y++)
                            System.Buffer.MemoryCopy(src + y * mapped.RowPitch, dst + y * destRowBytes, destRowBytes, rowBytes);
                    }
                    // Counted only after a frame has been copied into destFrame.
                    m_gpuCaptureCount++;
                    return true;
                }
                finally
                {
                    // Runs on each exit from the try, including the early false return, so the
                    // staging texture is unmapped before the next frame maps it again.
                    m_context.UnmapSubresource(stagingTexture, 0);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends here: from compilation, resource creation, mapping or
                // copying. The frame is reported as not composed.
                Debug.LogError($"GPU panoramic composite failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// (Re)creates an R32_UInt output texture with its view and a staging twin for reading it
        /// back, when the size changes.
        /// </summary>
        private void EnsureComposeTextures(ref Texture2D output, ref UnorderedAccessView outputUAV, ref Texture2D staging, int width, int height)
        {
            // Only width and height are compared, because the format and flags are fixed below. A
            // matching size reuses the existing textures as they are.
            if (output != null && output.Description.Width == width && output.Description.Height == height)
                return;

            // The view is released before the texture it refers to. All three objects are replaced
            // together so the staging texture keeps the output's size and format, which
            // CopyResource needs.
            outputUAV?.Dispose();
            output?.Dispose();
            staging?.Dispose();

            // One 32-bit unsigned integer per texel, matching RWTexture2D<uint> in the kernels.
            // The texture has one mip level, no multisampling, and default usage with UAV binding,
            // so only the GPU writes it.
            var desc = new Texture2DDescription
            {
                Width = width,
                Height = height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R32_UInt,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.UnorderedAccess,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None
            };
            output = new Texture2D(m_device, desc);
            // The kernels write through this view at u0.
            outputUAV = new UnorderedAccessView(m_device, output);
            // The staging twin reuses the same description but with staging usage, no bind flags
            // and CPU read access, the combination required to map it for reading.
            desc.Usage = ResourceUsage.Staging;
            desc.BindFlags = BindFlags.None;
            desc.CpuAccessFlags = CpuAccessFlags.Read;
            staging = new Texture2D(m_device, desc);
        }
    }
}
