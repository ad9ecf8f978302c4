/*
 * Does the file work behind the installer: it finds the game root, checks the game version and the
 * embedded patch by SHA-256, and swaps pak files in the Paks folder. Install writes the embedded
 * resource to a temporary file and verifies it. It then copies any older patch paks into a backup
 * folder and records their names after the payload hash in state.txt. Finally it deletes those
 * paks and moves the payload into place. Uninstall checks that record against OldNames and
 * reverses the swap. The fixture flag skips the game checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

public static class PatchCore
{
    public const string PayloadName = "zzzz_BackboneStories_ChineseFull_P.pak";
    public const string PayloadHash = "17a0a4b6aa4cb7beabdc84ac88f618e5364cb7c8cb5c829b4c2cc74c56eefab7";
    public const string EnglishHash = "8fb5c6cada21ad767d85fd4b86259424f6e955bf8b8e2f2e379241afb9aa54af";
    public const string ChineseHash = "7daa0ac940e56b4c7b853b5b4942d97c6309944f7f64eba0e11bf99ac940e675";
    /// <summary>
    /// These are the names Install backs up and removes and the only names Uninstall accepts in
    /// state.txt. The list includes PayloadName, so an earlier copy of the payload is itself backed
    /// up.
    /// </summary>
    public static readonly string[] OldNames = new[]
    {
        "z_BackboneStories_Repair_P.pak",
        "z_BackboneStories_Voices_P.pak",
        "zz_BackboneStories_InteractionFix_P.pak",
        "zzz_BackboneStories_ConfirmText_P.pak",
        PayloadName
    };

    static string Combine(string root, string rel)
    {
        // Relative paths are written with forward slashes and converted here, so the same literals
        // work with the platform separator.
        return Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
    }

    public static string Paks(string root)
    {
        return Combine(root, "BackboneStories/Content/Paks");
    }

    /// <summary>
    /// Returns lowercase hex without dashes, the same form as the hash constants, so results
    /// compare with plain string equality.
    /// </summary>
    public static string Hash(string p)
    {
        using (var s = File.OpenRead(p))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    }

    public static string HashText(string value)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Accepts the game root, the BackboneStories folder or its Content\Paks folder, with optional
    /// surrounding quotes. For example, given root\BackboneStories\Content\Paks, the main pak is
    /// found there and going up three levels gives root. Given root\BackboneStories, Content\Paks
    /// exists, and its parent is root.
    /// </summary>
    public static string NormalizeRoot(string input)
    {
        string p = input.Trim().Trim('"');
        // The trailing separator is removed so that Directory.GetParent returns the real parent
        // rather than the same folder.
        p = Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
        if (File.Exists(Combine(p, "BackboneStories-Windows.pak")))
            p = Path.GetFullPath(Path.Combine(p, "../../.."));
        else if (Directory.Exists(Combine(p, "Content/Paks")))
            p = Directory.GetParent(p).FullName;
        if (!File.Exists(Combine(Paks(p), "BackboneStories-Windows.pak")))
            throw new Exception("未找到游戏主文件。请选择含 BackboneStories 文件夹的游戏安装目录。");
        return p;
    }

    public static void ValidateGame(string root, bool fixture)
    {
        // In fixture mode the executable, running-process and version checks are all skipped, so a
        // test folder with only the main pak is enough.
        if (fixture) return;
        if (!File.Exists(Combine(root, "BackboneStories/Binaries/Win64/BackboneStories-Win64-Shipping.exe")))
            throw new Exception("目录不完整：未找到游戏程序。");
        // Only a running game process stops the operation. Processes whose name cannot be read, or
        // that exit during the scan, are skipped.
        foreach (var pr in Process.GetProcesses())
        {
            try
            {
                using (pr)
                {
                    string n;
                    try { n = pr.ProcessName; } catch (InvalidOperationException) { continue; }
                    if (n.StartsWith("BackboneStories", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("请保存进度并完全退出游戏，再安装或卸载汉化。");
                }
            }
            catch (InvalidOperationException)
            {
                // The game-running error is also an InvalidOperationException, so it is rethrown
                // here rather than swallowed by the general catch below.
                throw;
            }
            catch { }
        }
        string h = Hash(Combine(Paks(root), "BackboneStories-Windows.pak"));
        // Only the two known main pak hashes pass. For any other version the message includes the
        // computed hash.
        if (h != EnglishHash && h != ChineseHash)
            throw new Exception("此游戏版本未通过兼容性验证，已停止安装。请将游戏版本和主 Pak 的 SHA-256 发给 dr.Obtelio：" + h);
    }

    public static void VerifyBundle()
    {
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ChinesePatch"))
        using (var sha = SHA256.Create())
        {
            if (s == null)
                throw new Exception("安装程序缺少补丁资源。");
            string h = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            if (h != PayloadHash)
                throw new Exception("安装程序资源校验失败，请重新下载。");
        }
    }

    public static void Install(string input, Action<string> status, bool fixture)
    {
        string root = NormalizeRoot(input);
        ValidateGame(root, fixture);
        VerifyBundle();
        string dir = Paks(root);
        string backup = Combine(root, ".drdorr-zh-backup");
        string state = Path.Combine(backup, "state.txt");
        string payload = Path.Combine(dir, PayloadName);

        // An existing backup folder counts as an earlier install only when state.txt and the
        // payload exist and both the payload and the first record line match PayloadHash. Any
        // other leftover backup stops the install, so its contents are not overwritten.
        if (Directory.Exists(backup))
        {
            if (File.Exists(state) && File.Exists(payload) && Hash(payload) == PayloadHash &&
                File.ReadAllLines(state).FirstOrDefault() == PayloadHash)
            {
                status("完整汉化已安装，无需重复安装。");
                return;
            }
            throw new Exception("发现已有安装备份。请先使用本程序卸载，或检查 .drdorr-zh-backup，避免覆盖原备份。");
        }

        // The temp name is unique and is opened with CreateNew, so an existing file is never
        // overwritten. The finally block removes the temp file on every exit.
        string temp = Path.Combine(dir, "drdorr-" + Guid.NewGuid().ToString("N") + ".tmp");
        // This list is fixed before any change, and both the commit steps and the rollback use it.
        string[] old = OldNames.Where(n => File.Exists(Path.Combine(dir, n))).ToArray();
        bool committed = false;
        try
        {
            status("正在写入并校验完整汉化资源……");
            using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("ChinesePatch"))
            using (var dst = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                src.CopyTo(dst);
                // Flush(true) pushes the data to disk before the temp file is hashed and moved.
                dst.Flush(true);
            }
            if (Hash(temp) != PayloadHash) throw new Exception("写入后的补丁校验失败。");

            Directory.CreateDirectory(backup);
            foreach (var n in old) File.Copy(Path.Combine(dir, n), Path.Combine(backup, n), false);
            // The first line holds PayloadHash, then one backed-up name per line, written as UTF-8
            // without a byte order mark.
            File.WriteAllLines(state, new[] { PayloadHash }.Concat(old), new UTF8Encoding(false));
            // From here on the backup is complete, so a failure restores from it. Before this
            // point only partial copies can exist.
            committed = true;

            foreach (var n in old) File.Delete(Path.Combine(dir, n));
            // An earlier payload, if present, was in old and has just been deleted, so the move
            // target is free.
            File.Move(temp, payload);
            if (Hash(payload) != PayloadHash) throw new Exception("安装结果校验失败。");
            status("安装完成，可以启动游戏。");
        }
        catch
        {
            // Rollback after commit removes the new payload and copies each backup back with
            // overwrite. It then deletes state.txt, the backups and the folder.
            if (committed)
            {
                if (File.Exists(payload)) File.Delete(payload);
                foreach (var n in old) File.Copy(Path.Combine(backup, n), Path.Combine(dir, n), true);
                File.Delete(state);
                foreach (var n in old) File.Delete(Path.Combine(backup, n));
                Directory.Delete(backup);
            }
            else if (Directory.Exists(backup) && !File.Exists(state))
            {
                foreach (var n in old)
                {
                    string copied = Path.Combine(backup, n);
                    if (File.Exists(copied)) File.Delete(copied);
                }
                if (!Directory.EnumerateFileSystemEntries(backup).Any()) Directory.Delete(backup);
            }
            throw;
        }
        finally
        {
            // After a successful move the temp file is gone, so this only cleans up after a
            // failure.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public static void Uninstall(string input, Action<string> status, bool fixture)
    {
        string root = NormalizeRoot(input);
        ValidateGame(root, fixture);
        string dir = Paks(root);
        string backup = Combine(root, ".drdorr-zh-backup");
        string state = Path.Combine(backup, "state.txt");
        if (!File.Exists(state)) throw new Exception("此目录没有本安装程序的安装记录。");
        string[] manifest = File.ReadAllLines(state);
        // The record is valid only when its first line is PayloadHash and each other line is a
        // distinct name from OldNames. For example, PayloadHash, A, A has three lines but one
        // distinct name, not two, so it is rejected. An empty file is rejected too.
        bool valid = manifest.Length > 0
            && manifest[0] == PayloadHash
            && !manifest.Skip(1).Any(n => !OldNames.Contains(n))
            && manifest.Skip(1).Distinct().Count() == manifest.Length - 1;
        if (!valid) throw new Exception("安装记录不完整，已停止卸载。");

        string[] restore = manifest.Skip(1).ToArray();
        string payload = Path.Combine(dir, PayloadName);
        // A payload file that no longer matches stops the uninstall. A missing payload is allowed.
        if (File.Exists(payload) && Hash(payload) != PayloadHash)
            throw new Exception("完整补丁已被其他文件替换。请先检查该文件，避免卸载时删除其他补丁。");

        foreach (var n in restore)
        {
            if (!File.Exists(Path.Combine(backup, n))) throw new Exception("备份缺失：" + n);
            // A backed-up PayloadName is expected to be in Paks, because the new payload holds
            // that name. Any other backed-up name found there was added after install.
            if (n != PayloadName && File.Exists(Path.Combine(dir, n)))
                throw new Exception("检测到安装后新增的同名旧补丁，请先移出：" + n);
        }

        status("正在恢复安装前的补丁……");
        // Backups are copied into a staging folder and then moved, so the backup copies stay in
        // place until every file is restored.
        string staged = Path.Combine(backup, "restore-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staged);
        foreach (var n in restore)
            File.Copy(Path.Combine(backup, n), Path.Combine(staged, n));
        // The payload is deleted before the moves, so a backed-up earlier payload can take its
        // name.
        if (File.Exists(payload)) File.Delete(payload);
        foreach (var n in restore)
            File.Move(Path.Combine(staged, n), Path.Combine(dir, n));
        Directory.Delete(staged);
        File.Delete(state);
        foreach (var n in restore) File.Delete(Path.Combine(backup, n));
        // The delete is not recursive, so it needs the staged folder, state.txt and every restored
        // backup already removed.
        Directory.Delete(backup);
        status("已卸载，旧补丁已恢复。");
    }
}
