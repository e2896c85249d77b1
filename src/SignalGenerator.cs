/*
 * Draws test patterns straight into the byte buffer of a DeckLink video frame, packed as 10-bit
 * 4:2:2 v210 words: colour bars, SMPTE-style bars, plain fields, circles, borders, diagonals and a
 * resolution chart. Each public fill method reads the frame's width, height and row byte count and
 * gets a writable pointer through the nested BufferAccess wrapper. It builds one row as an int
 * array of packed words and copies it into the frame line by line, stepping the pointer by the row
 * byte count. Patterns whose lines repeat build a row once, or once per band. Per-pixel patterns
 * rebuild the row on every line. Colours come from the static per-colorspace Y/Cb/Cr tables, and
 * frames that do not implement IDeckLinkMutableVideoFrame make BufferAccess throw before anything
 * is written.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ScreenLink
{
    /// <summary>
    /// One video-range colour in 10-bit components.
    /// </summary>
    internal struct Color10BitYUV
    {
        /// <summary>
        /// Components are held in ushort, but every packing expression masks them with 0x3ff, so
        /// only the low 10 bits reach the frame and any value above 1023 would lose its high bits.
        /// </summary>
        public ushort Y;
        public ushort Cb;
        public ushort Cr;
    }

    /// <summary>
    /// 测试信号生成器（C# 版本）
    /// </summary>
    internal static class SignalGenerator
    {
        // ====================  RGB 到 YUV10 转换表  ====================

        private static readonly Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV> k75pcWhite = new()
        {
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec601, new Color10BitYUV { Y = 721, Cb = 512, Cr = 512 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec709, new Color10BitYUV { Y = 721, Cb = 512, Cr = 512 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec2020, new Color10BitYUV { Y = 721, Cb = 512, Cr = 512 } }
        };

        /// <summary>
        /// Coloured tables hold a different Y/Cb/Cr triple for each of the three colorspace keys,
        /// while neutral tables repeat one triple under all three. The Dictionary indexer throws
        /// KeyNotFoundException for any colorspace that is not one of these keys.
        /// </summary>
        private static readonly Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV> k75pcYellow = new()
        {
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec601, new Color10BitYUV { Y = 646, Cb = 176, Cr = 566 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec709, new Color10BitYUV { Y = 674, Cb = 176, Cr = 543 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec2020, new Color10BitYUV { Y = 682, Cb = 176, Cr = 539 } }
        };

        private static readonly Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV> k75pcCyan = new()
        {
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec601, new Color10BitYUV { Y = 525, Cb = 625, Cr = 176 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec709, new Color10BitYUV { Y = 581, Cb = 589, Cr = 176 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec2020, new Color10BitYUV { Y = 548, Cb = 606, Cr = 176 } }
        };

        private static readonly Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV> k75pcGreen = new()
        {
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec601, new Color10BitYUV { Y = 450, Cb = 289, Cr = 231 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec709, new Color10BitYUV { Y = 534, Cb = 253, Cr = 207 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec2020, new Color10BitYUV { Y = 509, Cb = 270, Cr = 203 } }
        };

        private static readonly Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV> k75pcMagenta = new()
        {
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec601, new Color10BitYUV { Y = 335, Cb = 734, Cr = 793 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec709, new Color10BitYUV { Y = 251, Cb = 771, Cr = 817 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec2020, new Color10BitYUV { Y = 276, Cb = 754, Cr = 821 } }
        };

        private static readonly Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV> k75pcRed = new()
        {
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec601, new Color10BitYUV { Y = 260, Cb = 399, Cr = 848 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec709, new Color10BitYUV { Y = 204, Cb = 435, Cr = 848 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec2020, new Color10BitYUV { Y = 237, Cb = 418, Cr = 848 } }
        };

        private static readonly Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV> k75pcBlue = new()
        {
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec601, new Color10BitYUV { Y = 139, Cb = 848, Cr = 457 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec709, new Color10BitYUV { Y = 111, Cb = 848, Cr = 481 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec2020, new Color10BitYUV { Y = 103, Cb = 848, Cr = 485 } }
        };

        /// <summary>
        /// Y 64 with Cb and Cr at 512 is the 10-bit video-range black level with zero chroma. The
        /// black areas of every pattern come from this entry.
        /// </summary>
        private static readonly Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV> k0pcBlack = new()
        {
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec601, new Color10BitYUV { Y = 64, Cb = 512, Cr = 512 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec709, new Color10BitYUV { Y = 64, Cb = 512, Cr = 512 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec2020, new Color10BitYUV { Y = 64, Cb = 512, Cr = 512 } }
        };

        /// <summary>
        /// Y 940 with neutral chroma is the 10-bit video-range white peak. The plain white field
        /// and the white strokes of the geometric patterns use it.
        /// </summary>
        private static readonly Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV> k100pcWhite = new()
        {
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec601, new Color10BitYUV { Y = 940, Cb = 512, Cr = 512 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec709, new Color10BitYUV { Y = 940, Cb = 512, Cr = 512 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec2020, new Color10BitYUV { Y = 940, Cb = 512, Cr = 512 } }
        };

        /// <summary>
        /// Y 29 lies below the 64 black level of k0pcBlack. It appears only in the first quarter of
        /// the right-hand band of the SMPTE bottom row.
        /// </summary>
        private static readonly Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV> kSuperBlack = new()
        {
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec601, new Color10BitYUV { Y = 29, Cb = 512, Cr = 512 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec709, new Color10BitYUV { Y = 29, Cb = 512, Cr = 512 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec2020, new Color10BitYUV { Y = 29, Cb = 512, Cr = 512 } }
        };

        /// <summary>
        /// Y 99 lies 35 codes above the 64 black level. It fills the third quarter of the
        /// right-hand band of the SMPTE bottom row.
        /// </summary>
        private static readonly Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV> kPlusFourBlack = new()
        {
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec601, new Color10BitYUV { Y = 99, Cb = 512, Cr = 512 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec709, new Color10BitYUV { Y = 99, Cb = 512, Cr = 512 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec2020, new Color10BitYUV { Y = 99, Cb = 512, Cr = 512 } }
        };

        /// <summary>
        /// kMinusI and kPlusQ keep Y at the black level and differ from black only in chroma. They
        /// fill the first and third sevenths of the SMPTE bottom row.
        /// </summary>
        private static readonly Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV> kMinusI = new()
        {
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec601, new Color10BitYUV { Y = 64, Cb = 629, Cr = 406 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec709, new Color10BitYUV { Y = 64, Cb = 629, Cr = 406 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec2020, new Color10BitYUV { Y = 64, Cb = 629, Cr = 406 } }
        };

        private static readonly Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV> kPlusQ = new()
        {
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec601, new Color10BitYUV { Y = 64, Cb = 589, Cr = 650 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec709, new Color10BitYUV { Y = 64, Cb = 589, Cr = 650 } },
            { DeckLinkAPI._BMDColorspace.bmdColorspaceRec2020, new Color10BitYUV { Y = 64, Cb = 589, Cr = 650 } }
        };

        /// <summary>
        /// The order of this list is the left-to-right bar order in FillColorBars. Its eight
        /// entries match the factor 8 used there to map a column to a bar index.
        /// </summary>
        private static IReadOnlyList<Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV>> kColorBarList = new List<Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV>>
        {
            k75pcWhite, k75pcYellow, k75pcCyan, k75pcGreen,
            k75pcMagenta, k75pcRed, k75pcBlue, k0pcBlack
        };

        // ====================  填充颜色条  ====================

        public static void FillColorBars(DeckLinkAPI.IDeckLinkVideoFrame colorBarsFrame,
            DeckLinkAPI._BMDColorspace colorspace, bool reverse)
        {
            // The wrapper is created first, so a frame without the mutable interface throws
            // InvalidCastException before any geometry is read or any byte is written.
            using var access = new BufferAccess(colorBarsFrame);
            IntPtr buffer = access.FrameBytePtr;

            // Width and height are narrowed to ushort and then widened back to int, so only the
            // low 16 bits of each value are used.
            int width = (ushort)colorBarsFrame.GetWidth();
            int height = (ushort)colorBarsFrame.GetHeight();
            // This holds the row stride in bytes, not a pixel count. It sizes rowData in 4-byte
            // words, rounded up, and advances the frame pointer between lines.
            int rowPixels = colorBarsFrame.GetRowBytes();

            // Word index into rowData. Three pixel pairs advance it by four, one six-pixel v210
            // group.
            int bufferIndex = 0;
            // The static list is copied so that Reverse below cannot change the bar order seen by
            // later calls.
            var colorBarList = new List<Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV>>(kColorBarList);
            // Reversed, the bars run from k0pcBlack on the left to k75pcWhite on the right.
            if (reverse)
                colorBarList.Reverse();

            // 创建色彩条数据缓冲区（4字节对齐）
            int[] rowData = new int[(rowPixels + 3) / 4];

            // Each iteration emits one 4:2:2 pixel pair that shares a single Cb and Cr, and both
            // pixels get the same bar. A bar edge that falls on an odd column therefore starts at
            // the even column before it.
            for (int horizontalPixel = 0; horizontalPixel < width; horizontalPixel += 2)
            {
                // barIndex = pixel * 8 / width stays within 0..7 because pixel < width. For width
                // 1920, pixel 240 gives 1 and pixel 1918 gives 7.
                int barIndex = (horizontalPixel * 8) / width;
                Color10BitYUV color = colorBarList[barIndex][colorspace];

                // v210 格式：每 6 个像素打包为 4 个 uint32
                // 每个 uint32 包含 3 个 10-bit 值，高 2 位没有使用
                switch ((horizontalPixel / 2) % 3)
                {
                    // First pair of a group. Word 0 gets Cb in bits 0-9, Y in bits 10-19 and Cr in
                    // bits 20-29. Word 1 is started with the second Y in bits 0-9 by plain
                    // assignment, which clears whatever the word held before, so the |= in case 1
                    // starts from known bits.
                    case 0:
                        rowData[bufferIndex++] = ((color.Cr & 0x3ff) << 20) | ((color.Y & 0x3ff) << 10) | (color.Cb & 0x3ff);
                        rowData[bufferIndex] = (color.Y & 0x3ff);
                        break;
                    // Second pair. It completes word 1 with its Cb in bits 10-19 and first Y in
                    // bits 20-29, then assigns word 2 with Cr in bits 0-9 and second Y in bits
                    // 10-19. This only works if case 0 ran on the previous iteration.
                    case 1:
                        rowData[bufferIndex++] |= ((color.Y & 0x3ff) << 20) | ((color.Cb & 0x3ff) << 10);
                        rowData[bufferIndex] = ((color.Y & 0x3ff) << 10 | (color.Cr & 0x3ff));
                        break;
                    // Third pair. It ORs Cb into bits 20-29 of word 2 and writes word 3 as first
                    // Y, Cr, second Y from low to high, then steps past it. For width 1920 this
                    // gives 960 pairs, 320 groups and 1280 words.
                    case 2:
                        rowData[bufferIndex++] |= ((color.Cb & 0x3ff) << 20);
                        rowData[bufferIndex++] = ((color.Y & 0x3ff) << 20) | ((color.Cr & 0x3ff) << 10) | (color.Y & 0x3ff);
                        break;
                }
            }

            // 填充整个帧
            for (uint verticalPixel = 0; verticalPixel < height; verticalPixel++)
            {
                // The bars are vertical, so one packed row serves every line. Each copy writes
                // rowData.Length ints starting at the current line.
                Marshal.Copy(rowData, 0, buffer, rowData.Length);
                // The pointer steps by the frame's row byte count, so each line starts at its own
                // stride boundary whatever the padding.
                buffer += rowPixels;
            }
        }

        // ====================  填充 SMPTE 标准颜色条  ====================

        public static void FillSMPTEBars(DeckLinkAPI.IDeckLinkVideoFrame frame, DeckLinkAPI._BMDColorspace colorspace)
        {
            // Unlike FillColorBars, width and height are used as returned, without narrowing to
            // ushort.
            int width = frame.GetWidth();
            int height = frame.GetHeight();
            int rowPixels = frame.GetRowBytes();

            // SMPTE 颜色条的边界
            int[] barBoundaries = new int[8];
            // The frame is cut into seven bars with integer division. For width 1920 the edges are
            // 0, 274, 548, 822, 1097, 1371, 1645 and 1920.
            for (int i = 0; i <= 7; i++)
                barBoundaries[i] = width * i / 7;

            // The start of the fifth bar, 1097 for width 1920. The bottom row's right-hand band
            // runs from here to the right edge.
            int lastBlackBoundary = barBoundaries[4];
            // Width of that right-hand band, 823 for width 1920.
            int gridWidth = width - lastBlackBoundary;

            // Pluge 区域边界
            int[] plugeBoundaries = new int[5];
            // The band is split into quarters from its own start. For width 1920 the edges are
            // 1097, 1302, 1508, 1714 and 1920.
            for (int i = 0; i <= 4; i++)
                plugeBoundaries[i] = lastBlackBoundary + gridWidth * i / 4;

            // 布局：上部 67%，中部 8%，底部 25%
            int topGridEnd = height * 67 / 100;
            int middleGridEnd = height * 75 / 100;

            // The frame pointer is fetched only after all three row templates' geometry is known.
            // Nothing is written until the row loop below.
            using var access = new BufferAccess(frame);
            IntPtr buffer = access.FrameBytePtr;

            // 创建所有缓冲区
            int[] rowData = new int[(rowPixels + 3) / 4];
            // There are seven top colours, one per interval of barBoundaries.
            // FillLineWithAlignedBars never indexes past entry 6.
            var topBarColors = new[] { k75pcWhite, k75pcYellow, k75pcCyan, k75pcGreen, k75pcMagenta, k75pcRed, k75pcBlue };
            // In the middle band the bars alternate with k0pcBlack, and the colours appear in a
            // different order from the top band.
            var middleBarColors = new[] { k75pcBlue, k0pcBlack, k75pcMagenta, k0pcBlack, k75pcCyan, k0pcBlack, k75pcWhite };

            // 填充顶部、中部行
            FillLineWithAlignedBars(rowData, width, barBoundaries, topBarColors, colorspace);
            // topMiddleRowData holds the middle band and bottomMiddleRowData the bottom band.
            // rowData holds the top band.
            int[] topMiddleRowData = new int[(rowPixels + 3) / 4];
            FillLineWithAlignedBars(topMiddleRowData, width, barBoundaries, middleBarColors, colorspace);

            // 填充底部行
            int[] bottomMiddleRowData = new int[(rowPixels + 3) / 4];
            // The bottom row is built by its own helper because its edges mix the seven-bar
            // boundaries with the quarter boundaries of the right-hand band.
            FillSMPTEBottomLineAligned(bottomMiddleRowData, width, barBoundaries, plugeBoundaries, colorspace);

            // 填充所有行
            IntPtr bufferPtr = buffer;
            // Every line copies one of three prebuilt templates, chosen only by which band the
            // line falls in.
            for (int verticalPixel = 0; verticalPixel < height; verticalPixel++)
            {
                // Lines before topGridEnd, the first 67 percent, use the seven top bars.
                if (verticalPixel < topGridEnd)
                {
                    Marshal.Copy(rowData, 0, bufferPtr, rowData.Length);
                }
                else if (verticalPixel < middleGridEnd)
                {
                    // Lines from topGridEnd up to middleGridEnd use the middle band.
                    Marshal.Copy(topMiddleRowData, 0, bufferPtr, topMiddleRowData.Length);
                }
                else
                {
                    // All remaining lines, from middleGridEnd down, use the bottom template.
                    Marshal.Copy(bottomMiddleRowData, 0, bufferPtr, bottomMiddleRowData.Length);
                }
                // The pointer advances by the row byte count for every line, whichever template
                // was copied.
                bufferPtr += rowPixels;
            }
        }

        // 辅助方法：在一行中填充对齐的彩色条块
        private static void FillLineWithAlignedBars(int[] lineData, int width, int[] barBoundary,
            Dictionary<DeckLinkAPI._BMDColorspace, Color10BitYUV>[] colors, DeckLinkAPI._BMDColorspace colorspace)
        {
            // Same word index and six-pixel grouping as in FillColorBars.
            int bufferIndex = 0;
            // The scan runs left to right, so barIndex only ever moves forward and the boundary
            // search stays linear over the row.
            int barIndex = 0;

            // Pixel pairs again. Both pixels of a pair take the colour of the pair's even column.
            for (int horizontalPixel = 0; horizontalPixel < width; horizontalPixel += 2)
            {
                // 找到当前像素属于哪个条块
                while (barIndex < 6 && horizontalPixel >= barBoundary[barIndex + 1])
                    barIndex++;

                // After the while loop barIndex is the last bar whose left boundary is at or
                // before this pair, capped at 6. The colors array must therefore hold at least
                // seven entries. For width 1920, pixel 274 selects bar 1.
                Color10BitYUV color = colors[barIndex][colorspace];

                // v210 格式打包
                switch ((horizontalPixel / 2) % 3)
                {
                    // Same packing as in FillColorBars. Case 0 assigns and starts the next word,
                    // case 1 ORs into it and assigns the following one, and case 2 ORs, writes the
                    // last word and steps twice, giving four words per three pairs.
                    case 0:
                        lineData[bufferIndex++] = ((color.Cr & 0x3ff) << 20) | ((color.Y & 0x3ff) << 10) | (color.Cb & 0x3ff);
                        lineData[bufferIndex] = (color.Y & 0x3ff);
                        break;
                    case 1:
                        lineData[bufferIndex++] |= ((color.Y & 0x3ff) << 20) | ((color.Cb & 0x3ff) << 10);
                        lineData[bufferIndex] = ((color.Y & 0x3ff) << 10 | (color.Cr & 0x3ff));
                        break;
                    case 2:
                        lineData[bufferIndex++] |= ((color.Cb & 0x3ff) << 20);
                        lineData[bufferIndex++] = ((color.Y & 0x3ff) << 20) | ((color.Cr & 0x3ff) << 10) | (color.Y & 0x3ff);
                        break;
                }
            }
        }

        // 辅助方法：在 SMPTE 底部行填充条块和测试条
        private static void FillSMPTEBottomLineAligned(int[] lineData, int width, int[] barBoundary,
            int[] plugeBoundary, DeckLinkAPI._BMDColorspace colorspace)
        {
            // Word index advancing four per six pixels, as in the other row builders.
            int bufferIndex = 0;

            // The else-if chain tests the pair's even column against ascending edges, so the first
            // edge it falls below decides the colour. With width 1920 the pair at 1096 is still
            // black and k0pcBlack's neighbour kSuperBlack starts at 1098.
            for (int horizontalPixel = 0; horizontalPixel < width; horizontalPixel += 2)
            {
                Color10BitYUV color;

                // The first four sevenths take kMinusI, k100pcWhite, kPlusQ and k0pcBlack in
                // order.
                if (horizontalPixel < barBoundary[1])
                {
                    color = kMinusI[colorspace];
                }
                else if (horizontalPixel < barBoundary[2])
                {
                    color = k100pcWhite[colorspace];
                }
                else if (horizontalPixel < barBoundary[3])
                {
                    color = kPlusQ[colorspace];
                }
                else if (horizontalPixel < barBoundary[4])
                {
                    color = k0pcBlack[colorspace];
                }
                else if (horizontalPixel < plugeBoundary[1])
                {
                    // The right-hand band in quarters. plugeBoundary[0] equals barBoundary[4] and
                    // plugeBoundary[4] equals width, so only entries 1 to 3 need a test.
                    color = kSuperBlack[colorspace];
                }
                else if (horizontalPixel < plugeBoundary[2])
                {
                    color = k0pcBlack[colorspace];
                }
                else if (horizontalPixel < plugeBoundary[3])
                {
                    color = kPlusFourBlack[colorspace];
                }
                else
                {
                    // The last quarter, up to the right edge, falls through to black.
                    color = k0pcBlack[colorspace];
                }

                // v210 格式打包
                switch ((horizontalPixel / 2) % 3)
                {
                    // Same three-case v210 packing as FillLineWithAlignedBars. Case 0 must precede
                    // case 1 on the shared word.
                    case 0:
                        lineData[bufferIndex++] = ((color.Cr & 0x3ff) << 20) | ((color.Y & 0x3ff) << 10) | (color.Cb & 0x3ff);
                        lineData[bufferIndex] = (color.Y & 0x3ff);
                        break;
                    case 1:
                        lineData[bufferIndex++] |= ((color.Y & 0x3ff) << 20) | ((color.Cb & 0x3ff) << 10);
                        lineData[bufferIndex] = ((color.Y & 0x3ff) << 10 | (color.Cr & 0x3ff));
                        break;
                    case 2:
                        lineData[bufferIndex++] |= ((color.Cb & 0x3ff) << 20);
                        lineData[bufferIndex++] = ((color.Y & 0x3ff) << 20) | ((color.Cr & 0x3ff) << 10) | (color.Y & 0x3ff);
                        break;
                }
            }
        }

        // ====================  填充纯黑画面  ====================

        public static void FillBlack(DeckLinkAPI.IDeckLinkVideoFrame blackFrame)
        {
            // The Rec709 key is fixed, and the black triple is the same under all three keys, so
            // no colorspace is needed.
            Color10BitYUV color = k0pcBlack[DeckLinkAPI._BMDColorspace.bmdColorspaceRec709];

            // Width and height are narrowed to ushort here as in FillColorBars.
            int width = (ushort)blackFrame.GetWidth();
            int height = (ushort)blackFrame.GetHeight();
            int rowPixels = blackFrame.GetRowBytes();

            using var access = new BufferAccess(blackFrame);
            IntPtr buffer = access.FrameBytePtr;

            // 创建并填充整行数据
            int[] rowData = new int[(rowPixels + 3) / 4];
            int bufferIndex = 0;
            // One iteration per six-pixel group, writing four whole words. The loop writes
            // ceil(width / 6) * 4 words, which rowData must hold: 1280 words for width 1920, and
            // 856 words (3424 bytes) for width 1280.
            for (int horizontalPixel = 0; horizontalPixel < width; horizontalPixel += 6)
            {
                // All six pixels share one colour, so the four words follow the v210 order
                // directly: Cb Y Cr, Y Cb Y, Cr Y Cb, Y Cr Y, each listed from bits 0-9 upward.
                rowData[bufferIndex++] = ((color.Cr & 0x3ff) << 20) | ((color.Y & 0x3ff) << 10) | (color.Cb & 0x3ff);
                rowData[bufferIndex++] = ((color.Y & 0x3ff) << 20) | ((color.Cb & 0x3ff) << 10) | (color.Y & 0x3ff);
                rowData[bufferIndex++] = ((color.Cb & 0x3ff) << 20) | ((color.Y & 0x3ff) << 10) | (color.Cr & 0x3ff);
                rowData[bufferIndex++] = ((color.Y & 0x3ff) << 20) | ((color.Cr & 0x3ff) << 10) | (color.Y & 0x3ff);
            }

            // 填充整个帧
            for (uint verticalPixel = 0; verticalPixel < height; verticalPixel++)
            {
                // The field is uniform, so one row template is copied to every line.
                Marshal.Copy(rowData, 0, buffer, rowData.Length);
                buffer += rowPixels;
            }
        }

        // ====================  填充纯白画面  ====================

        public static void FillWhite(DeckLinkAPI.IDeckLinkVideoFrame whiteFrame)
        {
            // Same procedure as FillBlack with the Y 940 triple. A change to the packing in one of
            // the two must be mirrored in the other.
            Color10BitYUV color = k100pcWhite[DeckLinkAPI._BMDColorspace.bmdColorspaceRec709];

            int width = (ushort)whiteFrame.GetWidth();
            int height = (ushort)whiteFrame.GetHeight();
            int rowPixels = whiteFrame.GetRowBytes();

            using var access = new BufferAccess(whiteFrame);
            IntPtr buffer = access.FrameBytePtr;

            // 创建并填充整行数据
            int[] rowData = new int[(rowPixels + 3) / 4];
            int bufferIndex = 0;
            // Groups of six pixels, four words each. Width 1920 fills 320 groups.
            for (int horizontalPixel = 0; horizontalPixel < width; horizontalPixel += 6)
            {
                rowData[bufferIndex++] = ((color.Cr & 0x3ff) << 20) | ((color.Y & 0x3ff) << 10) | (color.Cb & 0x3ff);
                rowData[bufferIndex++] = ((color.Y & 0x3ff) << 20) | ((color.Cb & 0x3ff) << 10) | (color.Y & 0x3ff);
                rowData[bufferIndex++] = ((color.Cb & 0x3ff) << 20) | ((color.Y & 0x3ff) << 10) | (color.Cr & 0x3ff);
                rowData[bufferIndex++] = ((color.Y & 0x3ff) << 20) | ((color.Cr & 0x3ff) << 10) | (color.Y & 0x3ff);
            }

            // 填充整个帧
            for (uint verticalPixel = 0; verticalPixel < height; verticalPixel++)
            {
                Marshal.Copy(rowData, 0, buffer, rowData.Length);
                buffer += rowPixels;
            }
        }

        // ====================  填充测试图案（中心圆 + 四角小圆）  ====================

        public static void FillCircle(DeckLinkAPI.IDeckLinkVideoFrame circleFrame)
        {
            // Only two colours are used, and both carry chroma 512, so mixing them within a pixel
            // pair never gives conflicting Cb or Cr.
            Color10BitYUV whiteColor = k100pcWhite[DeckLinkAPI._BMDColorspace.bmdColorspaceRec709];
            Color10BitYUV blackColor = k0pcBlack[DeckLinkAPI._BMDColorspace.bmdColorspaceRec709];

            // No ushort narrowing here. Frame dimensions are used as returned.
            int width = circleFrame.GetWidth();
            int height = circleFrame.GetHeight();
            int rowPixels = circleFrame.GetRowBytes();

            // 计算圆心和半径
            double centerCircleX = width / 2.0;
            double centerCircleY = height / 2.0;
            // For height 1080 the central circle's radius is 270 pixels.
            double radius = height * 0.25;  // 中心大圆半径
            // For height 1080 each corner circle's radius is 86.4 pixels.
            double smallRadius = height * 0.08;  // 角落小圆半径

            // 小圆距离边框的位置
            double percentToMargin = 0.16;
            // The margins scale separately with width and height. For 1920x1080 they are 307.2 and
            // 172.8.
            double horizontalMargin = width * percentToMargin;
            double verticalMargin = height * percentToMargin;

            // 四个角落的圆心位置
            double upperLeftX = horizontalMargin;
            // For 1920x1080 the corner centres are (307.2, 172.8), (1612.8, 172.8), (307.2, 907.2)
            // and (1612.8, 907.2).
            double upperLeftY = verticalMargin;
            double upperRightX = width - horizontalMargin;
            double upperRightY = verticalMargin;
            double lowerLeftX = horizontalMargin;
            double lowerLeftY = height - verticalMargin;
            double lowerRightX = width - horizontalMargin;
            double lowerRightY = height - verticalMargin;

            // The pointer is taken once, then advanced line by line.
            using var access = new BufferAccess(circleFrame);
            IntPtr buffer = access.FrameBytePtr;

            // 逐像素填充
            for (int vertical = 0; vertical < height; vertical++)
            {
                // A new row array is allocated for every line, because the shapes make each line
                // different.
                int[] rowData = new int[(rowPixels + 3) / 4];
                int bufferIndex = 0;

                // Six pixels per iteration. When width is not a multiple of six, the last group
                // also computes and packs columns past the right edge.
                for (int horizontalPixel = 0; horizontalPixel < width; horizontalPixel += 6)
                {
                    // 处理 6 个像素
                    Color10BitYUV[] colors = new Color10BitYUV[6];
                    // Decides each of the six pixels separately. The packing below keeps the Y of
                    // all six but the chroma of only three.
                    for (int g = 0; g < 6; g++)
                    {
                        int horizontal = horizontalPixel + g;
                        bool isWhite = false;

                        // 检查是否在中心大圆内
                        double dx = horizontal - centerCircleX;
                        double dy = vertical - centerCircleY;
                        // Squared distances are compared, so no square root is taken. A pixel
                        // exactly on the radius counts as inside.
                        if (dx * dx + dy * dy <= radius * radius)
                        {
                            isWhite = true;
                        }
                        else
                        {
                            // 检查最近的角落小圆
                            double minDistSq = double.MaxValue;

                            // Only the smallest squared distance to the four corner centres is
                            // kept. Testing that minimum once is the same as testing whether the
                            // pixel lies inside any corner circle.
                            dx = horizontal - upperLeftX;
                            dy = vertical - upperLeftY;
                            minDistSq = Math.Min(minDistSq, dx * dx + dy * dy);

                            dx = horizontal - upperRightX;
                            dy = vertical - upperRightY;
                            minDistSq = Math.Min(minDistSq, dx * dx + dy * dy);

                            dx = horizontal - lowerLeftX;
                            dy = vertical - lowerLeftY;
                            minDistSq = Math.Min(minDistSq, dx * dx + dy * dy);

                            dx = horizontal - lowerRightX;
                            dy = vertical - lowerRightY;
                            minDistSq = Math.Min(minDistSq, dx * dx + dy * dy);

                            // For 1080 lines the squared limit is 86.4 * 86.4, about 7465.
                            if (minDistSq <= smallRadius * smallRadius)
                            {
                                isWhite = true;
                            }
                        }

                        // Pixels outside every circle take black.
                        colors[g] = isWhite ? whiteColor : blackColor;
                    }

                    // v210 格式打包（6个像素 = 4个uint32）
                    rowData[bufferIndex++] = ((colors[0].Cr & 0x3ff) << 20) | ((colors[0].Y & 0x3ff) << 10) | (colors[0].Cb & 0x3ff);
                    // v210 takes chroma only from pixels 0, 2 and 4 of a group, and pixels 1, 3
                    // and 5 add only Y. Because both colours share chroma, the circle edges keep
                    // full luma detail.
                    rowData[bufferIndex++] = ((colors[2].Y & 0x3ff) << 20) | ((colors[2].Cb & 0x3ff) << 10) | (colors[1].Y & 0x3ff);
                    rowData[bufferIndex++] = ((colors[4].Cb & 0x3ff) << 20) | ((colors[3].Y & 0x3ff) << 10) | (colors[2].Cr & 0x3ff);
                    rowData[bufferIndex++] = ((colors[5].Y & 0x3ff) << 20) | ((colors[4].Cr & 0x3ff) << 10) | (colors[4].Y & 0x3ff);
                }

                // The finished row is copied, then the pointer moves on by the row byte count.
                Marshal.Copy(rowData, 0, buffer, rowData.Length);
                buffer += rowPixels;
            }
        }

        // ====================  填充边框测试图案  ====================

        public static void FillBorder(DeckLinkAPI.IDeckLinkVideoFrame borderFrame)
        {
            Color10BitYUV whiteColor = k100pcWhite[DeckLinkAPI._BMDColorspace.bmdColorspaceRec709];
            Color10BitYUV blackColor = k0pcBlack[DeckLinkAPI._BMDColorspace.bmdColorspaceRec709];

            int width = borderFrame.GetWidth();
            int height = borderFrame.GetHeight();
            int rowPixels = borderFrame.GetRowBytes();

            using var access = new BufferAccess(borderFrame);
            IntPtr buffer = access.FrameBytePtr;

            // 逐像素填充边框
            for (int vertical = 0; vertical < height; vertical++)
            {
                // A new row array is allocated per line, because the top and bottom lines differ
                // from the rest.
                int[] rowData = new int[(rowPixels + 3) / 4];
                int bufferIndex = 0;

                // Six-pixel groups, as in FillCircle.
                for (int horizontalPixel = 0; horizontalPixel < width; horizontalPixel += 6)
                {
                    // 处理 6 个像素
                    Color10BitYUV[] colors = new Color10BitYUV[6];
                    for (int i = 0; i < 6; i++)
                    {
                        int horizontal = horizontalPixel + i;
                        // Columns past the right edge are clamped to the last column. Padding
                        // pixels in the final group therefore repeat the white border instead of
                        // being tested as extra columns.
                        if (horizontal >= width) horizontal = width - 1;

                        // 边框：最外圈为白色
                        bool isBorder = vertical == 0 || vertical == height - 1 || horizontal == 0 || horizontal == width - 1;
                        colors[i] = isBorder ? whiteColor : blackColor;
                    }

                    // v210 格式打包
                    rowData[bufferIndex++] = ((colors[0].Cr & 0x3ff) << 20) | ((colors[0].Y & 0x3ff) << 10) | (colors[0].Cb & 0x3ff);
                    // With an even width the last column is an odd pixel, so it contributes only
                    // Y. Its chroma comes from the black pixel before it, which has the same
                    // chroma value.
                    rowData[bufferIndex++] = ((colors[2].Y & 0x3ff) << 20) | ((colors[2].Cb & 0x3ff) << 10) | (colors[1].Y & 0x3ff);
                    rowData[bufferIndex++] = ((colors[4].Cb & 0x3ff) << 20) | ((colors[3].Y & 0x3ff) << 10) | (colors[2].Cr & 0x3ff);
                    rowData[bufferIndex++] = ((colors[5].Y & 0x3ff) << 20) | ((colors[4].Cr & 0x3ff) << 10) | (colors[4].Y & 0x3ff);
                }

                // Each line is written once, in order, by the row byte count.
                Marshal.Copy(rowData, 0, buffer, rowData.Length);
                buffer += rowPixels;
            }
        }

        // ====================  填充边框 + 对角线测试图案  ====================

        public static void FillBorderAndCross(DeckLinkAPI.IDeckLinkVideoFrame borderCrossFrame)
        {
            Color10BitYUV whiteColor = k100pcWhite[DeckLinkAPI._BMDColorspace.bmdColorspaceRec709];
            Color10BitYUV blackColor = k0pcBlack[DeckLinkAPI._BMDColorspace.bmdColorspaceRec709];

            int width = borderCrossFrame.GetWidth();
            int height = borderCrossFrame.GetHeight();
            int rowPixels = borderCrossFrame.GetRowBytes();

            // Horizontal steps per line, so that the lines run corner to corner. For 1920x1080
            // this is 1919 / 1079, about 1.7785.
            double scale = (double)(width - 1) / (double)(height - 1);

            using var access = new BufferAccess(borderCrossFrame);
            IntPtr buffer = access.FrameBytePtr;

            // 逐像素填充边框和两条对角线
            for (int vertical = 0; vertical < height; vertical++)
            {
                int[] rowData = new int[(rowPixels + 3) / 4];
                int bufferIndex = 0;

                // 计算两条对角线在当前行的位置
                double pos = vertical * scale;
                double posReverse = width - 1 - (vertical * scale);

                for (int horizontalPixel = 0; horizontalPixel < width; horizontalPixel += 6)
                {
                    // 处理 6 个像素
                    Color10BitYUV[] colors = new Color10BitYUV[6];
                    for (int i = 0; i < 6; i++)
                    {
                        int horizontal = horizontalPixel + i;
                        // The same clamp as FillBorder, so trailing columns past the edge count as
                        // border.
                        if (horizontal >= width) horizontal = width - 1;

                        // 边框或对角线区域
                        bool isBorder = vertical == 0 || vertical == height - 1 || horizontal == 0 || horizontal == width - 1;

                        // The border check comes first, so the border stays pure white where the
                        // diagonals meet the edges.
                        if (isBorder)
                        {
                            colors[i] = whiteColor;
                        }
                        else
                        {
                            // 检查是否在任一对角线上
                            double distFromLine = Math.Abs(horizontal - pos);
                            double distFromLineReverse = Math.Abs(horizontal - posReverse);
                            // Only the nearer of the two diagonals counts. Near the centre, where
                            // they cross, either one can make the pixel white.
                            double minDist = Math.Min(distFromLine, distFromLineReverse);

                            // Pixels within half a pixel of a line are full white.
                            if (minDist <= 0.5)
                            {
                                colors[i] = whiteColor;
                            }
                            else if (minDist >= 1.5)
                            {
                                // Pixels 1.5 or more from both lines stay black.
                                colors[i] = blackColor;
                            }
                            else
                            {
                                // 平滑过渡
                                double factor = 1.0 - (minDist - 0.5);
                                // factor falls from 1 to 0 across the 0.5 to 1.5 band, and Y is
                                // truncated to int. A distance of 1.0 gives factor 0.5 and Y 502;
                                // a distance of 0.8 gives factor 0.7 and Y 677.
                                int grayLevel = (int)(blackColor.Y + factor * (whiteColor.Y - blackColor.Y));
                                // The grey edge pixels keep chroma 512, so the antialiased edge
                                // changes only luma.
                                colors[i] = new Color10BitYUV
                                {
                                    Y = (ushort)grayLevel,
                                    Cb = 512,
                                    Cr = 512
                                };
                            }
                        }
                    }

                    // v210 格式打包
                    rowData[bufferIndex++] = ((colors[0].Cr & 0x3ff) << 20) | ((colors[0].Y & 0x3ff) << 10) | (colors[0].Cb & 0x3ff);
                    // Same v210 packing as FillBorder. All colours here have chroma 512, so the
                    // 4:2:2 chroma sharing never mixes colours.
                    rowData[bufferIndex++] = ((colors[2].Y & 0x3ff) << 20) | ((colors[2].Cb & 0x3ff) << 10) | (colors[1].Y & 0x3ff);
                    rowData[bufferIndex++] = ((colors[4].Cb & 0x3ff) << 20) | ((colors[3].Y & 0x3ff) << 10) | (colors[2].Cr & 0x3ff);
                    rowData[bufferIndex++] = ((colors[5].Y & 0x3ff) << 20) | ((colors[4].Cr & 0x3ff) << 10) | (colors[4].Y & 0x3ff);
                }

                // One line copied per iteration, advanced by the row byte count.
                Marshal.Copy(rowData, 0, buffer, rowData.Length);
                buffer += rowPixels;
            }
        }

        // ====================  填充分辨率矩阵测试图案  ====================

        public static void FillResolutionMatrix(DeckLinkAPI.IDeckLinkVideoFrame frame)
        {
            Color10BitYUV whiteColor = k100pcWhite[DeckLinkAPI._BMDColorspace.bmdColorspaceRec709];
            Color10BitYUV blackColor = k0pcBlack[DeckLinkAPI._BMDColorspace.bmdColorspaceRec709];
            // Y 502 is halfway between 64 and 940, and chroma is neutral. It draws the grid lines
            // between blocks.
            Color10BitYUV grayColor = new Color10BitYUV { Y = 502, Cb = 512, Cr = 512 };

            int width = frame.GetWidth();
            int height = frame.GetHeight();
            int rowPixels = frame.GetRowBytes();

            // The frame is split into a 3x3 grid of blocks, 640x360 for 1920x1080. Leftover
            // columns or lines when a size is not divisible by 3 fall to the last block through
            // the clamps below.
            int blockWidth = width / 3;
            int blockHeight = height / 3;
            double centerX = width / 2.0;
            double centerY = height / 2.0;
            // 90 percent of half the smaller block side, which is 162 for 1920x1080, limits the
            // rings in the centre block.
            double maxRadius = Math.Min(blockWidth, blockHeight) / 2.0 * 0.9;

            using var access = new BufferAccess(frame);
            IntPtr buffer = access.FrameBytePtr;

            for (int vertical = 0; vertical < height; vertical++)
            {
                int[] rowData = new int[(rowPixels + 3) / 4];
                int bufferIndex = 0;

                for (int horizontalPixel = 0; horizontalPixel < width; horizontalPixel += 6)
                {
                    Color10BitYUV[] colors = new Color10BitYUV[6];
                    for (int horizontal = 0; horizontal < 6; horizontal++)
                    {
                        int px = horizontalPixel + horizontal;
                        // Columns past the right edge are clamped onto the last column, as in
                        // FillBorder.
                        if (px >= width) px = width - 1;

                        // The clamp keeps block indices within 0..2, so extra columns or lines
                        // join block 2. In that case localX or localY can reach blockWidth or
                        // blockHeight.
                        int blockX = Math.Min(px / blockWidth, 2);
                        int blockY = Math.Min(vertical / blockHeight, 2);
                        // Position inside the current block, used by the stripe and ring formulas.
                        int localX = px - blockX * blockWidth;
                        int localY = vertical - blockY * blockHeight;

                        bool draw = false;
                        bool isHorizontalLine = (px % blockWidth == 0 || vertical % blockHeight == 0);
                        // Points where a vertical and a horizontal grid line meet, drawn white
                        // instead of grey.
                        bool isCrossPoint = (px % blockWidth == 0 && vertical % blockHeight == 0);

                        if (isHorizontalLine && px > 0 && px < width - 1 && vertical > 0 && vertical < height - 1)
                        {
                            colors[horizontal] = isCrossPoint ? whiteColor : grayColor;
                            continue;
                        }

                        // The centre block draws rings: the distance is floored, and even values
                        // give white, so rings of one-pixel width alternate out to maxRadius.
                        // Everything beyond that stays black.
                        if (blockX == 1 && blockY == 1)
                        {
                            double dx = px - centerX;
                            double dy = vertical - centerY;
                            double dist = Math.Sqrt(dx * dx + dy * dy);
                            if (dist <= maxRadius)
                            {
                                draw = ((int)dist % 2) == 0;
                            }
                        }
                        else if (blockX == 1 && blockY == 0)
                        {
                            // The top-middle block draws vertical stripes that get finer from left
                            // to right. The spacing falls from 32 at localX 0 towards 2 at the
                            // right, and localX 320 of 640 gives spacing 17.
                            double lineDensity = (double)localX / blockWidth;
                            int spacing = Math.Max(2, (int)(32 * (1.0 - lineDensity * 0.9375)));
                            draw = localX % spacing < spacing / 2;
                        }
                        else if (blockX == 1 && blockY == 2)
                        {
                            double lineDensity = (double)localX / blockWidth;
                            // The bottom-middle block reverses this. The spacing grows from 2 at
                            // the left towards 32, and localX 320 gives (int)(15 + 2) = 17.
                            int spacing = Math.Max(2, (int)(32 * lineDensity * 0.9375 + 2));
                            draw = localX % spacing < spacing / 2;
                        }
                        else if (blockX == 0 && blockY == 1)
                        {
                            // The left-middle block uses the same formula on localY, giving
                            // horizontal stripes that are coarse at the top and fine at the
                            // bottom.
                            double verticalLineDensity = (double)localY / blockHeight;
                            int spacing = Math.Max(2, (int)(32 * (1.0 - verticalLineDensity * 0.9375)));
                            draw = localY % spacing < spacing / 2;
                        }
                        else if (blockX == 2 && blockY == 1)
                        {
                            double verticalLineDensity = (double)localY / blockHeight;
                            // The right-middle block gives horizontal stripes that are fine at the
                            // top and coarse at the bottom.
                            int spacing = Math.Max(2, (int)(32 * verticalLineDensity * 0.9375 + 2));
                            draw = localY % spacing < spacing / 2;
                        }
                        else if (blockX == 0 && blockY == 0)
                        {
                            // Top-left block: density is measured from the block's bottom-right
                            // corner, the corner nearest the frame centre. Spacing runs from 24 at
                            // the far corner down to (int)2.4 = 2 at the near corner, so stripes
                            // tighten towards the centre.
                            double diagonalDist = Math.Sqrt(Math.Pow(localX - blockWidth, 2) + Math.Pow(localY - blockHeight, 2));
                            double maxDiagonalDist = Math.Sqrt(blockWidth * blockWidth + blockHeight * blockHeight);
                            double density = 1.0 - diagonalDist / maxDiagonalDist;
                            int spacing = Math.Max(2, (int)(24 * (1.0 - density * 0.9)));
                            // Stripes follow lines of constant localX + localY.
                            draw = ((localX + localY) % spacing) < spacing / 2;
                        }
                        else if (blockX == 2 && blockY == 0)
                        {
                            // Top-right block: density is measured from the block's bottom-left
                            // corner, again the corner facing the frame centre. The stripe term
                            // adds blockWidth so that localY - localX stays non-negative before
                            // the modulo.
                            double diagonalDist = Math.Sqrt(Math.Pow(localX, 2) + Math.Pow(localY - blockHeight, 2));
                            double maxDiagonalDist = Math.Sqrt(blockWidth * blockWidth + blockHeight * blockHeight);
                            double density = 1.0 - diagonalDist / maxDiagonalDist;
                            int spacing = Math.Max(2, (int)(24 * (1.0 - density * 0.9)));
                            draw = ((blockWidth - localX + localY) % spacing) < spacing / 2;
                        }
                        else if (blockX == 0 && blockY == 2)
                        {
                            // Bottom-left block: density is measured from the block's top-right
                            // corner, and the stripes use the same offset form as the top-right
                            // block.
                            double diagonalDist = Math.Sqrt(Math.Pow(localX - blockWidth, 2) + Math.Pow(localY, 2));
                            double maxDiagonalDist = Math.Sqrt(blockWidth * blockWidth + blockHeight * blockHeight);
                            double density = 1.0 - diagonalDist / maxDiagonalDist;
                            int spacing = Math.Max(2, (int)(24 * (1.0 - density * 0.9)));
                            draw = ((blockWidth - localX + localY) % spacing) < spacing / 2;
                        }
                        else if (blockX == 2 && blockY == 2)
                        {
                            // Bottom-right block: density is measured from the block's top-left
                            // corner, with stripes along constant localX + localY as in the
                            // top-left block.
                            double diagonalDist = Math.Sqrt(Math.Pow(localX, 2) + Math.Pow(localY, 2));
                            double maxDiagonalDist = Math.Sqrt(blockWidth * blockWidth + blockHeight * blockHeight);
                            double density = 1.0 - diagonalDist / maxDiagonalDist;
                            int spacing = Math.Max(2, (int)(24 * (1.0 - density * 0.9)));
                            draw = ((localX + localY) % spacing) < spacing / 2;
                        }

                        // Any pixel not claimed by the grid or by its block's pattern, such as the
                        // area outside the rings, stays black.
                        colors[horizontal] = draw ? whiteColor : blackColor;
                    }

                    // Same v210 packing as the other per-pixel patterns. Grey, white and black
                    // share chroma 512, so only luma varies along a row.
                    rowData[bufferIndex++] = ((colors[0].Cr & 0x3ff) << 20) | ((colors[0].Y & 0x3ff) << 10) | (colors[0].Cb & 0x3ff);
                    rowData[bufferIndex++] = ((colors[2].Y & 0x3ff) << 20) | ((colors[2].Cb & 0x3ff) << 10) | (colors[1].Y & 0x3ff);
                    rowData[bufferIndex++] = ((colors[4].Cb & 0x3ff) << 20) | ((colors[3].Y & 0x3ff) << 10) | (colors[2].Cr & 0x3ff);
                    rowData[bufferIndex++] = ((colors[5].Y & 0x3ff) << 20) | ((colors[4].Cr & 0x3ff) << 10) | (colors[4].Y & 0x3ff);
                }

                // Each line is copied once, then the pointer steps by the row byte count.
                Marshal.Copy(rowData, 0, buffer, rowData.Length);
                buffer += rowPixels;
            }
        }

        // ====================  设备缓冲区访问类  ====================

        public class BufferAccess : IDisposable
        {
            /// <summary>
            /// The frame cast to its mutable interface. It is the wrapper's only state.
            /// </summary>
            private readonly DeckLinkAPI.IDeckLinkMutableVideoFrame mutableFrame;

            public BufferAccess(DeckLinkAPI.IDeckLinkVideoFrame frame)
            {
                // The as cast gives null instead of throwing when the frame lacks the interface,
                // so the explicit check turns that into an InvalidCastException.
                mutableFrame = frame as DeckLinkAPI.IDeckLinkMutableVideoFrame;
                if (mutableFrame == null)
                    throw new InvalidCastException("Frame does not support IDeckLinkMutableVideoFrame interface");
            }

            /// <summary>
            /// GetBytes runs on every read of this property. The fill methods read it once and
            /// advance their own copy of the pointer.
            /// </summary>
            public IntPtr FrameBytePtr
            {
                get
                {
                    // 在 .NET 中使用 var 接收返回值
                    mutableFrame.GetBytes(out var buffer);
                    return buffer;
                }
            }

            /// <summary>
            /// Dispose releases nothing, so the using declarations in the fill methods leave the
            /// frame and its buffer with the caller.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
