/*
 * Tests for PatchCore's install, uninstall, path and game checks, and for InstallerForm, all run
 * against folders built under a fresh temp directory. Game lays out a game tree with the main pak
 * and any old paks. Snap turns a whole tree into one string, so a refused or repeated operation
 * can be shown to leave the disk exactly as it was. The said list gathers every message PatchCore
 * reports through its callback, and the tests read the last one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class Tests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, which Dispose
    /// deletes recursively.
    /// </summary>
    readonly string tmp = Path.Combine(Path.GetTempPath(), "zh-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// said.Add is passed to Install and Uninstall as the message sink, and said.Last() is the
    /// final status.
    /// </summary>
    readonly List<string> said = new List<string>();
    public void Dispose() { Directory.Delete(tmp, true); }

    // A stand-in game folder under tmp, with the main pak, optionally the Shipping exe, and old paks.
    string Game(string name, bool exe, params string[] old)
    {
        string root = Path.Combine(tmp, name), paks = PatchCore.Paks(root);
        Directory.CreateDirectory(paks);
        File.WriteAllText(Path.Combine(paks, "BackboneStories-Windows.pak"), "main");
        if (exe)
        {
            Directory.CreateDirectory(Path.Combine(root, "BackboneStories/Binaries/Win64"));
            File.WriteAllText(Path.Combine(root, "BackboneStories/Binaries/Win64/BackboneStories-Win64-Shipping.exe"), "");
        }
        // Each old pak holds "old " plus its own name, so a restored or backed-up copy can be
        // matched to its source by content.
        foreach (var n in old) File.WriteAllText(Path.Combine(paks, n), "old " + n);
        return root;
    }

    /// <summary>
    /// Paths are sorted so that equal trees give equal strings whatever the enumeration order.
    /// Files carry ":" and their contents, and directories appear as bare paths.
    /// </summary>
    static string Snap(string root)
    {
        return string.Join("\n", Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).OrderBy(f => f)
            .Select(f => File.Exists(f) ? f + ":" + File.ReadAllText(f) : f));
    }

    static string Backup(string root) { return Path.Combine(root, ".drdorr-zh-backup"); }

    [Fact]
    public void Install_BacksUpOldPaksRecordsStateAndSkipsRepeat()
    {
        string root = Game("g", false, PatchCore.OldNames[0], PatchCore.OldNames[1]), paks = PatchCore.Paks(root);
        PatchCore.Install(root, said.Add, true);
        // The record's first line is the payload hash, followed by the backed-up names in the
        // order they were found.
        Assert.Equal(new[] { PatchCore.PayloadHash, PatchCore.OldNames[0], PatchCore.OldNames[1] }, File.ReadAllLines(Path.Combine(Backup(root), "state.txt")));
        Assert.Equal("old " + PatchCore.OldNames[1], File.ReadAllText(Path.Combine(Backup(root), PatchCore.OldNames[1])));
        Assert.False(File.Exists(Path.Combine(paks, PatchCore.OldNames[0])));
        Assert.Equal(PatchCore.PayloadHash, PatchCore.Hash(Path.Combine(paks, PatchCore.PayloadName)));
        Assert.Equal("安装完成，可以启动游戏。", said.Last());
        // A second Install must report it is already installed and change nothing, down to file
        // contents.
        string before = Snap(root);
        PatchCore.Install(root, said.Add, true);
        Assert.Equal("完整汉化已安装，无需重复安装。", said.Last());
        Assert.Equal(before, Snap(root));
    }

    [Fact]
    public void Uninstall_RestoresEveryOldPakIncludingAnOlderPayload()
    {
        // A PayloadName file already in paks counts as an older payload: Install backs it up, and
        // Uninstall must put it back as it was.
        string root = Game("g", false, PatchCore.OldNames[2], PatchCore.PayloadName), before = Snap(root);
        PatchCore.Install(root, said.Add, true);
        PatchCore.Uninstall(root, said.Add, true);
        Assert.Equal(before, Snap(root));
        Assert.Equal("已卸载，旧补丁已恢复。", said.Last());
    }

    [Fact]
    public void Form_FindsGameInSecondSteamLibraryAndRefusesClosingWhileBusy()
    {
        string steam = Path.Combine(tmp, "steam"), lib = Path.Combine(tmp, "lib");
        string game = Game("lib/steamapps/common/Tails The Backbone Preludes", false);
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // The vdf lists two libraries and the game sits only in the second, so discovery has to go
        // past the first.
        File.WriteAllText(Path.Combine(steam, "steamapps/libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + lib + "\"\n\t}\n}\n");
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
        {
            // A null result means SteamPath was absent, so the finally block deletes the value
            // instead of writing it back.
            object was = key.GetValue("SteamPath");
            key.SetValue("SteamPath", steam);
            try
            {
                using (var form = new InstallerForm())
                {
                    Assert.Equal(game, form.Controls.OfType<TextBox>().Single().Text);
                    // busy is private, so it is set through reflection to mimic a running
                    // operation.
                    var busy = typeof(InstallerForm).GetField("busy", BindingFlags.NonPublic | BindingFlags.Instance);
                    form.Show();
                    busy.SetValue(form, true);
                    // While busy, Close is cancelled and the form stays alive. Once busy is
                    // cleared, closing the shown form disposes it.
                    form.Close();
                    Assert.False(form.IsDisposed);
                    busy.SetValue(form, false);
                    form.Close();
                    Assert.True(form.IsDisposed);
                }
            }
            finally
            {
                if (was == null) key.DeleteValue("SteamPath", false); else key.SetValue("SteamPath", was);
            }
        }
    }

    [Fact]
    public void NormalizeRoot_AcceptsRootGameFolderAndQuotedPaks_RefusesOthers()
    {
        string root = Game("g", false);
        Assert.Equal(root, PatchCore.NormalizeRoot(root));
        Assert.Equal(root, PatchCore.NormalizeRoot(Path.Combine(root, "BackboneStories")));
        // Surrounding spaces and quotes are stripped, and a paks path resolves up to the game
        // root.
        Assert.Equal(root, PatchCore.NormalizeRoot(" \"" + PatchCore.Paks(root) + "\" "));
        Assert.Throws<Exception>(() => PatchCore.NormalizeRoot(tmp));
    }

    [Fact]
    public void ValidateGame_RefusesMissingExeRunningGameAndUnknownBuild()
    {
        Assert.Contains("未找到游戏程序", Assert.Throws<Exception>(() => PatchCore.ValidateGame(Game("a", false), false)).Message);
        string root = Game("b", true), sleep = Path.Combine(tmp, "BackboneStories-Win64-Shipping");
        // The copied process runs under the Shipping executable's name. ValidateGame must throw
        // InvalidOperationException while it runs, and finally kills and reaps it.
        File.Copy("/bin/sleep", sleep);
        using (var game = Process.Start(sleep, "60"))
        {
            try { Assert.Throws<InvalidOperationException>(() => PatchCore.ValidateGame(root, false)); }
            finally { game.Kill(); game.WaitForExit(); }
        }
        string hash = PatchCore.Hash(Path.Combine(PatchCore.Paks(root), "BackboneStories-Windows.pak"));
        bool done = false; // other processes exiting during the scan are not the game
        // The churn thread keeps starting and ending short processes, so the scan meets processes
        // that exit mid-enumeration. Across 20 runs, each failure must still be the unknown-build
        // error ending in the main pak's hash.
        var churn = new System.Threading.Thread(() => { while (!done) using (var p = Process.Start("/bin/true")) p.WaitForExit(); });
        churn.Start();
        try { for (int i = 0; i < 20; i++) Assert.EndsWith(hash, Assert.Throws<Exception>(() => PatchCore.ValidateGame(root, false)).Message); }
        finally { done = true; churn.Join(); }
    }

    [Fact]
    public void Install_RefusesLeftoverBackupWithoutRecord()
    {
        string root = Game("g", false, PatchCore.OldNames[0]);
        // A backup folder with no state.txt must make Install throw before it moves anything.
        Directory.CreateDirectory(Backup(root));
        string before = Snap(root);
        Assert.Throws<Exception>(() => PatchCore.Install(root, said.Add, true));
        Assert.Equal(before, Snap(root));
    }

    [Fact]
    public void Uninstall_RefusesBadRecordReplacedPayloadReturnedOldPakAndMissingBackup()
    {
        // Each case breaks one thing after install: the record is deleted, the record gains an
        // extra name, the payload is overwritten, an old pak returns to paks, or a backed-up copy
        // is removed.
        var cases = new Action<string>[]
        {
            r => File.Delete(Path.Combine(Backup(r), "state.txt")),
            r => File.AppendAllText(Path.Combine(Backup(r), "state.txt"), "BackboneStories-Windows.pak\n"),
            r => File.WriteAllText(Path.Combine(PatchCore.Paks(r), PatchCore.PayloadName), "other"),
            r => File.WriteAllText(Path.Combine(PatchCore.Paks(r), PatchCore.OldNames[0]), "again"),
            r => File.Delete(Path.Combine(Backup(r), PatchCore.OldNames[0])),
        };
        for (int i = 0; i < cases.Length; i++)
        {
            // Each case gets its own folder, so the damage from one case cannot leak into another.
            string root = Game("g" + i, false, PatchCore.OldNames[0]);
            PatchCore.Install(root, said.Add, true);
            cases[i](root);
            // The snapshot is taken after the damage, so a refusing Uninstall must leave
            // everything untouched.
            string before = Snap(root);
            Assert.Throws<Exception>(() => PatchCore.Uninstall(root, said.Add, true));
            Assert.Equal(before, Snap(root));
        }
    }
}
