using System;
using System.Drawing;
using System.Collections;
using System.Runtime.Serialization; // IDeserializationCallback
using System.Runtime.CompilerServices; // MethodImpl
using System.Threading; // for sleeping during generation
using System.Windows.Forms; // for error dialog

namespace epitome
{
	// Class which implements an epitome
	[Serializable()]
	public class Epitome : IDeserializationCallback
	{
		#region class instance data
		public Bitmap EpitomeBitmap;
		public Bitmap LatestBitmap;
		public bool LatestBitmapOk;
		[NonSerialized()]
		public Bitmap PatchQuilt;
		[NonSerialized()]
		public bool PatchesOk;
		public ArrayList Patches; // Patch
		public int NumPatches;
		public ArrayList[,] EpitomePatchMap;
		public ArrayList[,] SourcePatchMap;
		[NonSerialized()]
		public ArrayList EpitomeSequence; // Bitmap
		public string StatString;

		[NonSerialized()]
		private Random R; // random number generator
		[NonSerialized()]
		private bool StopRequested; // flag for stopping the generation
		private Bitmap Source; // the source image from which this epitome is extracted
		private int Width; // epitome width and height
		private int Height;
		private int PatchSizeMin; // the range for the size of patches that compose this epitome
		private int PatchSizeMax; // if min==max, then all the patches will be the same size
		private int MaxIterations; // max number of times to tweak patches to find minimum overall error
		private int RandomIterationModulus;
		private int QuiltWidth; // size of quilt displaying individual patches
		private int QuiltHeight;
		private string PixelErrorMethod; // name of method used to calculate pixel error
		#endregion

		#region patch density color map definitions
		[NonSerialized()]
		private static Color[] DensityColorMap = new Color[]
									{
									Color.FromArgb(0,0,0),
									Color.FromArgb(32,32,32),
									Color.FromArgb(64,64,64),
									Color.FromArgb(96,96,96),
									Color.FromArgb(128,128,128),
									Color.FromArgb(160,160,160),
									Color.FromArgb(192,192,192),
									Color.FromArgb(224,224,224),
									Color.FromArgb(255,255,255),
									};

		[NonSerialized()]
		private static int[] DensityLevels = new int[] { 0, 2, 4, 8, 16, 32, 64, 128, 255 };
		#endregion

		#region pixel error user-defined delegate definitions
		private static int MapAdd = 0;
		private static int MapRemove = 1;
		private static int MaxSequenceBitmaps = 40;

		// an array describing the collection of possible PixelError methods -- if you add one, change it here only
		private static PixelErrorDelegateStruct[] PixelErrorDelegates = new PixelErrorDelegateStruct[] {	new PixelErrorDelegateStruct("RGB",new PixelError(PixelErrorRGB)),
																											new PixelErrorDelegateStruct("HSB",new PixelError(PixelErrorHSB)),
																											new PixelErrorDelegateStruct("dHue^3",new PixelError(PixelErrorHue)),
																											new PixelErrorDelegateStruct("dSat^3",new PixelError(PixelErrorSat)),
																											new PixelErrorDelegateStruct("dBright^3",new PixelError(PixelErrorBright)),
																										  };

		private delegate int PixelError(Color p1,Color p2); // pixel error function
		[NonSerialized()]
		private PixelError PixelErrorDelegate;

		// class that contains a name and a function to be used as a PixelError calculation
		private class PixelErrorDelegateStruct
		{
			private string name;
			private PixelError func;

			// return the name of the PixelError function delegate
			public string Name {get{return name;}}

			// return the PixelError function
			public PixelError Func {get{return func;}}

			// constructor, must supply name and the function
			public PixelErrorDelegateStruct(string s, PixelError f) {name = s; func = f;}
		}
		#endregion

		#region event definitions (view side) ========================================================
		[NonSerialized()]
		private EpitomeStringEvent stringEvent; // text message event handler
		[NonSerialized()]
		private EpitomeBitmapEvent bitmapEvent; // generated image event handler
		[NonSerialized()]
		private EpitomeDoneEvent doneEvent; // generation complete event handler

		public class EpitomeStringArgs : EventArgs // args for EpitomeStringEvent
		{
			public string status; // status string
			public EpitomeStringArgs(string s){status = s;}
		}

