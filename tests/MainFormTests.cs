/*
 * Tests the startup of the main form and the round trip of ConfigUpdate through web.config. The
 * form test uses reflection to redirect a private static registry key path so that construction
 * fails. It then sets ServerName to a second server folder and checks that the form keeps it. The
 * config test edits a copy in a temp folder and reads it back with a fresh instance.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using MultiBase.Service;
using Xunit;

public class MainFormTests : StandInTest
{
    [Fact]
    public void MainForm_StartsOnlyWithItsRegistryKey()
    {
        // The field is private and static, so only reflection can reach it.
        FieldInfo keyPath = typeof(MultiDataInstall.MultiDataInstall).GetField("mRegistryKeyPath",
            BindingFlags.NonPublic | BindingFlags.Static);
        string path = (string)keyPath.GetValue(null);
        keyPath.SetValue(null, path + "_missing");
        try
        {
            Assert.Throws<Exception>(() => new MultiDataInstall.MultiDataInstall());
        }
        finally
        {
            // Restoring it in finally keeps the real key for later tests even when the assertion
            // fails.
            keyPath.SetValue(null, path);
        }

        // The last server chosen is the second one listed: it stays chosen.
        Directory.CreateDirectory(Path.Combine(mServerDir, "..", "zeta"));
        RegistryKey key = Registry.LocalMachine.CreateSubKey(path);
        object serverName = key.GetValue("ServerName");
        key.SetValue("ServerName", "zeta");
        try
        {
            using (MultiDataInstall.MultiDataInstall form = new MultiDataInstall.MultiDataInstall())
            {
                form.Show();
                Assert.Equal("[1005] Multi Data Installer", form.Text);
                Assert.Equal("zeta", key.GetValue("ServerName"));
                form.Close();
            }
        }
        finally
        {
            // Restore the earlier value, or delete the value if there was none before.
            if (serverName != null)
                key.SetValue("ServerName", serverName);
            else
                key.DeleteValue("ServerName");
            key.Close();
        }
    }

    [Fact]
    public void ConfigUpdate_WritesBackWhatInitRead()
    {
        // The copy is edited and read through the current folder, so the web.config in the output
        // folder stays unchanged.
        File.Copy("web.config", Path.Combine(mRoot, "web.config"));
        Directory.SetCurrentDirectory(mRoot);
        ConfigUpdate update = new ConfigUpdate();
        update.Init();
        Assert.Equal("SqlServer", update.mConnectType);
        Assert.True(update.mNTSecurity);
        update.mConnectType = "Access";
        update.mNTSecurity = false;
        update.mServer = "localhost";
        update.mDatabase = "Multi_Test";
        update.mUser = "sa";
        update.mPassword = "secret";
        update.Update();

        // A fresh instance reads back what Update wrote; the catalog path was never set and reads
        // as empty.
        ConfigUpdate read = new ConfigUpdate();
        read.Init();
        Assert.Equal(new object[] { "Access", false, "localhost", "Multi_Test", "sa", "secret", "" },
            new object[] { read.mConnectType, read.mNTSecurity, read.mServer, read.mDatabase,
                read.mUser, read.mPassword, read.mCatalogPath });
    }
}
