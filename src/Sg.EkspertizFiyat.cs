/*
 * Turns analysis measurements, weights and price-list rows into adjustments, payable kilograms and
 * unit prices, and runs the checks around saving price lists and consignment pricings. Ekspertiz
 * collects each criterion's effect into a percent, a fixed ₺/kg and a kg-deduction total, and
 * KgHesapla applies moisture and foreign-matter deductions to net weight. BazFiyat finds the
 * latest non-draft list line. KalemFiyat builds a unit price on it, and EmanetGuncelBirim and
 * FiyatlamaHesapla reuse it. FiyatlamaOnce reruns FiyatlamaHesapla before a pricing is saved and
 * copies its totals onto the record.
 */
using System.Text.Json.Nodes;
using CY.Veri;

namespace SergiPro;

/// <summary>Sergi kalite modülünün saf hesap katmanı: analiz ekspertizi, kg hesabı, fiyat listeleri,
/// emanetli fiyatlama.</summary>
public static partial class Sg
{
    #region Kalite ekspertizi

    /// <summary>Ölçüm sonucuna göre fiyat/kg düzeltmesi. Her kriterin sapma-kademe etkisi
    /// KriterEtki ile hesaplanır; toplam fiyat düzeltmesi ürünün kesinti/prim sınırına kırpılır.</summary>
    public static EkspertizSonucu Ekspertiz(Uygulama app, Kayit urun, JsonObject olcum)
    {
        // Degerler holds the measured values keyed by criterion code; a criterion with no measured
        // value is skipped entirely and adds no row.
        var sonuc = new EkspertizSonucu { Degerler = OlcumDegerleri(olcum) };
        var veri = sonuc.Degerler;
        // yuzde gathers percent price effects, tl gathers fixed ₺/kg effects, and kgDusum gathers
        // kg-deduction percentages as positive numbers.
        decimal yuzde = 0, tl = 0, kgDusum = 0;
        // With the weight-correction method, moisture is charged through KgHesapla, so its price
        // effect is zeroed below to avoid charging it twice.
        bool agirlik = urun.Metin("nem_yontemi") == "agirlik_duzeltme";
        foreach (var k in Kriterler(app, urun.Id, "ekspertiz"))
        {
            string kod = k.Metin("kod");
            if (!veri.TryGetValue(kod, out decimal ham)) continue;
            var etki = KriterEtki(k, ham);
            decimal deger = etki.Etki;
            // nem ağırlık düzeltmesiyle işlenir; yabancı madde kg düşümüyle uygulanır
            if ((kod == "nem" && agirlik) || kod == "yabanci") deger = 0;
            // A missing effect type counts as "yok" and adds to none of the three totals.
            string turu = k.MetinVeyaNull("etki_turu") ?? "yok";
            if (turu == "fiyat_yuzde") yuzde += deger;
            else if (turu == "fiyat_tl") tl += deger;
            else if (turu == "kg_dusum" && deger < 0) kgDusum += -deger;
            if (etki.Red) sonuc.Redler.Add($"{k.Metin("ad")}: {Tr.SayiBicim(ham, 2)} (red sınırı {Tr.SayiBicim(k.Ondalik("red_siniri"), 2)})");
            string birim = turu switch { "fiyat_yuzde" => "% fiyat", "fiyat_tl" => " ₺/kg", "kg_dusum" => "% kg", _ => "" };
            // The tolerance is shown only when it is above zero, for example "12,00 ± 1,00" or
            // just "12,00".
            string std = Tr.SayiBicim(k.Ondalik("standart_deger"), 2) + (k.Ondalik("tolerans") > 0 ? " ± " + Tr.SayiBicim(k.Ondalik("tolerans"), 2) : "");
            string not = k.Metin("ad") + ": " + Tr.SayiBicim(ham, 2) + " (standart " + std + ")";
            // The note ends with the tier and signed effect, or "kesinti yok" when the value was
            // bad but gave no cut, or else the reason it had no price effect.
            if (deger != 0) not += " → " + etki.Kademe + " kademe = " + Isaret(deger, 2) + birim;
            else if (etki.Kotu > 0 && turu != "yok" && kod != "yabanci" && !(kod == "nem" && agirlik)) not += " → kesinti yok";
            else not += " → " + (kod == "nem" && agirlik ? "ağırlık düzeltmesiyle uygulanır" : kod == "yabanci" ? "kg düşümüyle uygulanır" : "etkisiz");
            if (etki.Red) not += " · RED SINIRI AŞILDI";
            sonuc.Satirlar.Add(new EkspertizSatiri(kod, k.Metin("ad"), ham, std, deger, turu, birim, etki.Red, not, etki.Kademe));
        }
        // The unclipped total is kept so a warning can show the change when clipping happens.
        decimal hamYuzde = yuzde;
        decimal mk = urun.Ondalik("max_toplam_kesinti"), mp = urun.Ondalik("max_toplam_prim");
        // A positive maximum cut sets a floor: a total of -12 with max_toplam_kesinti 8 becomes
        // -8.
        if (mk > 0) yuzde = Math.Max(-mk, yuzde);
        // When max_toplam_prim is not positive, any net premium is cut to 0, so premiums exist
        // only when that limit is set: +3 becomes 0, or 2 when the limit is 2.
        yuzde = mp > 0 ? Math.Min(mp, yuzde) : Math.Min(0, yuzde);
        // The small tolerance keeps decimal noise from raising a clipping warning.
        if (Math.Abs(hamYuzde - yuzde) > 0.0001m)
            sonuc.Uyarilar.Add("Toplam kalite düzeltmesi ürün sınırına kırpıldı (" + Isaret(hamYuzde, 2) + "% → " + Isaret(yuzde, 2) + "%).");

        // so2 eşiği: kükürtlü üründe AB limiti aşılırsa ihracata uygun değil; kükürtsüzde eşik aşılırsa uyarı
        if (veri.TryGetValue("so2", out decimal so2))
        {
            // SO₂ is checked only for the "kukurtlu" and "gun_kurusu" forms; other forms get no
            // SO₂ warning.
            string form = urun.Metin("form");
            if (form == "kukurtlu")
            {
                var limit = AnalizLimiti(app, urun.Id, "so2", "ab");
                // When no EU limit is defined, the check is skipped and the batch stays marked as
                // fit for export.
                if (limit.HasValue && so2 > limit)
                {
                    sonuc.IhracataUygunOn = false;
                    sonuc.Uyarilar.Add("SO₂ " + Tr.SayiBicim(so2, 0) + " mg/kg, AB limiti " + Tr.SayiBicim(limit, 0) + " mg/kg üzerinde: parti ihracata uygun değil, iç piyasa partisi olarak açılır.");
                }
            }
            else if (form == "gun_kurusu")
            {
                decimal kukurtsuz = AyarOndalik(app, "kukurtsuz_esik", 10m);
                if (so2 > kukurtsuz)
                    sonuc.Uyarilar.Add("Gün kurusu (kükürtsüz) üründe SO₂ " + Tr.SayiBicim(so2, 0) + " mg/kg, eşik " + Tr.SayiBicim(kukurtsuz, 0) + " mg/kg: ürün kükürtsüz değil, kükürtlü sınıfa alınması önerilir.");
            }
        }
        // The warning lists every recorded red reason, joined with "; ".
        if (sonuc.Red)
            sonuc.Uyarilar.Add("Red sınırı aşıldı: " + string.Join("; ", sonuc.Redler) + ". Fiyatlı alım yönetici onayıyla tamamlanır.");
        // Rounding to two decimals happens only here, after clipping, so the loop adds up
        // unrounded values.
        sonuc.KaliteDuzeltme = Yuvarla(yuzde, 2);
        sonuc.SabitDuzeltme = Yuvarla(tl, 2);
        sonuc.KgDusum = Yuvarla(kgDusum, 2);
        return sonuc;
    }

