/*
 * Encodes successive screen frames as JPEG packets: a full frame, one changed rectangle, a set of
 * changed tile strips, or an empty packet when no pixel differs. RemoteFrameDelta keeps its own
 * 24bpp copy of the last encoded frame and the monitor it came from. Encode compares each new
 * frame with that copy through FindDirtyBounds and, when allowed, FindDirtyTiles, picks the packet
 * kind, then patches or replaces the copy so the next call compares against the updated image.
 * Because the copy and the sequence counter are shared state, one instance must receive its frames
 * in order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;

namespace PelmeVia.Tools
{
    internal sealed class RemoteFrameDelta : IDisposable
    {
        /// <summary>
        /// Every 100th call, counted by sequence after its increment, forces a full frame even when
        /// deltas are allowed.
        /// </summary>
        private const int KeyFrameInterval = 100;
        /// <summary>
        /// A single-rectangle delta larger than this share of the frame is sent as a full frame
        /// instead; for 1920x1080 the limit is 1,347,840 pixels.
        /// </summary>
        private const double MaximumPatchRatio = 0.65;

        /// <summary>
        /// Owned copy, disposed when replaced or in Dispose; null until the first full frame, which
        /// forces that frame to be full.
        /// </summary>
        private Bitmap previous;
        /// <summary>
        /// -1 matches no real monitor, and any monitor change forces a full frame because the
        /// stored copy belongs to another screen.
        /// </summary>
        private int previousMonitor = -1;
        /// <summary>
        /// Incremented on every call, including unchanged ones, so packet numbers stay consecutive.
        /// </summary>
        private int sequence;

        public RemoteFramePacket Encode(Bitmap frame, int monitor, int quality, bool allowDelta, bool forceKeyFrame)
        {
            return Encode(frame, monitor, quality, allowDelta, forceKeyFrame, false);
        }

        /// <summary>
        /// The result decides what happens to the stored copy: full replaces it, delta and tiles
        /// patch it, and unchanged leaves it as it is.
        /// </summary>
        public RemoteFramePacket Encode(Bitmap frame, int monitor, int quality, bool allowDelta, bool forceKeyFrame, bool allowTiles)
        {
            if (frame == null) throw new ArgumentNullException("frame");
            sequence++;

            bool full = forceKeyFrame || !allowDelta || previous == null ||
                        previousMonitor != monitor || previous.Width != frame.Width ||
                        previous.Height != frame.Height || sequence % KeyFrameInterval == 0;
            // The full case uses the whole frame; otherwise the bounds of the changed pixels,
            // padded by FindDirtyBounds, or Empty when nothing changed.
            Rectangle dirty = full
                ? new Rectangle(0, 0, frame.Width, frame.Height)
                : FindDirtyBounds(previous, frame);

            List<Rectangle> tiles = new List<Rectangle>();
            bool tileRegions = false;
            if (!full && !dirty.IsEmpty && allowTiles)
            {
                // Tiles are 192 pixels square; changed tiles that sit next to each other in one
                // grid row are merged into a single strip.
                tiles = FindDirtyTiles(previous, frame, 192);
                long dirtyArea = 0;
                foreach (Rectangle r in tiles) dirtyArea += (long)r.Width * r.Height;
                // Tiles win only if there are two to 48 strips and together they cover under 72%
                // of the bounding box. Example: two 192x192 changes in opposite corners give
                // 73,728 pixels, against a box near the full screen.
                tileRegions = tiles.Count > 1 && tiles.Count <= 48 &&
                              dirtyArea < (long)dirty.Width * dirty.Height * 0.72;
            }
            // Skipped when tiles were chosen, so scattered small changes are not promoted to a
            // full frame.
            if (!full && !tileRegions && !dirty.IsEmpty && (long)dirty.Width * dirty.Height >
                (long)frame.Width * frame.Height * MaximumPatchRatio)
            {
                full = true;
                dirty = new Rectangle(0, 0, frame.Width, frame.Height);
            }

            byte[] payload;
            string kind;
            List<RemoteFrameSegment> segments;
            if (dirty.IsEmpty)
            {
                // The stored copy is not touched, since it already equals this frame.
                payload = new byte[0];
                kind = "unchanged";
            }
            else if (full)
            {
                payload = EncodeJpeg(frame, quality);
                kind = "full";
                ReplacePrevious(frame, monitor);
            }
            else if (tileRegions)
            {
                segments = new List<RemoteFrameSegment>();
                using (MemoryStream assembled = new MemoryStream())
                {
                    foreach (Rectangle region in tiles)
                    {
                        byte[] part;
                        using (Bitmap patch = CopyRegion(frame, region)) part = EncodeJpeg(patch, quality);
                        // Each strip's JPEG is appended to one stream, and its start offset and
                        // length are recorded so a reader can slice Data; checked makes a payload
                        // over int range throw.
                        int offset = checked((int)assembled.Position);
                        assembled.Write(part, 0, part.Length);
                        segments.Add(new RemoteFrameSegment(region, offset, part.Length));
                    }
                    payload = assembled.ToArray();
                }
                kind = "tiles";
                // Patches the whole bounding box; pixels inside it but outside the strips are
                // unchanged, so copying them keeps the stored frame equal to this one.
                UpdatePrevious(frame, dirty, monitor);
                // Region holds the overall bounding box, and the per-strip rectangles are in the
                // segments.
                return new RemoteFramePacket(kind, payload, dirty, frame.Size, sequence, segments);
            }
            else
            {
                using (Bitmap patch = CopyRegion(frame, dirty)) payload = EncodeJpeg(patch, quality);
                kind = "delta";
                UpdatePrevious(frame, dirty, monitor);
            }

            return new RemoteFramePacket(kind, payload, dirty, frame.Size, sequence);
        }

        /// <summary>
        /// Returns an empty list for null or differently sized bitmaps. Sizes under 64 are raised
        /// to 64. Each tile is compared row by row and stops at its first differing row.
        /// </summary>
        internal static List<Rectangle> FindDirtyTiles(Bitmap before, Bitmap after, int tileSize)
        {
            List<Rectangle> tiles = new List<Rectangle>();
            if (before == null || after == null || before.Width != after.Width ||
                before.Height != after.Height) return tiles;
            tileSize = Math.Max(64, tileSize);

            Rectangle bounds = new Rectangle(0, 0, after.Width, after.Height);
            BitmapData oldData = null, newData = null;
            try
            {
                oldData = before.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                newData = after.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                for (int y = 0; y < after.Height; y += tileSize)
                {
                    int height = Math.Min(tileSize, after.Height - y);
                    int run = -1;
                    int end = -1;
                    for (int x = 0; x < after.Width; x += tileSize)
                    {
                        int width = Math.Min(tileSize, after.Width - x);
                        bool changed = false;
                        for (int row = 0; row < height && !changed; row++)
                        {
                            // 24bpp rows use three bytes per pixel, so column x starts at byte x*3
                            // of its scan line.
                            IntPtr left = IntPtr.Add(oldData.Scan0, (y + row) * oldData.Stride + x * 3);
                            IntPtr right = IntPtr.Add(newData.Scan0, (y + row) * newData.Stride + x * 3);
                            changed = memcmp(left, right, new UIntPtr((uint)(width * 3))) != 0;
                        }
                        if (changed)
                        {
                            // Example with size 192: tiles at x=192 and x=384 changed and x=576
                            // unchanged give the strip from 192 to 576.
                            if (run < 0) run = x;
                            end = x + width;
                        }
                        else if (run >= 0)
                        {
                            tiles.Add(Rectangle.FromLTRB(run, y, end, y + height));
                            run = end = -1;
                        }
                    }
                    // Closes a run that reaches the right edge, where no unchanged tile ended it.
                    if (run >= 0) tiles.Add(Rectangle.FromLTRB(run, y, end, y + height));
                }
                return tiles;
            }
            finally
            {
                if (newData != null) after.UnlockBits(newData);
                if (oldData != null) before.UnlockBits(oldData);
            }
        }

        /// <summary>
        /// Frames of different sizes count as changed everywhere; a null after returns Empty.
        /// </summary>
        internal static Rectangle FindDirtyBounds(Bitmap before, Bitmap after)
        {
            if (before == null || after == null || before.Width != after.Width || before.Height != after.Height)
                return after == null ? Rectangle.Empty : new Rectangle(0, 0, after.Width, after.Height);

            Rectangle bounds = new Rectangle(0, 0, after.Width, after.Height);
            BitmapData oldData = null;
            BitmapData newData = null;
            try
            {
                oldData = before.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                newData = after.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                // The smaller stride bounds both the row buffers and the bytes compared per row.
                int stride = Math.Min(Math.Abs(oldData.Stride), Math.Abs(newData.Stride));
                byte[] oldBytes = new byte[stride];
                byte[] newBytes = new byte[stride];
                // The start values lie outside the pixel range, so the first changed byte sets all
                // four edges.
                int left = after.Width, top = after.Height, right = -1, bottom = -1;

                for (int y = 0; y < after.Height; y++)
                {
                    IntPtr oldRow = IntPtr.Add(oldData.Scan0, y * oldData.Stride);
                    IntPtr newRow = IntPtr.Add(newData.Scan0, y * newData.Stride);
                    int rowBytes = Math.Min(after.Width * 3, stride);
                    // Rows whose bytes all match are skipped before the slower byte-by-byte
                    // search.
                    if (memcmp(oldRow, newRow, new UIntPtr((uint)rowBytes)) == 0) continue;
                    Marshal.Copy(oldRow, oldBytes, 0, rowBytes);
                    Marshal.Copy(newRow, newBytes, 0, rowBytes);
                    int first = -1, last = -1;
                    for (int i = 0; i < rowBytes; i++)
                    {
                        if (oldBytes[i] == newBytes[i]) continue;
                        if (first < 0) first = i;
                        last = i;
                    }
                    if (first < 0) continue;
                    // Dividing a byte index by 3 gives the pixel column; bytes 30 to 35 are pixels
                    // 10 and 11.
                    left = Math.Min(left, first / 3);
                    right = Math.Max(right, last / 3);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                }

                // Only reached with no differing byte, so an empty rectangle means unchanged.
                if (right < left || bottom < top) return Rectangle.Empty;
                // The box is padded by 12 pixels and clamped to the frame; a single change at
                // (10,5) in 100x100 gives 0,0 to 23,18.
                const int Slack = 12;
                int x0 = Math.Max(0, left - Slack), y0 = Math.Max(0, top - Slack);
                int x1 = Math.Min(after.Width, right + Slack + 1), y1 = Math.Min(after.Height, bottom + Slack + 1);
                return Rectangle.FromLTRB(x0, y0, x1, y1);
            }
            finally
            {
                if (newData != null) after.UnlockBits(newData);
                if (oldData != null) before.UnlockBits(oldData);
            }
        }

        /// <summary>
        /// C runtime memcmp returns zero only when all count bytes are equal.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int memcmp(IntPtr left, IntPtr right, UIntPtr count);

        /// <summary>
        /// The copy is made before the old bitmap is disposed and is always 24bpp, matching the
        /// format the comparisons lock.
        /// </summary>
        private void ReplacePrevious(Bitmap frame, int monitor)
        {
            Bitmap copy = Copy24(frame);
            if (previous != null) previous.Dispose();
            previous = copy;
            previousMonitor = monitor;
        }

        private void UpdatePrevious(Bitmap frame, Rectangle dirty, int monitor)
        {
            // A missing or differently sized copy cannot be patched, so it is replaced whole.
            if (previous == null || previous.Width != frame.Width || previous.Height != frame.Height)
            {
                ReplacePrevious(frame, monitor);
                return;
            }
            using (Graphics g = Graphics.FromImage(previous))
            {
                // SourceCopy overwrites pixels instead of blending, so alpha in the frame cannot
                // mix with the old content.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImage(frame, dirty, dirty, GraphicsUnit.Pixel);
            }
            previousMonitor = monitor;
        }

        private static Bitmap Copy24(Image source)
        {
            Bitmap copy = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(copy)) g.DrawImageUnscaled(source, 0, 0);
            return copy;
        }

        private static Bitmap CopyRegion(Bitmap source, Rectangle region)
        {
            // The new bitmap has the region's size, and the region is drawn at its origin at 1:1
            // pixel scale.
            Bitmap copy = new Bitmap(region.Width, region.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(copy))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImage(source, new Rectangle(0, 0, copy.Width, copy.Height), region, GraphicsUnit.Pixel);
            }
            return copy;
        }

        private static byte[] EncodeJpeg(Image image, int quality)
        {
            using (MemoryStream stream = new MemoryStream())
            using (EncoderParameters parameters = new EncoderParameters(1))
            {
                // Quality is clamped to 25..95, so 10 becomes 25 and 100 becomes 95.
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, Math.Max(25L, Math.Min(95L, quality)));
                image.Save(stream, FindEncoder(ImageFormat.Jpeg), parameters);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Searches the installed encoders for the one matching the format's GUID and throws if
        /// there is none.
        /// </summary>
        private static ImageCodecInfo FindEncoder(ImageFormat format)
        {
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
                if (codec.FormatID == format.Guid) return codec;
            throw new InvalidOperationException("JPEG encoder is unavailable.");
        }

        /// <summary>
        /// After Dispose, previous is null, so a later Encode call produces a full frame.
        /// </summary>
        public void Dispose()
        {
            if (previous != null)
            {
                previous.Dispose();
                previous = null;
            }
        }
    }

    /// <summary>
    /// Kind is one of "unchanged", "full", "delta" or "tiles" as set by Encode; Data is empty for
    /// "unchanged", and Region is the changed area or the whole frame.
    /// </summary>
    internal sealed class RemoteFramePacket
    {
        public readonly string Kind;
        public readonly byte[] Data;
        public readonly Rectangle Region;
        public readonly Size FrameSize;
        public readonly int Sequence;
        public readonly IList<RemoteFrameSegment> Segments;

        public RemoteFramePacket(string kind, byte[] data, Rectangle region, Size frameSize, int sequence)
            : this(kind, data, region, frameSize, sequence, null)
        {
        }

        public RemoteFramePacket(string kind, byte[] data, Rectangle region, Size frameSize, int sequence,
            IList<RemoteFrameSegment> segments)
        {
            Kind = kind;
            Data = data;
            Region = region;
            FrameSize = frameSize;
            Sequence = sequence;
            // Segments is never null; packets other than tiles get an empty list.
            Segments = segments ?? new List<RemoteFrameSegment>();
        }
    }

    /// <summary>
    /// Offset and Length locate this region's JPEG bytes inside the packet's Data.
    /// </summary>
    internal sealed class RemoteFrameSegment
    {
        public readonly Rectangle Region;
        public readonly int Offset;
        public readonly int Length;

        public RemoteFrameSegment(Rectangle region, int offset, int length)
        {
            Region = region;
            Offset = offset;
            Length = length;
        }
    }
}
