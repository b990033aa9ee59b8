// Drives the window as a user does, on Xvfb, through the stand-ins in stubs/.
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NationalInstruments.Examples.ReadDigPort;
using Xunit;

public class MainFormTests : IDisposable
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly MainForm form = new MainForm();

    public MainFormTests()
    {
        form.Show();
        Application.DoEvents();
    }

    public void Dispose()
    {
        form.Dispose();
    }

    private T Field<T>(string name)
    {
        return (T)typeof(MainForm).GetField(name, Private).GetValue(form);
    }

    [Fact]
    public void StartListsTheDevicePortAndSelectsIt()
    {
        ComboBox channels = Field<ComboBox>("physicalChannelComboBox");
        Assert.Equal(new object[] { "Dev1/port0" }, channels.Items.Cast<object>());
        Assert.Equal(0, channels.SelectedIndex);
    }
}
