// Stand-in for the Unity engine (UnityEngine.ImageConversionModule): real PNG and JPEG files of a texture's pixels.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>An 8-bit PNG: RGB for RGB24 textures, RGBA otherwise.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.HasAlpha;
            int channels = alpha ? 4 : 3, width = tex.width, height = tex.height;
            Color32[] pixels = tex.GetPixels32();
            var raw = new byte[(width * channels + 1) * height];
            int o = 0;
            for (int row = height - 1; row >= 0; row--)
            {
                raw[o++] = 0;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[row * width + x];
                    raw[o++] = c.r;
                    raw[o++] = c.g;
                    raw[o++] = c.b;
                    if (alpha) raw[o++] = c.a;
                }
            }
            var output = new MemoryStream();
            output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = (byte)(alpha ? 6 : 2);
            WriteChunk(output, "IHDR", header);
            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true)) zlib.Write(raw, 0, raw.Length);
            WriteChunk(output, "IDAT", compressed.ToArray());
            WriteChunk(output, "IEND", new byte[0]);
            return output.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            return JpegWriter.Encode(tex.width, tex.height, tex.GetPixels32(), Mathf.Clamp(quality, 1, 100));
        }

        /// <summary>Reads an 8-bit, non-interlaced PNG into the texture, resizing it.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            try
            {
                // Only PNG data is recognised, so JPEG or any other file returns false here,
                // whereas Unity's LoadImage also decodes JPEG data.
                if (data == null || data.Length < 8 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71) return false;
                int width = 0, height = 0, colorType = 0, position = 8;
                var idat = new MemoryStream();
                while (position + 8 <= data.Length)
                {
                    int length = (int)ReadBigEndian(data, position);
                    string type = System.Text.Encoding.ASCII.GetString(data, position + 4, 4);
                    int body = position + 8;
                    if (type == "IHDR")
                    {
                        width = (int)ReadBigEndian(data, body);
                        height = (int)ReadBigEndian(data, body + 4);
                        colorType = data[body + 9];
                        // A 16-bit or interlaced PNG is refused here, and an indexed-colour PNG is
                        // refused below because it gets no channel count; Unity loads all of
                        // these.
                        if (data[body + 8] != 8 || data[body + 12] != 0) return false;
                    }
                    else if (type == "IDAT") idat.Write(data, body, length);
                    else if (type == "IEND") break;
                    position = body + length + 4;
                }
                int channels = colorType == 6 ? 4 : colorType == 2 ? 3 : colorType == 4 ? 2 : colorType == 0 ? 1 : 0;
                if (channels == 0 || width <= 0 || height <= 0) return false;
                idat.Position = 0;
                var inflated = new MemoryStream();
                using (var zlib = new ZLibStream(idat, CompressionMode.Decompress)) zlib.CopyTo(inflated);
                byte[] raw = inflated.ToArray();
                int stride = width * channels;
                var previous = new byte[stride];
                var pixels = new Color32[width * height];
                for (int row = 0; row < height; row++)
                {
                    int start = row * (stride + 1);
                    byte filter = raw[start];
                    var line = new byte[stride];
                    Array.Copy(raw, start + 1, line, 0, stride);
                    Unfilter(filter, line, previous, channels);
                    for (int x = 0; x < width; x++)
                    {
                        int p = x * channels;
                        byte r = line[p], g = channels >= 3 ? line[p + 1] : line[p], b = channels >= 3 ? line[p + 2] : line[p];
                        byte a = channels == 4 ? line[p + 3] : channels == 2 ? line[p + 1] : (byte)255;
                        pixels[(height - 1 - row) * width + x] = new Color32(r, g, b, a);
                    }
                    previous = line;
                }
                tex.Load(width, height, pixels, channels == 4 || channels == 2);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Unfilter(byte filter, byte[] line, byte[] previous, int bpp)
        {
            for (int i = 0; i < line.Length; i++)
            {
                int left = i >= bpp ? line[i - bpp] : 0, up = previous[i], upLeft = i >= bpp ? previous[i - bpp] : 0;
                int predictor;
                switch (filter)
                {
                    case 1: predictor = left; break;
                    case 2: predictor = up; break;
                    case 3: predictor = (left + up) / 2; break;
                    case 4:
                        int estimate = left + up - upLeft;
                        int toLeft = Math.Abs(estimate - left), toUp = Math.Abs(estimate - up), toUpLeft = Math.Abs(estimate - upLeft);
                        predictor = toLeft <= toUp && toLeft <= toUpLeft ? left : toUp <= toUpLeft ? up : upLeft;
                        break;
                    default: predictor = 0; break;
                }
                line[i] = (byte)(line[i] + predictor);
            }
        }

        private static void WriteChunk(Stream output, string type, byte[] body)
        {
            var lengthBytes = new byte[4];
            WriteBigEndian(lengthBytes, 0, (uint)body.Length);
            output.Write(lengthBytes, 0, 4);
            byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            output.Write(typeBytes, 0, 4);
            output.Write(body, 0, body.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, typeBytes), body) ^ 0xFFFFFFFFu;
            var crcBytes = new byte[4];
            WriteBigEndian(crcBytes, 0, crc);
            output.Write(crcBytes, 0, 4);
        }

        private static uint[] crcTable;

        private static uint Crc(uint crc, byte[] bytes)
        {
            if (crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                crcTable = table;
            }
            foreach (byte b in bytes) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static void WriteBigEndian(byte[] target, int offset, uint value)
        {
            target[offset] = (byte)(value >> 24);
            target[offset + 1] = (byte)(value >> 16);
            target[offset + 2] = (byte)(value >> 8);
            target[offset + 3] = (byte)value;
        }

        private static uint ReadBigEndian(byte[] source, int offset) =>
            (uint)(source[offset] << 24 | source[offset + 1] << 16 | source[offset + 2] << 8 | source[offset + 3]);

        /// <summary>
        /// A baseline JPEG (YCbCr, no subsampling). The quantization step grows with frequency
        /// and falls with quality; every Huffman code has one fixed length, declared in the file.
        /// </summary>
        private static class JpegWriter
        {
            private static readonly int[] ZigZag =
            {
                0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
                35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63,
            };

            public static byte[] Encode(int width, int height, Color32[] pixels, int quality)
            {
                var quant = new int[64];
                for (int v = 0; v < 8; v++)
                    for (int u = 0; u < 8; u++)
                        quant[v * 8 + u] = Mathf.Clamp(Mathf.RoundToInt(1f + (1f + u + v) * (100 - quality) * 0.25f), 1, 255);
                // DC symbols 0..11 take 4 bits; AC symbols (EOB, ZRL, then run/size pairs) take 8.
                var acSymbols = new List<byte> { 0x00, 0xF0 };
                for (int run = 0; run < 16; run++)
                    for (int size = 1; size <= 10; size++) acSymbols.Add((byte)(run << 4 | size));
                var acCode = new int[256];
                for (int i = 0; i < acSymbols.Count; i++) acCode[acSymbols[i]] = i;

                var output = new MemoryStream();
                void Marker(int code, byte[] body)
                {
                    output.WriteByte(0xFF);
                    output.WriteByte((byte)code);
                    if (body == null) return;
                    output.WriteByte((byte)((body.Length + 2) >> 8));
                    output.WriteByte((byte)(body.Length + 2));
                    output.Write(body, 0, body.Length);
                }
                Marker(0xD8, null);
                Marker(0xE0, new byte[] { (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
                var dqt = new byte[65];
                for (int i = 0; i < 64; i++) dqt[1 + i] = (byte)quant[ZigZag[i]];
                Marker(0xDB, dqt);
                Marker(0xC0, new byte[] { 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 3, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0 });
                var dht = new List<byte> { 0x00 };
                for (int length = 1; length <= 16; length++) dht.Add((byte)(length == 4 ? 12 : 0));
                for (int symbol = 0; symbol < 12; symbol++) dht.Add((byte)symbol);
                dht.Add(0x10);
                for (int length = 1; length <= 16; length++) dht.Add((byte)(length == 8 ? acSymbols.Count : 0));
                dht.AddRange(acSymbols);
                Marker(0xC4, dht.ToArray());
                Marker(0xDA, new byte[] { 3, 1, 0x00, 2, 0x00, 3, 0x00, 0, 63, 0 });

                var bits = new BitWriter(output);
                var previousDc = new int[3];
                var block = new float[64];
                var coefficients = new float[64];
                for (int by = 0; by < height; by += 8)
                {
                    for (int bx = 0; bx < width; bx += 8)
                    {
                        for (int component = 0; component < 3; component++)
                        {
                            for (int y = 0; y < 8; y++)
                            {
                                // JPEG rows run from the top; texture rows from the bottom.
                                int row = height - 1 - Math.Min(by + y, height - 1);
                                for (int x = 0; x < 8; x++)
                                {
                                    Color32 c = pixels[row * width + Math.Min(bx + x, width - 1)];
                                    float value = component == 0 ? 0.299f * c.r + 0.587f * c.g + 0.114f * c.b
                                        : component == 1 ? -0.1687f * c.r - 0.3313f * c.g + 0.5f * c.b + 128f
                                        : 0.5f * c.r - 0.4187f * c.g - 0.0813f * c.b + 128f;
                                    block[y * 8 + x] = value - 128f;
                                }
                            }
                            Transform(block, coefficients);
                            var quantized = new int[64];
                            for (int i = 0; i < 64; i++) quantized[i] = Math.Clamp((int)Math.Round(coefficients[ZigZag[i]] / quant[ZigZag[i]]), -1023, 1023);
                            int difference = quantized[0] - previousDc[component];
                            previousDc[component] = quantized[0];
                            int category = Category(difference);
                            bits.Write(category, 4);
                            if (category > 0) bits.Write(Magnitude(difference, category), category);
                            int zeros = 0;
                            for (int i = 1; i < 64; i++)
                            {
                                if (quantized[i] == 0)
                                {
                                    zeros++;
                                    continue;
                                }
                                while (zeros > 15)
                                {
                                    bits.Write(acCode[0xF0], 8);
                                    zeros -= 16;
                                }
                                int size = Category(quantized[i]);
                                bits.Write(acCode[zeros << 4 | size], 8);
                                bits.Write(Magnitude(quantized[i], size), size);
                                zeros = 0;
                            }
                            if (zeros > 0) bits.Write(acCode[0x00], 8);
                        }
                    }
                }
                bits.Flush();
                Marker(0xD9, null);
                return output.ToArray();
            }

            private static int Category(int value)
            {
                int magnitude = Math.Abs(value), category = 0;
                while (magnitude > 0)
                {
                    category++;
                    magnitude >>= 1;
                }
                return Math.Min(category, 11);
            }

            private static int Magnitude(int value, int category) => value >= 0 ? value : value + (1 << category) - 1;

            private static double[] cosines;

            // The 8x8 DCT-II, done as rows then columns.
            private static void Transform(float[] input, float[] output)
            {
                if (cosines == null)
                {
                    var table = new double[64];
                    for (int x = 0; x < 8; x++)
                        for (int u = 0; u < 8; u++)
                            table[x * 8 + u] = (u == 0 ? Math.Sqrt(0.125) : 0.5) * Math.Cos((2 * x + 1) * u * Math.PI / 16);
                    cosines = table;
                }
                var rows = new double[64];
                for (int y = 0; y < 8; y++)
                    for (int u = 0; u < 8; u++)
                    {
                        double sum = 0;
                        for (int x = 0; x < 8; x++) sum += input[y * 8 + x] * cosines[x * 8 + u];
                        rows[y * 8 + u] = sum;
                    }
                for (int u = 0; u < 8; u++)
                    for (int v = 0; v < 8; v++)
                    {
                        double sum = 0;
                        for (int y = 0; y < 8; y++) sum += rows[y * 8 + u] * cosines[y * 8 + v];
                        output[v * 8 + u] = (float)sum;
                    }
            }

            private sealed class BitWriter
            {
                private readonly Stream output;
                private int buffer, count;

                public BitWriter(Stream output)
                {
                    this.output = output;
                }

                public void Write(int value, int length)
                {
                    for (int i = length - 1; i >= 0; i--)
                    {
                        buffer = buffer << 1 | (value >> i & 1);
                        if (++count == 8) Emit();
                    }
                }

                public void Flush()
                {
                    while (count != 0)
                    {
                        buffer = buffer << 1 | 1;
                        if (++count == 8) Emit();
                    }
                }

                private void Emit()
                {
                    output.WriteByte((byte)buffer);
                    if (buffer == 0xFF) output.WriteByte(0);
                    buffer = 0;
                    count = 0;
                }
            }
        }
    }
}