    /// <summary>Net kg hesabı: ağırlık-düzeltme yönteminde tolerans üstü nem standart neme göre
    /// düzeltilir; tolerans üstü yabancı madde ve kg düşümü ödenecek kg'dan düşülür.</summary>
    public static KgSonucu KgHesapla(decimal net, Kayit urun, decimal? nem, decimal? yabanci, decimal kgDusum = 0)
    {
        decimal standartNem = urun.Ondalik("standart_nem"), tolNem = urun.Ondalik("nem_tolerans");
        decimal sonNet = net;
        // The correction needs the weight method, a measured moisture above standard plus
        // tolerance, and a standard below 100, which keeps the divisor positive.
        if (urun.Metin("nem_yontemi") == "agirlik_duzeltme" && nem.HasValue && nem > standartNem + tolNem && standartNem < 100)
            sonNet = net * (100 - nem.Value) / (100 - standartNem);
        // Only foreign matter above tolerance is deducted, and a missing value counts as 0: 3%
        // with a 1% tolerance gives 2.
        decimal fark = Math.Max(0, (yabanci ?? 0) - urun.Ondalik("yabanci_madde_tolerans"));
        // The two deductions multiply rather than add: 930.23 × 0.98 × 1 ≈ 911.63, which rounds to
        // 912 payable kg.
        decimal odenen = Yuvarla(sonNet * (1 - fark / 100) * (1 - kgDusum / 100), 0);
        // Payable kg is held at 0 or more in case the deductions exceed 100%.
        return new KgSonucu(Yuvarla(sonNet, 1), Yuvarla(fark, 2), Math.Max(0, odenen));
    }

