using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace ZentaRia.Drawing
{
	/// <summary>
	/// Static class to perform the resize process of image.
	/// </summary>
	public static class ImageUtility
	{
		private const string MIME_BMP = "image/bmp";
		private const string MIME_GIF = "image/gif";
		private const string MIME_JPEG = "image/jpeg";
		private const string MIME_PJPEG = "image/pjpeg";
		/// <summary>
		/// This string is only returned to callers. The encoder lookup is done only for JPEG.
		/// </summary>
		private const string MIME_PNG = "image/x-png";
		private const string MIME_TIFF = "image/tiff";
		
		/// <summary>
		/// Mimes the type from image format.
		/// </summary>
		/// <param name="format">The image format.</param>
		/// <returns>Mine type corresponde to the informed <paramref name="format"/>.</returns>
		/// <exception cref="ArgumentException">Throws a exception if the informed image format is invalid.</exception>
		public static string MimeTypeFromImageFormat(ImageFormat format)
		{
			if (format.Equals(ImageFormat.Jpeg))
				return MIME_JPEG;
			
			if (format.Equals(ImageFormat.Gif))
				return MIME_GIF;
			
			if (format.Equals(ImageFormat.Bmp))
				return MIME_BMP;
			
			if (format.Equals(ImageFormat.Tiff))
				return MIME_TIFF;
			
			if (format.Equals(ImageFormat.Png))
				return MIME_PNG;
			
			throw new ArgumentException("Unsupported  image format '" + format + "'", "format");
		}
		
		/// <summary>
		/// Resizes the image.
		/// </summary>
		/// <param name="origin">The image to resize.</param>
		/// <param name="maxWidth">Maximum width.</param>
		/// <param name="maxHeight">Maximum height.</param>
		/// <param name="crop">if set to <c>true</c> [crop].</param>
		/// <param name="bgColor">Color of the BG.</param>
		/// <returns>A <see cref="System.Drawing.Image"/> with the resized image.</returns>
		public static Image ResizeImage(Image origin, int maxWidth, int maxHeight, bool crop, Color bgColor)
		{
			// The defaults centre the crop horizontally and keep the top edge vertically.
			return ResizeImage(origin, maxWidth, maxHeight, crop, bgColor, 0.5, 0);
		}
		
		/// <summary>
		/// Resizes the image.
		/// </summary>
		/// <param name="origin">The image to resize.</param>
		/// <param name="maxWidth">Maximum width.</param>
		/// <param name="maxHeight">Maximum height.</param>
		/// <param name="crop">if set to <c>true</c> [crop].</param>
		/// <param name="bgColor">Color of the BG.</param>
		/// <param name="horizontalCenter">The horizontal center for crop calculate.</param>
		/// <param name="verticalCenter">The vertical center for resize calculate.</param>
		/// <returns>A <see cref="System.Drawing.Image"/> with the resized image.</returns>
		public static Image ResizeImage(Image origin, int maxWidth, int maxHeight, bool crop, Color bgColor, double horizontalCenter, double verticalCenter)
		{
			double originalRatio = (double)origin.Width / origin.Height;
			double destinationRatio = (double)maxWidth / maxHeight;
			
			Rectangle originRect;
			Rectangle destinationRect;
			
			if (crop)
			{
				originRect = new Rectangle(0, 0, origin.Width, origin.Height);
				destinationRect = new Rectangle(0, 0, maxWidth, maxHeight);
				
				// The source is taller than the target, so the full width is kept and a band of
				// height width / destinationRatio is taken. verticalCenter runs from 0 (top) to 1
				// (bottom). For example, 800x1200 into 200x100 gives a band of 400, with 800 to
				// spare; at 0.5 it starts at y = 400.
				if (originalRatio < destinationRatio)
				{
					int originalTotalHeight =  Convert.ToInt32(origin.Width / destinationRatio);
					int originalStartY = Convert.ToInt32((origin.Height - originalTotalHeight) * verticalCenter);
					originRect = new Rectangle(0, originalStartY, origin.Width, Convert.ToInt32(origin.Width / destinationRatio));
				}
				// The source is wider, so the full height is kept. For example, 1600x600 into
				// 100x100 gives a width of 600, with 1000 to spare; a horizontalCenter of 0.5
				// starts at x = 500.
				if (originalRatio > destinationRatio)
				{
					int originalTotalWidth = Convert.ToInt32(origin.Height * destinationRatio);
					int originalStartX = Convert.ToInt32((origin.Width - originalTotalWidth) * horizontalCenter);
					originRect = new Rectangle(originalStartX, 0, originalTotalWidth, origin.Height);
				}
			}
			else
			{
				// One side shrinks so the image fits the box without padding. For example, 800x400
				// into 200x200 becomes 200x100.
				if (originalRatio > destinationRatio)
					maxHeight = Convert.ToInt32(maxWidth / originalRatio);
	
				if (originalRatio < destinationRatio)
					maxWidth = Convert.ToInt32(maxHeight * originalRatio);
				
				originRect = new Rectangle(0, 0, origin.Width, origin.Height);
				destinationRect = new Rectangle(0, 0, maxWidth, maxHeight);
			}
			
			// The 32bpp ARGB format keeps a Transparent background transparent in PNG output.
			Bitmap result = new Bitmap(maxWidth, maxHeight, PixelFormat.Format32bppArgb);
			result.SetResolution(origin.HorizontalResolution, origin.VerticalResolution);
			
			Graphics canvas = Graphics.FromImage(result);
			// Clearing before drawing fills transparent source pixels with bgColor.
			canvas.Clear(bgColor);
			canvas.InterpolationMode = InterpolationMode.HighQualityBicubic;
			canvas.CompositingQuality = CompositingQuality.HighQuality;
			canvas.DrawImage(origin, destinationRect, originRect, GraphicsUnit.Pixel);
			canvas.Dispose();
			
			return result;
		}
	
		/// <summary>
		/// Resizes the image.
		/// </summary>
		/// <param name="sufix">The sufix.</param>
		/// <param name="source">The <paramref name="source">stream</paramref> to resize.</param>
		/// <returns>Return a <see cref="System.IO.MemoryStream"/> with the result content encoded in <see cref="System.Drawing.Imaging.ImageFormat.Jpeg"/>.</returns>
		public static MemoryStream ResizeImage(string sufix, Stream source)
		{
			return ResizeImage(sufix, source, ImageFormat.Jpeg);
		}

		/// <summary>
		/// Finds the image encoder for the MIME type.
		/// </summary>
		/// <param name="mimeType">The MIME type.</param>
		/// <returns>The encoder correspondent to that <paramref name="mimeType">MIME type</paramref>, or <c>null</c> if none is found.</returns>
		private static ImageCodecInfo FindCodecForType(string mimeType)
		{
			ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
			  
			for (int i = 0; i < codecs.GetLength(0); ++i)
			{
				if( codecs[i].MimeType == mimeType )
					return codecs[i];
			}
			  
			return null;
		}
	
		/// <summary>
		/// Resizes the image.
		/// </summary>
		/// <param name="sufix">The sufix.</param>
		/// <param name="source">The <paramref name="source">stream</paramref> to resize.</param>
		/// <param name="format">The <paramref name="format">target format</paramref>.</param>
		/// <returns>
		/// Return a <see cref="System.IO.MemoryStream"/> with the result content encoded in <paramref name="format"/> parameter.
		/// </returns>
		public static MemoryStream ResizeImage(string sufix, Stream source, ImageFormat format)
		{
			// The appSettings keys "horizontalCenter" and "verticalCenter" override these
			// defaults.
			double horizontalCenter = GetDouble("horizontalCenter", 0.5);
			double verticalCenter = GetDouble("verticalCenter", 0);
			
			return ResizeImage(sufix, source, format, horizontalCenter, verticalCenter);
		}
		
		/// <summary>
		/// Resizes the image.
		/// </summary>
		/// <param name="sufix">The sufix.</param>
		/// <param name="source">The <paramref name="source">stream</paramref> to resize.</param>
		/// <param name="format">The <paramref name="format">target format</paramref>.</param>
		/// <param name="horizontalCenter">The horizontal center for crop calculate.</param>
		/// <param name="verticalCenter">The vertical center for resize calculate.</param>
		/// <returns>
		/// Return a <see cref="System.IO.MemoryStream"/> with the result content encoded in <paramref name="format"/> parameter.
		/// </returns>
		public static MemoryStream ResizeImage(string sufix, Stream source, ImageFormat format, double horizontalCenter, double verticalCenter)
		{
			Image imgSource = new Bitmap(source);
			Image imgResult;
	
			Color bgColor;
			
			// JPEG has no alpha channel, so it gets a white background. The other formats get a
			// transparent one.
			if (format.Equals(ImageFormat.Jpeg))
				bgColor = Color.White;
			else
				bgColor = Color.Transparent;
			
			// A sufix such as "crop200x150" crops to exactly 200x150, and "nocrop200x150" fits
			// inside that box. A malformed size makes Convert.ToInt32 throw.
			try
			{
				if (sufix.StartsWith("crop"))
				{
					string[] sizes = sufix.Substring("crop".Length).Split(new char[] { 'x' });
					imgResult = ImageUtility.ResizeImage(imgSource, Convert.ToInt32(sizes[0]), Convert.ToInt32(sizes[1]), true, bgColor, horizontalCenter, verticalCenter);
				}
				else if (sufix.StartsWith("nocrop"))
				{
					string[] sizes = sufix.Substring("nocrop".Length).Split(new char[] { 'x' });
					imgResult = ImageUtility.ResizeImage(imgSource, Convert.ToInt32(sizes[0]), Convert.ToInt32(sizes[1]), false, bgColor, horizontalCenter, verticalCenter);
				}
				else
				{
					// Any other sufix keeps the original size. The copy lets the source be disposed.
					imgResult = new Bitmap(imgSource);
				}
			}
			finally
			{
				imgSource.Dispose();
			}
	
			MemoryStream newStream = new MemoryStream();
			
			if (format.Equals(ImageFormat.Jpeg))
			{
				string mimeType = MimeTypeFromImageFormat(format);
				long quality;
				// "icon" and images under 100 px on either side are encoded at quality 100; all
				// others at 80.
				if (sufix == "icon")
				{
					quality = 100L;
				}
				else if ((imgResult.Height < 100) | (imgResult.Width < 100))
				{
					quality = 100L;
				}
				else
				{
					quality = 80L;
				}
				
				ImageCodecInfo info = FindCodecForType(mimeType);
				EncoderParameters eParams = new EncoderParameters(1);
				EncoderParameter eParam = new EncoderParameter(Encoder.Quality, quality);
				eParams.Param[0] = eParam;
				imgResult.Save(newStream, info, eParams);
			}
			else
			{
				// Any format other than JPEG is written as PNG.
				imgResult.Save(newStream, ImageFormat.Png);
			}
	
			imgResult.Dispose();
	
			// The stream is positioned at its end. Callers must reset Position before reading.
			return newStream;
		}
		
		private static double GetDouble(string appSetting, double defaultValue)
		{
			string value = ConfigurationManager.AppSettings[appSetting];
			
			if (string.IsNullOrEmpty(value))
				return defaultValue;

			// Lets values written with '.' parse under any culture, e.g. "0.5" becomes "0,5" under
			// a comma culture. A non-numeric value makes Double.Parse throw.
			value = value.Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
			
			return Double.Parse(value);
		}
	}
}
