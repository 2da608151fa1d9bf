/*
 * Builds small 24-bit bitmaps in a temporary directory and passes their paths to Program.Main
 * through Run. Run captures console text in the output and errors fields, which each test reads
 * after the call. The tests check property printing, refusals, 5-6-5 packing and row order, row
 * padding, the C array text and the download-bug guard. Dispose deletes the directory, so nothing
 * written by a test is left behind.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace NorleDex.Tests
{
    /// <summary>
    /// Runs each form of the program through Program.Main on bitmaps made here. The tests stay in
    /// one class so that xunit runs them one at a time while the console is redirected.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The field initialiser runs once per test-class instance, so each test gets its own
        /// directory.
        /// </summary>
        private readonly String directory = Directory.CreateTempSubdirectory("norledex").FullName;
        private String output;
        private String errors;

        public void Dispose()
        {
            Directory.Delete(directory, true);
        }

        [Fact]
        public void PrintsTheHeaderPropertiesOfABitmapAndRefusesAnotherFile()
        {
            // An all-zero pixel array gives an all-black 3×2 image; only the header matters here.
            String bitmap = Write888Bitmap("photo.bmp", 3, 2, new int[6]);
            Assert.Equal(0, Run(bitmap));
            String[] lines = output.Split(Environment.NewLine);
            Assert.Contains("Width: 3", lines);
            Assert.Contains("Height: 2", lines);
            Assert.Contains("BitsPerPixel: 24", lines);
            Assert.Contains("IsValid888Bitmap: True", lines);

            String notABitmap = Path.Combine(directory, "notes.bmp");
            // The file has a .bmp name but is text, so the extension alone does not make Main
            // accept it.
            File.WriteAllText(notABitmap, new String('x', 80));
            Assert.Equal(1, Run(notABitmap));
            Assert.Equal(notABitmap + " is not a bitmap" + Environment.NewLine, errors);
        }

        [Fact]
        public void ConvertsA24BitBitmapInto565TopRowFirstAndRefusesA16BitOne()
        {
            // Red, green, blue and white should pack to 0xF800, 0x07E0, 0x001F and 0xFFFF.
            String bitmap = Write888Bitmap("photo.bmp", 2, 2, new int[] { 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFFFF });
            String converted = Path.Combine(directory, "photo565.bmp");
            Assert.Equal(0, Run(bitmap, converted));
            BitmapInfo result = new BitmapInfo(converted);
            Assert.True(result.IsValid565Bmp());
            // Read565Pixels reads rows from the top. Matching the given order therefore shows the
            // output stores its top row first.
            Assert.Equal(new UInt16[] { 0xF800, 0x07E0, 0x001F, 0xFFFF }, Read565Pixels(result.FileBytes, 2, 2));

            String again = Path.Combine(directory, "again.bmp");
            // The 16-bit output is not a valid 24-bit bitmap, so Main writes one error line and no
            // file.
            Assert.Equal(1, Run(converted, again));
            Assert.Single(errors.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
            Assert.False(File.Exists(again));
        }

        [Fact]
        public void WritesThe565BitmapAsACArrayNamedAfterTheFile()
        {
            String bitmap = Write888Bitmap("photo.bmp", 2, 2, new int[] { 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFFFF });
            String source = Path.Combine(directory, "logo.h");
            // Any name not ending in .bmp goes through Bin2Src.
            Assert.Equal(0, Run(bitmap, source));
            byte[] expected = new BitmapInfo(bitmap).Create565Bitmap();
            String text = File.ReadAllText(source);
            // 0x4E is 78: the 70-byte header plus 2 rows of 4 bytes, which need no padding. The
            // array takes the file name without its extension.
            Assert.Contains("const prog_uchar logo[0x4E] PROGMEM ={", text);
            Assert.Contains("const unsigned char logo[0x4E] PROGMEM ={", text);
            Assert.Equal(expected, ReadArrayValues(text));
            // ToString("X") gives uppercase hex with no leading zero, matching how the last value
            // is expected to be written before the closing brace.
            Assert.EndsWith("0x" + expected[expected.Length - 1].ToString("X") + "\n};", text);
        }

        [Fact]
        public void DownloadBugGuardWritesFEOnlyAtBoundariesWhose128BytesAreAllFF()
        {
            // 4 white pixels a row give 8 bytes a row with no padding, so the pixel data, from
            // byte 70 to 470, is one run of 0xFF except for the black pixel at bytes 300 and 301.
            int[] pixels = new int[4 * 50];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = 0xFFFFFF;
            }
            // (300 - 70) / 2 = 115 is row 28, column 3 (115 / 4 = 28, remainder 3). Its bytes
            // start at 70 + 28 × 8 + 3 × 2 = 300.
            pixels[(300 - 70) / 2] = 0x000000;
            String bitmap = Write888Bitmap("white.bmp", 4, 50, pixels);
            String source = Path.Combine(directory, "white.h");
            Assert.Equal(0, Run(bitmap, source, "--prevent-arduino-download-bug"));

            byte[] expected = new BitmapInfo(bitmap).Create565Bitmap();
            // 470 = 70 header bytes + 50 rows × 8 bytes.
            Assert.Equal(470, expected.Length);
            // 128's run holds the header and 384's the black pixel, so both keep their 0xFF.
            Assert.Equal(0xFF, expected[128]);
            Assert.Equal(0xFF, expected[384]);
            // The 0xFE replacement appears only in the source text. Create565Bitmap's bytes keep
            // 0xFF here, so the expected array is patched by hand.
            expected[256] = 0xFE;
            Assert.Equal(expected, ReadArrayValues(File.ReadAllText(source)));
        }

        [Fact]
        public void PacksTheTop5_6_5BitsOfEachChannel()
        {
            // The low bits are dropped, not rounded. 0xFF8010 gives 31 << 11 | 32 << 5 | 2 =
            // 0xFC02. 0x070307 falls to 0, and 0x080408 gives 1 << 11 | 1 << 5 | 1 = 0x0821.
            String bitmap = Write888Bitmap("colours.bmp", 3, 1, new int[] { 0xFF8010, 0x070307, 0x080408 });
            List<UInt16> pixels = new BitmapInfo(bitmap).Convert888BmpImageDataTo565Format();
            Assert.Equal(new UInt16[] { 0xFC02, 0x0000, 0x0821 }, pixels);
        }

        [Fact]
        public void PadsTheRowsOfAnOddWidthOnReadingAndOnWriting()
        {
            // Width 3 gives 9-byte input rows padded to 12 and 6-byte output rows padded to 8.
            String bitmap = Write888Bitmap("odd.bmp", 3, 2, new int[] { 0xFF0000, 0x00FF00, 0x0000FF, 0x0000FF, 0x00FF00, 0xFF0000 });
            byte[] converted = new BitmapInfo(bitmap).Create565Bitmap();
            Assert.Equal(new UInt16[] { 0xF800, 0x07E0, 0x001F, 0x001F, 0x07E0, 0xF800 }, Read565Pixels(converted, 3, 2));
            // Each 6-byte row is followed by 2 zero bytes.
            Assert.Equal(new byte[] { 0, 0 }, converted[76..78]);
            // Output rows start at 70 and 78, so their padding sits at 76–77 and 84–85.
            Assert.Equal(new byte[] { 0, 0 }, converted[84..86]);
        }

        /// <summary>
        /// 54 header bytes plus three 4-byte colour masks reach 66, and a fourth mask reaches 70.
        /// These are the thresholds the cases straddle.
        /// </summary>
        [Theory]
        [InlineData(65, false, false)]
        [InlineData(66, true, false)]
        [InlineData(69, true, false)]
        [InlineData(70, true, true)]
        public void ListsTheMaskKeysOnlyWhenThePixelOffsetLeavesRoomForThem(int offset, bool colourMasks, bool alphaMask)
        {
            String bitmap = Write888Bitmap("masks.bmp", 3, 2, new int[6]);
            byte[] file = File.ReadAllBytes(bitmap);
            // Only the offset field at byte 10 changes. The pixels themselves stay at byte 54.
            BitConverter.GetBytes(offset).CopyTo(file, 10);
            File.WriteAllBytes(bitmap, file);
            Dictionary<String, String> properties = new BitmapInfo(bitmap).GetAllProperties();
            Assert.Equal(colourMasks, properties.ContainsKey("RedMask"));
            Assert.Equal(colourMasks, properties.ContainsKey("GreenMask"));
            Assert.Equal(colourMasks, properties.ContainsKey("BlueMask"));
            Assert.Equal(alphaMask, properties.ContainsKey("AlphaMask"));
        }

        /// <summary>
        /// Pixels are given as 0xRRGGBB, top row first. The file stores them bottom-up in blue,
        /// green, red order, with each row padded to a multiple of 4 bytes.
        /// </summary>
        private String Write888Bitmap(String name, int width, int height, int[] pixels)
        {
            // Rounds 3 bytes per pixel up to a multiple of 4: width 3 gives 12, width 2 gives 8.
            int rowSize = (width * 3 + 3) & ~3;
            byte[] file = new byte[54 + rowSize * height];
            file[0] = (byte)'B';
            file[1] = (byte)'M';
            // These fields are the file size at 2, pixel offset at 10, header size at 14, width,
            // height, planes and bits per pixel. Compression stays zero. The positive height marks
            // a bottom-up bitmap.
            BitConverter.GetBytes(file.Length).CopyTo(file, 2);
            BitConverter.GetBytes(54).CopyTo(file, 10);
            BitConverter.GetBytes(40).CopyTo(file, 14);
            BitConverter.GetBytes(width).CopyTo(file, 18);
            BitConverter.GetBytes(height).CopyTo(file, 22);
            BitConverter.GetBytes((UInt16)1).CopyTo(file, 26);
            BitConverter.GetBytes((UInt16)24).CopyTo(file, 28);
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    int pixel = pixels[row * width + column];
                    // Row 0 of the given pixels lands in the last stored row, which makes the file
                    // bottom-up.
                    int i = 54 + (height - 1 - row) * rowSize + column * 3;
                    // Blue is stored first, then green, then red.
                    file[i] = (byte)pixel;
                    file[i + 1] = (byte)(pixel >> 8);
                    file[i + 2] = (byte)(pixel >> 16);
                }
            }
            String path = Path.Combine(directory, name);
            File.WriteAllBytes(path, file);
            return path;
        }

        /// <summary>
        /// Reads the 5-6-5 values of a top-down bitmap whose pixels start at byte 70.
        /// </summary>
        private static UInt16[] Read565Pixels(byte[] bitmap, int width, int height)
        {
            // Width 2 gives 4-byte rows and width 3 gives 8.
            int rowSize = (width * 2 + 3) & ~3;
            UInt16[] pixels = new UInt16[width * height];
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    pixels[row * width + column] = BitConverter.ToUInt16(bitmap, 70 + row * rowSize + column * 2);
                }
            }
            return pixels;
        }

        private static byte[] ReadArrayValues(String source)
        {
            // Starting at "#endif" skips whatever 0x values come before it, such as the 0x4E array
            // lengths in the declarations. Only the array's values are collected.
            String body = source.Substring(source.IndexOf("#endif"));
            MatchCollection values = Regex.Matches(body, "0x([0-9A-F]+)");
            byte[] bytes = new byte[values.Count];
            for (int i = 0; i < values.Count; i++)
            {
                bytes[i] = Convert.ToByte(values[i].Groups[1].Value, 16);
            }
            return bytes;
        }

        /// <summary>
        /// Restores the real console writers in finally even if Main throws. It stores the captured
        /// text whether Main returns or throws, so a test can inspect both.
        /// </summary>
        private int Run(params String[] args)
        {
            StringWriter outWriter = new StringWriter();
            StringWriter errorWriter = new StringWriter();
            TextWriter originalOut = Console.Out;
            TextWriter originalError = Console.Error;
            Console.SetOut(outWriter);
            Console.SetError(errorWriter);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(originalOut);
                Console.SetError(originalError);
                output = outWriter.ToString();
                errors = errorWriter.ToString();
            }
        }
    }
}
