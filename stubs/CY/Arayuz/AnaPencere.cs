// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ana pencere: solda menü (pano, varlık listeleri, sayfalar, raporlar, ekran senaryoları), sağda içerik ve bildirim şeridi.</summary>
internal sealed class AnaPencere : Window
{
    readonly ArayuzSektoru sektor;
    readonly Uygulama app;
    readonly TextBlock baslik = new() { FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(20, 14, 20, 6) };
    readonly ContentControl icerik = new();
    readonly TextBlock bildirimYazi = new() { TextWrapping = TextWrapping.Wrap };
    readonly Border bildirim;
    readonly DispatcherTimer bildirimSuresi = new() { Interval = TimeSpan.FromSeconds(6) };

    public AnaPencere(ArayuzSektoru sektor, Uygulama app)
    {
        this.sektor = sektor;
        this.app = app;
        var firma = app.Ayar("firma_adi");
        Title = sektor.Marka.Ad + (firma.Length > 0 ? " — " + firma : "");
        Width = 1360; Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        bildirim = new Border { Padding = new Thickness(14, 8, 14, 8), Visibility = Visibility.Collapsed, Child = bildirimYazi };
        bildirimSuresi.Tick += (_, _) => { bildirim.Visibility = Visibility.Collapsed; bildirimSuresi.Stop(); };

        var sag = new DockPanel();
        DockPanel.SetDock(baslik, Dock.Top);
        DockPanel.SetDock(bildirim, Dock.Bottom);
        sag.Children.Add(baslik);
        sag.Children.Add(bildirim);
        sag.Children.Add(icerik);

        var kullanici = app.Kimlik.Kullanici;
        var ust = new StackPanel { Margin = new Thickness(14, 14, 14, 10) };
        ust.Children.Add(Parca.Yazi(sektor.Marka.Ad, 18, true));
        if (firma.Length > 0) ust.Children.Add(Parca.Yazi(firma, 11, soluk: true));
        if (kullanici != null)
            ust.Children.Add(Parca.Yazi(kullanici.AdSoyad + (kullanici.Yonetici ? " · yönetici" : kullanici.Rol != null ? " · " + RolAdi(kullanici.Rol) : ""), 11, soluk: true));
        var sol = new DockPanel { Width = 250, Background = new SolidColorBrush(Color.FromRgb(0xF3, 0xF4, 0xF6)) };
        DockPanel.SetDock(ust, Dock.Top);
        sol.Children.Add(ust);
        sol.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Menu() });

        var izgara = new Grid { ColumnDefinitions = { new() { Width = GridLength.Auto }, new() { Width = new GridLength(1, GridUnitType.Star) } } };
        Grid.SetColumn(sag, 1);
        izgara.Children.Add(sol);
        izgara.Children.Add(sag);
        Content = izgara;
        sag.SetResourceReference(Panel.BackgroundProperty, "ZeminBrush");
        Pano();
    }

    string RolAdi(string rol) => app.Sema.Roller.TryGetValue(rol, out var r) ? r.Ad : rol;

    /// <summary>İçeriği değiştirir ve pencereyi öne getirir (kayıt formundan açılan sayfalar için).</summary>
    public void Goster(string baslikMetni, UIElement oge)
    {
        baslik.Text = baslikMetni;
        icerik.Content = oge;
        if (IsVisible && !IsActive) Activate();
    }

    /// <summary>app.Bildirim dinleyicisi: "hata" ileti kutusuyla, ötekiler altta birkaç saniyelik şeritle.</summary>
    public void Bildir(string tur, string mesaj)
    {
        if (tur == "hata")
        {
            Ileti.Bildir(mesaj, sektor.Marka.Ad, true);
            return;
        }
        bildirim.Background = new SolidColorBrush(tur switch
        {
            "basari" => Color.FromRgb(0xDC, 0xFC, 0xE7),
            "uyari" => Color.FromRgb(0xFE, 0xF3, 0xC7),
            _ => Color.FromRgb(0xDB, 0xEA, 0xFE),
        });
        bildirimYazi.Text = mesaj;
        bildirim.Visibility = Visibility.Visible;
        bildirimSuresi.Stop();
        bildirimSuresi.Start();
    }

    // ====================================================================== menü

    StackPanel Menu()
    {
        var menu = new StackPanel { Margin = new Thickness(6, 0, 6, 14) };
        void Grup(string ad) => menu.Children.Add(new TextBlock
        {
            Text = ad.ToUpper(Tr.Kultur), FontSize = 11, FontWeight = FontWeights.SemiBold, Opacity = 0.6, Margin = new Thickness(8, 14, 8, 4),
        });
        void Oge(string metin, Action tikla)
        {
            var d = new Button
            {
                Content = metin, HorizontalContentAlignment = HorizontalAlignment.Left, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Padding = new Thickness(10, 5, 10, 5), Cursor = Cursors.Hand,
            };
            d.Click += (_, _) => tikla();
            menu.Children.Add(d);
        }

        Oge("Pano", Pano);
        foreach (var grup in app.Sema.Varliklar.Values.Where(v => v.Menu != null && app.Kimlik.Izin(v.Ad, "oku")).GroupBy(v => v.Menu!))
        {
            Grup(grup.Key);
            foreach (var v in grup) Oge(v.Baslik, () => Gezgin.Liste(v.Ad));
        }
        var sayfalar = app.Davranis.Sayfalar.Keys.Where(ad => app.Kimlik.Izin("s:" + ad, "oku")).ToList();
        if (sayfalar.Count > 0) Grup("Ekranlar");
        foreach (var ad in sayfalar) Oge(Gezgin.EkranAdi(ad), () => Gezgin.Sayfa(ad));
        var raporlar = app.Davranis.Raporlar.Keys.Where(ad => app.Kimlik.Izin("r:" + ad, "oku")).ToList();
        if (raporlar.Count > 0) Grup("Raporlar");
        foreach (var ad in raporlar) Oge(Gezgin.EkranAdi(ad), () => Gezgin.Rapor(ad));
        if (app.Kimlik.Yonetici)
        {
            var senaryolar = sektor.EkranSenaryolari(app).ToList();
            if (senaryolar.Count > 0) Grup("Ekran senaryoları");
            foreach (var s in senaryolar) Oge(s.Ad, () => Gezgin.SenaryoAc(s));
        }
        return menu;
    }

    // ====================================================================== pano

    /// <summary>Sektörün pano kartları (PanoOzel) sıra numarası sırasıyla, sarmalanan ızgarada.</summary>
    void Pano()
    {
        var kartlar = new WrapPanel { Margin = new Thickness(14, 0, 14, 14) };
        foreach (var (sira, ciz) in app.Davranis.PanoKartlari)
        {
            UIElement kart;
            try { kart = (UIElement)ciz(app); }
            catch (Exception e) { kart = Parca.Yazi("Kart " + sira + " çizilemedi: " + e.Message); }
            kartlar.Children.Add(new Border { Width = 420, Margin = new Thickness(6), Child = Ui.Kart(kart) });
        }
        Goster("Pano", new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = kartlar });
    }
}
