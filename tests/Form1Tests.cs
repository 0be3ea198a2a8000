/*
 * Points HID_DEVICES at a temporary folder with one device file and opens the form. It checks that
 * only row 1 is enabled and that Send writes a zero byte followed by row 1's nine values to that
 * file. After the file is deleted, a second Send must mark the row not connected.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Sharing this collection with ModuleTests stops xUnit from running both HID_DEVICES tests in
/// parallel.
/// </summary>
[Collection("HID_DEVICES")]
public class Form1Tests
{
    [Fact]
    public void SendWritesTheValuesOfItsRow()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        string device = Path.Combine(folder, "16c0_05df_1");
        File.WriteAllBytes(device, new byte[0]);
        Environment.SetEnvironmentVariable("HID_DEVICES", folder);
        var form = new controllerGUI.Form1();
        form.Show();
        var labels = form.Controls.OfType<Label>().ToArray();
        var buttons = form.Controls.OfType<Button>().ToArray();
        // OfType keeps the order in which controls were added, so values[0] to values[8] are row
        // 1's boxes.
        var values = form.Controls.OfType<NumericUpDown>().ToArray();
        Assert.Equal(new[] { "Controller 1: connected", "Controller 2: not connected", "Controller 3: not connected", "Controller 4: not connected" }, labels.Select(l => l.Text));
        Assert.Equal(new[] { true, false, false, false }, buttons.Select(b => b.Enabled));

        for (int k = 0; k < 9; k++)
            values[k].Value = 10 * k + 5;
        buttons[0].PerformClick();
        Assert.Equal(new byte[] { 0, 5, 15, 25, 35, 45, 55, 65, 75, 85 }, File.ReadAllBytes(device));

        File.Delete(device);
        buttons[0].PerformClick();
        Assert.Equal("Controller 1: not connected", labels[0].Text);
        Assert.False(buttons[0].Enabled);
        form.Close();
        Directory.Delete(folder, true);
    }
}
