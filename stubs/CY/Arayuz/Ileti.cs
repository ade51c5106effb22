// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using System.Windows;
using Microsoft.Win32;

namespace CY.Arayuz;

/// <summary>Diyaloglar ve kabuk işleri: onay sorusu, bağlantı açma, dosya kaydetme, dosyayı klasörde gösterme.</summary>
public static class Ileti
{
    /// <summary>Evet/hayır sorusu; düğme metinleri verilir. Enter evet, Esc ya da pencereyi kapatmak hayır sayılır.</summary>
    public static bool Sor(string mesaj, string baslik, string evet, string hayir)
    {
        var pencere = new Window
        {
            Title = baslik, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            MinWidth = 340, MaxWidth = 560, WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        if (EtkinPencere() is { } sahip)
        {
            pencere.Owner = sahip;
            pencere.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        pencere.SetResourceReference(Window.BackgroundProperty, "KartBrush");
        var evetDugme = Ui.Buton(evet, "ana", "", () => pencere.DialogResult = true);
        evetDugme.IsDefault = true;
        var hayirDugme = Ui.Buton(hayir, "ikincil", "", pencere.Close);
        var dugmeler = Ui.Yatay(8, hayirDugme, evetDugme);
        dugmeler.HorizontalAlignment = HorizontalAlignment.Right;
        var govde = Ui.Dikey(20, Ui.Yazi(mesaj, false, 13.5, false, true), dugmeler);
        govde.Margin = new Thickness(22, 20, 22, 18);
        pencere.Content = govde;
        pencere.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) pencere.Close(); };
        pencere.Loaded += (_, _) => evetDugme.Focus();
        return pencere.ShowDialog() == true;
    }

    /// <summary>Bağlantıyı (wa.me, web adresi, dosya) varsayılan uygulamayla açar.</summary>
    public static void Baglanti(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Bildir("Bağlantı açılamadı: " + url + Environment.NewLine + e.Message, "Bağlantı", true);
        }
    }

    /// <summary>Dosya kaydetme penceresi (süzgeç "Açıklama (*.uz)|*.uz", önerilen ad, başlangıç klasörü); seçilen yol ya da vazgeçilirse null.</summary>
    public static string? DosyaKaydet(string filtre, string dosyaAdi, string? klasor = null)
    {
        var pencere = new SaveFileDialog { Filter = filtre, FileName = dosyaAdi, OverwritePrompt = true, AddExtension = true };
        var uzanti = filtre.Split('|').Skip(1).FirstOrDefault()?.Split(';')[0].Trim().TrimStart('*', '.');
        if (!string.IsNullOrEmpty(uzanti) && uzanti != "*") pencere.DefaultExt = uzanti;
        if (!string.IsNullOrEmpty(klasor))
        {
            try
            {
                Directory.CreateDirectory(klasor);
                pencere.InitialDirectory = klasor;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        var sahip = EtkinPencere();
        return (sahip != null ? pencere.ShowDialog(sahip) : pencere.ShowDialog()) == true ? pencere.FileName : null;
    }

    /// <summary>Dosyayı Gezgin'de seçili olarak gösterir.</summary>
    public static void KlasordeGoster(string yol)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + yol + "\"") { UseShellExecute = false }); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
    }

    // ------------------------------------------------------------------ yapı taşlarının ortak iletileri

    /// <summary>Bilgi ya da hata iletisi (tamam düğmeli), etkin pencerenin üstünde.</summary>
    internal static void Bildir(string mesaj, string baslik, bool hata = false)
    {
        var sahip = EtkinPencere();
        var simge = hata ? MessageBoxImage.Warning : MessageBoxImage.Information;
        if (sahip != null) MessageBox.Show(sahip, mesaj, baslik, MessageBoxButton.OK, simge);
        else MessageBox.Show(mesaj, baslik, MessageBoxButton.OK, simge);
    }

    /// <summary>Etkin (yoksa ana) görünür pencere; diyalogların sahibi.</summary>
    internal static Window? EtkinPencere()
    {
        var uygulama = Application.Current;
        if (uygulama == null) return null;
        var pencereler = uygulama.Windows.OfType<Window>().Where(w => w.IsVisible && !WebBelge.Gizli(w)).ToList();
        return pencereler.FirstOrDefault(w => w.IsActive) ?? (uygulama.MainWindow is { IsVisible: true } ana ? ana : pencereler.LastOrDefault());
    }
}
