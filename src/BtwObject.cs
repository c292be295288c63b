/*
 * Holds one object as the reader found it in a binary label file: its byte range, position,
 * optional frame and box, class, name, text content, font, image data and crop values. Strings
 * start empty, the anchor mode starts at -1 and the weight at 400, so a record that was only
 * partly read still has defined values.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows;

namespace RalveNex
{
    // Ein Objekt aus einer BarTender-Datei, so wie der Leser es gefunden hat.
    public sealed class BtwObject
    {
        public int Start;
        public int End;
        public int X;
        public int Y;
        public bool HasFrame;
        public int FrameX;
        public int FrameY;
        public int AnchorMode = -1;
        public string ClassName = "";
        public int ClassRef;
        public bool HasClassRef;
        public string Name = "";
        public string Content = "";
        public string FontFace = "";
        public int FontTwips;               // 1/20 pt
        /// <summary>
        /// 400 is the usual numeric weight of regular text; bold is commonly 700.
        /// </summary>
        public int FontWeight = 400;
        public bool Italic;
        public byte[] Image;
        public int ImageWidth;
        public int ImageHeight;
        public string ImagePath;
        public bool BarcodeRecord;
        public bool PictureRecord;
        public string Shape;
        public string Kind;
        public string Symbol = "";
        public bool HasBox;
        public int BoxLeft;
        public int BoxTop;
        public bool HasBoxWidth;
        public bool HasBoxHeight;
        public int BoxWidth;
        public int BoxHeight;
        public bool GuessedWidth;
        public bool GuessedHeight;
        public bool HasCrop;
        public int CropLeft;
        public int CropTop;
        public int CropRight;
        public int CropBottom;
        public double FontWanted;
        public double FontUsed;
    }
}
