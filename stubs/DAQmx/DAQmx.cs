// Stand-in for the DAQ device driver's .NET API: it simulates one device, Dev1, with one
// digital input port, Dev1/port0. A read takes its samples, one byte each, from the file
// named by DAQMX_SIMULATED_INPUT, in order and starting over after its end; without the
// variable every line reads low, and from an empty file a read fails as a port that gives
// no samples would.
using System;
using System.IO;

namespace NationalInstruments.DAQmx
{
    public enum ChannelLineGrouping { OneChannelForAllLines }

    public enum PhysicalChannelTypes { DIPort }

    public enum PhysicalChannelAccess { External }

    public class DaqException : Exception
    {
        public DaqException(string message) : base(message) { }
    }

    public class DaqSystem
    {
        internal static readonly string[] Ports = { "Dev1/port0" };

        public static DaqSystem Local { get; } = new DaqSystem();

        public string[] GetPhysicalChannels(PhysicalChannelTypes types, PhysicalChannelAccess access)
        {
            return Ports;
        }
    }

    public class Task : IDisposable
    {
        public DIChannelCollection DIChannels { get; } = new DIChannelCollection();

        public DaqStream Stream { get; } = new DaqStream();

        // The simulated device reserves nothing for a task, so there is nothing to release.
        public void Dispose() { }
    }

    public class DIChannelCollection
    {
        public void CreateChannel(string physicalChannel, string nameToAssign, ChannelLineGrouping grouping)
        {
            if (Array.IndexOf(DaqSystem.Ports, physicalChannel) < 0)
                throw new DaqException("Physical channel " + physicalChannel + " does not exist on this device.");
        }
    }

    // The device has one port, so a task's stream is always read from Dev1/port0.
    public class DaqStream
    {
    }

    public class DigitalSingleChannelReader
    {
        private readonly byte[] input;
        private int position;

        public DigitalSingleChannelReader(DaqStream stream)
        {
            string path = Environment.GetEnvironmentVariable("DAQMX_SIMULATED_INPUT");
            input = string.IsNullOrEmpty(path) ? new byte[] { 0 } : File.ReadAllBytes(path);
        }

        public byte[] ReadMultiSamplePortByte(int samples)
        {
            if (input.Length == 0)
                throw new DaqException("Dev1/port0 gave no samples before the read timed out.");
            byte[] data = new byte[samples];
            for (int i = 0; i < samples; i++)
            {
                data[i] = input[position];
                position = (position + 1) % input.Length;
            }
            return data;
        }
    }
}
