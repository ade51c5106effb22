// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Bir varlığın listesi: şemanın liste sütunları ve sanal alanlar, satır renkleri, liste koşulu ve süzgeç,
/// şemanın sıralaması; çift tıklama kaydı açar. Kayıt değişince (app.Degisti, KayitIslemleri.Duyuruldu) yenilenir.</summary>
internal sealed class ListeGorunumu : DockPanel
{
    /// <summary>Bir satır: kayıt, gösterilen hücre metinleri ve satır fırçası.</summary>
    public sealed record Satir(Kayit Kayit, List<string> Hucreler, Brush Renk);

    static readonly Dictionary<string, Brush> Renkler = new()
    {
        ["gri"] = Firca(0xF1, 0xF5, 0xF9), ["kirmizi"] = Firca(0xFE, 0xE2, 0xE2), ["sari"] = Firca(0xFE, 0xF9, 0xC3),
        ["mavi"] = Firca(0xDB, 0xEA, 0xFE), ["yesil"] = Firca(0xDC, 0xFC, 0xE7), ["turuncu"] = Firca(0xFF, 0xED, 0xD5),
        ["mor"] = Firca(0xF3, 0xE8, 0xFF), ["turkuaz"] = Firca(0xCC, 0xFB, 0xF1),
    };

    static Brush Firca(byte r, byte g, byte b)
    {
        var f = new SolidColorBrush(Color.FromRgb(r, g, b));
        f.Freeze();
        return f;
    }

    readonly Uygulama app;
    readonly Varlik v;
    readonly List<KeyValuePair<string, object?>> filtre;
    readonly List<string> sutunlar;
    readonly DataGrid tablo;
    readonly TextBlock sayac = new() { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7, Margin = new Thickness(12, 0, 0, 0) };
    long? secili;
    bool yenilenecek;

