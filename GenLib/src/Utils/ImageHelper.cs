namespace GenLib.Utils
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;

    /// <summary>
    /// Some helper functions to alter image size and save.
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// Get an aspect fit size.
        /// </summary>
        public static Size GetAspectFitSize(Size size, int maxSize)
        {
            // The integer overloads round a result that is already whole after the ceiling step.
            return Size.Round(GetAspectFitSize(size.Width, size.Height, maxSize, maxSize));
        }

        /// <summary>
        /// Get an aspect fit size.
        /// </summary>
        public static Size GetAspectFitSize(Size size, Size maxSize)
        {
            return Size.Round(GetAspectFitSize(size.Width, size.Height, maxSize.Width, maxSize.Height));
        }

        /// <summary>
        /// Get an aspect fit size.
        /// </summary>
        public static SizeF GetAspectFitSize(SizeF size, float maxSize)
        {
            return GetAspectFitSize(size.Width, size.Height, maxSize, maxSize);
        }

        /// <summary>
        /// Get an aspect fit size.
        /// </summary>
        public static SizeF GetAspectFitSize(SizeF size, SizeF maxSize)
        {
            return GetAspectFitSize(size.Width, size.Height, maxSize.Width, maxSize.Height);
        }

        /// <summary>
        /// Get an aspect fit size.
        /// </summary>
        public static SizeF GetAspectFitSize(float width, float height, float maxWidth, float maxHeight)
        {
            return GetAspectSize(width, height, maxWidth, maxHeight, false);
        }

        /// <summary>
        /// Get an aspect fill size.
        /// </summary>
        public static Size GetAspectFillSize(Size size, int maxSize)
        {
            return Size.Round(GetAspectFillSize(size.Width, size.Height, maxSize, maxSize));
        }

        /// <summary>
        /// Get an aspect fill size.
        /// </summary>
        public static Size GetAspectFillSize(Size size, Size maxSize)
        {
            return Size.Round(GetAspectFillSize(size.Width, size.Height, maxSize.Width, maxSize.Height));
        }

        /// <summary>
        /// Get an aspect fill size.
        /// </summary>
        public static SizeF GetAspectFillSize(SizeF size, float maxSize)
        {
            return GetAspectFillSize(size.Width, size.Height, maxSize, maxSize);
        }

        /// <summary>
        /// Get an aspect fill size.
        /// </summary>
        public static SizeF GetAspectFillSize(SizeF size, SizeF maxSize)
        {
            return GetAspectFillSize(size.Width, size.Height, maxSize.Width, maxSize.Height);
        }

        /// <summary>
        /// Get an aspect fill size.
        /// </summary>
        public static SizeF GetAspectFillSize(float width, float height, float maxWidth, float maxHeight)
        {
            return GetAspectSize(width, height, maxWidth, maxHeight, true);
        }

        /// <summary>
        /// Preserve aspect ratio and fit the size into the container.
        /// </summary>
        /// <param name="maxWidth">The maximum width that the new size will occupy, could be larger than desired if fill is false.</param>
        /// <param name="maxHeight">The maximum height that the new size will occupy, could be larger than desired if fill is false.</param>
        /// <param name="fill">True to fill, in which case the return size could be larger than maxWidth/maxHeight.</param>
        private static SizeF GetAspectSize(float width, float height, float maxWidth, float maxHeight, bool fill)
        {
            // Non-positive sizes become 1, which avoids a division by zero in the ratios below.
            if (width <= 0)
            {
                width = 1;
            }
            if (height <= 0)
            {
                height = 1;
            }
            if (maxWidth <= 0)
            {
                maxWidth = 1;
            }
            if (maxHeight <= 0)
            {
                maxHeight = 1;
            }

            var clientWidth = width;
            var clientHeight = height;
            // Fitting 400x200 into 100x100: the ratio 2 is greater than 1, so fit gives 100x50.
            // Fill gives 200x100.
            float aspectRatio = width / height;

            float clientAspectRatio = maxWidth / maxHeight;
            // Fit takes the side that reaches the container first; fill takes the other side, so
            // the result covers the container.
            if ((aspectRatio > clientAspectRatio) != fill)
            {
                // Fit only shrinks: 50x20 in a 100x100 container stays 50x20. Fill always scales,
                // even upwards.
                if (clientWidth > maxWidth || fill)
                {
                    clientWidth = maxWidth;
                    clientHeight = clientWidth / aspectRatio;
                }
            }
            else
            {
                if (clientHeight > maxHeight || fill)
                {
                    clientHeight = maxHeight;
                    clientWidth = aspectRatio * clientHeight;
                }
            }

            // round up because if it's a double then it may be rounded the client height or width down by one pixel
            clientWidth = (float)Math.Ceiling(clientWidth);
            // For example, 100x33.33 becomes 100x34.
            clientHeight = (float)Math.Ceiling(clientHeight);

            return new SizeF(clientWidth, clientHeight);
        }

        /// <summary>
        /// Save image as JPEG with specified quality. (No alpha!)
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="filename">The destination filename.</param>
        /// <param name="quality">The quality.</param>
        public static void SaveJpeg(Image image, string filename, int quality)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }
            if (filename == null)
            {
                throw new ArgumentNullException("filename");
            }
            // A negative quality becomes 10, not 0, and anything above 100 is capped at 100.
            if (quality < 0)
            {
                quality = 10;
            }
            if (quality > 100)
            {
                quality = 100;
            }

            ImageCodecInfo info = GetEncoderInfo("image/jpeg");
            Encoder enc = Encoder.Quality;
            using (EncoderParameters ep = new EncoderParameters(1))
            {
                // The cast selects the long overload, which the Quality parameter is given as.
                EncoderParameter p = new EncoderParameter(enc, (long)quality);
                ep.Param[0] = p;
                image.Save(filename, info, ep);
            }
        }

        /// <summary>
        /// Returns the first encoder whose MIME type matches exactly, or null if none does.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();

            for (int j = 0; j < encoders.Length; j++)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }

            return null;
        }
    }
}
