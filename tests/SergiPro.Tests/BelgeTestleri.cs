/*
 * Checks document printing against the demo database. For each document code, the first test picks
 * one record that meets that document's condition and confirms the code is offered for that
 * record. It then checks that the printed HTML contains values taken from that same record.
 * Further tests check that a document whose condition fails is refused, and that escaping keeps a
 * user's asterisks literal.
 */
using CY.Belge;
using CY.Veri;
using Xunit;

namespace SergiPro.Tests;

public class BelgeTestleri
{
    /// <summary>
    /// Builds a Kosul from key/value pairs; keys may carry an operator suffix such as "durum !=" or
    /// "emanet_kg &gt;", as the table below uses.
    /// </summary>
    static Kosul K(params (string Anahtar, object? Deger)[] l)
    {
        var k = new Kosul();
        foreach (var (a, d) in l) k[a] = d;
        return k;
    }

    [Fact]
    public void Her_belge_ornek_kaydi_icin_kendi_degerleriyle_yazilir()
    {
        using var app = TestVeritabani.Demolu();
        var hazir = new[] { "tamamlandi", "onay_bekliyor" };
        var hareketli = new Kosul();
        // The ekstre row needs a cari with at least one cari_hareket, which a plain column match
        // cannot express, so this condition is added as a raw SQL fragment.
        hareketli.Ham("`id` IN (SELECT `cari_id` FROM `cari_hareket`)");
        // Returns the hareket_no of the cari's lowest-id movement; indexing [0] throws on a cari
        // with no movements, which the hareketli condition rules out.
        string IlkHareket(long cariId) => app.Listele("cari_hareket", new Kosul { ["cari_id"] = cariId }, "id ASC", 1)[0].Metin("hareket_no");
        // belge, varlık, BelgeKosulu'nu tutturan süzgeç, HTML'de görünmesi gereken değerler
        var belgeler = new (string Belge, string Varlik, Kosul Kosul, Func<Kayit, string[]> Beklenen)[]
        {
            ("alim-fisi", "alim_fisi", K(("durum !=", "iptal")), f => [f.Metin("fis_no"), Tr.ParaBicim(f["brut_tutar"])]),
            ("alim-fisi-80", "alim_fisi", K(("durum", hazir)), f => [f.Metin("fis_no"), Sg.Kg(f.Ondalik("odenecek_kg")), "size:80mm"]),
            ("ekspertiz-tutanagi", "alim_fisi", K(("durum", hazir)), f => [f.Metin("fis_no"), Sg.Isaret(f.Ondalik("kalite_duzeltme_yuzde")) + "%"]),
            ("emanet-alindi", "alim_fisi", K(("durum", "tamamlandi"), ("emanet_kg >", 0)), f => [f.Metin("fis_no"), Sg.Kg(f.Ondalik("emanet_kg"))]),
            ("fiyatlama-dekontu", "emanet_fiyatlama", K(("durum", "onaylandi")), f => [f.Metin("fiyatlama_no"), Tr.ParaBicim(f["toplam_tutar"])]),
            ("makbuz-onizleme", "makbuz", K(("durum !=", "iptal")), m => [m.Metin("makbuz_no"), Tr.ParaBicim(m["net_tutar"]), Tr.Yaziyla(m.Ondalik("net_tutar"))]),
            ("mahsup-dekontu", "makbuz", K(("durum !=", "iptal"), ("mahsup_tutar >", 0)), m => [m.Metin("makbuz_no"), Tr.ParaBicim(m["mahsup_tutar"]), Tr.ParaBicim(m["odenecek_nakit"])]),
            ("odeme-makbuzu", "cari_hareket", K(("tur", new[] { "odeme", "tahsilat" })), h => [h.Metin("hareket_no"), Tr.ParaBicim(h["tutar"]), Tr.Yaziyla(h.Ondalik("tutar"))]),
            ("avans-teslim", "cari_hareket", K(("tur", new[] { "avans", "girdi_borcu" })), h => [h.Metin("hareket_no"), Tr.ParaBicim(h["tutar"])]),
            ("ekstre", "cari", hareketli, c => [IlkHareket(c.Id), Tr.ParaBicim(Math.Abs(Sg.Bakiye(app, c.Id)))]),
            ("parti-etiketi", "parti", K(), p => [p.Metin("parti_no"), Sg.Kg(p.Ondalik("giris_kg"), 0), "<svg"]),
            ("izlenebilirlik-raporu", "parti", K(), p => [p.Metin("parti_no"), "kalan " + Sg.Kg(p.Ondalik("kalan_kg"), 0)]),
            ("isleme-raporu", "isleme_emri", K(), e => [e.Metin("emir_no"), "%" + Tr.SayiBicim(e.Ondalik("randiman"), 2)]),
            ("satis-sozlesmesi", "satis_sozlesme", K(), s => [s.Metin("sozlesme_no"), Tr.SayiBicim(s.Ondalik("miktar_kg") * s.Ondalik("birim_fiyat"), 2)]),
            ("proforma", "sevkiyat", K(("durum !=", "iptal")), s => [s.Metin("sevk_no"), Tr.ParaBicim(s["ara_toplam"])]),
            ("ceki-listesi", "sevkiyat", K(("durum !=", "iptal")), s => [s.Metin("sevk_no"), Tr.SayiBicim(s["toplam_kg"], 0)]),
            ("irsaliye", "sevkiyat", K(("durum !=", "iptal")), s => [s.Metin("sevk_no"), Tr.ParaBicim(s["genel_toplam"])]),
        };
        // The table must match the registered document codes exactly; ordering both sides ignores
        // declaration order, so a document added to Davranis.Belgeler without a row here fails the
        // test.
        Assert.Equal(app.Davranis.Belgeler.Keys.Order(), belgeler.Select(x => x.Belge).Order());

        foreach (var (belge, varlik, kosul, beklenen) in belgeler)
        {
            // Takes the lowest-id record meeting the row's condition; with a limit of 1,
            // SingleOrDefault gives null when the demo data has none, and the next assertion names
            // the document.
            var kayit = app.Listele(varlik, kosul, "id ASC", 1).SingleOrDefault();
            Assert.True(kayit != null, belge + ": örnek veride uygun " + varlik + " kaydı yok.");
            // Belgeler must list the code for this record before Yazdir is tried, so a condition
            // mismatch is reported here by name.
            Assert.Contains(belge, BelgeServisi.Belgeler(app, varlik, kayit!).Select(x => x.Kod));
            var html = BelgeServisi.Yazdir(app, varlik, kayit!.Id, belge);
            Assert.StartsWith("<!DOCTYPE html>", html);
            // The h1 heading must be the document title as declared in the entity's Belgeler map.
            Assert.Contains("<h1>" + app.Varlik(varlik).Belgeler[belge] + "</h1>", html);
            // Each expected value is matched as a plain substring, so the helpers used in the
            // table (Tr.ParaBicim, Sg.Kg and others) must produce exactly what the template
            // writes.
            foreach (var deger in beklenen(kayit)) Assert.True(html.Contains(deger), belge + ": \"" + deger + "\" belgede yok.");
        }
    }

