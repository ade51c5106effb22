using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace SergiPro;

/// <summary>Kantar ve ekspertiz ekranı: tartım, ekspertiz ölçümleri ve alım fişinin kaydı.</summary>
public static class KantarSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b) => throw new NotImplementedException();

    /// <summary>İki sütun: sağdaki verilen genişlikte (yoksa eşit paylaşılır).</summary>
    public static UIElement IkiSutun(UIElement sol, UIElement sag, double? sagGenislik = null)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = sagGenislik is { } w ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(sag, 2);
        g.Children.Add(sol);
        g.Children.Add(sag);
        return g;
    }
}
