// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using System.IO;
using System.Windows.Controls;
using System.Windows;
using CY.Belge;
using CY.Veri;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CY.Arayuz;

public static partial class Gezgin
{
    /// <summary>Kaydın belgesini (BelgeYaz ile kaydedilmiş çizici) önizleme penceresinde açar; pencerede Yazdır (tarayıcı
    /// yazdırma önizlemesi) ve PDF olarak kaydet düğmeleri vardır. Belge yazılamazsa (Hata) iletisi gösterilir.</summary>
    public static void Yazdir(string varlik, long id, string belge)
    {
        var app = Uygulama;
        if (app == null)
        {
            Ileti.Bildir("Açık bir firma yok.", "Yazdır", true);
            return;
        }
        string html;
        try { html = BelgeServisi.Yazdir(app, varlik, id, belge); }
        catch (Hata h)
        {
            Ileti.Bildir(KayitIslemleri.HataMetni(h), "Yazdır", true);
            return;
        }
        var belgeAdi = app.Varlik(varlik).Belgeler.GetValueOrDefault(belge, belge);
        var kayitAdi = app.GorunumAdi(varlik, id);
        new BelgeOnizleme(app, belgeAdi + (kayitAdi.Length > 0 ? " — " + kayitAdi : ""), html, belge + (kayitAdi.Length > 0 ? "-" + kayitAdi : "")).Show();
    }
}

/// <summary>Belge önizleme penceresi: üstte düğmeler, altında belgenin HTML'i (WebView2). WebView2 çalışma zamanı yoksa
/// belge geçici bir HTML dosyası olarak varsayılan tarayıcıda açılır (oradan yazdırılır).</summary>
internal sealed class BelgeOnizleme : Window
{
    readonly Uygulama app;
    readonly string html, dosyaAdi;
    readonly WebView2 web = new();
    readonly Button yazdir, pdf;

    public BelgeOnizleme(Uygulama app, string baslik, string html, string dosyaAdi)
    {
        this.app = app;
        this.html = html;
        this.dosyaAdi = dosyaAdi;
        Title = baslik;
        Width = 920;
        Height = Math.Min(1100, SystemParameters.WorkArea.Height * 0.92);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (Ileti.EtkinPencere() is { } sahip) Owner = sahip;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "ZeminBrush");

        yazdir = Ui.Buton("Yazdır", "ana", "yazdir", () => web.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser));
        pdf = Ui.Buton("PDF olarak kaydet", "ikincil", "pdf", PdfKaydet);
        yazdir.IsEnabled = pdf.IsEnabled = false;
        var arac = Ui.Yatay(8, yazdir, pdf, Ui.Buton("Kapat", "hayalet", "", Close));
        var ust = new Border { Padding = new Thickness(12, 10, 12, 10), BorderThickness = new Thickness(0, 0, 0, 1), Child = arac };
        ust.SetResourceReference(Border.BackgroundProperty, "KartBrush");
        ust.SetResourceReference(Border.BorderBrushProperty, "KenarBrush");
        DockPanel.SetDock(ust, Dock.Top);
        Content = new DockPanel { Children = { ust, web } };
        Loaded += async (_, _) => await Yukle();
        Closed += (_, _) => web.Dispose();
    }

    async Task Yukle()
    {
        try
        {
            await WebBelge.Yukle(app, web, html);
            yazdir.IsEnabled = pdf.IsEnabled = true;
        }
        catch (WebView2RuntimeNotFoundException)
        {
            var gecici = Path.Combine(Path.GetTempPath(), DisaAktar.Uzantili(dosyaAdi, ".html"));
            await File.WriteAllTextAsync(gecici, html);
            Close();
            Ileti.Baglanti(gecici);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or System.Runtime.InteropServices.COMException)
        {
            Ileti.Bildir("Belge görüntülenemedi: " + e.Message, Title, true);
        }
    }

    void PdfKaydet()
    {
        var yol = Ileti.DosyaKaydet("PDF belgesi (*.pdf)|*.pdf", DisaAktar.Uzantili(dosyaAdi, ".pdf"), app.Yollar.AktarimKlasoru);
        if (yol != null) _ = PdfYaz(yol);
    }

    async Task PdfYaz(string yol)
    {
        pdf.IsEnabled = false;
        try
        {
            await WebBelge.PdfYaz(app, web, yol, html.Contains("80mm", StringComparison.Ordinal) ? SayfaBoyutu.Termal80 : SayfaBoyutu.A4);
            app.Bildir("basari", Path.GetFileName(yol) + " kaydedildi.");
            Ileti.KlasordeGoster(yol);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            Ileti.Bildir("PDF yazılamadı:" + Environment.NewLine + yol + Environment.NewLine + e.Message, "PDF", true);
        }
        finally { pdf.IsEnabled = true; }
    }
}
