// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using System.IO;
using System.Windows;
using ClosedXML.Excel;
using CY.Belge;
using CY.Veri;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CY.Arayuz;

/// <summary>Kaydetme penceresinden sonra dosyaya dışa aktarım: tablo → Excel (.xlsx), belge → PDF.</summary>
public static class DisaAktar
{
    /// <summary>Tabloyu Excel çalışma kitabına yazar: sayfa adı başlık, ilk satır sütun başlıkları (süzgeçli, dondurulmuş).
    /// Sayılar sayı, tarihler tarih hücresi olur; metin (IBAN, TCKN) metin kalır.</summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var yol = Ileti.DosyaKaydet("Excel çalışma kitabı (*.xlsx)|*.xlsx", Uzantili(dosyaAdi, ".xlsx"), app.Yollar.AktarimKlasoru);
        if (yol == null) return;
        int satirSayisi = 0;
        try
        {
            using var kitap = new XLWorkbook();
            var sayfa = kitap.Worksheets.Add(SayfaAdi(baslik));
            for (int c = 0; c < basliklar.Count; c++) sayfa.Cell(1, c + 1).Value = basliklar[c];
            var ust = sayfa.Range(1, 1, 1, Math.Max(1, basliklar.Count));
            ust.Style.Font.Bold = true;
            ust.Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F4F7");
            int r = 1;
            foreach (var satir in satirlar)
            {
                r++;
                for (int c = 0; c < satir.Count; c++) Yaz(sayfa.Cell(r, c + 1), satir[c]);
            }
            satirSayisi = r - 1;
            if (basliklar.Count > 0)
            {
                sayfa.Range(1, 1, Math.Max(1, r), basliklar.Count).SetAutoFilter();
                sayfa.SheetView.FreezeRows(1);
                sayfa.Columns(1, basliklar.Count).AdjustToContents(1, Math.Min(r, 500), 6, 60);
            }
            kitap.SaveAs(yol);
        }
        catch (IOException e)
        {
            Ileti.Bildir("Dosya yazılamadı (Excel'de açık olabilir):" + Environment.NewLine + yol + Environment.NewLine + e.Message, "Excel'e aktar", true);
            return;
        }
        app.Bildir("basari", baslik + ": " + satirSayisi + " satır Excel dosyasına yazıldı (" + Path.GetFileName(yol) + ").");
        Ileti.KlasordeGoster(yol);
    }

    /// <summary>Hazırlanmış belgeyi PDF'e yazar: kaydetme penceresi, sonra belgenin HTML'i görünmez bir WebView2'de açılıp
    /// yazdırılır (A4 ya da 80 mm). İş arka planda sürer; bitince bildirim ve klasörde gösterme.</summary>
    public static void Pdf(Uygulama app, BelgeYazici belge, string dosyaAdi)
    {
        var yol = Ileti.DosyaKaydet("PDF belgesi (*.pdf)|*.pdf", Uzantili(dosyaAdi, ".pdf"), app.Yollar.AktarimKlasoru);
        if (yol == null) return;
        string html;
        try { html = belge.Html(); }
        catch (Hata h)
        {
            Ileti.Bildir(KayitIslemleri.HataMetni(h), "PDF", true);
            return;
        }
        _ = PdfYaz(app, html, yol, belge.SayfaBoyutu);
    }

    static async Task PdfYaz(Uygulama app, string html, string yol, SayfaBoyutu boyut)
    {
        try
        {
            await WebBelge.HtmlPdf(app, html, yol, boyut);
            app.Bildir("basari", Path.GetFileName(yol) + " kaydedildi.");
            Ileti.KlasordeGoster(yol);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Ileti.Bildir("PDF için Microsoft Edge WebView2 çalışma zamanı gerekli; kurulu değil.", "PDF", true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            Ileti.Bildir("PDF yazılamadı:" + Environment.NewLine + yol + Environment.NewLine + e.Message, "PDF", true);
        }
    }

    static void Yaz(IXLCell hucre, object? deger)
    {
        switch (deger)
        {
            case null or DBNull: break;
            case decimal d: hucre.Value = d; hucre.Style.NumberFormat.Format = d == decimal.Truncate(d) ? "#,##0" : "#,##0.00##"; break;
            case double f: hucre.Value = f; hucre.Style.NumberFormat.Format = "#,##0.00##"; break;
            case float f: hucre.Value = f; hucre.Style.NumberFormat.Format = "#,##0.00##"; break;
            case long l: hucre.Value = l; break;
            case int i: hucre.Value = i; break;
            case bool b: hucre.Value = b ? "Evet" : "Hayır"; break;
            case DateTime t: hucre.Value = t; hucre.Style.DateFormat.Format = t.TimeOfDay == TimeSpan.Zero ? "dd.mm.yyyy" : "dd.mm.yyyy hh:mm"; break;
            case string s when IsoTarih(s) is { } t:
                hucre.Value = t;
                hucre.Style.DateFormat.Format = s.Length == 10 ? "dd.mm.yyyy" : "dd.mm.yyyy hh:mm";
                break;
            default: hucre.Value = Ui.Gosterim(deger); break;
        }
    }

    /// <summary>Kayıttaki tarih metni ("yyyy-MM-dd" ya da "yyyy-MM-dd HH:mm:ss") Excel'de tarih hücresi olsun.</summary>
    static DateTime? IsoTarih(string s) =>
        (s.Length == 10 || s.Length == 19) && DateTime.TryParseExact(s, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss"], System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var t) ? t : null;

    /// <summary>Excel sayfa adı: en çok 31 karakter, : \ / ? * [ ] olmadan.</summary>
    static string SayfaAdi(string baslik)
    {
        var ad = new string(baslik.Select(c => ":\\/?*[]".Contains(c) ? '-' : c).ToArray()).Trim('\'', ' ');
        return ad.Length == 0 ? "Sayfa1" : ad.Length > 31 ? ad[..31] : ad;
    }

    internal static string Uzantili(string dosyaAdi, string uzanti)
    {
        var ad = new string(dosyaAdi.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());
        return ad.EndsWith(uzanti, StringComparison.OrdinalIgnoreCase) ? ad : ad + uzanti;
    }
}

/// <summary>Belge HTML'ini WebView2'de gösterme ve PDF'e yazma (DisaAktar.Pdf, Gezgin.Yazdir önizlemesi).</summary>
internal static class WebBelge
{
    const string GizliEtiket = "cy-webbelge-gizli";
    static Task<CoreWebView2Environment>? ortam;

    /// <summary>Görünmez PDF penceresi mi (diyaloglara sahip olarak seçilmez).</summary>
    internal static bool Gizli(Window w) => w.Tag as string == GizliEtiket;

    /// <summary>Paylaşılan WebView2 ortamı; kullanıcı verisi %LOCALAPPDATA%\&lt;ürün&gt;\WebView2 altında.</summary>
    static async Task<CoreWebView2Environment> Ortam(Uygulama? app)
    {
        try
        {
            var urun = app?.Sektor.Marka.AsciiAd is { Length: > 0 } a ? a : "CY";
            return await (ortam ??= CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), urun, "WebView2")));
        }
        catch
        {
            ortam = null;
            throw;
        }
    }

    /// <summary>WebView2'yi hazırlar ve HTML'i yükler; yükleme bitince döner. 1,5 milyon karakterden uzun belge geçici dosyadan açılır.</summary>
    internal static async Task Yukle(Uygulama? app, WebView2 web, string html)
    {
        await web.EnsureCoreWebView2Async(await Ortam(app));
        var bitti = new TaskCompletionSource<bool>();
        void Tamam(object? s, CoreWebView2NavigationCompletedEventArgs e)
        {
            web.CoreWebView2.NavigationCompleted -= Tamam;
            bitti.TrySetResult(e.IsSuccess);
        }
        web.CoreWebView2.NavigationCompleted += Tamam;
        if (html.Length < 1_500_000) web.NavigateToString(html);
        else
        {
            var gecici = Path.Combine(Path.GetTempPath(), "cy-belge-" + Guid.NewGuid().ToString("N") + ".html");
            await File.WriteAllTextAsync(gecici, html);
            web.CoreWebView2.Navigate(new Uri(gecici).AbsoluteUri);
        }
        if (!await bitti.Task) throw new InvalidOperationException("Belge görüntülenemedi.");
    }

    /// <summary>Yüklü belgeyi PDF'e yazar: A4 (210×297 mm) ya da 80 mm rulo, arka planlarla.</summary>
    internal static async Task PdfYaz(Uygulama? app, WebView2 web, string yol, SayfaBoyutu boyut)
    {
        var ayar = (await Ortam(app)).CreatePrintSettings();
        ayar.ShouldPrintBackgrounds = true;
        ayar.ShouldPrintHeaderAndFooter = false;
        bool termal = boyut == SayfaBoyutu.Termal80;
        ayar.PageWidth = termal ? 80 / 25.4 : 210 / 25.4;
        ayar.PageHeight = 297 / 25.4;
        ayar.MarginTop = ayar.MarginBottom = termal ? 0.12 : 0.4;
        ayar.MarginLeft = ayar.MarginRight = termal ? 0.08 : 0.4;
        if (!await web.CoreWebView2.PrintToPdfAsync(yol, ayar)) throw new IOException("PDF dosyası yazılamadı.");
    }

    /// <summary>HTML'i ekran dışındaki görünmez bir pencerede açıp PDF'e yazar, sonra pencereyi kapatır.</summary>
    internal static async Task HtmlPdf(Uygulama? app, string html, string yol, SayfaBoyutu boyut)
    {
        var web = new WebView2();
        var pencere = new Window
        {
            Tag = GizliEtiket, Content = web, Width = 900, Height = 1200, Left = -32000, Top = -32000,
            WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual,
        };
        pencere.Show();
        try
        {
            await Yukle(app, web, html);
            await PdfYaz(app, web, yol, boyut);
        }
        finally
        {
            pencere.Close();
            web.Dispose();
        }
    }
}