    public ListeGorunumu(Uygulama app, string varlik, object? filtreNesnesi, long? secili)
    {
        this.app = app;
        v = app.Varlik(varlik);
        this.secili = secili;
        filtre = filtreNesnesi switch
        {
            null => [],
            IEnumerable<KeyValuePair<string, object?>> s => s.ToList(),
            _ => filtreNesnesi.GetType().GetProperties().Select(p => KeyValuePair.Create(p.Name, p.GetValue(filtreNesnesi))).ToList(),
        };
        var sanallar = app.Davranis.Sanallar.TryGetValue(v.Ad, out var l) ? l.Select(x => x.Alan) : [];
        sutunlar = v.Liste.Concat(sanallar.Where(s => !v.Liste.Contains(s))).ToList();

        tablo = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            CanUserAddRows = false, Margin = new Thickness(20, 0, 20, 20),
            RowStyle = new Style(typeof(DataGridRow)) { Setters = { new Setter(Control.BackgroundProperty, new Binding(nameof(Satir.Renk))) } },
        };
        var saga = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right) } };
        for (int i = 0; i < sutunlar.Count; i++)
        {
            var alan = v.Alanlar.GetValueOrDefault(sutunlar[i]);
            var sutun = new DataGridTextColumn { Header = alan?.Etiket ?? Okunur(sutunlar[i]), Binding = new Binding($"{nameof(Satir.Hucreler)}[{i}]") };
            if (alan == null || alan.Tur is "tam" or "ondalik") sutun.ElementStyle = saga;
            tablo.Columns.Add(sutun);
        }
        tablo.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject o && ItemsControl.ContainerFromElement(tablo, o) is DataGridRow { Item: Satir s })
                Gezgin.Ac(v.Ad, s.Kayit.Id);
        };

        var ust = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 0, 20, 10) };
        if (app.Kimlik.Izin(v.Ad, "yaz"))
        {
            var yeni = new Button { Content = "Yeni kayıt", Padding = new Thickness(12, 4, 12, 4) };
            var onDeger = new Kayit();
            foreach (var (a, d) in filtre.Where(f => v.Alanlar.ContainsKey(f.Key))) onDeger[a] = d;
            yeni.Click += (_, _) => Gezgin.YeniAc(v.Ad, onDeger);
            ust.Children.Add(yeni);
        }
        ust.Children.Add(sayac);
        if (filtre.Count > 0)
        {
            ust.Children.Add(new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 8, 0),
                Text = "Süzgeç: " + string.Join(", ", filtre.Select(f =>
                    (v.Alanlar.TryGetValue(f.Key, out var a) ? a.Etiket : Okunur(f.Key)) + " = " + app.Goster(v.Ad, f.Key, f.Value))),
            });
            var tumu = new Button { Content = "Tümünü göster", Padding = new Thickness(10, 2, 10, 2) };
            tumu.Click += (_, _) => Gezgin.Liste(v.Ad);
            ust.Children.Add(tumu);
        }
        SetDock(ust, Dock.Top);
        Children.Add(ust);
        Children.Add(tablo);

        Loaded += (_, _) => { app.Degisti += Degisti; KayitIslemleri.Duyuruldu += Degisti; };
        Unloaded += (_, _) => { app.Degisti -= Degisti; KayitIslemleri.Duyuruldu -= Degisti; };
        Yenile();
    }

    /// <summary>Değişiklikler (iç içe kayıtlar dahil) birikir, liste bir kez ve işlem bitince yenilenir.</summary>
    void Degisti(string varlik, long id)
    {
        if (yenilenecek) return;
        yenilenecek = true;
        Dispatcher.InvokeAsync(() => { yenilenecek = false; Yenile(); }, DispatcherPriority.Background);
    }

    void Yenile()
    {
        if (tablo.SelectedItem is Satir s) secili = s.Kayit.Id;
        var satirlar = app.Listele(v.Ad, Kosul(), v.Sirala).Select(k =>
        {
            app.SanalDoldur(v.Ad, k);
            var renk = app.Davranis.SatirRenkleri.TryGetValue(v.Ad, out var r) ? r(k, app) : null;
            return new Satir(k, sutunlar.Select(a => Metin(app, v, a, k[a])).ToList(),
                renk != null && Renkler.TryGetValue(renk, out var f) ? f : Brushes.Transparent);
        }).ToList();
        tablo.ItemsSource = satirlar;
        sayac.Text = satirlar.Count + " kayıt";
        var bulunan = satirlar.FirstOrDefault(x => x.Kayit.Id == secili);
        if (bulunan == null) return;
        tablo.SelectedItem = bulunan;
        Dispatcher.InvokeAsync(() => tablo.ScrollIntoView(bulunan), DispatcherPriority.Loaded);
    }

    /// <summary>Sektörün liste koşulu (satır düzeyi izin) ile açılıştaki süzgecin birleşimi; aynı sütun ikisinde de varsa ikisi de uygulanır.</summary>
    Kosul Kosul()
    {
        var k = new Kosul();
        if (app.Davranis.ListeKosullari.TryGetValue(v.Ad, out var f) && f(app) is { } lk)
        {
            foreach (var (a, d) in lk) k[a] = d;
            foreach (var h in lk.HamParcalar) k.Ham(h);
        }
        foreach (var (a, d) in filtre) k[k.ContainsKey(a) ? a + " =" : a] = d;
        return k;
    }

    /// <summary>Hücre metni: şema alanı app.Goster ile (ondalık sayı Türkçe biçimde, KVKK alanı maskeli), sanal alan düz.</summary>
    internal static string Metin(Uygulama app, Varlik v, string alan, object? d)
    {
        if (!v.Alanlar.TryGetValue(alan, out var a))
            return d is decimal or double or float ? Tr.SayiBicim(d) : Cevir.Metin(d);
        var metin = a.Tur == "ondalik" && !Cevir.NullVeyaBos(d) ? Tr.SayiBicim(d) : app.Goster(v.Ad, alan, d);
        return app.KvkkMetin(v.Ad, alan, metin);
    }

    /// <summary>Şemada etiketi olmayan (sanal) alan adının okunur hâli: "stok_kg" → "Stok kg".</summary>
    static string Okunur(string alan) => alan.Length == 0 ? alan : char.ToUpper(alan[0], Tr.Kultur) + alan[1..].Replace('_', ' ');
}
