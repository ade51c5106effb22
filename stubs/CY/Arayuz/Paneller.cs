// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CY.Arayuz;

/// <summary>Ui.Form'da bir alanın 12 sütunluk ızgaradaki genişliği.</summary>
public enum AlanGenisligi { Ceyrek = 3, Ucte = 4, Yarim = 6, Tam = 12 }

/// <summary>Aralıklı yığın (Ui.Dikey / Ui.Yatay): dikeyde alt alta; yatayda yan yana, sığmayan öğe alt satıra geçer.
/// Aralık sonradan eklenen çocuklara da uygulanır; gizli (Collapsed) çocuk aralık almaz.</summary>
internal sealed class Yigin : Panel
{
    public bool Yatay { get; init; }
    public double Aralik { get; init; }

    IEnumerable<UIElement> Gorunenler() => InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed);

    /// <summary>Yatay dizilimde satırlar: öğeler ve satır yüksekliği.</summary>
    List<(List<UIElement> Ogeler, double Yukseklik, double Genislik)> Satirlar(double genislik)
    {
        var sonuc = new List<(List<UIElement>, double, double)>();
        var satir = new List<UIElement>();
        double x = 0, h = 0;
        foreach (var c in Gorunenler())
        {
            var w = c.DesiredSize.Width;
            if (satir.Count > 0 && x + Aralik + w > genislik + 0.5)
            {
                sonuc.Add((satir, h, x));
                satir = new List<UIElement>();
                x = h = 0;
            }
            x += (satir.Count > 0 ? Aralik : 0) + w;
            h = Math.Max(h, c.DesiredSize.Height);
            satir.Add(c);
        }
        if (satir.Count > 0) sonuc.Add((satir, h, x));
        return sonuc;
    }

    protected override Size MeasureOverride(Size yer)
    {
        foreach (UIElement c in InternalChildren) c.Measure(new Size(yer.Width, double.PositiveInfinity));
        if (Yatay)
        {
            var satirlar = Satirlar(yer.Width);
            return new Size(satirlar.Select(s => s.Genislik).DefaultIfEmpty().Max(),
                satirlar.Sum(s => s.Yukseklik) + Aralik * Math.Max(0, satirlar.Count - 1));
        }
        var gorunen = Gorunenler().ToList();
        return new Size(gorunen.Select(c => c.DesiredSize.Width).DefaultIfEmpty().Max(),
            gorunen.Sum(c => c.DesiredSize.Height) + Aralik * Math.Max(0, gorunen.Count - 1));
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        double y = 0;
        if (Yatay)
        {
            var satirlar = Satirlar(boyut.Width);
            foreach (var (ogeler, h, _) in satirlar)
            {
                var yukseklik = satirlar.Count == 1 ? Math.Max(h, boyut.Height) : h;
                double x = 0;
                foreach (var c in ogeler)
                {
                    c.Arrange(new Rect(x, y, c.DesiredSize.Width, yukseklik));
                    x += c.DesiredSize.Width + Aralik;
                }
                y += h + Aralik;
            }
            return boyut;
        }
        foreach (var c in Gorunenler())
        {
            c.Arrange(new Rect(0, y, boyut.Width, c.DesiredSize.Height));
            y += c.DesiredSize.Height + Aralik;
        }
        return boyut;
    }
}

/// <summary>Kutucuk ızgarası. EnAzGenislik 0 ise sütun sayısı sabittir (Ui.Izgara); değilse genişliğe göre azalır ve satırlar
/// dengelenir (Ui.DengeliIzgara: 5 kutucuk 4 sütuna 3+2 dizilir). Bir satırdaki kutucuklar aynı yüksekliktedir.</summary>
internal sealed class DengeliPanel : Panel
{
    public int Sutun { get; init; } = 4;
    public double Aralik { get; init; } = 16;
    public double EnAzGenislik { get; init; }

    int SutunSayisi(double genislik, int adet)
    {
        if (EnAzGenislik <= 0) return Math.Max(1, Sutun);
        int s = double.IsInfinity(genislik) ? Sutun : (int)Math.Floor((genislik + Aralik) / (EnAzGenislik + Aralik));
        s = Math.Clamp(s, 1, Math.Max(1, Math.Min(Sutun, adet)));
        int satir = (adet + s - 1) / s;
        return Math.Max(1, (adet + satir - 1) / Math.Max(1, satir));
    }

    double HucreGenisligi(double genislik, int sutun) =>
        double.IsInfinity(genislik) ? Math.Max(EnAzGenislik, 160) : Math.Max(0, (genislik - Aralik * (sutun - 1)) / sutun);

