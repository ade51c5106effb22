// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Seçim kutusunun bir seçeneği: saklanan değer ve görünen metin.</summary>
public sealed record SecimOgesi(string Deger, string Metin);

/// <summary>Girdilerin ortak parçaları: üstte etiket, Türkçe dil, kenar rengi.</summary>
internal static class Girdi
{
    internal static readonly XmlLanguage Turkce = XmlLanguage.GetLanguage("tr-TR");

    /// <summary>Etiket (zorunluysa yıldızlı) ve altında girdi; etiket yoksa yalnız girdi.</summary>
    internal static UIElement Etiketli(string? etiket, UIElement girdi, bool zorunlu)
    {
        if (string.IsNullOrEmpty(etiket)) return girdi;
        var e = Ui.Yazi(etiket + (zorunlu ? " *" : ""), true, 12);
        e.Margin = new Thickness(0, 0, 0, 4);
        e.TextTrimming = TextTrimming.CharacterEllipsis;
        return new StackPanel { Children = { e, girdi } };
    }

    /// <summary>Geçersiz ya da eksik girdinin kenarını kırmızı yapar, düzelince temanın kenar rengine döner.</summary>
    internal static void Isaretle(Control kutu, bool hatali, string? neden = null)
    {
        if (hatali) kutu.SetResourceReference(Control.BorderBrushProperty, "DangerBrush");
        else kutu.ClearValue(Control.BorderBrushProperty);
        kutu.ToolTip = hatali ? neden : null;
    }
}

/// <summary>Etiketli seçim kutusu (Ui.Secim). Boş metin verilirse en üstte değeri boş bir seçenek olur; seçilince SeciliDeger null.</summary>
public class SecimAlani : UserControl
{
    readonly ComboBox kutu = new() { MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center, DisplayMemberPath = nameof(SecimOgesi.Metin) };
    readonly List<SecimOgesi> ogeler;
    bool sessiz;

    /// <param name="aranir">Uzun listelerde yazarak arama ve sanal liste (bağlı kayıt seçimi).</param>
    internal SecimAlani(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? bosMetin, bool aranir = false)
    {
        this.ogeler = ogeler.ToList();
        if (bosMetin != null) this.ogeler.Insert(0, new SecimOgesi("", bosMetin));
        kutu.ItemsSource = this.ogeler;
        if (aranir || this.ogeler.Count > 50)
        {
            kutu.IsEditable = true;
            kutu.IsTextSearchEnabled = true;
            TextSearch.SetTextPath(kutu, nameof(SecimOgesi.Metin));
            kutu.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
        }
        SeciliDeger = secili;
        kutu.SelectionChanged += (_, _) => { if (!sessiz) Degisti?.Invoke(this, EventArgs.Empty); };
        Content = Girdi.Etiketli(etiket, kutu, false);
    }

    /// <summary>Seçili seçeneğin değeri; seçim yoksa ya da boş seçenek seçiliyse null. Atama Degisti olayını tetiklemez.</summary>
    public string? SeciliDeger
    {
        get => kutu.SelectedItem is SecimOgesi { Deger.Length: > 0 } o ? o.Deger : null;
        set
        {
            sessiz = true;
            kutu.SelectedItem = ogeler.FirstOrDefault(o => o.Deger == (value ?? ""));
            sessiz = false;
        }
    }

    /// <summary>Kullanıcı seçimi değiştirdiğinde.</summary>
    public event EventHandler? Degisti;

    internal ComboBox Kutu => kutu;
}

/// <summary>Etiketli tarih seçici (Ui.Tarih); gg.aa.yyyy.</summary>
public class TarihAlani : UserControl
{
    readonly DatePicker secici = new() { MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center, Language = Girdi.Turkce, SelectedDateFormat = DatePickerFormat.Short };

    internal TarihAlani(string? etiket, DateTime? deger, bool zorunlu = false)
    {
        secici.SelectedDate = deger?.Date;
        if (zorunlu) secici.LostFocus += (_, _) => Girdi.Isaretle(secici, secici.SelectedDate == null, "Tarih girin.");
        Content = Girdi.Etiketli(etiket, secici, zorunlu);
    }

    public DateTime? Deger { get => secici.SelectedDate?.Date; set => secici.SelectedDate = value?.Date; }
}

