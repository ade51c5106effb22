/*
 * Adds producers and purchase slips to the demo data, then checks the reports computed from them.
 * These cover consignment ageing, the statement's running balance, borsa list filtering, the
 * e-Müstahsil summary, transfer rows and XML, and the weekly position closing. Slips are dated
 * relative to today, so the ageing buckets need no fixed date.
 */
using CY.Veri;
using Xunit;

namespace SergiPro.Tests;

/// <summary>Raporların, e-Müstahsil dosyalarının ve haftalık pozisyon kapanışının verisi, örnek veritabanında.</summary>
public class RaporTestleri
{
    static long Uretici(Uygulama app, string unvan = "Test Üreticisi") => app.Kaydet("cari", new Kayit
    {
        ["unvan"] = unvan, ["tur"] = "uretici", ["tckn_vkn"] = "10000000146", ["stopaj_uygula"] = 1, ["il"] = "Malatya", ["ilce"] = "Akçadağ",
    });

    /// <summary>
    /// Full weight is 8000 + net and empty weight 8000, so net weight equals net; gun shifts the
    /// slip date from today, negative for the past.
    /// </summary>
    static long Fis(Uygulama app, long cari, string tur, decimal net, int gun = 0, bool borsa = false)
    {
        var g = new Sg.AlimGirdisi
        {
            CariId = cari, UrunId = app.Db.DegerTam("SELECT `id` FROM `urun` WHERE `kod` = 'KK-G'"), AlimTuru = tur, SinifKodu = "Standart",
            Ambalaj = "dokme", DoluKg = 8000 + net, BosKg = 8000, Durum = "tamamlandi", BorsaTescil = borsa,
            TarihSaat = Tr.TarihEkle(Tr.Bugun(), gun) + " 10:00:00",
        };
        g.Olcum["nem"] = 25; g.Olcum["kusur"] = 5;
        return Sg.AlimOlustur(app, g);
    }

    [Fact]
    public void Emanet_yaslari_ekstre_bakiyesi_ve_borsa_listesi()
    {
        using var app = TestVeritabani.Demolu();
        var cari = Uretici(app);
        // The test expects 1000 kg from 70 days ago and 500 kg from 10 days ago to land as [500,
        // 0, 1000, 0]: the 10-day slip in the first bucket and the 70-day slip in the third.
        var eski = Fis(app, cari, "emanet", 1000, -70);
        Fis(app, cari, "emanet", 500, -10);

        var yas = SgRaporlar.EmanetYaslari(app).Single(y => y.CariId == cari);
        Assert.Equal([500m, 0m, 1000m, 0m], yas.Kova);
        Assert.Equal(1500m, yas.Kg);
        Assert.Equal(70, yas.EnEski);
        // SonTarih is the pricing deadline of the oldest slip.
        Assert.Equal(app.Bul("alim_fisi", eski)!.Metin("fiyatlama_son_tarih"), yas.SonTarih);
        Assert.True(yas.Deger > 0);

        // Uses the cari with the most movements, so the running balance is checked over as many
        // rows as possible.
        var enHareketli = app.Db.DegerTam("SELECT `cari_id` FROM `cari_hareket` GROUP BY `cari_id` ORDER BY COUNT(*) DESC LIMIT 1");
        var ekstre = SgRaporlar.Ekstre(app, enHareketli);
        decimal kumulatif = 0;
        // Statement rows are paired with movements ordered by date, then id, so Ekstre must use
        // that order; Zip stops at the shorter sequence.
        foreach (var (satir, h) in ekstre.Zip(app.Listele("cari_hareket", new Kosul { ["cari_id"] = enHareketli }, "tarih ASC, id ASC")))
        {
            kumulatif += h.Ondalik("alacak") - h.Ondalik("borc");
            Assert.Equal(kumulatif, satir.Bakiye);
        }
        // The last row's balance must equal Sg.Bakiye for the same cari.
        Assert.Equal(Sg.Bakiye(app, enHareketli), ekstre[^1].Bakiye);

        var fiyatli = Fis(app, cari, "fiyatli", 2000, borsa: true);
        var bugun = SgRaporlar.BorsaListesi(app, Tr.Bugun(), Tr.Bugun()).Single(x => x.Id == fiyatli);
        // A priced, borsa-registered slip appears today as Alım with its brut_tutar and no
        // TescilNo. It must be absent from a range ending yesterday and must disappear once
        // cancelled.
        Assert.Equal(("Alım", app.Bul("alim_fisi", fiyatli)!.Ondalik("brut_tutar"), null), (bugun.Tur, bugun.Tutar, bugun.TescilNo));
        Assert.DoesNotContain(SgRaporlar.BorsaListesi(app, "2000-01-01", Tr.TarihEkle(Tr.Bugun(), -1)), x => x.Id == fiyatli);
        app.Kaydet("alim_fisi", new Kayit { ["durum"] = "iptal" }, fiyatli);
        Assert.DoesNotContain(SgRaporlar.BorsaListesi(app, Tr.Bugun(), Tr.Bugun()), x => x.Id == fiyatli);
    }

