/*
 * Exercises the main window's jobs end to end through FormDriver. Each test opens a fresh window
 * and loads a generated 60 x 40 picture through the real file dialog. It then generates a 15 x 10
 * epitome from 6-pixel patches, presses buttons, switches show modes or raises mouse clicks.
 * Finally it checks the labels, the log text box and the bitmaps that the picture boxes hold.
 * Controls and the document object are read from the form's private fields by name. Message boxes
 * are closed by the driver, and their returned captions tell a test whether an error box appeared.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Xunit;

namespace epitome.Tests
{
	// One test a job, through the main window as Main starts it.
	public class EpitomeFormTests
	{
		[Fact]
		public void StartShowsDefaultsAndAVisibleMethodRow()
		{
			using (FormDriver d = new FormDriver())
			{
				// Before any picture is loaded, the width starts at 256 and the patch size at 12,
				// and Generate stays disabled because there is nothing to generate from.
				Assert.Equal(256m, ((NumericUpDown) d.Get("EpitomeWidthEntry")).Value);
				Assert.Equal(12m, ((NumericUpDown) d.Get("PatchSizeEntry")).Value);
				Assert.True(((CheckBox) d.Get("FixedSizeCheckBox")).Checked);
				Assert.False(d.Control("GenerateEpitome").Enabled);
				ListBox methods = (ListBox) d.Get("PixelErrorMethodEntry");
				Assert.Equal(new object[] { "RGB", "HSB", "dHue^3", "dSat^3", "dBright^3" }, new ArrayList(methods.Items).ToArray());
				Assert.Equal("RGB", methods.SelectedItem);
				// Guards the list box's layout: if its client area were shorter than one item, no
				// method row would be visible to pick.
				Assert.True(methods.ClientSize.Height >= methods.ItemHeight, "no whole row of the method list is visible");
			}
		}

		[Fact]
		public void LoadImageShowsItAndSuggestsAQuarterScaledToFit256()
		{
			using (FormDriver d = new FormDriver())
			{
				string path = d.SavePicture("small.png", 60, 40);
				d.ClickAnswering("LoadImage", path);
				Assert.Equal(path, d.Text("InputImagePathLabel"));
				Assert.Equal("Image Size: 60 x 40", d.Text("InputImageStatsLabel"));
				// Same, not Equal: the input box must hold the document's own bitmap, which later
				// tests rely on when they check that an outline or mapping replaced it and Revert
				// restored it.
				Assert.Same(d.Doc.InputImageBitmap, d.Image("InputImage"));
				// The suggestion is a quarter of the picture: 60 x 40 gives 15 x 10, which later
				// Generate calls use unchanged.
				Assert.Equal(15m, ((NumericUpDown) d.Get("EpitomeWidthEntry")).Value);
				Assert.Equal(10m, ((NumericUpDown) d.Get("EpitomeHeightEntry")).Value);
				Assert.True(d.Control("GenerateEpitome").Enabled);

				// A quarter of 1200 x 400 is 300 x 100; it is scaled to fit 256 keeping the ratio,
				// so 100 * 256 / 300 = 85.3 and the height lands on 85.
				d.ClickAnswering("LoadImage", d.SavePicture("wide.png", 1200, 400));
				Assert.Equal(256m, ((NumericUpDown) d.Get("EpitomeWidthEntry")).Value);
				Assert.Equal(85m, ((NumericUpDown) d.Get("EpitomeHeightEntry")).Value);

				// a quarter below the entries' minimum of 10 is raised to it
				d.ClickAnswering("LoadImage", d.SavePicture("tiny.png", 30, 20));
				Assert.Equal(10m, ((NumericUpDown) d.Get("EpitomeWidthEntry")).Value);
				Assert.Equal(10m, ((NumericUpDown) d.Get("EpitomeHeightEntry")).Value);
			}
		}

		[Fact]
		public void SaveImageWritesTheFormatOfTheExtensionElsePng()
		{
			using (FormDriver d = new FormDriver())
			{
				d.ClickAnswering("LoadImage", d.SavePicture("input.png", 60, 40));
				string bmp = Path.Combine(d.Folder, "copy.bmp");
				// ClickAnswering returns the captions of the message boxes it closed, so the
				// absence of "Unknown Format" shows the .bmp extension was recognised.
				Assert.DoesNotContain("Unknown Format", d.ClickAnswering("SaveImage", bmp));
				using (Image saved = Image.FromFile(bmp))
					Assert.Equal(System.Drawing.Imaging.ImageFormat.Bmp.Guid, saved.RawFormat.Guid);

				string odd = Path.Combine(d.Folder, "copy.odd");
				// An extension with no known format still writes the file, as PNG, after showing
				// the "Unknown Format" box.
				Assert.Contains("Unknown Format", d.ClickAnswering("SaveImage", odd));
				using (Image saved = Image.FromFile(odd))
					Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, saved.RawFormat.Guid);
			}
		}

		[Fact]
		public void GenerateReportsEachPassAndShowsTheEpitomeWithTheChosenMethod()
		{
			using (FormDriver d = new FormDriver())
			{
				// Generate loads the 60 x 40 picture and runs three passes with 6-pixel patches;
				// the epitome size is left at the suggested 15 x 10, which the stats label below
				// repeats.
				d.Generate("HSB");
				Epitome ep = d.Doc.EpitomeData;
				string log = d.Text("DebugTextBox");
				Assert.Contains("Total Patches: " + ep.Patches.Count, log);
				Assert.Contains("Initial score = ", log);
				Assert.Contains("Pass 0: ", log);
				// The log must end on this line, so nothing is written after generation reports it
				// is done.
				Assert.EndsWith("Generated Epitome\n", log);
				Assert.Same(ep.EpitomeBitmap, d.Image("EpitomeImage"));
				Assert.NotNull(d.Image("DebugPictureBox"));
				Assert.StartsWith("Epitome Size: 15 x 10 Patches[6,6]: " + ep.Patches.Count + " Error[HSB]: ", d.Text("EpitomeImageStatsLabel"));
				foreach (string b in new string[] { "SaveEpitome", "MapToImage", "ShowEpitomeSequence", "ShowPatchDensityMap", "GenerateEpitome" })
					Assert.True(d.Control(b).Enabled, b);
				// Stop is only enabled while a generation runs, so it must be off once the final
				// line is logged.
				Assert.False(d.Control("StopButton").Enabled);

				// the pass total is the sum of the patches' scores
				double sum = 0;
				foreach (Patch p in ep.Patches)
					sum += p.CurScore;
				Assert.EndsWith("Error[HSB]: " + sum, ep.StatString);
				// Takes the number after the last " score = " in the log, up to the next space,
				// which must equal the sum of the patches' final scores.
				string last = log.Substring(log.LastIndexOf(" score = ") + 9);
				Assert.Equal(sum, double.Parse(last.Substring(0, last.IndexOf(' '))));
			}
		}

		[Fact]
		public void StopEndsALongGenerationAfterTheCurrentPass()
		{
			using (FormDriver d = new FormDriver())
			{
				// A thousand passes keep generation running long enough for Stop to be pressed
				// while the window still handles messages.
				d.StartGeneration(1000, "RGB");
				Assert.True(d.Control("StopButton").Enabled);
				d.Click("StopButton");
				d.WaitFor("Generated Epitome\n");
				string log = d.Text("DebugTextBox");
				Assert.Contains("Pass 0: ", log);
				// Stop ends generation once the current pass is over, so only pass 0 is logged
				// before "Generated Epitome".
				Assert.DoesNotContain("Pass 1: ", log);
				Assert.True(d.Control("SaveEpitome").Enabled);
				Assert.False(d.Control("StopButton").Enabled);
			}
		}

		[Fact]
		public void PatchesShowsTheQuiltOfPatches()
		{
			using (FormDriver d = new FormDriver())
			{
				d.Generate("RGB");
				d.Click("ShowPatches");
				Bitmap shown = d.Image("DebugPictureBox");
				Patch first = (Patch) d.Doc.EpitomeData.Patches[0];
				Patch second = (Patch) d.Doc.EpitomeData.Patches[1];
				// With 6-pixel patches the quilt places the second patch at x 7, one column past
				// the first patch's six.
				Assert.Equal(first.PixelData.GetPixel(5, 5), shown.GetPixel(5, 5));
				Assert.Equal(second.PixelData.GetPixel(0, 0), shown.GetPixel(7, 0));
			}
		}

		[Fact]
		public void LatestEpitomeShowsTheLatestBitmapScaled()
		{
			using (FormDriver d = new FormDriver())
			{
				d.Generate("RGB");
				d.Click("ShowLatestEpitome");
				Bitmap shown = d.Image("DebugPictureBox");
				PictureBox box = (PictureBox) d.Get("DebugPictureBox");
				// The latest bitmap is enlarged by a whole factor, the largest that fits both
				// sides of the box, so pixel (14, 9) lands at (14 * scale, 9 * scale).
				int scale = Math.Min(box.Width / 15, box.Height / 10);
				Assert.Equal(new Size(15 * scale, 10 * scale), shown.Size);
				Assert.Equal(d.Doc.EpitomeData.LatestBitmap.GetPixel(14, 9), shown.GetPixel(14 * scale, 9 * scale));
			}
		}

		[Fact]
		public void EpitomeSequenceShowsTheSnapshotsSideBySide()
		{
			using (FormDriver d = new FormDriver())
			{
				d.Generate("RGB");
				d.Click("ShowEpitomeSequence");
				Bitmap shown = d.Image("DebugPictureBox");
				ArrayList sequence = d.Doc.EpitomeData.EpitomeSequence;
				// At least two snapshots are needed to check the side-by-side layout.
				Assert.True(sequence.Count > 1);
				Assert.Equal(((Bitmap) sequence[0]).GetPixel(3, 4), shown.GetPixel(3, 4));
				// Snapshots are 15 wide and placed with a one-column gap, so the second starts at
				// x 16.
				Assert.Equal(((Bitmap) sequence[1]).GetPixel(3, 4), shown.GetPixel(16 + 3, 4));
			}
		}

		[Fact]
		public void PatchDensityMapShowsGreyBandsAndTheRange()
		{
			using (FormDriver d = new FormDriver())
			{
				d.Generate("RGB");
				d.Click("ShowPatchDensityMap");
				Bitmap shown = d.Image("DebugPictureBox");
				Color c = shown.GetPixel(shown.Width - 1, shown.Height - 1);
				// Density is shown as opaque grey, so its three channels must be equal.
				Assert.True(c.R == c.G && c.G == c.B && c.A == 255, c.ToString());
				Assert.Contains("Patch Density Range: ", d.Text("DebugTextBox"));
			}
		}

		[Fact]
		public void ShowModesChangeTheEpitomePicture()
		{
			using (FormDriver d = new FormDriver())
			{
				d.Generate("RGB");
				Bitmap ep = d.Doc.EpitomeData.EpitomeBitmap;
				PictureBox box = (PictureBox) d.Get("EpitomeImage");

				((RadioButton) d.Get("EpitomeShowTiled")).Checked = true;
				// Tiled mode fills the whole box with copies of the epitome, so the tile in column
				// 2, row 1 puts pixel (3, 2) at (15 * 2 + 3, 10 + 2).
				Assert.Equal(box.Size, d.Image("EpitomeImage").Size);
				Assert.Equal(ep.GetPixel(3, 2), d.Image("EpitomeImage").GetPixel(15 * 2 + 3, 10 + 2));

				((RadioButton) d.Get("EpitomeShowScaled")).Checked = true;
				int scale = Math.Min(box.Width / 15, box.Height / 10);
				Assert.Equal(new Size(15 * scale, 10 * scale), d.Image("EpitomeImage").Size);
				// In scaled mode each epitome pixel becomes a scale x scale block; adding 1 reads
				// inside the block rather than on its corner.
				Assert.Equal(ep.GetPixel(3, 2), d.Image("EpitomeImage").GetPixel(3 * scale + 1, 2 * scale + 1));

				((RadioButton) d.Get("EpitomeShowNormal")).Checked = true;
				Assert.Same(ep, d.Image("EpitomeImage"));
			}
		}

		[Fact]
		public void MapToImageReplacesTheInputAndRevertBringsItBack()
		{
			using (FormDriver d = new FormDriver())
			{
				d.Generate("RGB");
				d.Click("MapToImage");
				Bitmap mapped = d.Image("InputImage");
				// Mapping shows a new bitmap rebuilt from the epitome at the source size, so the
				// document's own input bitmap is kept for Revert.
				Assert.NotSame(d.Doc.InputImageBitmap, mapped);
				Assert.Equal(new Size(60, 40), mapped.Size);
				Assert.True(d.Control("RevertImage").Enabled);
				d.Click("RevertImage");
				Assert.Same(d.Doc.InputImageBitmap, d.Image("InputImage"));
				Assert.False(d.Control("RevertImage").Enabled);
			}
		}

		[Fact]
		public void SaveEpitomeAndLoadItIntoAFreshWindow()
		{
			string file;
			string stats;
			using (FormDriver d = new FormDriver())
			{
				// dBright^3 is chosen so that the reload can be seen to restore a method other
				// than the default RGB.
				d.Generate("dBright^3");
				stats = d.Text("EpitomeImageStatsLabel");
				// The file lives in the temp folder, not in the driver's folder that Dispose
				// deletes, because it must outlive the first window; the finally below removes it.
				file = Path.Combine(Path.GetTempPath(), "epitome-" + Guid.NewGuid().ToString("N") + ".epi");
				Assert.DoesNotContain("Error Saving Epitome", d.ClickAnswering("SaveEpitome", file));
				Assert.Equal(file, d.Text("EpitomeFilePathLabel"));
			}
			try
			{
				using (FormDriver d = new FormDriver())
				{
					Assert.DoesNotContain("Error Loading Epitome", d.ClickAnswering("LoadEpitome", file));
					Epitome ep = d.Doc.EpitomeData;
					Assert.Equal(stats, d.Text("EpitomeImageStatsLabel"));
					// The input picture's size comes back with the epitome, although no picture
					// was loaded into the second window.
					Assert.Equal("Image Size: 60 x 40", d.Text("InputImageStatsLabel"));
					Assert.Same(ep.EpitomeBitmap, d.Image("EpitomeImage"));
					// Loading sets the width, patch size and method entries from the file rather
					// than leaving the defaults of 256 and 12.
					Assert.Equal(15m, ((NumericUpDown) d.Get("EpitomeWidthEntry")).Value);
					Assert.Equal(6m, ((NumericUpDown) d.Get("PatchSizeEntry")).Value);
					Assert.Equal("dBright^3", ((ListBox) d.Get("PixelErrorMethodEntry")).SelectedItem);
					// Show Epitome Sequence stays disabled after a load.
					Assert.False(d.Control("ShowEpitomeSequence").Enabled);
					d.Click("ShowPatches");
					Patch first = (Patch) ep.Patches[0];
					Assert.Equal(first.PixelData.GetPixel(2, 2), d.Image("DebugPictureBox").GetPixel(2, 2));
					d.Click("ShowPatchDensityMap");
					Assert.Contains("Patch Density Range: ", d.Text("DebugTextBox"));

					// A PNG renamed to .epi is refused with the error box rather than loaded.
					Assert.Contains("Error Loading Epitome", d.ClickAnswering("LoadEpitome", d.SavePicture("not.epi", 10, 10)));

					// a file that names a type outside the document is refused, not built
					string foreign = Path.Combine(d.Folder, "foreign.epi");
					using (FileStream f = File.Create(foreign))
						new BinaryFormatter().Serialize(f, new Hashtable());
					Assert.Contains("Error Loading Epitome", d.ClickAnswering("LoadEpitome", foreign));
				}
			}
			finally
			{
				// Runs even when an assertion fails, so no saved epitome is left in the temp
				// folder.
				File.Delete(file);
			}
		}

		[Fact]
		public void ClickOnTheEpitomeOutlinesItsSourcePatches()
		{
			using (FormDriver d = new FormDriver())
			{
				d.Generate("RGB");
				Epitome ep = d.Doc.EpitomeData;
				// Clicking epitome pixel (7, 4) outlines every source patch listed for that cell
				// in the patch map.
				d.MouseDown("EpitomeImage", 7, 4);
				Bitmap shown = d.Image("InputImage");
				Assert.NotSame(d.Doc.InputImageBitmap, shown);
				Assert.NotEmpty(ep.EpitomePatchMap[7, 4]);
				foreach (int n in ep.EpitomePatchMap[7, 4])
				{
					Patch p = (Patch) ep.Patches[n];
					// Each outline is drawn in LimeGreen on a copy of the input picture, and both
					// the first and the last pixel of every patch's rectangle are checked.
					Assert.Equal(Color.LimeGreen.ToArgb(), shown.GetPixel(p.OriginX, p.OriginY).ToArgb());
					Assert.Equal(Color.LimeGreen.ToArgb(), shown.GetPixel(p.OriginX + p.Width - 1, p.OriginY + p.Height - 1).ToArgb());
				}
				Assert.True(d.Control("RevertImage").Enabled);
			}
		}

		[Fact]
		public void ClickOnTheInputOutlinesEpitomePlacesAndRevertClearsThem()
		{
			using (FormDriver d = new FormDriver())
			{
				d.Generate("RGB");
				Epitome ep = d.Doc.EpitomeData;
				d.MouseDown("InputImage", 30, 20);
				Bitmap shown = d.Image("EpitomeImage");
				Assert.NotSame(ep.EpitomeBitmap, shown);
				foreach (int n in ep.SourcePatchMap[30, 20])
				{
					Patch p = (Patch) ep.Patches[n];
					Assert.Equal(Color.LimeGreen.ToArgb(), shown.GetPixel(p.DestinationX, p.DestinationY).ToArgb());
					// Outlines in the epitome wrap like the patches do, so the far corner is taken
					// modulo 15 and 10.
					Assert.Equal(Color.LimeGreen.ToArgb(), shown.GetPixel((p.DestinationX + p.Width - 1) % 15, (p.DestinationY + p.Height - 1) % 10).ToArgb());
				}

				d.Click("RevertEpitome");
				Assert.Same(ep.EpitomeBitmap, d.Image("EpitomeImage"));

				// the epitome belongs to the old picture: a click on a new, larger one outlines nothing
				d.ClickAnswering("LoadImage", d.SavePicture("larger.png", 120, 80));
				d.MouseDown("InputImage", 100, 70);
				Assert.Same(ep.EpitomeBitmap, d.Image("EpitomeImage"));
			}
		}
	}
}