    /// <summary>
    /// Tare per package type: sack and big-bag tares come from the product, crates are a fixed 1.5
    /// kg, and any other type has no tare.
    /// </summary>
    public static decimal Dara(Kayit urun, string ambalaj) => ambalaj switch
    {
        "cuval" => urun.Ondalik("cuval_dara_kg"),
        "bigbag" => urun.Ondalik("bigbag_dara_kg"),
        "kasa" => 1.5m,
        _ => 0m
    };
    #endregion

    #region Fiyat listesi

    /// <summary>Tarihe göre geçerli liste: yayında ya da arşivde olup tarihi verilen tarihe kadar
    /// olan en son liste. Hiç liste yoksa null.</summary>
    public static Kayit? GecerliListe(Uygulama app, string? tarih = null) => app.Listele("fiyat_listesi",
        new Kosul { ["durum"] = new[] { "yayinda", "arsiv" }, ["tarih <="] = tarih ?? Tr.Bugun() },
        "tarih DESC, id DESC", 1).FirstOrDefault();

    /// <summary>Ürün (+sınıf) için zamana göre geçerli baz fiyat satırı: taslak olmayan (yayında
    /// veya arşiv) listelerin, `zaman` tarihine kadar girilmiş en son kalemi. Önce sınıflı
    /// kalem, yoksa genel (sınıfsız) kalem. Yoksa null.</summary>
    public static BazFiyatSatiri? BazFiyat(Uygulama app, long urunId, string? sinif, string zaman)
    {
        // A null class becomes an empty string, so the first pass looks for the class-specific
        // line and the second for the general line.
        string s = (sinif ?? "").Trim();
        // Distinct makes the loop run only once when no class is given.
        foreach (string sinifi in new[] { s, "" }.Distinct())
        {
            // COALESCE makes a NULL class code match the empty string, and sorting by date then id
            // picks the newest list, with the higher id winning on the same date.
            var k = app.Db.Satir("SELECT k.`baz_fiyat`, k.`satis_referans_fiyat`, l.`liste_no`, l.`tarih` FROM `fiyat_kalem` k JOIN `fiyat_listesi` l ON l.`id` = k.`fiyat_listesi_id` "
                + "WHERE l.`durum` <> 'taslak' AND l.`tarih` <= ? AND k.`urun_id` = ? AND COALESCE(k.`sinif_kodu`, '') = ? ORDER BY l.`tarih` DESC, l.`id` DESC LIMIT 1",
                Ilk10(zaman), urunId, sinifi);
            // The first match ends the search, so a class-specific line always wins over the
            // general one; an empty sales reference price becomes null.
            if (k != null)
                return new BazFiyatSatiri(Cevir.Ondalik(k["baz_fiyat"]),
                    Cevir.NullVeyaBos(k["satis_referans_fiyat"]) ? null : Cevir.Ondalik(k["satis_referans_fiyat"]),
                    k.Metin("liste_no"), k.Metin("tarih"));
        }
        return null;
    }