		public class EpitomeBitmapArgs : EventArgs // args for EpitomeBitmapEvent
		{
			public Bitmap bitmap; // new generated bitmap
			public EpitomeBitmapArgs(Bitmap b){bitmap = b;}
		}

		// various custom event handlers
		public delegate void EpitomeStringEvent(object o, EpitomeStringArgs e);
		public delegate void EpitomeBitmapEvent(object o, EpitomeBitmapArgs e);
		public delegate void EpitomeDoneEvent(object o, EventArgs e);

		// control the registration and deregistering of the client as the observer
		public event EpitomeStringEvent OnEpitomeString{[MethodImpl(MethodImplOptions.Synchronized)] add{stringEvent+=value;} [MethodImpl(MethodImplOptions.Synchronized)] remove{stringEvent-=value;}}
		public event EpitomeBitmapEvent OnEpitomeBitmap{[MethodImpl(MethodImplOptions.Synchronized)] add{bitmapEvent+=value;} [MethodImpl(MethodImplOptions.Synchronized)] remove{bitmapEvent-=value;}}
		public event EpitomeDoneEvent OnEpitomeDone{[MethodImpl(MethodImplOptions.Synchronized)] add{doneEvent+=value;} [MethodImpl(MethodImplOptions.Synchronized)] remove{doneEvent-=value;}}
		#endregion

		#region accessors
		public int EpitomeWidth{get {return Width;}}
		public int EpitomeHeight{get {return Height;}}
		public int[] PatchSizes {get {int[] ret = new int[2]; ret[0]=PatchSizeMin;ret[1]=PatchSizeMax;return ret;}}
		public string ErrorMethod {get {return PixelErrorMethod;}}
		#endregion

		#region methods
		// constructor
		public Epitome(Bitmap source, int width, int height, int patchsizemax, bool fixedsize, int maxiterations, int randomiterationmodulus, string errormethod, int quiltwidth, int quiltheight)
		{
			Source = source;
			Width = width;
			Height = height;
			EpitomePatchMap = new ArrayList[Width,Height];
			for (int i=0; i<Width; i++)
				for (int j=0; j<Height; j++)
					EpitomePatchMap[i,j]=new ArrayList();
			SourcePatchMap = new ArrayList[Source.Width,Source.Height];
			for (int i=0; i<Source.Width; i++)
				for (int j=0; j<Source.Height; j++)
					SourcePatchMap[i,j]=new ArrayList();
			PatchSizeMax = patchsizemax;
			if (fixedsize)
				PatchSizeMin = PatchSizeMax;
			else PatchSizeMin = 4;
			MaxIterations = maxiterations;
			RandomIterationModulus = randomiterationmodulus;
			QuiltWidth = quiltwidth;
			QuiltHeight = quiltheight;
			PixelErrorMethod = errormethod;
			SetPixelErrorDelegate(); // set the function delegate
			LatestBitmapOk=false;
			PatchesOk=false;
			StopRequested=false;
			EpitomeSequence = new ArrayList();
			StatString = "Epitome Not Generated";
		}

		// return an array of PixelError function names
		static public string[] PixelErrorDelegateLabels
		{
			get
			{
				string[] ret = new string[PixelErrorDelegates.Length];
				for (int i=0; i<PixelErrorDelegates.Length; i++)
					ret[i] = PixelErrorDelegates[i].Name;
				return ret;
			}
		}

		// Set the PixelError delegate
		private void SetPixelErrorDelegate()
		{
			bool Found=false;
			for (int i=0; i<PixelErrorDelegates.Length; i++)
				if (PixelErrorDelegates[i].Name == PixelErrorMethod)
				{
					PixelErrorDelegate = PixelErrorDelegates[i].Func;
					Found=true;
				}
			if (Found==false)
			{
				MessageBox.Show ("Unknown pixel error method: "+PixelErrorMethod+"; using "+PixelErrorDelegates[0].Name,"Unknown Pixel Error Method",System.Windows.Forms.MessageBoxButtons.OK);
				this.PixelErrorMethod = PixelErrorDelegates[0].Name;
				this.SetPixelErrorDelegate();
			}
		}

