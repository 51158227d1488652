/*
 * Downloads and launches a setup program from an update feed in a small dark-themed WinForms
 * window. Check fetches a JSON manifest from the feed and reads the installed version from the
 * Inno Setup uninstall registry entry. It then either reports that the machine is current or goes
 * on to Download. Download streams each listed part in order into one temp file while hashing it,
 * checks size and SHA-256 against the manifest, then starts the setup with a language switch from
 * Strings and closes. The field _next, set through Buttons, tells the main button whether to
 * re-run Check, re-run Download or close the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

// Track2go installer.
// Flow: load the update manifest, compare with the version in the Windows
// Programs list, then download the setup parts, verify the rebuilt setup
// and hand it to Inno Setup.

[DataContract]
internal class Manifest
{
    /// <summary>
    /// Version is parsed with System.Version for comparison, Size is the byte length of the rebuilt
    /// setup, Sha256 is its hex digest compared case-insensitively, and Parts are feed-relative
    /// paths downloaded and joined in array order.
    /// </summary>
    [DataMember(Name = "version")] public string Version;
    [DataMember(Name = "size")]    public long Size;
    [DataMember(Name = "sha256")]  public string Sha256;
    [DataMember(Name = "parts")]   public string[] Parts;
}

internal static class Strings
{
    /// <summary>
    /// Maps a culture to a Tables key. Chinese cultures named zh-Hant or with a traditional region,
    /// such as zh-HK, give zh-TW, and all other Chinese gives zh-CN. Other languages use their
    /// two-letter code only when a table exists, so ko-KR gives ko and pt-BR gives en.
    /// </summary>
    private static string LangOf(System.Globalization.CultureInfo c)
    {
        string name = c.Name, two = c.TwoLetterISOLanguageName;
        if (two == "zh")
            return (name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)
                 || name == "zh-TW" || name == "zh-HK" || name == "zh-MO") ? "zh-TW" : "zh-CN";
        // Languages with no table, such as "de", fall back to English. Every table must keep the
        // same 15 entries in the order listed above Tables, because Get indexes by position.
        return Tables.ContainsKey(two) ? two : "en";
    }

    /// <summary>
    /// Index i follows the numbered list above Tables; entries 2, 3, 4 and 7 hold placeholders and
    /// are passed through string.Format by the form.
    /// </summary>
    public static string Get(int i) { return Tables[Lang][i]; }

    // Inno Setup's own language file.
    public static string InnoLang()
    {
        // Only six of the nine table languages have a case here; ko, th and any other value map to
        // en.
        switch (Lang)
        {
            case "zh-TW": return "tc";
            case "zh-CN": return "sc";
            case "ja": return "ja";
            case "es": return "es";
            case "vi": return "vi";
            case "id": return "id";
            default:   return "en";
        }
    }

    // 0 Title, 1 Checking, 2 Installed vX -> Latest vY, 3 Not installed vY,
    // 4 Downloading vY p%, 5 Verifying, 6 Setup opened, 7 Up to date vX,
    // 8 No internet, 9 Incomplete download, 10 Retry, 11 Cancel, 12 Close,
    // 13 Install again, 14 Install.
    private static readonly Dictionary<string, string[]> Tables = new Dictionary<string, string[]>
    {
        {"en",    new[]{"Valtavan Track2go Installer", "Checking for the latest version…", "Installed: v{0}   →   Latest: v{1}", "Track2go is not installed on this computer yet. Latest: v{0}", "Downloading Track2go v{0}…  {1}%", "Checking the download…", "The Track2go setup has opened. Follow it to finish the installation.", "This computer already has the latest version (v{0}).", "Cannot reach the Track2go update site. Make sure this computer is on the internet (not on Valtavan_Track2go), then press Retry.", "The download was incomplete. Press Retry.", "Retry", "Cancel", "Close", "Install again", "Install"}},
        {"zh-TW", new[]{"Valtavan Track2go 安裝程式", "正在查詢最新版本…", "目前安裝：v{0}　→　最新版：v{1}", "這台電腦還沒有安裝 Track2go。最新版：v{0}", "正在下載 Track2go v{0}…　{1}%", "正在核對檔案…", "Track2go 安裝畫面已開啟，請照畫面完成安裝。", "這台電腦已經是最新版（v{0}）。", "連不上 Track2go 更新站。請確認這台電腦有網路（不要連 Valtavan_Track2go），再按「重試」。", "下載的檔案不完整，請按「重試」。", "重試", "取消", "關閉", "重新安裝", "安裝"}},
        {"zh-CN", new[]{"Valtavan Track2go 安装程序", "正在查询最新版本…", "当前安装：v{0}　→　最新版：v{1}", "这台电脑还没有安装 Track2go。最新版：v{0}", "正在下载 Track2go v{0}…　{1}%", "正在核对文件…", "Track2go 安装界面已打开，请按界面完成安装。", "这台电脑已经是最新版（v{0}）。", "连不上 Track2go 更新站。请确认这台电脑有网络（不要连 Valtavan_Track2go），再按「重试」。", "下载的文件不完整，请按「重试」。", "重试", "取消", "关闭", "重新安装", "安装"}},
        {"ja",    new[]{"Valtavan Track2go インストーラー", "最新バージョンを確認しています…", "インストール済み：v{0}　→　最新：v{1}", "このPCには Track2go がまだありません。最新：v{0}", "Track2go v{0} をダウンロード中…　{1}%", "ファイルを確認しています…", "Track2go のセットアップが開きました。画面に従ってインストールを完了してください。", "このPCはすでに最新版です（v{0}）。", "Track2go の更新サイトに接続できません。インターネットに接続して（Valtavan_Track2go ではなく）、「再試行」を押してください。", "ダウンロードが不完全です。「再試行」を押してください。", "再試行", "キャンセル", "閉じる", "再インストール", "インストール"}},
        {"ko",    new[]{"Valtavan Track2go 설치 프로그램", "최신 버전을 확인하는 중…", "설치됨: v{0}   →   최신: v{1}", "이 컴퓨터에는 아직 Track2go가 없습니다. 최신: v{0}", "Track2go v{0} 다운로드 중…  {1}%", "파일을 확인하는 중…", "Track2go 설치 화면이 열렸습니다. 화면에 따라 설치를 완료하세요.", "이 컴퓨터는 이미 최신 버전입니다(v{0}).", "Track2go 업데이트 사이트에 연결할 수 없습니다. 인터넷에 연결한 뒤(Valtavan_Track2go 아님) [다시 시도]를 누르세요.", "다운로드가 완전하지 않습니다. [다시 시도]를 누르세요.", "다시 시도", "취소", "닫기", "다시 설치", "설치"}},
        {"es",    new[]{"Instalador de Valtavan Track2go", "Buscando la última versión…", "Instalada: v{0}   →   Última: v{1}", "Track2go aún no está instalado en este equipo. Última: v{0}", "Descargando Track2go v{0}…  {1}%", "Comprobando la descarga…", "Se abrió el instalador de Track2go. Siga los pasos para terminar.", "Este equipo ya tiene la última versión (v{0}).", "No se puede conectar con el sitio de actualizaciones. Conecte el equipo a internet (no a Valtavan_Track2go) y pulse Reintentar.", "La descarga está incompleta. Pulse Reintentar.", "Reintentar", "Cancelar", "Cerrar", "Reinstalar", "Instalar"}},
        {"vi",    new[]{"Trình cài đặt Valtavan Track2go", "Đang kiểm tra phiên bản mới nhất…", "Đã cài: v{0}   →   Mới nhất: v{1}", "Máy này chưa cài Track2go. Mới nhất: v{0}", "Đang tải Track2go v{0}…  {1}%", "Đang kiểm tra tệp…", "Trình cài đặt Track2go đã mở. Làm theo hướng dẫn để hoàn tất.", "Máy này đã có phiên bản mới nhất (v{0}).", "Không kết nối được trang cập nhật Track2go. Hãy kết nối internet (không phải Valtavan_Track2go) rồi bấm Thử lại.", "Tệp tải về chưa đầy đủ. Bấm Thử lại.", "Thử lại", "Hủy", "Đóng", "Cài lại", "Cài đặt"}},
        {"th",    new[]{"ตัวติดตั้ง Valtavan Track2go", "กำลังตรวจหาเวอร์ชันล่าสุด…", "ที่ติดตั้ง: v{0}   →   ล่าสุด: v{1}", "เครื่องนี้ยังไม่ได้ติดตั้ง Track2go ล่าสุด: v{0}", "กำลังดาวน์โหลด Track2go v{0}…  {1}%", "กำลังตรวจสอบไฟล์…", "เปิดตัวติดตั้ง Track2go แล้ว ทำตามขั้นตอนบนหน้าจอให้เสร็จ", "เครื่องนี้เป็นเวอร์ชันล่าสุดแล้ว (v{0})", "เชื่อมต่อเว็บอัปเดต Track2go ไม่ได้ ตรวจสอบว่าเครื่องต่ออินเทอร์เน็ต (ไม่ใช่ Valtavan_Track2go) แล้วกด ลองอีกครั้ง", "ไฟล์ที่ดาวน์โหลดไม่สมบูรณ์ กด ลองอีกครั้ง", "ลองอีกครั้ง", "ยกเลิก", "ปิด", "ติดตั้งใหม่", "ติดตั้ง"}},
        {"id",    new[]{"Pemasang Valtavan Track2go", "Memeriksa versi terbaru…", "Terpasang: v{0}   →   Terbaru: v{1}", "Track2go belum terpasang di komputer ini. Terbaru: v{0}", "Mengunduh Track2go v{0}…  {1}%", "Memeriksa unduhan…", "Pemasang Track2go sudah terbuka. Ikuti langkahnya sampai selesai.", "Komputer ini sudah versi terbaru (v{0}).", "Tidak dapat terhubung ke situs pembaruan Track2go. Pastikan komputer terhubung ke internet (bukan Valtavan_Track2go), lalu tekan Coba lagi.", "Unduhan tidak lengkap. Tekan Coba lagi.", "Coba lagi", "Batal", "Tutup", "Pasang ulang", "Pasang"}},
    };

    /// <summary>
    /// Lang must stay declared below Tables. Static initializers run in text order, and LangOf reads
    /// Tables, so moving this line above Tables would read a null dictionary.
    /// </summary>
    public static readonly string Lang = LangOf(System.Globalization.CultureInfo.CurrentUICulture);
}

/// <summary>
/// The program's only window; its async handlers resume on the UI thread, while network and file
/// work is moved to Task.Run.
/// </summary>
internal class InstallerForm : Form
{
    /// <summary>
    /// Dark palette shared by the form, the labels and Style; Accent colours the info line and the
    /// primary button.
    /// </summary>
    private static readonly Color Bg = Color.FromArgb(27, 32, 34);
    private static readonly Color Fg = Color.FromArgb(230, 234, 235);
    private static readonly Color Dim = Color.FromArgb(144, 154, 156);
    private static readonly Color Accent = Color.FromArgb(232, 163, 61);

    // Where the installer looks for the manifest.
    private static readonly string Feed = Environment.GetEnvironmentVariable("INSTALLER_FEED") ?? "https://updates.example";
    /// <summary>
    /// Joined as Feed/Channel/latest.json to locate the manifest; part paths are joined to Feed
    /// directly, not under the channel.
    /// </summary>
    private const string Channel = "stable";
    // Inno Setup registers the uninstall entry under the AppId.
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7B1C2A0E-5F4A-4D3B-9C21-0A6E2F3D4C5B}_is1";

    /// <summary>
    /// What the main button does when clicked; OnMain reads it, and only Buttons sets it.
    /// </summary>
    private enum Next { Retry, Install, Close }

    private readonly Label _info;
    private readonly Label _status;
    private readonly ProgressBar _bar;
    private readonly Button _main;
    private readonly Button _close;

    /// <summary>
    /// Created fresh by each Download; the close button cancels it before closing, and it stays
    /// null until the first download starts.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// Last manifest read by Check; Download copies it at the start of each attempt.
    /// </summary>
    private Manifest _manifest;
    private Next _next;

    public InstallerForm()
    {
        Text = Strings.Get(0);
        // A failure to extract the executable's icon only leaves the default form icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 230);
        BackColor = Bg; ForeColor = Fg;
        Font = new Font("Segoe UI", 10f);
        // DPI aware: do not let Windows scale the 560x230 design and clip the
        // buttons off the card on 125-200 % displays.
        AutoScaleMode = AutoScaleMode.Dpi;

        var title = new Label { Text = "Valtavan Track2go", Font = new Font("Segoe UI", 16f, FontStyle.Bold),
            ForeColor = Fg, AutoSize = true, Location = new Point(28, 20) };
        _info = new Label { Location = new Point(30, 62), Size = new Size(500, 24),
            ForeColor = Accent, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
        _status = new Label { Location = new Point(30, 92), Size = new Size(500, 48),
            ForeColor = Dim };
        // Maximum 1000 lets Download report progress in tenths of a percent while the status text
        // shows whole percent.
        _bar = new ProgressBar { Location = new Point(30, 142), Size = new Size(500, 10),
            Maximum = 1000, Style = ProgressBarStyle.Continuous };

        _main = new Button { Location = new Point(370, 172), Size = new Size(160, 38) };
        _close = new Button { Location = new Point(250, 172), Size = new Size(110, 38) };
        Style(_main, true);
        Style(_close, false);
        _main.Click += delegate { OnMain(); };
        _close.Click += delegate { if (_cts != null) _cts.Cancel(); Close(); };

        Controls.AddRange(new Control[] { title, _info, _status, _bar, _main, _close });

        // Starting the check on Shown rather than in the constructor lets the window appear first,
        // with Check filling in the labels.
        Shown += delegate { Check(); };
    }

    /// <summary>
    /// The primary button is filled with Accent and has no border; the secondary one gets a dark
    /// fill and a one-pixel border.
    /// </summary>
    private static void Style(Button b, bool primary)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = primary ? 0 : 1;
        b.FlatAppearance.BorderColor = Color.FromArgb(58, 70, 73);
        b.BackColor = primary ? Accent : Color.FromArgb(36, 43, 46);
        b.ForeColor = primary ? Color.FromArgb(20, 23, 24) : Fg;
        b.Font = new Font("Segoe UI", 10.5f, primary ? FontStyle.Bold : FontStyle.Regular);
        b.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Passing null for main hides the main button, which is how in-progress states leave only the
    /// close button labelled Cancel; _next is still set while the button is hidden.
    /// </summary>
    private void Buttons(string main, Next next, string close)
    {
        _next = next;
        _main.Visible = main != null;
        if (main != null) _main.Text = main;
        _close.Text = close;
    }

    // Version recorded by Inno Setup in the Windows Programs list.
    private static string Installed()
    {
        // The 64-bit view is tried first, then the 32-bit one where a 32-bit install registers on
        // 64-bit Windows. The first non-empty DisplayVersion wins, and a view that throws is
        // skipped.
        RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
        foreach (RegistryView v in views)
        {
            try
            {
                using (RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, v))
                using (RegistryKey k = hk.OpenSubKey(UninstallKey))
                {
                    if (k == null) continue;
                    string ver = k.GetValue("DisplayVersion") as string;
                    if (!string.IsNullOrEmpty(ver)) return ver;
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Compares numerically, so Newer("1.10", "1.9") is true where a string compare would rank them
    /// the other way; if either string fails to parse, such as "v1.2", the result is false.
    /// </summary>
    private static bool Newer(string a, string b)
    {
        Version va, vb;
        return Version.TryParse(a, out va) && Version.TryParse(b, out vb) && va > vb;
    }

    private async void Check()
    {
        _bar.Value = 0;
        _info.Text = "";
        _status.Text = Strings.Get(1);
        Buttons(null, Next.Close, Strings.Get(11));

        try
        {
            // The request runs off the UI thread with a 15 second timeout, and the no-cache header
            // asks any cache on the way for a fresh copy of the manifest.
            _manifest = await Task.Run(() =>
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Feed + "/" + Channel + "/latest.json");
                r.Timeout = 15000; r.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                using (WebResponse w = r.GetResponse())
                using (Stream s = w.GetResponseStream())
                    return (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(s);
            });
            // A manifest with no version or no parts is thrown into the same catch as a network
            // error, so it also shows the no-internet text and offers Retry.
            if (_manifest == null || string.IsNullOrEmpty(_manifest.Version) || _manifest.Parts == null || _manifest.Parts.Length == 0)
                throw new InvalidDataException("manifest");
        }
        catch (Exception)
        {
            _status.Text = Strings.Get(8);
            Buttons(Strings.Get(10), Next.Retry, Strings.Get(12));
            return;
        }

        string installedVersion = Installed();
        // With nothing installed the download starts at once, without asking first.
        if (installedVersion == null)
        {
            _info.Text = string.Format(Strings.Get(3), _manifest.Version);
        }
        else if (Newer(_manifest.Version, installedVersion))
        {
            _info.Text = string.Format(Strings.Get(2), installedVersion, _manifest.Version);
        }
        else
        {
            // Reached when the installed version is equal, newer or unparsable. An installed
            // version newer than the feed leaves only Close, and every other case offers Install
            // again, which runs Download.
            _info.Text = "v" + installedVersion;
            _status.Text = string.Format(Strings.Get(7), installedVersion);
            if (Newer(installedVersion, _manifest.Version)) Buttons(null, Next.Close, Strings.Get(12));
            else Buttons(Strings.Get(13), Next.Install, Strings.Get(12));
            return;
        }

        Download();
    }

    private void OnMain()
    {
        // Retry repeats the whole check, while Install goes straight to Download with the manifest
        // already held.
        if (_next == Next.Retry) { Check(); return; }
        if (_next == Next.Install) { Download(); return; }
        Close();
    }

    private async void Download()
    {
        Buttons(null, Next.Close, Strings.Get(11));
        _cts = new CancellationTokenSource();
        CancellationToken cancelToken = _cts.Token;

        // Each version gets its own file name in a fixed temp folder, and FileMode.Create below
        // overwrites an earlier attempt for the same version.
        string dir = Path.Combine(Path.GetTempPath(), "Track2go-install");
        string setupPath = Path.Combine(dir, "Track2go-Setup-" + _manifest.Version + ".exe");
        // Work from a local copy so this download stays tied to one manifest, even if _manifest is
        // reassigned by a later check.
        Manifest targetManifest = _manifest;
        // Captured on the UI thread so the worker below can post progress back to the controls.
        SynchronizationContext uiContext = SynchronizationContext.Current;

        try
        {
            string hash = await Task.Run(() =>
            {
                Directory.CreateDirectory(dir);
                long done = 0; int last = -1;
                using (SHA256 sha256 = SHA256.Create())
                using (FileStream fs = new FileStream(setupPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[81920];
                    // Parts are appended to one stream in manifest order, so the order of Parts
                    // decides the bytes of the rebuilt setup.
                    foreach (string part in targetManifest.Parts)
                    {
                        // Trimming leading slashes makes "/p/1.bin" and "p/1.bin" both become Feed
                        // + "/p/1.bin".
                        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Feed + "/" + part.TrimStart('/'));
                        r.Timeout = 30000; r.ReadWriteTimeout = 30000;
                        using (WebResponse w = r.GetResponse())
                        using (Stream s = w.GetResponseStream())
                        {
                            int n;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0)
                            {
                                // Checked after each read, so a cancel takes effect within one
                                // buffer; the resulting OperationCanceledException is swallowed
                                // below because the window is already closing.
                                cancelToken.ThrowIfCancellationRequested();
                                fs.Write(buf, 0, n);
                                // Hashing each chunk as it is written avoids reading the file
                                // back, and TransformFinalBlock below completes the digest.
                                sha256.TransformBlock(buf, 0, n, null, 0);
                                done += n;
                                // With Size 50,000,000 and done 12,345,678 this gives 246, shown
                                // as 24%. Min caps a download longer than announced at 1000, and a
                                // zero Size keeps the bar at 0.
                                int permille = targetManifest.Size > 0 ? (int)Math.Min(1000L, done * 1000L / targetManifest.Size) : 0;
                                // Posting only when the value changes limits UI updates to about
                                // one per tenth of a percent, however small the reads are.
                                if (permille != last) { last = permille; uiContext.Post(delegate { _bar.Value = permille;
                                    _status.Text = string.Format(Strings.Get(4), targetManifest.Version, permille / 10); }, null); }
                            }
                        }
                    }
                    sha256.TransformFinalBlock(new byte[0], 0, 0);
                    // On a length mismatch this returns a word that can never equal a 64-character
                    // hex digest, so the compare below fails and shows the incomplete-download
                    // message.
                    if (fs.Length != targetManifest.Size) return "size";
                    // Turns the digest into lowercase hex without dashes, the form compared
                    // against the manifest's Sha256.
                    return BitConverter.ToString(sha256.Hash).Replace("-", "").ToLowerInvariant();
                }
            }, cancelToken);

            _status.Text = Strings.Get(5);
            if (!string.Equals(hash, targetManifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(setupPath); } catch { }
                _status.Text = Strings.Get(9);
                // Next.Install makes Retry repeat only the download, reusing the manifest already
                // held.
                Buttons(Strings.Get(10), Next.Install, Strings.Get(12));
                return;
            }

            // The /LANG switch selects Inno Setup's language file to match the language chosen by
            // Strings.
            ProcessStartInfo startInfo = new ProcessStartInfo(setupPath,
                "/LANG=" + Strings.InnoLang());
            startInfo.UseShellExecute = true;
            Process.Start(startInfo);

            _bar.Value = 1000;
            _status.Text = Strings.Get(6);
            Buttons(null, Next.Close, Strings.Get(12));
            // Leaves the confirmation visible for four seconds before the window closes itself;
            // the started setup is a separate process and keeps running.
            await Task.Delay(4000);
            Close();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Process.Start throws Win32Exception when the setup cannot be started, for example
            // when the elevation prompt is declined, so its system message is shown instead of the
            // network text.
            if (ex is System.ComponentModel.Win32Exception) { _status.Text = ex.Message; Buttons(Strings.Get(10), Next.Install, Strings.Get(12)); return; }
            _status.Text = Strings.Get(8);
            Buttons(Strings.Get(10), Next.Install, Strings.Get(12));
        }
    }

    [STAThread]
    private static void Main()
    {
        // Each protocol is added in its own try so a runtime that rejects Tls13 still keeps Tls12,
        // and |= keeps any protocols already enabled.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13; } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallerForm());
    }
}
