/*
 * Main accepts one to three arguments and loads the first as a BitmapInfo. With one argument it
 * prints every header property. With more, it requires a 24-bit bitmap, builds its 5-6-5 bytes,
 * and either writes them as a .bmp file or passes them to Bin2Src with the pixel offset. It
 * returns 0 on success and 1 on each refusal.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace NorleDex
{
    /// <summary>
    /// The program's start: prints a bitmap's header properties, or converts a 24-bit bitmap
    /// into a 16-bit 5-6-5 bitmap file or into a C array source file.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 3)
            {
                Console.Error.WriteLine("Usage: NorleDex <image.bmp> [<out.bmp> | <out.h> [--prevent-arduino-download-bug]]");
                return 1;
            }
            BitmapInfo bitmapInfo = new BitmapInfo(args[0]);
            if (!bitmapInfo.IsBitmap())
            {
                Console.Error.WriteLine(args[0] + " is not a bitmap");
                return 1;
            }
            // Properties are printed before the 24-bit check, so any file that passes IsBitmap, a
            // 16-bit one included, can be inspected.
            if (args.Length == 1)
            {
                foreach (KeyValuePair<String,String> property in bitmapInfo.GetAllProperties())
                {
                    Console.WriteLine(property.Key + ": " + property.Value);
                }
                return 0;
            }
            if (!bitmapInfo.IsValid888Bitmap())
            {
                Console.Error.WriteLine(args[0] + " is not an uncompressed bottom-up 24-bit bitmap");
                return 1;
            }
            byte[] bitmap565 = bitmapInfo.Create565Bitmap();
            String outputPath = args[1];
            // The extension is compared without regard to case. Any other extension, or none,
            // produces the source file.
            if (outputPath.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllBytes(outputPath, bitmap565);
            }
            else
            {
                // The flag counts only as the exact third argument. Any other third argument is
                // ignored without an error.
                bool preventArduinoDownloadBug = args.Length == 3 && args[2] == "--prevent-arduino-download-bug";
                Bin2Src.Convert(bitmap565, outputPath, preventArduinoDownloadBug, bitmapInfo.BitmapOffset);
            }
            return 0;
        }
    }
}