    [Fact]
    public void Kosulu_tutmayan_belge_reddedilir()
    {
        using var app = TestVeritabani.Demolu();
        // The demo data must hold at least one draft pricing; Single throws otherwise.
        var taslak = app.Listele("emanet_fiyatlama", new Kosul { ["durum"] = "taslak" }, limit: 1).Single();
        // A draft does not meet the fiyatlama-dekontu condition (durum onaylandi in the table
        // above), so that code is neither listed nor printable for it.
        Assert.DoesNotContain("fiyatlama-dekontu", BelgeServisi.Belgeler(app, "emanet_fiyatlama", taslak).Select(x => x.Kod));
        Assert.Throws<Hata>(() => BelgeServisi.Yazdir(app, "emanet_fiyatlama", taslak.Id, "fiyatlama-dekontu"));
        // alim-fisi is a document of alim_fisi, not emanet_fiyatlama, so asking for it on this
        // entity must also throw Hata.
        Assert.Throws<Hata>(() => BelgeServisi.Yazdir(app, "emanet_fiyatlama", taslak.Id, "alim-fisi"));
    }

    [Fact]
    public void Kacis_kullanicinin_yildizlarini_harfiyen_yazar()
    {
        using var app = TestVeritabani.Yeni();
        var b = BelgeServisi.Yazici(app, "Deneme");
        // Kacis must neutralise the inner ** so only the outer pair becomes bold. It also turns <
        // > & into entities and leaves the trailing backslash as is.
        b.Paragraf("Üretici: **" + BelgeBicim.Kacis("Ali **Veli** <A&B> \\") + "**");
        Assert.Contains("Üretici: <b>Ali **Veli** &lt;A&amp;B&gt; \\</b>", b.Html());
    }
}
