// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Programın açılışı: firma veritabanı (ilk açılışta kurulum), oturum ve ana pencere.</summary>
public static class Baslat
{
    /// <summary>Veritabanı dosyası: %APPDATA%\&lt;Marka.AsciiAd&gt;\veri.db.</summary>
    public static string VeritabaniYolu(Sektor sektor) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), sektor.Marka.AsciiAd, "veri.db");

    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(Tr.Kultur.IetfLanguageTag)));
        var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        wpf.Resources.MergedDictionaries.Add(Tema.Kaynaklar());
        wpf.DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show(e.Exception.Message, sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };

        var yol = VeritabaniYolu(sektor);
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        Uygulama? app;
        try { app = File.Exists(yol) ? Uygulama.Ac(sektor, yol) : KurulumPenceresi.Kur(sektor, yol); }
        catch (Exception e)
        {
            MessageBox.Show(e.Message + "\n\n" + yol, sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
        if (app == null) return 0;

        using (app)
        {
            if (app.Kimlik.Kullanici == null && !GirisPenceresi.GirisYap(sektor, app)) return 0;
            Gezgin.Uygulama = app;
            var ana = new AnaPencere(sektor, app);
            Gezgin.Pencere = ana;
            app.Bildirim += ana.Bildir;
            wpf.MainWindow = ana;
            wpf.ShutdownMode = ShutdownMode.OnMainWindowClose;
            var sonuc = wpf.Run(ana);
            app.Bildirim -= ana.Bildir;
            Gezgin.Pencere = null;
            Gezgin.Uygulama = null;
            return sonuc;
        }
    }
}

/// <summary>Açılış pencerelerinin ortak parçaları.</summary>
internal static class Parca
{
    public static Brush Firca(string renk) => (Brush)new BrushConverter().ConvertFromString(renk)!;

    public static TextBlock Yazi(string metin, double boyut = 13, bool kalin = false, bool soluk = false) => new()
    {
        Text = metin, FontSize = boyut, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
        Opacity = soluk ? 0.7 : 1, TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>Üstte küçük etiket, altında öğe.</summary>
    public static StackPanel Etiketli(string etiket, UIElement oge) => new()
    {
        Margin = new Thickness(0, 0, 0, 10),
        Children = { new TextBlock { Text = etiket, FontSize = 12, Opacity = 0.75, Margin = new Thickness(0, 0, 0, 3) }, oge },
    };

    /// <summary>Boşken soluk örnek metin gösteren metin kutusu.</summary>
    public static (Grid Kutu, TextBox Metin) OrnekliKutu(string ornek)
    {
        var metin = new TextBox { Padding = new Thickness(4) };
        var ipucu = new TextBlock { Text = ornek, Opacity = 0.45, Margin = new Thickness(8, 5, 4, 4), IsHitTestVisible = false };
        metin.TextChanged += (_, _) => ipucu.Visibility = metin.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        return (new Grid { Children = { metin, ipucu } }, metin);
    }

    /// <summary>Giriş ve kurulum pencereleri: solda marka, slogan, sektör satırı ve giriş maddeleri ("ikon|metin"), sağda form.</summary>
    public static UIElement MarkaPaneli(ArayuzSektoru sektor, UIElement form)
    {
        var m = sektor.Marka;
        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(Yazi(m.Ad, 28, true));
        panel.Children.Add(Yazi(m.Slogan, 14, soluk: true));
        panel.Children.Add(new Border { Height = 18 });
        panel.Children.Add(Yazi(sektor.GirisBasligi, 16, true));
        panel.Children.Add(Yazi(sektor.SektorSatiri, 12, soluk: true));
        panel.Children.Add(new Border { Height = 14 });
        foreach (var madde in m.GirisMaddeleri)
        {
            var metin = madde.Split('|', 2) is [_, var m2] ? m2 : madde;
            var satir = Yazi("•  " + metin, 13);
            satir.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Add(satir);
        }
        var kutu = new Border { Background = string.IsNullOrEmpty(m.Renk) ? Brushes.DarkSlateGray : Firca(m.Renk), Child = panel };
        TextElement.SetForeground(kutu, Brushes.White);
        var izgara = new Grid { ColumnDefinitions = { new() { Width = new GridLength(1, GridUnitType.Star) }, new() { Width = new GridLength(1, GridUnitType.Star) } } };
        Grid.SetColumn(form, 1);
        izgara.Children.Add(kutu);
        izgara.Children.Add(form);
        return izgara;
    }
}
