/*
 * Builds three files in a temporary folder and runs Construct on a struct on the stack. It checks
 * which slots connect and that a send writes to the matched file. It also checks that a missing
 * file or a destroyed struct makes sends fail.
 */
using System;
using System.IO;
using Xunit;

[Collection("HID_DEVICES")]
public unsafe class ModuleTests
{
    [Fact]
    public void ConstructConnectsMatchingDevicesAndSendsReports()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "16C0_05DF_1"), new byte[0]);
        File.WriteAllBytes(Path.Combine(folder, "16c0_0000_2"), new byte[0]);
        File.WriteAllBytes(Path.Combine(folder, "16c0_05df_3"), new byte[0]);
        Environment.SetEnvironmentVariable("HID_DEVICES", folder);
        controller c;
        Module.Construct(&c);
        Assert.Equal(new byte[] { 1, 1, 0, 0 }, new[] { c.Connected[0], c.Connected[1], c.Connected[2], c.Connected[3] });
        // Matching ignores letter case and skips the middle file, and unused slots hold -1.
        Assert.Equal(new[] { 0, 2, -1, -1 }, new[] { c.Index[0], c.Index[1], c.Index[2], c.Index[3] });

        // Slot 2 maps to the third file, which receives a zero byte and then the nine values.
        Assert.True(Module.SendReport2(&c, 1, 2, 3, 4, 5, 6, 7, 8, 9));
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, File.ReadAllBytes(Path.Combine(folder, "16c0_05df_3")));

        File.Delete(Path.Combine(folder, "16C0_05DF_1"));
        Assert.False(Module.SendReport1(&c, 1, 2, 3, 4, 5, 6, 7, 8, 9));
        Assert.Equal(0, c.Connected[0]);

        Module.Destroy(&c);
        // After Destroy this send fails even though the file still exists.
        Assert.False(Module.SendReport2(&c, 1, 2, 3, 4, 5, 6, 7, 8, 9));
        Directory.Delete(folder, true);
    }
}
