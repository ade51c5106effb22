/*
 * Runs the sector's registration against a fresh Davranis and checks that each registry it fills
 * got its expected entries: save hooks, pages, reports, dashboard cards, documents, startup and
 * demo loaders, and tests.
 */
using CY.Veri;
using SergiPro;
using Xunit;

namespace SergiPro.Tests;

public class SektorTestleri
{
    [Fact]
    public void Davranislar_Linuxta_calisir_ve_her_seyi_kaydeder()
    {
        var d = new Davranis();
        new SergiProSektoru().Davranislar(d);

        Assert.Contains("alim_fisi", d.KaydetOnceler.Keys);
        Assert.Contains("makbuz", d.KaydetSonralar.Keys);
        Assert.Contains("kantar", d.Sayfalar.Keys);
        Assert.Contains("fiyatlama-masasi", d.Sayfalar.Keys);
        Assert.Contains("acik-pozisyon", d.Raporlar.Keys);
        // Enumerable.Range(4, 10) yields 4 through 13, so the card keys must be exactly these ten,
        // in this order.
        Assert.Equal(Enumerable.Range(4, 10), d.PanoKartlari.Keys);
        Assert.Contains("alim-fisi-80", d.Belgeler.Keys);
        Assert.Equal(17, d.Belgeler.Count);
        Assert.Single(d.Baslangiclar);
        Assert.Single(d.DemoYukleyiciler);
        Assert.Equal(22, d.Testler.Count);
    }
}
