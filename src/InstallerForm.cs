/*
 * A Windows Forms front end that finds the game folder from Steam's registry entries and library
 * list, lets the user edit or browse for it, and runs the patch install or uninstall on a worker
 * thread. While Run has work in progress, every input control is disabled and busy is set, which
 * blocks closing the window. Status text from the worker is posted back to the UI thread. A named
 * mutex keyed on the hashed, lower-cased full path stops two instances from working on the same
 * folder at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

public class InstallerForm : Form {
    private bool busy;
    /// <summary>
    /// Closing is cancelled while busy is true. Run clears busy in its finally block, so the window
    /// can close again after success or failure.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) { if (busy) e.Cancel = true; base.OnFormClosing(e); }
    TextBox folder = new TextBox(); Label status = new Label();
    Button install = new Button(), uninstall = new Button(), browse = new Button();
    ProgressBar progress = new ProgressBar();
    public InstallerForm() {
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text = "浣熊硬探2 · 完整汉化安装程序 | dr.Obtelio";
        ClientSize = new Size(680, 378);
        // Setting the maximum equal to the minimum makes the window a fixed size. The outer size
        // is larger than ClientSize to allow for the borders and title bar.
        MinimumSize = new Size(696, 417); MaximumSize = MinimumSize;
        StartPosition = FormStartPosition.CenterScreen; Font = new Font("Microsoft YaHei UI", 10F);
        BackColor = Color.FromArgb(244, 246, 250);
        Label t = new Label { Text = "浣熊硬探2 · 完整汉化补丁", Font = new Font(Font.FontFamily, 21F, FontStyle.Bold), Location=new Point(28,24), Size=new Size(620,45) }; Controls.Add(t);
        Label sub = new Label { Text = "Steam Windows · 2026.11.27", Location=new Point(30,83), Size=new Size(620,25) }; Controls.Add(sub);
        Label f = new Label { Text="游戏安装目录", Location=new Point(30,121), AutoSize=true }; Controls.Add(f);
        // FindGame returns an empty string when no install is found, which leaves the user to type
        // a path or browse for one.
        folder.SetBounds(30,150,510,30); folder.Text=FindGame(); Controls.Add(folder);
        browse.Text="选择目录"; browse.SetBounds(552,147,100,34); browse.Click += (s,e)=>{ using (var d=new FolderBrowserDialog{Description="选择浣熊硬探2的安装目录", SelectedPath=folder.Text}) if(d.ShowDialog(this)==DialogResult.OK) folder.Text=d.SelectedPath;}; Controls.Add(browse);
        install.Text="安装汉化"; install.SetBounds(30,200,180,43); install.BackColor=Color.FromArgb(248,120,53); install.FlatStyle=FlatStyle.Flat; install.Click += async (s,e)=>await Run(false); Controls.Add(install);
        uninstall.Text="卸载并恢复"; uninstall.SetBounds(224,200,160,43); uninstall.Click += async (s,e)=>await Run(true); Controls.Add(uninstall);
        progress.SetBounds(30,258,620,8); Controls.Add(progress);
        status.Text="安装前请保存并退出游戏。"; status.SetBounds(30,277,620,38); Controls.Add(status);
        // LinkArea starts at character 5, just after the label prefix, and spans the address's
        // length, so only the address is clickable.
        LinkLabel link = new LinkLabel { Text="发布页面：https://patch-site.example/tails-backbone-preludes-zh/", Location=new Point(30,323), Size=new Size(620,23), Font=new Font(Font.FontFamily,9F), LinkArea=new LinkArea(5,"https://patch-site.example/tails-backbone-preludes-zh/".Length) };
        // If the shell cannot open the page, the address is shown in a message box instead.
        link.LinkClicked += (s,e)=>{ try { Process.Start(new ProcessStartInfo("https://patch-site.example/tails-backbone-preludes-zh/") { UseShellExecute=true }); } catch { MessageBox.Show(this, "https://patch-site.example/tails-backbone-preludes-zh/", "发布页面"); } };
        Controls.Add(link);
        Label mail = new Label { Text="反馈：feedback@patch-site.example", ForeColor=Color.FromArgb(90,100,118), Location=new Point(30,350), Size=new Size(620,22), Font=new Font(Font.FontFamily,9F) }; Controls.Add(mail);
    }
    /// <summary>
    /// Collects Steam roots from the SteamPath or InstallPath value under both hives and both
    /// registry views, then adds each library listed in libraryfolders.vdf. Returns the first
    /// common folder, among three candidate names, that holds the main pak, or an empty string.
    /// </summary>
    string FindGame() {
        var libs=new List<string>();
        foreach(var k in new[]{Microsoft.Win32.Registry.CurrentUser,Microsoft.Win32.Registry.LocalMachine})
            foreach(string p in new[]{@"Software\Valve\Steam",@"Software\WOW6432Node\Valve\Steam"}) using(var key=k.OpenSubKey(p)){ string v=key==null?null:(key.GetValue("SteamPath") ?? key.GetValue("InstallPath")) as string; if(!string.IsNullOrEmpty(v)) libs.Add(v); }
        // The loop runs over a snapshot made with ToArray, because matches are appended to libs
        // inside the loop. Doubled backslashes from the VDF escaping are collapsed into single
        // ones.
        foreach(string b in libs.ToArray()){ string f=Path.Combine(b,"steamapps/libraryfolders.vdf"); if(File.Exists(f)) foreach(Match m in Regex.Matches(File.ReadAllText(f), "\"path\"\\s+\"([^\"]+)\"")) libs.Add(m.Groups[1].Value.Replace(@"\\",@"\")); }
        // Distinct drops roots found in both the registry and the VDF. The comparison is
        // case-sensitive, so paths that differ only in case are probed twice.
        foreach(string b in libs.Distinct()) foreach(string n in new[]{"Tails The Backbone Preludes","Tails Noir Preludes","Tails The Backbone Preludes_debug"}){ string g=Path.Combine(b,"steamapps/common/"+n); if(File.Exists(Path.Combine(PatchCore.Paks(g),"BackboneStories-Windows.pak"))) return g; }
        return "";
    }
    async Task Run(bool remove) {
        string p=folder.Text;
        if (string.IsNullOrWhiteSpace(p)){MessageBox.Show(this,"请先选择游戏安装目录。");return;}
        busy=true; folder.Enabled=browse.Enabled=uninstall.Enabled=install.Enabled=false; progress.Style=ProgressBarStyle.Marquee;
        // Controls may only be touched on the UI thread, so the worker's status updates are posted
        // there with BeginInvoke.
        Action<string> report=t=>BeginInvoke((Action)(()=>status.Text=t));
        // WaitOne(0) tests the mutex without waiting, and the resulting exception reaches the
        // catch below. Hashing the path gives a hex mutex name with no separators. The release
        // runs in finally on the same worker thread that acquired the mutex, as mutex ownership
        // requires.
        try { await Task.Run(()=>{ using (var g=new System.Threading.Mutex(false,@"Local\DrObtelioTailsChinese-"+PatchCore.HashText(Path.GetFullPath(p).ToLowerInvariant()))){ if(!g.WaitOne(0)) throw new Exception("此目录已有安装操作正在执行，请稍后再试。"); try{ if(remove) PatchCore.Uninstall(p,report,false); else PatchCore.Install(p,report,false);}finally{g.ReleaseMutex();} } }); }
        catch(Exception ex){ status.Text=ex.Message; MessageBox.Show(this,ex.Message,"未完成",MessageBoxButtons.OK,MessageBoxIcon.Information); }
        finally { busy=false; folder.Enabled=browse.Enabled=uninstall.Enabled=install.Enabled=true; progress.Style=ProgressBarStyle.Blocks; }
    }
    /// <summary>
    /// Windows Forms and the folder browser dialog need the STA thread model declared here.
    /// </summary>
    [STAThread] public static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new InstallerForm());}
}