		// generate epitome
		public void GenerateEpitome()
		{
			// control variables
			int p;
			int PixelMoves;
			int CurPixelMoves;
			double baseLineError=0, error=0, lasterror=0, perror;
			int BestPixelPatchCol, BestPixelPatchRow;
			int PixelPatchCol, PixelPatchRow;
			int PatchWidthWithBorder, PatchHeightWithBorder;
			int PatchHeightCenter, PatchWidthCenter;
			DateTime begin, end;

			// initialize generation control variables
			NumPatches = 0;
			Patches = new ArrayList();
			R = new Random();

			// create all patches, return the number of trials (will be larger, since we are rejecting patches from certain areas to ensure patch diversity)
			int trials = GeneratePatches(Source);			
			RaiseStringEvent("Total Patches: "+NumPatches+" Trials: "+trials+"\n");

			// distribute patches randomly to map
			EpitomeBitmap = new Bitmap(Width, Height);
			InitializeBitmap(Source);
			RaiseBitmapEvent(EpitomeBitmap);
			for (p=0; p<Patches.Count; p++)
			{
				((Patch)(Patches[p])).DestinationX = R.Next(Width);
				((Patch)(Patches[p])).DestinationY = R.Next(Height);
				this.UpdateEpitomePatchMap(p,MapAdd);
				this.UpdateSourcePatchMap(p);
				((Patch)(Patches[p])).CurScore = PatchScore(p);
				baseLineError += ((Patch)(Patches[p])).CurScore;
			}
			RaiseStringEvent("Initial score = "+baseLineError+"\n");

			// For tweaking,examine surrounding pixels and choose new pixels which mminimize overall error
			error=0;
			lasterror=0;
			for (int iteration=0; iteration<MaxIterations; iteration++)
			{
				error = 0;
				RaiseStringEvent("Pass "+iteration+": ");
				begin = System.DateTime.Now;
				// for all the existing patches, try moving them around
				for (int i=0; i<Patches.Count; i++)
				{
					perror = ((Patch)(Patches[i])).CurScore;
					BestPixelPatchCol = 0;
					BestPixelPatchRow = 0;
					PixelPatchCol = 0;
					PixelPatchRow = 0;
					PixelMoves = 0;
					CurPixelMoves = 0;
					PatchWidthWithBorder = 0;
					PatchHeightWithBorder = 0;
					PatchWidthCenter = 0;
					PatchHeightCenter = 0;
					// A dot is reported about seven times per pass; Math.Max keeps the modulus at
					// least 1 when there are fewer than 7 patches.
					if (i%Math.Max(1,Patches.Count/7)==0)
						RaiseStringEvent(".");
					if (i%7==0) Thread.Sleep(0);
					// Every RandomIterationModulus-th pass (including pass 0) tries up to 100
					// random positions, capped at a tenth of the epitome area; other passes scan
					// the window around the current position.
					if (iteration % this.RandomIterationModulus==0)
						PixelMoves = Math.Min (100,this.Width*this.Height/10);
					else
					{
						PatchWidthCenter = ((Patch)(Patches[i])).Width;
						PatchHeightCenter = ((Patch)(Patches[i])).Height;
						PatchWidthWithBorder = PatchWidthCenter + 1;
						PatchHeightWithBorder = PatchHeightCenter + 1;
						// For a 6x6 patch the window is 7x7, so 49 candidate positions are scored.
						PixelMoves = PatchWidthWithBorder * PatchHeightWithBorder;
					}
					CurPixelMoves=0;
					while (CurPixelMoves<PixelMoves)
					{
						// choose random patch starting location
						if (iteration % this.RandomIterationModulus==0)
						{
							PixelPatchCol = R.Next(Width);
							PixelPatchRow = R.Next(Height);
						}
						// examine area centered around patch current position, with a one-pixel border
						else if (CurPixelMoves/PatchWidthWithBorder < PatchWidthWithBorder)
						{
							// The window is centred on the current destination: a 6-wide patch at
							// X=10 tries columns 7 to 13 before wrapping.
							PixelPatchCol = ((Patch)(Patches[i])).DestinationX-PatchWidthCenter/2+CurPixelMoves/PatchWidthWithBorder;
							PixelPatchRow = ((Patch)(Patches[i])).DestinationY-PatchHeightCenter/2+CurPixelMoves%PatchHeightWithBorder;
							// wrap around
							if (PixelPatchCol<0) PixelPatchCol+=Width;
							if (PixelPatchCol>=Width) PixelPatchCol-=Width;
							if (PixelPatchRow<0) PixelPatchRow+=Height;
							if (PixelPatchRow>=Height) PixelPatchRow-=Height;
						}
						else
						{	// if in doubt, pick at random
							PixelPatchCol = R.Next(Width);
							PixelPatchRow = R.Next(Height);
						}

						double candidateError = PatchScore(i,PixelPatchCol,PixelPatchRow);
						// update best patch location
						if (candidateError < perror)
						{
							BestPixelPatchCol = PixelPatchCol;
							BestPixelPatchRow = PixelPatchRow;
							perror = candidateError;
						}
						CurPixelMoves++;
					} // iterate through positions
					// if found a better position, move the patch; otherwise leave it alone
					if (perror < ((Patch)(Patches[i])).CurScore)
					{
						// The patch must be removed from the map at its old destination before its
						// coordinates change, or stale indices would remain in the old cells.
						this.UpdateEpitomePatchMap(i,MapRemove);
						((Patch)(Patches[i])).DestinationX=BestPixelPatchCol;
						((Patch)(Patches[i])).DestinationY=BestPixelPatchRow;
						this.UpdateEpitomePatchMap(i,MapAdd);
						((Patch)(Patches[i])).CurScore = perror;
					} // end if found a better pixel match
					// The pass total sums each patch's own score, which was computed against the
					// epitome as it was when that patch was scored, not a fresh total.
					error += ((Patch)(Patches[i])).CurScore;
				} // for each patch

				// The epitome is cleared after the last pass so only black pixels remain for
				// UpdateEpitome to overwrite; PatchScore is not called again after this point.
				if (iteration == MaxIterations-1 || this.StopRequested)
					this.EpitomeBitmap = new Bitmap(Width, Height);
				// saveFrequency is MaxIterations/40, so at most about 40 snapshots go into
				// EpitomeSequence.
				UpdateEpitome(iteration,(double)MaxIterations/(double)MaxSequenceBitmaps);
				end = System.DateTime.Now;
				RaiseBitmapEvent(EpitomeBitmap);
				TimeSpan took = end - begin;
				string tookString = took.Hours + "h" + took.Minutes + "m" + took.Seconds + "s";
				RaiseStringEvent(" score = "+error+" took " + tookString + "\n");
				// An exact repeat of the total ends the loop, by setting the counter past the
				// limit.
				if (error==lasterror)
					iteration = MaxIterations; // we got stuck, bad!
				else lasterror = error;
				if (StopRequested)
					iteration = MaxIterations; // early finish
			} // for each iteration

			// stat string
			StatString = "Patches["+PatchSizeMin+","+PatchSizeMax+"]: "+Patches.Count+" Error["+PixelErrorMethod+"]: "+error;

			// final display code
			RaiseDoneEvent();
		}

