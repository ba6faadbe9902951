// Stand-in for NativeToolkit, the plug-in for the phone's gallery. PickImage takes the picker's answer, an image
// file's path, as a line of standard input and decodes the file with StbImageSharp; SaveImage writes the picture
// into the current folder with StbImageWriteSharp. Texture rows start at the bottom, files' at the top.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine;

public static class NativeToolkit {
    public static event Action<Texture2D, string> OnImagePicked;
    public static event Action<string> OnImageSaved;

    // an empty line, or a file that cannot be read, gives null
    public static void PickImage() {
        string path = Console.ReadLine();
        Texture2D tex = null;
        try {
            ImageResult image = ImageResult.FromMemory(File.ReadAllBytes(path), StbImageSharp.ColorComponents.RedGreenBlue);
            var pixels = new Color[image.Width * image.Height];
            for (int i = 0; i < pixels.Length; ++i) {
                int j = 3 * ((image.Height - 1 - i / image.Width) * image.Width + i % image.Width);
                pixels[i] = new Color(image.Data[j] / 255f, image.Data[j + 1] / 255f, image.Data[j + 2] / 255f);
            }
            tex = new Texture2D(image.Width, image.Height, TextureFormat.RGB24, false);
            tex.SetPixels(pixels);
        } catch (Exception) {
            tex = null;
        }
        OnImagePicked?.Invoke(tex, path);
    }

    public static void SaveImage(Texture2D texture, string fileName, string fileType) {
        Color[] pixels = texture.GetPixels();
        var data = new byte[3 * pixels.Length];
        for (int i = 0; i < data.Length; ++i) {
            Color c = pixels[(texture.height - 1 - i / 3 / texture.width) * texture.width + i / 3 % texture.width];
            data[i] = (byte)MathF.Round(Mathf.Clamp(i % 3 == 0 ? c.r : i % 3 == 1 ? c.g : c.b, 0, 1) * 255);
        }
        string path = Path.GetFullPath(fileName + "." + fileType);
        using (FileStream file = File.Create(path)) {
            new ImageWriter().WriteJpg(data, texture.width, texture.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, file, 90);
        }
        OnImageSaved?.Invoke(path);
    }
}
