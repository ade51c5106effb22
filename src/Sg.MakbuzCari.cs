/*
 * Keeps the current-account ledger (`cari_hareket`) in step with consignment pricings and producer
 * receipts, and derives payment and advance state from it. `FiyatlamaSonra` recalculates pricing
 * lines. On approval it creates a receipt through `IcKaydet` or an invoice credit, plus commission
 * and storage-fee movements, all through `HareketYaz`. On cancellation it reverses them.
 * `HareketYaz` upserts or deletes one movement per link key, then calls `AvansKapat`, which marks
 * advances closed and finally calls `MakbuzOdemeYenile` to reset each receipt's payment state.
 * Every balance here is the sum of `alacak` minus the sum of `borc`. The before-save hooks
 * validate input and fill derived fields; part of their checks run only when `Ic(0)` is false.
 */
using CY.Veri;
using static CY.Veri.Cevir;
using static System.Text.RegularExpressions.Regex;

namespace SergiPro;

/// <summary>Emanet fiyatlama, müstahsil makbuzu ve cari hareket kayıt kancaları; avans kapama,
/// makbuz ödeme durumu ve avans limiti denetimi.</summary>
public static partial class Sg
{
    /// <summary>Fiyatlama kaydı sonrası — onaylanmamış fiyatlamanın kalemleri yeniden hesaplanır; onaylanınca
    /// makbuz ya da fatura alacağı, komisyon ve bekleme ücreti cari hareketleri yazılır; onaylıdan iptale
    /// geçişte makbuz iptal edilir, hareketler geri alınır ve emanet stoğu yenilenir.</summary>
    public static void FiyatlamaSonra(Uygulama app, Kayit f, Kayit? eski)
    {
        long fid = f.Id;
        string durum = f.Metin("durum");
        // True only on entering "onaylandi": a record created as approved, or one whose previous
        // state was different. Re-saving an already approved pricing therefore writes no movements
        // again.
        bool onayGecti = durum == "onaylandi" && (eski == null || eski.Metin("durum") != "onaylandi");
        decimal topKg = f.Ondalik("toplam_kg"), tutar = f.Ondalik("toplam_tutar"), bekleme = f.Ondalik("bekleme_ucreti");
        // Lines are recalculated only while the pricing is not cancelled and its previous version
        // was not approved, so an approved pricing keeps its lines and amounts unchanged.
        if (durum != "iptal" && (eski == null || eski.Metin("durum") != "onaylandi"))
        {
            // The old purchase-line ids are read before deletion so their consignment stock can be
            // refreshed after the new lines exist, including lines no longer priced.
            var eskiKalemler = app.Db.KolonTam("SELECT `alim_kalem_id` FROM `fiyatlama_kalem` WHERE `emanet_fiyatlama_id` = ?", fid);
            app.Db.Sorgu("DELETE FROM `fiyatlama_kalem` WHERE `emanet_fiyatlama_id` = ?", fid);
            // The price source falls back to "gunun_listesi" when the field is null.
            var h = FiyatlamaHesapla(app, f.Tam("cari_id"), f.Tam("urun_id"), f.Ondalik("istenen_kg"),
                f.Metin("tarih"), f.MetinVeyaNull("fiyat_kaynagi") ?? "gunun_listesi", f.Ondalik("pazarlik_fark_yuzde"));
            // Any calculation error aborts the save with all messages joined into one, before any
            // new line is inserted.
            if (h.Hatalar.Count > 0) throw new Hata(string.Join(" ", h.Hatalar));
            foreach (var satir in h.Kalemler)
                KalemEkle(app, "fiyatlama_kalem", new()
                {
                    ["emanet_fiyatlama_id"] = fid, ["alim_fisi_id"] = satir.AlimFisiId, ["alim_kalem_id"] = satir.AlimKalemId,
                    ["alim_tarihi"] = satir.AlimTarihi, ["sinif_kodu"] = satir.SinifKodu, ["fiyatlanan_kg"] = satir.FiyatlananKg,
                    ["bekleme_gun"] = satir.BeklemeGun, ["baz_fiyat"] = satir.BazFiyat, ["kalite_duzeltme_yuzde"] = satir.KaliteDuzeltme,
                    ["sabit_duzeltme_tl"] = satir.SabitDuzeltme, ["birim_fiyat"] = satir.BirimFiyat, ["tutar"] = satir.Tutar,
                    ["tahmini_tutar"] = satir.TahminiTutar, ["fiyat_farki"] = satir.FiyatFarki
                });
            // The header totals are overwritten so the stored pricing matches the freshly inserted
            // lines.
            app.Db.Guncelle("emanet_fiyatlama", new()
            {
                ["toplam_kg"] = h.ToplamKg, ["toplam_tutar"] = h.ToplamTutar, ["fiyat_farki"] = h.FiyatFarki,
                ["bekleme_ucreti"] = h.BeklemeUcreti
            }, fid);
            foreach (long fk in eskiKalemler) EmanetYenile(app, fk, fisiYenile: true);
            // The local totals are replaced so the movements written below use recalculated values
            // rather than those read from `f`.
            topKg = h.ToplamKg; tutar = h.ToplamTutar; bekleme = h.BeklemeUcreti;
        }
        // `Distinct` keeps a purchase line priced in several rows from being refreshed more than
        // once.
        var kalemIds = app.Db.KolonTam("SELECT `alim_kalem_id` FROM `fiyatlama_kalem` WHERE `emanet_fiyatlama_id` = ?", fid).Distinct().ToList();
        var cari = app.Bul("cari", f.Tam("cari_id"));
        string no = f.Metin("fiyatlama_no");
        if (onayGecti)
        {
            foreach (long kid in kalemIds) EmanetYenile(app, kid, fisiYenile: true);
            long? makbuzId = null;
            // A supplier that exists and is not invoiced gets a producer receipt. An invoiced
            // supplier, or a missing one, gets a `fatura_alacak` movement instead.
            if (cari != null && !FaturaliMi(cari))
            {
                // Receipt lines come from the stored pricing lines in id order. Each one carries
                // the pricing's product, class code, kg and unit price.
                var sat = app.Db.Satirlar("SELECT `sinif_kodu`, `fiyatlanan_kg`, `birim_fiyat` FROM `fiyatlama_kalem` WHERE `emanet_fiyatlama_id` = ? ORDER BY `id`", fid)
                    .Select(r => new Kayit
                    {
                        ["urun_id"] = f["urun_id"], ["sinif_kodu"] = r["sinif_kodu"],
                        ["kg"] = r["fiyatlanan_kg"], ["birim_fiyat"] = r["birim_fiyat"]
                    }).ToList();
                makbuzId = IcKaydet(app, "makbuz", new()
                {
                    ["tarih"] = f["tarih"], ["cari_id"] = f["cari_id"], ["kaynak_turu"] = "emanet_fiyatlama",
                    ["emanet_fiyatlama_id"] = fid, ["borsa_tescil"] = f.Tam("borsa_tescil"),
                    ["aciklama"] = "Emanet fiyatlama " + no
                }, null, sat);
            }
            else
            {
                // The bag of pricing id and type identifies this movement, so a later call with
                // the same bag updates or removes it instead of adding another.
                HareketYaz(app, new() { ["emanet_fiyatlama_id"] = fid, ["tur"] = "fatura_alacak" }, new()
                {
                    ["cari_id"] = f["cari_id"], ["tarih"] = f["tarih"], ["tutar"] = tutar,
                    ["aciklama"] = "Emanet fiyatlama (faturalı) " + no, ["kaynak_belge"] = no
                });
            }
            // Without a supplier record no commission is computed, and the amount stays 0.
            var (komisyonCariId, komisyonTutar) = cari == null ? (null, 0m) : Komisyon(app, cari, tutar, topKg);
            // Passing null when there is no commission account or amount deletes a previously
            // written commission movement.
            HareketYaz(app, new() { ["emanet_fiyatlama_id"] = fid, ["tur"] = "komisyon_alacak" }, komisyonCariId != null && komisyonTutar > 0 ? new()
            {
                ["cari_id"] = komisyonCariId, ["tarih"] = f["tarih"], ["tutar"] = komisyonTutar,
                ["aciklama"] = "Komisyon: " + no + " · " + (cari?.Metin("unvan") ?? ""), ["kaynak_belge"] = no
            } : null);
            // A zero storage fee likewise removes any earlier `depolama_ucreti` movement for this
            // pricing.
            HareketYaz(app, new() { ["emanet_fiyatlama_id"] = fid, ["tur"] = "depolama_ucreti" }, bekleme > 0 ? new()
            {
                ["cari_id"] = f["cari_id"], ["tarih"] = f["tarih"], ["tutar"] = bekleme,
                ["aciklama"] = "Emanet bekleme ücreti " + no, ["kaynak_belge"] = no
            } : null);
            // `makbuz_id` is null in the invoiced branch, which clears any receipt link on the
            // pricing.
            app.Db.Guncelle("emanet_fiyatlama", new() { ["makbuz_id"] = makbuzId, ["komisyon_tutar"] = komisyonTutar }, fid);
        }
        else if (durum == "iptal" && eski != null && eski.Metin("durum") == "onaylandi")
        {
            // Runs only on the transition from approved to cancelled. The receipt is saved as
            // "iptal" rather than deleted.
            var m = KaynakMakbuz(app, "emanet_fiyatlama", fid);
            if (m != null) IcKaydet(app, "makbuz", new() { ["durum"] = "iptal" }, m.Id);
            // Null data makes `HareketYaz` delete each of the three movement types if it exists.
            foreach (var t in new[] { "fatura_alacak", "komisyon_alacak", "depolama_ucreti" })
                HareketYaz(app, new() { ["emanet_fiyatlama_id"] = fid, ["tur"] = t }, null);
            foreach (long kid in kalemIds) EmanetYenile(app, kid, fisiYenile: true);
        }
    }