    [Fact]
    public void EMustahsil_icmali_aktarim_satirlari_ve_xml()
    {
        using var app = TestVeritabani.Demolu();
        var (bas, bit) = ("2000-01-01", Tr.Bugun());
        // Valid receipts are the non-cancelled ones; the demo data must hold at least one
        // cancelled receipt, so the filter is really exercised.
        var gecerli = app.Listele("makbuz", new Kosul { ["durum !="] = "iptal" });
        Assert.True(app.Say("makbuz", new Kosul { ["durum"] = "iptal" }) > 0);

        var icmal = EMustahsilSayfasi.Icmal(app, bas, bit);
        Assert.Equal(gecerli.Count, icmal.Sum(r => r.Adet));
        Assert.Equal(gecerli.Sum(m => m.Ondalik("stopaj")), icmal.Sum(r => r.Stopaj));
        // The summary has one row per distinct withholding rate, in ascending order.
        Assert.Equal(gecerli.Select(m => m.Ondalik("stopaj_orani")).Distinct().Order(), icmal.Select(r => r.Oran));

        var satirlar = EMustahsilSayfasi.AktarimSatirlari(app, gecerli);
        var kalemler = gecerli.SelectMany(m => app.Kalemler("makbuz", m.Id)).ToList();
        Assert.Equal(kalemler.Count, satirlar.Count);
        // Column 9 of each transfer row is the line amount, kg × unit price rounded to 2 decimals.
        Assert.Equal(kalemler.Select(k => Sg.Yuvarla(k.Ondalik("kg") * k.Ondalik("birim_fiyat"), 2)), satirlar.Select(s => (decimal)s[9]));

        // The title mixes &, quotes and angle brackets to check escaping inside the XML attribute.
        var cari = Uretici(app, "Ali & Veli \"Bağ\" <Kardeşler>");
        var fis = app.Bul("alim_fisi", Fis(app, cari, "fiyatli", 1000))!;
        var m = app.Bul("makbuz", fis.Tam("makbuz_id"))!;
        var xml = EMustahsilSayfasi.XmlMetni(app, [m]);
        Assert.Contains("ad=\"Ali &amp; Veli &quot;Bağ&quot; &lt;Kardeşler&gt;\"", xml);
        Assert.Contains("brut=\"" + m.Ondalik("brut_tutar").ToString("0.00", Sg.Inv) + "\"", xml);
        // Quantities use two decimals with Sg.Inv formatting: 1000 kg is written as 1000.00.
        Assert.Contains("miktar=\"1000.00\"", xml);
        // Parsing throws if the output is not well-formed XML.
        System.Xml.Linq.XDocument.Parse(xml);
    }

    [Fact]
    public void Haftalik_kapanis_anlik_pozisyonu_yazar_ve_gunluge_isler()
    {
        using var app = TestVeritabani.Demolu();
        var poz = Sg.Pozisyon(app, Tr.Bugun());

        // A second call returns the group count again, and the rows below must match the groups
        // one to one, so a repeat on the same day must not add duplicate rows.
        Assert.Equal(poz.Gruplar.Count, Sg.KapanisKaydet(app, null));
        Assert.Equal(poz.Gruplar.Count, Sg.KapanisKaydet(app, null));

        var kapanis = app.Listele("pozisyon_kapanis", new Kosul { ["tarih"] = Tr.Bugun() });
        // Stored rows round net kg to whole kilograms and stock value to 2 decimals, in the same
        // order as Pozisyon's groups.
        Assert.Equal(poz.Gruplar.Select(g => (g.Grup, Sg.Yuvarla(g.Net, 0), Sg.Yuvarla(g.Deger, 2))),
            kapanis.Select(k => (k.Metin("urun_grubu"), k.Ondalik("net_kg"), k.Ondalik("stok_degeri"))));
        Assert.Contains("kayisi", kapanis.Select(k => k.Metin("urun_grubu")));
        // The latest pozisyon_kapanis log entry must carry the fixed title and the current user's
        // id.
        var gunluk = app.Db.Satir("SELECT * FROM `gunluk` WHERE `islem` = 'pozisyon_kapanis' ORDER BY `id` DESC LIMIT 1")!;
        Assert.Equal("Pozisyon kapanışı alındı", gunluk.Metin("baslik"));
        Assert.Equal(app.Kimlik.KullaniciId, gunluk.Tam("kullanici_id"));
    }
}
