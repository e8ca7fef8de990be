using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// CIRCIR MASAÜSTÜ UYGULAMA AÇKABUĞU (başlatıcı)
/// Uygulamayı YERLEŞİK WebView2 penceresinde açar.
/// Bilgisayarda Microsoft Edge WebView2 Runtime kurulu olmalıdır.
/// </summary>
internal class AnaPencere : Form
{
    /// <summary>İş kolu adı (MISIR / YAĞ / ÇIRÇIR); başlıkta ve simge seçiminde kullanılır.</summary>
    public static string IsKolu = "ÇIRÇIR";

    private readonly WebView2 gorunum;
    private readonly string adres;
    private readonly bool terminalMi;
    private bool hazir = false;
    private bool yenidenBaslatiliyor = false;

    public AnaPencere(string adres) : this(adres, false) { }

    public AnaPencere(string adres, bool terminal)
    {
        this.adres = adres;
        this.terminalMi = terminal;

        Text = terminal ? IsKolu + " — Terminal" : IsKolu + " — İşletme Yönetim Sistemi";
        StartPosition = FormStartPosition.CenterScreen;

        // --- GİRİŞ EKRANI: KÜÇÜK, KULLANICI BOYUTLANDIRABİLİR ---
        // Tam ekran yalnızca giriş yapıldıktan sonra (sayfa → uygulama köprüsü).
        MinimumSize = new Size(430, 560);
        Size = new Size(470, 720);

        // İŞ KOLUNA ÖZEL SİMGE. Yoksa varsayılan circir.ico.
        try
        {
            // Any business line other than MISIR or YAĞ uses circir.ico.
            String sim = IsKolu == "MISIR" ? "misir.ico" : (IsKolu == "YAĞ" ? "yag.ico" : "circir.ico");
            String simYol = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", sim);
            if (!File.Exists(simYol)) simYol = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "circir.ico");
            // A missing or unreadable icon is ignored, and the form keeps the default icon.
            if (File.Exists(simYol)) Icon = new Icon(simYol);
        }
        catch { }

        BackColor = Color.FromArgb(19, 21, 21);

        gorunum = new WebView2();
        gorunum.Dock = DockStyle.Fill;
        gorunum.DefaultBackgroundColor = Color.FromArgb(19, 21, 21);
        Controls.Add(gorunum);

