// YER TUTUCU (stand-in): Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core / .WinForms) yerine geçer.
// Gerçek denetim yalnızca Windows'ta çalışır (WebView2Loader.dll). Burada yalnızca Program.cs'in
// kullandığı üyeler vardır: sayfa http(s) ya da file: ile okunur, metni gösterilir, betikleri
// Jint ile çalıştırılır, yazdırma System.Drawing.Printing ile (Linux'ta CUPS) yapılır.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Jint.Native;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2PrintOrientation { Portrait, Landscape }
    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(String additionalBrowserArguments) { }
        public Boolean AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(String browserExecutableFolder, String userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // All three arguments are ignored and nothing is created on disk. In WebView2 the
            // returned environment uses the given browser folder, user data folder and options.
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }
    }

    /// <summary>
    /// Every setting here starts false and changes nothing. In WebView2 all but
    /// IsPasswordAutosaveEnabled default to true and take effect.
    /// </summary>
    public class CoreWebView2Settings
    {
        public Boolean AreDefaultContextMenusEnabled { get; set; }
        public Boolean IsStatusBarEnabled { get; set; }
        public Boolean AreBrowserAcceleratorKeysEnabled { get; set; }
        public Boolean IsSwipeNavigationEnabled { get; set; }
        public Boolean IsGeneralAutofillEnabled { get; set; }
        public Boolean IsPasswordAutosaveEnabled { get; set; }
    }

    /// <summary>Boyutlar ve kenarlar inç cinsindendir.</summary>
    public class CoreWebView2PrintSettings
    {
        public String PrinterName { get; set; }
        public Int32 Copies { get; set; } = 1;
        public CoreWebView2PrintOrientation Orientation { get; set; }
        public Double PageWidth { get; set; }
        public Double PageHeight { get; set; }
        public Double MarginTop { get; set; }
        public Double MarginBottom { get; set; }
        public Double MarginLeft { get; set; }
        public Double MarginRight { get; set; }
        public Boolean ShouldPrintBackgrounds { get; set; }
        public Boolean ShouldPrintHeaderAndFooter { get; set; }
        public Double ScaleFactor { get; set; } = 1;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public String Uri { get; internal set; }
        public Boolean Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public String Uri { get; internal set; }
        public Boolean Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly String ileti;
        internal CoreWebView2WebMessageReceivedEventArgs(String ileti) { this.ileti = ileti; }

        public String TryGetWebMessageAsString()
        {
            if (ileti == null) throw new ArgumentException("Ileti metin degil");
            return ileti;
        }
    }

    public class CoreWebView2
    {
        // Sayfa betiklerinin gördüğü tarayıcı ortamı (window, document, chrome.webview, open, getUserMedia).
        private const String Ortam =
            "var window = globalThis; var document = { title: __baslik }; var __dinleyiciler = [];" +
            "window.chrome = { webview: { postMessage: function (m) { __ilet(m); }," +
            " addEventListener: function (t, f) { if (t === 'message') __dinleyiciler.push(f); } } };" +
            "window.open = function (u) { __ac(String(u)); return null; };" +
            "var navigator = { mediaDevices: { getUserMedia: function (k) {" +
            " return __izin(!!(k && k.video), !!(k && k.audio)) ? Promise.resolve({}) : Promise.reject(new Error('NotAllowedError')); } } };";

        private const RegexOptions Secenek = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        private readonly Control denetim;
        private readonly Action<String> goster;
        private readonly List<String> belgeBetikleri = new List<String>();
        private Engine motor;
        private String adres;
        private String metin = "";

        internal CoreWebView2(Control denetim, Action<String> goster)
        {
            this.denetim = denetim;
            this.goster = goster;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public String DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<Object> DocumentTitleChanged;

        public Task<String> AddScriptToExecuteOnDocumentCreatedAsync(String betik)
        {
            belgeBetikleri.Add(betik);
            return Task.FromResult(belgeBetikleri.Count.ToString());
        }

        /// <summary>Hemen döner; sayfa sonra arayüz iş parçacığında yüklenir.</summary>
        public void Navigate(String uri)
        {
            denetim.BeginInvoke(new Action(() => Yukle(uri)));
        }

        public void Reload()
        {
            if (adres != null) Navigate(adres);
        }

        public void PostWebMessageAsString(String ileti)
        {
            denetim.BeginInvoke(new Action(() =>
            {
                if (motor == null) return;
                motor.SetValue("__veri", ileti);
                Calistir("__dinleyiciler.forEach(function (f) { f({ data: __veri }); });");
            }));
        }

        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings ayar)
        {
            String yazi = metin;
            // Prints only the page's plain text in one font sized 10 × ScaleFactor. WebView2
            // prints the rendered page and honours the background and header or footer settings.
            return Task.Run(() => Yazdir(ayar, yazi));
        }

        //=================================================================
        // SAYFA YÜKLEME
        //=================================================================
        private async void Yukle(String uri)
        {
            CoreWebView2NavigationStartingEventArgs bas = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, bas);
            if (bas.Cancel) return;
            adres = uri;

            String html;
            try { html = await Task.Run(() => Oku(uri)); }
            catch (Exception ex) { html = WebUtility.HtmlEncode(ex.Message); }

            DocumentTitle = WebUtility.HtmlDecode(Regex.Match(html, "<title[^>]*>(.*?)</title>", Secenek).Groups[1].Value.Trim());
            String govde = Regex.Replace(html, "<(script|style|title)[^>]*>.*?</\\1>", "", Secenek);
            metin = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(govde, "<[^>]*>", "")), "\\s*\\n\\s*", Environment.NewLine).Trim();
            goster(metin);
            DocumentTitleChanged?.Invoke(this, null);

            motor = new Engine();
            motor.SetValue("__baslik", DocumentTitle);
            motor.SetValue("__ilet", new Action<JsValue>(Ilet));
            motor.SetValue("__ac", new Action<String>(YeniPencere));
            motor.SetValue("__izin", new Func<Boolean, Boolean, Boolean>(IzinIste));
            motor.Execute(Ortam);
            foreach (String betik in belgeBetikleri) Calistir(betik);
            foreach (Match m in Regex.Matches(html, "<script[^>]*>(.*?)</script>", Secenek)) Calistir(m.Groups[1].Value);
        }

        private static String Oku(String uri)
        {
            using (WebClient istemci = new WebClient())
            {
                istemci.Encoding = Encoding.UTF8;
                return istemci.DownloadString(uri);
            }
        }

        /// <summary>Betik hatası tarayıcı konsolundaki gibi düşer; başlık değiştiyse bildirilir.</summary>
        private void Calistir(String betik)
        {
            try { motor.Execute(betik); }
            catch { }
            String baslik = motor.Evaluate("String(document.title)").AsString();
            if (baslik == DocumentTitle) return;
            DocumentTitle = baslik;
            DocumentTitleChanged?.Invoke(this, null);
        }

        private void Ilet(JsValue ileti)
        {
            CoreWebView2WebMessageReceivedEventArgs e = new CoreWebView2WebMessageReceivedEventArgs(ileti.IsString() ? ileti.AsString() : null);
            denetim.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, e)));
        }

        /// <summary>window.open: açılır pencere yoktur; işleyici Handled demezse hiçbir şey açılmaz.</summary>
        private void YeniPencere(String hedef)
        {
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = new Uri(new Uri(adres), hedef).AbsoluteUri });
        }

        /// <summary>getUserMedia: istenen her izin Allow ise true. Aygıt açılmaz.</summary>
        private Boolean IzinIste(Boolean kamera, Boolean mikrofon)
        {
            Boolean tamam = kamera || mikrofon;
            if (kamera) tamam &= Izin(CoreWebView2PermissionKind.Camera);
            if (mikrofon) tamam &= Izin(CoreWebView2PermissionKind.Microphone);
            return tamam;
        }

        private Boolean Izin(CoreWebView2PermissionKind tur)
        {
            CoreWebView2PermissionRequestedEventArgs e = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = tur };
            PermissionRequested?.Invoke(this, e);
            return e.State == CoreWebView2PermissionState.Allow;
        }

        //=================================================================
        // YAZDIRMA — sayfa metni, pencere açmadan.
        //=================================================================
        private static CoreWebView2PrintStatus Yazdir(CoreWebView2PrintSettings ayar, String yazi)
        {
            // Mono bilinmeyen yazıcı adında NullReferenceException atar: önce kurulu yazıcılara bakılır.
            List<String> yazicilar = PrinterSettings.InstalledPrinters.Cast<String>().ToList();
            if (yazicilar.Count == 0 || (!String.IsNullOrEmpty(ayar.PrinterName) && !yazicilar.Contains(ayar.PrinterName)))
                return CoreWebView2PrintStatus.PrinterUnavailable;
            try
            {
                using (PrintDocument belge = new PrintDocument())
                {
                    belge.PrintController = new StandardPrintController();
                    if (!String.IsNullOrEmpty(ayar.PrinterName)) belge.PrinterSettings.PrinterName = ayar.PrinterName;
                    belge.PrinterSettings.Copies = (Int16)ayar.Copies;
                    PageSettings sayfa = belge.DefaultPageSettings;
                    sayfa.Landscape = ayar.Orientation == CoreWebView2PrintOrientation.Landscape;
                    // Kâğıt dik tutulur; yatay yazdırmada çevrilir.
                    Int32 en = Yuzde(ayar.PageWidth), boy = Yuzde(ayar.PageHeight);
                    sayfa.PaperSize = new PaperSize("Ozel", Math.Min(en, boy), Math.Max(en, boy));
                    sayfa.Margins = new Margins(Yuzde(ayar.MarginLeft), Yuzde(ayar.MarginRight), Yuzde(ayar.MarginTop), Yuzde(ayar.MarginBottom));
                    belge.PrintPage += (s, e) =>
                    {
                        using (Font yazitipi = new Font(FontFamily.GenericSansSerif, (Single)(10 * ayar.ScaleFactor)))
                            e.Graphics.DrawString(yazi, yazitipi, Brushes.Black, e.MarginBounds);
                    };
                    belge.Print();
                }
                return CoreWebView2PrintStatus.Succeeded;
            }
            catch { return CoreWebView2PrintStatus.OtherError; }
        }

        /// <summary>inç → inçin yüzde biri</summary>
        private static Int32 Yuzde(Double inc) { return (Int32)Math.Round(inc * 100); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>Sayfanın metnini salt okunur bir kutuda gösterir; yüklenene kadar arka plan rengi görünür.</summary>
    public class WebView2 : Control
    {
        private readonly TextBox kutu = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window, Visible = false };

        public WebView2() { Controls.Add(kutu); }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored. WebView2 uses it to pick the browser and the
            // profile folder.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, yazi => { kutu.Text = yazi; kutu.Visible = true; });
            return Task.FromResult(0);
        }
    }
}
