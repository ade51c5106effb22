/*
 * The first test loads the demo data and checks for rejected steps, empty entities, settings and
 * counts; the second runs the self-tests without opening a database.
 */
using CY.Veri;
using Xunit;

namespace SergiPro.Tests;

/// <summary>Örnek veri bütün yüklenir; SergiPro'nun 22 öz testi çerçevenin koşucusunda geçer.</summary>
public class DemoTestleri
{
    [Fact]
    public void Ornek_veri_hicbir_adimi_reddedilmeden_her_modulu_doldurur()
    {
        using var app = TestVeritabani.Demolu();

        // Any gunluk row whose description starts with 'Örnek veri' is counted as a rejected demo
        // step.
        var reddedilen = app.Db.Satirlar("SELECT `aciklama` FROM `gunluk` WHERE `aciklama` LIKE 'Örnek veri%'").Select(s => s.Metin("aciklama"));
        Assert.Empty(reddedilen);
        foreach (var varlik in app.Sema.Varliklar.Keys)
            Assert.True(app.Say(varlik) > 0, varlik + " boş kaldı.");
        Assert.Equal(app.Sektor.DemoFirmaAdi, app.Ayar("firma_adi"));
        Assert.Equal(6, app.Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE `yonetici` = 0"));
        foreach (var durum in new[] { "aktarildi", "gib_onayli", "veri_hazir" })
            Assert.True(app.Say("makbuz", new Kosul { ["durum"] = durum }) > 0, "makbuz " + durum);
    }

    [Fact]
    public void Yirmi_iki_oz_test_gecer()
    {
        var sonuc = Uygulama.TestleriCalistir(new SergiProSektoru());

        Assert.Equal(22, sonuc.Count);
        // Failures are projected to "name: error" strings, so a failing assertion lists all of
        // them at once.
        Assert.Empty(sonuc.Where(s => s.Hata != null).Select(s => s.Ad + ": " + s.Hata));
    }
}
