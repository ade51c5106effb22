/*
 * Exercises business rules through app.Kaydet and app.Sil: derived next dates, contract status and
 * quantities, depot stock figures and delete guards. It also checks screen-scenario targets and an
 * export merge run by a non-admin user. Rejected input is expected to throw Hata, whose message is
 * matched exactly or by substring.
 */
using CY.Veri;
using Xunit;

namespace SergiPro.Tests;

/// <summary>Tesis takibi, satış sözleşmesi, depo, ihracat birleştirmesi ve ekran senaryoları.</summary>
public class KuralTestleri
{
    [Fact]
    public void Tesis_takibinde_sonraki_tarih_periyodu_izler_elle_girilen_korunur()
    {
        using var app = TestVeritabani.Demolu();
        // sonraki_tarih is expected to be son_tarih plus periyot_ay months: 2026-01-31 + 6 months
        // = 2026-07-31.
        var id = app.Kaydet("tesis_takip", new Kayit { ["ad"] = "Kantar", ["tur"] = "kantar_muayene", ["son_tarih"] = "2026-01-31", ["periyot_ay"] = 6 });
        Assert.Equal("2026-07-31", app.Bul("tesis_takip", id)!.Metin("sonraki_tarih"));

        // Updating only son_tarih recomputes from the stored period: 2026-03-15 + 6 months =
        // 2026-09-15.
        app.Kaydet("tesis_takip", new Kayit { ["son_tarih"] = "2026-03-15" }, id);
        Assert.Equal("2026-09-15", app.Bul("tesis_takip", id)!.Metin("sonraki_tarih"));

        // A given sonraki_tarih wins over the computed 2026-10-01.
        app.Kaydet("tesis_takip", new Kayit { ["son_tarih"] = "2026-04-01", ["sonraki_tarih"] = "2026-05-01" }, id);
        Assert.Equal("2026-05-01", app.Bul("tesis_takip", id)!.Metin("sonraki_tarih"));
        // The same holds on insert: 2026-01-31 + 12 months would be 2027-01-31, but the given
        // 2026-06-30 is kept.
        var elle = app.Kaydet("tesis_takip", new Kayit { ["ad"] = "Terazi", ["son_tarih"] = "2026-01-31", ["periyot_ay"] = 12, ["sonraki_tarih"] = "2026-06-30" });
        Assert.Equal("2026-06-30", app.Bul("tesis_takip", elle)!.Metin("sonraki_tarih"));
    }

    [Fact]
    public void Satis_sozlesmesi_sevkle_kismi_olur_tarihi_ters_olan_reddedilir()
    {
        using var app = TestVeritabani.Demolu();
        var musteri = app.Kaydet("cari", new Kayit { ["unvan"] = "Test Müşterisi", ["tur"] = "musteri" });
        var urun = app.Db.DegerTam("SELECT `id` FROM `urun` WHERE `kod` = 'KK-G'");
        // Status kismi is passed in, yet the saved contract must read acik with nothing shipped,
        // so the stored status follows shipments, not the input.
        var soz = new Kayit { ["tarih"] = Tr.Bugun(), ["musteri_id"] = musteri, ["urun_id"] = urun, ["miktar_kg"] = 1000m, ["tolerans_yuzde"] = 5m, ["durum"] = "kismi" };

        var id = app.Kaydet("satis_sozlesme", soz);
        var s = app.Bul("satis_sozlesme", id)!;
        Assert.Equal(("acik", 0m, 1000m), (s.Metin("durum"), s.Ondalik("sevk_edilen_kg"), s.Ondalik("kalan_kg")));

        var parti = app.Kaydet("parti", new Kayit { ["tur"] = "ham", ["urun_id"] = urun, ["giris_tarihi"] = Tr.Bugun(), ["giris_kg"] = 2000m, ["birim_maliyet"] = 100m });
        // A shipped 400 kg line against the contract moves it to kismi with 1000 − 400 = 600 kg
        // remaining.
        app.Kaydet("sevkiyat", new Kayit { ["tarih"] = Tr.Bugun(), ["musteri_id"] = musteri, ["sozlesme_id"] = id, ["durum"] = "sevk_edildi" }, null,
            [new Kayit { ["parti_id"] = parti, ["kg"] = 400m, ["birim_fiyat"] = 150m }]);
        s = app.Bul("satis_sozlesme", id)!;
        Assert.Equal(("kismi", 400m, 600m), (s.Metin("durum"), s.Ondalik("sevk_edilen_kg"), s.Ondalik("kalan_kg")));

        // Reusing soz adds a delivery end before its start; saving it as a new contract must fail
        // with the exact message below.
        soz["teslim_baslangic"] = "2026-12-20"; soz["teslim_bitis"] = "2026-12-01";
        var hata = Assert.Throws<Hata>(() => app.Kaydet("satis_sozlesme", soz));
        Assert.Equal("Teslim bitişi başlangıçtan önce olamaz.", hata.Message);
        // This shipment has no durum and is expected to count as planned, which blocks cancelling
        // the contract in the next step.
        app.Kaydet("sevkiyat", new Kayit { ["tarih"] = Tr.Bugun(), ["musteri_id"] = musteri, ["sozlesme_id"] = id }, null,
            [new Kayit { ["parti_id"] = parti, ["kg"] = 100m, ["birim_fiyat"] = 150m }]);
        Assert.Contains("Planlanmış sevkiyatı olan", Assert.Throws<Hata>(() => app.Kaydet("satis_sozlesme", new Kayit { ["durum"] = "iptal" }, id)).Message);
    }

