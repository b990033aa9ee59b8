 /*
  * Reads a DAQmx digital port in batches on a background task and writes each sample's timestamp
  * and two low bits to a binary file in the user's Personal folder. Record creates the DAQmx task
  * and starts a loop that calls readWheel, which times the batch with the performance counter,
  * raises UpdateData for the on-screen label and writes the records. The Running flag, set by
  * Record and cleared by Stop, controls that loop. DataOut holds the most recent file, which Open
  * Data shows in Explorer.
  */
 using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using NationalInstruments.DAQmx;
using ZedGraph;
using Label = System.Windows.Forms.Label;
using System.Runtime.InteropServices;

namespace NationalInstruments.Examples.ReadDigPort
{
    /// <summary>
    /// Repeatedly reads a digital port using DAQmx Digital Read Sample Port
    /// and records the samples to a file.
    /// </summary>
    public class MainForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label channelParametersLabel;
        private System.Windows.Forms.Button recordButton;
        private System.Windows.Forms.GroupBox channelParametersGroupBox;
        private System.Windows.Forms.ComboBox physicalChannelComboBox;
        private ZedGraph.ZedGraphControl zedGraphControl1;
        private Label sampleLabel;
        private System.Windows.Forms.Timer timer1;
        private Button buttonStop;
        private Label label2;
        private Label label1;
        private NumericUpDown numericUpDownDeltaSampleTime;
        private NumericUpDown numericUpDownSamples;
        private ToolTip toolTip1;
        private Button buttonOpenDataFolder;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Raised from readWheel on the worker thread, so handlers must move to the UI thread
        /// themselves, as MainForm_UpdateData does.
        /// </summary>
        public event EventHandler<DataEventArguments> UpdateData;

        /// <summary>
        /// Explicit layout puts the 64-bit QuadPart over the two 32-bit halves; GetTimeStamp uses
        /// only QuadPart.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        private struct LARGE_INTEGER
        {
            [FieldOffset(0)]
            public Int64 QuadPart;
            [FieldOffset(0)]
            public UInt32 LowPart;
            [FieldOffset(4)]
            public Int32 HighPart;
        }

        /// <summary>
        /// Null until the first recording's worker creates its file; it is set on the worker thread
        /// and read on the UI thread.
        /// </summary>
        private FileStream DataOut { get; set; }