/// <summary>Etiketli sayı kutusu (Ui.Sayi, Ui.Para): sağa yaslı, Türkçe biçim (1.234,56), sağında birim. Odak çıkınca
/// değer sınırlara çekilip biçimlenir. SabitBasamak kapalıysa gereksiz sıfırlar yazılmaz.</summary>
public class SayiAlani : UserControl
{
    readonly TextBox kutu = new() { MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, Padding = new Thickness(6, 0, 6, 0), Language = Girdi.Turkce };
    readonly int basamak;
    readonly decimal? min, max;
    readonly bool zorunlu;
    bool sabit = true;

    internal SayiAlani(string? etiket, decimal? deger, int basamak, string? birim, bool zorunlu, decimal? min, decimal? max, string? ipucu, Action<decimal?>? degisti)
    {
        this.basamak = Math.Clamp(basamak, 0, 8);
        this.min = min;
        this.max = max;
        this.zorunlu = zorunlu;
        kutu.Text = Bicimle(deger);
        kutu.ToolTip = ipucu;
        kutu.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(c => char.IsAsciiDigit(c) || c is ',' or '.' or '-');
        kutu.LostFocus += (_, _) => Duzelt();
        if (degisti != null) kutu.TextChanged += (_, _) => degisti(Deger);
        UIElement girdi = kutu;
        if (!string.IsNullOrEmpty(birim))
        {
            var b = Ui.Yazi(birim, true, 12);
            b.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(b, Dock.Right);
            girdi = new DockPanel { Children = { b, kutu } };
        }
        Content = Girdi.Etiketli(etiket, girdi, zorunlu);
    }

    /// <summary>Girilen sayı (basamağa yuvarlanmış, sınırlar içinde) ya da boşsa null.</summary>
    public decimal? Deger
    {
        get => Coz(kutu.Text) is { } d ? Sinirla(Math.Round(d, basamak, MidpointRounding.AwayFromZero)) : null;
        set => kutu.Text = Bicimle(value);
    }

    /// <summary>Açıkken hep <c>basamak</c> kadar ondalık yazılır (12,50); kapalıyken yalnız gerekenler (12,5).</summary>
    public bool SabitBasamak
    {
        get => sabit;
        set { var d = Deger; sabit = value; kutu.Text = Bicimle(d); }
    }

    /// <summary>Odak çıkınca: sayı sınırlara çekilip biçimlenir; okunamayan ya da eksik zorunlu değer kırmızı kenarla işaretlenir.</summary>
    void Duzelt()
    {
        var d = Deger;
        if (d != null) kutu.Text = Bicimle(d);
        bool bos = kutu.Text.Trim().Length == 0;
        Girdi.Isaretle(kutu, (!bos && d == null) || (zorunlu && bos), bos ? "Değer girin." : "Geçerli bir sayı girin (ör. 1.234,50).");
    }

    decimal Sinirla(decimal d) => Math.Min(max ?? decimal.MaxValue, Math.Max(min ?? decimal.MinValue, d));

    string Bicimle(decimal? d) => d is not { } v ? ""
        : sabit ? v.ToString("N" + basamak, Tr.Kultur)
        : Math.Round(v, basamak, MidpointRounding.AwayFromZero).ToString(basamak == 0 ? "#,##0" : "#,##0." + new string('#', basamak), Tr.Kultur);

    static readonly Regex BinlikNoktali = new(@"^-?\d{1,3}(\.\d{3})+$", RegexOptions.CultureInvariant);

    /// <summary>"1.234,5" (Türkçe), "1234.5" (noktalı ondalık) ve "1.234" (binlik) yazımlarını okur.</summary>
    internal static decimal? Coz(string? metin)
    {
        var s = (metin ?? "").Trim().Replace(" ", "").Replace('−', '-');
        if (s.Length == 0) return null;
        var kultur = s.Contains(',') || BinlikNoktali.IsMatch(s) ? Tr.Kultur : CultureInfo.InvariantCulture;
        return decimal.TryParse(s, NumberStyles.Number, kultur, out var d) ? d : null;
    }
}