        Load += async (s, e) => { await Kur(); };
        FormClosing += (s, e) =>
        {
            // Before Kur has finished, the form closes without asking, so a failed start can close
            // itself. A restart also skips the question.
            if (!hazir || yenidenBaslatiliyor) return;
            if (!KapatmaOnayi()) e.Cancel = true;
        };
    }

    /// <summary>Uygulamayı yeniden başlatır: yeni bir örnek açar, bu pencereyi kapatır.</summary>
    private void YenidenBaslat()
    {
        // The flag is set before the new instance starts, so the Close below does not trigger the
        // exit question.
        yenidenBaslatiliyor = true;
        try
        {
            String exe = Application.ExecutablePath;
            Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The flag is reset so that a later click on X asks for confirmation again.
            yenidenBaslatiliyor = false;
            MessageBox.Show("Program yeniden baslatilamadi:\n" + ex.Message + "\n\nAyar yazildi; programi elle kapatip acmaniz yeterli.",
                IsKolu, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Close();
    }

    //=================================================================
    // KAPATMA ONAYI — X'e basınca türkçe sorar.
    //=================================================================
    private bool KapatmaOnayi()
    {
        using (Form f = new Form())
        {
            f.Text = "Çıkış";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MinimizeBox = false;
            f.MaximizeBox = false;
            f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.ClientSize = new Size(340, 110);
            f.Font = new Font("Segoe UI", 10f);
            if (Icon != null) { f.Icon = Icon; f.ShowIcon = true; }

            PictureBox logo = new PictureBox();
            logo.Bounds = new Rectangle(18, 22, 48, 48);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            if (Icon != null) logo.Image = new Icon(Icon, 48, 48).ToBitmap();
            f.Controls.Add(logo);

            Label msgLbl = new Label();
            msgLbl.Text = IsKolu + " kapatılsın mı?";
            msgLbl.Bounds = new Rectangle(82, 34, 244, 24);
            msgLbl.AutoSize = false;
            f.Controls.Add(msgLbl);

            Button tBtn = new Button();
            tBtn.Text = "Evet";
            tBtn.DialogResult = DialogResult.Yes;
            tBtn.Bounds = new Rectangle(156, 74, 82, 28);
            Button yBtn = new Button();
            yBtn.Text = "Hayır";
            yBtn.DialogResult = DialogResult.No;
            yBtn.Bounds = new Rectangle(244, 74, 82, 28);
            f.Controls.Add(tBtn);
            f.Controls.Add(yBtn);
            // Enter and Esc both answer "Hayır". Only a click on "Evet" closes the program.
            f.AcceptButton = yBtn;
            f.CancelButton = yBtn;
            f.ActiveControl = yBtn;

            return f.ShowDialog(this) == DialogResult.Yes;
        }
    }

    //=================================================================
    // WebView2 kurulumu
    //=================================================================
    private async Task Kur()
    {
        try
        {
            // Kalıcı profil LOCALAPPDATA\CIRCIR\pencere altında tutulur.
            String kullaniciVerisi = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CIRCIR", "pencere");
            Directory.CreateDirectory(kullaniciVerisi);

            // Çeviri, kenar çubuğu, otomatik oturum açma, otomatik doldurma, senkronizasyon
            // ve arka plan ağ/bileşen güncelleme özellikleri kapatılır.
            CoreWebView2EnvironmentOptions ortamAyar =
                new CoreWebView2EnvironmentOptions(
                    "--disable-features=Translate,msEdgeSidebar,msImplicitSignin,msIdentityWebViewImplicitSignIn,EdgeIdentityFeatures,EdgeAutofill,msWalletCheckout,msEdgeShoppingIO,msEdgeSyncPromo,EdgeCollections,msAADSSO,msSingleSignOnOSForPrimaryAccountIsShared,IdentityManager,msEdgeIdentityAuth,msEdgeWebViewImplicitSignIn " +
                    "--no-first-run --no-default-browser-check " +
                    "--disable-sync --disable-signin-promo --no-service-autorun " +
                    "--disable-background-networking --disable-component-update");
            // İşletim sistemi hesabıyla tek oturum açma kapalı.
            ortamAyar.AllowSingleSignOnUsingOSPrimaryAccount = false;

            // PROFİL TEMİZLİĞİ (her açılışta): EBWebView altında Default dışındaki dizinler ve
            // tüm dosyalar, Default altında da Local Storage dışındaki her şey silinir.
            try
            {
                String ebWebViewYol = Path.Combine(kullaniciVerisi, "EBWebView");
                if (Directory.Exists(ebWebViewYol))
                {
                    foreach (String altK in Directory.GetDirectories(ebWebViewYol))
                    {
                        if (Path.GetFileName(altK).Equals("Default", StringComparison.OrdinalIgnoreCase)) continue;
                        try { Directory.Delete(altK, true); } catch { }
                    }
                    foreach (String dosy in Directory.GetFiles(ebWebViewYol))
                    {
                        try { File.Delete(dosy); } catch { }
                    }
                    String defYol = Path.Combine(ebWebViewYol, "Default");
                    if (Directory.Exists(defYol))
                    {
                        foreach (String altK in Directory.GetDirectories(defYol))
                        {
                            if (Path.GetFileName(altK).Equals("Local Storage", StringComparison.OrdinalIgnoreCase)) continue;
                            try { Directory.Delete(altK, true); } catch { }
                        }
                        foreach (String dosy in Directory.GetFiles(defYol))
                        {
                            try { File.Delete(dosy); } catch { }
                        }
                    }
                }
            }
            catch { }

            CoreWebView2Environment ortam =
                await CoreWebView2Environment.CreateAsync(null, kullaniciVerisi, ortamAyar);
            await gorunum.EnsureCoreWebView2Async(ortam);

            CoreWebView2 w = gorunum.CoreWebView2;

            // Sağ tık menüsü, durum çubuğu vb. tarayıcı işaretlerini gizle
            CoreWebView2Settings ayar = w.Settings;
            ayar.AreDefaultContextMenusEnabled = false;
            ayar.IsStatusBarEnabled = false;
            // Tarayıcı kısayol tuşları açık, kaydırarak gezinme kapalı.
            ayar.AreBrowserAcceleratorKeysEnabled = true;
            ayar.IsSwipeNavigationEnabled = false;
            // Otomatik doldurma ve parola kaydetme kapalı.
            ayar.IsGeneralAutofillEnabled = false;
            ayar.IsPasswordAutosaveEnabled = false;
            // Kamera ve mikrofon izin sorarsa otomatik onayla
            w.PermissionRequested += (s2, e2) =>
            {
                // Other permission kinds are left to WebView2's default handling.
                if (e2.PermissionKind == CoreWebView2PermissionKind.Camera ||
                    e2.PermissionKind == CoreWebView2PermissionKind.Microphone)
                    e2.State = CoreWebView2PermissionState.Allow;
            };

            // Microsoft hesap giriş sayfalarına gezinmeyi sessizce iptal et.
            w.NavigationStarting += (s2, e2) =>
            {
                // This is a substring test on the whole lowercased URL, so a match anywhere in it,
                // including the query, cancels the navigation.
                String hedef = (e2.Uri ?? "").ToLowerInvariant();
                if (hedef.Contains("login.microsoftonline.com") || hedef.Contains("login.live.com") ||
                    hedef.Contains("account.microsoft.com") || hedef.Contains("login.windows.net") ||
                    hedef.Contains("account.live.com") || hedef.Contains("msidentity"))
                {
                    e2.Cancel = true;
                }
            };

            // Yeni pencere istekleri: uygulama adresiyle başlayanlar içeride açılır,
            // diğer http(s) adresleri varsayılan tarayıcıda açılır.
            w.NewWindowRequested += (s2, e2) =>
            {
                // Handled is always set, so WebView2 never opens a popup window of its own.
                // Targets that are not http(s) are silently dropped.
                e2.Handled = true;
                String hedef = e2.Uri ?? "";
                String hedefKucuk = hedef.ToLowerInvariant();
                // Microsoft hesap pencerelerini ASLA açma.
                if (hedefKucuk.Contains("login.microsoftonline.com") || hedefKucuk.Contains("login.live.com") ||
                    hedefKucuk.Contains("account.microsoft.com") || hedefKucuk.Contains("login.windows.net") ||
                    hedefKucuk.Contains("account.live.com") || hedefKucuk.Contains("msidentity"))
                {
                    return;
                }
                if (hedef.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    hedef.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // The match is a case-insensitive prefix test against the configured address.
                    // When adres is empty, every http(s) target goes to the default browser.
                    if (!String.IsNullOrEmpty(adres) &&
                        hedef.StartsWith(adres, StringComparison.OrdinalIgnoreCase))
                    {
                        w.Navigate(hedef);
                    }
                    else
                    {
                        try { Process.Start(new ProcessStartInfo(hedef) { UseShellExecute = true }); }
                        catch { }
                    }
                }
            };

            // Sayfadan gelen mesajlar
            w.WebMessageReceived += (s2, e2) =>
            {
                String ileti;
                // A message that is not a string makes TryGetWebMessageAsString throw, and such a
                // message is ignored.
                try { ileti = e2.TryGetWebMessageAsString(); }
                catch { return; }

                if (ileti == "giris-tamam") { TamEkran(); }
                else if (ileti == "giris-ekrani") { KucukPencere(); }
                else if (ileti != null && ileti.StartsWith("yazdir\t")) { DogrudanYazdir(w, ortam, ileti); }
                else if (ileti == "yeniden-basla") { YenidenBaslat(); }
            };

            // Pencere başlığı sayfa başlığını yansıtsın
            w.DocumentTitleChanged += (s2, e2) =>
            {
                String t = w.DocumentTitle;
                // A blank page title is ignored, and the previous window title stays.
                if (!String.IsNullOrWhiteSpace(t))
                    Text = terminalMi ? t + "  —  TERMİNAL" : t;
            };

            // Sayfa masaüstü penceresinde çalıştığını bilsin.
            await w.AddScriptToExecuteOnDocumentCreatedAsync("window.CIRCIR_MASAUSTU=true;");

            w.Navigate(adres);
            // This is set only after navigation has started. If any earlier step throws, the catch
            // below closes the form without asking.
            hazir = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Uygulama penceresi baslatilamadi.\n\n" + ex.Message +
                "\n\nMicrosoft Edge WebView2 Runtime kurulu olmayabilir.",
                "CIRCIR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // At this point hazir is still false, so the close is not intercepted by the exit
            // question.
            Close();
        }
    }

    // Yenile (F5 / Ctrl+R) ve çerçeveyi gizle/göster (F11)
    protected override bool ProcessCmdKey(ref Message m, Keys tus)
    {
        if (tus == Keys.F5 || tus == (Keys.R | Keys.Control))
        {
            try { gorunum.CoreWebView2.Reload(); } catch { }
            // Returning true consumes the key, so the page never receives F5 or Ctrl+R.
            return true;
        }
        if (tus == Keys.F11)
        {
            // The border toggles, but the window is maximised on every F11 press.
            FormBorderStyle = (FormBorderStyle == FormBorderStyle.None) ? FormBorderStyle.Sizable : FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            return true;
        }
        return base.ProcessCmdKey(ref m, tus);
    }

    /// <summary>
    /// SESSİZ YAZDIRMA — yazıcı penceresi/onay YOK.
    /// "yazdir\t{yazici}\t{kopya}\t{yon}\t{genislik_mm}\t{yukseklik_mm}\t{ust_alt_mm}\t{sol_sag_mm}\t{olcek_yuzde}"
    /// Eksik ya da geçersiz alanlarda varsayılanlar kullanılır (A4, 12 mm kenar, %100 ölçek).
    /// Sonuç sayfaya bildirilir: yazdir-tamam ya da yazdir-hata ile sebebi.
    /// </summary>
    private static async void DogrudanYazdir(CoreWebView2 w, CoreWebView2Environment ortam, String ileti)
    {
        // This method is async void, so an exception that escaped would have no caller to catch
        // it. Every failure is caught here and reported to the page as a web message.
        try
        {
            String[] p = ileti.Split('\t');
            CoreWebView2PrintSettings ayar = ortam.CreatePrintSettings();
            if (p.Length > 1 && p[1].Length > 0) ayar.PrinterName = p[1];
            Int32 kopya = 1;
            // A failed parse leaves kopya at 0, and the next line raises it to 1.
            if (p.Length > 2) Int32.TryParse(p[2], out kopya);
            if (kopya < 1) kopya = 1;
            ayar.Copies = kopya;
            // Any value other than "yatay" keeps the default orientation.
            if (p.Length > 3 && p[3] == "yatay")
                ayar.Orientation = CoreWebView2PrintOrientation.Landscape;
            // Widths and margins arrive in millimetres and Mm converts them to inches. A missing,
            // unparseable or non-positive field falls back to the default, so 210 becomes 8.27 and
            // 297 becomes 11.69.
            ayar.PageWidth = Mm(p, 4, 210);
            ayar.PageHeight = Mm(p, 5, 297);
            Double ustAlt = Mm(p, 6, 12);
            Double solSag = Mm(p, 7, 12);
            ayar.MarginTop = ustAlt;
            ayar.MarginBottom = ustAlt;
            ayar.MarginLeft = solSag;
            ayar.MarginRight = solSag;
            ayar.ShouldPrintBackgrounds = true;      // tasarım arka plan renkleri basılsın
            ayar.ShouldPrintHeaderAndFooter = false; // tarayıcı üst/alt bilgisi basılmasın
            // ÖLÇEK: 25'in altıysa 100, 200'ün üstüyse 200 yüzde.
            Double olcekYuzde = 100;
            // If TryParse fails it sets olcekYuzde to 0, and the check below turns that into 100.
            // A value of 150 gives a ScaleFactor of 1.5.
            if (p.Length > 8) Double.TryParse(p[8], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out olcekYuzde);
            if (olcekYuzde < 25) olcekYuzde = 100;
            if (olcekYuzde > 200) olcekYuzde = 200;
            ayar.ScaleFactor = olcekYuzde / 100d;
            CoreWebView2PrintStatus sonuc = await w.PrintAsync(ayar);
            if (sonuc == CoreWebView2PrintStatus.Succeeded)
                w.PostWebMessageAsString("yazdir-tamam");
            else if (sonuc == CoreWebView2PrintStatus.PrinterUnavailable)
                w.PostWebMessageAsString("yazdir-hata\t" + "Yazici bulunamadi ya da hazir degil");
            else
                w.PostWebMessageAsString("yazdir-hata\t" + "Yazdirma tamamlanamadi");
        }
        catch (Exception ex)
        {
            try { w.PostWebMessageAsString("yazdir-hata\t" + ex.Message); } catch { }
        }
    }

    private static Double Mm(String[] a, Int32 i, Double varsayilanMm)
    {
        Double deger;
        if (a.Length <= i || !Double.TryParse(a[i], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out deger) || deger <= 0) deger = varsayilanMm;
        // PrintSettings takes inches, and one inch is 25.4 mm.
        return deger / 25.4;   // mm → inç (PrintSettings beklentisi)
    }

    /// <summary>Giriş sonrası: en küçük boyutu 1024x640 yapar ve pencereyi büyütür.</summary>
    private void TamEkran()
    {
        // If called off the UI thread, the call is re-queued onto the UI thread before the form is
        // touched.
        if (InvokeRequired) { BeginInvoke(new Action(TamEkran)); return; }
        MinimumSize = new Size(1024, 640);
        if (WindowState != FormWindowState.Maximized) WindowState = FormWindowState.Maximized;
    }

    /// <summary>Giriş ekranına dönüldüğünde küçük pencereye geçer ve ekranda ortalar.</summary>
    private void KucukPencere()
    {
        if (InvokeRequired) { BeginInvoke(new Action(KucukPencere)); return; }
        // The order matters. After TamEkran the minimum size is 1024x640, so it must be lowered
        // before Size is set, or 470x720 would be enlarged back to the minimum.
        WindowState = FormWindowState.Normal;
        MinimumSize = new Size(430, 560);
        Size = new Size(470, 720);
        Rectangle alan = Screen.FromControl(this).WorkingArea;
        // This centres the window in the working area. For a 1920x1040 area and a 470x720 window,
        // the location is (725, 160).
        Location = new Point(alan.X + (alan.Width - Width) / 2, alan.Y + (alan.Height - Height) / 2);
    }
}

//=================================================================
// BAŞLANGIÇ — ayarlar App.config (appSettings) dosyasından okunur:
// Adres, Terminal, IsKolu. Yeniden başlatılan örnek de aynı dosyayı okur.
//=================================================================
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        String adres = ConfigurationManager.AppSettings["Adres"];
        Boolean terminal;
        // A missing or unrecognised value leaves terminal as false.
        Boolean.TryParse(ConfigurationManager.AppSettings["Terminal"], out terminal);
        String isKolu = ConfigurationManager.AppSettings["IsKolu"];
        // IsKolu must be set before the form is constructed, because the constructor reads it for
        // the title and the icon.
        if (!String.IsNullOrEmpty(isKolu)) AnaPencere.IsKolu = isKolu;

        Application.EnableVisualStyles();
        Application.Run(new AnaPencere(adres, terminal));
    }
}
