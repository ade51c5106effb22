/*
 * Builds the export page, which has two tabs chosen by page parameters: one merges stocked batches
 * of a product into a single export batch, and one shows the backward and forward trace of one
 * batch. Ciz reads the parameters and picks the tab. The merge tab lists batches, checks each
 * against the chosen market's analysis limits, and lets only eligible same-class batches be
 * selected. Confirmed selections go to BirlestirmeYap, which records one completed merge
 * processing order in a transaction and returns the new batch. The page then switches to the trace
 * tab for that batch. Selector changes write into b.Parametreler and call b.Yenile, which redraws
 * the page.
 */
namespace SergiPro;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

/// <summary>
/// İhracat senaryosu: aynı sınıftaki, hedef pazar analizine uygun partileri birleştirir; her
/// parti için geri ve ileri izleme ağacı üretir. Analize aykırı parti karıştırılamaz.
/// </summary>
public static class IhracatSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // A numeric "parti" parameter wins. Otherwise, when the context entity is "parti", its Id
        // is used (0 if null). Anything else gives 0. For example, a page opened on parti record
        // 42 with no parameter gives 42.
        var partiId = Cevir.SayisalMi(b.Al("parti")) ? Cevir.Tam(b.Al("parti")) : b.Varlik == "parti" ? b.Id ?? 0 : 0;
        // With no explicit tab, a known batch opens the trace tab and no batch opens the merge
        // tab.
        var sekme = b.Al("sekme") ?? (partiId != 0 ? "izle" : "birlestir");
        var kap = Ui.Dikey(16);
        kap.Children.Add(Ui.Segment(new (string, bool, Action)[]
        {
            ("İhracat partisi birleştirme", sekme == "birlestir", () => Git(b, "birlestir")),
            ("İzlenebilirlik ağacı", sekme == "izle", () => Git(b, "izle")),
        }));
        kap.Children.Add(sekme == "izle" ? Izle(app, b, partiId) : Birlestir(app, b));
        return kap;
    }

    /// <summary>
    /// Only the tab key is overwritten, so other parameters such as market, product and batch
    /// survive the redraw.
    /// </summary>
    static void Git(SayfaBaglami b, string sekme) { b.Parametreler["sekme"] = sekme; b.Yenile(); }

    // ------------------------------------------------------------------ birleştirme
    static UIElement Birlestir(Uygulama app, SayfaBaglami b)
    {
        // With no market parameter, the market defaults to "ab".
        var pazar = b.Al("pazar") ?? "ab";
        // Offers only products that still have a batch with more than 0.001 kg left, excluding
        // by-products (tur 'yan_urun'), in name order.
        var urunler = app.Db.Satirlar(
            "SELECT DISTINCT u.`id`, u.`ad` FROM `parti` p JOIN `urun` u ON u.`id` = p.`urun_id` " +
            "WHERE p.`kalan_kg` > 0.001 AND u.`tur` <> 'yan_urun' ORDER BY u.`ad`");
        // An explicit numeric product wins; otherwise the first listed product is used, or 0 when
        // nothing is in stock.
        var urunId = Cevir.SayisalMi(b.Al("urun")) ? Cevir.Tam(b.Al("urun")) : urunler.FirstOrDefault()?.Id ?? 0;

        // The domestic market "yurt_ici" is left out, because this page only targets export
        // markets.
        var pazarSec = Ui.Secim("Hedef pazar",
            Sg.Pazarlar.Where(x => x.Key != "yurt_ici").Select(x => new SecimOgesi(x.Key, x.Value)), pazar);
        pazarSec.Width = 180;
        var urunSec = Ui.Secim("Ürün", urunler.Select(u => new SecimOgesi(u.Id.ToString(Sg.Inv), u.Metin("ad"))),
            urunId == 0 ? null : urunId.ToString(Sg.Inv));
        urunSec.Width = 300;
        // Both selectors call this shared local function, so a change to either stores both
        // current values before redrawing.
        void Yenile()
        {
            b.Parametreler["pazar"] = pazarSec.SeciliDeger;
            b.Parametreler["urun"] = urunSec.SeciliDeger;
            b.Yenile();
        }
        pazarSec.Degisti += (_, _) => Yenile();
        urunSec.Degisti += (_, _) => Yenile();

        var kap = Ui.Dikey(16);
        kap.Children.Add(Ui.Kart(Ui.Yatay(10, pazarSec, urunSec)));
        // A product id of 0 means no product qualified, so the page stops after the selectors.
        if (urunId == 0) { kap.Children.Add(Ui.Kart(Ui.Bos("Stokta parti yok.", "kutu"))); return kap; }

        // Loads up to 300 batches that still have stock, ordered by class and then by entry date.
        var partiler = app.Listele("parti", new Kosul { ["urun_id"] = urunId, ["kalan_kg >"] = 0 }, "sinif_kodu ASC, giris_tarihi ASC", 300);
        var kutular = new List<(CheckBox Secim, Kayit Parti)>();
        var renkler = new List<string?>();
        var satirlar = new List<object[]>();
        var maliyetGor = Sg.MaliyetGorur(app);
        foreach (var p in partiler)
        {
            // A null engel means the batch is eligible; any text is the reason it is blocked.
            var engel = Sg.IhracatEngel(app, p);
            var analizPazari = p.MetinVeyaNull("hedef_pazar");
            // A batch with no general block is re-checked against the chosen market's limits only
            // when it was analysed for a different, non-"genel" market. When several parameters
            // exceed their limits, the last one overwrites the message.
            if (engel == null && analizPazari != null && analizPazari != pazar && analizPazari != "genel")
                foreach (var (analizAlan, ad) in Sg.AnalizParametreleri)
                {
                    // Empty analysis values are skipped, and a null limit blocks nothing. For
                    // example, a value of 4.5 against a limit of 4 produces "ad 4.5 > 4 (market
                    // limiti)".
                    if (Cevir.NullVeyaBos(p[analizAlan])) continue;
                    var sinir = Sg.AnalizLimiti(app, urunId, analizAlan, pazar);
                    if (sinir != null && p.Ondalik(analizAlan) > sinir)
                        engel = ad + " " + Tr.SayiBicim(p.Ondalik(analizAlan), 2) + " > " + Tr.SayiBicim(sinir, 2)
                            + " (" + (Sg.Pazarlar.TryGetValue(pazar, out var pz) ? pz : pazar) + " limiti)";
                }
            // A blocked batch gets a disabled checkbox and is never added to kutular, so the merge
            // action cannot pick it.
            var secim = new CheckBox { IsEnabled = engel == null };
            if (engel == null) kutular.Add((secim, p));
            var pid = p.Id;
            satirlar.Add(new object[]
            {
                secim,
                Ui.Baglanti(p.Metin("parti_no"), () => Gezgin.Ac("parti", pid)),
                p.Metin("sinif_kodu"),
                app.GorunumAdi("depo", p.Tam("depo_id")),
                Tr.SayiBicim(p["kalan_kg"], 0),
                SgRaporlar.Deger(p, "nem", 1),
                maliyetGor ? Tr.ParaBicim(p["birim_maliyet"], "₺") : "—",
                SgRaporlar.Deger(p, "afla_b1", 2) + " / " + SgRaporlar.Deger(p, "afla_toplam", 2),
                engel != null ? Ui.Dikey(1, Ui.Rozet("Alınamaz", "kirmizi"), SgArayuz.Soluk(engel))
                              : Ui.Rozet("Uygun · " + Tr.TarihBicim(p["analiz_gecerlilik"]), "yesil"),
            });
            // renkler is filled in step with satirlar, so the row index i in the table's colour
            // callback matches its batch; blocked rows are greyed.
            renkler.Add(engel == null ? null : "gri");
        }
        var tablo = Ui.Tablo(new TabloSutunu[]
            {
                new TabloSutunu(string.Empty, false, "34"),
                new TabloSutunu("Parti"), new TabloSutunu("Sınıf"), new TabloSutunu("Depo"),
                new TabloSutunu("Kalan kg", true), new TabloSutunu("Nem %", true), new TabloSutunu("₺/kg", true),
                new TabloSutunu("Afla B1 / toplam"),
                new TabloSutunu("Uygunluk", false, "2*", 200, true),
            }, satirlar, null, null, "Bu üründe stokta parti yok.", true, i => renkler[i], false);
        var birlestir = Ui.Buton("Seçilenlerden ihracat partisi oluştur", "ana", "katman", () =>
        {
            // Only eligible batches with a ticked box are taken.
            var secilen = kutular.Where(x => x.Secim.IsChecked == true).Select(x => x.Parti).ToList();
            if (secilen.Count == 0) { app.Bildir("uyari", "Birleştirilecek uygun partileri seçin."); return; }
            // The batches must all share a single class code; mixed classes are rejected before
            // any confirmation.
            if (secilen.Select(p => Sg.Metin(p["sinif_kodu"])).Distinct().Count() > 1)
            { app.Bildir("hata", "Birleştirmeye yalnız aynı sınıftaki partiler alınabilir."); return; }
            var topKg = secilen.Sum(p => p.Ondalik("kalan_kg"));
            // This is a kg-weighted average: 100 kg at 10 and 300 kg at 14 give (1000 + 4200) /
            // 400 = 13. A total of 0 kg yields 0 instead of dividing by zero.
            var maliyet = topKg > 0 ? secilen.Sum(p => p.Ondalik("kalan_kg") * p.Ondalik("birim_maliyet")) / topKg : 0m;
            // Moisture is averaged with the same kg weighting as cost.
            var nem = topKg > 0 ? secilen.Sum(p => p.Ondalik("kalan_kg") * p.Ondalik("nem")) / topKg : 0m;
            // The cost appears only to users who may see costs. The re-analysis note appears when
            // the setting is on, which is the default.
            if (!Ileti.Sor(secilen.Count + " parti, toplam " + Sg.Kg(topKg, 0) + (maliyetGor ? ", ağırlıklı maliyet " + Tr.ParaBicim(maliyet, "₺") + "/kg" : "")
                + ", nem %" + Tr.SayiBicim(nem, 1) + " ile tek ihracat partisinde birleştirilsin mi?"
                + (Sg.AyarBool(app, "birlesimde_yeniden_analiz", true) ? "\nAyar gereği birleşik partiye yeni analiz zorunludur." : ""), "İhracat partisi", "Birleştir", "Vazgeç")) return;
            long yeniParti = 0;
            // On success, listeners for parti and isleme_emri are notified and the page jumps to
            // the trace tab for the new batch.
            if (KayitIslemleri.Dene(app, () => yeniParti = BirlestirmeYap(app, secilen, pazarSec.SeciliDeger ?? pazar)))
            {
                app.Bildir("basari", "İhracat partisi oluştu: " + app.Bul("parti", yeniParti)?.Metin("parti_no") + ".");
                KayitIslemleri.Duyur("parti"); KayitIslemleri.Duyur("isleme_emri");
                b.Parametreler["sekme"] = "izle"; b.Parametreler["parti"] = yeniParti.ToString(Sg.Inv);
                b.Yenile();
            }
        });
        // The merge button needs write permission on processing orders plus either general
        // authority or one of the listed roles; otherwise a hint is shown.
        var yetkili = app.Kimlik.Izin("isleme_emri", "yaz") && (Sg.Yetkili(app) || app.Kimlik.RolIzinli("muhasebe", "satis_ihracat", "depo_isleme"));
        kap.Children.Add(Ui.Kart(Ui.Dikey(12,
            Ui.GenisTablo(tablo, 1050),
            yetkili ? Ui.Yatay(8, birlestir) : Ui.Ipucu("Birleştirme yetkiniz yok.")),
            "Partiler — " + (Sg.Pazarlar.TryGetValue(pazar, out var pazarAdi) ? pazarAdi : pazar) + " pazarı için uygunluk",
            null, "Uygunsuz ya da analizi eksik parti seyreltme amacıyla karıştırılamaz."));
        return kap;
    }

    /// <summary>Seçilen partileri tek birleştirme emriyle tüketir; çıktı olarak ihracat partisi açar. Yeni parti id'sini döner.</summary>
    public static long BirlestirmeYap(Uygulama app, List<Kayit> partiler, string pazar)
    {
        // Product and class for the output come from the first batch. The caller must pass a
        // non-empty list of same-class batches, which Birlestir checks.
        var ilk = partiler[0];
        // Every batch is consumed entirely: each input line carries its whole remaining kg, and
        // the single output line carries their sum.
        var kalemler = partiler.Select(p => new Kayit { ["yon"] = "girdi", ["parti_id"] = p.Id, ["kg"] = p.Ondalik("kalan_kg") }).ToList();
        kalemler.Add(new Kayit { ["yon"] = "cikti", ["urun_id"] = ilk.Tam("urun_id"), ["sinif_kodu"] = ilk["sinif_kodu"],
            ["kg"] = partiler.Sum(p => p.Ondalik("kalan_kg")) });
        long emir = 0;
        // The order is saved inside a Db.Islem transaction with status "tamamlandi", kg-based
        // distribution, and a note listing the batch numbers.
        app.Db.Islem(() => emir = Sg.IcKaydet(app, "isleme_emri", new Kayit
        {
            ["tarih"] = Tr.Bugun(), ["islem_turu"] = "birlestirme", ["hedef_pazar"] = pazar,
            ["durum"] = "tamamlandi", ["dagitim_yontemi"] = "kg",
            ["not"] = "İhracat partisi birleştirmesi: " + string.Join(", ", partiler.Select(p => p.Metin("parti_no"))),
        }, null, kalemler));
        // The new batch is read back as the highest-id parti row that points to this order.
        return app.Db.DegerTam("SELECT `id` FROM `parti` WHERE `isleme_emri_id` = ? ORDER BY `id` DESC LIMIT 1", emir);
    }

    // ------------------------------------------------------------------ izlenebilirlik ağacı
    static UIElement Izle(Uygulama app, SayfaBaglami b, long partiId)
    {
        // Offers the 300 most recently entered batches of any stock level, so empty or exported
        // batches can also be traced.
        var partiler = app.Listele("parti", new Kosul(), "giris_tarihi DESC, id DESC", 300);
        var sec = Ui.Secim("Parti", partiler.Select(i => new SecimOgesi(i.Id.ToString(Sg.Inv),
            i.Metin("parti_no") + " · " + app.GorunumAdi("urun", i.Tam("urun_id"))
            + " · " + app.Goster("parti", "tur", i["tur"]))), partiId == 0 ? null : partiId.ToString(Sg.Inv), "Parti seçin");
        sec.Width = 420;
        sec.Degisti += (_, _) => { b.Parametreler["parti"] = sec.SeciliDeger; b.Yenile(); };
        var kap = Ui.Dikey(16);
        kap.Children.Add(Ui.Kart(Ui.Yatay(10, sec)));
        var parti = partiId != 0 ? app.Bul("parti", partiId) : null;
        // Covers both an id of 0 and an id that no longer exists.
        if (parti == null) { kap.Children.Add(Ui.Kart(Ui.Bos("Geri ve ileri izleme ağacı için parti seçin.", "harita"))); return kap; }
        var geri = Sg.GeriIzle(app, parti.Id);
        var ileri = Sg.IleriIzle(app, parti.Id);
        var ureticiler = Sg.KaynakUreticiler(app, parti.Id);
        var engel = Sg.IhracatEngel(app, parti);
        // The producer card lists up to three distinct non-empty village names. The shipment count
        // counts forward-trace entries whose Tur is "Sevkiyat".
        kap.Children.Add(Ui.DengeliIzgara(new UIElement[]
        {
            Ui.Istatistik("Parti", parti.Metin("parti_no"), "kutu", "mavi", app.GorunumAdi("urun", parti.Tam("urun_id")) + " · " + Sg.Kg(parti.Ondalik("kalan_kg"), 0)),
            Ui.Istatistik("Kaynak üretici", ureticiler.Count.ToString(Sg.Inv), "kullanicilar", "mor",
                string.Join(", ", ureticiler.Select(c => c.Metin("koy_mahalle")).Where(s => s.Length > 0).Distinct().Take(3))),
            Ui.Istatistik("İhracat", engel == null ? "Uygun" : "Uygun değil", engel == null ? "onay" : "kilit",
                engel == null ? "yesil" : "kirmizi", engel ?? "Analiz geçerli: " + Tr.TarihBicim(parti["analiz_gecerlilik"])),
            Ui.Istatistik("Sevkiyat", ileri.Count(x => x.Tur == "Sevkiyat").ToString(Sg.Inv), "gemi", "turkuaz"),
        }, 4, 16, 200));
        kap.Children.Add(Ui.Kolonlar(
            (Ui.Kart(SgRaporlar.IzlemeTablosu(app, geri), "Geri izleme: ihracat partisi → mamul / ham parti → alım fişi → üretici, köy"), 1),
            (Ui.Kart(SgRaporlar.IzlemeTablosu(app, ileri), "İleri izleme: işleme → sevkiyat → müşteri"), 1)));
        kap.Children.Add(Ui.Kart(SgRaporlar.AnalizTablosu(app, parti.Id), "Analiz sonuçları"));
        var pid = parti.Id;
        // The Excel export writes the backward rows and then the forward rows, each tagged with
        // its direction; pid is captured for the print actions.
        kap.Children.Add(Ui.Yatay(8,
            Ui.Buton("A4 izlenebilirlik raporu", "ana", "yazdir", () => Gezgin.Yazdir("parti", pid, "izlenebilirlik-raporu")),
            Ui.Buton("Excel'e aktar", "ikincil", "excel", () => DisaAktar.Tablo(app, "izlenebilirlik-" + parti.Metin("parti_no"), "İzlenebilirlik",
                new[] { "Yön", "Düzey", "Halka", "Kayıt", "Ayrıntı" },
                geri.Select(x => (IReadOnlyList<object?>)new object?[] { "Geri", x.Duzey, x.Tur, x.Baslik, x.Ayrinti })
                    .Concat(ileri.Select(x => (IReadOnlyList<object?>)new object?[] { "İleri", x.Duzey, x.Tur, x.Baslik, x.Ayrinti })))),
            Ui.Buton("Etiket", "hayalet", "etiket", () => Gezgin.Yazdir("parti", pid, "parti-etiketi"))));
        return kap;
    }
}
