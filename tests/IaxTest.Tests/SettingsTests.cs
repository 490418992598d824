/*
 * Checks two behaviours of the per-user settings store. Profile secrets reach settings.json only
 * in protected form, yet load back as plain text. Files in the folder named by
 * AppIdentity.IaxDeskFolder are carried into the current folder once, after which changes left in
 * the earlier folder are not read.
 */
namespace IaxTest.Tests;

public class SettingsTests
{
    [Fact]
    public void ProfileSecretsAreSavedOnlyProtectedAndComeBack()
    {
        var s = new AppSettings();
        s.Profiles.Add(new NodeProfile { Name = "home", Node = "2000", Secret = "node-pass-1", AmiSecret = "ami-pass-2" });
        s.Save();

        // Reading the raw file shows exactly what reached disk, so neither secret may appear in it
        // as plain text.
        var json = File.ReadAllText(Path.Combine(AppSettings.Dir, "settings.json"));
        Assert.DoesNotContain("node-pass-1", json);
        Assert.DoesNotContain("ami-pass-2", json);

        // Load reads that same file back, and Single also proves exactly one profile was saved.
        var back = AppSettings.Load().Profiles.Single();
        Assert.Equal("node-pass-1", back.Secret);
        Assert.Equal("ami-pass-2", back.AmiSecret);
    }

    [Fact]
    public void EarlierFolderIsCarriedOverOnce()
    {
        var current = Path.Combine(AppIdentity.AppData, AppIdentity.Folder);
        var old = Path.Combine(AppIdentity.AppData, AppIdentity.IaxDeskFolder);
        // Deleting the current folder first makes the carry-over happen in this test, whatever
        // earlier tests left behind.
        if (Directory.Exists(current)) Directory.Delete(current, true);
        Directory.CreateDirectory(Path.Combine(old, "logs"));
        File.WriteAllText(Path.Combine(old, "footswitch.cfg"), "1,4");
        File.WriteAllText(Path.Combine(old, "logs", "a.log"), "x");
        try
        {
            // Dir must name the current folder even though at this point only the earlier one
            // holds files.
            Assert.Equal(current, AppSettings.Dir);
            // The carried-over "1,4" is read back from the current folder as (1, 4).
            Assert.Equal((1, 4), PttConfig.LoadSaved());
            Assert.True(File.Exists(Path.Combine(current, "logs", "a.log")));

            // Once: a later change in the earlier folder stays there.
            File.WriteAllText(Path.Combine(old, "footswitch.cfg"), "2,5");
            Assert.Equal((1, 4), PttConfig.LoadSaved());
        }
        finally
        {
            Directory.Delete(old, true);
            Directory.Delete(current, true);
        }
    }
}
