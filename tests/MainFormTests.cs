// Drives the window as a user does, on Xvfb, through the stand-ins in stubs/.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NationalInstruments.Examples.ReadDigPort;
using Xunit;

/// <summary>
/// Builds a fresh MainForm for each test, as xUnit makes a new instance per test, and drives it
/// through button clicks, reaching its private controls and DataOut property by reflection. Samples
/// come from the simulated DAQ driver, which reads the file named by DAQMX_SIMULATED_INPUT. WaitFor
/// pumps the message loop until a condition holds or 20 seconds pass. Record starts a recording,
/// waits for the first batch to be shown, stops it and waits for the data file to close.
/// MessageShownBy catches a message box with a timer that polls the open forms.
/// </summary>
public class MainFormTests : IDisposable
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly MainForm form = new MainForm();

    public MainFormTests()
    {
        form.Show();
        // Pumping once lets the handlers queued by Show run before any test reads the controls.
        Application.DoEvents();
    }

    public void Dispose()
    {
        form.Dispose();
    }

    private T Field<T>(string name)
    {
        // GetField returns null for an unknown name, so a renamed field fails here with a
        // NullReferenceException.
        return (T)typeof(MainForm).GetField(name, Private).GetValue(form);
    }

    /// <summary>
    /// DataOut stays null until a recording opens a file; FileStream.CanWrite turns false once it
    /// is closed.
    /// </summary>
    private FileStream DataOut => (FileStream)typeof(MainForm).GetProperty("DataOut", Private).GetValue(form);

    private static void WaitFor(Func<bool> done)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            // Checked before each pump, so a condition that never holds fails the test instead of
            // hanging it.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // Runs the action, pumping events until a message box has been shown; returns its text
    // once it is closed.
    private string MessageShownBy(Action action)
    {
        string shown = null;
        using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            closer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms)
                {
                    if (box != form)
                    {
                        // Any open form other than the main window is taken as the box; closing it
                        // returns control to the code that showed it.
                        shown = (string)box.GetType().GetField("msgbox_text", Private).GetValue(box);
                        box.Close();
                        return;
                    }
                }
            };
            closer.Start();
            // The action may block inside a modal box, but the timer still ticks in that box's own
            // message loop.
            action();
            WaitFor(() => shown != null);
        }
        return shown;
    }

    // Records from the given input bytes with Samples at its minimum until the first batch is
    // shown, then stops and waits for the data file to be closed. Returns the file's path.
    private string Record(byte[] input)
    {
        string inputFile = Path.GetTempFileName();
        File.WriteAllBytes(inputFile, input);
        Environment.SetEnvironmentVariable("DAQMX_SIMULATED_INPUT", inputFile);
        NumericUpDown samples = Field<NumericUpDown>("numericUpDownSamples");
        // The test below expects batches of 50 samples.
        samples.Value = samples.Minimum;
        Field<Button>("recordButton").PerformClick();
        WaitFor(() => Field<Label>("sampleLabel").Text.StartsWith("Time: "));
        Field<Button>("buttonStop").PerformClick();
        // Waiting until the stream can no longer write ensures all records are in the file before
        // it is read.
        WaitFor(() => DataOut != null && !DataOut.CanWrite);
        File.Delete(inputFile);
        Assert.True(Field<Button>("recordButton").Enabled);
        return DataOut.Name;
    }

    [Fact]
    public void StartListsTheDevicePortAndSelectsIt()
    {
        ComboBox channels = Field<ComboBox>("physicalChannelComboBox");
        Assert.Equal(new object[] { "Dev1/port0" }, channels.Items.Cast<object>());
        Assert.Equal(0, channels.SelectedIndex);
    }

    [Fact]
    public void RecordWritesEachSampleAsReadWheelComputesIt()
    {
        // Line 0 is A and line 1 is B; the higher lines are neither. The counter has run for 30
        // days, past where an int count of milliseconds overflows.
        byte[] input = { 0, 1, 2, 3, 4, 0xFC };
        const double uptime = 30 * 24 * 3600;
        // 30 days is 2,592,000 s, or 2,592,000,000 ms, beyond int.MaxValue of 2,147,483,647.
        Environment.SetEnvironmentVariable("QPC_UPTIME_OFFSET", uptime.ToString());
        string path = Record(input);
        // Cleared so later tests run without the offset.
        Environment.SetEnvironmentVariable("QPC_UPTIME_OFFSET", null);
        byte[] data = File.ReadAllBytes(path);
        File.Delete(path);

        const int batch = 50;
        Assert.NotEmpty(data);
        // Each record is 10 bytes: a double time stamp in ms, then booleans for A and B at offsets
        // 8 and 9.
        Assert.Equal(0, data.Length % (batch * 10));
        for (int i = 0; i < data.Length / 10; i++)
        {
            // The driver cycles through the input, so sample 3 reads byte 3, A and B high, and
            // sample 5 reads 0xFC, both low.
            Assert.Equal((input[i % input.Length] & 1) == 1, BitConverter.ToBoolean(data, i * 10 + 8));
            Assert.Equal((input[i % input.Length] & 2) == 2, BitConverter.ToBoolean(data, i * 10 + 9));
            int first = i - i % batch;
            double start = BitConverter.ToDouble(data, first * 10);
            Assert.True(start >= uptime * 1000, "stamped " + start + " ms");
            double step = BitConverter.ToDouble(data, first * 10 + 10) - start;
            Assert.True(step > 0);
            // Stamps in a batch are evenly spaced: sample k of a batch expects start plus k times
            // the gap between its first two stamps.
            Assert.Equal(start + (i % batch) * step, BitConverter.ToDouble(data, i * 10), 1e-4);
        }
    }

    [Fact]
    public void RecordOnAChannelTheDeviceLacksShowsTheErrorAndStaysReady()
    {
        // The device lists only Dev1/port0, so creating this channel throws a DaqException naming
        // it.
        Field<ComboBox>("physicalChannelComboBox").Text = "Dev1/port9";
        string shown = MessageShownBy(() => Field<Button>("recordButton").PerformClick());
        Assert.Contains("Dev1/port9", shown);
        Assert.True(Field<Button>("recordButton").Enabled);
        Assert.False(Field<Button>("buttonStop").Enabled);
        Assert.Null(DataOut);
    }

    [Fact]
    public void RecordShowsAReadErrorAndClosesTheFile()
    {
        // An empty input is a port that gives no samples, so the first read fails.
        string inputFile = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("DAQMX_SIMULATED_INPUT", inputFile);
        // The data file is opened before the read fails, so DataOut is not null afterwards.
        string shown = MessageShownBy(() => Field<Button>("recordButton").PerformClick());
        File.Delete(inputFile);
        File.Delete(DataOut.Name);
        Assert.Contains("no samples", shown);
        Assert.False(DataOut.CanWrite);
    }

    [Fact]
    public void OpenDataSelectsTheLastRecordedFile()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        string noted = Path.Combine(folder, "arguments");
        // This script stands in for explorer.exe on PATH and appends its arguments to the noted
        // file.
        File.WriteAllText(Path.Combine(folder, "explorer.exe"), "#!/bin/sh\necho \"$*\" >> " + noted + "\n");
        Process.Start("chmod", "+x " + Path.Combine(folder, "explorer.exe")).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));

        Button open = Field<Button>("buttonOpenDataFolder");
        // The assertion below expects a single line, so this click before any recording must add
        // none.
        open.PerformClick();
        string path = Record(new byte[] { 1 });
        File.Delete(path);
        open.PerformClick();
        // Waiting for the newline ensures the script has finished writing its line.
        WaitFor(() => File.Exists(noted) && File.ReadAllText(noted).EndsWith("\n"));
        Assert.Equal("/select, " + path + "\n", File.ReadAllText(noted));
    }
}
