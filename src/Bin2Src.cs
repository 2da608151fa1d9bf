/*
 * Writes a byte array out as a C source file that declares one PROGMEM unsigned-char array named
 * after the destination file, after a comment block giving the file name, size and conversion
 * time. Each byte becomes an unpadded hex literal, 32 to a line, and an optional flag rewrites
 * some bytes that fall on 128-byte boundaries.
 */
using System;
using System.IO;

namespace NorleDex
{
    public class Bin2Src
    {
        public static void Convert(byte[] sourceBytes,string destinationPath,bool preventArduinoDownloadBug,uint bitmapOffset)
        {
            FileInfo fi = new FileInfo(destinationPath);
            string fileName = Path.GetFileNameWithoutExtension(fi.Name);
            using (StreamWriter sw= new StreamWriter(destinationPath))
            {
                sw.Write("/********************************************************\n");
                sw.Write("File name:       " + fi.Name + "\n");
                sw.Write("File size:       " + sourceBytes.Length +"\n");
                sw.Write("Convertion date: " + DateTime.Now +"\n\n");
                sw.Write("File generated using DorviZa's Image Converter\n");
                sw.Write("********************************************************/\n\n");
                sw.Write("#if defined (__AVR__)\n");
                sw.Write("  #include <avr/pgmspace.h>\n");
                // The array name is the destination file name without extension, and its length is
                // written in hex, so 300 bytes gives [0x12C]; AVR builds get prog_uchar and
                // pgmspace.h, other targets plain const unsigned char.
                sw.Write("  const prog_uchar " + fileName + "[0x" + sourceBytes.Length.ToString("X") +"] PROGMEM ={\n");
                sw.Write("#else\n");
                sw.Write("  const unsigned char " + fileName + "[0x" + sourceBytes.Length.ToString("X") +"] PROGMEM ={\n");
                sw.Write("#endif\n");
                // True while every byte seen since the last 128-byte boundary has been 0xFF; it is
                // updated with the current byte before the boundary test, so the boundary byte
                // itself counts.
                bool allBytesSinceBoundaryAreFF = true;
                for (int i=0;i<sourceBytes.Length;i++)
                {
                    // Starts a new indented line every 32 values, including before the first, so
                    // the data begins below the declaration.
                    if (i%32==0)
                    {
                        sw.Write("\n  ");
                    }
                    if (preventArduinoDownloadBug)
                    {
                        if (sourceBytes[i]!=255)
                        {
                            allBytesSinceBoundaryAreFF = false;
                        }
                        // At i = 128 the flag covers bytes 0 to 128, and at 256 it covers 129 to
                        // 256; if all were 0xFF, the boundary byte is written as 0xFE instead of
                        // 0xFF, and the flag restarts.
                        if (i%128==0 && i!=0)
                        {
                            if (allBytesSinceBoundaryAreFF)
                            {
                                sw.Write("0xFE");
                            }
                            else
                            {
                                sw.Write("0x" +sourceBytes[i].ToString("X"));
                            }
                            allBytesSinceBoundaryAreFF = true;
                        }
                        else
                        {
                            sw.Write("0x" +sourceBytes[i].ToString("X"));
                        }
                    }
                    else
                    {
                        sw.Write("0x" +sourceBytes[i].ToString("X"));   
                    }
                    // Puts a comma after every value but the last, so the closing brace follows
                    // the final literal directly.
                    if (i!=sourceBytes.Length-1)
                    {
                        sw.Write(", ");
                    }
                }
                sw.Write("\n};");
            }
        }
    }
}