    /// <summary>Fiyatlama silinmeden önce — onaylanmışsa veya makbuzu aktarılmışsa reddet; fiyatlama kalemleri silinip emanet stoğu yenilenir.</summary>
    public static void FiyatlamaSilOnce(Kayit f, Uygulama app)
    {
        // An approved pricing must first be set to cancelled, so its receipt and movements are
        // reversed before deletion.
        if (f.Metin("durum") == "onaylandi") throw new Hata("Onaylanmış fiyatlama silinemez; durumunu \"İptal\" yapın (makbuz ve cari kayıtları geri alınır).");
        if (!Bos(f["makbuz_id"]) && MakbuzAktarilmis(app.Db.Satir("SELECT * FROM `makbuz` WHERE `id` = ?", f.Tam("makbuz_id"))))
            throw new Hata("Makbuzu e-Müstahsil'e aktarılmış fiyatlama silinemez.");
        // Ids are captured before the delete so the affected consignment stock can be refreshed
        // afterwards.
        var kalemIds = app.Db.KolonTam("SELECT `alim_kalem_id` FROM `fiyatlama_kalem` WHERE `emanet_fiyatlama_id` = ?", f.Id);
        app.Db.Sorgu("DELETE FROM `fiyatlama_kalem` WHERE `emanet_fiyatlama_id` = ?", f.Id);
        foreach (long kid in kalemIds) EmanetYenile(app, kid, fisiYenile: true);
    }

