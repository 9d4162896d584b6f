/*
 * Decodes an image file into a standalone in-memory Bitmap. The file bytes are copied into memory,
 * decoded from there, and then redrawn onto a new Bitmap, so neither the file nor the decoding
 * stream has to stay open for the result's lifetime. Only IOException is retried: up to five
 * attempts, with a 120 ms pause between them. Any other exception propagates on the first attempt.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;

namespace CalligraphyVectorBuilder;

/// <summary>读取图片文件并复制为内存位图，避免文件句柄继续被 GDI+ 占用。</summary>
internal static partial class BitmapFileLoader
{
    /// <summary>共享读取图片文件，短暂占用时会有限重试。</summary>
    public static Bitmap Load(string path)
    {
        IOException? lastIoException = null;
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                // The share flags let other processes keep writing to, or deleting, the file while
                // it is being read.
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                memory.Position = 0;
                using var image = Image.FromStream(memory, useEmbeddedColorManagement: false, validateImageData: false);
                // The copy is drawn from the decoded image so it stays valid after image and
                // memory are disposed when the method returns.
                var copy = new Bitmap(image.Width, image.Height);
                using var graphics = Graphics.FromImage(copy);
                graphics.DrawImage(image, 0, 0, image.Width, image.Height);
                return copy;
            }
            catch (IOException exception)
            {
                lastIoException = exception;
                // After the fifth failure the loop stops without sleeping again and rethrows, with
                // the last IOException wrapped as the inner exception.
                if (attempt >= 4)
                {
                    break;
                }

                Thread.Sleep(120);
            }
        }

        if (lastIoException != null)
        {
            throw new IOException("读取图片失败：" + path, lastIoException);
        }

        throw new InvalidOperationException("读取图片失败：" + path);
    }
}