		// update the epitome image and memory sequence
		private void UpdateEpitome(int iteration, double saveFrequency)
		{
			float numPixels, sumR, sumG, sumB;

			// For each pixel in the Epitome ...
			for (int i=0; i<Width; i++)
			{
				for (int j=0; j<Height; j++)
				{
					// average the value of all overlapping patch regions for each Epitome pixel
					numPixels = EpitomePatchMap[i,j].Count;
					sumR=sumG=sumB = 0;
					for (int k=0; k<numPixels; k++)
					{
						int p = (int) this.EpitomePatchMap[i,j][k];
						// A destination to the right of or below the pixel means the patch wrapped
						// around the edge, so the offset gets one epitome size added: destination
						// 98 on a width of 100 reaches pixel 1 at offset 3.
						int XofPixel = i - ((Patch)(Patches[p])).DestinationX;
						int YofPixel = j - ((Patch)(Patches[p])).DestinationY;
						if (((Patch)(Patches[p])).DestinationX > i) XofPixel += Width;
						if (((Patch)(Patches[p])).DestinationY > j) YofPixel += Height;
						sumR += ((Patch)(Patches[p])).PixelData.GetPixel(XofPixel,YofPixel).R;
						sumG += ((Patch)(Patches[p])).PixelData.GetPixel(XofPixel,YofPixel).G;
						sumB += ((Patch)(Patches[p])).PixelData.GetPixel(XofPixel,YofPixel).B;
					}// end for each pixel in this Epitome location
					// Cells that no patch covers become black, which PatchScore then ignores.
					if (numPixels > 0)
						EpitomeBitmap.SetPixel(i,j,Color.FromArgb((int)(sumR/numPixels),(int)(sumG/numPixels),(int)(sumB/numPixels)));
					else EpitomeBitmap.SetPixel(i,j,Color.FromArgb(0,0,0));
				} // end for each element
			} // end for each element

			// add new bitmap only when the desired amount of time has passed
			if (iteration >= saveFrequency*EpitomeSequence.Count)
				EpitomeSequence.Add(new Bitmap(EpitomeBitmap));
		}

