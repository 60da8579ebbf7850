/*
 * Generates a random verification code and renders it as a JPEG picture. The constructor picks the
 * characters once, so Text and every picture from Create show the same code.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Resource.Common
{
    public class VarifyCodeHelper
    {
        private const string Letters = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
        private static readonly Random Random = new Random();

        public VarifyCodeHelper(int length)
        {
            var code = new char[length];
            // The one Random is shared by all instances and is not thread-safe, so draws are made
            // under its lock.
            lock (Random)
            {
                for (int i = 0; i < length; i++)
                {
                    code[i] = Letters[Random.Next(Letters.Length)];
                }
            }
            Text = new string(code);
        }

        public string Text { get; private set; }

        public MemoryStream Create()
        {
            var ms = new MemoryStream();
            // Width is 24 pixels per character plus 16: a 4-character code gives a 112x40 picture.
            using (var bitmap = new Bitmap(Text.Length * 24 + 16, 40))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 20, FontStyle.Bold))
            {
                graphics.Clear(Color.White);
                graphics.DrawString(Text, font, Brushes.DarkBlue, 8, 4);
                bitmap.Save(ms, ImageFormat.Jpeg);
            }
            // The stream is left positioned at its end, so a reader must rewind it first; the
            // caller owns its disposal.
            return ms;
        }
    }
}