/// <summary>Etiketli metin kutusu (Ui.Metin); boşken soluk örnek metni gösterir. Boş girdi null okunur.</summary>
public class MetinAlani : UserControl
{
    readonly TextBox kutu = new() { MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0), Language = Girdi.Turkce };

    internal MetinAlani(string? etiket, string? deger, string? ornek, bool zorunlu, bool cokSatir = false)
    {
        kutu.Text = deger ?? "";
        if (cokSatir)
        {
            kutu.AcceptsReturn = true;
            kutu.TextWrapping = TextWrapping.Wrap;
            kutu.MinHeight = 64;
            kutu.VerticalContentAlignment = VerticalAlignment.Top;
            kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            kutu.Padding = new Thickness(6, 4, 6, 4);
        }
        UIElement girdi = kutu;
        if (!string.IsNullOrEmpty(ornek))
        {
            var o = Ui.Yazi(ornek, true, 13);
            o.IsHitTestVisible = false;
            o.Margin = new Thickness(9, cokSatir ? 5 : 0, 9, 0);
            o.VerticalAlignment = cokSatir ? VerticalAlignment.Top : VerticalAlignment.Center;
            o.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            kutu.TextChanged += (_, _) => o.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            girdi = new Grid { Children = { kutu, o } };
        }
        if (zorunlu) kutu.LostFocus += (_, _) => Girdi.Isaretle(kutu, Deger == null, "Bu alan zorunlu.");
        Content = Girdi.Etiketli(etiket, girdi, zorunlu);
    }

    public string? Deger { get => string.IsNullOrWhiteSpace(kutu.Text) ? null : kutu.Text.Trim(); set => kutu.Text = value ?? ""; }

    internal TextBox Kutu => kutu;
}

/// <summary>Onay kutusu (Ui.OnayKutusu); etiketli girdilerle aynı satırda altta hizalanır.</summary>
public class OnayAlani : UserControl
{
    readonly CheckBox kutu = new() { VerticalAlignment = VerticalAlignment.Bottom, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 7) };

    internal OnayAlani(string etiket, bool deger)
    {
        kutu.Content = etiket;
        kutu.IsChecked = deger;
        Content = kutu;
    }

    public bool Deger { get => kutu.IsChecked == true; set => kutu.IsChecked = value; }
}

/// <summary>Şemadaki bir alanın düzenleyicisi (Ui.AlanGirdisi). Girdi forma konur; Deger kayıttaki gibi okunur ve yazılır:
/// bag/kullanici → id (long), tam → long, ondalik → decimal, tarih → "yyyy-MM-dd", tarihsaat → "yyyy-MM-dd HH:mm:ss",
/// bool → 0/1 (long), secim ve metin türleri → string; boş → null.</summary>
public class AlanGirdisi
{
    readonly Func<object?> oku;
    readonly Action<object?> yaz;

    AlanGirdisi(UIElement girdi, Func<object?> oku, Action<object?> yaz)
    {
        Girdi = girdi;
        this.oku = oku;
        this.yaz = yaz;
    }

    public UIElement Girdi { get; }
    public object? Deger { get => oku(); set => yaz(value); }

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal static AlanGirdisi Olustur(Uygulama app, Alan alan)
    {
        var etiket = alan.Etiket.Length > 0 ? alan.Etiket : alan.Ad;
        var ilk = alan.Varsayilan;
        AlanGirdisi sonuc;
        switch (alan.Tur)
        {
            case "tarih":
            {
                var t = new TarihAlani(etiket, Cevir.Tarih(ilk));
                sonuc = new(t, () => t.Deger?.ToString("yyyy-MM-dd", Inv), d => t.Deger = Cevir.Tarih(d));
                break;
            }
            case "tarihsaat":
            {
                var t = new TarihAlani(etiket, Cevir.Tarih(ilk));
                var saat = new MetinAlani(etiket.Length > 0 ? "Saat" : null, Cevir.Tarih(ilk)?.ToString("HH:mm", Inv), "ss:dd", false) { Width = 80 };
                DockPanel.SetDock(saat, Dock.Right);
                saat.Margin = new Thickness(8, 0, 0, 0);
                var kutu = new DockPanel { Children = { saat, t } };
                sonuc = new(kutu, () =>
                {
                    if (t.Deger is not { } gun) return null;
                    var ss = TimeSpan.TryParseExact(saat.Deger ?? "", [@"hh\:mm", @"h\:mm", @"hh\:mm\:ss"], Inv, out var z) ? z : TimeSpan.Zero;
                    return gun.Add(ss).ToString("yyyy-MM-dd HH:mm:ss", Inv);
                }, d =>
                {
                    var z = Cevir.Tarih(d);
                    t.Deger = z;
                    saat.Deger = z?.ToString("HH:mm", Inv);
                });
                break;
            }
            case "tam" or "ondalik":
            {
                bool tam = alan.Tur == "tam";
                var s = new SayiAlani(etiket, Cevir.NullVeyaBos(ilk) ? null : Cevir.Ondalik(ilk), tam ? 0 : 4, null, false, null, null, null, null) { SabitBasamak = false };
                sonuc = new(s, () => s.Deger is not { } d ? null : tam ? (object)(long)d : d, d => s.Deger = Cevir.NullVeyaBos(d) ? null : Cevir.Ondalik(d));
                break;
            }
            case "bool":
            {
                var o = new OnayAlani(etiket, Cevir.Bool(ilk));
                sonuc = new(o, () => o.Deger ? 1L : 0L, d => o.Deger = Cevir.Bool(d));
                break;
            }
            case "secim":
            {
                var secenekler = (alan.Secenekler ?? new Dictionary<string, string>()).Select(kv => new SecimOgesi(kv.Key, kv.Value));
                var s = new SecimAlani(etiket, secenekler, Cevir.Metin(ilk), Cevir.NullVeyaBos(ilk) ? "—" : null);
                sonuc = new(s, () => s.SeciliDeger, d => s.SeciliDeger = Cevir.NullVeyaBos(d) ? null : Cevir.Metin(d));
                break;
            }
            case "bag" or "kullanici":
            {
                var s = new SecimAlani(etiket, alan.Tur == "bag" ? BagliKayitlar(app, alan.Hedef!) : Kullanicilar(app), Cevir.Bos(ilk) ? null : Cevir.Metin(Cevir.Tam(ilk)), "—", true);
                sonuc = new(s, () => s.SeciliDeger is { } v ? Cevir.Tam(v) : null, d => s.SeciliDeger = Cevir.Bos(d) ? null : Cevir.Tam(d).ToString(Inv));
                break;
            }
            default: // metin, uzun, json, numara
            {
                var m = new MetinAlani(etiket, Cevir.NullVeyaBos(ilk) ? null : Cevir.Metin(ilk), alan.Tur == "numara" ? "Kayıtta verilir" : null, false, alan.Tur is "uzun" or "json");
                if (alan.Tur == "numara") m.Kutu.IsReadOnly = true;
                sonuc = new(m, () => m.Deger, d => m.Deger = Cevir.NullVeyaBos(d) ? null : Cevir.Metin(d));
                break;
            }
        }
        if (alan.Salt) sonuc.Girdi.IsEnabled = false;
        return sonuc;
    }

