/*
 * Converts a bitmap into a thresholded black-and-white mask, traces the mask's pixel outlines into
 * contour rings, and fits Bézier rings to them. The mask, rings and curves are serialized together
 * into one byte array with a CRC-32 checksum, and packaged both as shard data for writing back and
 * as a preview that can be rendered directly. An image with no black pixels, or one that yields no
 * contour, raises InvalidOperationException.
 */
using System;
using System.Drawing;

namespace CalligraphyVectorBuilder;

/// <summary>把一幅图片转换成二值掩膜、矢量轮廓和 Bézier 曲线。</summary>
internal sealed class ImageVectorizer
{
    /// <summary>
    /// Through BezierContourBuilder this gives a curve factor of 0.425, keeps about 92% of the
    /// points in larger outlines, and applies one smoothing pass.
    /// </summary>
    private const float BatchBezierSmoothFactor = 0.10f;

    private readonly byte _threshold;

    public ImageVectorizer(byte threshold)
    {
        _threshold = threshold;
    }

    /// <summary>读取源文件并处理，供批量任务在工作线程中使用。</summary>
    public ProcessResult Process(SourceImageInfo source)
    {
        // The loaded bitmap is disposed as soon as the result has been built.
        using var bitmap = BitmapFileLoader.Load(source.FullPath);
        return Process(source, bitmap);
    }

    /// <summary>从已加载的位图生成处理结果，避免批量任务再次访问原始文件。</summary>
    public ProcessResult Process(SourceImageInfo source, Bitmap bitmap)
    {
        BitmapMask mask = BitmapMask.FromBitmap(bitmap, _threshold);
        if (mask.BlackPixelCount == 0)
        {
            throw new InvalidOperationException("图片中没有检测到黑色像素。");
        }

        var rings = PixelContourTracer.Trace(mask);
        if (rings.Count == 0)
        {
            throw new InvalidOperationException("未能提取到轮廓。");
        }

        var beziers = BezierContourBuilder.Build(rings, BatchBezierSmoothFactor);

        byte[] data = SampleBinarySerializer.Serialize(mask, rings, beziers);
        // The checksum covers exactly the serialized bytes stored in the shard.
        uint crc = Crc32.Compute(data);
        var shard = new ProcessedShardData(
            source,
            mask.Width,
            mask.Height,
            mask.BoundingBox,
            mask.BlackPixelCount,
            mask.PixelChecksum,
            crc,
            rings.Count,
            data);
        var preview = new VectorizedSample(
            mask.Width,
            mask.Height,
            mask.BoundingBox,
            mask.BlackPixelCount,
            rings,
            beziers);

        return new ProcessResult(shard, preview);
    }
}

/// <summary>一次批量处理的结果，包含写回分片所需数据和可直接渲染的预览数据。</summary>
internal sealed class ProcessResult
{
    public ProcessResult(ProcessedShardData shard, VectorizedSample vectorizedSample)
    {
        Shard = shard;
        VectorizedSample = vectorizedSample;
    }

    public ProcessedShardData Shard { get; }

    public VectorizedSample VectorizedSample { get; }
}