    /// <summary>Bir ürün kalemi için kabulde geçerli birim fiyat. randimana_bagli yöntemde referans
    /// iç ürünün fiyatı randıman oranıyla çarpılıp işleme payı düşülerek hesaplanır. Hata alanı
    /// doluysa fiyat hesaplanamamıştır.</summary>
    public static KalemFiyati KalemFiyat(Uygulama app, Kayit urun, string? sinif, string zaman, decimal duz = 0, decimal sabit = 0, decimal? randiman = null)
    {
        decimal baz;
        string aciklama, liste;
        if (urun.Metin("fiyat_yontemi") == "randimana_bagli")
        {
            long refId = urun.Tam("randiman_referans_urun_id");
            // A reference id of 0 means no reference product is set, so an error result is
            // returned instead of a price.
            if (refId == 0) return KalemFiyati.Hatali(urun.Metin("ad") + ": randımana bağlı fiyat için referans (iç) ürün tanımlı değil.");
            if (randiman == null || randiman <= 0) return KalemFiyati.Hatali(urun.Metin("ad") + ": randıman (iç oranı) ölçülmeden fiyat hesaplanamaz.");
            // The reference is looked up with an empty class, so only its general list line is
            // used.
            var refFiyat = BazFiyat(app, refId, "", zaman);
            if (refFiyat == null) return KalemFiyati.Hatali("Referans iç ürün için yayında fiyat yok.");
            decimal isleme = urun.Ondalik("isleme_payi");
            // Example: reference 200 ₺, yield 40, processing share 5 gives 200 × 0.40 × 0.95 =
            // 76.00.
            baz = Yuvarla(refFiyat.Fiyat * randiman.Value / 100 * (1 - isleme / 100), 2);
            aciklama = "iç " + Tr.ParaBicim(refFiyat.Fiyat, "₺") + " × randıman %" + Tr.SayiBicim(randiman.Value, 2) + " × (1 − işleme payı %" + Tr.SayiBicim(isleme, 1) + ")";
            liste = refFiyat.Liste;
        }
        else
        {
            var bazFiyat = BazFiyat(app, urun.Id, sinif, zaman);
            if (bazFiyat == null)
            {
                string sn = (sinif ?? "").Trim();
                // The class is added to the message only when one was given.
                return KalemFiyati.Hatali(urun.Metin("ad") + (sn.Length > 0 ? " / " + sn : "") + " için yayında fiyat listesi satırı yok.");
            }
            baz = bazFiyat.Fiyat;
            aciklama = "liste " + bazFiyat.Liste;
            liste = bazFiyat.Liste;
        }
        // The percent adjustment is applied first and the fixed ₺/kg is added after it: base 76,
        // -3%, +0.5 gives 74.22 before rounding to the step from the "fiyat_yuvarlama" setting.
        decimal birim = AdimYuvarla(baz * (1 + duz / 100) + sabit, AyarOndalik(app, "fiyat_yuvarlama", 0.05m));
        // The unit price is held at 0 or more; the unadjusted base is also returned, so
        // FiyatlamaHesapla can apply its own adjustments to it.
        return new KalemFiyati(baz, Math.Max(0, birim), aciklama, liste, null);
    }

    /// <summary>Değerleme fiyatı: geçerli liste satırının satış referans fiyatı, yoksa baz fiyatı.
    /// Satır yoksa null.</summary>
    public static decimal? DegerlemeFiyati(Uygulama app, Kayit urun, string? sinif, string zaman)
    {
        var b = BazFiyat(app, urun.Id, sinif, zaman);
        // The sales reference price is preferred and the base price is the fallback.
        return b == null ? null : (b.SatisRef ?? b.Fiyat);
    }

