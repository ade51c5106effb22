// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ui.Tablo sütunu: başlık, sayısal bayrağı (sütun sağa yaslanır ve Σ toplamına girer), genişlik ("Auto", "*", "2*",
/// "34"; boşsa metin sütunu "*", sayısal ya da başlıksız sütun "Auto"), en az genişlik, satır kırma.</summary>
public sealed record TabloSutunu(string Baslik, bool Sayi = false, string? Genislik = null, double Enlek = 0, bool Sar = false)
{
    public static implicit operator TabloSutunu(string baslik) => new(baslik);
}

public static partial class Ui
{
    /// <summary>Veri tablosu. Hücre metinse yazı, öğeyse (onay kutusu, rozet, bağlantı, düğme) olduğu gibi konur.
    /// <paramref name="alt"/> alt satırı verir; yoksa ve <paramref name="sigma"/> açıksa sayısal sütunların toplamı yazılır.
    /// Satır tıklanırsa <paramref name="satirTikla"/>(sıra); <paramref name="satirRengi"/> satıra adlı renk tonu verir;
    /// <paramref name="cizgili"/> tek satırları hafif boyar. Satır yoksa boş metni (<paramref name="bos"/>) gösterilir.</summary>
    public static UIElement Tablo(IReadOnlyList<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar, IReadOnlyList<object?>? alt = null,
        Action<int>? satirTikla = null, string? bos = null, bool cizgili = true, Func<int, string?>? satirRengi = null, bool sigma = false)
    {
        var veri = satirlar.Select(s => s.ToList()).ToList();
        if (veri.Count == 0 || sutunlar.Count == 0) return Bos(bos ?? "Kayıt yok.");

        var g = new Grid { SnapsToDevicePixels = true };
        foreach (var s in sutunlar)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = SutunGenisligi(s), MinWidth = Math.Max(0, s.Enlek) });

        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int c = 0; c < sutunlar.Count; c++)
        {
            var baslik = Yazi(sutunlar[c].Baslik, true, 12, true);
            baslik.TextAlignment = sutunlar[c].Sayi ? TextAlignment.Right : TextAlignment.Left;
            var hucre = Hucre(g, 0, c, baslik);
            hucre.SetResourceReference(Border.BackgroundProperty, "BaslikBrush");
        }

        for (int i = 0; i < veri.Count; i++)
        {
            int r = i + 1, sira = i;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var hucreler = new List<Border>();
            for (int c = 0; c < sutunlar.Count; c++)
                hucreler.Add(Hucre(g, r, c, Icerik(c < veri[i].Count ? veri[i][c] : null, sutunlar[c], false)));
            var renk = satirRengi?.Invoke(i);
            void Boya(bool ustunde)
            {
                foreach (var h in hucreler)
                {
                    if (ustunde) h.SetResourceReference(Border.BackgroundProperty, "UstundeBrush");
                    else if (renk != null) h.Background = Palet.Firca(renk, 0x1C);
                    else if (cizgili && sira % 2 == 1) h.SetResourceReference(Border.BackgroundProperty, "CizgiliBrush");
                    else h.Background = Brushes.Transparent;
                }
            }
            Boya(false);
            if (satirTikla == null) continue;
            foreach (var h in hucreler)
            {
                h.Cursor = System.Windows.Input.Cursors.Hand;
                h.MouseEnter += (_, _) => Boya(true);
                h.MouseLeave += (_, _) => Boya(false);
                h.MouseLeftButtonUp += (_, e) =>
                {
                    if (e.Handled) return;
                    e.Handled = true;
                    satirTikla(sira);
                };
            }
        }

        var altSatir = alt ?? (sigma ? SigmaSatiri(sutunlar, veri) : null);
        if (altSatir != null)
        {
            int r = veri.Count + 1;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < sutunlar.Count; c++)
            {
                var hucre = Hucre(g, r, c, Icerik(c < altSatir.Count ? altSatir[c] : null, sutunlar[c], true));
                hucre.BorderThickness = new Thickness(0, 1, 0, 0);
                hucre.SetResourceReference(Border.BackgroundProperty, "BaslikBrush");
            }
        }
        return g;
    }

    static GridLength SutunGenisligi(TabloSutunu s)
    {
        var g = s.Genislik?.Trim();
        if (string.IsNullOrEmpty(g)) return s.Sayi || s.Baslik.Length == 0 ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        if (g.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        if (g.EndsWith('*'))
            return new GridLength(g.Length == 1 ? 1 : double.TryParse(g[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? y : 1, GridUnitType.Star);
        return double.TryParse(g, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? new GridLength(p) : GridLength.Auto;
    }

    static Border Hucre(Grid g, int satir, int sutun, UIElement icerik)
    {
        var b = new Border { Padding = new Thickness(10, 7, 10, 7), BorderThickness = new Thickness(0, 0, 0, 1), Child = icerik };
        b.SetResourceReference(Border.BorderBrushProperty, "KenarBrush");
        Grid.SetRow(b, satir);
        Grid.SetColumn(b, sutun);
        g.Children.Add(b);
        return b;
    }

    static UIElement Icerik(object? deger, TabloSutunu s, bool altSatir)
    {
        if (deger is UIElement oge)
        {
            if (oge is FrameworkElement f)
            {
                if (s.Sayi && f.HorizontalAlignment == HorizontalAlignment.Stretch) f.HorizontalAlignment = HorizontalAlignment.Right;
                if (s.Sayi && f.HorizontalAlignment == HorizontalAlignment.Left) f.HorizontalAlignment = HorizontalAlignment.Right;
                if (f.VerticalAlignment == VerticalAlignment.Stretch) f.VerticalAlignment = VerticalAlignment.Center;
            }
            return oge;
        }
        var metin = Gosterim(deger);
        var t = Yazi(metin, false, 13, altSatir, s.Sar);
        t.TextAlignment = s.Sayi ? TextAlignment.Right : TextAlignment.Left;
        if (!s.Sar)
        {
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            if (metin.Length > 24) t.ToolTip = metin;
        }
        return t;
    }

    /// <summary>Σ satırı: sayısal sütunlarda hücre metinlerindeki sayıların toplamı (Türkçe biçim; ortak ön/son ek korunur,
    /// ondalık hane en çok olandan). İlk sütun sayısal değilse "Toplam" yazar.</summary>
    static IReadOnlyList<object?> SigmaSatiri(IReadOnlyList<TabloSutunu> sutunlar, List<List<object?>> veri)
    {
        var sonuc = new object?[sutunlar.Count];
        for (int c = 0; c < sutunlar.Count; c++)
        {
            if (!sutunlar[c].Sayi) continue;
            decimal toplam = 0;
            int basamak = 0, adet = 0;
            string? on = null, son = null;
            bool ortakEk = true;
            foreach (var satir in veri)
            {
                if (c >= satir.Count || SayiCoz(HucreMetni(satir[c])) is not { } p) continue;
                toplam += p.Deger;
                basamak = Math.Max(basamak, p.Basamak);
                if (adet++ == 0) { on = p.On; son = p.Son; }
                else if (on != p.On || son != p.Son) ortakEk = false;
            }
            if (adet > 0) sonuc[c] = (ortakEk ? on : "") + toplam.ToString("N" + basamak, Tr.Kultur) + (ortakEk ? son : "");
        }
        if (!sutunlar[0].Sayi) sonuc[0] = "Σ Toplam";
        return sonuc;
    }

    /// <summary>Hücrenin metni: metin, sayı ya da içinde tek yazı olan öğe (Kalin, Rozet); başka öğe için null.</summary>
    static string? HucreMetni(object? hucre) => hucre switch
    {
        string s => s,
        TextBlock t => t.Text,
        Border { Child: var c } => HucreMetni(c),
        int or long or decimal or double or float => Gosterim(hucre),
        _ => null,
    };

    static readonly Regex SayiDeseni = new(@"^(?<on>[^\d\-−+]*)(?<isaret>[\-−+]?)\s*(?<sayi>\d{1,3}(?:\.\d{3})+(?:,\d+)?|\d+(?:,\d+)?)(?<son>[^\d]*)$", RegexOptions.CultureInvariant);

    static (decimal Deger, int Basamak, string On, string Son)? SayiCoz(string? metin)
    {
        if (metin == null) return null;
        var m = SayiDeseni.Match(metin.Trim());
        if (!m.Success || !decimal.TryParse(m.Groups["sayi"].Value, NumberStyles.Number, Tr.Kultur, out var d)) return null;
        var sayi = m.Groups["sayi"].Value;
        int virgul = sayi.IndexOf(',');
        return (m.Groups["isaret"].Value is "-" or "−" ? -d : d, virgul < 0 ? 0 : sayi.Length - virgul - 1, m.Groups["on"].Value, m.Groups["son"].Value);
    }
}