		// return the score for overlayig a patch at its currently assigned location
		private double PatchScore(int p)
		{
			return PatchScore(p,((Patch)(Patches[p])).DestinationX,((Patch)(Patches[p])).DestinationY);
		}

		// calculate the Pixel Error for a specified patch, Patches[p], placed at a given EpitomeBitmap pixel
		// location
		// note that we should only evaluate placements where the new pixel has an assigned color value
		private double PatchScore(int p, int X, int Y)
		{
			double ret=0;
			int PixelCol, PixelRow;
			int PatchWidth = ((Patch)(Patches[p])).Width;
			int PatchHeight = ((Patch)(Patches[p])).Height;
			Bitmap PatchData = ((Patch)(Patches[p])).PixelData;

			for (PixelCol=0; PixelCol<PatchWidth; PixelCol++)
			{
				for (PixelRow=0; PixelRow<PatchHeight; PixelRow++)
				{
					// Black epitome pixels are skipped, so a placement over pure black costs
					// nothing; a true black pixel in the picture is treated the same as an empty
					// one.
					if (EpitomeBitmap.GetPixel((X+PixelCol)%(Width),
											  (Y+PixelRow)%(Height)).ToArgb() != Color.Black.ToArgb())
					{
						ret += PixelErrorDelegate(PatchData.GetPixel(PixelCol,PixelRow),
												  EpitomeBitmap.GetPixel((X+PixelCol)%(Width),
																		(Y+PixelRow)%(Height)));
					}
				}
			}
			return ret;
		}

		// calculate Pixel Error function
		private static int PixelErrorRGB(Color p1, Color p2)
		{
			return ((p1.R-p2.R)*(p1.R-p2.R) + (p1.G-p2.G)*(p1.G-p2.G) + (p1.B-p2.B)*(p1.B-p2.B));
		}
		private static int PixelErrorHSB(Color p1, Color p2)
		{
			double p1hue = p1.GetHue();
			double p2hue = p2.GetHue();
			double p1sat = p1.GetSaturation();
			double p2sat = p2.GetSaturation();
			double p1bright = p1.GetBrightness();
			double p2bright = p2.GetBrightness();

			double temp;

			// The hues are ordered so that d is non-negative and e is the distance the other way
			// round the 360 degree circle.
			if (p1hue > p2hue)
			{
				temp = p1hue;
				p1hue= p2hue;
				p2hue = temp;
			}

			double a,b,c,d,e; // given that p1hue<=p2hue
			
			d = p2hue - p1hue;
			e = p1hue + (360-p2hue);
			a = Math.Min(d,e);
			b = 180 * Math.Abs(p1sat - p2sat);
			c = 180 * Math.Abs(p1bright - p2bright);
			// The hue term is scaled by the mean saturation times the mean brightness, so hue
			// matters little for grey or dark pixels.
			return (int)(a*a*((p1sat+p2sat)*(p1bright+p2bright)/4) + c*c + b*b);
		}

		private static int PixelErrorHue(Color p1, Color p2)
		{
			double a,d,e; // given that p1hue<=p2hue
			double p1hue = p1.GetHue();
			double p2hue = p2.GetHue();
			double temp;
			if (p1hue > p2hue)
			{
				temp = p1hue;
				p1hue = p2hue;
				p2hue = temp;
			}
			d = p2hue - p1hue;
			e = p1hue + (360-p2hue);
			a = Math.Min(d,e);
			return (int)Math.Pow(a,3);
		}