    /// <summary>Geçerli listenin tüm kalemlerini verilen oranla artırıp/indirip yeni yayında listeye
    /// kopyalar. Aynı tarihte yayında liste varsa reddedilir.</summary>
    public static long ListeKopyala(Uygulama app, decimal oran, string? tarih = null)
    {
        tarih ??= Tr.Bugun();
        // Only a published list on exactly the same date blocks the copy; a draft or archived list
        // on that date does not.
        var mevcut = app.Listele("fiyat_listesi", new Kosul { ["durum"] = "yayinda", ["tarih"] = tarih }, null, 1).FirstOrDefault();
        if (mevcut != null)
            throw new Hata("Bu tarih için yayında liste zaten var: " + mevcut.Metin("liste_no") + ". Değişiklik için listeyi düzenleyin.");
        // The source is the latest published or archived list dated on or before the target date.
        var kaynak = GecerliListe(app, tarih) ?? throw new Hata("Kopyalanacak yayında fiyat listesi yok.");
        decimal adim = AyarOndalik(app, "fiyat_yuvarlama", 0.05m);
        var yeniKalemler = new List<Kayit>();
        foreach (var k in app.Kalemler("fiyat_listesi", kaynak.Id))
        {
            // Each price is scaled by oran percent and rounded to the step: 50.00 at +4 becomes
            // 52.00. An empty reference price stays null.
            yeniKalemler.Add(new Kayit { ["urun_id"] = k["urun_id"], ["sinif_kodu"] = k["sinif_kodu"],
                ["baz_fiyat"] = AdimYuvarla(k.Ondalik("baz_fiyat") * (1 + oran / 100), adim),
                ["satis_referans_fiyat"] = Cevir.NullVeyaBos(k["satis_referans_fiyat"]) ? null : AdimYuvarla(k.Ondalik("satis_referans_fiyat") * (1 + oran / 100), adim),
                ["not"] = k["not"] });
        }
        // The new list is saved as published with the copied lines and a note naming the source
        // list, and the value Kaydet returns is passed back.
        return app.Kaydet("fiyat_listesi", new Kayit { ["tarih"] = tarih, ["durum"] = "yayinda",
            ["aciklama"] = kaynak.Metin("liste_no") + " listesinden " + Isaret(oran, 1) + "% ile kopyalandı." }, null, yeniKalemler);
    }

