/*
 * A console loop prints text that a user submits in a Windows Forms window running on a second
 * thread. The form's click handler stores the text and sets a flag under a Win32 mutex. Under the
 * same mutex, getString trims that text to fit the caller's ANSI buffer, copies it there and
 * clears the flag. Main polls every 100 ms and prints each copied string. It stops when getString
 * returns 1, which is what an empty submission produces, and then closes the form.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal struct _SECURITY_ATTRIBUTES
{
	internal uint nLength;
	internal unsafe void* lpSecurityDescriptor;
	internal int bInheritHandle;
}

class ThisModule
{
	// Methods
	[System.Security.SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll",
		CallingConvention = CallingConvention.StdCall,
		SetLastError = true,
		EntryPoint = "CloseHandle")]
	[MethodImplAttribute(MethodImplOptions.Unmanaged)]
	public unsafe extern static int CloseHandle(void* hObject);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll",
		CallingConvention = CallingConvention.StdCall,
		SetLastError = true,
		EntryPoint = "ReleaseMutex")]
	[MethodImplAttribute(MethodImplOptions.Unmanaged)]
	public unsafe extern static int ReleaseMutex(void* hMutex);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll",
		CallingConvention = CallingConvention.StdCall,
		SetLastError = true,
		EntryPoint = "CreateMutexA")]
	[MethodImplAttribute(MethodImplOptions.Unmanaged)]
	public unsafe extern static void* CreateMutexA(_SECURITY_ATTRIBUTES* lpMutexAttributes,
		int bInitialOwner,
		sbyte* lpName);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll",
		CallingConvention = CallingConvention.Cdecl,
		SetLastError = true,
		EntryPoint = "strcpy")]
	[MethodImplAttribute(MethodImplOptions.Unmanaged)]
	public unsafe extern static sbyte* strcpy(sbyte* strDestination,
		sbyte* strSource);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll",
		CallingConvention = CallingConvention.StdCall,
		SetLastError = true,
		EntryPoint = "WaitForSingleObject")]
	[MethodImplAttribute(MethodImplOptions.Unmanaged)]
	public unsafe extern static uint WaitForSingleObject(void* hHandle,
		uint dwMilliseconds);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll",
		CallingConvention = CallingConvention.Cdecl,
		SetLastError = true,
		EntryPoint = "strlen")]
	[MethodImplAttribute(MethodImplOptions.Unmanaged)]
	public unsafe extern static uint strlen(sbyte* str);

	internal unsafe static void MarshalString(string s, sbyte* strBuf)
	{
		sbyte* ansiString = (sbyte*)Marshal.StringToHGlobalAnsi(s);
		strcpy(strBuf, ansiString);
		Marshal.FreeHGlobal((IntPtr)ansiString);
	}

	internal unsafe static void Main()
	{
		new Thread(startGUI).Start();
		// A fixed 1024-byte stack buffer; its size goes to GetString so the form trims text to fit
		// it.
		sbyte* buf = stackalloc sbyte[1024];
		int length;
		// A return of 0 means nothing new or no form open yet, and polling continues; 1 means an
		// empty string plus its terminator, which ends the loop.
		while ((length = GetString(buf, 1024)) != 1)
		{
			if (length > 0)
			{
				Console.WriteLine(new string(buf));
			}
			Thread.Sleep(100);
		}
		stopGUI();
	}

	internal static void startGUI()
	{
		Application.Run(new StringOut.StringInputForm());
	}

	internal static void stopGUI()
	{
		Application.OpenForms[0].Close();
	}

	internal unsafe static int GetString(sbyte* strbuf, int bufferSize)
	{
		// Until the GUI thread has opened the form, OpenForms is empty, so this reports "nothing
		// yet" instead of indexing an empty collection.
		if (Application.OpenForms.Count == 0)
		{
			return 0;
		}
		else
		{
			return ((StringOut.StringInputForm)Application.OpenForms[0]).getString(strbuf, bufferSize);
		}
	}
}

namespace StringOut
{
	public class StringInputForm : Form
	{
		private unsafe void* mutex;
		private Button button1;
		private TextBox textBox1;
		public static Queue queue1;
		private Container components;
		private bool buttonPushed;
		private string textBuf;

		public unsafe StringInputForm()
		{
			bool callSuccessful = false;
			try
			{
				InitializeComponent();
				queue1 = new Queue();
				// An unnamed mutex, not initially owned, that serialises buttonPushed and textBuf
				// between the click handler and getString.
				mutex = ThisModule.CreateMutexA(null, 0, null);

				callSuccessful = true;
			}
			finally
			{
				// If construction threw, the partly built form is disposed before the exception
				// propagates.
				if (!callSuccessful)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Disposes designer components and closes the mutex handle created in the constructor.
		/// </summary>
		private unsafe void ReleaseResources()
		{
			if (components != null)
			{
				components.Dispose();
			}
			ThisModule.CloseHandle(mutex);
		}

		private unsafe void MarshalString(string s, sbyte* strBuf)
		{
			sbyte* ansiString = (sbyte*)Marshal.StringToHGlobalAnsi(s);
			ThisModule.strcpy(strBuf, ansiString);
			Marshal.FreeHGlobal((IntPtr)ansiString);
		}

		public unsafe int getString(sbyte* strbuf, int size)
		{
			string s = null;
			ThisModule.WaitForSingleObject(mutex, uint.MaxValue);
			if (buttonPushed)
			{
				s = textBuf;
				// Drops trailing characters until the ANSI byte count leaves room for the
				// terminator, e.g. size 4 and "hello": 5 bytes, then 4, then "hel" at 3 bytes
				// stops.
				while (size > 0 && s.Length > 0 && Encoding.Default.GetByteCount(s) >= size)
				{
					s = s.Substring(0, s.Length - 1);
				}
				MarshalString(s, strbuf);
				ThisModule.ReleaseMutex(mutex);
				buttonPushed = false;
				// Returns the bytes written including the terminator, so an empty submission
				// yields 1.
				return (int)(ThisModule.strlen(strbuf) + 1);
			}
			else
			{
				ThisModule.ReleaseMutex(mutex);
				// 0 tells the caller there was no submission since the last read.
				return 0;
			}
		}

		private void InitializeComponent()
		{
			button1 = new Button();
			textBox1 = new TextBox();
			base.SuspendLayout();
			button1.Location = new Point(197, 10);
			button1.Name = "button1";
			button1.Size = new Size(75, 23);
			button1.TabIndex = 0;
			button1.Text = "Submit(&S)";
			button1.UseVisualStyleBackColor = true;
			button1.Click += button1_Click;
			textBox1.Location = new Point(12, 12);
			textBox1.Name = "textBox1";
			textBox1.Size = new Size(179, 19);
			textBox1.TabIndex = 1;
			base.AutoScaleDimensions = new SizeF(6f, 12f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.ClientSize = new Size(284, 50);
			ControlBox = false;
			base.Controls.Add(textBox1);
			base.Controls.Add(button1);
			base.Name = "StringInputForm";
			base.Text = "StringInputForm";
			base.ResumeLayout(false);
			base.PerformLayout();
			buttonPushed = false;
			textBuf = "";
		}

		private unsafe void button1_Click(object sender, EventArgs e)
		{
			ThisModule.WaitForSingleObject(mutex, uint.MaxValue);
			buttonPushed = true;
			// The text is captured together with the flag under the mutex, so getString never sees
			// the flag set without the matching text.
			textBuf = textBox1.Text;
			ThisModule.ReleaseMutex(mutex);
		}

		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// When disposing is true, the mutex and components are released first; the finally
			// block still runs the base disposal if releasing throws.
			if (disposing)
			{
				try
				{
					ReleaseResources();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}
	}
}