		private static int PixelErrorSat(Color p1, Color p2)
		{
			return (int)Math.Pow(180*Math.Abs(p1.GetSaturation() - p2.GetSaturation()),3);
		}

		private static int PixelErrorBright(Color p1, Color p2)
		{
			return (int)Math.Pow(180*Math.Abs(p1.GetBrightness() - p2.GetBrightness()),3);
		}

		// generate Patches from the Source image
		private int GeneratePatches(Bitmap Source)
		{
			// keep track of what pixels are available for (future) inclusion in patches
			Bitmap Available = new Bitmap(Source.Width,Source.Height);
			Color NotIncluded = Color.FromArgb(0,0,0);
			Color Included = Color.FromArgb(255,255,255);

			// paint all Source pixels as not included
			int row,col,randomPatchSize;
			for (col=0; col<Source.Width; col++)
				for (row=0; row<Source.Height; row++)
					Available.SetPixel(col,row,NotIncluded);

			// generate Patches only until no more can be generated
			int pixelsLeft = Source.Width*Source.Height;
			int attempts=0;
			int patchX,patchY;
			int Xbound=Source.Width, Ybound=Source.Height;
			// The loop runs until every source pixel belongs to at least one patch; positions that
			// would cover only used pixels count as attempts but make no patch.
			while (pixelsLeft>0)
			{
				attempts++;
				// start somewhere in the available pixels
				randomPatchSize = this.R.Next(PatchSizeMax-PatchSizeMin+1)+PatchSizeMin;
				// The start may fall up to one patch size before the edge so that edge pixels are
				// hit as often as inner ones; it is clamped back into the picture just below.
				patchX = R.Next(Xbound+randomPatchSize) - randomPatchSize; patchY = R.Next(Ybound+randomPatchSize) - randomPatchSize;

				// if any of these pixels are available, create a patch there
				int PatchPixelsNotInUse=0;
				patchX = Math.Max(0,patchX); patchY = Math.Max(0,patchY);
				// After clamping the patch lies fully inside the source, which
				// UpdateSourcePatchMap relies on because it indexes without wrapping; this needs
				// the source to be at least PatchSizeMax in each dimension.
				patchX = Math.Min(patchX,Xbound-randomPatchSize);
				patchY = Math.Min(patchY,Ybound-randomPatchSize);
				for (int i=0; i<randomPatchSize; i++)
					for (int j=0; j<randomPatchSize; j++)
						if (Available.GetPixel((patchX+i) % (Xbound), (patchY+j) % (Ybound)).ToArgb()== NotIncluded.ToArgb())
						{
							PatchPixelsNotInUse++;
							pixelsLeft--;
							Available.SetPixel((patchX+i) % (Xbound), (patchY+j) % (Ybound),Included);
						} // end if pixel in patch is available
				if (PatchPixelsNotInUse>0)
				{
					NumPatches++;
					Patches.Add(new Patch(Source,patchX,patchY,randomPatchSize,randomPatchSize));
				}
			}

			// create the bitmap which is the quilt of all patch bitmaps for viewing
			MakePatchQuilt();
			PatchesOk=true;

			return attempts;
		}

		// build the mosaic of patch bitmaps
		private void MakePatchQuilt()
		{
			PatchQuilt = new Bitmap(this.QuiltWidth,this.QuiltHeight);
			// Each quilt cell is one pixel larger than the biggest patch, leaving a gap between
			// patches.
			int CellSize = PatchSizeMax+1;

			// quilted patches, as many as fit into the quilt
			int PatchesToShow = Math.Min((QuiltWidth/CellSize)*(QuiltHeight/CellSize),Patches.Count);
			int PerRow = QuiltWidth/CellSize;
			for (int i=0; i<PatchesToShow; i++)
			{
				int StartX = CellSize*(i % (PerRow));
				int StartY = CellSize*(i / (PerRow));
				// draw one patch
				for (int j=0; j<((Patch)(Patches[i])).Width; j++)
					for (int k=0; k<((Patch)(Patches[i])).Height; k++)
						PatchQuilt.SetPixel(StartX+j,StartY+k,((Patch)(Patches[i])).PixelData.GetPixel(j,k));
			}
		}

		// access the patches quilt image or an empty image
		public Bitmap GetPatches()
		{
			if (PatchesOk) return PatchQuilt;
			return new Bitmap(QuiltWidth,QuiltHeight);
		}

