/*
 * Keeps each lot's quantities, depot and status consistent with shipments, processing orders,
 * stock movements and analyses, and builds position and stock-valuation reports from the lot
 * table. The before-hooks (…Once) either veto a record by throwing Hata or fill in derived fields.
 * The after-hooks (…Sonra) rewrite the lot row. PartiMiktarYenile is where a lot's out, adjustment
 * and remaining kg are recomputed, and the stock-movement after-hooks call it after moving depots.
 * AnalizOnce sets an analysis's result and limit summary, PartiAnalizYenile copies the latest
 * analysis onto the lot, and IhracatEngel reads those lot fields to decide whether the lot may
 * ship. Pozisyon aggregates lot stock, consignment, open contracts and draft shipments per product
 * group, and KapanisKaydet stores that snapshot per date.
 */
namespace SergiPro;

using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

/// <summary>
/// Sözleşmeler, Depo-Parti, Analiz ve Anlık Pozisyon hesabı.
/// Tüm miktar kg cinsindendir; istatistik ham-eşdeğer kg üzerinden (ürünün ham_esdeger_katsayi sütunu).
/// </summary>
public static partial class Sg
{
    // ---------------- Depo / Parti ----------------

    public static void PartiSilOnce(Kayit p, Uygulama app)
    {
        // Deletion is vetoed if any receipt line, shipment line, analysis or processing line
        // points at the lot, or if the lot came from a processing order. The checks run in this
        // order, so the first matching reason is the message shown.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `alim_kalem` WHERE `parti_id` = ?", p.Id) > 0)
        {
            throw new Hata("Alım fişinden doğan parti silinemez; gerekiyorsa alım fişini iptal edin.");
        }

        if (!Cevir.Bos(p["isleme_emri_id"]))
        {
            throw new Hata("İşleme emrinden doğan parti silinemez; gerekiyorsa işleme emrini iptal edin.");
        }

        if (app.Db.DegerTam("SELECT COUNT(*) FROM `sevk_kalem` WHERE `parti_id` = ?", p.Id) > 0)
        {
            throw new Hata("Sevkiyatta kullanılan parti silinemez.");
        }

        if (app.Db.DegerTam("SELECT COUNT(*) FROM `analiz` WHERE `parti_id` = ?", p.Id) > 0)
        {
            throw new Hata("Analiz kaydı olan parti silinemez.");
        }

        if (app.Db.DegerTam("SELECT COUNT(*) FROM `isleme_kalem` WHERE `parti_id` = ?", p.Id) > 0)
        {
            throw new Hata("İşleme emrinde kullanılan parti silinemez.");
        }

        // This runs only after every check passes, and it removes the lot's stock movements, not
        // the lot row itself.
        app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `parti_id` = ?", p.Id);
    }

