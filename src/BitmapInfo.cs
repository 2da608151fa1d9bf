/*
 * Reads a whole BMP file into memory and decodes its file header and info header into properties,
 * reading colour masks only when the pixel-data offset leaves room for them. Create565Bitmap is
 * the conversion path: it calls Convert888BmpImageDataTo565Format to walk the 24-bit bottom-up
 * pixel rows in FileBytes and pack each pixel into 16 bits, then writes those as padded rows
 * behind a newly built 70-byte header with RGB565 masks and a negative height. The validity checks
 * and GetAllProperties report which of the two layouts a parsed header matches. Multi-byte fields
 * pass through BitConverter in host byte order, which matches the little-endian BMP layout on
 * little-endian machines.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace NorleDex
{
    public class BitmapInfo
    {
        public UInt16 FileType{get;set;}
        public UInt32 FileSize{get;set;}
        public UInt16 Reserved1{get;set;}
        public UInt16 Reserved2{get;set;}
        public UInt32 BitmapOffset{get;set;}
        public UInt32 Size{get;set;}
        public Int32 Width{get;set;}
        public Int32 Height{get;set;}
        public UInt16 Planes{get;set;}
        public UInt16 BitsPerPixel{get;set;}
        public UInt32 Compression{get;set;}
        public UInt32 SizeOfBitmap{get;set;}
        public Int32 HorzResolution{get;set;}
        public Int32 VertResolution{get;set;}
        public UInt32 ColorsUsed{get;set;}
        public UInt32 ColorsImportant{get;set;}

        /// <summary>
        /// These masks stay 0 unless the pixel offset shows the header reaches far enough to hold
        /// them.
        /// </summary>
        public UInt32 RedMask{get;set;}
        public UInt32 GreenMask{get;set;}
        public UInt32 BlueMask{get;set;}
        public UInt32 AlphaMask{get;set;}

        /// <summary>
        /// Holds the complete file; pixel reads index into it starting at BitmapOffset.
        /// </summary>
        public byte[] FileBytes{get;set;}

        /// <summary>
        /// Every field is read from a fixed byte offset in the header, so a file shorter than 54
        /// bytes makes BitConverter throw.
        /// </summary>
        public BitmapInfo(String pathToBitmap)
        {
            FileBytes = File.ReadAllBytes(pathToBitmap);
            FileType = BitConverter.ToUInt16(FileBytes,0);
            FileSize = BitConverter.ToUInt32(FileBytes,2);
            Reserved1= BitConverter.ToUInt16(FileBytes,6);
            Reserved2= BitConverter.ToUInt16(FileBytes,8);
            BitmapOffset = BitConverter.ToUInt32(FileBytes,10);
            Size = BitConverter.ToUInt32(FileBytes,14);
            Width = BitConverter.ToInt32(FileBytes,18);
            Height = BitConverter.ToInt32(FileBytes,22);
            Planes = BitConverter.ToUInt16(FileBytes,26);
            BitsPerPixel = BitConverter.ToUInt16(FileBytes,28);
            Compression = BitConverter.ToUInt32(FileBytes,30);
            SizeOfBitmap = BitConverter.ToUInt32(FileBytes,34);
            HorzResolution = BitConverter.ToInt32(FileBytes,38);
            VertResolution = BitConverter.ToInt32(FileBytes,42);
            ColorsUsed = BitConverter.ToUInt32(FileBytes,46);
            ColorsImportant = BitConverter.ToUInt32(FileBytes,50);
            // Red, green and blue masks occupy bytes 54 to 65, so they are read only when pixel
            // data starts at 66 or later; a plain 40-byte info header gives offset 54 and leaves
            // them 0.
            if (BitmapOffset>=66)
            {
                RedMask = BitConverter.ToUInt32(FileBytes,54);
                GreenMask = BitConverter.ToUInt32(FileBytes,58);
                BlueMask = BitConverter.ToUInt32(FileBytes,62);
            }
            if (BitmapOffset>=70)
            {
                AlphaMask = BitConverter.ToUInt32(FileBytes,66);
            }
            
        }
        /// <summary>
        /// Formats each header field as a string keyed by its property name, with type, reserved
        /// and mask fields in hex with a 0x prefix, and adds the three format checks as True or
        /// False.
        /// </summary>
        public Dictionary<String,String> GetAllProperties()
        {
            Dictionary<String,String> bitmapProperties = new Dictionary<string, string>();

            bitmapProperties.Add("FileType","0x" + FileType.ToString("X4"));
            bitmapProperties.Add("FileSize",FileSize.ToString());
            bitmapProperties.Add("Reserved1","0x" + Reserved1.ToString("X2"));
            bitmapProperties.Add("Reserved2","0x" + Reserved2.ToString("X2"));
            bitmapProperties.Add("BitmapOffset",BitmapOffset.ToString());
            bitmapProperties.Add("Size",Size.ToString());
            bitmapProperties.Add("Width",Width.ToString());
            bitmapProperties.Add("Height",Height.ToString());
            bitmapProperties.Add("Planes",Planes.ToString());
            bitmapProperties.Add("BitsPerPixel",BitsPerPixel.ToString());
            bitmapProperties.Add("Compression",Compression.ToString());
            bitmapProperties.Add("SizeOfBitmap",SizeOfBitmap.ToString());
            bitmapProperties.Add("HorzResolution",HorzResolution.ToString());
            bitmapProperties.Add("VertResolution",VertResolution.ToString());
            bitmapProperties.Add("ColorsUsed",ColorsUsed.ToString());
            bitmapProperties.Add("ColorsImportant",ColorsImportant.ToString());
            // Mask entries use the same offset thresholds as the constructor, so a file with
            // offset 54 lists no mask keys.
            if (BitmapOffset>=66)
            {
                bitmapProperties.Add("RedMask","0x" + RedMask.ToString("X4"));
                bitmapProperties.Add("GreenMask","0x" + GreenMask.ToString("X4"));
                bitmapProperties.Add("BlueMask","0x" + BlueMask.ToString("X4"));
            }
            if (BitmapOffset>=70)
            {
                bitmapProperties.Add("AlphaMask","0x" + AlphaMask.ToString("X4"));
            }
            bitmapProperties.Add("Has565ColorMasks",Has565ColorMasks().ToString());
            bitmapProperties.Add("IsValid565Bmp",IsValid565Bmp().ToString());
            bitmapProperties.Add("IsValid888Bitmap",IsValid888Bitmap().ToString());
            return bitmapProperties;
        }

        /// <summary>
        /// Builds a complete 16-bit BMP in memory from this 24-bit image and returns its bytes,
        /// leaving FileBytes unchanged.
        /// </summary>
        public byte[] Create565Bitmap()
        {
            byte[] bmpFileBytes = null;

            List<UInt16> pixelMatrixInFormat565 = Convert888BmpImageDataTo565Format();
            // Each 565 row is padded to a multiple of 4 bytes: width 3 needs 6 bytes, (6 + 3) & ~3
            // gives 8, so 2 zero bytes follow each row.
            UInt16 rowSize = (UInt16)(((Width*2)+3)&~3);
            int dummyBytesToAddAtEachEnd = rowSize - (Width*2);
            List<byte> bitmapBinaryData = new List<byte>();
            int valueCounter=0;
            int row;
            int column;
            for (row=0;row<Height;row++)
            {
                for (column=0;column<Width;column++)
                {
                    // Low byte first, then high byte, to match the little-endian pixel order the
                    // header describes.
                    bitmapBinaryData.Add(ConvertToUInt16ByteArray(pixelMatrixInFormat565.ElementAt(valueCounter))[0]);
                    bitmapBinaryData.Add(ConvertToUInt16ByteArray(pixelMatrixInFormat565.ElementAt(valueCounter))[1]);
                    valueCounter++;
                    // The padding is added after the last pixel of every row.
                    if(column+1==Width)
                    {
                        int singleByte;
                        for (singleByte=0;singleByte<dummyBytesToAddAtEachEnd;singleByte++)
                        {
                            bitmapBinaryData.Add(0x00);
                        }
                    }
                }
            }
            //Dummy to add at end
            int dummyData;
            // One more padding run is appended after the last row, so width 3 and height 2 give 8
            // + 8 + 2 = 18 data bytes.
            for (dummyData = 0; dummyData < dummyBytesToAddAtEachEnd ; dummyData++) 
            {
                bitmapBinaryData.Add(0x00);
            }
            // 0x46 = 70, made of the 14-byte file header plus the 56-byte info header. Pixel data
            // starts there, so offSet and fileSize must agree.
            UInt32 fileSize = (UInt32)(bitmapBinaryData.Count + 0x46);
            UInt16 bpp = 16;//Bits per pixel
            UInt32 offSet = 0x46;
            // Declares a 56-byte info header, which is the standard 40-byte fields plus the four
            // 32-bit masks written below.
            UInt32 sizeofHeader = 0x38;
            UInt32 bitmapSize = (UInt32)bitmapBinaryData.Count;
            // Compression 3 tells readers to decode pixels through the bit masks that follow
            // instead of as plain RGB.
            UInt32 compression = 3;//V4 Only:Compression Value
            // Red in the top 5 bits, green in the next 6 and blue in the low 5, the same layout
            // Convert888to565 produces.
            UInt32 redMask = 0xF800;//V4 Only
            UInt32 greenMask = 0x7E0;//V4 Only
            UInt32 blueMask = 0x1F;//V4 Only
            UInt32 alphaMask = 0x0000;//V4 Only
            //NOTE WHEN CALCULATING SIZE:M is Magic,Z is zeros
            using (MemoryStream ms = new MemoryStream())
            {
                // File type, reserved fields, planes, resolutions and palette counts are copied
                // from the source header; only size, offset, depth, compression and masks are
                // replaced.
                ms.Write(ConvertToUInt16ByteArray(FileType), 0, 2);// [MM] = 0X4D42 OR [Mm} = 0x424D
                ms.Write(ConvertToUInt32ByteArray(fileSize), 0, 4);
                ms.Write(ConvertToUInt16ByteArray(Reserved1), 0, 2);// [ZZ] = 0
                ms.Write(ConvertToUInt16ByteArray(Reserved2), 0, 2);// [ZZ] = 0
                ms.Write(ConvertToUInt32ByteArray(offSet), 0, 4);
                ms.Write(ConvertToUInt32ByteArray(sizeofHeader), 0, 4);
                ms.Write(ConvertToInt32ByteArray(Width), 0, 4);// [WWWW] = Width
                // A negative height marks rows as stored top first, which is the order the loop
                // above wrote them and what IsValid565Bmp expects.
                ms.Write(ConvertToInt32ByteArray(-Height), 0, 4);// [HHHH] = Height
                ms.Write(ConvertToUInt16ByteArray(Planes), 0, 2);// [PP] = Always  0x01
                ms.Write(ConvertToUInt16ByteArray(bpp), 0, 2);// [BB] = Bits Per Pixel
                ms.Write(ConvertToUInt32ByteArray(compression), 0, 4);//[RR] = 3 0x03 000000
                ms.Write(ConvertToUInt32ByteArray(bitmapSize), 0, 4);//[TTTT] = Bitdata Size
                ms.Write(ConvertToInt32ByteArray(HorzResolution), 0, 4);//[XXXX]=H_res
                ms.Write(ConvertToInt32ByteArray(VertResolution), 0, 4);//[YYYY]=V_res
                ms.Write(ConvertToUInt32ByteArray(ColorsUsed), 0, 4);// [PPPP]=No.Palette
                ms.Write(ConvertToUInt32ByteArray(ColorsImportant), 0, 4);// [QQQQ] = no.important
                ms.Write(ConvertToUInt32ByteArray(redMask), 0, 4);// [RRRR] = red mask
                ms.Write(ConvertToUInt32ByteArray(greenMask), 0, 4);// [GGGG] = green mask
                ms.Write(ConvertToUInt32ByteArray(blueMask), 0, 4);// [BBBB] = blue mask
                ms.Write(ConvertToUInt32ByteArray(alphaMask), 0, 4);// [AAAA] = alpha mask
                foreach(byte imageByte in bitmapBinaryData)
                {
                    ms.WriteByte(imageByte);
                }
                bmpFileBytes = ms.ToArray();
                ms.Close();
            }
            return bmpFileBytes;
        }


        /// <summary>
        /// Returns one 16-bit value per pixel, top row first and left to right within a row,
        /// assuming 24-bit uncompressed data stored bottom-up.
        /// </summary>
        public List<UInt16> Convert888BmpImageDataTo565Format()
        {
            List<UInt16> bmpImageDataIn565Format = new List<ushort>();
            Byte red;
            Byte green;
            Byte blue;
            UInt32 i = BitmapOffset;
            // Source rows are padded to 4 bytes as well: width 3 uses 9 bytes and rounds up to 12.
            uint rowSize = (UInt16)(((Width*3)+3)&~3);
            uint row;
            uint column;
            for (row=0;row<Height;row++)
            {
                // Output row 0 reads the last stored row, so with height 2 it starts at
                // BitmapOffset + rowSize and row 1 starts at BitmapOffset.
                i = (BitmapOffset) + ((uint)(Height-1-row) * rowSize);
                for (column=0;column<Width;column++)
                {
                    // Each 24-bit pixel is stored as blue, green, red.
                    blue = FileBytes[i++];
                    green = FileBytes[i++];
                    red = FileBytes[i++];
                    bmpImageDataIn565Format.Add(Convert888to565(red,green,blue));
                }
            }
            return bmpImageDataIn565Format;
        }

        public bool IsBitmap()
        {
            // 0x4D42 is the two ASCII bytes 'B' and 'M' read as a little-endian UInt16.
            if(FileType == 0x4D42)
            {
                return true;
            }
            return false;
        }
        public bool IsValid888Bitmap()
        {
            // Matches the input that Convert888BmpImageDataTo565Format assumes: positive height
            // for bottom-up rows, 24 bits per pixel and no compression.
            if(Height>0 && 
               BitsPerPixel==24 && 
               Compression==0)
            {
                return true;
            }
            return false;
        }
        public bool IsValid565Bmp()
        {
            // Matches what Create565Bitmap writes: negative height, 16 bits per pixel and 565
            // masks.
            if( Height<0 && 
                BitsPerPixel==16 &&
                Has565ColorMasks())
            {
                return true;
            }
            return false;
        }

        public bool Has565ColorMasks()
        {
            // Requires exact mask values, so a file whose offset left the masks unread, and so 0,
            // gives false.
            if (RedMask == 0xF800 && 
                GreenMask == 0x07E0 && 
                BlueMask == 0x001F)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the top 5, 6 and 5 bits of each channel: red 0xFF, green 0x80 and blue 0x40 give
        /// 0xF800 | 0x0400 | 0x0008 = 0xFC08.
        /// </summary>
        private UInt16 Convert888to565(Byte red, Byte green, Byte blue)
        {
            UInt16 red5 = (UInt16)((red & 0xF8)<< 8);
            UInt16 green6 = (UInt16)((green & 0xFC) << 3);
            UInt16 blue5 = (UInt16) (blue >> 3);

            UInt16 color565 = (UInt16)(red5 | green6 | blue5);

            return color565;

        }

        private byte[] ConvertToUInt16ByteArray(UInt16 data)
        {
            byte[] dataArray = new byte[2];
            // Element 0 is the low byte only when BitConverter runs on a little-endian host, as
            // the labels here assume.
            dataArray[0] = BitConverter.GetBytes(data)[0];//LSB
            dataArray[1] = BitConverter.GetBytes(data)[1];//MSB
            return dataArray;
        }

        private byte[] ConvertToUInt32ByteArray(UInt32 data)
        {
            byte[] dataArray = new byte[4];
            dataArray[0] = BitConverter.GetBytes(data)[0];//LSB
            dataArray[1] = BitConverter.GetBytes(data)[1];
            dataArray[2] = BitConverter.GetBytes(data)[2];
            dataArray[3] = BitConverter.GetBytes(data)[3];//MSB
            return dataArray;
        }
        private byte[] ConvertToInt32ByteArray(Int32 data)
        {
            byte[] dataArray = new byte[4];
            dataArray[0] = BitConverter.GetBytes(data)[0];//LSB
            dataArray[1] = BitConverter.GetBytes(data)[1];
            dataArray[2] = BitConverter.GetBytes(data)[2];
            dataArray[3] = BitConverter.GetBytes(data)[3];//MSB
            return dataArray;
        }
    }
}
