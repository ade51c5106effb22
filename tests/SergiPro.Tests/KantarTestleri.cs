/*
 * Feeds kantar page input through KantarSayfasi.Girdi into the purchase helpers. One test saves a
 * mixed purchase with calibre lines and checks the deductions and the per-calibre split. The other
 * test only prepares and evaluates a purchase to see the SO₂ warning.
 */
using CY.Veri;
using SergiPro;
using Xunit;

namespace SergiPro.Tests;

public class KantarTestleri
{
    [Fact]
    public void Kayisi_onizleme_senaryosu_kalibre_kalemleriyle_kaydedilir()
    {
        using var app = TestVeritabani.Yeni();
        var urun = app.Listele("urun", new Kosul { ["kod"] = "KK-S" }).Single();
        var cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Kantar Test Üreticisi", ["tur"] = "uretici", ["tckn_vkn"] = "10000000146", ["stopaj_uygula"] = 1 });
        // Class codes come from the index, so 214 is the base price of class "1" and 136 that of
        // class "6".
        decimal[] bazlar = [214m, 198m, 183m, 167m, 151m, 136m];
        app.Kaydet("fiyat_listesi", new Kayit { ["tarih"] = Tr.Bugun(), ["durum"] = "yayinda" }, null,
            bazlar.Select((f, i) => new Kayit { ["urun_id"] = urun.Id, ["sinif_kodu"] = (i + 1).ToString(Sg.Inv), ["baz_fiyat"] = f }).ToList());

        // EkranSenaryolari "sayfa-kantar-kayisi-onizleme" parametreleri; karma alımın emanet işaretleri (1. ve 2. kalibre) bu testin seçimi.
        var b = new SayfaBaglami(new
        {
            cari, urun = urun.Id, alim_turu = "karma", plaka = "44 AFK 512",
            brut_kg = "14780", dara_kg = "8350", ambalaj = "cuval", ambalaj_adet = "120",
            nem = "27.5", tane_sayisi = "2150", kusur = "6", yabanci_madde = "1.5", kuf = "0.8",
            kalibre_1 = "120", kalibre_2 = "260", kalibre_3 = "330", kalibre_4 = "190",
            kalibre_5 = "70", kalibre_6 = "30", fiyat_hesapla = "1", kalibre_kaydi = "1", onizleme = "1",
            kalibre_emanet_1 = "1", kalibre_emanet_2 = "1",
        });
        // Girdi turns the page's string fields into an AlimGirdisi, and AlimOlustur saves it in
        // one step.
        var id = Sg.AlimOlustur(app, KantarSayfasi.Girdi(app, b));

        // Araç net 14780 − 8350 = 6430 (ikisi de 10 kg bölüntüsünde, yuvarlama değiştirmez); dara 120 çuval × 0,4 = 48 → net 6382.
        // Nem %27,5 > standart %25: 6382 × 72,5 / 75 = 6169,27; yabancı %1,5 − tolerans %0,5 = %1 → × 0,99 = 6107,57 → 6108 ödenecek
        // (kusur %6 ve küf %0,8 toleransta). Paylar 120/260/330/190/70/30 g ÷ 1000: 12/26/33/19/7/3; 6108 × pay → 733, 1588, 2016, 1161, 428, 183
        // (toplam 6109; artık −1 en büyük paya: 2015).
        var fis = app.Bul("alim_fisi", id)!;
        Assert.Equal("tamamlandi", fis.Metin("durum"));
        Assert.Equal(6382m, fis.Ondalik("net_kg"));
        Assert.Equal(6108m, fis.Ondalik("odenecek_kg"));
        var kalemler = app.Kalemler("alim_fisi", id);
        Assert.Equal(["1", "2", "3", "4", "5", "6"], kalemler.Select(k => k.Metin("sinif_kodu")));
        Assert.Equal([12m, 26m, 33m, 19m, 7m, 3m], kalemler.Select(k => k.Ondalik("pay_yuzde")));
        Assert.Equal([733m, 1588m, 2015m, 1161m, 428m, 183m], kalemler.Select(k => k.Ondalik("odenecek_kg")));
        // Only calibres 1 and 2 were flagged with kalibre_emanet in the page input, so only their
        // lines carry emanet = 1.
        Assert.Equal([1L, 1L, 0L, 0L, 0L, 0L], kalemler.Select(k => k.Tam("emanet")));
    }

    [Fact]
    public void Gun_kurusunda_sayfanin_so2_girdisi_kukurtsuz_esigi_uyarisini_verir()
    {
        using var app = TestVeritabani.Yeni();
        var urun = app.Db.DegerTam("SELECT `id` FROM `urun` WHERE `kod` = 'KK-G'");
        // Only weights, packaging, class and so2 are given; 10000 − 8000 = 2000 kg of KK-G with
        // SO₂ 40 mg/kg is expected to trip the sulphur-free warning.
        var b = new SayfaBaglami(new { urun, brut_kg = "10000", dara_kg = "8000", ambalaj = "dokme", sinif = "Standart", so2 = "40" });

        // AlimHazirla returns the slip and its lines as a pair that is saved separately, as
        // KayitTestleri does with Kaydet, so AlimDegerle is checked on its warnings alone.
        var (fis, kalemler) = Sg.AlimHazirla(app, KantarSayfasi.Girdi(app, b));

        Assert.Contains(Sg.AlimDegerle(app, fis, kalemler).Uyarilar, u => u.Contains("SO₂ 40 mg/kg") && u.Contains("kükürtsüz değil"));
    }
}
