/*
 * Compiles, at run time from HLSL source strings, six compute shaders that composite up to four
 * captured monitor images into one output frame, with each image scaled into its own destination
 * rectangle. They cover three resampling filters (bilinear, Catmull-Rom bicubic, Lanczos), each in
 * two output packings: one 32-bit word per pixel, or one UYVY word per horizontal pixel pair. All
 * six declare the same constant layout at b0, source textures at t0–t3 and a uint UAV at u0. That
 * lets the single constant buffer created here feed whichever shader is dispatched. Only the two
 * bilinear shaders read a sampler, at s0; the others fetch texels with Load.
 */
using System;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.D3DCompiler;

namespace ScreenLink
{
    public partial class ScreenCaptureDXGI : IDisposable
    {
        /// <summary>
        /// Needs m_device to exist first, because every shader and the constant buffer are created
        /// on it. The steps run in a fixed order: bilinear RGB, constant buffer, bilinear YUV,
        /// bicubic RGB, bicubic YUV, Lanczos RGB, Lanczos YUV. Each source string is compiled on
        /// its own, so each must carry its own cbuffer and helper functions. If a compile or create
        /// call throws, the exception leaves the method, and every field assigned after that point
        /// keeps whatever it held before. Each compiled result is disposed by its using block once
        /// its ComputeShader has been built.
        /// </summary>
        private void InitializeMultiMonitorShader()
        {
            // Compile RGB multi-monitor compute shader
            ShaderFlags shaderFlags = ShaderFlags.None;

            // The cbuffer is 144 bytes. It starts with a 16-byte header (destWidth, destHeight,
            // monitorCount, one pad word). Four 32-byte monitor blocks follow, and each block's
            // two pad words keep it on a 16-byte register boundary. MultiMonitorConstants must
            // match this field order and size exactly. All six shaders repeat the layout, so any
            // change must be made in every copy and in the struct. Regions are tested from 1 to 4
            // and the first hit wins, so where regions overlap the lower-numbered monitor is
            // drawn. Pixels inside no region stay opaque black. Monitors 1 and 2 are tested
            // whatever monitorCount holds, so an unused monitor 2 needs a zero dst width or
            // height. That makes its test always fail, and its divide never runs. Mapping example:
            // a 1920-wide source in a 960-wide region at x offset 480 gives u = 0.5 and srcX = 0.5
            // × 1919 = 959.5, and the sampler receives the texel centre 960 / 1920. Packing puts 0xFF in the low
            // byte, so little-endian memory reads A, R, G, B. Red (1,0,0) becomes 0x0000FFFF,
            // bytes FF FF 00 00.
            using (var csByteCodeComposite = ShaderBytecode.Compile(@"
            cbuffer Constants : register(b0)
            {
                uint destWidth;
                uint destHeight;
                uint monitorCount;
                uint padding1;
                // Monitor 1
                uint src1Width;
                uint src1Height;
                uint dst1X;
                uint dst1Y;
                uint dst1Width;
                uint dst1Height;
                uint padding2;
                uint padding3;
                // Monitor 2
                uint src2Width;
                uint src2Height;
                uint dst2X;
                uint dst2Y;
                uint dst2Width;
                uint dst2Height;
                uint padding4;
                uint padding5;
                // Monitor 3
                uint src3Width;
                uint src3Height;
                uint dst3X;
                uint dst3Y;
                uint dst3Width;
                uint dst3Height;
                uint padding6;
                uint padding7;
                // Monitor 4
                uint src4Width;
                uint src4Height;
                uint dst4X;
                uint dst4Y;
                uint dst4Width;
                uint dst4Height;
                uint padding8;
                uint padding9;
            };

            Texture2D<float4> monitor1 : register(t0);
            Texture2D<float4> monitor2 : register(t1);
            Texture2D<float4> monitor3 : register(t2);
            Texture2D<float4> monitor4 : register(t3);
            SamplerState linearSampler : register(s0);
            RWTexture2D<uint> output : register(u0);

            [numthreads(16, 16, 1)]
            void main(uint3 dispatchThreadId : SV_DispatchThreadID)
            {
                uint x = dispatchThreadId.x;
                uint y = dispatchThreadId.y;

                if (x >= destWidth || y >= destHeight)
                    return;

                float4 color = float4(0, 0, 0, 1);  // Default black

                // Check if pixel is within monitor 1 region
                if (x >= dst1X && x < dst1X + dst1Width && y >= dst1Y && y < dst1Y + dst1Height)
                {
                    float u = (float)(x - dst1X) / (float)dst1Width;
                    float v = (float)(y - dst1Y) / (float)dst1Height;
                    float srcX = u * (float)(src1Width - 1);
                    float srcY = v * (float)(src1Height - 1);
                    color = monitor1.SampleLevel(linearSampler, float2((srcX + 0.5f) / (float)src1Width, (srcY + 0.5f) / (float)src1Height), 0);
                }
                // Check if pixel is within monitor 2 region
                else if (x >= dst2X && x < dst2X + dst2Width && y >= dst2Y && y < dst2Y + dst2Height)
                {
                    float u = (float)(x - dst2X) / (float)dst2Width;
                    float v = (float)(y - dst2Y) / (float)dst2Height;
                    float srcX = u * (float)(src2Width - 1);
                    float srcY = v * (float)(src2Height - 1);
                    color = monitor2.SampleLevel(linearSampler, float2((srcX + 0.5f) / (float)src2Width, (srcY + 0.5f) / (float)src2Height), 0);
                }
                // Check if pixel is within monitor 3 region (if present)
                else if (monitorCount >= 3 && x >= dst3X && x < dst3X + dst3Width && y >= dst3Y && y < dst3Y + dst3Height)
                {
                    float u = (float)(x - dst3X) / (float)dst3Width;
                    float v = (float)(y - dst3Y) / (float)dst3Height;
                    float srcX = u * (float)(src3Width - 1);
                    float srcY = v * (float)(src3Height - 1);
                    color = monitor3.SampleLevel(linearSampler, float2((srcX + 0.5f) / (float)src3Width, (srcY + 0.5f) / (float)src3Height), 0);
                }
                // Check if pixel is within monitor 4 region (if present)
                else if (monitorCount >= 4 && x >= dst4X && x < dst4X + dst4Width && y >= dst4Y && y < dst4Y + dst4Height)
                {
                    float u = (float)(x - dst4X) / (float)dst4Width;
                    float v = (float)(y - dst4Y) / (float)dst4Height;
                    float srcX = u * (float)(src4Width - 1);
                    float srcY = v * (float)(src4Height - 1);
                    color = monitor4.SampleLevel(linearSampler, float2((srcX + 0.5f) / (float)src4Width, (srcY + 0.5f) / (float)src4Height), 0);
                }

                // B8G8R8A8_UNorm sampled gives: color.r=R, color.g=G, color.b=B
                // Pack as ARGB for DeckLink (little endian: [A][R][G][B] bytes in memory)
                // Must match the working single-monitor shader packing exactly
                uint r = (uint)(color.r * 255.0f + 0.5f);
                uint g = (uint)(color.g * 255.0f + 0.5f);
                uint b = (uint)(color.b * 255.0f + 0.5f);

                // Pack: 0xBBGGRRAA -> memory [AA][RR][GG][BB] = ARGB
                output[uint2(x, y)] = 0xFF | (r << 8) | (g << 16) | (b << 24);
            }", "main", "cs_5_0", shaderFlags, EffectFlags.None))
            {
                // The bilinear RGB shader runs one thread per output pixel in 16×16 groups, so a
                // dispatch needs ceil(destWidth / 16) by ceil(destHeight / 16) groups. For
                // 1920×1080 that is 120 × 68, and the last group row covers rows 1080–1087, which
                // the bounds test at the top of main discards. SampleLevel with level 0 reads the
                // top mip directly, as compute shaders have no screen derivatives for automatic
                // level selection. This shader needs a sampler bound at s0 when dispatched; the
                // bicubic and Lanczos shaders do not.
                m_csMultiMonitorComposite = new ComputeShader(m_device, csByteCodeComposite);
            }

            // Create GPU multi-monitor constant buffer
            m_gpuMultiMonitorConstantBuffer = new SharpDX.Direct3D11.Buffer(m_device, Utilities.SizeOf<MultiMonitorConstants>(),
                ResourceUsage.Dynamic, BindFlags.ConstantBuffer, CpuAccessFlags.Write, ResourceOptionFlags.None, 0);

            // The constant buffer created just above takes its byte size from
            // MultiMonitorConstants, so the struct alone decides how many bytes each shader's
            // cbuffer sees. Direct3D 11 requires a constant buffer's size to be a multiple of 16
            // bytes, so the struct's size must stay on that step. Dynamic usage with CPU write
            // access means the CPU updates it by mapping and the GPU only reads it. It is created
            // once, after the first shader, and serves all six shaders because they share one
            // layout.
            Debug.LogEvent("GPU acceleration: Multi-monitor composite shader compiled (RGB)");

            // Compile YUV multi-monitor compute shader
            using (var csByteCodeCompositeYUV = ShaderBytecode.Compile(@"
            cbuffer Constants : register(b0)
            {
                uint destWidth;
                uint destHeight;
                uint monitorCount;
                uint padding1;
                // Monitor 1
                uint src1Width;
                uint src1Height;
                uint dst1X;
                uint dst1Y;
                uint dst1Width;
                uint dst1Height;
                uint padding2;
                uint padding3;
                // Monitor 2
                uint src2Width;
                uint src2Height;
                uint dst2X;
                uint dst2Y;
                uint dst2Width;
                uint dst2Height;
                uint padding4;
                uint padding5;
                // Monitor 3
                uint src3Width;
                uint src3Height;
                uint dst3X;
                uint dst3Y;
                uint dst3Width;
                uint dst3Height;
                uint padding6;
                uint padding7;
                // Monitor 4
                uint src4Width;
                uint src4Height;
                uint dst4X;
                uint dst4Y;
                uint dst4Width;
                uint dst4Height;
                uint padding8;
                uint padding9;
            };

            Texture2D<float4> monitor1 : register(t0);
            Texture2D<float4> monitor2 : register(t1);
            Texture2D<float4> monitor3 : register(t2);
            Texture2D<float4> monitor4 : register(t3);
            SamplerState linearSampler : register(s0);
            RWTexture2D<uint> output : register(u0);  // UYVY as R32_UINT

            // BT.709 coefficients
            static const float3 yCoeff = float3(0.2126f, 0.7152f, 0.0722f) * (219.0f / 255.0f);
            static const float3 uCoeff = float3(-0.1146f, -0.3854f, 0.5f) * (224.0f / 255.0f);
            static const float3 vCoeff = float3(0.5f, -0.4542f, -0.0458f) * (224.0f / 255.0f);

            // Helper function to sample composite (returns RGB)
            float3 SampleComposite(uint px, uint py)
            {
                float4 color = float4(0, 0, 0, 1);  // Default black

                // Check if pixel is within monitor 1 region
                if (px >= dst1X && px < dst1X + dst1Width && py >= dst1Y && py < dst1Y + dst1Height)
                {
                    float u = (float)(px - dst1X) / (float)dst1Width;
                    float v = (float)(py - dst1Y) / (float)dst1Height;
                    float srcX = u * (float)(src1Width - 1);
                    float srcY = v * (float)(src1Height - 1);
                    color = monitor1.SampleLevel(linearSampler, float2((srcX + 0.5f) / (float)src1Width, (srcY + 0.5f) / (float)src1Height), 0);
                }
                // Check if pixel is within monitor 2 region
                else if (px >= dst2X && px < dst2X + dst2Width && py >= dst2Y && py < dst2Y + dst2Height)
                {
                    float u = (float)(px - dst2X) / (float)dst2Width;
                    float v = (float)(py - dst2Y) / (float)dst2Height;
                    float srcX = u * (float)(src2Width - 1);
                    float srcY = v * (float)(src2Height - 1);
                    color = monitor2.SampleLevel(linearSampler, float2((srcX + 0.5f) / (float)src2Width, (srcY + 0.5f) / (float)src2Height), 0);
                }
                // Check if pixel is within monitor 3 region (if present)
                else if (monitorCount >= 3 && px >= dst3X && px < dst3X + dst3Width && py >= dst3Y && py < dst3Y + dst3Height)
                {
                    float u = (float)(px - dst3X) / (float)dst3Width;
                    float v = (float)(py - dst3Y) / (float)dst3Height;
                    float srcX = u * (float)(src3Width - 1);
                    float srcY = v * (float)(src3Height - 1);
                    color = monitor3.SampleLevel(linearSampler, float2((srcX + 0.5f) / (float)src3Width, (srcY + 0.5f) / (float)src3Height), 0);
                }
                // Check if pixel is within monitor 4 region (if present)
                else if (monitorCount >= 4 && px >= dst4X && px < dst4X + dst4Width && py >= dst4Y && py < dst4Y + dst4Height)
                {
                    float u = (float)(px - dst4X) / (float)dst4Width;
                    float v = (float)(py - dst4Y) / (float)dst4Height;
                    float srcX = u * (float)(src4Width - 1);
                    float srcY = v * (float)(src4Height - 1);
                    color = monitor4.SampleLevel(linearSampler, float2((srcX + 0.5f) / (float)src4Width, (srcY + 0.5f) / (float)src4Height), 0);
                }

                return color.rgb;
            }

            [numthreads(16, 16, 1)]
            void main(uint3 dispatchThreadId : SV_DispatchThreadID)
            {
                // Each thread processes 2 horizontal pixels (UYVY packs 2 pixels)
                uint x = dispatchThreadId.x * 2;
                uint y = dispatchThreadId.y;

                if (x >= destWidth || y >= destHeight)
                    return;

                // Sample two adjacent pixels from composite
                float3 rgb0 = SampleComposite(x, y);
                float3 rgb1 = SampleComposite(x + 1, y);

                // Convert to YUV (BT.709)
                float y0 = 16.0f/255.0f + dot(rgb0, yCoeff);
                float y1 = 16.0f/255.0f + dot(rgb1, yCoeff);

                // Average RGB for chroma (4:2:2 subsampling)
                float3 rgbAvg = (rgb0 + rgb1) * 0.5f;
                float u = 128.0f/255.0f + dot(rgbAvg, uCoeff);
                float v = 128.0f/255.0f + dot(rgbAvg, vCoeff);

                // Clamp to valid range
                y0 = clamp(y0, 16.0f/255.0f, 235.0f/255.0f);
                y1 = clamp(y1, 16.0f/255.0f, 235.0f/255.0f);
                u = clamp(u, 16.0f/255.0f, 240.0f/255.0f);
                v = clamp(v, 16.0f/255.0f, 240.0f/255.0f);

                // Pack UYVY: [U][Y0][V][Y1] as uint32
                uint ub = (uint)(u * 255.0f + 0.5f);
                uint y0b = (uint)(y0 * 255.0f + 0.5f);
                uint vb = (uint)(v * 255.0f + 0.5f);
                uint y1b = (uint)(y1 * 255.0f + 0.5f);
                uint packed = ub | (y0b << 8) | (vb << 16) | (y1b << 24);

                output[uint2(x / 2, y)] = packed;
            }", "main", "cs_5_0", shaderFlags, EffectFlags.None))
            {
                // In the YUV shader above, each thread writes one uint holding a pixel pair. The
                // output UAV is therefore destWidth / 2 texels wide, and the X dispatch needs
                // ceil(destWidth / 32) groups; a 1920-wide frame gives 960 texels and 60 groups.
                // Luma is computed per pixel. Chroma comes from the averaged RGB of the pair,
                // which is the same as averaging U and V because the conversion is linear. The
                // coefficients are scaled by 219/255 and 224/255 and offset by 16 and 128, with
                // clamps of 16–235 for luma and 16–240 for chroma, for limited range. The U and V coefficients each sum to zero, so any grey maps to
                // 128. A black pair packs to 0x10801080, bytes 80 10 80 10, which is U Y0 V Y1.
                m_csMultiMonitorCompositeYUV = new ComputeShader(m_device, csByteCodeCompositeYUV);
            }

            // In the YUV bilinear shader each thread calls SampleComposite twice, once for each
            // pixel of its pair, and each call runs its own region search. A pair can therefore
            // straddle two regions, or a region and the black background, and its shared chroma
            // then blends colours from both sides. A black pixel followed by a white one keeps
            // lumas 16 and 235, but the chroma comes from mid-grey, 128 and 128. The packed word
            // is therefore 0xEB801080.
            Debug.LogEvent("GPU acceleration: Multi-monitor composite shader compiled (RGB + YUV bilinear)");

            // --- Bicubic multi-monitor composite shader (RGB/BGRA) ---
            using (var csByteCodeCompositeBicubic = ShaderBytecode.Compile(@"
            cbuffer Constants : register(b0)
            {
                uint destWidth;
                uint destHeight;
                uint monitorCount;
                uint padding1;
                uint src1Width;
                uint src1Height;
                uint dst1X;
                uint dst1Y;
                uint dst1Width;
                uint dst1Height;
                uint padding2;
                uint padding3;
                uint src2Width;
                uint src2Height;
                uint dst2X;
                uint dst2Y;
                uint dst2Width;
                uint dst2Height;
                uint padding4;
                uint padding5;
                uint src3Width;
                uint src3Height;
                uint dst3X;
                uint dst3Y;
                uint dst3Width;
                uint dst3Height;
                uint padding6;
                uint padding7;
                uint src4Width;
                uint src4Height;
                uint dst4X;
                uint dst4Y;
                uint dst4Width;
                uint dst4Height;
                uint padding8;
                uint padding9;
            };

            Texture2D<float4> monitor1 : register(t0);
            Texture2D<float4> monitor2 : register(t1);
            Texture2D<float4> monitor3 : register(t2);
            Texture2D<float4> monitor4 : register(t3);
            RWTexture2D<uint> output : register(u0);

            float cubicWeight(float x)
            {
                x = abs(x);
                if (x < 1.0f)
                    return (1.5f * x - 2.5f) * x * x + 1.0f;
                else if (x < 2.0f)
                    return ((-0.5f * x + 2.5f) * x - 4.0f) * x + 2.0f;
                return 0.0f;
            }

            float4 sampleBicubic(Texture2D<float4> tex, uint srcW, uint srcH, float srcX, float srcY)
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

                [unroll]
                for (int j = 0; j < 4; j++)
                {
                    int sy = clamp(y0 + j - 1, 0, (int)srcH - 1);
                    [unroll]
                    for (int i = 0; i < 4; i++)
                    {
                        int sx = clamp(x0 + i - 1, 0, (int)srcW - 1);
                        float w = wx[i] * wy[j];
                        result += tex.Load(int3(sx, sy, 0)) * w;
                        weightSum += w;
                    }
                }

                return (weightSum > 0) ? saturate(result / weightSum) : float4(0,0,0,1);
            }

            [numthreads(16, 16, 1)]
            void main(uint3 dispatchThreadId : SV_DispatchThreadID)
            {
                uint x = dispatchThreadId.x;
                uint y = dispatchThreadId.y;

                if (x >= destWidth || y >= destHeight)
                    return;

                float4 color = float4(0, 0, 0, 1);

                if (x >= dst1X && x < dst1X + dst1Width && y >= dst1Y && y < dst1Y + dst1Height)
                {
                    float srcX = (float)(x - dst1X) / (float)dst1Width * (float)(src1Width - 1);
                    float srcY = (float)(y - dst1Y) / (float)dst1Height * (float)(src1Height - 1);
                    color = sampleBicubic(monitor1, src1Width, src1Height, srcX, srcY);
                }
                else if (x >= dst2X && x < dst2X + dst2Width && y >= dst2Y && y < dst2Y + dst2Height)
                {
                    float srcX = (float)(x - dst2X) / (float)dst2Width * (float)(src2Width - 1);
                    float srcY = (float)(y - dst2Y) / (float)dst2Height * (float)(src2Height - 1);
                    color = sampleBicubic(monitor2, src2Width, src2Height, srcX, srcY);
                }
                else if (monitorCount >= 3 && x >= dst3X && x < dst3X + dst3Width && y >= dst3Y && y < dst3Y + dst3Height)
                {
                    float srcX = (float)(x - dst3X) / (float)dst3Width * (float)(src3Width - 1);
                    float srcY = (float)(y - dst3Y) / (float)dst3Height * (float)(src3Height - 1);
                    color = sampleBicubic(monitor3, src3Width, src3Height, srcX, srcY);
                }
                else if (monitorCount >= 4 && x >= dst4X && x < dst4X + dst4Width && y >= dst4Y && y < dst4Y + dst4Height)
                {
                    float srcX = (float)(x - dst4X) / (float)dst4Width * (float)(src4Width - 1);
                    float srcY = (float)(y - dst4Y) / (float)dst4Height * (float)(src4Height - 1);
                    color = sampleBicubic(monitor4, src4Width, src4Height, srcX, srcY);
                }

                uint r = (uint)(color.r * 255.0f + 0.5f);
                uint g = (uint)(color.g * 255.0f + 0.5f);
                uint b = (uint)(color.b * 255.0f + 0.5f);
                output[uint2(x, y)] = 0xFF | (r << 8) | (g << 16) | (b << 24);
            }", "main", "cs_5_0", shaderFlags, EffectFlags.None))
            {
                // The bicubic RGB shader fetches 16 texels per pixel with Load, in a 4×4 block
                // from x0 − 1 to x0 + 2 around floor(srcX). The block is clamped to the texture
                // edges, so border pixels reuse the edge texel. cubicWeight is the Catmull-Rom
                // kernel. At fraction 0 the weights are 0, 1, 0, 0, so a pixel that maps exactly
                // onto a texel copies it. At fraction 0.5 they are −0.0625, 0.5625, 0.5625,
                // −0.0625. The negative lobes can push results past 0 or 1 near sharp transitions,
                // which saturate clamps before packing. Dividing by weightSum changes little here,
                // since these weights already sum to 1.
                m_csMultiMonitorCompositeBicubic = new ComputeShader(m_device, csByteCodeCompositeBicubic);
            }

            // --- Bicubic multi-monitor composite shader (YUV/UYVY) ---
            using (var csByteCodeCompositeYUVBicubic = ShaderBytecode.Compile(@"
            cbuffer Constants : register(b0)
            {
                uint destWidth;
                uint destHeight;
                uint monitorCount;
                uint padding1;
                uint src1Width;
                uint src1Height;
                uint dst1X;
                uint dst1Y;
                uint dst1Width;
                uint dst1Height;
                uint padding2;
                uint padding3;
                uint src2Width;
                uint src2Height;
                uint dst2X;
                uint dst2Y;
                uint dst2Width;
                uint dst2Height;
                uint padding4;
                uint padding5;
                uint src3Width;
                uint src3Height;
                uint dst3X;
                uint dst3Y;
                uint dst3Width;
                uint dst3Height;
                uint padding6;
                uint padding7;
                uint src4Width;
                uint src4Height;
                uint dst4X;
                uint dst4Y;
                uint dst4Width;
                uint dst4Height;
                uint padding8;
                uint padding9;
            };

            Texture2D<float4> monitor1 : register(t0);
            Texture2D<float4> monitor2 : register(t1);
            Texture2D<float4> monitor3 : register(t2);
            Texture2D<float4> monitor4 : register(t3);
            RWTexture2D<uint> output : register(u0);

            static const float3 yCoeff = float3(0.2126f, 0.7152f, 0.0722f) * (219.0f / 255.0f);
            static const float3 uCoeff = float3(-0.1146f, -0.3854f, 0.5f) * (224.0f / 255.0f);
            static const float3 vCoeff = float3(0.5f, -0.4542f, -0.0458f) * (224.0f / 255.0f);

            float cubicWeight(float x)
            {
                x = abs(x);
                if (x < 1.0f)
                    return (1.5f * x - 2.5f) * x * x + 1.0f;
                else if (x < 2.0f)
                    return ((-0.5f * x + 2.5f) * x - 4.0f) * x + 2.0f;
                return 0.0f;
            }

            float4 sampleBicubic(Texture2D<float4> tex, uint srcW, uint srcH, float srcX, float srcY)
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

                [unroll]
                for (int j = 0; j < 4; j++)
                {
                    int sy = clamp(y0 + j - 1, 0, (int)srcH - 1);
                    [unroll]
                    for (int i = 0; i < 4; i++)
                    {
                        int sx = clamp(x0 + i - 1, 0, (int)srcW - 1);
                        float w = wx[i] * wy[j];
                        result += tex.Load(int3(sx, sy, 0)) * w;
                        weightSum += w;
                    }
                }

                return (weightSum > 0) ? saturate(result / weightSum) : float4(0,0,0,1);
            }

            float3 SampleCompositeBicubic(uint px, uint py)
            {
                float4 color = float4(0, 0, 0, 1);

                if (px >= dst1X && px < dst1X + dst1Width && py >= dst1Y && py < dst1Y + dst1Height)
                {
                    float srcX = (float)(px - dst1X) / (float)dst1Width * (float)(src1Width - 1);
                    float srcY = (float)(py - dst1Y) / (float)dst1Height * (float)(src1Height - 1);
                    color = sampleBicubic(monitor1, src1Width, src1Height, srcX, srcY);
                }
                else if (px >= dst2X && px < dst2X + dst2Width && py >= dst2Y && py < dst2Y + dst2Height)
                {
                    float srcX = (float)(px - dst2X) / (float)dst2Width * (float)(src2Width - 1);
                    float srcY = (float)(py - dst2Y) / (float)dst2Height * (float)(src2Height - 1);
                    color = sampleBicubic(monitor2, src2Width, src2Height, srcX, srcY);
                }
                else if (monitorCount >= 3 && px >= dst3X && px < dst3X + dst3Width && py >= dst3Y && py < dst3Y + dst3Height)
                {
                    float srcX = (float)(px - dst3X) / (float)dst3Width * (float)(src3Width - 1);
                    float srcY = (float)(py - dst3Y) / (float)dst3Height * (float)(src3Height - 1);
                    color = sampleBicubic(monitor3, src3Width, src3Height, srcX, srcY);
                }
                else if (monitorCount >= 4 && px >= dst4X && px < dst4X + dst4Width && py >= dst4Y && py < dst4Y + dst4Height)
                {
                    float srcX = (float)(px - dst4X) / (float)dst4Width * (float)(src4Width - 1);
                    float srcY = (float)(py - dst4Y) / (float)dst4Height * (float)(src4Height - 1);
                    color = sampleBicubic(monitor4, src4Width, src4Height, srcX, srcY);
                }

                return color.rgb;
            }

            [numthreads(16, 16, 1)]
            void main(uint3 dispatchThreadId : SV_DispatchThreadID)
            {
                uint x = dispatchThreadId.x * 2;
                uint y = dispatchThreadId.y;

                if (x >= destWidth || y >= destHeight)
                    return;

                float3 rgb0 = SampleCompositeBicubic(x, y);
                float3 rgb1 = SampleCompositeBicubic(x + 1, y);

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
            }", "main", "cs_5_0", shaderFlags, EffectFlags.None))
            {
                // The bicubic and Lanczos paths compute srcX without the half-texel offset the
                // bilinear shaders add, because Load takes texel indices directly. A 960-wide
                // region over a 1920-wide source maps local x 480 to 959.5, halfway between texels
                // 959 and 960, which is the same point the bilinear path samples. Local x 0 maps
                // exactly to texel 0. The last column maps to 959 / 960 × 1919 ≈ 1917.0, just
                // short of the final texel. The bicubic YUV shader issues 32 loads per thread, 16
                // for each pixel of the pair.
                m_csMultiMonitorCompositeYUVBicubic = new ComputeShader(m_device, csByteCodeCompositeYUVBicubic);
            }

            // Four of the six shaders exist at this point. Every YUV shader uses the same
            // conversion, so a pure red pair packs the same whatever its filter. Luma is 16 +
            // 0.2126 × 219 ≈ 62.6, which rounds to 63. U is 128 − 0.1146 × 224 ≈ 102.3, which
            // gives 102 once 0.5 is added and the value truncated. V is 128 + 0.5 × 224 = 240,
            // exactly the clamp ceiling. Packed as U, Y0, V, Y1, the word is 0x3FF0663F.
            Debug.LogEvent("GPU acceleration: Multi-monitor composite shader compiled (bicubic RGB + YUV)");

            // lanczosWeight is the Lanczos kernel with a = 3: a·sin(πx)·sin(πx/a)/(πx)². Zero is
            // tested first to avoid 0/0 and returns 1; the weight is about 0 at other integers and
            // exactly 0 from ±3 outward. At x = 0.5 it is 1.5 / (π²/4) ≈ 0.608. sampleLanczos
            // divides each tap distance by scale = max(1, src / dst). This widens the kernel when
            // a region shrinks its monitor, so more source texels are blended; when enlarging,
            // scale stays 1. The half-width is ceil(3 × scale) texels, capped at 6, and taps run
            // from x0 − support to x0 + support on each axis.
            using (var csByteCodeCompositeLanczos = ShaderBytecode.Compile(@"
            cbuffer Constants : register(b0)
            {
                uint destWidth;
                uint destHeight;
                uint monitorCount;
                uint padding1;
                uint src1Width;
                uint src1Height;
                uint dst1X;
                uint dst1Y;
                uint dst1Width;
                uint dst1Height;
                uint padding2;
                uint padding3;
                uint src2Width;
                uint src2Height;
                uint dst2X;
                uint dst2Y;
                uint dst2Width;
                uint dst2Height;
                uint padding4;
                uint padding5;
                uint src3Width;
                uint src3Height;
                uint dst3X;
                uint dst3Y;
                uint dst3Width;
                uint dst3Height;
                uint padding6;
                uint padding7;
                uint src4Width;
                uint src4Height;
                uint dst4X;
                uint dst4Y;
                uint dst4Width;
                uint dst4Height;
                uint padding8;
                uint padding9;
            };

            Texture2D<float4> monitor1 : register(t0);
            Texture2D<float4> monitor2 : register(t1);
            Texture2D<float4> monitor3 : register(t2);
            Texture2D<float4> monitor4 : register(t3);
            RWTexture2D<uint> output : register(u0);

            static const float PI = 3.14159265359f;

            float lanczosWeight(float x, float a)
            {
                if (x == 0.0f) return 1.0f;
                if (abs(x) >= a) return 0.0f;
                float pix = PI * x;
                return (a * sin(pix) * sin(pix / a)) / (pix * pix);
            }

            float4 sampleLanczos(Texture2D<float4> tex, uint srcW, uint srcH, uint dstW, uint dstH, float srcX, float srcY)
            {
                int x0 = (int)floor(srcX);
                int y0 = (int)floor(srcY);

                float scaleX = max(1.0f, (float)srcW / (float)dstW);
                float scaleY = max(1.0f, (float)srcH / (float)dstH);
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

            [numthreads(16, 16, 1)]
            void main(uint3 dispatchThreadId : SV_DispatchThreadID)
            {
                uint x = dispatchThreadId.x;
                uint y = dispatchThreadId.y;

                if (x >= destWidth || y >= destHeight)
                    return;

                float4 color = float4(0, 0, 0, 1);

                if (x >= dst1X && x < dst1X + dst1Width && y >= dst1Y && y < dst1Y + dst1Height)
                {
                    float srcX = (float)(x - dst1X) / (float)dst1Width * (float)(src1Width - 1);
                    float srcY = (float)(y - dst1Y) / (float)dst1Height * (float)(src1Height - 1);
                    color = sampleLanczos(monitor1, src1Width, src1Height, dst1Width, dst1Height, srcX, srcY);
                }
                else if (x >= dst2X && x < dst2X + dst2Width && y >= dst2Y && y < dst2Y + dst2Height)
                {
                    float srcX = (float)(x - dst2X) / (float)dst2Width * (float)(src2Width - 1);
                    float srcY = (float)(y - dst2Y) / (float)dst2Height * (float)(src2Height - 1);
                    color = sampleLanczos(monitor2, src2Width, src2Height, dst2Width, dst2Height, srcX, srcY);
                }
                else if (monitorCount >= 3 && x >= dst3X && x < dst3X + dst3Width && y >= dst3Y && y < dst3Y + dst3Height)
                {
                    float srcX = (float)(x - dst3X) / (float)dst3Width * (float)(src3Width - 1);
                    float srcY = (float)(y - dst3Y) / (float)dst3Height * (float)(src3Height - 1);
                    color = sampleLanczos(monitor3, src3Width, src3Height, dst3Width, dst3Height, srcX, srcY);
                }
                else if (monitorCount >= 4 && x >= dst4X && x < dst4X + dst4Width && y >= dst4Y && y < dst4Y + dst4Height)
                {
                    float srcX = (float)(x - dst4X) / (float)dst4Width * (float)(src4Width - 1);
                    float srcY = (float)(y - dst4Y) / (float)dst4Height * (float)(src4Height - 1);
                    color = sampleLanczos(monitor4, src4Width, src4Height, dst4Width, dst4Height, srcX, srcY);
                }

                uint r = (uint)(color.r * 255.0f + 0.5f);
                uint g = (uint)(color.g * 255.0f + 0.5f);
                uint b = (uint)(color.b * 255.0f + 0.5f);
                output[uint2(x, y)] = 0xFF | (r << 8) | (g << 16) | (b << 24);
            }", "main", "cs_5_0", shaderFlags, EffectFlags.None))
            {
                // Worked costs for the Lanczos RGB shader follow. Enlarging 1280 to 1920 gives
                // scale 1, support 3, 7 taps per axis and 49 loads per pixel. Shrinking 3840 to
                // 1920 gives scale 2, support 6, 13 taps per axis and 169 loads, with the kernel
                // reaching zero 6 texels out. At 5760 to 1920, scale is 3, ceil(9) is capped at 6,
                // and the kernel stops at 6 of its 9 texels. The stretched weights sum to roughly
                // scale rather than 1, so dividing by weightSum keeps brightness unchanged.
                // Clamped edge taps reuse the edge texel but keep the weight of their unclamped
                // distance.
                m_csMultiMonitorCompositeLanczos = new ComputeShader(m_device, csByteCodeCompositeLanczos);
            }

            // The Lanczos YUV shader combines the Lanczos sampling with the shared limited-range
            // conversion. SampleCompositeLanczos passes each region's own destination width and
            // height, so the filter scale is worked out per monitor. Two monitors shrunk by
            // different amounts in one frame therefore get different support widths. These loops
            // carry no [unroll] hint, unlike the fixed 4×4 bicubic loops, because their count
            // comes from the cbuffer. At support 6 a thread issues 2 × 169 = 338 loads. Pure white
            // packs to 0xEB80EB80, because the luma coefficients sum to 1 and give 16 + 219 = 235.
            using (var csByteCodeCompositeYUVLanczos = ShaderBytecode.Compile(@"
            cbuffer Constants : register(b0)
            {
                uint destWidth;
                uint destHeight;
                uint monitorCount;
                uint padding1;
                uint src1Width;
                uint src1Height;
                uint dst1X;
                uint dst1Y;
                uint dst1Width;
                uint dst1Height;
                uint padding2;
                uint padding3;
                uint src2Width;
                uint src2Height;
                uint dst2X;
                uint dst2Y;
                uint dst2Width;
                uint dst2Height;
                uint padding4;
                uint padding5;
                uint src3Width;
                uint src3Height;
                uint dst3X;
                uint dst3Y;
                uint dst3Width;
                uint dst3Height;
                uint padding6;
                uint padding7;
                uint src4Width;
                uint src4Height;
                uint dst4X;
                uint dst4Y;
                uint dst4Width;
                uint dst4Height;
                uint padding8;
                uint padding9;
            };

            Texture2D<float4> monitor1 : register(t0);
            Texture2D<float4> monitor2 : register(t1);
            Texture2D<float4> monitor3 : register(t2);
            Texture2D<float4> monitor4 : register(t3);
            RWTexture2D<uint> output : register(u0);

            static const float PI = 3.14159265359f;
            static const float3 yCoeff = float3(0.2126f, 0.7152f, 0.0722f) * (219.0f / 255.0f);
            static const float3 uCoeff = float3(-0.1146f, -0.3854f, 0.5f) * (224.0f / 255.0f);
            static const float3 vCoeff = float3(0.5f, -0.4542f, -0.0458f) * (224.0f / 255.0f);

            float lanczosWeight(float x, float a)
            {
                if (x == 0.0f) return 1.0f;
                if (abs(x) >= a) return 0.0f;
                float pix = PI * x;
                return (a * sin(pix) * sin(pix / a)) / (pix * pix);
            }

            float4 sampleLanczos(Texture2D<float4> tex, uint srcW, uint srcH, uint dstW, uint dstH, float srcX, float srcY)
            {
                int x0 = (int)floor(srcX);
                int y0 = (int)floor(srcY);

                float scaleX = max(1.0f, (float)srcW / (float)dstW);
                float scaleY = max(1.0f, (float)srcH / (float)dstH);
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

            float3 SampleCompositeLanczos(uint px, uint py)
            {
                float4 color = float4(0, 0, 0, 1);

                if (px >= dst1X && px < dst1X + dst1Width && py >= dst1Y && py < dst1Y + dst1Height)
                {
                    float srcX = (float)(px - dst1X) / (float)dst1Width * (float)(src1Width - 1);
                    float srcY = (float)(py - dst1Y) / (float)dst1Height * (float)(src1Height - 1);
                    color = sampleLanczos(monitor1, src1Width, src1Height, dst1Width, dst1Height, srcX, srcY);
                }
                else if (px >= dst2X && px < dst2X + dst2Width && py >= dst2Y && py < dst2Y + dst2Height)
                {
                    float srcX = (float)(px - dst2X) / (float)dst2Width * (float)(src2Width - 1);
                    float srcY = (float)(py - dst2Y) / (float)dst2Height * (float)(src2Height - 1);
                    color = sampleLanczos(monitor2, src2Width, src2Height, dst2Width, dst2Height, srcX, srcY);
                }
                else if (monitorCount >= 3 && px >= dst3X && px < dst3X + dst3Width && py >= dst3Y && py < dst3Y + dst3Height)
                {
                    float srcX = (float)(px - dst3X) / (float)dst3Width * (float)(src3Width - 1);
                    float srcY = (float)(py - dst3Y) / (float)dst3Height * (float)(src3Height - 1);
                    color = sampleLanczos(monitor3, src3Width, src3Height, dst3Width, dst3Height, srcX, srcY);
                }
                else if (monitorCount >= 4 && px >= dst4X && px < dst4X + dst4Width && py >= dst4Y && py < dst4Y + dst4Height)
                {
                    float srcX = (float)(px - dst4X) / (float)dst4Width * (float)(src4Width - 1);
                    float srcY = (float)(py - dst4Y) / (float)dst4Height * (float)(src4Height - 1);
                    color = sampleLanczos(monitor4, src4Width, src4Height, dst4Width, dst4Height, srcX, srcY);
                }

                return color.rgb;
            }

            [numthreads(16, 16, 1)]
            void main(uint3 dispatchThreadId : SV_DispatchThreadID)
            {
                uint x = dispatchThreadId.x * 2;
                uint y = dispatchThreadId.y;

                if (x >= destWidth || y >= destHeight)
                    return;

                float3 rgb0 = SampleCompositeLanczos(x, y);
                float3 rgb1 = SampleCompositeLanczos(x + 1, y);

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
            }", "main", "cs_5_0", shaderFlags, EffectFlags.None))
            {
                // Once this line runs, every shader field has been assigned. Direct3D 11 copies
                // the bytecode when it creates a shader, so disposing each compiled result at the
                // end of its using block leaves the shader usable.
                m_csMultiMonitorCompositeYUVLanczos = new ComputeShader(m_device, csByteCodeCompositeYUVLanczos);
            }

            // This final log is reached only when every compile and create call above has
            // succeeded. Its presence in the log therefore shows that all six shaders and the
            // constant buffer were built. If an earlier log line appears without this one, the
            // failure lies after that earlier step.
            Debug.LogEvent("GPU acceleration: Multi-monitor composite shaders compiled (bilinear + bicubic + lanczos)");
        }
    }
}
