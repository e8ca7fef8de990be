using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// AnaPencere, Main'in kurduğu gibi açılır; sayfalar geçici klasörden yerel bir HTTP sunucusuyla verilir.
/// LocalApplicationData (Mono'da XDG_DATA_HOME) geçici klasöre yönlendirilir.
/// </summary>
public class AnaPencereTestleri : IDisposable
{
    private readonly String klasor = Path.Combine(Path.GetTempPath(), "circir-test-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener sunucu = new HttpListener();
    private readonly List<String> istekler = new List<String>();
    private readonly String adres;
    private AnaPencere pencere;

    public AnaPencereTestleri()
    {
        Directory.CreateDirectory(klasor);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", klasor);
        // IsKolu is static and the icon test changes it, so each test resets it before any window
        // is built.
        AnaPencere.IsKolu = "ÇIRÇIR";

        // Binding port 0 makes the OS pick a free port. The listener is stopped straight away so
        // HttpListener can take that port.
        TcpListener bos = new TcpListener(IPAddress.Loopback, 0);
        bos.Start();
        adres = "http://127.0.0.1:" + ((IPEndPoint)bos.LocalEndpoint).Port + "/";
        bos.Stop();
        sunucu.Prefixes.Add(adres);
        sunucu.Start();
        new Thread(() =>
        {
            try
            {
                // This loop ends only when Dispose closes the listener, which makes GetContext
                // throw. The empty catch absorbs that, and IsBackground keeps the thread from
                // holding the test process open.
                while (true)
                {
                    HttpListenerContext c = sunucu.GetContext();
                    lock (istekler) istekler.Add(c.Request.Url.AbsolutePath);
                    // "/" serves index.html. Any other path is looked up relative to the temp
                    // folder, and a missing file gives an empty body rather than an error.
                    String yol = Path.Combine(klasor, c.Request.Url.AbsolutePath == "/" ? "index.html" : c.Request.Url.AbsolutePath.TrimStart('/'));
                    Byte[] icerik = File.Exists(yol) ? File.ReadAllBytes(yol) : new Byte[0];
                    c.Response.OutputStream.Write(icerik, 0, icerik.Length);
                    c.Response.Close();
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        if (pencere != null) pencere.Dispose();
        sunucu.Close();
        try { Directory.Delete(klasor, true); } catch { }
    }

    private void Sayfa(String ad, String baslik, String betik)
    {
        // The body text is the file name. The title and script are inserted unescaped, so tests
        // must not pass markup-breaking text.
        File.WriteAllText(Path.Combine(klasor, ad), "<html><head><title>" + baslik + "</title></head><body>" + ad + "<script>" + betik + "</script></body></html>");
    }

    private void Ac(String yol, Boolean terminal)
    {
        if (pencere != null) pencere.Dispose();
        pencere = new AnaPencere(adres + yol, terminal);
        pencere.Show();
    }

    private static void Bekle(Func<Boolean> kosul)
    {
        DateTime son = DateTime.Now.AddSeconds(15);
        // Page loads and messages run through BeginInvoke on this thread. DoEvents must pump them
        // or the condition never changes. After 15 s the final assert fails with the last state.
        while (!kosul() && DateTime.Now < son) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(kosul());
    }

    private static void Oyala(Int32 ms)
    {
        DateTime son = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < son) { Application.DoEvents(); Thread.Sleep(10); }
    }

    private void Tus(Keys tus)
    {
        Message m = new Message();
        // ProcessCmdKey is protected, so it is called by reflection with an empty Message. This
        // exercises the form's key handling without real keyboard input.
        typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pencere, new Object[] { m, tus });
    }

    //=================================================================
    // İŞ 1-2: açılış, masaüstü işareti, başlık
    //=================================================================
    [Fact]
    public void Acilis_SayfaMasaustunuGorur_BaslikSayfayiIzler()
    {
        Sayfa("index.html", "Giris", "if (window.CIRCIR_MASAUSTU === true) document.title = 'masaustu';");
        Ac("", false);
        // This is checked before the page loads. Once it loads, the page title replaces it.
        Assert.Equal("ÇIRÇIR — İşletme Yönetim Sistemi", pencere.Text);
        Assert.Equal(new Size(470, 720), pencere.Size);
        Assert.Equal(new Size(430, 560), pencere.MinimumSize);
        Bekle(() => pencere.Text == "masaustu");
    }

    [Fact]
    public void Terminal_BaslikSonundaTerminalYazar()
    {
        Sayfa("index.html", "Kantar", "");
        Ac("", true);
        Assert.Equal("ÇIRÇIR — Terminal", pencere.Text);
        Bekle(() => pencere.Text == "Kantar  —  TERMİNAL");
    }

    [Fact]
    public void Simge_IsKolunaGoreSecilir_YoksaCircir()
    {
        Dictionary<String, Color> beklenen = new Dictionary<String, Color>
        {
            { "MISIR", Color.FromArgb(230, 190, 40) }, { "YAĞ", Color.FromArgb(60, 140, 60) }, { "PAMUK", Color.FromArgb(240, 240, 240) }
        };
        foreach (KeyValuePair<String, Color> k in beklenen)
        {
            AnaPencere.IsKolu = k.Key;
            using (AnaPencere p = new AnaPencere(adres))
                Assert.Equal(k.Value.ToArgb(), p.Icon.ToBitmap().GetPixel(8, 8).ToArgb());
        }
    }

    //=================================================================
    // İŞ 3 ve 7: giriş boyutları, F5 ile yenileme, F11.
    // Mono 6.8 (64 bit X11) büyütülmüş durumu geri okuyamaz: WindowState yerine boyutlara bakılır.
    //=================================================================
    [Fact]
    public void Giris_PencereyiBuyutur_GirisEkrani_KucultupOrtalar()
    {
        Sayfa("index.html", "Giris", "window.chrome.webview.postMessage('giris-tamam');");
        Ac("", false);
        Bekle(() => pencere.MinimumSize == new Size(1024, 640));
        Assert.True(pencere.Width >= 1024);

        Sayfa("index.html", "Cikis", "window.chrome.webview.postMessage('giris-ekrani');");
        Tus(Keys.F5);
        // F5 reloads index.html, which was just rewritten. The new script asks for the
        // login-screen size.
        Bekle(() => pencere.Text == "Cikis" && pencere.Size == new Size(470, 720));
        Assert.Equal(new Size(430, 560), pencere.MinimumSize);
        Rectangle ekran = Screen.FromControl(pencere).WorkingArea;
        // Example: a 1920×1040 work area at 0,0 gives (725, 160), from (1920−470)/2 and
        // (1040−720)/2.
        Assert.Equal(new Point(ekran.X + (ekran.Width - 470) / 2, ekran.Y + (ekran.Height - 720) / 2), pencere.Location);

        Tus(Keys.F11);
        Assert.Equal(FormBorderStyle.None, pencere.FormBorderStyle);
        Tus(Keys.F11);
        Assert.Equal(FormBorderStyle.Sizable, pencere.FormBorderStyle);
    }

    //=================================================================
    // İŞ 4: sessiz yazdırma
    //=================================================================
    [Fact]
    public void Yazdir_BilinmeyenYazici_HataDoner()
    {
        Sayfa("index.html", "Fis",
            "window.chrome.webview.addEventListener('message', function (e) { document.title = e.data.replace('\\t', '|'); });" +
            "window.chrome.webview.postMessage('yazdir\\tYOK-YAZICI\\t1\\tyatay\\t148\\t105\\t5\\t5\\t100');");
        Ac("", false);
        Bekle(() => pencere.Text == "yazdir-hata|Yazici bulunamadi ya da hazir degil");
    }

    //=================================================================
    // İŞ 6: kapatma onayı
    //=================================================================
    [Fact]
    public void Kapatma_HayirAcikTutar_EvetKapatir()
    {
        Sayfa("index.html", "Hazir", "");
        Ac("", false);
        Bekle(() => pencere.Text == "Hazir");
        foreach (DialogResult yanit in new[] { DialogResult.No, DialogResult.Yes })
        {
            String soru = null;
            // Close shows the "Çıkış" dialog modally and blocks here. This timer ticks inside that
            // modal loop, reads the last Label as the question and answers with yanit.
            System.Windows.Forms.Timer zamanlayici = new System.Windows.Forms.Timer { Interval = 50 };
            zamanlayici.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (f.Text != "Çıkış") continue;
                    foreach (Control c in f.Controls) if (c is Label) soru = c.Text;
                    zamanlayici.Stop();
                    f.DialogResult = yanit;
                    return;
                }
            };
            zamanlayici.Start();
            pencere.Close();
            Assert.Equal("ÇIRÇIR kapatılsın mı?", soru);
            // No leaves the window open, so the Yes round can close the same window.
            Assert.Equal(yanit == DialogResult.Yes, pencere.IsDisposed);
        }
    }

    //=================================================================
    // İŞ 8-10: giriş koruması, yeni pencereler, kamera/mikrofon
    //=================================================================
    [Fact]
    public void MicrosoftGirisi_GorunumdeVeYeniPenceredeIptal()
    {
        Sayfa("msidentity.html", "Giris sayfasi", "");
        Sayfa("index.html", "Ana", "window.open('msidentity.html'); document.title = 'acti';");
        Ac("", false);
        Bekle(() => pencere.Text == "acti");
        // Gives a new-window navigation time to happen. The title staying "acti" shows the login
        // page was not opened.
        Oyala(500);
        Assert.Equal("acti", pencere.Text);

        Ac("msidentity.html", false);
        Oyala(500);
        Assert.Equal("ÇIRÇIR — İşletme Yönetim Sistemi", pencere.Text);
        // The request log shows the login page was never fetched at all, not merely left
        // undisplayed.
        lock (istekler) Assert.DoesNotContain("/msidentity.html", istekler);
    }

    [Fact]
    public void YeniPencere_UygulamaAdresiIcerdeAcilir()
    {
        Sayfa("ic.html", "Ic sayfa", "");
        Sayfa("index.html", "Ana", "window.open('ic.html');");
        Ac("", false);
        Bekle(() => pencere.Text == "Ic sayfa");
    }

    [Fact]
    public void KameraVeMikrofon_SormadanIzinVerilir()
    {
        Sayfa("index.html", "Ana", "navigator.mediaDevices.getUserMedia({ video: true, audio: true })" +
            ".then(function () { document.title = 'izin-var'; }, function () { document.title = 'izin-yok'; });");
        Ac("", false);
        Bekle(() => pencere.Text == "izin-var");
    }

    //=================================================================
    // İŞ 11: profil temizliği
    //=================================================================
    [Fact]
    public void Profil_YalnizcaDefaultLocalStorageKalir()
    {
        String ebw = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CIRCIR", "pencere", "EBWebView");
        // Guards that the profile path lies inside the temp folder before anything there is
        // created or removed.
        Assert.StartsWith(klasor, ebw);
        foreach (String d in new[] { "Crashpad", "Default/Cache", "Default/Local Storage/leveldb" })
            Directory.CreateDirectory(Path.Combine(ebw, d));
        File.WriteAllText(Path.Combine(ebw, "Local State"), "{}");
        File.WriteAllText(Path.Combine(ebw, "Default", "Preferences"), "{}");

        Sayfa("index.html", "Ana", "");
        Ac("", false);
        Bekle(() => pencere.Text == "Ana");
        // Only Default/Local Storage, with its leveldb folder, may remain after the window opens.
        // Crashpad, the cache, Local State and Preferences must be gone.
        Assert.Equal(new[] { Path.Combine(ebw, "Default") }, Directory.GetFileSystemEntries(ebw));
        Assert.Equal(new[] { Path.Combine(ebw, "Default", "Local Storage") }, Directory.GetFileSystemEntries(Path.Combine(ebw, "Default")));
        Assert.True(Directory.Exists(Path.Combine(ebw, "Default", "Local Storage", "leveldb")));
    }
}
