/*
 * Shared helpers create a producer cari, publish a KK-G Standart price list and prepare a 2000 kg
 * net purchase. The tests save that purchase with app.Kaydet and check the records derived from
 * it. Another test checks that a rejected TCKN leaves every related table empty.
 */
using CY.Veri;
using Xunit;

namespace SergiPro.Tests;

/// <summary>Kayıt hattı: açılışta katalog, yayınlanan listeyle fiyatlı alım fişinin parti, makbuz ve cari kaydı, kancada Hata'nın geri alması.</summary>
public class KayitTestleri
{
    /// <summary>
    /// Both stopaj_uygula and sgk_kesinti_uygula are on, which yields the two deductions checked on
    /// the receipt.
    /// </summary>
    static long Uretici(Uygulama app, string tckn) => app.Kaydet("cari", new Kayit
    {
        ["unvan"] = "Ayşe Kaya", ["tur"] = "uretici", ["tckn_vkn"] = tckn, ["stopaj_uygula"] = 1, ["sgk_kesinti_uygula"] = 1,
    });

    static void ListeYayinla(Uygulama app, decimal fiyat) => app.Kaydet("fiyat_listesi",
        new Kayit { ["tarih"] = Tr.Bugun(), ["durum"] = "yayinda" }, null,
        [new Kayit { ["urun_id"] = app.Db.DegerTam("SELECT `id` FROM `urun` WHERE `kod` = 'KK-G'"), ["sinif_kodu"] = "Standart", ["baz_fiyat"] = fiyat }]);

    /// <summary>
    /// 10000 − 8000 = 2000 kg net with nem 25 and kusur 5; the test expects no deduction from
    /// these, so odenecek_kg stays 2000.
    /// </summary>
    static (Kayit Fis, List<Kayit> Kalemler) Fis(Uygulama app, long cari)
    {
        var g = new Sg.AlimGirdisi
        {
            CariId = cari, UrunId = app.Db.DegerTam("SELECT `id` FROM `urun` WHERE `kod` = 'KK-G'"), AlimTuru = "fiyatli",
            SinifKodu = "Standart", Ambalaj = "dokme", DoluKg = 10000, BosKg = 8000, Durum = "tamamlandi",
        };
        g.Olcum["nem"] = 25; g.Olcum["kusur"] = 5;
        return Sg.AlimHazirla(app, g);
    }

    [Fact]
    public void Yeni_veritabani_katalogu_ve_merkez_depoyu_yukler()
    {
        using var app = TestVeritabani.Yeni();

        Assert.True(app.Kimlik.Yonetici);
        var kodlar = app.Listele("urun").Select(u => u.Metin("kod")).ToList();
        Assert.Contains("KK-S", kodlar);
        Assert.Contains("KK-G", kodlar);
        Assert.Contains("AF-K", kodlar);
        // A fresh catalogue holds exactly twelve products, so changing the seed products changes
        // this count.
        Assert.Equal(12, kodlar.Count);
        var ks = app.Listele("urun", new Kosul { ["kod"] = "KK-S" }).Single();
        Assert.Equal(["nem", "kusur", "kuf", "yabanci", "so2"], Sg.Kriterler(app, ks.Id).Select(k => k.Metin("kod")));
        Assert.Equal(2000m, Sg.AnalizLimiti(app, ks.Id, "so2", "ab"));
        Assert.Equal(1, app.Say("depo", new Kosul { ["kod"] = "MRK", ["tur"] = "merkez", ["aktif"] = 1 }));
    }

    [Fact]
    public void Fiyatli_alim_tek_kayitta_parti_makbuz_ve_cari_alacak_birakir()
    {
        using var app = TestVeritabani.Yeni();
        ListeYayinla(app, 120m);
        var cari = Uretici(app, "10000000146");
        var (fis, kalemler) = Fis(app, cari);

        // Slip and lines go in one Kaydet call, and the parti, makbuz and cari_hareket rows
        // checked below are expected to come from that single save.
        var id = app.Kaydet("alim_fisi", fis, null, kalemler);

        var f = app.Bul("alim_fisi", id)!;
        Assert.StartsWith("AF-", f.Metin("fis_no"));
        Assert.Equal(2000m, f.Ondalik("odenecek_kg"));
        // 2000 kg × 120 = 240000.
        Assert.Equal(240000m, f.Ondalik("brut_tutar"));
        var parti = app.Listele("parti", new Kosul { ["alim_fisi_id"] = id }).Single();
        Assert.Equal(2000m, parti.Ondalik("kalan_kg"));
        Assert.Equal(120m, parti.Ondalik("birim_maliyet"));
        var m = app.Bul("makbuz", f.Tam("makbuz_id"))!;
        Assert.Equal(240000m, m.Ondalik("brut_tutar"));
        // Expected deductions are 4800 stopaj (2%) and 2400 SGK (1%), so net is 240000 − 4800 −
        // 2400 = 232800.
        Assert.Equal(4800m, m.Ondalik("stopaj"));
        Assert.Equal(2400m, m.Ondalik("sgk_kesinti"));
        Assert.Equal(232800m, m.Ondalik("net_tutar"));
        var hareket = app.Listele("cari_hareket", new Kosul { ["makbuz_id"] = m.Id }).Single();
        Assert.Equal(232800m, hareket.Ondalik("alacak"));
        // The producer's balance equals that single alacak entry, 232800.
        Assert.Equal(232800m, Sg.Bakiye(app, cari));
    }

    [Fact]
    public void Kancadaki_Hata_butun_kaydi_geri_alir()
    {
        using var app = TestVeritabani.Yeni();
        ListeYayinla(app, 120m);
        var cari = Uretici(app, "12345678901"); // geçersiz TCKN: makbuz kancası reddeder
        var (fis, kalemler) = Fis(app, cari);

        // The TCKN is rejected inside a hook during Kaydet, and the Hata must undo every row of
        // the save, as the table counts below verify.
        var hata = Assert.Throws<Hata>(() => app.Kaydet("alim_fisi", fis, null, kalemler));

        Assert.Contains("TCKN", hata.Message);
        foreach (var tablo in new[] { "alim_fisi", "alim_kalem", "parti", "makbuz", "cari_hareket", "ekspertiz_olcum" })
            Assert.Equal(0, app.Say(tablo));
    }
}