    /// <summary>Partinin çıkan/kalan miktarını sevkiyat + işleme + stok hareketlerinden yeniden hesaplar.</summary>
    public static void PartiMiktarYenile(Uygulama app, long pid)
    {
        // Only giris_kg is read, and a lot id with no row makes the whole method a no-op.
        var p = app.Db.Satir("SELECT `giris_kg` FROM `parti` WHERE `id` = ?", pid);
        if (p is null)
        {
            return;
        }

        // Outgoing kg counts only shipments in sevk_edildi status and only input-side (yon =
        // girdi) lines of completed processing orders. Planned shipments and unfinished orders do
        // not reduce the lot.
        var cikan = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(k.`kg`), 0) FROM `sevk_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` WHERE s.`durum` = 'sevk_edildi' AND k.`parti_id` = ?",
            pid)
            + app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(k.`kg`), 0) FROM `isleme_kalem` k JOIN `isleme_emri` e ON e.`id` = k.`isleme_emri_id` WHERE e.`durum` = 'tamamlandi' AND k.`yon` = 'girdi' AND k.`parti_id` = ?",
                pid);
        // Uses the same sign rules as StokEtkisi: sayim_farki keeps its sign, fire and numune
        // subtract their absolute value, and transfers add zero. Example: sayim_farki +12, fire 5
        // and numune -3 give 12 - 5 - 3 = 4.
        var duz = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(CASE WHEN `tur` = 'sayim_farki' THEN `kg` WHEN `tur` IN ('fire', 'numune') THEN -ABS(`kg`) ELSE 0 END), 0) FROM `stok_hareket` WHERE `parti_id` = ?",
            pid);

        // kalan = giris - cikan + duz, each rounded to one decimal. For example, giris 1000, cikan
        // 400 and duz 4 give kalan 604. Everything is recomputed from source rows rather than
        // incremented, so repeated calls give the same result.
        app.Db.Guncelle("parti", new Kayit
        {
            ["cikan_kg"] = Yuvarla(cikan, 1),
            ["duzeltme_kg"] = Yuvarla(duz, 1),
            ["kalan_kg"] = Yuvarla(p.Ondalik("giris_kg") - cikan + duz, 1),
        }, pid);
    }

    // ---------------- Satış engeli değerlendirmesi ----------------

    /// <summary>
    /// Partinin ihracata/sevke uygun olup olmadığı (bloke bayrağı + analiz + geçerlilik).
    /// </summary>
    public static string? IhracatEngel(Uygulama app, Kayit p)
    {
        // Order of precedence: the block flag beats the domestic-market flag, which beats analysis
        // status, which beats validity. A null return means nothing blocks shipment.
        if (p.Bool("bloke"))
        {
            // The block reason is appended in parentheses only when it is non-empty.
            return "bloke" + (p.Metin("bloke_nedeni").Length > 0 ? " (" + p.Metin("bloke_nedeni") + ")" : string.Empty);
        }

        if (p.Bool("ic_piyasa"))
        {
            return "iç piyasa partisi (ekspertizde ihracata uygun bulunmadı)";
        }

        // A null analysis status is treated as yapilmadi. Any status not listed in the switch gets
        // the generic message.
        var durum = p.MetinVeyaNull("analiz_durumu") ?? "yapilmadi";
        if (durum != "uygun")
        {
            return durum switch
            {
                "yapilmadi" => "analiz yapılmadı",
                "numune_gonderildi" => "analiz sonucu bekleniyor",
                "uygun_degil" => "analiz sonucu limit dışı",
                _ => "analiz uygun değil",
            };
        }

        // Validity is compared as text: the first ten characters of analiz_gecerlilik against
        // Tr.Bugun(), ordinally. A missing validity date also blocks, while a date equal to the
        // Tr.Bugun() value still passes.
        if (Cevir.NullVeyaBos(p["analiz_gecerlilik"]) || string.CompareOrdinal(Ilk10(p.Metin("analiz_gecerlilik")), Tr.Bugun()) < 0)
        {
            return "analiz geçerlilik süresi dolmuş (" + TarihMetni(p.MetinVeyaNull("analiz_gecerlilik")) + ")";
        }

        return null;
    }

    // ---------------- Stok düzeltme (fire / sayım / transfer) ----------------

    private static decimal StokEtkisi(string tur, decimal kg) => tur switch
    {
        "sayim_farki" => kg,
        "fire" or "numune" => -Math.Abs(kg),
        _ => 0m,
    };

    /// <summary>Stok hareketini kaydetmeden önce doğrular (transfer, açıklama, eksiye düşen düzeltme engeli).</summary>
    public static Kayit StokHareketOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        // A movement with no lot, or whose lot id does not resolve, is rejected before any other
        // check.
        var p = Cevir.Bos(h["parti_id"]) ? null : app.Bul("parti", h.Tam("parti_id"));
        if (p is null)
        {
            throw new Hata("Parti seçin.");
        }

        // A missing type is handled as a transfer.
        var tur = h.MetinVeyaNull("tur") ?? "transfer";
        var kg = h.Ondalik("kg");

        if (tur == "transfer")
        {
            if (Cevir.Bos(h["hedef_depo_id"]))
            {
                throw new Hata("Transfer için hedef depoyu seçin.");
            }

            // The source depot is taken from the lot's current depot only for a new transfer, or
            // when the lot or type changed. When the same transfer is edited, the stored source is
            // kept, because StokHareketSonra has already moved the lot to the target.
            if (eski is null || eski.Tam("parti_id") != p.Id || eski.Metin("tur") != "transfer")
            {
                h["kaynak_depo_id"] = p["depo_id"];
            }

            // This check runs after the source is captured, so a transfer to the depot the lot
            // already sits in is refused.
            if (h.Tam("hedef_depo_id") == h.Tam("kaynak_depo_id"))
            {
                throw new Hata("Hedef depo partinin bulunduğu depoyla aynı.");
            }

            // A transfer always carries the whole remaining quantity, and any kg entered is
            // overwritten with kalan_kg.
            h["kg"] = p.Ondalik("kalan_kg");
        }
        else
        {
            // Non-transfer movements stay in the lot's current depot and carry no target.
            h["kaynak_depo_id"] = p["depo_id"];
            h["hedef_depo_id"] = null;

            // sayim_farki accepts either sign but not zero. fire and numune must be entered as
            // positive amounts even though they reduce stock.
            if (tur == "sayim_farki" && kg == 0m)
            {
                throw new Hata("Sayım farkı için fark kg'ını girin (fazla +, eksik −).");
            }

            if ((tur == "fire" || tur == "numune") && kg <= 0m)
            {
                throw new Hata("Fire ve numune çıkışında miktarı pozitif girin.");
            }

            // kalan_kg already includes the old movement's effect when the edit stays on the same
            // lot, so that effect is backed out first. Example: kalan 100 with an old fire of 30,
            // changed to fire 120, gives 100 + 30 - 120 = 10, which is allowed. An old movement on
            // another lot contributes 0.
            var eskiEtki = eski is not null && eski.Tam("parti_id") == p.Id ? StokEtkisi(eski.MetinVeyaNull("tur"), eski.Ondalik("kg")) : 0m;
            // The 0.05 kg tolerance keeps rounding residue from blocking an otherwise exact
            // withdrawal.
            if (p.Ondalik("kalan_kg") - eskiEtki + StokEtkisi(tur, kg) < -0.05m)
            {
                throw new Hata(p.Metin("parti_no") + " partisinde kalan " + Kg(p.Ondalik("kalan_kg"), 0) + "; bu düzeltmeyle eksiye düşer.");
            }
        }

        // A description is required for every type. It is checked last, so type-specific errors
        // are reported first.
        if (Metin(h["aciklama"]).Length == 0)
        {
            throw new Hata("Sayım / fire / transfer için açıklama yazın.");
        }

        return h;
    }

    /// <summary>Stok hareketi kaydından sonra: transfer depoyu taşı ve partinin miktarını yeniden hesapla.</summary>
    public static void StokHareketSonra(Uygulama app, Kayit h, Kayit? eski)
    {
        var pid = h.Tam("parti_id");
        // A saved transfer relocates the lot to its target depot before the quantities are
        // recomputed.
        if (h.Metin("tur") == "transfer" && !Cevir.Bos(h["hedef_depo_id"]))
        {
            app.Db.Guncelle("parti", new Kayit { ["depo_id"] = h.Tam("hedef_depo_id") }, pid);
        }

        PartiMiktarYenile(app, pid);

        // If an edit moved the movement to a different lot, the old lot is restored. A former
        // transfer sends it back to the recorded source depot, and its quantities are recomputed
        // without this movement.
        if (eski is not null && eski.Tam("parti_id") != pid)
        {
            if (eski.Metin("tur") == "transfer" && !Cevir.Bos(eski["kaynak_depo_id"]))
            {
                app.Db.Guncelle("parti", new Kayit { ["depo_id"] = eski.Tam("kaynak_depo_id") }, eski.Tam("parti_id"));
            }

            PartiMiktarYenile(app, eski.Tam("parti_id"));
        }
    }

    public static void StokHareketSilSonra(Uygulama app, Kayit h)
    {
        var pid = h.Tam("parti_id");
        // On delete, the lot returns to the source depot only if it still sits in the transfer's
        // target; if it has since moved elsewhere, the depot is left alone. Quantities are
        // recomputed in every case.
        if (h.Metin("tur") == "transfer" && !Cevir.Bos(h["kaynak_depo_id"])
            && app.Db.DegerTam("SELECT `depo_id` FROM `parti` WHERE `id` = ?", pid) == h.Tam("hedef_depo_id"))
        {
            app.Db.Guncelle("parti", new Kayit { ["depo_id"] = h.Tam("kaynak_depo_id") }, pid);
        }

        PartiMiktarYenile(app, pid);
    }

    public static void DepoSilOnce(Kayit d, Uygulama app)
    {
        // Any lot row blocks the delete, even one with nothing remaining.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `parti` WHERE `depo_id` = ?", d.Id) > 0)
        {
            throw new Hata("Partisi olan depo silinemez; pasife alın.");
        }
    }

    public static decimal DepoStok(Uygulama app, long depoId)
    {
        // Only lots above 0.001 kg are summed, so near-zero residues and negative remainders are
        // excluded. A depot with no such lots yields 0.
        return app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan_kg`), 0) FROM `parti` WHERE `depo_id` = ? AND `kalan_kg` > 0.001", depoId);
    }

    // ---------------- Analiz ----------------

    /// <summary>
    /// Analiz uygun/uygun değil kararı: ölçülen her değeri limitle karşılaştırır (kayda limit yazar) ve sonucu verir.
    /// </summary>
    public static Kayit AnalizOnce(Kayit a, Kayit? eski, Uygulama app)
    {
        // Limits depend on the lot's product. Without a lot, each measured value is summarized as
        // having no limit, and none counts as exceeded.
        var p = Cevir.Bos(a["parti_id"]) ? null : app.Bul("parti", a.Tam("parti_id"));
        var olculen = 0;
        var asim = new List<string>();
        var ozet = new List<string>();

        // A parameter counts as measured only when it has a value; blank parameters add nothing to
        // the summary.
        foreach (var (alan, etiket) in AnalizParametreleri)
        {
            if (Cevir.NullVeyaBos(a[alan]))
            {
                continue;
            }

            olculen++;
            var deger = a.Ondalik(alan);
            // The target market defaults to genel when none is set.
            var limit = p is null ? null : AnalizLimiti(app, p.Tam("urun_id"), alan, a.MetinVeyaNull("hedef_pazar") ?? "genel");
            if (limit is null)
            {
                ozet.Add(etiket + ": " + Tr.SayiBicim(deger) + " (bu ürün/pazar için limit tanımlı değil)");
                continue;
            }

            // A value equal to the limit passes, and the tiny epsilon absorbs decimal noise.
            // Example: with limit 4, a value of 4 reads "≤ 4 — uygun", while 4.1 reads "> 4 —
            // LİMİT AŞIMI" and is added to asim.
            var uygun = deger <= limit.Value + 0.000000001m;
            ozet.Add(etiket + ": " + Tr.SayiBicim(deger) + (uygun ? " ≤ " : " > ") + Tr.SayiBicim(limit) + (uygun ? " — uygun" : " — LİMİT AŞIMI"));
            if (!uygun)
            {
                asim.Add(etiket);
            }
        }

        // Any pesticide value other than yapilmadi counts as a measurement. Only uygun is
        // summarized as within MRL, and only uygun_degil adds an exceedance.
        var pestisit = a.MetinVeyaNull("pestisit") ?? "yapilmadi";
        if (pestisit != "yapilmadi")
        {
            olculen++;
            ozet.Add(pestisit == "uygun" ? "Pestisit kalıntısı: MRL içinde — uygun" : "Pestisit kalıntısı: MRL aşımı — LİMİT AŞIMI");
            if (pestisit == "uygun_degil")
            {
                asim.Add("Pestisit");
            }
        }

        // The result is bekleniyor when nothing was measured, uygun_degil on any exceedance, and
        // uygun otherwise. Summary lines are newline-joined, and PartiAnalizYenile later searches
        // them for the LİMİT marker.
        a["sonuc"] = olculen == 0 ? "bekleniyor" : asim.Count > 0 ? "uygun_degil" : "uygun";
        a["limit_ozeti"] = ozet.Count > 0 ? string.Join("\n", ozet) : null;
        // A result date is stamped only when a result exists and no date was entered.
        if (a.Metin("sonuc") != "bekleniyor" && Cevir.NullVeyaBos(a["sonuc_tarihi"]))
        {
            a["sonuc_tarihi"] = Tr.Bugun();
        }

        if (a.Metin("sonuc") == "uygun" && Cevir.NullVeyaBos(a["gecerlilik_tarihi"]))
        {
            // The validity period comes from setting analiz_gecerlilik_gun, with 90 passed as the
            // default. For example, a result date plus 90 days.
            var baz = Cevir.NullVeyaBos(a["sonuc_tarihi"]) ? a.MetinVeyaNull("numune_tarihi") ?? Tr.Bugun() : a.Metin("sonuc_tarihi");
            a["gecerlilik_tarihi"] = Tr.TarihEkle(baz, (int)AyarTam(app, "analiz_gecerlilik_gun", 90), "day");
        }

        // For a pending result that has a sample date, the expected result date defaults to five
        // days after sampling.
        if (a.Metin("sonuc") == "bekleniyor" && Cevir.NullVeyaBos(a["beklenen_sonuc_tarihi"]) && !Cevir.NullVeyaBos(a["numune_tarihi"]))
        {
            a["beklenen_sonuc_tarihi"] = Tr.TarihEkle(a.Metin("numune_tarihi"), 5, "day");
        }

        return a;
    }

    /// <summary>Bir partinin en son analizinden parti satırındaki özet alanlarını ve blokesini yeniden hesaplar.</summary>
    public static void PartiAnalizYenile(Uygulama app, long partiId)
    {
        // Id 0 and a lot id with no row are both no-ops.
        if (partiId == 0)
        {
            return;
        }

        var p = app.Db.Satir("SELECT `bloke`, `bloke_nedeni` FROM `parti` WHERE `id` = ?", partiId);
        if (p is null)
        {
            return;
        }

        // The latest analysis is chosen by result date, falling back to sample date, with the
        // highest id breaking ties.
        var son = app.Db.Satir("SELECT * FROM `analiz` WHERE `parti_id` = ? ORDER BY COALESCE(`sonuc_tarihi`, `numune_tarihi`) DESC, `id` DESC LIMIT 1", partiId);
        // The summary starts cleared, so a lot with no analysis gets its analysis fields reset.
        var yaz = new Kayit
        {
            ["analiz_durumu"] = "yapilmadi",
            ["afla_b1"] = null,
            ["afla_toplam"] = null,
            ["ota"] = null,
            ["so2"] = null,
            ["hedef_pazar"] = null,
            ["analiz_gecerlilik"] = null,
        };
        if (son is not null)
        {
            // bekleniyor maps to numune_gonderildi, which IhracatEngel reports as awaiting the
            // result.
            yaz["analiz_durumu"] = son.Metin("sonuc") switch { "bekleniyor" => "numune_gonderildi", "uygun" => "uygun", "uygun_degil" => "uygun_degil", _ => "yapilmadi" };
            yaz["afla_b1"] = son["afla_b1"];
            yaz["afla_toplam"] = son["afla_toplam"];
            yaz["ota"] = son["ota"];
            yaz["so2"] = son["so2"];
            yaz["hedef_pazar"] = son["hedef_pazar"];
            // Validity is copied only from a uygun result.
            yaz["analiz_gecerlilik"] = son.Metin("sonuc") == "uygun" ? son["gecerlilik_tarihi"] : null;
        }

        var oncekiNedeni = p.Metin("bloke_nedeni");
        // A block whose reason starts with "Analiz " is treated as one set here. Only such blocks
        // are lifted automatically, so other blocks stay on a lot even after a passing analysis.
        var analizNedeniMi = oncekiNedeni.StartsWith("Analiz ", StringComparison.Ordinal);
        if (son is not null && son.Metin("sonuc") == "uygun_degil")
        {
            // The reason becomes "Analiz " + analysis number + ": " + the first summary line
            // containing LİMİT, with its trailing marker removed, cut to 250 characters.
            var asim = (son.Metin("limit_ozeti").Split('\n').FirstOrDefault(s => s.Contains("LİMİT")) ?? string.Empty).Replace(" — LİMİT AŞIMI", string.Empty);
            yaz["bloke"] = 1L;
            yaz["bloke_nedeni"] = Tr.Kisalt("Analiz " + son.Metin("analiz_no") + ": " + asim, 250);
        }
        else if (analizNedeniMi)
        {
            yaz["bloke"] = 0L;
            yaz["bloke_nedeni"] = null;
        }

        // When neither branch ran, yaz has no bloke fields, so the existing block is left as is.
        app.Db.Guncelle("parti", yaz, partiId);
    }

    // ---------------- Pozisyon ----------------

    private static decimal Katsayi(Kayit u) => u.Ondalik("ham_esdeger_katsayi") > 0m ? u.Ondalik("ham_esdeger_katsayi") : 1m;

    /// <summary>
    /// Pozisyon anlık özeti: parti (depo/durum) × sevkiyat × sözleşme bakiyeleri.
    /// İstatistikler ham-eşdeğer kg üzerinden (yan ürünler hariç); net = (stok + emanet) − kabul edilmiş açık satış.
    /// </summary>
    public static PozisyonSonucu Pozisyon(Uygulama app, string? tarih = null)
    {
        // The date only affects price and consignment lookups, which use the end of that day. The
        // lot, contract and shipment queries below have no date filter.
        var gun = tarih ?? Tr.Bugun();
        var zaman = gun + " 23:59:59";
        var urunler = app.Listele("urun").ToDictionary(u => u.Id);

        // Groups are keyed by ordinal string and product rows by product id. The local helpers
        // create an entry the first time a product is seen.
        var gruplar = new Dictionary<string, PozisyonGrubu>(StringComparer.Ordinal);
        var urunSatir = new Dictionary<long, PozisyonUrunu>();

        PozisyonGrubu GrupGetir(Kayit urun)
        {
            return PozisyonGrubuAl(urun, gruplar);
        }

        PozisyonUrunu UrunSatiri(Kayit urun)
        {
            return PozisyonUrunuAl(urun, urunSatir, app, gun, zaman);
        }

        // 1) Fiziksel stok (parti)
        var partiSatirlari = app.Db.Satirlar(
            "SELECT `urun_id`, `sinif_kodu`, SUM(`kalan_kg`) AS `kg`, SUM(`kalan_kg` * COALESCE(`birim_maliyet`, 0)) AS `maliyet`, MAX(CASE WHEN `maliyet_durumu` = 'tahmini' THEN 1 ELSE 0 END) AS `tahmini` FROM `parti` WHERE `kalan_kg` > 0.001 GROUP BY `urun_id`, `sinif_kodu`");
        // Lots whose product is missing from the list are skipped. StokKg and Maliyet include
        // by-products, but Fiziksel is raw-equivalent kg and excludes them. A coefficient of zero
        // or less counts as 1, and 1000 kg at coefficient 2.5 adds 2500.
        foreach (var r in partiSatirlari)
        {
            if (!urunler.TryGetValue(r.Tam("urun_id"), out var urun))
            {
                continue;
            }

            var pg = GrupGetir(urun);
            var pu = UrunSatiri(urun);
            var kg = r.Ondalik("kg");
            var maliyet = r.Ondalik("maliyet");
            pg.StokKg += kg;
            pg.Maliyet += maliyet;
            if (urun.Metin("tur") != "yan_urun")
            {
                pg.Fiziksel += kg * Katsayi(urun);
            }

            pu.Kg += kg;
            pu.Maliyet += maliyet;
            // Estimated cost is flagged if any lot in the product/class row had an estimated cost.
            if (r.Tam("tahmini") == 1)
            {
                pu.Tahmini = true;
            }

            // Only rows with a valuation price add to Deger. DegerliKg and DegerliMaliyet track
            // that same subset, so valued and unvalued stock stay separate.
            var birim = DegerlemeFiyati(app, urun, r.MetinVeyaNull("sinif_kodu"), zaman);
            if (birim is not null)
            {
                pg.Deger += kg * birim.Value;
                pg.DegerliKg += kg;
                pg.DegerliMaliyet += maliyet;
                pu.Deger += kg * birim.Value;
                pu.DegerliKg += kg;
                pu.DegerliMaliyet += maliyet;
            }
        }

        // 2) Emanet kayıtları
        foreach (var e in EmanetSatirlari(app))
        {
            // Consignment adds raw-equivalent kg to the group, with no by-product filter here. A
            // missing current price adds nothing to BorcYuku.
            if (!urunler.TryGetValue(e.Tam("urun_id"), out var urun))
            {
                continue;
            }

            var pg = GrupGetir(urun);
            var kg = e.Ondalik("emanet_kalan_kg");
            pg.Emanet += kg * Katsayi(urun);
            UrunSatiri(urun).Emanet += kg;
            var birim = EmanetGuncelBirim(app, e, urun, gun);
            pg.BorcYuku += kg * (birim ?? 0m);
        }

        // 3) Sözleşme bakiyesi (kabul edilmiş)
        foreach (var r in app.Db.Satirlar("SELECT `urun_id`, SUM(`kalan_kg`) AS `kg` FROM `satis_sozlesme` WHERE `durum` IN ('acik', 'kismi') GROUP BY `urun_id`"))
        {
            // Only contracts in acik or kismi status add their remaining kg. By-products are
            // skipped.
            if (!urunler.TryGetValue(r.Tam("urun_id"), out var urun) || urun.Metin("tur") == "yan_urun")
            {
                continue;
            }

            GrupGetir(urun).AcikSatis += r.Ondalik("kg") * Katsayi(urun);
            UrunSatiri(urun).AcikSatis += r.Ondalik("kg");
        }

        // 4) Aktif (taslak) sevkiyatlar — önden planlanmış ama henüz sözleşmesiz
        foreach (var r in app.Db.Satirlar(
            "SELECT p.`urun_id`, SUM(k.`kg`) AS `kg` FROM `sevk_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` JOIN `parti` p ON p.`id` = k.`parti_id` WHERE s.`durum` = 'planlandi' AND (s.`sozlesme_id` IS NULL OR s.`sozlesme_id` = 0) GROUP BY p.`urun_id`"))
        {
            // Only planned shipments whose contract id is null or 0 are counted, and by-products
            // are skipped.
            if (!urunler.TryGetValue(r.Tam("urun_id"), out var urun) || urun.Metin("tur") == "yan_urun")
            {
                continue;
            }

            GrupGetir(urun).AcikSatis += r.Ondalik("kg") * Katsayi(urun);
            UrunSatiri(urun).AcikSatis += r.Ondalik("kg");
        }

        // Groups are ordered by their position in GrupSirasi, with unknown groups last (99).
        // Products are ordered by name in the current culture.
        return new PozisyonSonucu(
            gruplar.Values.OrderBy(x => Array.IndexOf(GrupSirasi, x.Grup) < 0 ? 99 : Array.IndexOf(GrupSirasi, x.Grup)).ToList(),
            urunSatir.Values.OrderBy(x => x.Urun.Metin("ad"), StringComparer.CurrentCulture).ToList());
    }

    /// <summary>Pozisyon anlık özetini tarihe göre kapanış olarak yazar (aynı tarihse üzerine yazar).</summary>
    public static int KapanisKaydet(Uygulama app, string? tarih = null)
    {
        // Existing closing rows for the date are deleted first, so a rerun replaces that date's
        // closing rather than duplicating it.
        var t = tarih ?? Tr.Bugun();
        var poz = Pozisyon(app, t);
        app.Db.Sorgu("DELETE FROM `pozisyon_kapanis` WHERE `tarih` = ?", t);
        foreach (var g in poz.Gruplar)
        {
            // kg fields are rounded to whole kg and money fields to two decimals. KendiMal, Net
            // and OrtMaliyet come from the group object as computed.
            KalemEkle(app, "pozisyon_kapanis", new Kayit
            {
                ["tarih"] = t,
                ["urun_grubu"] = g.Grup,
                ["fiziksel_kg"] = Yuvarla(g.Fiziksel, 0),
                ["emanet_kg"] = Yuvarla(g.Emanet, 0),
                ["kendi_mal_kg"] = Yuvarla(g.KendiMal, 0),
                ["acik_satis_kg"] = Yuvarla(g.AcikSatis, 0),
                ["net_kg"] = Yuvarla(g.Net, 0),
                ["borc_yuku"] = Yuvarla(g.BorcYuku, 2),
                ["stok_degeri"] = Yuvarla(g.Deger, 2),
                ["ort_maliyet"] = Yuvarla(g.OrtMaliyet, 2),
            });
        }

        // One log entry is written per run, and the count returned is the number of groups
        // written.
        app.KayitEkle("pozisyon_kapanis", "pozisyon_kapanis", null, "Pozisyon kapanışı: " + Tr.TarihBicim(t) + " (" + poz.Gruplar.Count.ToString() + " ürün grubu)");
        return poz.Gruplar.Count;
    }

    /// <summary>
    /// Stok değer listesi: eldeki partiler ürün × sınıf × depo bazında, bugünkü değerleme fiyatıyla.
    /// </summary>
    public static List<StokDegerSatiri> StokDegerleme(Uygulama app)
    {
        // Prices are always taken as of the end of the Tr.Bugun() day; there is no date parameter.
        var zaman = Tr.Bugun() + " 23:59:59";
        var urunler = app.Listele("urun").ToDictionary(u => u.Id);
        var satirlar = new List<StokDegerSatiri>();
        // Uses the same stock filter as Pozisyon but also groups by depot, and n is the number of
        // lots in each row.
        foreach (var r in app.Db.Satirlar(
            "SELECT `urun_id`, `sinif_kodu`, `depo_id`, COUNT(*) AS `n`, SUM(`kalan_kg`) AS `kg`, SUM(`kalan_kg` * COALESCE(`birim_maliyet`, 0)) AS `maliyet`, MAX(CASE WHEN `maliyet_durumu` = 'tahmini' THEN 1 ELSE 0 END) AS `tahmini` FROM `parti` WHERE `kalan_kg` > 0.001 GROUP BY `urun_id`, `sinif_kodu`, `depo_id`"))
        {
            if (!urunler.TryGetValue(r.Tam("urun_id"), out var urun))
            {
                continue;
            }

            satirlar.Add(new StokDegerSatiri(urun, r.MetinVeyaNull("sinif_kodu"), r.Tam("depo_id"), r.Ondalik("kg"), r.Ondalik("maliyet"), r.Tam("tahmini") == 1, DegerlemeFiyati(app, urun, r.MetinVeyaNull("sinif_kodu"), zaman), (int)r.Tam("n")));
        }

        // Rows are sorted by product name, then by class with null treated as empty. The order of
        // depots within a class is whatever the query returns.
        return satirlar
            .OrderBy(x => x.Urun.Metin("ad"), StringComparer.CurrentCulture)
            .ThenBy(x => x.Sinif ?? string.Empty, StringComparer.Ordinal)
            .ToList();
    }
}