    /// <summary>Bağlı varlığın kayıtları: değer id, metin görünen ad (varlığın görünüm alanı ya da app.GorunumAdi).</summary>
    static IEnumerable<SecimOgesi> BagliKayitlar(Uygulama app, string hedef)
    {
        var v = app.Varlik(hedef);
        return app.Listele(hedef, null, v.Sirala ?? v.Gorunum)
            .Select(k => new SecimOgesi(k.Id.ToString(Inv), v.Gorunum != null ? k.Metin(v.Gorunum) : app.GorunumAdi(hedef, k.Id)))
            .ToList();
    }

    static IEnumerable<SecimOgesi> Kullanicilar(Uygulama app) =>
        app.Db.Satirlar("SELECT `id`, `ad_soyad` FROM `kullanici` WHERE `aktif` = 1 ORDER BY `ad_soyad`")
            .Select(k => new SecimOgesi(k.Id.ToString(Inv), k.Metin("ad_soyad"))).ToList();
}

public static partial class Ui
{
    /// <summary>Etiketli seçim kutusu; <paramref name="bosMetin"/> verilirse en üstte "seçim yok" seçeneği.</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? bosMetin = null) =>
        new(etiket, ogeler, secili, bosMetin);

    public static TarihAlani Tarih(string? etiket, DateTime? deger = null) => new(etiket, deger);

    public static SayiAlani Sayi(string? etiket, decimal? deger = null, int basamak = 2, string? birim = null, bool zorunlu = false, decimal? min = null, decimal? max = null, string? ipucu = null, Action<decimal?>? degisti = null) =>
        new(etiket, deger, basamak, birim, zorunlu, min, max, ipucu, degisti);

    public static SayiAlani Para(string? etiket, decimal? deger = null, bool zorunlu = false, decimal? min = null, decimal? max = null, string sembol = "₺") =>
        new(etiket, deger, 2, sembol, zorunlu, min, max, null, null);

    public static MetinAlani Metin(string? etiket, string? deger = null, string? ornek = null, bool zorunlu = false) =>
        new(etiket, deger, ornek, zorunlu);

    public static OnayAlani OnayKutusu(string etiket, bool deger = false) => new(etiket, deger);

    /// <summary>Şema alanının türüne göre düzenleyici; bag alanı hedef varlığın kayıtlarından aranır seçimdir.</summary>
    public static AlanGirdisi AlanGirdisi(Uygulama app, Alan alan) => CY.Arayuz.AlanGirdisi.Olustur(app, alan);
}