        /// <summary>
        /// Written on the UI thread by Record and Stop, and read by the worker loop before each
        /// batch.
        /// </summary>
        private bool Running { get; set; }
        [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceCounter", SetLastError = true)]
        private static extern bool QueryPerformanceCounter(out Int64 lpPerformanceCount);

        [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceFrequency", SetLastError = true)]
        private static extern bool QueryPerformanceFrequency(out Int64 frequency);

        public MainForm()
        {
            // Required for Windows Form Designer support.
            this.InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed; 
        /// otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// This method is required for Windows Forms designer support.
        /// Do not change the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.recordButton = new System.Windows.Forms.Button();
            this.channelParametersLabel = new System.Windows.Forms.Label();
            this.channelParametersGroupBox = new System.Windows.Forms.GroupBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.numericUpDownDeltaSampleTime = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownSamples = new System.Windows.Forms.NumericUpDown();
            this.physicalChannelComboBox = new System.Windows.Forms.ComboBox();            
            this.zedGraphControl1 = new ZedGraph.ZedGraphControl();
            this.sampleLabel = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.buttonStop = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.buttonOpenDataFolder = new System.Windows.Forms.Button();
            this.channelParametersGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownDeltaSampleTime)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSamples)).BeginInit();
            this.SuspendLayout();
            // 
            // recordButton
            // 
            this.recordButton.FlatStyle = FlatStyle.System;
            this.recordButton.Location = new System.Drawing.Point(1102, 386);
            this.recordButton.Name = "recordButton";
            this.recordButton.Size = new System.Drawing.Size(292, 58);
            this.recordButton.TabIndex = 0;
            this.recordButton.Text = "&Record";
            this.recordButton.Click += new System.EventHandler(this.recordButton_Click);
            // 
            // channelParametersLabel
            // 
            this.channelParametersLabel.FlatStyle = FlatStyle.System;
            this.channelParametersLabel.Location = new System.Drawing.Point(42, 57);
            this.channelParametersLabel.Name = "channelParametersLabel";
            this.channelParametersLabel.Size = new System.Drawing.Size(291, 38);
            this.channelParametersLabel.TabIndex = 0;
            this.channelParametersLabel.Text = "Physical Channel:";
            // 
            // channelParametersGroupBox
            // 
            this.channelParametersGroupBox.Controls.Add(this.label2);
            this.channelParametersGroupBox.Controls.Add(this.label1);
            this.channelParametersGroupBox.Controls.Add(this.numericUpDownDeltaSampleTime);
            this.channelParametersGroupBox.Controls.Add(this.numericUpDownSamples);
            this.channelParametersGroupBox.Controls.Add(this.physicalChannelComboBox);
            this.channelParametersGroupBox.Controls.Add(this.channelParametersLabel);
            this.channelParametersGroupBox.FlatStyle = FlatStyle.System;
            this.channelParametersGroupBox.Location = new System.Drawing.Point(68, 386);
            this.channelParametersGroupBox.Name = "channelParametersGroupBox";
            this.channelParametersGroupBox.Size = new System.Drawing.Size(884, 172);
            this.channelParametersGroupBox.TabIndex = 1;
            this.channelParametersGroupBox.TabStop = false;
            this.channelParametersGroupBox.Text = "Channel Parameters";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(411, 38);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(200, 64);
            this.label2.TabIndex = 5;
            this.label2.Text = "Time between \r\nsamples";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(452, 124);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(126, 32);
            this.label1.TabIndex = 4;
            this.label1.Text = "Samples";
            // 
            // numericUpDownDeltaSampleTime
            // 
            this.numericUpDownDeltaSampleTime.Location = new System.Drawing.Point(627, 45);
            this.numericUpDownDeltaSampleTime.Maximum = new decimal(new int[] {
            5000,
            0,
            0,
            0});
            this.numericUpDownDeltaSampleTime.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericUpDownDeltaSampleTime.Name = "numericUpDownDeltaSampleTime";
            this.numericUpDownDeltaSampleTime.Size = new System.Drawing.Size(202, 38);
            this.numericUpDownDeltaSampleTime.TabIndex = 3;
            this.toolTip1.SetToolTip(this.numericUpDownDeltaSampleTime, "in ms");
            this.numericUpDownDeltaSampleTime.Value = new decimal(new int[] {
            16,
            0,
            0,
            0});
            // 
            // numericUpDownSamples
            // 
            this.numericUpDownSamples.Location = new System.Drawing.Point(627, 110);
            this.numericUpDownSamples.Maximum = new decimal(new int[] {
            20000,
            0,
            0,
            0});
            this.numericUpDownSamples.Minimum = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this.numericUpDownSamples.Name = "numericUpDownSamples";
            this.numericUpDownSamples.Size = new System.Drawing.Size(202, 38);
            this.numericUpDownSamples.TabIndex = 2;
            this.numericUpDownSamples.Value = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            // 
            // physicalChannelComboBox
            // 
            this.physicalChannelComboBox.Location = new System.Drawing.Point(42, 95);
            this.physicalChannelComboBox.Name = "physicalChannelComboBox";
            this.physicalChannelComboBox.Size = new System.Drawing.Size(353, 39);
            this.physicalChannelComboBox.TabIndex = 1;
            this.physicalChannelComboBox.Text = "Dev1/port0";
            // 
            // zedGraphControl1
            // 
            this.zedGraphControl1.Location = new System.Drawing.Point(31, 14);
            this.zedGraphControl1.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
            this.zedGraphControl1.Name = "zedGraphControl1";
            this.zedGraphControl1.ScrollGrace = 0;
            this.zedGraphControl1.ScrollMaxX = 0;
            this.zedGraphControl1.ScrollMaxY = 0;
            this.zedGraphControl1.ScrollMaxY2 = 0;
            this.zedGraphControl1.ScrollMinX = 0;
            this.zedGraphControl1.ScrollMinY = 0;
            this.zedGraphControl1.ScrollMinY2 = 0;
            this.zedGraphControl1.Size = new System.Drawing.Size(1669, 358);
            this.zedGraphControl1.TabIndex = 3;
            this.zedGraphControl1.UseExtendedPrintDialog = true;
            // 
            // sampleLabel
            // 
            this.sampleLabel.AutoSize = true;
            this.sampleLabel.Location = new System.Drawing.Point(1131, 527);
            this.sampleLabel.Name = "sampleLabel";
            this.sampleLabel.Size = new System.Drawing.Size(93, 32);
            this.sampleLabel.TabIndex = 4;
            this.sampleLabel.Text = "label1";
            // 
            // buttonStop
            // 
            this.buttonStop.Enabled = false;
            this.buttonStop.FlatStyle = FlatStyle.System;
            this.buttonStop.Location = new System.Drawing.Point(1409, 386);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(291, 58);
            this.buttonStop.TabIndex = 5;
            this.buttonStop.Text = "&Stop";
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            // 
            // buttonOpenDataFolder
            // 
            this.buttonOpenDataFolder.Location = new System.Drawing.Point(1102, 458);
            this.buttonOpenDataFolder.Name = "buttonOpenDataFolder";
            this.buttonOpenDataFolder.Size = new System.Drawing.Size(292, 55);
            this.buttonOpenDataFolder.TabIndex = 6;
            this.buttonOpenDataFolder.Text = "Open Data";
            this.buttonOpenDataFolder.UseVisualStyleBackColor = true;
            this.buttonOpenDataFolder.Click += new System.EventHandler(this.buttonOpenDataFolder_Click);
            // 
            // MainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(13, 31);
            this.ClientSize = new System.Drawing.Size(1746, 611);
            this.Controls.Add(this.buttonOpenDataFolder);
            this.Controls.Add(this.buttonStop);
            this.Controls.Add(this.sampleLabel);
            this.Controls.Add(this.zedGraphControl1);
            this.Controls.Add(this.channelParametersGroupBox);
            this.Controls.Add(this.recordButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimumSize = new System.Drawing.Size(541, 458);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Read Digital Port";
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.channelParametersGroupBox.ResumeLayout(false);
            this.channelParametersGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownDeltaSampleTime)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSamples)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.DoEvents();
            Application.Run(new MainForm());
        }

        private void recordButton_Click(object sender, System.EventArgs e)
        {
            // Declared outside the try so the catch can dispose a task whose channel creation
            // failed.
            NationalInstruments.DAQmx.Task digitalReadTask = null;
            try
            {
                digitalReadTask = new NationalInstruments.DAQmx.Task();
                // One channel for all lines makes each sample a single port value; "port0" is only
                // the name given to the virtual channel, whatever port is selected.
                digitalReadTask.DIChannels.CreateChannel(physicalChannelComboBox.Text,
                       "port0", ChannelLineGrouping.OneChannelForAllLines);
                // Set before the worker starts so its first loop check passes.
                Running = true;
                DigitalSingleChannelReader reader = new DigitalSingleChannelReader(digitalReadTask.Stream);

                // The continuation's scheduler is captured here on the UI thread, so a failure in
                // file creation or a DAQmx read shows its inner message in a box on the UI thread.
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        // FileMode.Create truncates an existing file of the same name, and names
                        // only change once per second.
                        string FullName = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + GetFilename();
                        FileStream dataOut = DataOut = new FileStream(FullName, FileMode.Create, FileAccess.Write);
                        BinaryWriter binWriter = new BinaryWriter(dataOut);
                        // Stop only clears the flag, so the batch already in progress is still
                        // read and written before the writer is disposed; a newer recording's file
                        // in DataOut ends this loop too. Both input values are read again on the UI
                        // thread on every pass, so a change made while recording applies to the
                        // next batch.
                        try
                        {
                            while (Running && DataOut == dataOut)
                            {
                                // Invoke waits for the UI thread and returns the decimal boxed as
                                // object, so it is unboxed to decimal before the cast to int.
                                readWheel((int)(decimal)Invoke((Func<decimal>)(() => numericUpDownSamples.Value)), reader, binWriter);
                                // The delay in ms is added after each read, so a pass lasts the
                                // read time plus this value.
                                Thread.Sleep((int)(decimal)Invoke((Func<decimal>)(() => numericUpDownDeltaSampleTime.Value)));
                            }
                        }
                        finally
                        {
                            binWriter.Dispose();
                            dataOut.Dispose();
                            digitalReadTask.Dispose();
                        }
                    }).ContinueWith(t => MessageBox.Show(t.Exception.InnerException.Message), CancellationToken.None,
                        TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
                recordButton.Enabled = false;
                buttonStop.Enabled = true;
            }
            catch (DaqException exception)
            {
                // Only DaqException is caught here; other exceptions leave the handler.
                digitalReadTask?.Dispose();
                MessageBox.Show(exception.Message);
                recordButton.Enabled = true;
            }
            finally
            {
                // Restores the cursor however the handler ends.
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Reads numSamples port bytes in one blocking call and spreads timestamps evenly over the
        /// time the call took. Each record is a double followed by two one-byte bools, 10 bytes per
        /// sample, so 1000 samples add 10,000 bytes.
        /// </summary>
        private void readWheel(int numSamples, DigitalSingleChannelReader reader, BinaryWriter writer)
        {
            Cursor.Current = Cursors.WaitCursor;
            DataElement[] de = new DataElement[numSamples];
            double TimeStamp = GetTimeStamp();
            byte[] byValues = reader.ReadMultiSamplePortByte(numSamples);
            // With a read of 50 ms for 1000 samples the step is 0.05 ms, so sample 10 gets start +
            // 0.5 ms. The Samples control's minimum of 50 keeps the divisor non-zero.
            double timediff = (GetTimeStamp() - TimeStamp) / numSamples;
            for (int i = 0; i < numSamples; i++)
            {
                byte byVal = byValues[i];

                // Bit 0 becomes ChannelA and bit 1 ChannelB; 0x02 gives A false, B true, and
                // higher bits are dropped.
                de[i] = new DataElement
                {
                    TimeStamp = TimeStamp,
                    ChannelA = (byVal & 0x01) == 0x01,
                    ChannelB = (byVal & 0x02) == 0x02
                };
                TimeStamp += timediff;
            }
            // Handlers run before the batch is written, on the worker thread.
            if (UpdateData != null)
                UpdateData(this, new DataEventArguments(de));

            if (writer != null)
            {
                foreach (DataElement de1 in de)
                {
                    writer.Write(de1.TimeStamp);
                    writer.Write(de1.ChannelA);
                    writer.Write(de1.ChannelB);
                }
            }
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            // If no external DI port is found, the designer text "Dev1/port0" stays in the box.
            physicalChannelComboBox.Items.AddRange(DaqSystem.Local.GetPhysicalChannels(
                PhysicalChannelTypes.DIPort, PhysicalChannelAccess.External));

            if (physicalChannelComboBox.Items.Count > 0)
            {
                physicalChannelComboBox.SelectedIndex = 0;
            }
            UpdateData += new EventHandler<DataEventArguments>(MainForm_UpdateData);
            GetTimeStamp();
        }

        private void MainForm_UpdateData(object sender, DataEventArguments e)
        {
            if (this.InvokeRequired)
            {
                Action<object, DataEventArguments> action =  MainForm_UpdateData;
                BeginInvoke(action, new object[] { sender, e });
                return;
            }
            // Shows only the first sample of each batch; batches hold at least 50 elements when
            // sized from the Samples control.
            sampleLabel.Text = $"Time: {e.Data[0].TimeStamp} A={e.Data[0].ChannelA} B={e.Data[0].ChannelB}";
        }

        private string GetFilename()
        {
            DateTime d = DateTime.Now;
            // Month, day, hour, minute and second are zero-padded to two digits, giving
            // wheel_YYYYMMDD_HHMMSS.dat.
            return $"wheel_{d.Year}{d.Month:00}{d.Day:00}_{d.Hour:00}{d.Minute:00}{d.Second:00}.dat";
        }

        private static void openInExplorer(string path)
        {
            // The /select switch opens the containing folder with the file highlighted.
            System.Diagnostics.Process.Start("explorer.exe", "/select, " + path);
        }

        /// <summary>
        /// Splits the counter into whole seconds and a remainder, then converts both to
        /// milliseconds. With frequency 10,000,000 and counter 37,230,500,000: 3723 s gives 1 h, 2
        /// min, 3 s, and remainder 500,000 gives 50 ms, so the result is 3,723,050 ms.
        /// </summary>
        private double GetTimeStamp()
        {
            Int64 Counter;
            LARGE_INTEGER Frequency;
            LARGE_INTEGER Time;

            QueryPerformanceFrequency(out Frequency.QuadPart);
            QueryPerformanceCounter(out Counter);

            Time.QuadPart = Counter / Frequency.QuadPart;
            Int64 Hours, Minutes;
            double Seconds;
            double MilliSeconds;
            Hours = Time.QuadPart / 3600;
            Time.QuadPart = Time.QuadPart - (Hours * 3600);
            Minutes = Time.QuadPart / 60;
            Seconds = Time.QuadPart - (Minutes * 60);
            MilliSeconds = 1000.0 * (Counter % Frequency.QuadPart) / Frequency.QuadPart;

            return Hours * 60 * 60 * 1000 + Minutes * 60 * 1000 + Seconds * 1000 + MilliSeconds;
        }

        private void buttonStop_Click(object sender, EventArgs e)
        {
            Running = false;
            buttonStop.Enabled = false;
            recordButton.Enabled = true;
        }

        private void buttonOpenDataFolder_Click(object sender, EventArgs e)
        {
            // Nothing happens until a recording has created a file; after that the latest file is
            // shown.
            if (DataOut != null)
                openInExplorer(DataOut.Name);
        }
    }

    /// <summary>
    /// One sample: its estimated time in ms and the states of port bits 0 and 1.
    /// </summary>
    public class DataElement
    {
        public double TimeStamp { get; set; }
        public bool ChannelA { get; set; }
        public bool ChannelB { get; set; }
    }

    /// <summary>
    /// Carries one batch from readWheel to UpdateData handlers.
    /// </summary>
    public class DataEventArguments : EventArgs
    {
        public DataElement[] Data { get; set; }

        public DataEventArguments(DataElement[] newdata)
        {
            Data = newdata;
        }
    }
}