    /// <summary>
    /// Invoiced means type "tuccar", or a tax number with exactly 10 digits after non-digits are
    /// stripped. For example, "123 456 7890" counts as invoiced, while an 11-digit number does not.
    /// </summary>
    public static bool FaturaliMi(Kayit cari)
        => cari.Metin("tur") == "tuccar" || Replace(cari.Metin("tckn_vkn"), @"\D", "").Length == 10;

    /// <summary>
    /// A positive result means more credit than debit for the account; a negative one is what the
    /// account owes, such as open advances.
    /// </summary>
    public static decimal Bakiye(Uygulama app, long cariId)
        => Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`alacak`), 0) - COALESCE(SUM(`borc`), 0) FROM `cari_hareket` WHERE `cari_id` = ?", cariId), 2);

    public static decimal EmanetKg(Uygulama app, long cariId, long? urunId = null)
    {
        // Sums the remaining consignment kg of completed purchase slips only. A null or
        // non-positive `urunId` makes `urunId > 0` false, so all products are summed.
        const string s = "SELECT COALESCE(SUM(k.`emanet_kalan_kg`), 0) FROM `alim_kalem` k JOIN `alim_fisi` f ON f.`id` = k.`alim_fisi_id` WHERE f.`durum` = 'tamamlandi' AND f.`cari_id` = ?";
        return urunId > 0
            ? Yuvarla(app.Db.DegerOndalik(s + " AND f.`urun_id` = ?", cariId, urunId), 1)
            : Yuvarla(app.Db.DegerOndalik(s, cariId), 1);
    }

    /// <summary>Belirli bir cari ya da tüm sistemdeki emanet stoğunun TL tahmini değeri.</summary>
    public static decimal EmanetDeger(Uygulama app, long? cariId = null)
    {
        decimal toplam = 0;
        // Product lookups are cached so each product is read once, however many consignment rows
        // share it.
        var urunCache = new Dictionary<long, Kayit?>();
        foreach (var k in EmanetSatirlari(app, cariId))
        {
            long urun = k.Tam("urun_id");
            if (!urunCache.TryGetValue(urun, out var u)) urunCache[urun] = u = app.Bul("urun", urun);
            // A missing product or a null unit price makes that row add zero to the total.
            decimal? birim = u == null ? null : EmanetGuncelBirim(app, k, u);
            toplam += k.Ondalik("emanet_kalan_kg") * (birim ?? 0);
        }
        return Yuvarla(toplam, 2);
    }

    /// <summary>Bakiyenin eksi olan kısmı = açık avans / mahsup edilmemiş girdi borcu toplamı.</summary>
    public static decimal AcikAvans(Uygulama app, long cariId)
        => Yuvarla(Math.Min(app.Db.DegerOndalik("SELECT COALESCE(SUM(`borc`), 0) FROM `cari_hareket` WHERE `cari_id` = ? AND `tur` IN ('avans', 'girdi_borcu')", cariId), Math.Max(0, -Bakiye(app, cariId))), 2);

    /// <summary>
    /// Marks advances and input debts closed, earliest due date first, leaving open the latest ones
    /// that the current debt still covers. A null or zero account id is ignored.
    /// </summary>
    public static void AvansKapat(Uygulama app, long? cariId)
    {
        if (cariId == null || cariId == 0) return;
        var avanslar = app.Db.Satirlar("SELECT `id`, `borc`, `kapandi` FROM `cari_hareket` WHERE `cari_id` = ? AND `tur` IN ('avans', 'girdi_borcu') ORDER BY COALESCE(`vade_tarihi`, `tarih`) ASC, `id` ASC", cariId);
        if (avanslar.Count > 0)
        {
            decimal avansToplam = avanslar.Sum(a => a.Ondalik("borc"));
            // `acik` is the part of the advance total already settled. For example, advances of
            // 100, 200 and 300 with a balance of -250 give 600 - 250 = 350. Running sums 100 and
            // 300 close; 600 stays open.
            decimal acik = avansToplam - Math.Min(avansToplam, Math.Max(0, -Bakiye(app, cariId.Value)));
            decimal kum = 0;
            foreach (var a in avanslar)
            {
                kum += a.Ondalik("borc");
                // The 0.005 margin keeps rounding residue from leaving a fully settled advance
                // open.
                long k = kum <= acik + 0.005m ? 1L : 0L;
                // Rows are written only when their flag actually changes.
                if (a.Tam("kapandi") != k) app.Db.Guncelle("cari_hareket", new() { ["kapandi"] = k }, a.Id);
            }
        }
        // Receipt payment states are refreshed even when the account has no advances.
        MakbuzOdemeYenile(app, cariId.Value);
    }

    /// <summary>
    /// Attributes the amount still owed to the account (a positive balance) to the newest
    /// non-cancelled receipts. Older receipts are marked paid.
    /// </summary>
    public static void MakbuzOdemeYenile(Uygulama app, long cariId)
    {
        decimal acik = Math.Max(0, Bakiye(app, cariId));
        decimal kum = 0;
        foreach (var m in app.Db.Satirlar("SELECT `id`, `net_tutar`, `odeme_durumu` FROM `makbuz` WHERE `cari_id` = ? AND `durum` <> 'iptal' ORDER BY `tarih` DESC, `id` DESC", cariId))
        {
            // The state is chosen from the running sum before this receipt. For example, with a
            // balance of 150 and newest receipts of 100, 80 and 50, the sums 0 and 100 are below
            // 150, so those two wait; 180 is not, so the third is paid.
            string od = kum < acik - 0.005m ? "bekliyor" : "odendi";
            kum += m.Ondalik("net_tutar");
            if (m.Metin("odeme_durumu") != od) app.Db.Guncelle("makbuz", new() { ["odeme_durumu"] = od }, m.Id);
        }
    }

    /// <summary>Cari hareket türünden borç/alacak ayrımı Hareketler'deki çiftlerle sürer.</summary>
    public static (decimal Borc, decimal Alacak) BorcAlacak(string tur, decimal tutar)
        => (Hareketler.TryGetValue(tur, out var d) ? d.Yon : "borc") == "borc" ? (Yuvarla(tutar, 2), 0) : (0, Yuvarla(tutar, 2));

    /// <summary>
    /// The columns of `bag` form the lookup key, and the lowest-id match is the movement being
    /// maintained. Null data or an amount of at most 0.004 deletes it; otherwise it is updated or
    /// inserted.
    /// </summary>
    public static void HareketYaz(Uygulama app, Kayit bag, Kayit? veri)
    {
        var kosul = new List<string>();
        var prm = new List<object?>();
        // Column names go through `Q`, and values are bound as parameters rather than placed in
        // the SQL text.
        foreach (var (anahtar, deger) in bag) { kosul.Add(app.Db.Q(anahtar) + " = ?"); prm.Add(deger); }
        var mevcut = app.Db.Satir($"SELECT * FROM `cari_hareket` WHERE {string.Join(" AND ", kosul)} ORDER BY `id` LIMIT 1", prm.ToArray());
        // The old account is remembered so that, if the movement moves to another account, both
        // accounts get their advances recalculated.
        long? cariId = mevcut?.Tam("cari_id");
        if (veri == null || veri.Ondalik("tutar") <= 0.004m)
        {
            if (mevcut != null)
            {
                app.Db.SilId("cari_hareket", mevcut.Id);
                AvansKapat(app, cariId);
            }
            return;
        }
        // The type comes from the key first, then from the data, and finally falls back to
        // "devir_alacak".
        string tur = bag.MetinVeyaNull("tur") ?? veri.MetinVeyaNull("tur") ?? "devir_alacak";
        var (borc, alacak) = BorcAlacak(tur, veri.Ondalik("tutar"));
        // On update, a null description or source document keeps the existing value.
        if (mevcut != null)
            app.Db.Guncelle("cari_hareket", new()
            {
                ["cari_id"] = veri.Tam("cari_id"), ["tarih"] = veri["tarih"], ["tutar"] = Yuvarla(veri.Ondalik("tutar"), 2),
                ["borc"] = borc, ["alacak"] = alacak, ["aciklama"] = veri["aciklama"] ?? mevcut["aciklama"],
                ["kaynak_belge"] = veri["kaynak_belge"] ?? mevcut["kaynak_belge"], ["guncelleme"] = Tr.Simdi()
            }, mevcut.Id);
        else
        {
            // On insert the key columns and the data are merged, with the data overriding. The
            // type is fixed, and the payment method is set to "mahsup".
            var kayit = bag.Kopya();
            foreach (var (anahtar, deger) in veri) kayit[anahtar] = deger;
            kayit["tur"] = tur;
            kayit["odeme_sekli"] = "mahsup";
            IcKaydet(app, "cari_hareket", kayit);
        }
        AvansKapat(app, veri.Tam("cari_id"));
        if (cariId != null && cariId != veri.Tam("cari_id")) AvansKapat(app, cariId);
    }

    /// <summary>
    /// For example, with gross 10000, a stock-exchange registration, both deductions enabled and
    /// the fallback settings used here: stopaj 1% = 100, SGK 1% = 100 and 2 per mille = 20, so the
    /// net is 9780. With a balance of -3000, the offset is 3000 and the amount payable is 6780.
    /// </summary>
    public static MakbuzHesabi MakbuzHesap(Uygulama app, Kayit cari, decimal brut, bool borsa, decimal diger = 0m, decimal? bakiye = null)
    {
        decimal stopajOrani = cari.Bool("stopaj_uygula") ? AyarOndalik(app, borsa ? "stopaj_borsa" : "stopaj_genel", borsa ? 1m : 2m) : 0;
        decimal sgkOrani = cari.Bool("sgk_kesinti_uygula") ? AyarOndalik(app, "sgk_orani", 1) : 0;
        decimal binde = borsa && AyarBool(app, "borsa_ureticiden", true) ? AyarOndalik(app, "borsa_binde", 2) : 0;
        decimal stopaj = Yuvarla(brut * stopajOrani / 100, 2);
        decimal sgk = Yuvarla(brut * sgkOrani / 100, 2);
        decimal borsaKesinti = Yuvarla(brut * binde / 1000, 2);
        decimal net = Yuvarla(brut - stopaj - sgk - borsaKesinti - diger, 2);
        decimal acikAvans = bakiye ?? Bakiye(app, cari.Id);
        // The offset applies only to a negative balance and never exceeds the net amount.
        decimal mahsup = acikAvans < 0 ? Yuvarla(Math.Min(net, -acikAvans), 2) : 0;
        return new(stopajOrani, stopaj, sgkOrani, sgk, binde, borsaKesinti, Yuvarla(diger, 2), net, acikAvans, Math.Max(0, mahsup), Yuvarla(net - Math.Max(0, mahsup), 2));
    }

    public static Kayit? MakbuzOnce(Kayit m, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // The source and lock rules below apply only when `Ic(0)` is false.
        if (!Ic(0))
        {
            if (eski == null)
            {
                // A receipt created this way is always marked manual and has no purchase or
                // pricing link.
                m["kaynak_turu"] = "elle"; m["alim_fisi_id"] = null; m["emanet_fiyatlama_id"] = null;
            }
            else if ((eski.MetinVeyaNull("kaynak_turu") ?? "elle") != "elle")
            {
                // Otomatik makbuzun kalem sayısı ya da toplamı değişirse reddedilir; kilitli alanlar eski kayıttan korunur.
                if (kalemler != null)
                {
                    var eskiKalemler = app.Kalemler("makbuz", eski.Id);
                    // Line count, or a total differing by more than 0.004, counts as a change to
                    // the lines of an automatic receipt.
                    if (eskiKalemler.Count != kalemler.Count || Math.Abs(eskiKalemler.Sum(x => x.Ondalik("tutar")) - kalemler.Sum(x => x.Ondalik("tutar"))) > 0.004m)
                        throw new Hata("Alım fişinden ya da emanet fiyatlamasından oluşan makbuzun kalemleri değiştirilemez; kaynak belgeyi düzeltin.");
                }
                foreach (string k in MakbuzKilitli) m[k] = eski[k];
            }
        }
        string durum = m.MetinVeyaNull("durum") ?? "veri_hazir";
        // Cancellation is final; any other status after "iptal" is rejected.
        if (eski != null && eski.Metin("durum") == "iptal" && durum != "iptal")
            throw new Hata("İptal edilmiş makbuz yeniden açılamaz.");
        bool aktarilmis = eski != null && MakbuzAktarilmis(eski);
        // After transfer only the gross amount is guarded, within 0.004, unless the receipt is
        // being cancelled.
        if (aktarilmis && durum != "iptal" && Math.Abs(m.Ondalik("brut_tutar") - eski!.Ondalik("brut_tutar")) > 0.004m)
            throw new Hata("e-Müstahsil'e aktarılmış makbuzun tutarı değiştirilemez; makbuzu iptal edip yeniden oluşturun.");
        var cari = Bos(m["cari_id"]) ? null : app.Bul("cari", m.Tam("cari_id"));
        if (cari != null && durum != "iptal")
        {
            if (FaturaliMi(cari))
                throw new Hata(cari.Metin("unvan") + " tüccar / VKN'li cari: bu alım müstahsil makbuzuyla değil, satıcının faturasıyla belgelenir (stopaj uygulanmaz).");
            // Only digits are checked as a TCKN, so separators in the stored value do not fail
            // validation.
            if (!Tr.TcknGecerli(Replace(cari.Metin("tckn_vkn"), @"\D", ""), false))
                throw new Hata(cari.Metin("unvan") + " için geçerli TCKN girilmeden müstahsil makbuzu verisi oluşturulamaz; cari kartına TCKN girin ya da alımı emanet olarak kaydedin.");
        }
        if (cari != null && !aktarilmis)
        {
            decimal bakiye = Bakiye(app, cari.Id);
            // The receipt's own movements are taken out of the balance so it does not offset
            // against itself. For example, a balance of 500 that includes an own credit of 800
            // becomes -300.
            if (eski != null) bakiye -= app.Db.DegerOndalik("SELECT COALESCE(SUM(`alacak`) - SUM(`borc`), 0) FROM `cari_hareket` WHERE `makbuz_id` = ?", eski.Id);
            var hesap = MakbuzHesap(app, cari, m.Ondalik("brut_tutar"), m.Bool("borsa_tescil"), m.Ondalik("diger_kesinti"), bakiye);
            m["stopaj_orani"] = hesap.StopajOrani;
            m["sgk_orani"] = hesap.SgkOrani;
            m["borsa_binde"] = hesap.BorsaBinde;
            // An existing receipt keeps its earlier offset, which is only lowered if the new net
            // is smaller.
            m["mahsup_tutar"] = eski != null ? Math.Min(eski.Ondalik("mahsup_tutar"), hesap.NetTutar) : hesap.MahsupTutar;
        }
        // Deadlines default to the date plus the configured days, with 7 as the fallback, and only
        // when the field is empty and a date exists.
        if (NullVeyaBos(m["aktarim_son_tarih"]) && !NullVeyaBos(m["tarih"])) m["aktarim_son_tarih"] = Tr.TarihEkle(m.Metin("tarih"), (int)AyarTam(app, "emustahsil_gun", 7), "day");
        if (NullVeyaBos(m["odeme_vadesi"]) && !NullVeyaBos(m["tarih"])) m["odeme_vadesi"] = Tr.TarihEkle(m.Metin("tarih"), (int)AyarTam(app, "odeme_vade_gun", 7), "day");
        if ((durum == "aktarildi" || durum == "gib_onayli") && NullVeyaBos(m["aktarim_tarihi"])) m["aktarim_tarihi"] = Tr.Bugun();
        if (durum == "gib_onayli" && Metin(m["emustahsil_no"]).Length == 0) throw new Hata("GİB onaylı duruma almak için e-Müstahsil makbuz numarasını girin.");
        return m;
    }

    public static void MakbuzSonra(Uygulama app, Kayit m)
    {
        // Credits the net amount; a cancelled receipt has its movement deleted instead.
        HareketYaz(app, new() { ["makbuz_id"] = m.Id, ["tur"] = "makbuz_alacak" }, m.Metin("durum") == "iptal" ? null : new()
        {
            ["cari_id"] = m["cari_id"], ["tarih"] = m["tarih"], ["tutar"] = m.Ondalik("net_tutar"),
            ["aciklama"] = "Müstahsil makbuzu " + m.Metin("makbuz_no") + " (net)", ["kaynak_belge"] = m.Metin("makbuz_no")
        });
        MakbuzOdemeYenile(app, m.Tam("cari_id"));
    }

    public static void MakbuzSilOnce(Kayit m, Uygulama app)
    {
        if (MakbuzAktarilmis(m)) throw new Hata("e-Müstahsil'e aktarılmış makbuz silinemez; iptal durumuna alın.");
        if ((m.MetinVeyaNull("kaynak_turu") ?? "elle") != "elle" && m.Metin("durum") != "iptal")
            throw new Hata("Alım fişinden ya da emanet fiyatlamasından oluşan makbuz silinemez; kaynak belgeyi iptal edin.");
        // The receipt's movements are deleted and any purchase slip or pricing links to it are
        // cleared, then the account's advances are recalculated.
        app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `makbuz_id` = ?", m.Id);
        app.Db.Sorgu("UPDATE `alim_fisi` SET `makbuz_id` = NULL WHERE `makbuz_id` = ?", m.Id);
        app.Db.Sorgu("UPDATE `emanet_fiyatlama` SET `makbuz_id` = NULL WHERE `makbuz_id` = ?", m.Id);
        AvansKapat(app, m.Tam("cari_id"));
    }

    public static Kayit? CariHareketOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        if (!Ic(0))
        {
            if (eski == null)
            {
                // A manually entered new movement cannot carry document links or a source
                // document, and it starts open.
                foreach (string b in HareketBaglari) h[b] = null;
                h["kaynak_belge"] = null; h["kapandi"] = 0L;
            }
            else
            {
                // Kaynak belgeye bağlı hareketin temel alanları değiştirilemez; bağlar eski kayıttan korunur.
                if (HareketBaglari.Any(b => !Bos(eski[b])))
                    foreach (string s in new[] { "cari_id", "tur", "tutar", "tarih" }) if (Farkli(h[s], eski[s], 0.004m)) throw new Hata("Otomatik oluşan cari hareketin carisi, türü, tarihi ve tutarı değiştirilemez; kaynak belgeyi düzeltin.");
                // On edit the links and source document always come from the stored row, whatever
                // the input holds.
                foreach (string b in HareketBaglari) h[b] = eski[b];
                h["kaynak_belge"] = eski["kaynak_belge"];
            }
        }
        // A missing type is treated as "avans" for both the debit/credit split and the limit
        // check.
        string tur = h.MetinVeyaNull("tur") ?? "avans";
        var (borc, alacak) = BorcAlacak(tur, h.Ondalik("tutar"));
        h["borc"] = borc; h["alacak"] = alacak;
        // Avans limiti — işlem sonrası açık avans limiti aşıyorsa kaydı yalnız yetkili girebilir.
        if (!Ic(0) && tur is "avans" or "girdi_borcu" or "odeme" && !Bos(h["cari_id"]))
        {
            var cari = app.Bul("cari", h.Tam("cari_id"));
            // The old version of this movement is removed from the balance when the account is
            // unchanged, so an edit is not counted twice.
            decimal bakiye = Bakiye(app, h.Tam("cari_id")) - (eski != null && eski.Tam("cari_id") == h.Tam("cari_id") ? eski.Ondalik("alacak") - eski.Ondalik("borc") : 0);
            // For a payment, only the part above a positive balance counts as new advance. For
            // example, a balance of 400 and a payment of 1000 give 600, and the later open advance
            // is also 600.
            decimal acikSonra = tur == "odeme" ? Math.Max(0, h.Ondalik("tutar") - Math.Max(0, bakiye)) : h.Ondalik("tutar");
            decimal sonra = Math.Max(0, -(bakiye - h.Ondalik("tutar")));
            // A missing account or limit gives a limit of 0.
            decimal limit = cari?.Ondalik("avans_limiti") ?? 0;
            if (acikSonra > 0.004m && sonra > limit + 0.004m)
            {
                if (!Yetkili(app)) throw new Hata("Avans limiti aşılıyor: işlem sonrası açık avans " + Tr.ParaBicim(sonra, "₺") + ", limit " + Tr.ParaBicim(limit, "₺") + (tur == "odeme" ? " (bakiyeyi aşan ödeme avans sayılır)" : "") + ". Bu kaydı yönetici girmelidir.");
                // When an authorised user exceeds the limit, their user id is stored as the
                // approver.
                h["onaylayan"] = app.Kimlik.Kullanici?.Id;
            }
        }
        return h;
    }
}