		// initialize the bitmap with random source pixels, averaged with their neighbours
		private void InitializeBitmap(Bitmap Source)
		{
			int col = 0;
			int row = 0;
			int col2 = 0;
			int row2 = 0;
			int AvgR=0;
			int AvgG=0;
			int AvgB=0;
			
			int PSCol = 0;
			int PSRow = 0;
			
			Bitmap TempSource = new Bitmap(Width, Height);
			
			for (col=0; col<Width; col++)
				for (row=0; row<Height; row++)
					{
						PSCol = R.Next(Source.Width);
						PSRow = R.Next(Source.Height);
						TempSource.SetPixel(col, row, Source.GetPixel(PSCol, PSRow));
					}
					
			for (col=0; col<Width; col++)
				for (row=0; row<Height; row++)
				{
					// Each epitome pixel starts as the 3x3 mean of randomly picked source pixels,
					// with wrap-around, so the first scores compare against a blurred random
					// mixture rather than black.
					AvgB = AvgG = AvgR = 0;
					for (col2=-1; col2<=1; col2++)
						for (row2=-1; row2<=1; row2++)
						{
							PSCol = col + col2;
							PSRow = row + row2;
							// wrap around
							if (PSCol<0) PSCol+=Width;
							if (PSCol>=Width) PSCol-=Width;
							if (PSRow<0) PSRow+=Height;
							if (PSRow>= Height) PSRow-=Height;

							AvgR += TempSource.GetPixel(PSCol, PSRow).R;
							AvgG += TempSource.GetPixel(PSCol, PSRow).G;
							AvgB += TempSource.GetPixel(PSCol, PSRow).B;
						}
					AvgR /= 9;
					AvgG /= 9;
					AvgB /= 9;
					
					EpitomeBitmap.SetPixel(col, row, Color.FromArgb(AvgR, AvgG, AvgB));
				}
		}

		// return the most recently computed Epitome bitmap
		public Bitmap GetLatestBitmap()
		{
			if (LatestBitmapOk) return LatestBitmap;
			return new Bitmap(Width,Height);
		}

		#region raising and handling event methods (view side) =======================================
		// tell observers (the client) to display a string
		private void RaiseStringEvent(string s) 
		{
			EpitomeStringArgs e = new EpitomeStringArgs(s);
			if (this.stringEvent!=null)
				this.stringEvent(this, e);
		}

		// tell observers (the client) that we generated a new epitome bitmap
		private void RaiseBitmapEvent(Bitmap b) 
		{
			// defensive copy, because the view may not immediate the bitmap before we munge it
			LatestBitmap = new Bitmap(b,new Size(b.Width,b.Height));
			EpitomeBitmapArgs e = new EpitomeBitmapArgs(LatestBitmap);
			LatestBitmapOk = true;
			if (this.bitmapEvent!=null)
				this.bitmapEvent(this, e);
		}
		
		// signal observers that the Epitome is finished
		private void RaiseDoneEvent()
		{
			if (this.doneEvent!=null)
				this.doneEvent(this, EventArgs.Empty);
		}
		#endregion

		#region epitome image construction and pixel selection =========================================================
		// the reconstruction process --- each source pixel location belongs to one or more patches;
		// for each pixel in the source Bitmap, locate the covering patch with the lowest score, and
		// then copy the pixel at that patch's place in the epitome into the reconstructed bitmap.
		public Bitmap MapToImage()
		{
			Bitmap ret = new Bitmap(Source.Width,Source.Height);
			int Xtrans,Ytrans,ImageX,ImageY;
			
			for (int c=0; c<Source.Width; c++)
			{
				for (int r=0; r<Source.Height; r++)
				{
					int bestpatch=0;
					int lowest=0;
					// The covering patch with the lowest score supplies the pixel; every source
					// pixel has at least one patch once generation has run.
					for (int i=0; i<this.SourcePatchMap[c,r].Count; i++)
					{
						int sp = (int) this.SourcePatchMap[c,r][i];
						if (i==0 || ((Patch)(Patches[sp])).CurScore < lowest)
						{
							bestpatch = sp;
							// The score is truncated to int for comparison, so scores differing
							// below 1 count as equal and the first one wins.
							lowest = (int) ((Patch)(Patches[sp])).CurScore;
						}
					}
					Xtrans = c-((Patch)(Patches[bestpatch])).OriginX;
					Ytrans = r-((Patch)(Patches[bestpatch])).OriginY;

					// epitome wraps around at its edges
					ImageX = (((Patch)(Patches[bestpatch])).DestinationX + Xtrans) % this.EpitomeBitmap.Width;
					ImageY = (((Patch)(Patches[bestpatch])).DestinationY + Ytrans) % this.EpitomeBitmap.Height;
					
					ret.SetPixel(c,r,this.EpitomeBitmap.GetPixel(ImageX,ImageY));
				} // for each pixel in the source bitmap at the current column position
			} // for each Source Bitmap column

			return ret;
		} // MapToImage