    protected override Size MeasureOverride(Size yer)
    {
        var ogeler = InternalChildren.Cast<UIElement>().ToList();
        int sutun = SutunSayisi(yer.Width, ogeler.Count);
        double w = HucreGenisligi(yer.Width, sutun);
        foreach (var c in ogeler) c.Measure(new Size(w, double.PositiveInfinity));
        var satirlar = ogeler.Chunk(sutun).Select(s => s.Max(c => c.DesiredSize.Height)).ToList();
        double genislik = double.IsInfinity(yer.Width) ? w * sutun + Aralik * (sutun - 1) : yer.Width;
        return new Size(genislik, satirlar.Sum() + Aralik * Math.Max(0, satirlar.Count - 1));
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        var ogeler = InternalChildren.Cast<UIElement>().ToList();
        int sutun = SutunSayisi(boyut.Width, ogeler.Count);
        double w = HucreGenisligi(boyut.Width, sutun), y = 0;
        foreach (var satir in ogeler.Chunk(sutun))
        {
            double h = satir.Max(c => c.DesiredSize.Height);
            for (int i = 0; i < satir.Length; i++) satir[i].Arrange(new Rect(i * (w + Aralik), y, w, h));
            y += h + Aralik;
        }
        return boyut;
    }
}

/// <summary>12 sütunluk form ızgarası (Ui.Form): her alan Sutun ekli özelliği kadar sütun kaplar, satır dolunca alta geçer;
/// dar ekranda (520 pikselin altında) her alan tam satırdır.</summary>
internal sealed class FormPanel : Panel
{
    public static readonly DependencyProperty SutunProperty = DependencyProperty.RegisterAttached("Sutun", typeof(int), typeof(FormPanel),
        new FrameworkPropertyMetadata(12, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    const double Aralik = 12, SatirAraligi = 10;

    static int Aciklik(UIElement c, double genislik) => genislik < 520 ? 12 : Math.Clamp((int)c.GetValue(SutunProperty), 1, 12);

    List<List<UIElement>> Satirlar(double genislik)
    {
        var sonuc = new List<List<UIElement>>();
        int dolu = 12;
        foreach (UIElement c in InternalChildren)
        {
            int a = Aciklik(c, genislik);
            if (dolu + a > 12) { sonuc.Add(new List<UIElement>()); dolu = 0; }
            sonuc[^1].Add(c);
            dolu += a;
        }
        return sonuc;
    }

    static double Birim(double genislik) => (genislik - 11 * Aralik) / 12;
    static double Genislik(int aciklik, double birim) => Math.Max(0, aciklik * birim + (aciklik - 1) * Aralik);

    protected override Size MeasureOverride(Size yer)
    {
        double genislik = double.IsInfinity(yer.Width) ? 960 : yer.Width, birim = Birim(genislik), h = 0;
        var satirlar = Satirlar(genislik);
        foreach (var satir in satirlar)
        {
            double sh = 0;
            foreach (var c in satir)
            {
                c.Measure(new Size(Genislik(Aciklik(c, genislik), birim), double.PositiveInfinity));
                sh = Math.Max(sh, c.DesiredSize.Height);
            }
            h += sh;
        }
        return new Size(double.IsInfinity(yer.Width) ? genislik : yer.Width, h + SatirAraligi * Math.Max(0, satirlar.Count - 1));
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        double birim = Birim(boyut.Width), y = 0;
        foreach (var satir in Satirlar(boyut.Width))
        {
            double x = 0, sh = satir.Max(c => c.DesiredSize.Height);
            foreach (var c in satir)
            {
                double w = Genislik(Aciklik(c, boyut.Width), birim);
                c.Arrange(new Rect(x, y, w, sh));
                x += w + Aralik;
            }
            y += sh + SatirAraligi;
        }
        return boyut;
    }
}

/// <summary>Geniş tablo kutusu (Ui.GenisTablo): tablo kutunun genişliğini alır, ama en az verilen genişlikte kalır;
/// sığmazsa yatay kaydırma çubuğu çıkar. Tekerlek olayı dışarıdaki sayfa kaydırıcısına bırakılır.</summary>
internal sealed class GenisKutu : Decorator
{
    readonly FrameworkElement icerik;
    readonly double enAz;

    public GenisKutu(UIElement tablo, double enAz)
    {
        icerik = tablo as FrameworkElement ?? new Border { Child = tablo };
        this.enAz = enAz;
        Child = new YatayKaydirici { Content = icerik };
    }

    protected override Size MeasureOverride(Size yer)
    {
        var w = double.IsInfinity(yer.Width) ? enAz : Math.Max(yer.Width, enAz);
        if (!icerik.Width.Equals(w)) icerik.Width = w;
        return base.MeasureOverride(yer);
    }

    sealed class YatayKaydirici : ScrollViewer
    {
        public YatayKaydirici()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Focusable = false;
        }

        // Dikey tekerlek dışarıdaki sayfayı kaydırsın (ScrollViewer olayı kendisi tüketmesin).
        protected override void OnMouseWheel(MouseWheelEventArgs e) { }
    }
}
