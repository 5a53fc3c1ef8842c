/*
 * A log window that appends timestamped, coloured entries to a rich text box and can save the
 * whole log as RTF. Each entry method moves the caret to the end, writes the current time in small
 * light-gray text, then writes the formatted message in the chosen colour and font. logTime and
 * logPartial let a caller build one line in pieces. When the form is first shown it writes startup
 * details, including a value read from the Utils instance passed to the constructor.
 */
using System;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace OP_ImportFakturXLS
{
	public partial class FormLog : Form
	{
		public Utils utils;
		/// <summary>
		/// fontTime styles the timestamp prefix; fontLog styles message text in every overload that
		/// takes no font.
		/// </summary>
		Font fontTime = new Font("Arial Narrow", 5), fontLog = new Font("Tahoma", 8);

		public FormLog()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}

		public FormLog(Utils utils)
		{
			this.utils = utils;
			InitializeComponent();
		}

		public void log(Color color, Font font, string txt, params Object[] args)
		{
			// Putting the caret at the end makes the SelectionFont and SelectionColor settings
			// below apply to the appended text, not to whatever the user has selected.
			richTextBox1.SelectionStart = richTextBox1.TextLength;

			// Braces in txt must be written as {{ and }} even when no args are passed, or
			// string.Format throws FormatException.
			txt = string.Format(txt, args);

			richTextBox1.SelectionFont = fontTime;
			richTextBox1.SelectionColor = Color.LightGray;
			richTextBox1.AppendText(DateTime.Now.ToString() + "   ");

			richTextBox1.SelectionFont = font;
			richTextBox1.SelectionColor = color;
			// A newline ends each entry; a later log call relies on it to start on a new line. (Mono's
			// RichTextBox does not break at U+2028 and re-lays out the one growing line on every call.)
			richTextBox1.AppendText(txt + "\n");
			// Resetting to black keeps text added later from inheriting this entry's colour.
			richTextBox1.SelectionColor = Color.Black;

			// Refresh repaints at once, so entries show up while long work runs on the UI thread.
			this.Refresh();
		}

		/// <summary>
		/// Writes only the timestamp with no newline; a following logPartial supplies the text on
		/// the same line.
		/// </summary>
		public void logTime()
		{
			richTextBox1.SelectionStart = richTextBox1.TextLength;

			richTextBox1.SelectionFont = fontTime;
			richTextBox1.SelectionColor = Color.LightGray;
			richTextBox1.AppendText(DateTime.Now.ToString() + "   ");

			richTextBox1.SelectionColor = Color.Black;
		}

		/// <summary>
		/// Adds neither a timestamp nor a newline, so the caller must end the line (for example
		/// with "\n" in txt); otherwise the next entry continues on the same line.
		/// </summary>
		public void logPartial(Color color, string txt, params Object[] args)
		{
			richTextBox1.SelectionStart = richTextBox1.TextLength;

			txt = string.Format(txt, args);

			richTextBox1.SelectionFont = fontLog;
			richTextBox1.SelectionColor = color;
			richTextBox1.AppendText(txt);
			richTextBox1.SelectionColor = Color.Black;

			this.Refresh();
		}

		public void log(Color color, string txt, params Object[] args)
		{
			richTextBox1.SelectionStart = richTextBox1.TextLength;

			txt = string.Format(txt, args);

			richTextBox1.SelectionFont = fontTime;
			richTextBox1.SelectionColor = Color.LightGray;
			richTextBox1.AppendText(DateTime.Now.ToString() + "   ");

			richTextBox1.SelectionFont = fontLog;
			richTextBox1.SelectionColor = color;
			richTextBox1.AppendText(txt + "\n");
			richTextBox1.SelectionColor = Color.Black;

			this.Refresh();
		}

		public void log(string txt, params Object[] args)
		{
			richTextBox1.SelectionStart = richTextBox1.TextLength;

			txt = string.Format(txt, args);

			richTextBox1.SelectionFont = fontTime;
			richTextBox1.SelectionColor = Color.LightGray;
			richTextBox1.AppendText(DateTime.Now.ToString() + "   ");

			richTextBox1.SelectionFont = fontLog;
			richTextBox1.SelectionColor = Color.Black;
			richTextBox1.AppendText(txt + "\n");

			this.Refresh();
		}

		public void logErr(string txt, params Object[] args)
		{
			log(Color.Red, txt, args);
			this.Refresh();
		}

		/// <summary>
		/// Takes the caption of the first WMI result and appends the bitness. If the query returns
		/// nothing, the result is just " / 64 bit." with a leading space, which the Trim call in
		/// FormLogShown removes. On any exception it falls back to Environment.OSVersion, which
		/// carries no bitness suffix.
		/// </summary>
		public static string GetOSFriendlyName()
		{
			string result = string.Empty;
			try
			{
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
				using (ManagementObjectCollection results = searcher.Get())
				{
					foreach (ManagementObject os in results)
					{
						result = os["Caption"].ToString();
						break;
					}
				}

				result += Environment.Is64BitOperatingSystem ? " / 64 bit." : " / 32 bit.";
			}
			catch (Exception)
			{
				result = Environment.OSVersion.ToString();
			}

			return result;
		}

		public void savelog(string filename)
		{
			richTextBox1.SaveFile(filename);
		}

		public void savelog()
		{
			// SaveFile(string) writes RTF, which matches the filter; cancelling the dialog writes
			// nothing.
			using (SaveFileDialog sf = new SaveFileDialog() { Filter = "*.rtf|*.rtf" })
			{
				if (sf.ShowDialog().Equals(DialogResult.OK))
				{
					richTextBox1.SaveFile(sf.FileName);
				}
			}
		}

		void ZapiszLogToolStripMenuItemClick(object sender, EventArgs e)
		{
			savelog();
		}

		void FormLogShown(object sender, EventArgs e)
		{
			log(Color.SlateGray, new Font("Arial Narrow", 6), "START: {0}", Application.ExecutablePath);
			log(Color.SlateGray, "system: {0}; nazwa komputera: {1}; użytkownik: {2}", GetOSFriendlyName().Trim(), Environment.MachineName, Environment.UserName);
			// utils must be set by the Utils constructor; the parameterless constructor leaves it
			// null, and this line would then throw.
			log(Color.Gray, "CDN_Filtr: {0}", utils.CDN_Filtr);
			log("");
		}
	}
}
