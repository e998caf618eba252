using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace epitome.Tests
{
	// Drives an EpitomeForm as a user does: shows it, presses its buttons, raises its mouse
	// handlers and answers the modal dialogs that its handlers open.
	public class FormDriver : IDisposable
	{
		public EpitomeForm Form;
		public string Folder;
		private string answer; // file name typed into the next file dialog
		private ArrayList captions; // captions of the message boxes that were closed
		private int tries; // ticks that the open file dialog has been shown

		public FormDriver()
		{
			this.Folder = Path.Combine(Path.GetTempPath(), "epitome-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(this.Folder);
			this.Form = new EpitomeForm();
			// the file dialogs open in this folder rather than in the last one used
			((FileDialog) this.Get("myFileOpenDialog")).InitialDirectory = this.Folder;
			((FileDialog) this.Get("mySaveFileDialog")).InitialDirectory = this.Folder;
			this.Form.Show();
			Application.DoEvents();
		}

		// a picture of varied colours: red cycles along x, green rises along y and blue along x
		public static Bitmap Picture(int width, int height)
		{
			Bitmap b = new Bitmap(width, height);
			for (int x = 0; x < width; x++)
				for (int y = 0; y < height; y++)
					b.SetPixel(x, y, Color.FromArgb((x * 37 + y * 5) % 256, (y * 255) / height, (x * 255) / width));
			return b;
		}

		public string SavePicture(string name, int width, int height)
		{
			string path = Path.Combine(this.Folder, name);
			Picture(width, height).Save(path, System.Drawing.Imaging.ImageFormat.Png);
			return path;
		}

		public object Get(string field)
		{
			return typeof(EpitomeForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.Form);
		}

		public Control Control(string name)
		{
			return (Control) this.Get(name);
		}

		public EpitomeDocObject Doc
		{
			get { return (EpitomeDocObject) this.Get("EDO"); }
		}

		public void Click(string button)
		{
			((Button) this.Get(button)).PerformClick();
			Application.DoEvents();
		}

		// presses a button whose handler opens a file dialog: the dialog gets the file name until it
		// closes, and each message box that shows up on the way is closed; returns their captions
		public string[] ClickAnswering(string button, string fileName)
		{
			this.answer = fileName;
			this.captions = new ArrayList();
			this.tries = 0;
			System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
			t.Interval = 50;
			t.Tick += new EventHandler(this.AnswerDialogs);
			t.Start();
			try
			{
				this.Click(button);
			}
			finally
			{
				t.Stop();
				t.Dispose();
			}
			return (string[]) this.captions.ToArray(typeof(string));
		}

		private void AnswerDialogs(object sender, EventArgs e)
		{
			Form[] open = new Form[Application.OpenForms.Count];
			((ICollection) Application.OpenForms).CopyTo(open, 0);
			Form fileDialog = null;
			ComboBox name = null;
			foreach (Form f in open)
			{
				if (f == this.Form || !f.Visible)
					continue;
				foreach (Control c in f.Controls)
					if (c is ComboBox && ((ComboBox) c).DropDownStyle == ComboBoxStyle.DropDown)
					{
						fileDialog = f;
						name = (ComboBox) c;
					}
				if (fileDialog != f)
				{
					this.captions.Add(f.Text);
					f.Close();
					return;
				}
			}
			if (fileDialog != null && ++this.tries > 50)
				fileDialog.Close(); // give up, as Cancel does
			else if (fileDialog != null && this.tries > 10)
			{
				// answered only once it has settled: pressing Open while Mono's dialog still makes
				// its thumbnails deadlocks the dialog
				name.Text = this.answer;
				fileDialog.BeginInvoke(new MethodInvoker(((Button) fileDialog.AcceptButton).PerformClick));
			}
		}

		public void MouseDown(string pictureBox, int x, int y)
		{
			MethodInfo m = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
			m.Invoke(this.Control(pictureBox), new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
			Application.DoEvents();
		}

		// loads a picture, sets the parameters and presses Generate Epitome
		public void StartGeneration(int iterations, string method)
		{
			this.ClickAnswering("LoadImage", this.SavePicture("input.png", 60, 40));
			((NumericUpDown) this.Get("PatchSizeEntry")).Value = 6;
			((NumericUpDown) this.Get("EpitomeIterationsEntry")).Value = iterations;
			((NumericUpDown) this.Get("IterationModulusEntry")).Value = 2;
			ListBox methods = (ListBox) this.Get("PixelErrorMethodEntry");
			methods.SetSelected(methods.FindStringExact(method), true);
			this.Click("GenerateEpitome");
		}

		// lets the window handle the generation's messages until the text box shows the given text
		public void WaitFor(string logged)
		{
			DateTime limit = DateTime.Now.AddSeconds(120);
			while (this.Text("DebugTextBox").IndexOf(logged) < 0)
			{
				Assert.True(DateTime.Now < limit, "the text box never showed " + logged);
				Application.DoEvents();
				Thread.Sleep(5);
			}
		}

		public void Generate(string method)
		{
			this.StartGeneration(3, method);
			this.WaitFor("Generated Epitome\n");
		}

		public string Text(string control)
		{
			return this.Control(control).Text;
		}

		public Bitmap Image(string pictureBox)
		{
			return (Bitmap) ((PictureBox) this.Get(pictureBox)).Image;
		}

		public void Dispose()
		{
			this.Form.Close();
			this.Form.Dispose();
			Directory.Delete(this.Folder, true);
		}
	}
}
