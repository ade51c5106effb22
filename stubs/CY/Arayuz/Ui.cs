// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Her ekranın kullandığı öğe fabrikası: yerleşim, metin ve rozetler, göstergeler, tablo, düğmeler, girdiler.
/// Renkler adlıdır (kirmizi, yesil, sari, mavi, gri, turuncu, mor, turkuaz); ikonlar ad olarak verilir ve küçük bir simge
/// olarak çizilir (tanınmayan ad çizilmez); tema fırçaları kaynak anahtarıyla bağlanır (bkz. <see cref="Tema"/>).</summary>
public static partial class Ui
{
    // ================================================================== yerleşim

    public static Panel Dikey(double gap = 10, params UIElement?[] ogeler) => Yigin(false, gap, ogeler);

    public static Panel Yatay(double gap = 8, params UIElement?[] ogeler) => Yigin(true, gap, ogeler);

    static Panel Yigin(bool yatay, double aralik, UIElement?[] ogeler)
    {
        var panel = new Yigin { Yatay = yatay, Aralik = aralik };
        foreach (var o in ogeler) if (o != null) panel.Children.Add(o);
        return panel;
    }

    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun = 2, double aralik = 10) =>
        Doldur(new DengeliPanel { Sutun = sutun, Aralik = aralik }, ogeler);

    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, double aralik = 16, double minGenislik = 200) =>
        Doldur(new DengeliPanel { Sutun = sutun, Aralik = aralik, EnAzGenislik = Math.Max(1, minGenislik) }, ogeler);

    static Panel Doldur(Panel panel, IEnumerable<UIElement?> ogeler)
    {
        foreach (var o in ogeler) if (o != null) panel.Children.Add(o);
        return panel;
    }

    /// <summary>Yan yana sütunlar; genişlikler oranla (yıldız) paylaşılır, aralarında 16 piksel.</summary>
    public static UIElement Kolonlar(params (UIElement Icerik, double Oran)[] kolonlar)
    {
        var g = new Grid();
        for (int i = 0; i < kolonlar.Length; i++)
        {
            if (i > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.01, kolonlar[i].Oran), GridUnitType.Star) });
            if (kolonlar[i].Icerik is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(kolonlar[i].Icerik, i * 2);
            g.Children.Add(kolonlar[i].Icerik);
        }
        return g;
    }

    /// <summary>Kart: başlık, açıklama ve sağ üstte eylem öğesi (hepsi isteğe bağlı), altında içerik.</summary>
    public static UIElement Kart(UIElement icerik, string? baslik = null, UIElement? eylem = null, string? aciklama = null)
    {
        var govde = new DockPanel { LastChildFill = true };
        if (baslik != null || aciklama != null || eylem != null)
        {
            var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            if (eylem != null)
            {
                if (eylem is FrameworkElement f) { f.VerticalAlignment = VerticalAlignment.Top; f.Margin = new Thickness(12, 0, 0, 0); }
                DockPanel.SetDock(eylem, Dock.Right);
                ust.Children.Add(eylem);
            }
            var yazilar = new StackPanel();
            if (baslik != null) yazilar.Children.Add(Yazi(baslik, false, 15, true, true));
            if (aciklama != null) yazilar.Children.Add(Bosluklu(Yazi(aciklama, true, 12, false, true), new Thickness(0, 2, 0, 0)));
            ust.Children.Add(yazilar);
            DockPanel.SetDock(ust, Dock.Top);
            govde.Children.Add(ust);
        }
        govde.Children.Add(icerik);
        var kart = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(16), Child = govde };
        kart.SetResourceReference(Border.BackgroundProperty, "KartBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "KenarBrush");
        return kart;
    }

    /// <summary>Kayıt ayrıntısındaki başlıklı bölüm: altı çizili başlık ve içerik.</summary>
    public static UIElement Bolum(string baslik, UIElement icerik)
    {
        var ust = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 6), Margin = new Thickness(0, 0, 0, 10), Child = Yazi(baslik, false, 14, true) };
        ust.SetResourceReference(Border.BorderBrushProperty, "KenarBrush");
        return new StackPanel { Margin = new Thickness(0, 12, 0, 0), Children = { ust, icerik } };
    }

    /// <summary>Geniş tabloyu en az <paramref name="minGenislik"/> genişlikte tutar; sığmazsa yatay kaydırılır.</summary>
    public static UIElement GenisTablo(UIElement tablo, double minGenislik) =>
        tablo is Grid ? new GenisKutu(tablo, minGenislik) : tablo;  // boş tablonun yer tutucusu genişletilmez

    /// <summary>12 sütunluk form ızgarası; AlanGenisligi Tam = 12, Yarim = 6, Ucte = 4, Ceyrek = 3 sütun.</summary>
    public static UIElement Form(params (UIElement Alan, AlanGenisligi Genislik)[] alanlar)
    {
        var panel = new FormPanel();
        foreach (var (alan, genislik) in alanlar)
        {
            alan.SetValue(FormPanel.SutunProperty, (int)genislik);
            panel.Children.Add(alan);
        }
        return panel;
    }

    // ================================================================== metin, rozet, uyarı

    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool sar = false)
    {
        var t = new TextBlock
        {
            Text = metin, FontSize = boyut, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, soluk ? "SolukBrush" : "MetinBrush");
        return t;
    }

    public static UIElement Kalin(string metin) => Yazi(metin, kalin: true);

    /// <summary>Küçük bölüm başlığı (büyük harf, soluk).</summary>
    public static UIElement UstBaslik(string metin) =>
        Bosluklu(Yazi(metin.ToUpper(Tr.Kultur), true, 11.5, true), new Thickness(0, 6, 0, 2));

    /// <summary>Soluk, satır kıran yardım metni.</summary>
    public static UIElement Ipucu(string metin) => Yazi(metin, true, 12, false, true);

    /// <summary>İki satırlık hücre: üst satır (kalin ise koyu) ve soluk alt satır; alt satırın rengi kaynak anahtarıyla verilebilir.</summary>
    public static UIElement IkiSatir(string ust, string? alt, bool kalin = true, string? altFircaAnahtari = null)
    {
        var p = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(Yazi(ust, false, 13, kalin));
        if (!string.IsNullOrEmpty(alt))
        {
            var a = Yazi(alt, true, 11.5);
            if (altFircaAnahtari != null) a.SetResourceReference(TextBlock.ForegroundProperty, altFircaAnahtari);
            p.Children.Add(a);
        }
        return p;
    }

    /// <summary>Renkli rozet: dolu ise renk zeminli beyaz yazı, değilse açık ton zeminde koyu renkli yazı.</summary>
    public static UIElement Rozet(string metin, string renk, bool dolu = false) => new Border
    {
        CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        Background = dolu ? Palet.Firca(renk) : Palet.Firca(renk, 0x24),
        Child = new TextBlock
        {
            Text = metin, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = dolu ? Brushes.White : Palet.Firca(renk, koyu: true),
        },
    };

    /// <summary>Seçim alanı değerinin rozeti: metin şemadaki seçenek etiketi (app.Goster); renk değerin anlamından
    /// (iptal/uygun değil kırmızı, tamamlandı/onaylandı/uygun yeşil, taslak gri, bekleyen turuncu …), tanınmazsa seçenek
    /// sırasına göre paletten. Boş değerde "—".</summary>
    public static UIElement SecimRozeti(Uygulama app, string varlik, string alan, object? deger)
    {
        if (Cevir.NullVeyaBos(deger)) return Yazi("—", true);
        return Rozet(app.Goster(varlik, alan, deger), SecimRengi(app, varlik, alan, Cevir.Metin(deger)));
    }

    static readonly string[] SiraRenkleri = ["mavi", "mor", "turkuaz", "turuncu", "yesil", "sari"];

    static string SecimRengi(Uygulama app, string varlik, string alan, string deger)
    {
        switch (deger)
        {
            case "iptal" or "uygun_degil" or "red" or "reddedildi" or "bloke" or "gecikti": return "kirmizi";
            case "tamamlandi" or "onaylandi" or "uygun" or "gib_onayli" or "sevk_edildi" or "yayinda" or "odendi" or "kapandi" or "duzenlendi": return "yesil";
            case "taslak" or "arsiv" or "yapilmadi" or "hazirlanmadi" or "yok": return "gri";
            case "bekliyor" or "bekleniyor" or "onay_bekliyor" or "veri_hazir" or "numune_gonderildi" or "tartimda" or "kismi": return "turuncu";
            case "aktarildi" or "planlandi" or "acik": return "mavi";
        }
        var secenekler = app.Sema.Varliklar.GetValueOrDefault(varlik)?.Alanlar.GetValueOrDefault(alan)?.Secenekler;
        int sira = secenekler?.Keys.ToList().IndexOf(deger) ?? -1;
        return sira < 0 ? "gri" : SiraRenkleri[sira % SiraRenkleri.Length];
    }

    /// <summary>Uyarı kutusu; tür uyari (turuncu), hata (kırmızı), bilgi (mavi) ya da basari (yeşil); sağda isteğe bağlı eylem.</summary>
    public static UIElement Uyari(string metin, string tur = "uyari", UIElement? eylem = null)
    {
        var (renk, simge) = tur switch
        {
            "hata" => ("kirmizi", "⛔"),
            "bilgi" => ("mavi", "ℹ"),
            "basari" => ("yesil", "✔"),
            _ => ("turuncu", "⚠"),
        };
        var satir = new DockPanel();
        var isaret = new TextBlock { Text = simge, FontFamily = Palet.SimgeYazisi, FontSize = 14, Foreground = Palet.Firca(renk), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(isaret, Dock.Left);
        satir.Children.Add(isaret);
        if (eylem != null)
        {
            if (eylem is FrameworkElement f) { f.Margin = new Thickness(12, 0, 0, 0); f.VerticalAlignment = VerticalAlignment.Center; }
            DockPanel.SetDock(eylem, Dock.Right);
            satir.Children.Add(eylem);
        }
        satir.Children.Add(Yazi(metin, false, 13, false, true));
        return new Border
        {
            Background = Palet.Firca(renk, 0x18), BorderBrush = Palet.Firca(renk, 0x66), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 9, 12, 9), Child = satir,
        };
    }

    /// <summary>Boş durum: ortada soluk simge, metin ve isteğe bağlı eylem düğmesi.</summary>
    public static UIElement Bos(string metin, string? ikon = null, UIElement? eylem = null)
    {
        var p = new StackPanel { Margin = new Thickness(16, 24, 16, 24), HorizontalAlignment = HorizontalAlignment.Center };
        if (Palet.Simge(ikon) is { } s)
        {
            var t = new TextBlock { Text = s, FontFamily = Palet.SimgeYazisi, FontSize = 28, Opacity = 0.55, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
            t.SetResourceReference(TextBlock.ForegroundProperty, "SolukBrush");
            p.Children.Add(t);
        }
        var yazi = Yazi(metin, true, 13, false, true);
        yazi.TextAlignment = TextAlignment.Center;
        yazi.HorizontalAlignment = HorizontalAlignment.Center;
        p.Children.Add(yazi);
        if (eylem != null)
        {
            if (eylem is FrameworkElement f) { f.HorizontalAlignment = HorizontalAlignment.Center; f.Margin = new Thickness(0, 12, 0, 0); }
            p.Children.Add(eylem);
        }
        return p;
    }

    /// <summary>Etiket / değer listesi; değer metin ya da öğe olabilir; her satırda <paramref name="sutun"/> çift.</summary>
    public static UIElement TanimListesi(IEnumerable<(string Etiket, object Deger)> satirlar, int sutun = 2) =>
        Tanimlar(satirlar.Select(s => (s.Etiket, (object?)s.Deger)), sutun);

    public static UIElement TanimListesi(IEnumerable<KeyValuePair<string, object?>> satirlar, int sutun = 2) =>
        Tanimlar(satirlar.Select(s => (s.Key, s.Value)), sutun);

    static UIElement Tanimlar(IEnumerable<(string Etiket, object? Deger)> satirlar, int sutun)
    {
        sutun = Math.Max(1, sutun);
        var g = new Grid();
        for (int k = 0; k < sutun; k++)
        {
            if (k > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        int i = 0;
        foreach (var (etiket, deger) in satirlar)
        {
            int satir = i / sutun, kolon = i % sutun * 3;
            if (kolon == 0) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Bosluklu(Yazi(etiket, true, 12.5), new Thickness(0, 4, 12, 4));
            var d = deger as UIElement ?? Yazi(Cevir.NullVeyaBos(deger) ? "—" : Gosterim(deger), false, 13, false, true);
            if (d is FrameworkElement fd) { fd.Margin = new Thickness(0, 4, 0, 4); fd.VerticalAlignment = VerticalAlignment.Center; }
            Grid.SetRow(e, satir); Grid.SetColumn(e, kolon);
            Grid.SetRow(d, satir); Grid.SetColumn(d, kolon + 1);
            g.Children.Add(e);
            g.Children.Add(d);
            i++;
        }
        return g;
    }

    // ================================================================== göstergeler ve listeler

    /// <summary>Gösterge kutucuğu: başlık, büyük değer, renkli simge, alt açıklama; tıklanırsa eylem.</summary>
    public static UIElement Istatistik(string baslik, string deger, string ikon, string renk, string? aciklama = null, Action? tikla = null)
    {
        var yazilar = new StackPanel();
        yazilar.Children.Add(Yazi(baslik, true, 12, false, true));
        var d = Yazi(deger, false, 22, true);
        d.TextTrimming = TextTrimming.CharacterEllipsis;
        d.ToolTip = deger;
        d.Margin = new Thickness(0, 4, 0, 0);
        yazilar.Children.Add(d);
        if (!string.IsNullOrEmpty(aciklama)) yazilar.Children.Add(Bosluklu(Yazi(aciklama, true, 11.5, false, true), new Thickness(0, 4, 0, 0)));
        var govde = new DockPanel();
        var simge = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Background = Palet.Firca(renk, 0x24), VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, 0, 0, 0),
            Child = new TextBlock
            {
                Text = Palet.Simge(ikon) ?? "●", FontFamily = Palet.SimgeYazisi, FontSize = 16, Foreground = Palet.Firca(renk),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        DockPanel.SetDock(simge, Dock.Right);
        govde.Children.Add(simge);
        govde.Children.Add(yazilar);
        var kutu = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 12, 14, 12), Child = govde };
        kutu.SetResourceReference(Border.BackgroundProperty, "KartBrush");
        kutu.SetResourceReference(Border.BorderBrushProperty, "KenarBrush");
        if (tikla != null)
        {
            Tiklanir(kutu, tikla);
            kutu.MouseEnter += (_, _) => kutu.SetResourceReference(Border.BorderBrushProperty, "VurguBrush");
            kutu.MouseLeave += (_, _) => kutu.SetResourceReference(Border.BorderBrushProperty, "KenarBrush");
        }
        return kutu;
    }

    /// <summary>Liste satırı: solda renk çubuğu, başlık, soluk alt satır, altında isteğe bağlı ek öğe; tıklanırsa eylem.</summary>
    public static UIElement ListeOgesi(string baslik, string alt, string renk, UIElement? ek = null, Action? tikla = null)
    {
        var yazilar = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        yazilar.Children.Add(Yazi(baslik, false, 13, true));
        if (alt.Length > 0) yazilar.Children.Add(Yazi(alt, true, 12, false, true));
        if (ek is FrameworkElement f) f.Margin = new Thickness(0, 6, 0, 0);
        if (ek != null) yazilar.Children.Add(ek);
        var cubuk = new Border { Width = 4, CornerRadius = new CornerRadius(2), Background = Palet.Firca(renk) };
        var govde = new DockPanel();
        DockPanel.SetDock(cubuk, Dock.Left);
        govde.Children.Add(cubuk);
        govde.Children.Add(yazilar);
        var kutu = new Border { Padding = new Thickness(8, 8, 8, 8), CornerRadius = new CornerRadius(6), Background = Brushes.Transparent, Child = govde };
        if (tikla != null)
        {
            Tiklanir(kutu, tikla);
            kutu.MouseEnter += (_, _) => kutu.SetResourceReference(Border.BackgroundProperty, "UstundeBrush");
            kutu.MouseLeave += (_, _) => kutu.Background = Brushes.Transparent;
        }
        return kutu;
    }

    /// <summary>İlerleme çubuğu; oran 0…1 arasına sıkıştırılır.</summary>
    public static UIElement IlerlemeCubugu(double oran, string renk)
    {
        oran = double.IsFinite(oran) ? Math.Clamp(oran, 0, 1) : 0;
        var g = new Grid { Height = 6 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(oran, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - oran, GridUnitType.Star) });
        g.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = Palet.Firca(renk) });
        var iz = new Border { CornerRadius = new CornerRadius(3), Child = g, ToolTip = "%" + Tr.SayiBicim(oran * 100, 0) };
        iz.SetResourceReference(Border.BackgroundProperty, "KenarBrush");
        return iz;
    }

    // ================================================================== eylemler

    /// <summary>Düğme; stil ana (vurgu zeminli), ikincil (kenarlı), hayalet (zeminsiz), basari (yeşil zeminli).</summary>
    public static Button Buton(string metin, string stil, string ikon, Action tikla)
    {
        var icerik = new StackPanel { Orientation = Orientation.Horizontal };
        if (Palet.Simge(ikon) is { } s)
            icerik.Children.Add(new TextBlock { Text = s, FontFamily = Palet.SimgeYazisi, FontWeight = FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, metin.Length > 0 ? 6 : 0, 0) });
        if (metin.Length > 0) icerik.Children.Add(new TextBlock { Text = metin, VerticalAlignment = VerticalAlignment.Center });
        var b = new Button
        {
            Content = icerik, Padding = new Thickness(12, 6, 12, 6), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center, ToolTip = metin.Length == 0 ? ikon : null,
        };
        b.SetResourceReference(FrameworkElement.StyleProperty, "CyButon");
        var (zemin, yazi, kenar) = stil switch
        {
            "ana" => ("VurguBrush", "VurguMetinBrush", "VurguBrush"),
            "basari" => ("BasariBrush", "VurguMetinBrush", "BasariBrush"),
            "hayalet" => (null, "VurguBrush", null),
            _ => ("KartBrush", "MetinBrush", "KenarBrush"),
        };
        if (zemin == null) b.Background = Brushes.Transparent; else b.SetResourceReference(Control.BackgroundProperty, zemin);
        if (kenar == null) b.BorderBrush = Brushes.Transparent; else b.SetResourceReference(Control.BorderBrushProperty, kenar);
        b.SetResourceReference(Control.ForegroundProperty, yazi);
        b.Click += (_, _) => tikla();
        return b;
    }

    /// <summary>Bağlantı görünümlü metin; tıklanınca eylem.</summary>
    public static UIElement Baglanti(string metin, Action tikla)
    {
        var h = new Hyperlink(new Run(metin)) { TextDecorations = null, Cursor = Cursors.Hand };
        h.SetResourceReference(TextElement.ForegroundProperty, "VurguBrush");
        h.Click += (_, _) => tikla();
        h.MouseEnter += (_, _) => h.TextDecorations = TextDecorations.Underline;
        h.MouseLeave += (_, _) => h.TextDecorations = null;
        return new TextBlock(h) { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = metin.Length > 30 ? metin : null };
    }

    /// <summary>Sekme şeridi: seçili öğe öne çıkar, her öğe kendi eylemini çalıştırır.</summary>
    public static UIElement Segment(IEnumerable<(string Metin, bool Secili, Action Tikla)> ogeler)
    {
        var serit = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (metin, secili, tikla) in ogeler)
        {
            var b = new Button { Content = metin, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 2, 0), FontWeight = secili ? FontWeights.SemiBold : FontWeights.Normal };
            b.SetResourceReference(FrameworkElement.StyleProperty, "CyButon");
            if (secili)
            {
                b.SetResourceReference(Control.BackgroundProperty, "KartBrush");
                b.SetResourceReference(Control.BorderBrushProperty, "KenarBrush");
                b.SetResourceReference(Control.ForegroundProperty, "VurguBrush");
            }
            else
            {
                b.Background = Brushes.Transparent;
                b.BorderBrush = Brushes.Transparent;
                b.SetResourceReference(Control.ForegroundProperty, "SolukBrush");
            }
            b.Click += (_, _) => tikla();
            serit.Children.Add(b);
        }
        var kutu = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(3), HorizontalAlignment = HorizontalAlignment.Left, Child = serit };
        kutu.SetResourceReference(Border.BackgroundProperty, "BaslikBrush");
        return kutu;
    }

    // ================================================================== yardımcılar

    static T Bosluklu<T>(T oge, Thickness bosluk) where T : FrameworkElement
    {
        oge.Margin = bosluk;
        return oge;
    }

    static void Tiklanir(UIElement oge, Action tikla)
    {
        oge.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        oge.MouseLeftButtonUp += (_, e) =>
        {
            if (e.Handled) return;
            e.Handled = true;
            tikla();
        };
    }

    /// <summary>Metin olmayan hücre ve tanım değerlerinin okunur hâli (sayı Türkçe biçimde, tarih gg.aa.yyyy).</summary>
    internal static string Gosterim(object? deger) => deger switch
    {
        null or DBNull => "",
        string s => s,
        bool b => b ? "Evet" : "Hayır",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? Tr.TarihBicim(t) : Tr.TarihSaatBicim(t),
        int or long or short or byte => Tr.SayiBicim(deger, 0),
        decimal or double or float => Tr.SayiBicim(deger, Cevir.Ondalik(deger) == Math.Truncate(Cevir.Ondalik(deger)) ? 0 : 2),
        _ => deger.ToString() ?? "",
    };
}
