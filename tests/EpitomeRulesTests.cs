/*
 * Checks the Epitome class directly, without a window. A helper builds and generates a 15 x 10
 * epitome from a 60 x 40 test picture and records each status string it raises; the private
 * pixel-error functions are reached by reflection. The tests cover how patches cover the source,
 * the arithmetic of each error measure, and whether scoring moves patches. They also cover how
 * patches wrap into the epitome's patch map, the epitome's averaged and mapped pixels, and how
 * patch counts turn into grey bands in the density map.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Reflection;
using Xunit;

namespace epitome.Tests
{
	// The rules that the jobs rest on, through the Epitome class itself.
	public class EpitomeRulesTests
	{
		private ArrayList messages = new ArrayList();

		private Epitome Generate(string method, bool fixedsize)
		{
			Epitome ep = new Epitome(FormDriver.Picture(60, 40), 15, 10, 6, fixedsize, 3, 2, method, 100, 100);
			ep.OnEpitomeString += new Epitome.EpitomeStringEvent(this.Message);
			ep.GenerateEpitome();
			return ep;
		}

		private void Message(object o, Epitome.EpitomeStringArgs e)
		{
			this.messages.Add(e.status);
		}

		private static int PixelError(string name, Color p1, Color p2)
		{
			// Finds the private static pixel-error function by name and invokes it on the two
			// colours; its result is read as an int.
			MethodInfo m = typeof(Epitome).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
			return (int) m.Invoke(null, new object[] { p1, p2 });
		}

		[Fact]
		public void PatchesCoverEverySourcePixelInsideThePicture()
		{
			// Without a fixed size, patch widths vary between 4 and 6 for a patch size of 6.
			Epitome ep = this.Generate("RGB", false);
			Assert.Equal(ep.NumPatches, ep.Patches.Count);
			foreach (Patch p in ep.Patches)
			{
				Assert.InRange(p.Width, 4, 6);
				Assert.True(p.OriginX + p.Width <= 60 && p.OriginY + p.Height <= 40, p.ToString());
			}
			// Every source pixel must be listed in at least one patch, so no part of the picture
			// is left out of the epitome.
			for (int c = 0; c < 60; c++)
				for (int r = 0; r < 40; r++)
					Assert.NotEmpty(ep.SourcePatchMap[c, r]);
		}

		[Fact]
		public void PixelErrorMethodsMeasureTheirOwnDistance()
		{
			// RGB error sums squared channel differences: 3 squared plus 4 squared gives 9 + 16,
			// and blue adds nothing.
			Assert.Equal(9 + 16, PixelError("PixelErrorRGB", Color.FromArgb(10, 20, 30), Color.FromArgb(13, 24, 30)));
			// hues 15 and 345 are 30 degrees apart round the circle, not 330
			Color h15 = Color.FromArgb(250, 70, 10);
			Color h345 = Color.FromArgb(250, 10, 70);
			// The hue distance of 30 is cubed: 30 * 30 * 30 = 27000.
			Assert.Equal(27000, PixelError("PixelErrorHue", h15, h345));
			Assert.InRange(PixelError("PixelErrorHSB", h15, h345), 400, 480);
			// saturation and brightness are scaled by 180 before the cube
			Assert.Equal(5832000, PixelError("PixelErrorSat", Color.Red, Color.Gray));
			// Red has saturation 1 and grey 0, white has brightness 1 and black 0; a difference of
			// 1 scaled to 180 and cubed gives 5832000 in both cases.
			Assert.Equal(5832000, PixelError("PixelErrorBright", Color.White, Color.Black));
		}

		[Fact]
		public void SaturationMethodScoresAndMovesPatches()
		{
			Epitome ep = this.Generate("dSat^3", true);
			string initial = null;
			foreach (string m in this.messages)
				if (m.StartsWith("Initial score = "))
					initial = m.Substring(16).Trim();
			double sum = 0;
			foreach (Patch p in ep.Patches)
				sum += p.CurScore;
			Assert.True(double.Parse(initial) > 0, "initial score " + initial);
			// A final total below the initial one shows at least one patch was moved to a better
			// place.
			Assert.True(sum < double.Parse(initial), "no patch was moved");
		}

		[Fact]
		public void PatchesWrapAroundTheEpitomeEdges()
		{
			Bitmap source = FormDriver.Picture(60, 40);
			Patch edge = new Patch(source, 57, 37, 6, 6);
			// A patch that runs past the picture's edge takes pixels from the opposite side: (57 +
			// 4, 37 + 4) wraps to (1, 1) in a 60 x 40 picture.
			Assert.Equal(source.GetPixel(1, 1), edge.PixelData.GetPixel(4, 4));

			Epitome ep = this.Generate("RGB", true);
			int entries = 0;
			bool wrapped = false;
			for (int n = 0; n < ep.Patches.Count; n++)
			{
				Patch p = (Patch) ep.Patches[n];
				wrapped |= p.DestinationX + p.Width > 15 || p.DestinationY + p.Height > 10;
				for (int i = 0; i < p.Width; i++)
					for (int j = 0; j < p.Height; j++)
						Assert.True(ep.EpitomePatchMap[(p.DestinationX + i) % 15, (p.DestinationY + j) % 10].Contains(n));
				entries += p.Width * p.Height;
			}
			Assert.True(wrapped);
			foreach (ArrayList cell in ep.EpitomePatchMap)
				entries -= cell.Count;
			// The map holds exactly as many entries as the patches have pixels, so no cell is
			// listed twice or in a cell that no patch covers.
			Assert.Equal(0, entries);

			// the epitome's corner pixel is the mean of the wrapped patch pixels that cover it
			int red = 0;
			foreach (int n in ep.EpitomePatchMap[0, 0])
			{
				Patch p = (Patch) ep.Patches[n];
				// The pixel of a patch that lands on epitome x 0 lies (15 - DestinationX) % 15
				// columns in, e.g. 3 for a patch placed at x 12.
				red += p.PixelData.GetPixel((15 - p.DestinationX) % 15, (10 - p.DestinationY) % 10).R;
			}
			Assert.Equal(red / ep.EpitomePatchMap[0, 0].Count, ep.EpitomeBitmap.GetPixel(0, 0).R);

			// each mapped pixel comes from the wrapped place of a patch that covers it
			Bitmap mapped = ep.MapToImage();
			for (int c = 0; c < 60; c++)
				for (int r = 0; r < 40; r++)
				{
					ArrayList colours = new ArrayList();
					foreach (int n in ep.SourcePatchMap[c, r])
					{
						Patch p = (Patch) ep.Patches[n];
						colours.Add(ep.EpitomeBitmap.GetPixel((p.DestinationX + c - p.OriginX) % 15, (p.DestinationY + r - p.OriginY) % 10));
					}
					Assert.True(colours.Contains(mapped.GetPixel(c, r)));
				}
		}

		[Fact]
		public void DensityMapPutsCountsIntoBands()
		{
			Epitome ep = new Epitome(FormDriver.Picture(20, 20), 10, 10, 4, true, 1, 1, "RGB", 10, 10);
			ep.OnEpitomeString += new Epitome.EpitomeStringEvent(this.Message);
			Bitmap same = ep.GetPatchDensityMap();
			// With all counts zero the map pixel is fully transparent, ARGB 0.
			Assert.Equal(0, same.GetPixel(5, 5).ToArgb());
			Assert.Equal("Patch Density Range: 0,0\n", this.messages[0]);

			int[] counts = new int[] { 1, 4, 10 };
			for (int k = 0; k < counts.Length; k++)
				for (int n = 0; n < counts[k]; n++)
					ep.EpitomePatchMap[k + 1, 0].Add(n);
			Bitmap map = ep.GetPatchDensityMap();
			Assert.Equal("Patch Density Range: 0,10\n", this.messages[1]);
			Assert.Equal(Color.FromArgb(0, 0, 0), map.GetPixel(0, 0)); // 0 falls in no band
			Assert.Equal(Color.FromArgb(160, 160, 160), map.GetPixel(1, 0)); // 25 lies in (16,32]
			Assert.Equal(Color.FromArgb(224, 224, 224), map.GetPixel(2, 0)); // 102 lies in (64,128]
			Assert.Equal(Color.FromArgb(255, 255, 255), map.GetPixel(3, 0)); // 255 lies in (128,255]
		}
	}
}