		// return a density representation of a bitmap
		public Bitmap GetPatchDensityMap()
		{
			Bitmap ret = new Bitmap(Width,Height);
			double max,min;
			max=min=EpitomePatchMap[0,0].Count;
			for (int c=0; c<Width; c++)
				for (int r=0; r<Height; r++)
				{
					// find highest value making up one epitome pixel
					max = Math.Max(EpitomePatchMap[c,r].Count,max);
					min = Math.Min(EpitomePatchMap[c,r].Count,min);
				}
			// When all counts are equal the map stays fully transparent, since nothing is drawn.
			if (max!=min)
			{
				for (int c=0; c<Width; c++)
					for (int r=0; r<Height; r++)
					{
						// Counts are scaled to 0..255 and put into one of eight bands; a value of
						// 0 falls in no band and keeps the black level.
						int d = (int) ((EpitomePatchMap[c,r].Count-min)/(max-min)*255);
						int map=0;
						for (int k=1; k<DensityLevels.Length; k++)
							if (d<=DensityLevels[k] && d>DensityLevels[k-1])
							{
								map = k;
							}
						ret.SetPixel(c,r,DensityColorMap[map]);
					}
			}
			RaiseStringEvent("Patch Density Range: "+min+","+max+"\n");
			return ret;
		}
		#endregion

		#region patch map management ====================================================================
		// Configure EpitomePatchMap to reflect the addition or removal of a patch
		private void UpdateEpitomePatchMap(int p, int action)
		{
			int PatchX = ((Patch)(Patches[p])).DestinationX;
			int PatchY = ((Patch)(Patches[p])).DestinationY;
			int PatchWidth = ((Patch)(Patches[p])).Width;
			int PatchHeight = ((Patch)(Patches[p])).Height;
			int targetX, targetY;
			for (int i=0; i<PatchWidth; i++)
			{
				// Epitome bitmap wraps around
				targetX = (PatchX+i) % (Width);
				for (int j=0; j<PatchHeight; j++)
				{
					targetY = (PatchY+j) % (Height);
					if (action==MapAdd)
					   this.EpitomePatchMap[targetX,targetY].Add(p);
					else this.EpitomePatchMap[targetX,targetY].Remove(p);
				}
			}
		}

		// Configure SourcePatchMap to reflect the addition of a patch
		private void UpdateSourcePatchMap(int p)
		{
			int PatchX = ((Patch)(Patches[p])).OriginX;
			int PatchY = ((Patch)(Patches[p])).OriginY;
			int PatchWidth = ((Patch)(Patches[p])).Width;
			int PatchHeight = ((Patch)(Patches[p])).Height;
			for (int i=0; i<PatchWidth; i++)
				for (int j=0; j<PatchHeight; j++)
					this.SourcePatchMap[PatchX+i,PatchY+j].Add(p);
		}
		#endregion
		
		#region finish generation, deserialization and cleanup code =========================================
		// early termination of generation, if user requests it
		public void Finish()
		{
			// The flag is checked only at the end of a pass, so the current pass finishes before
			// generation stops.
			StopRequested=true;
		}
		
		#region OnDeserialization
		// fix saved data and parameters
		public void OnDeserialization(object sender)
		{
			// The quilt, random generator and stop flag are not serialized and must be rebuilt
			// here; the pixel error delegate is not restored.
			this.MakePatchQuilt();
			this.PatchesOk = true;
			this.R = new Random();
			this.StopRequested=false;
		}
		#endregion
		#endregion
		#endregion
	}

} // namespace epitome
