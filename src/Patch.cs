using System;
using System.Drawing;

namespace epitome
{
	/// <summary>Patch stores a rectangular section of an image that can be copied to new locations. This is the essential unit that makes up the composite image.</summary>
	[Serializable]
	public class Patch
	{
		/// <summary>The x-coordinate in the source image where this patch orginates</summary>
		public int OriginX;
		/// <summary>The y-coordinate in the source image where this patch orginates</summary>
		public int OriginY;

		/// <summary>The x-coordinate in the destination image where this patch is pasted</summary>
		public int DestinationX; // place piece here
		/// <summary>The y-coordinate in the destination image where this patch is pasted</summary>
		public int DestinationY; // place piece here
		
		/// <summary>The error resulting from pasting this patch in its final location</summary>
		public double CurScore; // error from placing piece
		
		/// <summary>The horizontal size of this patch</summary>
		public int Width;
		/// <summary>The vertical size of this patch</summary>
		public int Height;
		/// <summary>The image data for this patch. This image is the size of the patch and may wrap over the edges of the source image.</summary>
		public Bitmap PixelData;

		/// <summary>Default constructor</summary>
		public Patch()
		{}
		
		/// <summary>Constructor that makes a patch by clipping from a Bitmap image and possibly wrapping the edges.</summary>
		/// <param name="Source">The source image to make a patch from</param>
		/// <param name="PatchX">The left-most corner of the patch in the source image</param>
		/// <param name="PatchY">The top-most corner of the patch in the source image</param>
		/// <param name="W">The horizontal size of the patch</param>
		/// <param name="H">The vertical size of the patch</param>
		public Patch(Bitmap Source,int PatchX,int PatchY,int W,int H)
		{

			// Upper left corner of patch in the source image
			this.OriginX=PatchX;
			this.OriginY=PatchY;
			this.Width=W;
			this.Height=H;

			// destination starts at the upper left corner
			this.DestinationX=0;
			// Destination defaults to the origin until placement sets it; CurScore stays 0 until
			// then.
			this.DestinationY=0;

			// Clip the image to make the image data for this patch, make sure edges are wrapped
			this.PixelData = new Bitmap(Width,Height);
			// Per-pixel GetPixel/SetPixel copying is slow for large patches, but it makes the
			// wrap-around simple.
			for(int x=0;x<Width;x++)
			{
				for(int y=0;y<Height;y++)
				{
					// Wrapping uses modulo on the source size, so a patch may extend past the
					// right or bottom edge. For example, with a 100-wide source, PatchX=95 and
					// W=10, columns 95..99 then 0..4 are copied. Negative PatchX or PatchY would
					// give a negative remainder and fail in GetPixel.
					PixelData.SetPixel(x,y,Source.GetPixel((PatchX+x)%Source.Width,(PatchY+y)%Source.Height));
				}
			}
		}
		
		/// <returns>A string-based representation of this Patch useful only for debugging.</returns>
		public override string ToString()
		{
			// Only origin and size are shown; destination and score are left out.
			return "["+OriginX+","+OriginY+"] @ "+Width+"x"+Height;
		}
	}
}
