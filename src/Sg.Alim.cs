/*
 * Validates and fills in a purchase record (`alim_fisi`) before it is written, then rebuilds the
 * rows that depend on it: lots (`parti`), a receipt (`makbuz`), account movements (`cari_hareket`)
 * and quality measurements (`ekspertiz_olcum`). AlimOnce checks the record against its earlier
 * version (`eski`) and copies the results of AlimDegerle onto it. AlimSonra needs the record's Id
 * and its stored items, and runs AlimDegerle again to build the dependent rows. AlimSilOnce blocks
 * deletion or removes those rows. The helpers score a measurement against a quality criterion,
 * turn measurement JSON into numbers and percentages, and look up analysis limits by market.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CY.Arayuz;
using CY.Veri;

namespace SergiPro;

public static partial class Sg
{
    #region Fiş

    /// <summary>
    /// `eski` is null for a new record. `kalemler` may be null, in which case the stored items are
    /// used. The method changes `fis` in place, returns it, and throws Hata to refuse the save.
    /// </summary>
    public static Kayit AlimOnce(Kayit fis, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        // Only an existing record is checked. A cancelled record may stay cancelled but may not
        // move to any other status. The priced-kg and transferred-receipt checks apply only when
        // AlimKritikDegisti reports a change.
        if (eski is not null)
        {
            // İptal fişi yeniden açılamaz (yeni fiş kesilir).
            if (eski.Metin("durum") == "iptal" && fis.Metin("durum") != "iptal")
                throw new Hata("İptal edilmiş fiş yeniden açılamaz; yeni fiş kesin.");
            // Fiyatlanmış emanet (satılmışı) ve makbuzu aktarılmış fiş kritik bilgisi korunur.
            if (AlimKritikDegisti(fis, eski, kalemler, app))
            {
                // The 0.0001 threshold means a priced total that is only rounding noise does not
                // lock the record.
                if (app.Db.DegerOndalik("SELECT COALESCE(SUM(`fiyatlanan_kg`), 0) FROM `alim_kalem` WHERE `alim_fisi_id` = ?", [eski.Id]) > 0.0001m)
                    throw new Hata("Bu fişin emanetinden fiyatlama yapılmış; tartım, ürün, durum ve kalem bilgileri değiştirilemez. Önce fiyatlamaları iptal edin.");
                if (MakbuzAktarilmis(KaynakMakbuz(app, "alim_fisi", eski.Id)))
                    throw new Hata("Makbuzu e-Müstahsil'e aktarılmış fiş değiştirilemez ya da iptal edilemez; önce makbuzun iptal sürecini tamamlayıp makbuzu iptal durumuna alın.");
            }
        }
        // For a new record the caller's `makbuz_id` is dropped unless Ic(0) holds. AlimSonra sets
        // the link after the receipt is built.
        if (!Ic(0) && eski is null)
            fis["makbuz_id"] = null;

        // Weights are rounded before the checks below, so those checks compare the rounded values.
        foreach (string alan in new[] { "dolu_tarti_kg", "bos_tarti_kg" })
            if (fis.ContainsKey(alan))
                fis[alan] = TartiYuvarla(app, fis[alan]);

        // A missing status counts as "tartimda". That status skips the weight checks.
        string durum = fis.MetinVeyaNull("durum") ?? "tartimda";
        if (durum == "tamamlandi" || durum == "onay_bekliyor")
        {
            // With 12500 full and 2500 empty the check passes. An empty weight of 0, or a full
            // weight equal to the empty one, refuses the save.
            decimal dolu = fis.Ondalik("dolu_tarti_kg"), bos = fis.Ondalik("bos_tarti_kg");
            if (bos <= 0) throw new Hata("Boş tartım yapılmadan fiş tamamlanamaz.");
            if (dolu <= bos) throw new Hata("Dolu tartım boş tartımdan büyük olmalı.");
        }
        var cari = Cevir.Bos(fis["cari_id"]) ? null : app.Bul("cari", fis.Tam("cari_id"));
        if (cari is not null)
        {
            // With village "A" and district "B" the result is "A / B". With only the district it
            // is "B". If both are blank, `koy` becomes null.
            string koy = cari.Metin("koy_mahalle").Trim(), ilce = cari.Metin("ilce").Trim();
            string birlesen = (koy + (koy.Length > 0 && ilce.Length > 0 ? " / " : string.Empty) + ilce).Trim();
            fis["koy"] = birlesen.Length > 0 ? birlesen : null;
        }
        // Passed-in items take priority. Otherwise a new record uses an empty list and an existing
        // one reloads its stored items.
        var mevcutKalemler = kalemler ?? (eski is null ? new List<Kayit>() : app.Kalemler("alim_fisi", eski.Id));
        AlimDegeri dg = AlimDegerle(app, fis, mevcutKalemler);
        // Every field that AlimDegerle returns overwrites the value of the same name on the
        // record.
        foreach (var (ad, deger) in dg.Fis)
            fis[ad] = deger;
        fis["ekspertiz_dokum"] = dg.Dokum.Count > 0 ? string.Join("\n", dg.Dokum) : null;
        // Only a completed record is blocked by calculation errors or a zero payable weight. For
        // other statuses the derived values are still stored.
        if (durum == "tamamlandi")
        {
            if (dg.Hatalar.Count > 0)
                throw new Hata(string.Join(" ", dg.Hatalar));
            if (fis.Ondalik("odenecek_kg") <= 0)
                throw new Hata("Ödenecek kg sıfır çıktı; tartım, dara ve ekspertiz değerlerini kontrol edin.");
            // When a rejection is suggested for a non-emanet purchase, an authorised user's id is
            // recorded as the approver. For anyone else the record is saved as "onay_bekliyor"
            // instead of completed.
            if (fis.Tam("red_onerisi") == 1 && fis.Metin("alim_turu") != "emanet")
            {
                if (Yetkili(app))
                    fis["red_onay"] = app.Kimlik.Kullanici?.Id;
                else
                    fis["durum"] = "onay_bekliyor";
            }
        }
        // The deadline is filled only when it is empty. It is the date part of `tarih_saat` plus
        // the `emanet_son_gun` setting, with 120 given as the fallback argument.
        if (fis.Metin("alim_turu") is "emanet" or "karma" && Cevir.NullVeyaBos(fis["fiyatlama_son_tarih"]) && !Cevir.NullVeyaBos(fis["tarih_saat"]))
            fis["fiyatlama_son_tarih"] = Tr.TarihEkle(Ilk10(fis.Metin("tarih_saat")), (int)AyarTam(app, "emanet_son_gun", 120), "day");
        // Same rule for the exchange registration deadline, using `borsa_tescil_gun` with 15 as
        // the fallback argument.
        if (fis.Tam("borsa_tescil") == 1 && Cevir.NullVeyaBos(fis["borsa_tescil_son"]) && !Cevir.NullVeyaBos(fis["tarih_saat"]))
            fis["borsa_tescil_son"] = Tr.TarihEkle(Ilk10(fis.Metin("tarih_saat")), (int)AyarTam(app, "borsa_tescil_gun", 15), "day");
        // Only a new record takes the current user as `eksper`. Edits keep whatever value is
        // stored.
        if (Cevir.Bos(fis["eksper"]) && eski is null)
            fis["eksper"] = app.Kimlik.Kullanici?.Id;
        return fis;
    }

    /// <summary>Stok, makbuz, cari hareket, emanet ve ekspertiz ölçüm yazımı.</summary>
    public static void AlimSonra(Uygulama app, Kayit fis, Kayit eski)
    {
        // The calculation runs again on the items as stored, so lots and the receipt match what is
        // in the database rather than the pre-save input.
        long fisId = fis.Id;
        var kalemler = app.Kalemler("alim_fisi", fisId);
        AlimDegeri dg = AlimDegerle(app, fis, kalemler);
        bool tamam = fis.Metin("durum") == "tamamlandi";

        var partiIdleri = new List<long>();
        // Stored items and `dg.Kalemler` are paired by index. An item beyond the end of the
        // computed list is not updated, and any lot it has is removed.
        for (int i = 0; i < kalemler.Count; i++)
        {
            var kalem = kalemler[i];
            long kalemId = kalem.Id;
            var hesapKalemi = i < dg.Kalemler.Count ? dg.Kalemler[i] : null;
            if (hesapKalemi is not null)
                app.Db.Guncelle("alim_kalem", hesapKalemi, kalemId);
            var parti = Cevir.Bos(kalem["parti_id"]) ? null : app.Db.Satir("SELECT * FROM `parti` WHERE `id` = ?", [kalem.Tam("parti_id")]);
            // A `parti_id` pointing at another purchase's lot is cleared, never reused. This stops
            // the loop from changing someone else's lot.
            if (parti is not null && parti.Tam("alim_fisi_id") != fisId)
            {
                parti = null;                               // bayat parti_id
                app.Db.Guncelle("alim_kalem", new Kayit { ["parti_id"] = null }, kalemId);
            }
            // A lot is written only for a completed record and an item with positive payable kg.
            // Otherwise the else branch drops the item's lot.
            if (tamam && hesapKalemi is not null && hesapKalemi.Ondalik("odenecek_kg") > 0)
            {
                // The package count is split by the item's share. With 40 packages and a 25% share
                // the lot gets 10; with a 33% share, 13.2 rounds to 13.
                long ambalajAdedi = (long)Yuvarla(fis.Tam("ambalaj_adedi") * hesapKalemi.Ondalik("pay_yuzde") / 100m, 0);
                var partiKaydi = new Kayit
                {
                    ["tur"] = "ham", ["kaynak"] = "alim", ["alim_fisi_id"] = fisId,
                    ["urun_id"] = fis["urun_id"], ["sinif_kodu"] = hesapKalemi["sinif_kodu"], ["cari_id"] = fis["cari_id"],
                    ["depo_id"] = hesapKalemi["depo_id"], ["giris_tarihi"] = Ilk10(fis.Metin("tarih_saat")),
                    ["giris_kg"] = hesapKalemi["odenecek_kg"], ["ambalaj_adedi"] = ambalajAdedi,
                    ["nem"] = fis["nem"], ["ic_piyasa"] = fis.Tam("ihracata_uygun_on") == 1 ? 0L : 1L,
                };
                // The existing lot id is passed when there is one. The returned id is written back
                // to the item only when the item had no lot.
                long pId = IcKaydet(app, "parti", partiKaydi, parti?.Id);
                if (parti is null)
                    app.Db.Guncelle("alim_kalem", new Kayit { ["parti_id"] = pId }, kalemId);
                // Ids collected here are the lots to keep. The sweep after the loop removes every
                // other lot of this purchase.
                partiIdleri.Add(pId);
            }
            else if (parti is not null)
            {
                PartiKaldir(app, parti);
                app.Db.Guncelle("alim_kalem", new Kayit { ["parti_id"] = null }, kalemId);
            }
            // Runs for every item, whatever happened to its lot, before the remaining weight is
            // totalled further down.
            EmanetYenile(app, kalemId);
        }
        // Catches lots left behind, for example by items that were removed or by an item that no
        // longer has a computed row.
        foreach (var fisPartisi in app.Db.Satirlar("SELECT * FROM `parti` WHERE `alim_fisi_id` = ?", [fisId]))
            if (!partiIdleri.Contains(fisPartisi.Id))
                PartiKaldir(app, fisPartisi);

        EkspertizOlcumYaz(app, fis, dg);
        var cari = app.Bul("cari", fis.Tam("cari_id"));
        decimal br = dg.Fis.Ondalik("brut_tutar");
        // `faturali` chooses the path. A receipt is built only for non-invoiced accounts, and the
        // `fatura_alacak` movement only for invoiced ones.
        bool faturali = cari is not null && FaturaliMi(cari);
        var mevcutMakbuz = KaynakMakbuz(app, "alim_fisi", fisId);

        long? makbuzId = null;
        if (tamam && br > 0 && cari is not null && !faturali)
        {
            var mkKalemler = new List<Kayit>();
            for (int i = 0; i < dg.Kalemler.Count; i++)
            {
                var hesapKalemi = dg.Kalemler[i];
                bool emanet = hesapKalemi.Tam("emanet") == 1;
                // Emanet items and items with no payable kg produce no receipt line.
                if (emanet || hesapKalemi.Ondalik("odenecek_kg") <= 0)
                    continue;
                mkKalemler.Add(new Kayit
                {
                    ["urun_id"] = fis["urun_id"],
                    ["sinif_kodu"] = hesapKalemi["sinif_kodu"],
                    ["kg"] = hesapKalemi["odenecek_kg"],
                    ["birim_fiyat"] = hesapKalemi["birim_fiyat"],
                });
            }
            var makbuzKaydi = new Kayit
            {
                ["tarih"] = Ilk10(fis.Metin("tarih_saat")), ["cari_id"] = fis["cari_id"],
                ["kaynak_turu"] = "alim_fisi", ["alim_fisi_id"] = fisId,
                ["borsa_tescil"] = fis.Tam("borsa_tescil"), ["borsa_tescil_no"] = fis["borsa_tescil_no"],
                ["diger_kesinti"] = dg.UreticiMasraf,
                ["aciklama"] = "Alım fişi " + fis.Metin("fis_no"),
            };
            // Keeps a "veri_hazir" status on an existing receipt instead of letting it fall back
            // to the default.
            if (mevcutMakbuz is not null && mevcutMakbuz.Metin("durum") == "veri_hazir")
                makbuzKaydi["durum"] = "veri_hazir";
            // The line list is passed only when MakbuzKalemleriDegisti reports a difference;
            // otherwise null goes through. A new receipt always counts as changed.
            makbuzId = IcKaydet(app, "makbuz", makbuzKaydi, mevcutMakbuz?.Id, MakbuzKalemleriDegisti(app, mevcutMakbuz, mkKalemler) ? mkKalemler : null);
        }
        else if (mevcutMakbuz is not null)
        {
            // An existing receipt is marked "iptal" rather than deleted. `makbuzId` stays null, so
            // the purchase's link is cleared at the final update.
            IcKaydet(app, "makbuz", new Kayit { ["durum"] = "iptal" }, mevcutMakbuz.Id, null);
        }

        string tarih = Ilk10(fis.Metin("tarih_saat"));
        // The first argument identifies the movement by purchase and type. The second is null
        // whenever the conditions fail, so this call is made on every save.
        HareketYaz(app, new Kayit { ["alim_fisi_id"] = fisId, ["tur"] = "fatura_alacak" },
            tamam && br > 0 && faturali ? new Kayit
            {
                ["cari_id"] = fis["cari_id"],
                ["tarih"] = tarih,
                ["tutar"] = Yuvarla(br - dg.UreticiMasraf, 2),
                ["aciklama"] = "Faturalı alım " + fis.Metin("fis_no") + " (stopaj uygulanmaz)",
                ["kaynak_belge"] = fis.Metin("fis_no"),
            } : null);
        // A commission movement also needs a commission agent id from the calculation.
        decimal kom = dg.Fis.Ondalik("komisyon_tutar");
        HareketYaz(app, new Kayit { ["alim_fisi_id"] = fisId, ["tur"] = "komisyon_alacak" },
            tamam && kom > 0 && !Cevir.Bos(dg.Fis["komisyoncu_id"]) ? new Kayit
            {
                ["cari_id"] = dg.Fis["komisyoncu_id"],
                ["tarih"] = tarih, ["tutar"] = kom,
                ["aciklama"] = "Komisyon: " + fis.Metin("fis_no") + " · " + (cari?.Metin("unvan") ?? string.Empty),
                ["kaynak_belge"] = fis.Metin("fis_no"),
            } : null);
        // Summed after EmanetYenile has run for each item, so it reflects the refreshed remaining
        // weights.
        decimal emKg = app.Db.DegerOndalik("SELECT COALESCE(SUM(`emanet_kalan_kg`), 0) FROM `alim_kalem` WHERE `alim_fisi_id` = ?", [fisId]);
        app.Db.Guncelle("alim_fisi", new Kayit
        {
            ["makbuz_id"] = makbuzId, ["emanet_kalan_kg"] = emKg,
            ["brut_tutar"] = br, ["emanet_kg"] = dg.Fis["emanet_kg"] ?? 0m,
            ["komisyon_tutar"] = kom, ["komisyoncu_id"] = dg.Fis["komisyoncu_id"],
        }, fisId);
    }

    /// <summary>Makbuz kalemleri değişti mi (yeni çıktıyla)?</summary>
    private static bool MakbuzKalemleriDegisti(Uygulama app, Kayit? mk, List<Kayit> yeni)
    {
        // Returns true ("changed") when there is no receipt or the line count differs. Otherwise
        // lines are compared position by position, so the same lines in a different order also
        // count as changed.
        if (mk is null)
            return true;
        var mevcut = app.Kalemler("makbuz", mk.Id);
        if (mevcut.Count != yeni.Count)
            return true;
        // Product and class must match exactly. Weight and price go through Farkli with 0.001 as
        // the tolerance argument.
        for (int i = 0; i < yeni.Count; i++)
            if (mevcut[i].Tam("urun_id") != Cevir.Tam(yeni[i]["urun_id"]) || Metin(mevcut[i]["sinif_kodu"]) != Metin(yeni[i]["sinif_kodu"])
                || Farkli(mevcut[i]["kg"], yeni[i]["kg"], 0.001m) || Farkli(mevcut[i]["birim_fiyat"], yeni[i]["birim_fiyat"], 0.001m))
                return true;
        return false;
    }

    /// <summary>Fişin ekspertiz ölçüm kayıtları yeniden yazılır (yalnız tamamlandıysa ya da onay bekliyorsa).</summary>
    public static void EkspertizOlcumYaz(Uygulama app, Kayit fis, AlimDegeri dg)
    {
        long fisId = fis.Id;
        // Existing rows are always deleted first. A record that is neither completed nor awaiting
        // approval, or that has no expertise result, ends up with none.
        app.Db.Sorgu("DELETE FROM `ekspertiz_olcum` WHERE `alim_fisi_id` = ?", [fisId]);
        string durum = fis.Metin("durum");
        if (durum is not ("tamamlandi" or "onay_bekliyor") || dg.Eks is null)
            return;
        // One timestamp is shared by all rows written in this call.
        string simdi = Tr.Simdi();
        foreach (var satir in dg.Eks.Satirlar)
            app.Db.Ekle("ekspertiz_olcum", new Kayit
            {
                ["alim_fisi_id"] = fisId, ["tarih"] = Ilk10(fis.Metin("tarih_saat")),
                ["cari_id"] = fis["cari_id"], ["urun_id"] = fis["urun_id"],
                ["kod"] = satir.Kod, ["ad"] = satir.Ad, ["olcum"] = satir.Olcum, ["aralik"] = satir.Aralik,
                ["etki"] = satir.Etki, ["etki_turu"] = satir.Tur, ["red"] = satir.Red ? 1L : 0L, ["aciklama"] = satir.Metin,
                ["olusturma"] = simdi, ["guncelleme"] = simdi, ["olusturan_id"] = app.Kimlik.Kullanici?.Id,
            });
    }

    #endregion
    #region Sil (on)

    public static void AlimSilOnce(Kayit fis, Uygulama app)
    {
        // A completed record cannot be deleted at all. Any other status goes on to the priced-kg
        // check.
        if (fis.Metin("durum") == "tamamlandi")
            throw new Hata("Tamamlanmış alım fişi silinemez; durumunu \"İptal\" yapın (stok, makbuz ve cari kayıtları geri alınır).");
        long fisId = fis.Id;
        if (app.Db.DegerOndalik("SELECT COALESCE(SUM(`fiyatlanan_kg`), 0) FROM `alim_kalem` WHERE `alim_fisi_id` = ?", [fisId]) > 0.0001m)
            throw new Hata("Emanetinden fiyatlama yapılmış fiş silinemez.");
        // Lots are removed before the receipts are examined.
        foreach (var parti in app.Db.Satirlar("SELECT * FROM `parti` WHERE `alim_fisi_id` = ?", [fisId]))
            PartiKaldir(app, parti);
        // For each receipt of this purchase, a transferred one stops the deletion. Otherwise its
        // movements, its lines and then the receipt row are deleted, in that order.
        foreach (long mkId in app.Db.KolonTam("SELECT `id` FROM `makbuz` WHERE `kaynak_turu` = 'alim_fisi' AND `alim_fisi_id` = ?", [fisId]))
        {
            if (MakbuzAktarilmis(app.Db.Satir("SELECT * FROM `makbuz` WHERE `id` = ?", [mkId])))
                throw new Hata("Makbuzu e-Müstahsil'e aktarılmış fiş silinemez.");
            app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `makbuz_id` = ?", [mkId]);
            app.Db.Sorgu("DELETE FROM `makbuz_kalem` WHERE `makbuz_id` = ?", [mkId]);
            app.Db.SilId("makbuz", mkId);
        }
        // Removes the purchase's own movements, such as `fatura_alacak` and `komisyon_alacak`,
        // together with its measurement rows.
        app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `alim_fisi_id` = ?", [fisId]);
        app.Db.Sorgu("DELETE FROM `ekspertiz_olcum` WHERE `alim_fisi_id` = ?", [fisId]);
        AvansKapat(app, fis.Tam("cari_id"));
    }

    #endregion
    #region Yardımcılar

    public static string KodAdi(Uygulama app, string kod)
    {
        // Returns the option label defined for the `kod` field, or the code itself when no label
        // exists.
        var sozluk = app.Varlik("kalite_kriter").Alanlar["kod"].Secenekler;
        return sozluk is not null && sozluk.TryGetValue(kod, out var ad) ? ad : kod;
    }

    /// <summary>Bir ürünün ölçülebilir kalite kriterleri — kod, standart değer, tolerans, prim/kesinti adımı.</summary>
    public static List<Kayit> Kriterler(Uygulama app, long urunId, string kullanim = "ekspertiz")
        => app.Listele("kalite_kriter", new Kosul { ["urun_id"] = urunId, ["kullanim"] = kullanim, ["aktif"] = 1 }, "sira ASC, id ASC");

    /// <summary>Bir ölçüm için sapma / prim-kesinti adet sayısı / red bilgisi.</summary>
    public static KriterEtkisi KriterEtki(Kayit k, decimal olcum)
    {
        decimal std = k.Ondalik("standart_deger"), tol = k.Ondalik("tolerans");
        // A step that is zero or negative is treated as 1. A missing direction is treated as
        // "ust_sinir".
        decimal adim = k.Ondalik("adim") > 0 ? k.Ondalik("adim") : 1m;
        string yon = k.MetinVeyaNull("yon") ?? "ust_sinir";
        decimal kesintiSap, primSap;
        // With "alt_sinir", falling below std − tol is a deduction and rising above std + tol is a
        // premium. "ust_sinir" reverses this. Any other direction gives no deduction or premium,
        // but the reject check still runs.
        if (yon == "alt_sinir")
        {
            kesintiSap = std - tol - olcum;
            primSap = olcum - (std + tol);
        }
        else if (yon == "ust_sinir")
        {
            kesintiSap = olcum - (std + tol);
            primSap = std - tol - olcum;
        }
        else
        {
            kesintiSap = primSap = 0m;
        }
        decimal kesilen = 0m; int adet = 0;
        // Example: "ust_sinir" with std 10, tol 1, step 0.5 and measurement 12.2 gives a deviation
        // of 1.2, so ceil(2.4) = 3 steps. With `kesinti_adim` 0.25 the result is −0.75, and a
        // `max_kesinti` of 0.5 caps it at −0.5. Rounding to six places first stops tiny remainders
        // from adding a step.
        if (kesintiSap > 0.000000001m)
        {
            adet = (int)Math.Ceiling(Math.Round(kesintiSap / adim, 6, MidpointRounding.AwayFromZero));
            kesilen = -adet * k.Ondalik("kesinti_adim");
            if (k.Ondalik("max_kesinti") > 0)
                kesilen = Math.Max(kesilen, -k.Ondalik("max_kesinti"));
        }
        else if (k.Bool("prim_uygula") && primSap > 0.000000001m)
        {
            // Premiums count only whole steps. A measurement of 8.2 in the same setup gives a
            // deviation of 0.8, so floor(1.6) = 1 step.
            adet = (int)Math.Floor(Math.Round(primSap / adim, 6, MidpointRounding.AwayFromZero));
            kesilen = adet * k.Ondalik("prim_adim");
            if (k.Ondalik("max_prim") > 0)
                kesilen = Math.Min(kesilen, k.Ondalik("max_prim"));
        }
        // When `etki_turu` is "yok" or missing the amount becomes zero, but the step count and
        // deviations are still returned.
        if ((k.MetinVeyaNull("etki_turu") ?? "yok") == "yok")
            kesilen = 0m;
        bool red = false;
        // The reject check is independent of tolerance. Under "alt_sinir" a reading below the
        // limit rejects; under any other direction a reading above it rejects.
        if (!Cevir.NullVeyaBos(k["red_siniri"]))
        {
            decimal rs = k.Ondalik("red_siniri");
            red = yon == "alt_sinir" ? olcum < rs : olcum > rs;
        }
        // The amount is rounded to four places, and negative deviations are reported as zero.
        return new KriterEtkisi(Yuvarla(kesilen, 4), adet, red, Math.Max(0m, kesintiSap), Math.Max(0m, primSap));
    }

    /// <summary>
    /// A JsonObject is returned as it is. A blank or non-string input, invalid JSON, or JSON that
    /// is not an object all yield an empty object.
    /// </summary>
    public static JsonObject OlcumCoz(object? json)
    {
        if (json is JsonObject hazir)
            return hazir;
        if (json is not string s || string.IsNullOrWhiteSpace(s))
            return new JsonObject();
        try { return JsonNode.Parse(s) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    /// <summary>
    /// Objects, arrays and null nodes give null. Values are tried as decimal, double, long and
    /// string in that order, with strings passed to Sayi.
    /// </summary>
    public static decimal? JsonSayi(JsonNode? n)
    {
        if (n is not JsonValue jv)
            return null;
        if (jv.TryGetValue<decimal>(out var d))
            return d;
        if (jv.TryGetValue<double>(out var dd))
            return (decimal)dd;
        if (jv.TryGetValue<long>(out var ll))
            return ll;
        if (jv.TryGetValue<string>(out var st))
            return Sayi(st);
        return null;
    }

    /// <summary>
    /// Keeps only sizes whose value reads as a positive number, in the object's own order.
    /// Non-numeric values count as 0 and are dropped.
    /// </summary>
    public static List<(string Kalibre, decimal Gram)> Kalibre(JsonObject o)
    {
        var r = new List<(string, decimal)>();
        if (o["kalibre"] is JsonObject kg)
            foreach (var kv in kg)
            {
                decimal d = JsonSayi(kv.Value) ?? 0m;
                if (d > 0)
                    r.Add((kv.Key, d));
            }
        return r;
    }

    /// <summary>Ölçüm alanlarını (nem/so2/…/tane100/randiman) yüzdeye çevirir.</summary>
    public static Dictionary<string, decimal> OlcumDegerleri(JsonObject o)
    {
        var r = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // These keys are copied only when they hold a number, so an absent key stays absent from
        // the result.
        foreach (string k in new[] { "nem", "so2", "kusur", "kuf", "yabanci", "sap", "bocek" })
        {
            var v = JsonSayi(o[k]);
            if (v is decimal d)
                r[k] = d;
        }
        decimal numG = JsonSayi(o["numune_gram"]) ?? 0m;
        decimal tane = JsonSayi(o["tane_adet"]) ?? 0m;
        // Count-based percentages need a positive grain count. Example: 12 of 200 grains gives
        // 6.00.
        if (tane > 0)
            foreach (string k in new[] { "citlak", "kapali", "bos" })
            {
                var adet = JsonSayi(o[k + "_adet"]);
                if (adet is decimal aa)
                    r[k] = Yuvarla(aa / tane * 100m, 2);
            }
        // A positive kernel weight over a positive sample weight wins: 55 g of 100 g gives 55.00.
        // Otherwise a given `randiman` value is used.
        decimal? ic = JsonSayi(o["ic_gram"]);
        if (numG > 0 && ic is > 0)
            r["randiman"] = Yuvarla(ic.Value / numG * 100m, 2);
        else if (JsonSayi(o["randiman"]) is decimal rd)
            r["randiman"] = rd;
        // Grains per 100 g is computed only when there is no `citlak` count and no kernel weight,
        // with missing values read as 0. Example: 180 grains in 120 g gives 150.0.
        if (numG > 0 && tane > 0 && (JsonSayi(o["citlak_adet"]) ?? 0m) == 0m && (ic ?? 0m) == 0m)
            r["tane100"] = Yuvarla(tane / numG * 100m, 1);
        else if (JsonSayi(o["tane100"]) is decimal t100)
            r["tane100"] = t100;
        return r;
    }

    /// <summary>Ürünün analiz limitinden gelen filtre değeri (hedef pazar önce, sonra genel; yoksa null).</summary>
    public static decimal? AnalizLimiti(Uygulama app, long urunId, string kod, string pazar)
    {
        // The requested market is tried first, then "genel". Distinct avoids asking for "genel"
        // twice when the market is empty or already "genel". Each query takes the lowest-id active
        // row that has a limit.
        foreach (string hedef in new[] { string.IsNullOrEmpty(pazar) ? "genel" : pazar, "genel" }.Distinct())
        {
            object? v = app.Db.Deger("SELECT `limit_degeri` FROM `kalite_kriter` WHERE `urun_id` = ? AND `kullanim` = 'analiz_limiti' AND `kod` = ? AND `hedef_pazar` = ? AND `aktif` = 1 AND `limit_degeri` IS NOT NULL ORDER BY `id` LIMIT 1", [urunId, kod, hedef]);
            if (v is not null and not DBNull)
                return Cevir.Ondalik(v);
        }
        return null;
    }

    #endregion
}
