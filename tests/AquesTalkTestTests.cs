/*
 * Drives the program's input window from test threads. A helper starts ThisModule.Main or startGUI
 * on its own thread, waits for the first open form to get a handle, then fills textBox1 and clicks
 * button1 through Invoke. Captured console output and GetString's return values show what each
 * submission yields. stopGUI or an empty submission closes the window, and each test waits for the
 * window or its thread to end.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests of one class run one after another: each opens the real window and closes it again.
public unsafe class AquesTalkTestTests
{
	private static void WaitUntil(Func<bool> condition)
	{
		// Polls every 10 ms and fails after 500 tries, so a condition gets about five seconds to
		// become true.
		for (int i = 0; !condition(); i++)
		{
			Assert.True(i < 500, "timed out");
			Thread.Sleep(10);
		}
	}

	private static Form WaitForForm()
	{
		// Invoke needs the form's handle, so a listed form without one is not returned yet.
		WaitUntil(() => Application.OpenForms.Count > 0 && Application.OpenForms[0].IsHandleCreated);
		return Application.OpenForms[0];
	}

	private static void Submit(string text)
	{
		Form form = WaitForForm();
		// Controls may only be touched on the thread that created them, so the text is set and the
		// click performed there.
		form.Invoke((MethodInvoker)delegate
		{
			form.Controls["textBox1"].Text = text;
			((Button)form.Controls["button1"]).PerformClick();
		});
	}

	private static StringWriter StartProgram()
	{
		StringWriter output = new StringWriter();
		// The writer is synchronized because the program's thread writes while the test thread
		// reads the captured text.
		Console.SetOut(TextWriter.Synchronized(output));
		new Thread(ThisModule.Main).Start();
		return output;
	}

	private static Thread StartGUI()
	{
		Thread gui = new Thread(ThisModule.startGUI);
		gui.Start();
		return gui;
	}

	[Fact]
	public void StartGUIOpensInputWindow()
	{
		Thread gui = StartGUI();
		Form form = WaitForForm();
		Assert.Equal("StringInputForm", form.Text);
		Assert.False(form.ControlBox);
		Assert.IsType<TextBox>(form.Controls["textBox1"]);
		Assert.Equal("Submit(&S)", form.Controls["button1"].Text);
		ThisModule.stopGUI();
		Assert.True(gui.Join(5000));
	}

	[Fact]
	public void StartPrintsEachSubmittedTextOnce()
	{
		StringWriter output = StartProgram();
		Submit("hello world");
		WaitUntil(() => output.ToString().Length > 0);
		Submit("かな");
		WaitUntil(() => output.ToString().EndsWith("かな" + Environment.NewLine));
		// The pause gives a repeated print time to appear, so the final comparison would catch it.
		Thread.Sleep(300);
		Submit("");
		WaitUntil(() => Application.OpenForms.Count == 0);
		Assert.Equal("hello world" + Environment.NewLine + "かな" + Environment.NewLine, output.ToString());
	}

	[Fact]
	public void GetStringCutsTextToBufferAndGivesItOnce()
	{
		Thread gui = StartGUI();
		Submit("かなabc");
		sbyte* buf = stackalloc sbyte[16];
		// With a five-byte buffer the call returns 4 and the buffer holds only "か". A second call
		// returns 0, so each submission is handed out once.
		Assert.Equal(4, ThisModule.GetString(buf, 5));
		Assert.Equal("か", new string(buf));
		Assert.Equal(0, ThisModule.GetString(buf, 16));
		ThisModule.stopGUI();
		Assert.True(gui.Join(5000));
	}

	[Fact]
	public void GetStringWithoutWindowGivesNothing()
	{
		sbyte* buf = stackalloc sbyte[16];
		Assert.Equal(0, ThisModule.GetString(buf, 16));
		Thread gui = StartGUI();
		Submit("abc");
		ThisModule.stopGUI();
		Assert.True(gui.Join(5000));
		Assert.Equal(0, ThisModule.GetString(buf, 16));
	}

	[Fact]
	public void EmptySubmissionEndsProgram()
	{
		StringWriter output = StartProgram();
		Submit("");
		WaitUntil(() => Application.OpenForms.Count == 0);
		Assert.Equal("", output.ToString());
	}
}
