using System;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// Model class for storing the dimensions of a media file
    /// </summary>
    public class Dimensions
    {
        /// <summary>
        /// Width
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Height
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// Clones the dimension object
        /// </summary>
        /// <returns></returns>
        public Dimensions Clone()
        {
            return new Dimensions
            {
                Width = this.Width,
                Height = this.Height
            };
        }

        /// <summary>
        /// Constrains dimensions to a maximum width and/or maximum height
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public Dimensions ScaleTo(int? width, int? height)
        {
            if (width == null && height == null)
                throw new ArgumentException("At least 1 or both max width and max height must be specified to scale dimensions");

            // Scaling happens only when a given bound is smaller than the current size; otherwise
            // the size is kept, rounded down to even.
            if ((width != null && width.Value < Width) || (height != null && height.Value < Height))
            {
                // A missing bound becomes int.MaxValue so its ratio never wins.
                width = width ?? int.MaxValue;
                height = (height ?? int.MaxValue);

                var wr = width.Value / (double)Width;
                var hr = height.Value / (double)Height;

                // The smaller ratio keeps both sides within bounds; e.g. 1920x1080 to 1280x720
                // gives 0.667 both ways.
                var ratio = Math.Abs(wr) < Math.Abs(hr) ? wr : hr;
                ScaleTo(ratio);
            }
            else
            {
                Width = ConvertToMultipleOfTwo(Width);
                Height = ConvertToMultipleOfTwo(Height);
            }

            return this;
        }

        /// <summary>
        /// Constrains dimensions to a ratio
        /// </summary>
        /// <param name="ratio"></param>
        /// <returns></returns>
        public Dimensions ScaleTo(double? ratio)
        {
            // Example: 1080 x 0.5 = 540; 541 x 1 would become 540.
            Height = ConvertToMultipleOfTwo(Height * (ratio ?? 1));
            Width = ConvertToMultipleOfTwo(Width * (ratio ?? 1));
            return this;
        }

        /// <summary>
        /// Rotate the dimension by number of degrees (only used to rotate cross platform bounding boxes when determining if the current geometry fits a specified frame)
        /// </summary>
        /// <param name="degrees"></param>
        /// <returns></returns>
        public Dimensions Rotate(double? degrees)
        {
            if ((degrees ?? 0) == 0)
                return this;

            var angle = Math.PI * degrees.Value / 180;
            var w = (double)Width;
            var h = (double)Height;

            // Gives the bounding size after rotation; a 90 degree turn swaps width and height.
            Width = (int)Math.Round(Math.Abs(Math.Cos(angle) * w) + Math.Abs(Math.Sin(angle) * h), 0);
            Height = (int)Math.Round(Math.Abs(Math.Sin(angle) * w) + Math.Abs(Math.Cos(angle) * h), 0);

            return this;
        }

        /// <summary>
        /// Used internally by ScaleTo methods to convert pixels to a least a multiple of 2
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private int ConvertToMultipleOfTwo(double value)
        {
            // can only transcode to dimensions that are a multiple of 2.
            var converted = (int)Math.Round(value, 0, MidpointRounding.AwayFromZero);

            // Odd values step down, e.g. 721 becomes 720, so results never exceed the rounded
            // size.
            if (converted % 2 != 0)
                converted--;

            return converted;
        }
    }
}