    [Fact]
    public void Depo_stok_ve_doluluk_hesaplar_stoklu_depo_silinmez()
    {
        using var app = TestVeritabani.Demolu();
        var depo = app.Listele("depo", new Kosul { ["kod"] = "MRK" }).Single();
        // Remaining kg of the depot's parties above 0.001, the figure stok_kg must equal.
        var stok = app.Listele("parti", new Kosul { ["depo_id"] = depo.Id, ["kalan_kg >"] = 0.001m }).Sum(p => p.Ondalik("kalan_kg"));
        Assert.True(stok > 0);

        // The computed fields are read from depo itself afterwards, so SanalDoldur fills the
        // passed record; its return value is used for the empty depot below.
        app.SanalDoldur("depo", depo);
        Assert.Equal(stok, depo.Ondalik("stok_kg"));
        // Doluluk is stock over capacity as a percentage, rounded to one decimal with midpoints
        // away from zero; for example, 1234 of 10000 kg gives 12.34 → 12.3.
        Assert.Equal(Math.Round(stok / depo.Ondalik("kapasite_kg") * 100m, 1, MidpointRounding.AwayFromZero), depo.Ondalik("doluluk"));

        // A depot with parties must refuse deletion and still exist, while a new empty depot shows
        // 0 doluluk and deletes.
        Assert.Contains("Partisi olan depo silinemez", Assert.Throws<Hata>(() => app.Sil("depo", depo.Id)).Message);
        Assert.NotNull(app.Bul("depo", depo.Id));
        var bos = app.Kaydet("depo", new Kayit { ["kod"] = "YNI", ["ad"] = "Yeni depo" });
        Assert.Equal(0m, app.SanalDoldur("depo", app.Bul("depo", bos)!).Ondalik("doluluk"));
        app.Sil("depo", bos);
        Assert.Null(app.Bul("depo", bos));
    }

    [Fact]
    public void Her_ekran_senaryosu_kayitli_bir_sayfaya_rapora_ya_da_varliga_gider()
    {
        using var app = TestVeritabani.Demolu();
        var senaryolar = new SergiProSektoru().EkranSenaryolari(app).ToList();

        Assert.True(senaryolar.Count >= 6, string.Join(", ", senaryolar.Select(s => s.Ad)));
        foreach (var s in senaryolar)
        {
            // Each target is a two-character prefix plus a name: s: page, r: report, v: entity,
            // whose Parametre must be the id of an existing record.
            var (tur, ad) = (s.Hedef[..2], s.Hedef[2..]);
            Assert.True(tur switch
            {
                "s:" => app.Davranis.Sayfalar.ContainsKey(ad),
                "r:" => app.Davranis.Raporlar.ContainsKey(ad),
                "v:" => app.Sema.Varliklar.ContainsKey(ad) && app.Bul(ad, (long)s.Parametre!) != null,
                _ => false,
            }, s.Ad + " → " + s.Hedef);
        }
    }

    [Fact]
    public void Ihracat_birlestirmesi_satis_ihracat_kullanicisiyla_analizli_partileri_tek_partide_toplar()
    {
        using var app = TestVeritabani.Yeni();
        var urun = app.Db.DegerTam("SELECT `id` FROM `urun` WHERE `kod` = 'KK-S'");
        // Two raw class-2 KK-S parties of 1200 and 800 kg, each with an ab analysis; ToList runs
        // the lazy Select once, so the records exist before the merge.
        var partiler = new[] { 1200m, 800m }.Select(kg =>
        {
            var p = app.Kaydet("parti", new Kayit
            {
                ["tur"] = "ham", ["kaynak"] = "devir", ["urun_id"] = urun, ["sinif_kodu"] = "2", ["depo_id"] = app.Db.DegerTam("SELECT `id` FROM `depo` WHERE `kod` = 'MRK'"),
                ["giris_tarihi"] = Tr.Bugun(), ["giris_kg"] = kg, ["birim_maliyet"] = 150m, ["maliyet_durumu"] = "kesin",
            });
            app.Kaydet("analiz", new Kayit { ["parti_id"] = p, ["hedef_pazar"] = "ab", ["numune_tarihi"] = Tr.Bugun(), ["afla_b1"] = 1m, ["afla_toplam"] = 2m, ["ota"] = 1m });
            return app.Bul("parti", p)!;
        }).ToList();
        // The merge runs as a newly created satis_ihracat user, not the default admin.
        app.Kimlik.OturumAc(app.KullaniciOlustur("Deniz Ak", "ihracat@test.local", "Demo1234", "satis_ihracat"));

        var yeni = app.Bul("parti", IhracatSayfasi.BirlestirmeYap(app, partiler, "ab"))!;

        // The merged party is of type ihracat with 1200 + 800 = 2000 kg, and both source parties
        // drop to 0 kg remaining.
        Assert.Equal("ihracat", yeni.Metin("tur"));
        Assert.Equal(2000m, yeni.Ondalik("kalan_kg"));
        Assert.All(partiler, p => Assert.Equal(0m, app.Bul("parti", p.Id)!.Ondalik("kalan_kg")));
    }
}
