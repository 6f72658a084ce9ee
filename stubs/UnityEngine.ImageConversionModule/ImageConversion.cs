// Stand-in for Unity's image conversion module (UnityEngine.ImageConversionModule): JPEG encoding
// and image decoding for textures, handed to the StbImageWriteSharp and StbImageSharp packages.
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeToJPG(Texture2D tex, int quality)
        {
            int w = tex.width, h = tex.height;
            var px = tex.GetPixels();
            var rgb = new byte[w * h * 3];
            // Unity's rows run bottom-up; image files run top-down.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[(h - 1 - y) * w + x];
                    int o = (y * w + x) * 3;
                    rgb[o] = c.r; rgb[o + 1] = c.g; rgb[o + 2] = c.b;
                }
            using var ms = new MemoryStream();
            new ImageWriter().WriteJpg(rgb, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, quality);
            return ms.ToArray();
        }

        /// <summary>Decodes a PNG or JPEG into the texture, resizing it to the image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            tex.Reinitialize(img.Width, img.Height);
            var px = new Color[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int o = (y * img.Width + x) * 4;
                    px[(img.Height - 1 - y) * img.Width + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
                }
            tex.SetPixels(px);
            return true;
        }
    }
}