    /// <summary>Liste kayıt öncesi denetim: aynı ürün+sınıfın iki kez girilmesi hatadır; yayına
    /// geçişte yayınlayan kullanıcı doldurulur.</summary>
    public static Kayit ListeOnce(Kayit l, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        if (kalemler != null)
        {
            // Keys are compared ordinally, so class codes that differ only in letter case count as
            // different lines.
            var gorulen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var k in kalemler)
            {
                // The key joins the product id and the class code, for example "15|A".
                string anahtar = k.Tam("urun_id").ToString(Inv) + "|" + Metin(k["sinif_kodu"]);
                if (!gorulen.Add(anahtar)) throw new Hata(app.GorunumAdi("urun", k.Tam("urun_id")) +
                    (Metin(k["sinif_kodu"]).Length > 0 ? " / " + Metin(k["sinif_kodu"]) : "") + " listede iki kez var.");
            }
        }
        // The publisher is stamped only when the list moves into published status, not when an
        // already published list is saved again.
        if (l.Metin("durum") == "yayinda" && (eski == null || eski.Metin("durum") != "yayinda"))
            l["yayinlayan"] = app.Kimlik.Kullanici?.Id;
        return l;
    }

    /// <summary>Liste kayıt sonrası: her kalemin önceki fiyatı, önceki listedeki aynı ürün+sınıftan
    /// alınır ve değişim yüzdesi hesaplanır.</summary>
    public static void ListeSonra(Uygulama app, Kayit liste)
    {
        // This runs after saving, so each line already has an id and the list has its final date.
        foreach (var k in app.Kalemler("fiyat_listesi", liste.Id))
        {
            string sinif = Metin(k["sinif_kodu"]);
            // Önceki fiyat, taslak olmayan daha önceki bir listeden alınır.
            var oncekiFiyat = app.Db.Deger("SELECT k.`baz_fiyat` FROM `fiyat_kalem` k JOIN `fiyat_listesi` l ON l.`id` = k.`fiyat_listesi_id` "
                + "WHERE l.`durum` <> 'taslak' AND l.`id` <> ? AND (l.`tarih` < ? OR (l.`tarih` = ? AND l.`id` < ?)) AND k.`urun_id` = ? AND COALESCE(k.`sinif_kodu`, '') = ? "
                + "ORDER BY l.`tarih` DESC, l.`id` DESC LIMIT 1", liste.Id, liste.Metin("tarih"), liste.Metin("tarih"), liste.Id, k.Tam("urun_id"), sinif);
            // A missing result or a database NULL means there is no previous price.
            decimal? onceki = oncekiFiyat != null && !(oncekiFiyat is DBNull) ? Cevir.Ondalik(oncekiFiyat) : null;
            // The change is calculated only against a positive previous price: 50 → 55 gives
            // 10.00, and otherwise it stays null.
            decimal? oran = onceki is > 0 ? Yuvarla((k.Ondalik("baz_fiyat") - onceki.Value) / onceki.Value * 100, 2) : null;
            // An empty class is written back as NULL, which the COALESCE lookups treat as the
            // general line.
            app.Db.Guncelle("fiyat_kalem", new Kayit { ["sinif_kodu"] = sinif.Length > 0 ? sinif : null,
                ["onceki_fiyat"] = onceki, ["degisim_yuzde"] = oran }, k.Id);
        }
    }
    #endregion

    #region Emanetli fiyatlama

    /// <summary>Bir cari ve ürün için fiyatlanmamış emanet bakiyeleri; giriş (FIFO) sırasıyla.</summary>
    public static List<Kayit> EmanetSatirlari(Uygulama app, long? cariId = null, long? urunId = null)
    {
        // Only lines from completed receipts that are marked as consignment and still have more
        // than 0.0001 kg left are listed.
        string sql = "SELECT k.`id`, k.`alim_fisi_id`, k.`sinif_kodu`, k.`odenecek_kg`, k.`emanet_kalan_kg`, k.`kalite_duzeltme_yuzde`, k.`sabit_duzeltme_tl`, "
                   + "k.`tahmini_tutar`, k.`birim_fiyat`, k.`parti_id`, f.`fis_no`, f.`tarih_saat`, f.`urun_id`, f.`cari_id`, f.`randiman`, f.`fiyatlama_son_tarih` "
                   + "FROM `alim_kalem` k JOIN `alim_fisi` f ON f.`id` = k.`alim_fisi_id` "
                   + "WHERE f.`durum` = 'tamamlandi' AND k.`emanet` = 1 AND k.`emanet_kalan_kg` > 0.0001";
        var p = new List<object?>();
        // A null or non-positive id skips that filter, so calling with no arguments lists every
        // open balance.
        if (cariId is > 0) { sql += " AND f.`cari_id` = ?"; p.Add(cariId); }
        if (urunId is > 0) { sql += " AND f.`urun_id` = ?"; p.Add(urunId); }
        // Sorting by receipt time, then line id, gives the first-in-first-out order that
        // FiyatlamaHesapla uses to draw down.
        return app.Db.Satirlar(sql + " ORDER BY f.`tarih_saat` ASC, k.`id` ASC", p.ToArray());
    }

    /// <summary>Emanet kaleminin güncel birim fiyatını, güncel liste ve kabuldeki kalite/sabit
    /// düzeltmelerle hesaplar. Fiyat hesaplanamazsa null.</summary>
    public static decimal? EmanetGuncelBirim(Uygulama app, Kayit satir, Kayit? urun = null, string? tarih = null)
    {
        // The product is read only when the caller did not pass one.
        urun ??= app.Bul("urun", satir.Tam("urun_id"));
        if (urun == null) return null;
        // The price date defaults to today, with an end-of-day time; yield is passed only when the
        // receipt has one.
        var r = KalemFiyat(app, urun, satir.MetinVeyaNull("sinif_kodu"), (tarih ?? Tr.Bugun()) + " 23:59:59",
            satir.Ondalik("kalite_duzeltme_yuzde"), satir.Ondalik("sabit_duzeltme_tl"), !Cevir.NullVeyaBos(satir["randiman"]) ? satir.Ondalik("randiman") : null);
        // Any pricing error turns into a null result.
        return r.Hata == null ? r.Birim : null;
    }

    /// <summary>Fiyatlama önizlemesi: istenen kg, FIFO sırasıyla emanet bakiyelerinden düşülür; her
    /// pay, tarihteki liste fiyatı ve kabuldeki kalite/sabit düzeltmelerle fiyatlanır.
    /// Bekleme ücreti = pay kg × (geçen gün − ücretsiz gün) × ton-gün ücreti / 1000.</summary>
    public static FiyatlamaHesabi FiyatlamaHesapla(Uygulama app, long cariId, long urunId, decimal kg, string tarih, string kaynak = "gunun_listesi", decimal fark = 0)
    {
        var h = new FiyatlamaHesabi();
        var satirlar = EmanetSatirlari(app, cariId, urunId);
        // The total balance is calculated and stored before validation, so it is reported even
        // when an error is returned.
        decimal bakiye = Yuvarla(satirlar.Sum(s => s.Ondalik("emanet_kalan_kg")), 3);
        h.EmanetToplam = bakiye;
        if (kg <= 0) { h.Hatalar.Add("Fiyatlanacak miktarı girin."); return h; }
        // A request may go over the balance by at most 0.001 kg.
        if (kg > bakiye + 0.001m) { h.Hatalar.Add("İstenen " + Kg(kg, 0) + "; üreticinin bu üründeki fiyatlanmamış emanet bakiyesi " + Kg(bakiye, 0) + ". Fazlası fiyatlanamaz."); return h; }
        var urun = app.Bul("urun", urunId);
        if (urun == null) { h.Hatalar.Add("Ürün bulunamadı."); return h; }
        decimal adim = AyarOndalik(app, "fiyat_yuvarlama", 0.05m);
        int ucretsizGun = (int)AyarTam(app, "emanet_ucretsiz_gun", 90);
        decimal gunluk = AyarOndalik(app, "emanet_gunluk_ton_ucreti", 0m);
        decimal kalan = kg;
        decimal bekleme = 0;
        foreach (var s in satirlar)
        {
            // Once the request is covered, later lines are left untouched.
            if (kalan <= 0.0001m) break;
            // Example: 1500 kg against lines of 1000 and 800 takes 1000, then 500.
            decimal pay = Yuvarla(Math.Min(kalan, s.Ondalik("emanet_kalan_kg")), 3);
            kalan = Yuvarla(kalan - pay, 3);
            // Adjustments are passed as 0 here so r.Baz comes back clean; the receipt's own
            // quality and fixed adjustments are applied below.
            var r = KalemFiyat(app, urun, s.MetinVeyaNull("sinif_kodu"), tarih + " 23:59:59",
                0, 0, !Cevir.NullVeyaBos(s["randiman"]) ? s.Ondalik("randiman") : null);
            // The error is recorded and the line skipped, but its share has already been taken
            // from kalan.
            if (r.Hata != null) { h.Hatalar.Add(r.Hata); continue; }
            // For a negotiated price the difference applies to the base: 80 at +5 becomes 84.
            decimal baz = kaynak == "pazarlik" ? Yuvarla(r.Baz * (1 + fark / 100), 2) : r.Baz;
            decimal birim = AdimYuvarla(baz * (1 + s.Ondalik("kalite_duzeltme_yuzde") / 100) + s.Ondalik("sabit_duzeltme_tl"), adim);
            decimal tutar = Yuvarla(pay * birim, 2);
            // The estimate is prorated by share: an estimate of 10000 on 2000 kg with a 500 kg
            // share gives 2500.
            decimal tahmini = s.Ondalik("odenecek_kg") > 0 ? Yuvarla(s.Ondalik("tahmini_tutar") * pay / s.Ondalik("odenecek_kg"), 2) : 0;
            int geceGun = Math.Max(0, Gun(s.MetinVeyaNull("tarih_saat"), tarih));
            // Example: 1000 kg kept 120 days with 90 free days at 2 ₺ per ton-day gives 1000 × 30
            // × 2 / 1000 = 60.
            if (gunluk > 0) bekleme += pay * Math.Max(0, geceGun - ucretsizGun) * gunluk / 1000m;
            h.Kalemler.Add(new FiyatlamaSatiri(s.Id, s.Tam("alim_fisi_id"), s.Metin("fis_no"), Ilk10(s.Metin("tarih_saat")), s.MetinVeyaNull("sinif_kodu"),
                pay, geceGun, baz, s.Ondalik("kalite_duzeltme_yuzde"), s.Ondalik("sabit_duzeltme_tl"), birim, tutar, tahmini, Yuvarla(tutar - tahmini, 2)));
            // The sums are added unrounded and rounded once after the loop.
            h.ToplamKg += pay; h.ToplamTutar += tutar; h.Tahmini += tahmini;
        }
        h.ToplamKg = Yuvarla(h.ToplamKg, 3);
        h.ToplamTutar = Yuvarla(h.ToplamTutar, 2);
        h.Tahmini = Yuvarla(h.Tahmini, 2);
        h.FiyatFarki = Yuvarla(h.ToplamTutar - h.Tahmini, 2);
        h.BeklemeUcreti = Yuvarla(bekleme, 2);
        return h;
    }

    /// <summary>Fiyatlama kayıt öncesi denetim: iptal edilmiş fiyatlama yeniden açılamaz; onaylanmış
    /// fiyatlamanın tarafları, miktarı ve fiyatı değiştirilemez; toplamlar yeniden hesaplanır.</summary>
    public static Kayit FiyatlamaOnce(Kayit f, Kayit? eski, Uygulama app)
    {
        // A missing status counts as draft.
        string son = f.MetinVeyaNull("durum") ?? "taslak";
        if (eski != null)
        {
            // Cancellation is final: a cancelled record can only be saved again as cancelled.
            if (eski.Metin("durum") == "iptal" && son != "iptal")
                throw new Hata("İptal edilmiş fiyatlama yeniden açılamaz; yeni fiyatlama yapın.");
            if (eski.Metin("durum") == "onaylandi")
            {
                if (son == "taslak") throw new Hata("Onaylanmış fiyatlama taslağa döndürülemez; iptal edin.");
                // Each field is compared with a 0.0001 tolerance through Farkli.
                foreach (string a in new[] { "cari_id", "urun_id", "istenen_kg", "fiyat_kaynagi", "pazarlik_fark_yuzde", "tarih" })
                    if (Farkli(f[a], eski[a], 0.0001m))
                        throw new Hata("Onaylanmış fiyatlamanın miktar, fiyat ve tarafları değiştirilemez; iptal edip yeniden fiyatlayın.");
                // A cancellation is refused once the linked receipt has been transferred.
                if (son == "iptal" && MakbuzAktarilmis(KaynakMakbuz(app, "emanet_fiyatlama", eski.Id)))
                    throw new Hata("Makbuzu e-Müstahsil'e aktarılmış fiyatlama iptal edilemez; önce makbuzun iptal sürecini tamamlayın.");
                // An approved record returns early, so its saved totals are never recalculated.
                return f;
            }
        }
        // On a new record, unless Ic(0) holds, any incoming receipt link is cleared.
        if (!Ic(0) && eski == null) f["makbuz_id"] = null;
        if (son == "iptal") return f; // iptalde toplamlar yeniden hesaplanmaz
        if (son == "onaylandi")
        {
            if (f.Metin("fiyat_kaynagi") == "pazarlik" && !Yetkili(app))
                throw new Hata("Pazarlık fiyatlı fiyatlamayı yalnızca yönetici onaylayabilir; taslak olarak kaydedin.");
            f["onaylayan"] = app.Kimlik.Kullanici?.Id;
        }
        // Totals are recalculated with defaults of today and the day's list, and any calculation
        // error stops the save.
        var h = FiyatlamaHesapla(app, f.Tam("cari_id"), f.Tam("urun_id"), f.Ondalik("istenen_kg"), f.MetinVeyaNull("tarih") ?? Tr.Bugun(), f.MetinVeyaNull("fiyat_kaynagi") ?? "gunun_listesi", f.Ondalik("pazarlik_fark_yuzde"));
        if (h.Hatalar.Count > 0) throw new Hata(string.Join(" ", h.Hatalar));
        f["toplam_kg"] = h.ToplamKg; f["toplam_tutar"] = h.ToplamTutar;
        f["fiyat_farki"] = h.FiyatFarki; f["bekleme_ucreti"] = h.BeklemeUcreti;
        return f;
    }
    #endregion

    #region Veri-anahtarlı kalem yazımı

    /// <summary>Kalem ekleme: oluşturma/güncelleme zamanı ve oluşturan kullanıcı damgalanarak satır
    /// doğrudan tabloya yazılır.</summary>
    public static long KalemEkle(Uygulama app, string tablo, Kayit veri)
    {
        // Creation and update times get the same timestamp; the creator is null when no user is
        // signed in.
        string simdi = Tr.Simdi();
        veri["olusturma"] = simdi;
        veri["guncelleme"] = simdi;
        veri["olusturan_id"] = app.Kimlik.Kullanici?.Id;
        return app.Db.Ekle(tablo, veri);
    }
    #endregion
}
