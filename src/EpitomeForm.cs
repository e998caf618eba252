/*
 * A Windows Forms front end that loads an input image, builds an epitome from it on a background
 * thread, and shows, saves, reloads and explores the result. All document state lives in one
 * EpitomeDocObject held in EDO: the input bitmap and path, the Epitome data, the display mode
 * string and the done flag. Clicking Generate creates an Epitome from the control values and runs
 * its GenerateEpitome on a worker thread. The worker's string, bitmap and done events are passed
 * back to the UI thread through BeginInvoke. Button enabling follows the stages: Generate needs a
 * loaded image, and the result buttons unlock in EpitomeDoneHelper. Clicking a pixel in either
 * picture outlines the related patches in the other one.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Windows.Forms;

namespace epitome {
	/// <summary>
	/// Summary description for EpitomeForm.
	/// </summary>
	public class EpitomeForm : System.Windows.Forms.Form {
		private System.Windows.Forms.PictureBox InputImage;
		private System.Windows.Forms.Button LoadImage;
		private System.Windows.Forms.Button GenerateEpitome;
		private System.Windows.Forms.Label EpitomeWidthLabel;
		private System.Windows.Forms.Label EpitomeHeightLabel;
		private System.Windows.Forms.Button SaveImage;
		private System.Windows.Forms.PictureBox EpitomeImage;
		private System.Windows.Forms.Label InputImageLabel;
		private System.Windows.Forms.Label EpitomeImageLabel;
		private System.Windows.Forms.Button LoadEpitome;
		private System.Windows.Forms.Button SaveEpitome;
		private System.Windows.Forms.Button RevertImage;
		private System.Windows.Forms.Button MapToImage;
		private System.Windows.Forms.Label PatchSizeLabel;
		private System.Windows.Forms.OpenFileDialog myFileOpenDialog;
		private System.Windows.Forms.SaveFileDialog mySaveFileDialog;
		private System.Windows.Forms.Label InputImagePathLabel;
		private System.Windows.Forms.Label InputImageStatsLabel;
		private System.Windows.Forms.Label EpitomeImageStatsLabel;
		private System.Windows.Forms.Button RevertEpitome;
		private System.Windows.Forms.PictureBox DebugPictureBox;
		private System.Windows.Forms.RichTextBox DebugTextBox;
		private System.Windows.Forms.NumericUpDown EpitomeWidthEntry;
		private System.Windows.Forms.NumericUpDown EpitomeHeightEntry;
		private System.Windows.Forms.NumericUpDown PatchSizeEntry;
		private System.Windows.Forms.NumericUpDown EpitomeIterationsEntry;
		private System.Windows.Forms.CheckBox FixedSizeCheckBox;
		private System.Windows.Forms.Label IterationsLabel;
		private System.Windows.Forms.Button ShowPatches;
		private System.Windows.Forms.Button ShowEpitomeSequence;
		private System.Windows.Forms.Button ShowLatestEpitome;
		private System.Windows.Forms.RadioButton EpitomeShowNormal;
		private System.Windows.Forms.RadioButton EpitomeShowTiled;
		private System.Windows.Forms.RadioButton EpitomeShowScaled;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label IterationModulusLabel;
		private System.Windows.Forms.NumericUpDown IterationModulusEntry;
		private System.Windows.Forms.Button ShowPatchDensityMap;
		private System.Windows.Forms.Button StopButton;
		private System.Windows.Forms.Label PixelErrorMethodLabel;
		private System.Windows.Forms.ListBox PixelErrorMethodEntry;
		/// <summary>
		/// Thread running Epitome.GenerateEpitome. LoadImage_Click checks IsAlive so that loading a
		/// new image during a run does not re-enable Generate.
		/// </summary>
		private System.Threading.Thread WorkerThread;
		private System.Windows.Forms.Label EpitomeFilePathLabel;
		/// <summary>
		/// The single document object every handler reads from. LoadEpitome_Click replaces it
		/// entirely with the deserialized one.
		/// </summary>
		private EpitomeDocObject EDO;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// The error-method list is filled from Epitome.PixelErrorDelegateLabels and its first
		/// entry is selected. This gives GenerateEpitome_Click a SelectedItem to pass on.
		/// </summary>
		public EpitomeForm() {
			//
			// Required for Windows Form Designer support
			//
			this.InitializeComponent();

			this.EDO = new EpitomeDocObject();
			EDO.IsEpitomeDone = false;
			// Display mode strings are compared literally in ShowEpitomeImage and both mouse
			// handlers. "normal" matches the radio button the designer checks by default.
			EDO.EpitomeShowState = "normal";
			foreach (string s in Epitome.PixelErrorDelegateLabels) {
				PixelErrorMethodEntry.Items.Add(s);
			}
			PixelErrorMethodEntry.SetSelected(0,true);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if ( components != null ) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		#region Windows Forms Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.InputImage = new System.Windows.Forms.PictureBox();
			this.LoadImage = new System.Windows.Forms.Button();
			this.InputImagePathLabel = new System.Windows.Forms.Label();
			this.GenerateEpitome = new System.Windows.Forms.Button();
			this.EpitomeWidthLabel = new System.Windows.Forms.Label();
			this.EpitomeHeightLabel = new System.Windows.Forms.Label();
			this.InputImageStatsLabel = new System.Windows.Forms.Label();
			this.SaveImage = new System.Windows.Forms.Button();
			this.EpitomeImage = new System.Windows.Forms.PictureBox();
			this.EpitomeFilePathLabel = new System.Windows.Forms.Label();
			this.EpitomeImageStatsLabel = new System.Windows.Forms.Label();
			this.InputImageLabel = new System.Windows.Forms.Label();
			this.EpitomeImageLabel = new System.Windows.Forms.Label();
			this.LoadEpitome = new System.Windows.Forms.Button();
			this.SaveEpitome = new System.Windows.Forms.Button();
			this.RevertImage = new System.Windows.Forms.Button();
			this.MapToImage = new System.Windows.Forms.Button();
			this.PatchSizeLabel = new System.Windows.Forms.Label();
			this.myFileOpenDialog = new System.Windows.Forms.OpenFileDialog();
			this.mySaveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.RevertEpitome = new System.Windows.Forms.Button();
			this.DebugTextBox = new System.Windows.Forms.RichTextBox();
			this.DebugPictureBox = new System.Windows.Forms.PictureBox();
			this.EpitomeWidthEntry = new System.Windows.Forms.NumericUpDown();
			this.EpitomeHeightEntry = new System.Windows.Forms.NumericUpDown();
			this.PatchSizeEntry = new System.Windows.Forms.NumericUpDown();
			this.IterationsLabel = new System.Windows.Forms.Label();
			this.EpitomeIterationsEntry = new System.Windows.Forms.NumericUpDown();
			this.FixedSizeCheckBox = new System.Windows.Forms.CheckBox();
			this.ShowPatches = new System.Windows.Forms.Button();
			this.ShowEpitomeSequence = new System.Windows.Forms.Button();
			this.ShowLatestEpitome = new System.Windows.Forms.Button();
			this.EpitomeShowNormal = new System.Windows.Forms.RadioButton();
			this.EpitomeShowTiled = new System.Windows.Forms.RadioButton();
			this.EpitomeShowScaled = new System.Windows.Forms.RadioButton();
			this.label1 = new System.Windows.Forms.Label();
			this.IterationModulusLabel = new System.Windows.Forms.Label();
			this.IterationModulusEntry = new System.Windows.Forms.NumericUpDown();
			this.ShowPatchDensityMap = new System.Windows.Forms.Button();
			this.StopButton = new System.Windows.Forms.Button();
			this.PixelErrorMethodLabel = new System.Windows.Forms.Label();
			this.PixelErrorMethodEntry = new System.Windows.Forms.ListBox();
			((System.ComponentModel.ISupportInitialize)(this.EpitomeWidthEntry)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.EpitomeHeightEntry)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.PatchSizeEntry)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.EpitomeIterationsEntry)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.IterationModulusEntry)).BeginInit();
			this.SuspendLayout();
			// 
			// InputImage
			// 
			this.InputImage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.InputImage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.InputImage.Location = new System.Drawing.Point(8, 24);
			this.InputImage.Name = "InputImage";
			this.InputImage.Size = new System.Drawing.Size(448, 320);
			this.InputImage.TabIndex = 1;
			this.InputImage.TabStop = false;
			this.InputImage.MouseDown += new System.Windows.Forms.MouseEventHandler(this.InputImage_MouseDown);
			// 
			// LoadImage
			// 
			this.LoadImage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.LoadImage.Location = new System.Drawing.Point(8, 400);
			this.LoadImage.Name = "LoadImage";
			this.LoadImage.Size = new System.Drawing.Size(72, 23);
			this.LoadImage.TabIndex = 2;
			this.LoadImage.Text = "Load Image";
			this.LoadImage.Click += new System.EventHandler(this.LoadImage_Click);
			// 
			// InputImagePathLabel
			// 
			this.InputImagePathLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.InputImagePathLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.InputImagePathLabel.Location = new System.Drawing.Point(8, 352);
			this.InputImagePathLabel.Name = "InputImagePathLabel";
			this.InputImagePathLabel.Size = new System.Drawing.Size(448, 16);
			this.InputImagePathLabel.TabIndex = 3;
			// 
			// GenerateEpitome
			// 
			this.GenerateEpitome.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.GenerateEpitome.Enabled = false;
			this.GenerateEpitome.Location = new System.Drawing.Point(472, 272);
			this.GenerateEpitome.Name = "GenerateEpitome";
			this.GenerateEpitome.Size = new System.Drawing.Size(96, 32);
			this.GenerateEpitome.TabIndex = 4;
			this.GenerateEpitome.Text = "Generate Epitome";
			this.GenerateEpitome.Click += new System.EventHandler(this.GenerateEpitome_Click);
			// 
			// EpitomeWidthLabel
			// 
			this.EpitomeWidthLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.EpitomeWidthLabel.Location = new System.Drawing.Point(472, 8);
			this.EpitomeWidthLabel.Name = "EpitomeWidthLabel";
			this.EpitomeWidthLabel.Size = new System.Drawing.Size(72, 16);
			this.EpitomeWidthLabel.TabIndex = 6;
			this.EpitomeWidthLabel.Text = "Width:";
			// 
			// EpitomeHeightLabel
			// 
			this.EpitomeHeightLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.EpitomeHeightLabel.Location = new System.Drawing.Point(472, 48);
			this.EpitomeHeightLabel.Name = "EpitomeHeightLabel";
			this.EpitomeHeightLabel.Size = new System.Drawing.Size(100, 16);
			this.EpitomeHeightLabel.TabIndex = 7;
			this.EpitomeHeightLabel.Text = "Height:";
			// 
			// InputImageStatsLabel
			// 
			this.InputImageStatsLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.InputImageStatsLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.InputImageStatsLabel.Location = new System.Drawing.Point(8, 376);
			this.InputImageStatsLabel.Name = "InputImageStatsLabel";
			this.InputImageStatsLabel.Size = new System.Drawing.Size(448, 16);
			this.InputImageStatsLabel.TabIndex = 10;
			// 
			// SaveImage
			// 
			this.SaveImage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.SaveImage.Location = new System.Drawing.Point(88, 400);
			this.SaveImage.Name = "SaveImage";
			this.SaveImage.Size = new System.Drawing.Size(72, 23);
			this.SaveImage.TabIndex = 11;
			this.SaveImage.Text = "Save Image";
			this.SaveImage.Click += new System.EventHandler(this.SaveImage_Click);
			// 
			// EpitomeImage
			// 
			this.EpitomeImage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.EpitomeImage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.EpitomeImage.Location = new System.Drawing.Point(584, 24);
			this.EpitomeImage.Name = "EpitomeImage";
			this.EpitomeImage.Size = new System.Drawing.Size(392, 320);
			this.EpitomeImage.TabIndex = 12;
			this.EpitomeImage.TabStop = false;
			this.EpitomeImage.MouseDown += new System.Windows.Forms.MouseEventHandler(this.EpitomeImage_MouseDown);
			// 
			// EpitomeFilePathLabel
			// 
			this.EpitomeFilePathLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.EpitomeFilePathLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.EpitomeFilePathLabel.Location = new System.Drawing.Point(584, 352);
			this.EpitomeFilePathLabel.Name = "EpitomeFilePathLabel";
			this.EpitomeFilePathLabel.Size = new System.Drawing.Size(392, 16);
			this.EpitomeFilePathLabel.TabIndex = 13;
			// 
			// EpitomeImageStatsLabel
			// 
			this.EpitomeImageStatsLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.EpitomeImageStatsLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.EpitomeImageStatsLabel.Location = new System.Drawing.Point(584, 376);
			this.EpitomeImageStatsLabel.Name = "EpitomeImageStatsLabel";
			this.EpitomeImageStatsLabel.Size = new System.Drawing.Size(392, 16);
			this.EpitomeImageStatsLabel.TabIndex = 14;
			// 
			// InputImageLabel
			// 
			this.InputImageLabel.Location = new System.Drawing.Point(8, 8);
			this.InputImageLabel.Name = "InputImageLabel";
			this.InputImageLabel.Size = new System.Drawing.Size(64, 16);
			this.InputImageLabel.TabIndex = 15;
			this.InputImageLabel.Text = "Input Image";
			// 
			// EpitomeImageLabel
			// 
			this.EpitomeImageLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.EpitomeImageLabel.Location = new System.Drawing.Point(584, 8);
			this.EpitomeImageLabel.Name = "EpitomeImageLabel";
			this.EpitomeImageLabel.Size = new System.Drawing.Size(48, 16);
			this.EpitomeImageLabel.TabIndex = 16;
			this.EpitomeImageLabel.Text = "Epitome";
			// 
			// LoadEpitome
			// 
			this.LoadEpitome.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.LoadEpitome.Location = new System.Drawing.Point(584, 400);
			this.LoadEpitome.Name = "LoadEpitome";
			this.LoadEpitome.Size = new System.Drawing.Size(88, 23);
			this.LoadEpitome.TabIndex = 17;
			this.LoadEpitome.Text = "Load Epitome";
			this.LoadEpitome.Click += new System.EventHandler(this.LoadEpitome_Click);
			// 
			// SaveEpitome
			// 
			this.SaveEpitome.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.SaveEpitome.Enabled = false;
			this.SaveEpitome.Location = new System.Drawing.Point(680, 400);
			this.SaveEpitome.Name = "SaveEpitome";
			this.SaveEpitome.Size = new System.Drawing.Size(88, 23);
			this.SaveEpitome.TabIndex = 18;
			this.SaveEpitome.Text = "Save Epitome";
			this.SaveEpitome.Click += new System.EventHandler(this.SaveEpitome_Click);
			// 
			// RevertImage
			// 
			this.RevertImage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.RevertImage.Enabled = false;
			this.RevertImage.Location = new System.Drawing.Point(168, 400);
			this.RevertImage.Name = "RevertImage";
			this.RevertImage.TabIndex = 19;
			this.RevertImage.Text = "Revert";
			this.RevertImage.Click += new System.EventHandler(this.RevertImage_Click);
			// 
			// MapToImage
			// 
			this.MapToImage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.MapToImage.Enabled = false;
			this.MapToImage.Location = new System.Drawing.Point(472, 344);
			this.MapToImage.Name = "MapToImage";
			this.MapToImage.Size = new System.Drawing.Size(96, 32);
			this.MapToImage.TabIndex = 20;
			this.MapToImage.Text = "Map to Image";
			this.MapToImage.Click += new System.EventHandler(this.MapToImage_Click);
			// 
			// PatchSizeLabel
			// 
			this.PatchSizeLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.PatchSizeLabel.Location = new System.Drawing.Point(472, 88);
			this.PatchSizeLabel.Name = "PatchSizeLabel";
			this.PatchSizeLabel.Size = new System.Drawing.Size(100, 16);
			this.PatchSizeLabel.TabIndex = 21;
			this.PatchSizeLabel.Text = "Patch Size";
			// 
			// RevertEpitome
			// 
			this.RevertEpitome.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.RevertEpitome.Location = new System.Drawing.Point(776, 400);
			this.RevertEpitome.Name = "RevertEpitome";
			this.RevertEpitome.TabIndex = 23;
			this.RevertEpitome.Text = "Revert";
			this.RevertEpitome.Click += new System.EventHandler(this.RevertEpitome_Click);
			// 
			// DebugTextBox
			// 
			this.DebugTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.DebugTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.DebugTextBox.CausesValidation = false;
			this.DebugTextBox.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.DebugTextBox.Location = new System.Drawing.Point(8, 432);
			this.DebugTextBox.Name = "DebugTextBox";
			this.DebugTextBox.Size = new System.Drawing.Size(448, 312);
			this.DebugTextBox.TabIndex = 24;
			this.DebugTextBox.Text = "";
			// 
			// DebugPictureBox
			// 
			this.DebugPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.DebugPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.DebugPictureBox.Location = new System.Drawing.Point(584, 432);
			this.DebugPictureBox.Name = "DebugPictureBox";
			this.DebugPictureBox.Size = new System.Drawing.Size(400, 312);
			this.DebugPictureBox.TabIndex = 25;
			this.DebugPictureBox.TabStop = false;
			// 
			// EpitomeWidthEntry
			// 
			this.EpitomeWidthEntry.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.EpitomeWidthEntry.Location = new System.Drawing.Point(472, 24);
			this.EpitomeWidthEntry.Maximum = new System.Decimal(new int[] {
																			  1000,
																			  0,
																			  0,
																			  0});
			this.EpitomeWidthEntry.Minimum = new System.Decimal(new int[] {
																			  10,
																			  0,
																			  0,
																			  0});
			this.EpitomeWidthEntry.Name = "EpitomeWidthEntry";
			this.EpitomeWidthEntry.Size = new System.Drawing.Size(104, 20);
			this.EpitomeWidthEntry.TabIndex = 26;
			this.EpitomeWidthEntry.Value = new System.Decimal(new int[] {
																			256,
																			0,
																			0,
																			0});
			// 
			// EpitomeHeightEntry
			// 
			this.EpitomeHeightEntry.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.EpitomeHeightEntry.Location = new System.Drawing.Point(472, 64);
			this.EpitomeHeightEntry.Maximum = new System.Decimal(new int[] {
																			   1000,
																			   0,
																			   0,
																			   0});
			this.EpitomeHeightEntry.Minimum = new System.Decimal(new int[] {
																			   10,
																			   0,
																			   0,
																			   0});
			this.EpitomeHeightEntry.Name = "EpitomeHeightEntry";
			this.EpitomeHeightEntry.Size = new System.Drawing.Size(104, 20);
			this.EpitomeHeightEntry.TabIndex = 27;
			this.EpitomeHeightEntry.Value = new System.Decimal(new int[] {
																			 256,
																			 0,
																			 0,
																			 0});
			// 
			// PatchSizeEntry
			// 
			this.PatchSizeEntry.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.PatchSizeEntry.Location = new System.Drawing.Point(472, 104);
			this.PatchSizeEntry.Maximum = new System.Decimal(new int[] {
																		   32,
																		   0,
																		   0,
																		   0});
			this.PatchSizeEntry.Minimum = new System.Decimal(new int[] {
																		   2,
																		   0,
																		   0,
																		   0});
			this.PatchSizeEntry.Name = "PatchSizeEntry";
			this.PatchSizeEntry.Size = new System.Drawing.Size(104, 20);
			this.PatchSizeEntry.TabIndex = 28;
			this.PatchSizeEntry.Value = new System.Decimal(new int[] {
																		 12,
																		 0,
																		 0,
																		 0});
			// 
			// IterationsLabel
			// 
			this.IterationsLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.IterationsLabel.Location = new System.Drawing.Point(472, 152);
			this.IterationsLabel.Name = "IterationsLabel";
			this.IterationsLabel.Size = new System.Drawing.Size(100, 16);
			this.IterationsLabel.TabIndex = 29;
			this.IterationsLabel.Text = "Iterations:";
			// 
			// EpitomeIterationsEntry
			// 
			this.EpitomeIterationsEntry.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.EpitomeIterationsEntry.Location = new System.Drawing.Point(472, 168);
			this.EpitomeIterationsEntry.Maximum = new System.Decimal(new int[] {
																				   1000,
																				   0,
																				   0,
																				   0});
			this.EpitomeIterationsEntry.Name = "EpitomeIterationsEntry";
			this.EpitomeIterationsEntry.Size = new System.Drawing.Size(104, 20);
			this.EpitomeIterationsEntry.TabIndex = 30;
			this.EpitomeIterationsEntry.Value = new System.Decimal(new int[] {
																				 2,
																				 0,
																				 0,
																				 0});
			// 
			// FixedSizeCheckBox
			// 
			this.FixedSizeCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.FixedSizeCheckBox.Checked = true;
			this.FixedSizeCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.FixedSizeCheckBox.Location = new System.Drawing.Point(472, 128);
			this.FixedSizeCheckBox.Name = "FixedSizeCheckBox";
			this.FixedSizeCheckBox.Size = new System.Drawing.Size(104, 16);
			this.FixedSizeCheckBox.TabIndex = 32;
			this.FixedSizeCheckBox.Text = "Fixed Size";
			// 
			// ShowPatches
			// 
			this.ShowPatches.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.ShowPatches.Enabled = false;
			this.ShowPatches.Location = new System.Drawing.Point(464, 432);
			this.ShowPatches.Name = "ShowPatches";
			this.ShowPatches.Size = new System.Drawing.Size(112, 23);
			this.ShowPatches.TabIndex = 33;
			this.ShowPatches.Text = "Patches";
			this.ShowPatches.Click += new System.EventHandler(this.ShowPatches_Click);
			// 
			// ShowEpitomeSequence
			// 
			this.ShowEpitomeSequence.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.ShowEpitomeSequence.Enabled = false;
			this.ShowEpitomeSequence.Location = new System.Drawing.Point(464, 496);
			this.ShowEpitomeSequence.Name = "ShowEpitomeSequence";
			this.ShowEpitomeSequence.Size = new System.Drawing.Size(112, 23);
			this.ShowEpitomeSequence.TabIndex = 34;
			this.ShowEpitomeSequence.Text = "Epitome Sequence";
			this.ShowEpitomeSequence.Click += new System.EventHandler(this.ShowEpitomeSequence_Click);
			// 
			// ShowLatestEpitome
			// 
			this.ShowLatestEpitome.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.ShowLatestEpitome.Enabled = false;
			this.ShowLatestEpitome.Location = new System.Drawing.Point(464, 464);
			this.ShowLatestEpitome.Name = "ShowLatestEpitome";
			this.ShowLatestEpitome.Size = new System.Drawing.Size(112, 23);
			this.ShowLatestEpitome.TabIndex = 35;
			this.ShowLatestEpitome.Text = "Latest Epitome";
			this.ShowLatestEpitome.Click += new System.EventHandler(this.ShowLatestEpitome_Click);
			// 
			// EpitomeShowNormal
			// 
			this.EpitomeShowNormal.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.EpitomeShowNormal.Checked = true;
			this.EpitomeShowNormal.Location = new System.Drawing.Point(792, 8);
			this.EpitomeShowNormal.Name = "EpitomeShowNormal";
			this.EpitomeShowNormal.Size = new System.Drawing.Size(64, 16);
			this.EpitomeShowNormal.TabIndex = 36;
			this.EpitomeShowNormal.TabStop = true;
			this.EpitomeShowNormal.Text = "Normal";
			this.EpitomeShowNormal.CheckedChanged += new System.EventHandler(this.EpitomeShowNormal_CheckedChanged);
			// 
			// EpitomeShowTiled
			// 
			this.EpitomeShowTiled.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.EpitomeShowTiled.Location = new System.Drawing.Point(856, 8);
			this.EpitomeShowTiled.Name = "EpitomeShowTiled";
			this.EpitomeShowTiled.Size = new System.Drawing.Size(48, 16);
			this.EpitomeShowTiled.TabIndex = 37;
			this.EpitomeShowTiled.Text = "Tiled";
			this.EpitomeShowTiled.CheckedChanged += new System.EventHandler(this.EpitomeShowTiled_CheckedChanged);
			// 
			// EpitomeShowScaled
			// 
			this.EpitomeShowScaled.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.EpitomeShowScaled.Location = new System.Drawing.Point(912, 8);
			this.EpitomeShowScaled.Name = "EpitomeShowScaled";
			this.EpitomeShowScaled.Size = new System.Drawing.Size(64, 16);
			this.EpitomeShowScaled.TabIndex = 38;
			this.EpitomeShowScaled.Text = "Scaled";
			this.EpitomeShowScaled.CheckedChanged += new System.EventHandler(this.EpitomeShowScaled_CheckedChanged);
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.label1.Location = new System.Drawing.Point(752, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(40, 16);
			this.label1.TabIndex = 39;
			this.label1.Text = "Show:";
			// 
			// IterationModulusLabel
			// 
			this.IterationModulusLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.IterationModulusLabel.Location = new System.Drawing.Point(472, 192);
			this.IterationModulusLabel.Name = "IterationModulusLabel";
			this.IterationModulusLabel.Size = new System.Drawing.Size(100, 16);
			this.IterationModulusLabel.TabIndex = 40;
			this.IterationModulusLabel.Text = "Iteration Modulus";
			// 
			// IterationModulusEntry
			// 
			this.IterationModulusEntry.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.IterationModulusEntry.Location = new System.Drawing.Point(472, 208);
			this.IterationModulusEntry.Minimum = new System.Decimal(new int[] {
																				  1,
																				  0,
																				  0,
																				  0});
			this.IterationModulusEntry.Name = "IterationModulusEntry";
			this.IterationModulusEntry.Size = new System.Drawing.Size(104, 20);
			this.IterationModulusEntry.TabIndex = 41;
			this.IterationModulusEntry.Value = new System.Decimal(new int[] {
																				3,
																				0,
																				0,
																				0});
			// 
			// ShowPatchDensityMap
			// 
			this.ShowPatchDensityMap.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.ShowPatchDensityMap.Enabled = false;
			this.ShowPatchDensityMap.Location = new System.Drawing.Point(464, 528);
			this.ShowPatchDensityMap.Name = "ShowPatchDensityMap";
			this.ShowPatchDensityMap.Size = new System.Drawing.Size(112, 23);
			this.ShowPatchDensityMap.TabIndex = 42;
			this.ShowPatchDensityMap.Text = "Patch Density Map";
			this.ShowPatchDensityMap.Click += new System.EventHandler(this.ShowPatchDensityMap_Click);
			// 
			// StopButton
			// 
			this.StopButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.StopButton.Enabled = false;
			this.StopButton.Location = new System.Drawing.Point(472, 312);
			this.StopButton.Name = "StopButton";
			this.StopButton.Size = new System.Drawing.Size(96, 23);
			this.StopButton.TabIndex = 43;
			this.StopButton.Text = "Stop";
			this.StopButton.Click += new System.EventHandler(this.StopButton_Click);
			// 
			// PixelErrorMethodLabel
			// 
			this.PixelErrorMethodLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.PixelErrorMethodLabel.Location = new System.Drawing.Point(472, 232);
			this.PixelErrorMethodLabel.Name = "PixelErrorMethodLabel";
			this.PixelErrorMethodLabel.Size = new System.Drawing.Size(100, 16);
			this.PixelErrorMethodLabel.TabIndex = 44;
			this.PixelErrorMethodLabel.Text = "Pixel Error Method";
			// 
			// PixelErrorMethodEntry
			// 
			this.PixelErrorMethodEntry.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.PixelErrorMethodEntry.Location = new System.Drawing.Point(472, 248);
			this.PixelErrorMethodEntry.Name = "PixelErrorMethodEntry";
			this.PixelErrorMethodEntry.Size = new System.Drawing.Size(104, 20);
			this.PixelErrorMethodEntry.TabIndex = 45;
			// 
			// EpitomeForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(984, 746);
			this.Controls.Add(this.PixelErrorMethodEntry);
			this.Controls.Add(this.PixelErrorMethodLabel);
			this.Controls.Add(this.StopButton);
			this.Controls.Add(this.ShowPatchDensityMap);
			this.Controls.Add(this.IterationModulusEntry);
			this.Controls.Add(this.IterationModulusLabel);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.EpitomeShowScaled);
			this.Controls.Add(this.EpitomeShowTiled);
			this.Controls.Add(this.EpitomeShowNormal);
			this.Controls.Add(this.ShowLatestEpitome);
			this.Controls.Add(this.ShowEpitomeSequence);
			this.Controls.Add(this.ShowPatches);
			this.Controls.Add(this.FixedSizeCheckBox);
			this.Controls.Add(this.EpitomeIterationsEntry);
			this.Controls.Add(this.IterationsLabel);
			this.Controls.Add(this.PatchSizeEntry);
			this.Controls.Add(this.EpitomeHeightEntry);
			this.Controls.Add(this.EpitomeWidthEntry);
			this.Controls.Add(this.DebugPictureBox);
			this.Controls.Add(this.DebugTextBox);
			this.Controls.Add(this.RevertEpitome);
			this.Controls.Add(this.PatchSizeLabel);
			this.Controls.Add(this.MapToImage);
			this.Controls.Add(this.RevertImage);
			this.Controls.Add(this.SaveEpitome);
			this.Controls.Add(this.LoadEpitome);
			this.Controls.Add(this.EpitomeImageLabel);
			this.Controls.Add(this.InputImageLabel);
			this.Controls.Add(this.EpitomeImageStatsLabel);
			this.Controls.Add(this.EpitomeFilePathLabel);
			this.Controls.Add(this.EpitomeImage);
			this.Controls.Add(this.SaveImage);
			this.Controls.Add(this.InputImageStatsLabel);
			this.Controls.Add(this.EpitomeHeightLabel);
			this.Controls.Add(this.EpitomeWidthLabel);
			this.Controls.Add(this.GenerateEpitome);
			this.Controls.Add(this.InputImagePathLabel);
			this.Controls.Add(this.LoadImage);
			this.Controls.Add(this.InputImage);
			this.Name = "EpitomeForm";
			this.Text = "Epitome";
			this.Resize += new System.EventHandler(this.OnResize);
			this.Load += new System.EventHandler(this.EpitomeForm_Load);
			((System.ComponentModel.ISupportInitialize)(this.EpitomeWidthEntry)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.EpitomeHeightEntry)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.PatchSizeEntry)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.EpitomeIterationsEntry)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.IterationModulusEntry)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion


		/// <summary>
		/// Windows Forms and its common file dialogs need a single-threaded apartment on the UI
		/// thread.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new EpitomeForm());
		}


		private void EpitomeForm_Load(object sender, System.EventArgs e) {
			// Properties for the file dialog
			myFileOpenDialog.Filter = 
				"Image Files (bmp, emf, exif, gif, ico, jpg, png, tiff, wmf)|*.bmp;*.emf;*.exif;*.gif;*.ico;*.jpg;*.jpeg;*.png;*.tiff;*.wmf|All Files (*.*)|*.*";

			// These filters are the defaults. The epitome save and load handlers swap them out
			// temporarily and put them back afterwards.
			mySaveFileDialog.Filter =
				"Image Files (bmp, emf, exif, gif, ico, jpg, png, tiff, wmf)|*.bmp;*.emf;*.exif;*.gif;*.ico;*.jpg;*.jpeg;*.png;*.tiff;*.wmf|All Files (*.*)|*.*";
		}

		/// <summary>
		/// Proposes an epitome size of a quarter of the image. If either side would exceed 256, the
		/// image is scaled so its longer side becomes 256, keeping the aspect ratio. Example:
		/// 2000x1000 gives 500x250, r = max(7.8125, 3.90625) = 7.8125, so the result is 256x128.
		/// </summary>
		private void LoadImage_Click(object sender, System.EventArgs e) {
			if (myFileOpenDialog.ShowDialog() == DialogResult.OK) {
				this.EDO.InputImagePath = myFileOpenDialog.FileName;
				this.EDO.InputImageBitmap = new System.Drawing.Bitmap(this.EDO.InputImagePath);
				this.ShowInputImage();
				this.InputImagePathLabel.Text = this.EDO.InputImagePath;
				int w = this.EDO.InputImageBitmap.Width/4;
				int h = this.EDO.InputImageBitmap.Height/4;
				if ((w > 256) || (h > 256)) {
					double rw = ((double) this.EDO.InputImageBitmap.Width) / 256;
					double rh = ((double) this.EDO.InputImageBitmap.Height) / 256;
					double r = Math.Max(rw,rh);
					w = (int) (this.EDO.InputImageBitmap.Width/r);
					h = (int) (this.EDO.InputImageBitmap.Height/r);
				}
				// Clamps to the control minimum of 10. Without it, setting Value below Minimum
				// would throw. For example, a 24x24 image gives 6, which is raised to 10.
				this.EpitomeWidthEntry.Value = Math.Max(w,this.EpitomeWidthEntry.Minimum);
				this.EpitomeHeightEntry.Value = Math.Max(h,this.EpitomeHeightEntry.Minimum);
				// Keeps Generate disabled while a previous generation thread is still running.
				this.GenerateEpitome.Enabled = (this.WorkerThread == null) || !this.WorkerThread.IsAlive;
				this.RevertImage.Enabled = false;
				// Clearing the flag makes the mouse handlers and display-mode changes ignore the
				// old epitome until a new one finishes.
				this.EDO.IsEpitomeDone = false;
			}
		}

		/// <summary>
		/// Stretches the picture only when the bitmap is larger than the box in either dimension.
		/// InputImage_MouseDown reads SizeMode to decide whether clicks need rescaling. This also
		/// resets the displayed image to the original bitmap.
		/// </summary>
		private void ShowInputImage() {
			if ((this.EDO.InputImageBitmap.Width > this.InputImage.Width) ||
				(this.EDO.InputImageBitmap.Height > this.InputImage.Height)) {
				this.InputImage.SizeMode = PictureBoxSizeMode.StretchImage;
			}
			else {
				this.InputImage.SizeMode = PictureBoxSizeMode.Normal;
			}
			this.InputImage.Image = this.EDO.InputImageBitmap;
			this.InputImagePathLabel.Text = this.EDO.InputImagePath;
			this.InputImageStatsLabel.Text = "Image Size: " + 
				this.EDO.InputImageBitmap.Width.ToString() + " x " +
				this.EDO.InputImageBitmap.Height.ToString();			
		}

		/// <summary>
		/// Extension-to-code table for GetFormatFromFilename, built once on first use and shared by
		/// all instances.
		/// </summary>
		private static Hashtable imageTypes = null;

		/// <summary>
		/// Takes the text after the last '.', lowercases it, and maps it to an ImageFormat. For
		/// example, "out.Tiff" becomes "tiff", then code 8, then Tiff. A name with no dot is
		/// treated as its own extension. Unknown extensions show a notice and fall back to PNG. The
		/// default label's position among the cases does not affect matching.
		/// </summary>
		private System.Drawing.Imaging.ImageFormat GetFormatFromFilename(string filename) {
			if (imageTypes == null) {
				// Hsahtable doesn't case-insensitive comparison, using lower case extensions
				imageTypes = new Hashtable(22,0.5F);
				imageTypes.Add("bmp",  0);
				imageTypes.Add("emf",  1);
				imageTypes.Add("exif", 2);
				imageTypes.Add("gif",  3);
				imageTypes.Add("ico",  4);
				imageTypes.Add("jpg",  5);
				imageTypes.Add("jpeg", 6);
				imageTypes.Add("png",  7);
				imageTypes.Add("tiff", 8);
				imageTypes.Add("wmf",  9);
			}
			// GetUpperBound(0) picks the last piece, so "a.b.jpg" yields "jpg".
			string[] b = filename.Split(new char[] { '.' });
			string extension = b[b.GetUpperBound(0)];
			extension = extension.ToLower();
			object format = imageTypes[extension];
			if (format == null) {
				format = -1;
			}
			switch ((int) format) {
				case 0: return System.Drawing.Imaging.ImageFormat.Bmp;
				case 1: return System.Drawing.Imaging.ImageFormat.Emf;
				case 2: return System.Drawing.Imaging.ImageFormat.Exif;
				case 3: return System.Drawing.Imaging.ImageFormat.Gif;
				case 4: return System.Drawing.Imaging.ImageFormat.Icon;
				case 5: 
				case 6: return System.Drawing.Imaging.ImageFormat.Jpeg;
				case 7: return System.Drawing.Imaging.ImageFormat.Png;
				default: 
					MessageBox.Show("Unknown image format: " + extension + "\nSaving in PNG format","Unknown Format",
						MessageBoxButtons.OK,MessageBoxIcon.Information);
					return System.Drawing.Imaging.ImageFormat.Png;
				case 8: return System.Drawing.Imaging.ImageFormat.Tiff;
				case 9: return System.Drawing.Imaging.ImageFormat.Wmf;
			}
		}

		/// <summary>
		/// Saves whatever the box currently shows. This may be the mapped or highlighted image
		/// rather than the original bitmap.
		/// </summary>
		private void SaveImage_Click(object sender, System.EventArgs e) {
			if (this.InputImage.Image == null) {
				return;
			}
			if (mySaveFileDialog.ShowDialog() == DialogResult.OK) {
				this.InputImage.Image.Save(mySaveFileDialog.FileName,
					GetFormatFromFilename(mySaveFileDialog.FileName));
			}
		}

		/// <summary>
		/// Serializes the whole document object, including the input bitmap and display mode, to a
		/// file the user picks. FileMode.Create overwrites an existing file.
		/// </summary>
		private void SaveEpitome_Click(object sender, System.EventArgs e) {
			System.Runtime.Serialization.Formatters.Binary.BinaryFormatter B = 
				new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			string s = mySaveFileDialog.Filter;
			// The image filter is replaced while the dialog is open and restored at the end of the
			// method.
			mySaveFileDialog.Filter = "Epitome Files (*.epi)|*.epi|All Files (*.*)|*.*";
			if (mySaveFileDialog.ShowDialog() == DialogResult.OK) {
				System.IO.FileStream F = new System.IO.FileStream(
					mySaveFileDialog.FileName,FileMode.Create,FileAccess.Write);
				EpitomeFilePathLabel.Text = mySaveFileDialog.FileName;
				try {
					B.Serialize(F,EDO);
				}
				catch (System.Runtime.Serialization.SerializationException exc) {
					// Only serialization errors are caught here. On failure the path label is
					// cleared so it does not name a file that was not written.
					MessageBox.Show("Serialization error \"" + exc.Message + "\" from " + exc.Source,"Error Saving Epitome");
					EpitomeFilePathLabel.Text = "";
				}
				finally {
					F.Close();
				}
			}
			mySaveFileDialog.Filter = s;
		}

		/// <summary>
		/// Deserializes a saved document object and rebuilds the UI from it. The loaded object
		/// replaces EDO, including its input bitmap.
		/// </summary>
		private void LoadEpitome_Click(object sender, System.EventArgs e) {
			System.Runtime.Serialization.Formatters.Binary.BinaryFormatter B = 
				new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			// The binder decides which types the formatter resolves while reading the file.
			B.Binder = new EpitomeDocBinder();
			string s = myFileOpenDialog.Filter;
			myFileOpenDialog.Filter = "Epitome Files (*.epi)|*.epi|All Files (*.*)|*.*";
			if (myFileOpenDialog.ShowDialog() == DialogResult.OK) {
				System.IO.FileStream F = new System.IO.FileStream(
					myFileOpenDialog.FileName,FileMode.Open,FileAccess.Read);
				try {
					this.EDO = (EpitomeDocObject) B.Deserialize(F);
				}
				catch (SerializationException exc) {
					MessageBox.Show("Deserialization error \"" + exc.Message + " from " + exc.Source,"Error Loading Epitome");
					// The filter must be restored here because the early return skips the restore
					// at the end of the method.
					myFileOpenDialog.Filter = s;
					return;
				}
				finally {
					F.Close();
				}
				// Only the text event is hooked up to the loaded epitome.
				this.EDO.EpitomeData.OnEpitomeString += new Epitome.EpitomeStringEvent(UpdateDebugTextBox);
				EpitomeDoneHelper();
				// EpitomeDoneHelper enabled the sequence view, and it is switched off again for a
				// loaded epitome.
				this.ShowEpitomeSequence.Enabled = false;
				ShowInputImage();
				this.EpitomeWidthEntry.Value = this.EDO.EpitomeData.EpitomeWidth;
				this.EpitomeHeightEntry.Value = this.EDO.EpitomeData.EpitomeHeight;
				// PatchSizes[1] is shown as the patch size. Fixed Size is checked when both
				// entries are equal.
				this.PatchSizeEntry.Value = this.EDO.EpitomeData.PatchSizes[1];
				this.FixedSizeCheckBox.Checked = (this.EDO.EpitomeData.PatchSizes[0] == this.EDO.EpitomeData.PatchSizes[1]);
				this.PixelErrorMethodEntry.SetSelected(this.PixelErrorMethodEntry.FindStringExact(this.EDO.EpitomeData.ErrorMethod),true);
				this.EpitomeFilePathLabel.Text = myFileOpenDialog.FileName;
				this.ShowPatches.Enabled = true;
				this.ShowLatestEpitome.Enabled = true;
				this.DebugTextBox.AppendText("Loaded Epitome\n");
			}
			myFileOpenDialog.Filter = s;
		}

		/// <summary>
		/// Creates a new Epitome from the current control values and the debug box size, subscribes
		/// to its events, and starts generation on a background thread. IsBackground lets the
		/// process exit without waiting for the run to end.
		/// </summary>
		private void GenerateEpitome_Click(object sender, System.EventArgs e) {
			this.EDO.EpitomeData = new Epitome(
				this.EDO.InputImageBitmap,(int) EpitomeWidthEntry.Value,(int) EpitomeHeightEntry.Value,
				(int) PatchSizeEntry.Value,FixedSizeCheckBox.Checked,(int) EpitomeIterationsEntry.Value,
				(int) IterationModulusEntry.Value,
				(string) PixelErrorMethodEntry.SelectedItem,
				this.DebugPictureBox.Width,this.DebugPictureBox.Height);
			this.EDO.EpitomeData.OnEpitomeString += new Epitome.EpitomeStringEvent(UpdateDebugTextBox);
			this.EDO.EpitomeData.OnEpitomeBitmap += new Epitome.EpitomeBitmapEvent(UpdateDebugPictureBox);
			this.EDO.EpitomeData.OnEpitomeDone   += new Epitome.EpitomeDoneEvent(UpdateEpitomeDone);
			this.GenerateEpitome.Enabled = false;
			this.ShowEpitomeSequence.Enabled = false;
			this.ShowPatchDensityMap.Enabled = false;
			this.MapToImage.Enabled = false;
			this.ShowPatches.Enabled = true;
			this.ShowLatestEpitome.Enabled = true;
			this.StopButton.Enabled = true;
			// Clicks and display-mode changes ignore the partly built epitome until
			// UpdateEpitomeDone sets this flag again.
			this.EDO.IsEpitomeDone = false;
			this.WorkerThread = new System.Threading.Thread(new System.Threading.ThreadStart(EDO.EpitomeData.GenerateEpitome));
			this.WorkerThread.IsBackground = true;
			this.WorkerThread.Priority = System.Threading.ThreadPriority.Lowest;
			this.WorkerThread.Start();
		}

		/// <summary>
		/// Called on the worker thread. It re-posts itself to the UI thread with the same
		/// arguments. BeginInvoke does not wait, so the worker keeps running.
		/// </summary>
		public void UpdateDebugTextBox(object epitome, Epitome.EpitomeStringArgs e) {
			if (this.DebugTextBox.InvokeRequired) {
				object[] a = new object[2];
				a[0] = epitome;
				a[1] = e;
				this.BeginInvoke(
					new Epitome.EpitomeStringEvent(UpdateDebugTextBox),
					a);
				return;
			}
			this.DebugTextBox.AppendText(e.status);
			DebugTextBox.Focus();
			// Moving the caret to the end before ScrollToCaret keeps the newest status line in
			// view.
			DebugTextBox.SelectionStart = this.DebugTextBox.TextLength;
			DebugTextBox.SelectionLength = 0;
			DebugTextBox.ScrollToCaret();
		}

		/// <summary>
		/// Same marshalling as UpdateDebugTextBox. The received bitmap is shown enlarged in the
		/// debug box.
		/// </summary>
		public void UpdateDebugPictureBox(object epitome, Epitome.EpitomeBitmapArgs e) {
			if (this.DebugPictureBox.InvokeRequired) {
				object[] a = new object[2];
				a[0] = epitome;
				a[1] = e;
				this.BeginInvoke(
					new Epitome.EpitomeBitmapEvent(UpdateDebugPictureBox),
					a);
				return;
			}
			this.DebugShowScaled(e.bitmap);
		}

		/// <summary>
		/// Runs on the UI thread after marshalling. It sets the done flag before EpitomeDoneHelper
		/// so that display-mode and click handlers become active.
		/// </summary>
		public void UpdateEpitomeDone(object epitome, System.EventArgs e) {
			if (this.EpitomeImage.InvokeRequired) {
				object[] a = new object[2];
				a[0] = epitome;
				a[1] = e;
				this.BeginInvoke(
					new Epitome.EpitomeDoneEvent(UpdateEpitomeDone),
					a);
				return;
			}
			this.EDO.IsEpitomeDone = true;
			EpitomeDoneHelper();
			this.DebugTextBox.AppendText("Generated Epitome\n");
		}

		// This method is called from EpitomeDone or LoadEpitome
		private void EpitomeDoneHelper() {
			this.ShowEpitomeImage();
			this.EpitomeImageStatsLabel.Text = "Epitome Size: " + this.EDO.EpitomeData.EpitomeWidth.ToString() +
				" x " + this.EDO.EpitomeData.EpitomeHeight.ToString() + " " + this.EDO.EpitomeData.StatString;
			// Re-enables generation and the result buttons, and disables Stop since no run is
			// active.
			this.GenerateEpitome.Enabled = true;
			this.ShowEpitomeSequence.Enabled = true;
			this.ShowPatchDensityMap.Enabled = true;
			this.SaveEpitome.Enabled = true;
			this.MapToImage.Enabled = true;
			this.StopButton.Enabled = false;
		}

		private void ShowPatches_Click(object sender, System.EventArgs e) {
			this.DebugShowScaled(this.EDO.EpitomeData.GetPatches());
		}

		private void ShowLatestEpitome_Click(object sender, System.EventArgs e) {
			this.DebugShowScaled(this.EDO.EpitomeData.GetLatestBitmap());
		}

		/// <summary>
		/// Nearest-neighbour enlargement by the largest whole factor that fits the target, never
		/// less than 1. Example: 100x60 into 400x312 gives min(4, 5) = 4, so the output is 400x240
		/// and each source pixel becomes a 4x4 block. A bitmap larger than the target is copied at
		/// its own size.
		/// </summary>
		private Bitmap ScaleBitmapTo(Bitmap b,int TargetWidth,int TargetHeight) {
			int scale = System.Math.Min(TargetWidth/b.Width,TargetHeight/b.Height);
			scale = System.Math.Max(scale,1);
			Bitmap aBitmap;
			int i = 0;
			int j = 0;
			int w = b.Width*scale;
			int h = b.Height*scale;
			aBitmap = new Bitmap(w,h);
			for (i = 0; i < w; i++) {
				for (j = 0; j < h; j++) {
					aBitmap.SetPixel(i,j,b.GetPixel(i/scale,j/scale));
				}
			}
			return aBitmap;
		}

		private void DebugShowScaled(Bitmap b) {
			this.DebugPictureBox.Image = ScaleBitmapTo(
				b,this.DebugPictureBox.Width,this.DebugPictureBox.Height);
		}

		private void ShowEpitomeImage() {
			ShowEpitomeImage(EDO.EpitomeData.EpitomeBitmap);
		}

		/// <summary>
		/// "normal" shows M as is. "tiled" repeats M across the whole box using modulo indexing.
		/// "scaled" enlarges M by a whole factor. Any other state leaves the box unchanged.
		/// </summary>
		private void ShowEpitomeImage(Bitmap M) {
			if (EDO.EpitomeShowState == "normal") {
				EpitomeImage.Image = M;
				return;
			}
			if (EDO.EpitomeShowState == "tiled") {
				int i = 0;
				int j = 0;
				Bitmap aBitmap = new Bitmap(
					EpitomeImage.Width,EpitomeImage.Height);

				for (i = 0; i < EpitomeImage.Width; i++) {
					for (j = 0; j < EpitomeImage.Height; j++) {
						aBitmap.SetPixel(i,j,M.GetPixel(i % M.Width,j % M.Height));
					}
				}
				EpitomeImage.Image = aBitmap;
				return;
			}
			if (EDO.EpitomeShowState == "scaled") {
				EpitomeImage.Image = ScaleBitmapTo(
					M,EpitomeImage.Width,EpitomeImage.Height);
				return;
			}
		}

		/// <summary>
		/// CheckedChanged fires on both the button being unchecked and the one being checked. Each
		/// call reads the current state, so both calls give the same result. A redraw happens only
		/// once an epitome is done.
		/// </summary>
		private void UpdateEpitomeShowState() {
			if (EpitomeShowNormal.Checked) {
				EDO.EpitomeShowState = "normal";
			} else if (EpitomeShowTiled.Checked) {
				EDO.EpitomeShowState = "tiled";
			} else if (EpitomeShowScaled.Checked) {
				EDO.EpitomeShowState = "scaled";
			} else {
				EDO.EpitomeShowState = "error";
			}

			if (EDO.IsEpitomeDone) {
				ShowEpitomeImage();
			}
		}

		private void EpitomeShowNormal_CheckedChanged(object sender, System.EventArgs e) {
			UpdateEpitomeShowState();
		}

		private void EpitomeShowTiled_CheckedChanged(object sender, System.EventArgs e) {
			UpdateEpitomeShowState();
		}

		private void EpitomeShowScaled_CheckedChanged(object sender, System.EventArgs e) {
			UpdateEpitomeShowState();
		}

		/// <summary>
		/// Lays out the stored epitome snapshots as a grid in the debug box. Each cell is the first
		/// snapshot's size plus a 1-pixel gap, filled left to right and then top to bottom.
		/// Example: a 400x312 box with 65x33 snapshots gives 66x34 cells, 6 across and 9 down, so
		/// at most 54 are shown.
		/// </summary>
		private void ShowEpitomeSequence_Click(object sender, System.EventArgs e) {
			if (EDO.IsEpitomeDone) {
				Bitmap aBitmap;
				aBitmap = new Bitmap(
					this.DebugPictureBox.Size.Width,this.DebugPictureBox.Size.Height);
				int cellHeight = ((Bitmap) this.EDO.EpitomeData.EpitomeSequence[0]).Height + 1;
				int cellWidth = ((Bitmap) this.EDO.EpitomeData.EpitomeSequence[0]).Width + 1;
				int nw = this.DebugPictureBox.Width / cellWidth;
				int nh = this.DebugPictureBox.Height / cellHeight;
				int shown = (nw*nh);
				if (EDO.EpitomeData.EpitomeSequence.Count < shown) {
					shown = EDO.EpitomeData.EpitomeSequence.Count;
				}
				int o,oi,oj,i,j;
				for (o = 0; o < shown; o++) {
					oi = (o % nw) * cellWidth;
					oj = (o / nw) * cellHeight;
					for (i = 0; i < ((Bitmap) this.EDO.EpitomeData.EpitomeSequence[0]).Width; i++) {
						for (j = 0; j < ((Bitmap) this.EDO.EpitomeData.EpitomeSequence[0]).Height; j++) {
							aBitmap.SetPixel(
								oi + i,oj + j,
								((Bitmap) this.EDO.EpitomeData.EpitomeSequence[o]).GetPixel(i,j));
						}
					}
				}
				this.DebugPictureBox.Image = aBitmap;
			}
		}

		/// <summary>
		/// Replaces the displayed input image with the epitome's reconstruction. The original
		/// bitmap in EDO is kept for Revert.
		/// </summary>
		private void MapToImage_Click(object sender, System.EventArgs e) {
			this.InputImage.Image = EDO.EpitomeData.MapToImage();
			RevertImage.Enabled = true;
		}

		private void RevertImage_Click(object sender, System.EventArgs e) {
			this.InputImage.Image = EDO.InputImageBitmap;
			RevertImage.Enabled = false;
		}

		/// <summary>
		/// Redraws the epitome from EpitomeBitmap. This discards outlines drawn by
		/// InputImage_MouseDown.
		/// </summary>
		private void RevertEpitome_Click(object sender, System.EventArgs e) {
			if (EDO.IsEpitomeDone) {
				ShowEpitomeImage();
			}
		}

		private void ShowPatchDensityMap_Click(object sender, System.EventArgs e) {
			this.DebugShowScaled(this.EDO.EpitomeData.GetPatchDensityMap());
		}

		private void StopButton_Click(object sender, System.EventArgs e) {
			EDO.EpitomeData.Finish();
			StopButton.Enabled = false;
		}

		/// <summary>
		/// The input box is anchored on all sides, so its size changes with the form. Stretch mode
		/// is recomputed here. This also puts back the original bitmap, dropping any mapped or
		/// highlighted view. Nothing happens before an image has been loaded.
		/// </summary>
		private void OnResize(object sender, System.EventArgs e) {
			if (EDO.InputImagePath != null) {
				ShowInputImage();
			}
		}

		/// <summary>
		/// Converts a click in the epitome box to epitome coordinates, then outlines every patch
		/// mapped to that pixel on the input image. Tiled mode uses modulo, for example a click at
		/// (150,100) on a 64x48 epitome gives (22,4). Scaled mode divides by the same factor
		/// ScaleBitmapTo used, for example 64x48 in a 392x320 box gives a factor of 6, so (130,70)
		/// becomes (21,11).
		/// </summary>
		private void EpitomeImage_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (EDO.IsEpitomeDone == false) {
				return;
			}
			int eix = e.X;
			int eiy = e.Y;

			if (EDO.EpitomeShowState == "tiled") {
				eix = eix % EDO.EpitomeData.EpitomeWidth;
				eiy = eiy % EDO.EpitomeData.EpitomeHeight;
			}

			if (EDO.EpitomeShowState == "scaled") {
				int scale = System.Math.Min(
					EpitomeImage.Width/EDO.EpitomeData.EpitomeWidth,EpitomeImage.Height/EDO.EpitomeData.EpitomeHeight);
				scale = System.Math.Max(scale,1);
				eix = eix/scale;
				eiy = eiy/scale;
			}

			if ((eix >= EDO.EpitomeData.EpitomeWidth) || (eiy >= EDO.EpitomeData.EpitomeHeight)) {
				return;
			}

			// Copies the image currently shown, so outlines from earlier clicks build up until
			// Revert.
			Bitmap M = new Bitmap(InputImage.Image);
			// Each cell lists indices into Patches. The outline is drawn at each patch's origin in
			// the input image.
			foreach (int pn in EDO.EpitomeData.EpitomePatchMap[eix,eiy]) {
					Patch p = (Patch) EDO.EpitomeData.Patches[pn];
					int right = p.OriginX + p.Width - 1;
					int bottom = p.OriginY + p.Height - 1;
					for (int i = p.OriginX; i < p.OriginX + p.Width; i++) {
						M.SetPixel(i,p.OriginY,Hilight(M.GetPixel(i,p.OriginY)));
						M.SetPixel(i,bottom,Hilight(M.GetPixel(i,bottom)));
					}
					for (int j = p.OriginY; j < p.OriginY + p.Height; j++) {
						M.SetPixel(p.OriginX,j,Hilight(M.GetPixel(p.OriginX,j)));
						M.SetPixel(right,j,Hilight(M.GetPixel(right,j)));
					}
			}
			InputImage.Image = M;
			RevertImage.Enabled = true;
		}

		/// <summary>
		/// Converts a click on the input image to bitmap coordinates and outlines, on a copy of
		/// LatestBitmap, the destination of every patch covering that pixel. When stretched, the
		/// click is divided by the box-to-bitmap ratio. For example, a 448x320 box showing an
		/// 896x640 bitmap gives 0.5, so (100,50) becomes (200,100).
		/// </summary>
		private void InputImage_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (EDO.IsEpitomeDone == false) {
				return;
			}

			int iix = e.X;
			int iiy = e.Y;
			if (InputImage.SizeMode == PictureBoxSizeMode.StretchImage) {
				double rw = (double) InputImage.Width / (double) EDO.InputImageBitmap.Width;
				double rh = (double) InputImage.Height / (double) EDO.InputImageBitmap.Height;
				iix = (int) (iix/rw);
				iiy = (int) (iiy/rh);
			}

			if ((iix >= EDO.InputImageBitmap.Width) || (iiy >= EDO.InputImageBitmap.Height)) {
				return;
			}

			// Starts from LatestBitmap on every click, so only the current click's outlines are
			// shown.
			Bitmap M = new Bitmap(EDO.EpitomeData.LatestBitmap);
			foreach (int pn in EDO.EpitomeData.SourcePatchMap[iix,iiy]) {
				Patch p = (Patch) EDO.EpitomeData.Patches[pn];
				int right = p.DestinationX + p.Width - 1;
				// Destinations near the edge wrap around, so the far edges are taken modulo the
				// epitome size.
				right = right % EDO.EpitomeData.EpitomeWidth;
				int bottom = p.DestinationY + p.Height - 1;
				bottom = bottom % EDO.EpitomeData.EpitomeHeight;
				for (int i = p.DestinationX; i < p.DestinationX + p.Width; i++) {
					int iw = i % EDO.EpitomeData.EpitomeWidth;
					M.SetPixel(iw,p.DestinationY,Hilight(M.GetPixel(iw,p.DestinationY)));
					M.SetPixel(iw,bottom,Hilight(M.GetPixel(iw,bottom)));
				}
				for (int j = p.DestinationY; j < p.DestinationY + p.Height; j++) {
					int jw = j % EDO.EpitomeData.EpitomeHeight;
					M.SetPixel(p.DestinationX,jw,Hilight(M.GetPixel(p.DestinationX,jw)));
					M.SetPixel(right,jw,Hilight(M.GetPixel(right,jw)));
				}
			}
			// Passed through ShowEpitomeImage so the outlined copy follows the selected display
			// mode.
			ShowEpitomeImage(M);
		}

		/// <summary>
		/// The input colour is ignored, and every outline pixel becomes lime green.
		/// </summary>
		private Color Hilight(Color C) {
			return Color.LimeGreen;
		}


	}

}
