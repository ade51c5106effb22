// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Ui
{
    /// <summary>Sütun grafiği: her değer için bir sütun, üstünde değeri, altında etiketi. Biçim "sayi", "yuzde" ya da "para".</summary>
    public static UIElement CubukGrafik(IEnumerable<(string Etiket, double Deger)> veri, string bicim, double yukseklik)
    {
        var liste = veri.ToList();
        if (liste.Count == 0) return Bos("Gösterilecek veri yok.", "grafik");
        double enBuyuk = liste.Max(v => v.Deger);
        if (!(enBuyuk > 0)) enBuyuk = 1;
        var g = new Grid { Height = yukseklik };
        for (int i = 0; i < liste.Count; i++)
        {
            var (etiket, deger) = liste[i];
            double oran = double.IsFinite(deger) ? Math.Clamp(deger / enBuyuk, 0, 1) : 0;
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var sutun = new Grid { Margin = new Thickness(4, 0, 4, 0), ToolTip = etiket + ": " + GrafikBicim(deger, bicim) };
            sutun.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1 - oran, GridUnitType.Star) });
            sutun.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            sutun.RowDefinitions.Add(new RowDefinition { Height = new GridLength(oran, GridUnitType.Star) });
            sutun.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var deg = Yazi(GrafikBicim(deger, bicim), false, 11, true);
            deg.HorizontalAlignment = HorizontalAlignment.Center;
            deg.Margin = new Thickness(0, 0, 0, 2);
            var cubuk = new Border { Background = Palet.Firca("mavi"), CornerRadius = new CornerRadius(3, 3, 0, 0), MinHeight = oran > 0 ? 2 : 0, MaxWidth = 56 };
            var et = Yazi(etiket, true, 11);
            et.HorizontalAlignment = HorizontalAlignment.Center;
            et.TextTrimming = TextTrimming.CharacterEllipsis;
            et.Margin = new Thickness(0, 4, 0, 0);
            Grid.SetRow(deg, 1); Grid.SetRow(cubuk, 2); Grid.SetRow(et, 3);
            sutun.Children.Add(deg);
            sutun.Children.Add(cubuk);
            sutun.Children.Add(et);
            Grid.SetColumn(sutun, i);
            g.Children.Add(sutun);
        }
        return g;
    }

    /// <summary>Alan grafiği: değerlerin çizgisi, altı sıfır çizgisine kadar boyalı; sol eksende en büyük, sıfır ve en küçük.</summary>
    public static UIElement AlanGrafik(IEnumerable<(string Etiket, double Deger)> veri, string bicim, double yukseklik)
    {
        var liste = veri.Where(v => double.IsFinite(v.Deger)).ToList();
        if (liste.Count == 0) return Bos("Gösterilecek veri yok.", "grafik");
        return new AlanCizimi(liste, bicim) { Height = yukseklik, ToolTip = liste[^1].Etiket + ": " + GrafikBicim(liste[^1].Deger, bicim) };
    }

    internal static string GrafikBicim(double deger, string bicim) => bicim switch
    {
        "yuzde" => "%" + Tr.SayiBicim(deger, 1),
        "para" => Tr.ParaBicim(deger),
        _ => Tr.SayiBicim(deger, Math.Abs(deger) >= 100 || deger == Math.Truncate(deger) ? 0 : 1),
    };
}

/// <summary>Ui.AlanGrafik'in çizimi: boyutu değiştikçe yeniden çizilir.</summary>
internal sealed class AlanCizimi(List<(string Etiket, double Deger)> veri, string bicim) : FrameworkElement
{
    const double Sol = 64, Sag = 8, Ust = 8, Alt = 20;

    protected override void OnRenderSizeChanged(SizeChangedInfo bilgi)
    {
        base.OnRenderSizeChanged(bilgi);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth - Sol - Sag, h = ActualHeight - Ust - Alt;
        if (w <= 4 || h <= 4) return;
        double enAz = Math.Min(0, veri.Min(v => v.Deger)), enCok = Math.Max(0, veri.Max(v => v.Deger));
        if (enCok - enAz < 1e-9) enCok = enAz + 1;
        double Y(double d) => Ust + (enCok - d) / (enCok - enAz) * h;
        double X(int i) => Sol + (veri.Count == 1 ? w / 2 : i * w / (veri.Count - 1));

        var soluk = TryFindResource("SolukBrush") as Brush ?? Brushes.Gray;
        var kenar = new Pen(TryFindResource("KenarBrush") as Brush ?? Brushes.LightGray, 1);
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var yazi = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        FormattedText Metin(string s) => new(s, Tr.Kultur, FlowDirection.LeftToRight, yazi, 11, soluk, dip);

        foreach (var d in new[] { enCok, 0, enAz }.Distinct())
        {
            dc.DrawLine(kenar, new Point(Sol, Y(d)), new Point(Sol + w, Y(d)));
            var m = Metin(Ui.GrafikBicim(d, bicim));
            dc.DrawText(m, new Point(Sol - 6 - m.Width, Y(d) - m.Height / 2));
        }

        var renk = Palet.Firca("mavi");
        var alan = new StreamGeometry();
        using (var c = alan.Open())
        {
            c.BeginFigure(new Point(X(0), Y(0)), true, true);
            for (int i = 0; i < veri.Count; i++) c.LineTo(new Point(X(i), Y(veri[i].Deger)), true, true);
            c.LineTo(new Point(X(veri.Count - 1), Y(0)), true, true);
        }
        alan.Freeze();
        dc.DrawGeometry(Palet.Firca("mavi", 0x30), null, alan);

        var cizgi = new StreamGeometry();
        using (var c = cizgi.Open())
        {
            c.BeginFigure(new Point(X(0), Y(veri[0].Deger)), false, false);
            for (int i = 1; i < veri.Count; i++) c.LineTo(new Point(X(i), Y(veri[i].Deger)), true, true);
        }
        cizgi.Freeze();
        dc.DrawGeometry(null, new Pen(renk, 2) { LineJoin = PenLineJoin.Round }, cizgi);
        if (veri.Count <= 60)
            for (int i = 0; i < veri.Count; i++) dc.DrawEllipse(renk, null, new Point(X(i), Y(veri[i].Deger)), 2.5, 2.5);

        // Alt eksen: en çok 7 etiket, ilki ve sonuncusu her zaman.
        int adim = Math.Max(1, (int)Math.Ceiling(veri.Count / 7.0));
        for (int i = 0; i < veri.Count; i++)
        {
            if (i % adim != 0 && i != veri.Count - 1) continue;
            if (i != veri.Count - 1 && veri.Count - 1 - i < adim / 2.0) continue;
            var m = Metin(veri[i].Etiket);
            dc.DrawText(m, new Point(Math.Clamp(X(i) - m.Width / 2, 0, Math.Max(0, ActualWidth - m.Width)), Ust + h + 4));
        }
    }
}
