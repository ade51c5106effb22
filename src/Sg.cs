/*
 * Enforces the business rules for shipments and sales contracts, and provides shared parsing,
 * rounding, formatting and permission helpers. SevkOnce validates and normalises a shipment before
 * it is saved, and stores the shipment's previous party ids in the per-thread Bellek under
 * "sevk"+id. SevkSonra runs after the save: it reads that list, recomputes the stored totals,
 * refreshes the parties, writes the ledger entry and updates the affected contracts.
 * SozlesmeDurumu derives a contract's shipped quantity and status, and both SozlesmeYenile and
 * SozlesmeOnce rely on it. Because Bellek and IcDerinlik are thread-local, each before/after pair
 * and each nested save must run on one thread.
 */
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using CY.Veri;

namespace SergiPro;

/// <summary>Sergi Pro iş kuralları ve gösterim yardımcıları.</summary>
public static partial class Sg
{
    // Sözlükler ve sabitler.
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps each product group code to its display title. GrupSirasi supplies the display order,
    /// because dictionary enumeration order is not part of its contract.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Gruplar =
        new Dictionary<string, string> { ["kayisi"] = "Kuru kayısı", ["antep_fistigi"] = "Antep fıstığı", ["kuru_uzum"] = "Kuru üzüm", ["diger"] = "Diğer" };

    public static readonly string[] GrupSirasi = { "kayisi", "antep_fistigi", "kuru_uzum", "diger" };

    public static readonly IReadOnlyDictionary<string, string> Pazarlar =
        new Dictionary<string, string>
        {
            ["genel"] = "Genel (TGK)", ["ab"] = "AB", ["ingiltere"] = "İngiltere", ["rusya"] = "Rusya",
            ["korfez"] = "Körfez", ["abd"] = "ABD", ["yurt_ici"] = "Yurt içi",
        };

    /// <summary>
    /// Each pair is a party/analysis column name and its display title.
    /// </summary>
    public static readonly (string Alan, string Baslik)[] AnalizParametreleri =
        {
            ("afla_b1", "Aflatoksin B1"), ("afla_toplam", "Toplam aflatoksin"), ("ota", "Okratoksin A"), ("so2", "SO₂"),
        };

    /// <summary>
    /// Maps each movement type to its title and its direction, which is either "borc" or "alacak".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Baslik, string Yon)> Hareketler =
        new Dictionary<string, (string Baslik, string Yon)>
        {
            // Several keys share a direction. For example, avans, odeme and satis_borc all post as
            // borc.
            ["avans"] = ("Nakit avans (borç)", "borc"),
            ["girdi_borcu"] = ("Girdi borcu: gübre, ilaç, çuval (borç)", "borc"),
            ["odeme"] = ("Üreticiye ödeme (borç)", "borc"),
            ["tahsilat"] = ("Müşteriden tahsilat (alacak)", "alacak"),
            ["satis_borc"] = ("Satış / sevkiyat (borç)", "borc"),
            ["makbuz_alacak"] = ("Müstahsil makbuzu (alacak)", "alacak"),
            ["fatura_alacak"] = ("Faturalı alım (alacak)", "alacak"),
            ["komisyon_alacak"] = ("Köy aracısı komisyonu (alacak)", "alacak"),
            ["depolama_ucreti"] = ("Emanet bekleme ücreti (borç)", "borc"),
            ["vade_farki"] = ("Vade farkı (borç)", "borc"),
            ["devir_alacak"] = ("Devir (alacak)", "alacak"),
            ["devir_borc"] = ("Devir (borç)", "borc"),
        };

    /// <summary>İç kayıt derinliği (iş parçacığına bağlı).</summary>
    private static readonly ThreadLocal<int> IcDerinlik = new(() => 0);

    /// <summary>Cari hareketin kaynak belgeye geri bağ sütunları.</summary>
    public static readonly string[] HareketBaglari = { "makbuz_id", "alim_fisi_id", "emanet_fiyatlama_id", "sevkiyat_id" };

    /// <summary>Süreç içi yardımcı bellek (iş parçacığına bağlı).</summary>
    private static readonly ThreadLocal<Dictionary<string, object?>> Bellek = new(() => new(StringComparer.Ordinal));

    /// <summary>Sevkiyat kaydı öncesi denetim: kur, sözleşme-müşteri eşleşmesi, parti kalanı, bloke ve ihracat engeli; boşsa GTİP doldurulur.</summary>
    public static Kayit SevkOnce(Kayit s, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // A missing status counts as "planlandi", so a new shipment without a status is validated
        // as planned.
        var durum = s.MetinVeyaNull("durum") ?? "planlandi";

        // "İptal" sevkiyatı yeniden açmak veri kaybı (sevk sırasında dondurulan ürün/kur/tutar) demek; yeni sevkiyat olarak girilir.
        if (eski != null && eski.Metin("durum") == "iptal" && durum != "iptal")
        {
            throw new Hata("İptal edilmiş sevkiyat yeniden açılamaz.");
        }

        // Onceki kalemler: parti kalan miktari ile sozlesme kalanina, tekrarli satirlar toplanarak yansir.
        var eskiMiktar = new Dictionary<long, decimal>();

        // Runs only when an existing shipment is being edited. The old line party ids go into
        // Bellek so that SevkSonra can also refresh parties that the edit removes.
        if (eski != null)
        {
            var eskiKalemler = app.Kalemler("sevkiyat", eski.Id);
            BellekYaz("sevk" + eski.Id, eskiKalemler.Select(r => r.Tam("parti_id")).ToList());

            // Quantities are credited back only when the old state was sevk_edildi, because only
            // then had the party's kalan_kg already been reduced by them.
            if (eski.Metin("durum") == "sevk_edildi")
            {
                foreach (var k in eskiKalemler)
                {
                    // Duplicate rows for one party are summed. Old rows of 100 kg and 50 kg on
                    // party 7 give eskiMiktar[7] = 150.
                    eskiMiktar[k.Tam("parti_id")] = eskiMiktar.GetValueOrDefault(k.Tam("parti_id")) + k.Ondalik("kg");
                }
            }

            // When the caller passes no lines, validation falls back to the lines already stored
            // for the shipment.
            kalemler ??= eskiKalemler;
        }

        kalemler ??= new List<Kayit>();

        // TRY sevkiyatta kur 1 olur; dovizli sevkiyatta kur zorunlu.
        var doviz = s.MetinVeyaNull("doviz") ?? "TRY";

        // The rate is forced to 1 before the cancel return below, so even a cancelled TRY shipment
        // leaves with kur = 1.
        if (doviz == "TRY")
        {
            s["kur"] = 1m;
        }
        else if (s.Ondalik("kur") <= 0)
        {
            throw new Hata("Dövizli sevkiyatta kur girin.");
        }

        // Iptal sevkiyatta stok/sozlesme denetimi yapilmaz.
        if (durum == "iptal")
        {
            return s;
        }

        // An empty contract id means no contract. In that case the customer and product matching
        // checks are skipped.
        var sozlesme = Cevir.Bos(s["sozlesme_id"]) ? null : app.Bul("satis_sozlesme", s.Tam("sozlesme_id"));

        if (sozlesme != null && sozlesme.Tam("musteri_id") != s.Tam("musteri_id"))
        {
            throw new Hata("Seçilen sözleşme bu müşteriye ait değil.");
        }

        var yeniMiktar = new Dictionary<long, decimal>();

        foreach (var k in kalemler)
        {
            // Rows are grouped by party so that the remaining-quantity check applies to the total.
            // Two rows of 100 kg and 150 kg on one party are checked as 250 kg.
            yeniMiktar[k.Tam("parti_id")] = yeniMiktar.GetValueOrDefault(k.Tam("parti_id")) + k.Ondalik("kg");
        }

        foreach (var (partiId, miktar) in yeniMiktar)
        {
            // A party id of 0 means the row has no party selected, and it is rejected below the
            // same way as a party that is not found.
            var parti = partiId != 0 ? app.Bul("parti", partiId) : null;

            if (parti == null)
            {
                throw new Hata("Sevkiyat satırında parti seçilmedi.");
            }

            // The free quantity is what is left in the party plus what this shipment had already
            // taken from it. For example, kalan 200 plus an old 300 gives 500: 450 passes, while
            // 550 exceeds 500.05 and fails.
            var serbest = parti.Ondalik("kalan_kg") + eskiMiktar.GetValueOrDefault(partiId);

            // Yuvarlama payi: 0,05 kg.
            if (miktar > serbest + 0.05m)
            {
                throw new Hata($"{parti.Metin("parti_no")} partisinde kalan {Kg(serbest)}; {Kg(miktar)} sevk edilemez.");
            }

            // With a contract, every party must carry the contract's product.
            if (sozlesme != null && parti.Tam("urun_id") != sozlesme.Tam("urun_id"))
            {
                throw new Hata($"{parti.Metin("parti_no")} partisinin ürünü ({app.GorunumAdi("urun", parti.Tam("urun_id"))}) sözleşmedeki üründen ({app.GorunumAdi("urun", sozlesme.Tam("urun_id"))}) farklı.");
            }

            // Bloke ve ihracat engeli yalnizca sevk aninda denetlenir.
            if (durum == "sevk_edildi")
            {
                if (parti.Bool("bloke"))
                {
                    throw new Hata($"{parti.Metin("parti_no")} bloke: {parti.Metin("bloke_nedeni")}. Bloke parti sevk edilemez.");
                }

                if (s.Metin("tur") == "ihracat")
                {
                    var engel = IhracatEngel(app, parti);

                    if (engel != null)
                    {
                        throw new Hata($"{parti.Metin("parti_no")} ihracat sevkiyatına alınamaz: {engel}.");
                    }
                }
            }
        }

        // GTİP boşsa ilk partinin ürününden alınır.
        if (Metin(s["gtip"]).Length == 0 && yeniMiktar.Count > 0)
        {
            // When the party or its product is not found, gtip is set to null.
            var ilk = app.Bul("parti", yeniMiktar.Keys.First());
            s["gtip"] = ilk != null ? app.Bul("urun", ilk.Tam("urun_id"))?["gtip"] : null;
        }

        return s;
    }

    /// <summary>
    /// Runs after the shipment and its lines are saved, so it reads the lines back from the
    /// database instead of taking them from the caller.
    /// </summary>
    public static void SevkSonra(Uygulama app, Kayit s, Kayit? eski)
    {
        var id = s.Id;
        var kalemler = app.Kalemler("sevkiyat", id);

        // A missing or non-positive rate falls back to 1, which keeps the totals from collapsing
        // to zero.
        var kur = s.Ondalik("kur") > 0 ? s.Ondalik("kur") : 1m;
        decimal ciroTl = 0, kdvTl = 0, maliyetTl = 0, toplamKg = 0;

        foreach (var k in kalemler)
        {
            var parti = app.Bul("parti", k.Tam("parti_id"));
            var maliyet = parti?.Ondalik("birim_maliyet") ?? 0m;
            // The line cost is kg times the party's current unit cost, rounded to 2 places. 120 kg
            // at 35.5 gives 4260.00.
            var md = Yuvarla(k.Ondalik("kg") * maliyet, 2);

            // Kalemin maliyeti sevk anindaki birim maliyetle dondurulur.
            app.Db.Guncelle("sevk_kalem", new Kayit { ["birim_maliyet"] = maliyet, ["maliyet"] = md }, k.Id);

            // The line amount is in the shipment currency. 1000 at a rate of 32.5 gives 32500 in
            // TL.
            var ciroYerel = k.Ondalik("tutar") * kur;
            ciroTl += ciroYerel;
            maliyetTl += md;
            toplamKg += k.Ondalik("kg");

            // Export shipments carry no KDV. For other shipments, VAT is the TL amount times the
            // product's rate / 100. For example, 32500 at a rate of 8 gives 2600.
            if (s.Metin("tur") != "ihracat")
            {
                var urun = parti != null ? app.Bul("urun", parti.Tam("urun_id")) : null;
                kdvTl += ciroYerel * (urun != null && !Cevir.NullVeyaBos(urun["kdv_orani"]) ? urun.Ondalik("kdv_orani") : 1m) / 100;
            }
        }

        // Revenue and VAT are rounded once, after summing, instead of per line.
        ciroTl = Yuvarla(ciroTl, 2);
        kdvTl = Yuvarla(kdvTl, 2);

        app.Db.Guncelle("sevkiyat", new Kayit
        {
            ["toplam_kg"] = toplamKg,
            ["ara_toplam"] = ciroTl,
            ["kdv"] = kdvTl,
            ["genel_toplam"] = Yuvarla(ciroTl + kdvTl, 2),
            ["maliyet_toplam"] = Yuvarla(maliyetTl, 2),
            ["brut_kar"] = Yuvarla(ciroTl - maliyetTl, 2),
        }, id);

        // Refreshes the union of the current parties and the pre-edit parties from Bellek, without
        // duplicates. A party removed from the shipment therefore gets its remaining quantity
        // recomputed as well.
        foreach (var p in kalemler.Select(r => r.Tam("parti_id")).Concat(BellekOku("sevk" + id) as List<long> ?? []).Distinct().ToList())
        {
            PartiMiktarYenile(app, p);
        }

        // Clears the stashed list by setting it to null, so a later save of the same id on this
        // thread starts clean.
        BellekYaz("sevk" + id, null);

        // The ledger row is keyed by sevkiyat_id with type satis_borc. A movement record is
        // supplied only when the status is sevk_edildi; otherwise null is passed for the same key.
        HareketYaz(app,
            new Kayit { ["sevkiyat_id"] = id, ["tur"] = "satis_borc" },
            s.Metin("durum") != "sevk_edildi" ? null : new Kayit
            {
                ["cari_id"] = s["musteri_id"],
                ["tarih"] = s["tarih"],
                ["tutar"] = Yuvarla(ciroTl + kdvTl, 2),
                ["aciklama"] = "Sevkiyat " + s.Metin("sevk_no") + ((s.MetinVeyaNull("doviz") ?? "TRY") != "TRY" ? $" ({s.Metin("doviz")} × {Tr.SayiBicim(kur, 4)})" : string.Empty),
                ["kaynak_belge"] = s.Metin("sevk_no"),
            });

        // Both the new contract and, when it changed, the old contract are recomputed. The
        // contract the shipment moved away from then drops the shipment's quantity.
        if (!Cevir.Bos(s["sozlesme_id"]))
        {
            SozlesmeYenile(app, s.Tam("sozlesme_id"));
        }

        if (eski != null && !Cevir.Bos(eski["sozlesme_id"]) && eski.Tam("sozlesme_id") != s.Tam("sozlesme_id"))
        {
            SozlesmeYenile(app, eski.Tam("sozlesme_id"));
        }
    }

    /// <summary>
    /// Runs before a shipment is deleted. A shipped shipment must be cancelled instead. For any
    /// other shipment, its linked ledger movements are removed first.
    /// </summary>
    public static void SevkSilOnce(Kayit s, Uygulama app)
    {
        if (s.Metin("durum") == "sevk_edildi")
        {
            throw new Hata("Sevk edilmiş sevkiyat silinemez; durumunu \"İptal\" yapın (stok ve cari kayıtları geri alınır).");
        }

        app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `sevkiyat_id` = ?", [s.Id]);
    }

    /// <summary>Sözleşmenin sevk edilen miktarı ve durumu: tolerans altı eşiğe ulaşınca tamamlandı,
    /// sevk varsa kısmi, yoksa açık; iptal korunur.</summary>
    public static (decimal Sevk, string Durum) SozlesmeDurumu(Uygulama app, long id, decimal miktar, decimal tolerans, string mevcutDurum)
    {
        // Only shipped shipments count toward the contract. Planned and cancelled ones add
        // nothing.
        var sevk = app.Db.DegerOndalik("SELECT COALESCE(SUM(`toplam_kg`), 0) FROM `sevkiyat` WHERE `sozlesme_id` = ? AND `durum` = 'sevk_edildi'", [id]);

        if (mevcutDurum == "iptal")
        {
            return (sevk, "iptal");
        }

        // The completion threshold is miktar × (1 − tolerance/100), with a 0.001 allowance. For
        // 10000 kg at 5%, 9500 gives tamamlandi, 3000 gives kismi, and 0 gives acik.
        var durum = sevk >= miktar * (1 - tolerans / 100) - 1e-3m ? "tamamlandi" : sevk > 0 ? "kismi" : "acik";

        return (sevk, durum);
    }

    /// <summary>
    /// Writes the shipped quantity, remaining quantity and status back to the contract. If the
    /// contract row is not found, it does nothing.
    /// </summary>
    public static void SozlesmeYenile(Uygulama app, long id)
    {
        var son = app.Db.Satir("SELECT * FROM `satis_sozlesme` WHERE `id` = ?", [id]);

        if (son == null)
        {
            return;
        }

        // Uses the stored status so that a cancelled contract stays cancelled.
        var (sevk, durum) = SozlesmeDurumu(app, id, son.Ondalik("miktar_kg"), son.Ondalik("tolerans_yuzde"), son.Metin("durum"));

        app.Db.Guncelle("satis_sozlesme", new Kayit
        {
            ["sevk_edilen_kg"] = sevk,
            ["kalan_kg"] = Math.Max(0, son.Ondalik("miktar_kg") - sevk),
            ["durum"] = durum,
        }, id);
    }

    /// <summary>
    /// Runs before a contract is saved. It recomputes sevk_edilen_kg and the status from the
    /// shipments instead of trusting the form values.
    /// </summary>
    public static Kayit SozlesmeOnce(Kayit s, Kayit? eski, Uygulama app)
    {
        // Yeni kayitta henuz sevkiyat yoktur (id 0).
        var son = eski?.Id ?? 0;
        var (sevk, durum) = SozlesmeDurumu(app, son, s.Ondalik("miktar_kg"), s.Ondalik("tolerans_yuzde"), s.Metin("durum"));

        // Iptalden geri alinan sozlesmenin durumu sevk miktarindan yeniden hesaplanir.
        if (eski != null && eski.Metin("durum") == "iptal" && s.Metin("durum") != "iptal")
        {
            // The status is recomputed as if the contract were open, so a reopened contract lands
            // on acik, kismi or tamamlandi according to what has been shipped.
            durum = SozlesmeDurumu(app, son, s.Ondalik("miktar_kg"), s.Ondalik("tolerans_yuzde"), "acik").Durum;
        }

        // Cancelling an existing contract is blocked while any of its shipments are still planned.
        if (durum == "iptal" && eski != null && app.Db.DegerTam("SELECT COUNT(*) FROM `sevkiyat` WHERE `sozlesme_id` = ? AND `durum` = 'planlandi'", [son]) > 0)
        {
            throw new Hata("Planlanmış sevkiyatı olan sözleşme iptal edilemez; önce sevkiyatları iptal edin.");
        }

        s["sevk_edilen_kg"] = sevk;
        s["durum"] = durum;

        // The dates are compared as ordinal text. Fixed-width, year-first date strings sort
        // chronologically this way.
        if (!Cevir.NullVeyaBos(s["teslim_baslangic"]) && !Cevir.NullVeyaBos(s["teslim_bitis"]) && string.CompareOrdinal(s.Metin("teslim_bitis"), s.Metin("teslim_baslangic")) < 0)
        {
            throw new Hata("Teslim bitişi başlangıçtan önce olamaz.");
        }

        // Exceeding the upper tolerance only warns; it does not reject. For 10000 kg at 5%, the
        // limit is 10500.001 kg.
        if (sevk > s.Ondalik("miktar_kg") * (1 + s.Ondalik("tolerans_yuzde") / 100) + 1e-3m)
        {
            app.Bildir("uyari", "Sevk edilen miktar sözleşme toleransını aşıyor.");
        }

        return s;
    }

    /// <summary>
    /// A contract with any shipment, in any state, cannot be deleted.
    /// </summary>
    public static void SozlesmeSilOnce(Kayit s, Uygulama app)
    {
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `sevkiyat` WHERE `sozlesme_id` = ?", [s.Id]) > 0)
        {
            throw new Hata("Sevkiyatı olan sözleşme silinemez; iptal edin.");
        }
    }

    // ===================== İç yardımcılar =====================

    /// <summary>İç kayıt derinliğini <paramref name="adim"/> kadar değiştirir; iç kayıt sürerken true döner.</summary>
    public static bool Ic(int adim = 0)
    {
        // The depth never drops below 0, so an extra decrement cannot leave a negative count.
        // Calling with the default 0 only reads the current state.
        IcDerinlik.Value = Math.Max(0, IcDerinlik.Value + adim);

        return IcDerinlik.Value > 0;
    }

    /// <summary>Sessiz seçenekle yapılan iç kayıt; kayıt sürerken <see cref="Ic"/> true döner.</summary>
    public static long IcKaydet(Uygulama app, string varlik, Kayit veri, long? id = default, IEnumerable<Kayit>? kalemler = null)
    {
        // The depth rises before the save and falls in finally, so it is restored even when the
        // save throws. Nested calls stack, and Ic stays true until the outermost save ends.
        Ic(1);

        try
        {
            return app.Kaydet(varlik, veri, id, kalemler, KaydetSecenek.SessizSecenek);
        }
        finally
        {
            Ic(-1);
        }
    }

    public static object? BellekOku(string anahtar)
    {
        // A missing key returns null, which is the same result as a key stored with a null value.
        return Bellek.Value.TryGetValue(anahtar, out var d) ? d : null;
    }

    public static void BellekYaz(string anahtar, object? deger)
    {
        Bellek.Value[anahtar] = deger;
    }

    /// <summary><see cref="Cevir.Metin(object)"/> sonucunun kırpılmış hali; null→boş.</summary>
    public static string Metin(object? x)
    {
        // A null value returns an empty string without calling Cevir.Metin.
        return x != null ? Cevir.Metin(x).Trim() : string.Empty;
    }

    /// <summary>Yazıyla girilen sayıyı (TR: 1.234,56 veya 1234.56) güvenli çözer; boş→null.</summary>
    public static decimal? Sayi(object? x)
    {
        // Numeric inputs are returned directly. Only other values go through text parsing.
        if (x is decimal d)
        {
            return d;
        }

        if (x is long l)
        {
            return l;
        }

        if (x is int n)
        {
            return n;
        }

        if (x is double f)
        {
            return (decimal)f;
        }

        // Ordinary spaces and non-breaking spaces are removed first, so a value such as "1 234,5"
        // can be parsed.
        var t = Metin(x).Replace(" ", string.Empty).Replace("\u00A0", string.Empty);

        if (t.Length == 0)
        {
            return null;
        }

        // "12,50" TR ondalik demektir → binlik noktalarini at; duz "1234.56" EN (binlik YOK, nokta ondalik).
        if (t.Contains(','))
        {
            // When a comma is present, dots are treated as thousands separators. "1.234,56"
            // becomes "1234.56". Without a comma, "1.234" is read as 1.234.
            t = t.Replace(".", string.Empty).Replace(',', '.');
        }

        // Text that cannot be parsed returns null instead of throwing.
        return decimal.TryParse(t, NumberStyles.Float, Inv, out var s) ? s : null;
    }

    public static decimal Yuvarla(decimal x, int b = 0)
    {
        // Midpoints round away from zero, so 2.5 gives 3 and −2.5 gives −3. Default banker's
        // rounding would give 2 and −2.
        return Math.Round(x, b, MidpointRounding.AwayFromZero);
    }

    /// <summary>Değeri adımın en yakın katına yuvarlar (ör. 6,333 ve adım 10 → 10); adım yoksa 2 haneye.</summary>
    public static decimal AdimYuvarla(decimal x, decimal adim)
    {
        // For example, 24.9 with a step of 0.5 gives 49.8, which rounds to 50 and yields 25.00. A
        // step of 0 or less only rounds to 2 places.
        return adim > 0 ? Yuvarla(Yuvarla(x / adim) * adim, 2) : Yuvarla(x, 2);
    }

    /// <summary>İki tarih arasındaki tam gün farkı; geçersiz değer 0.</summary>
    public static int Gun(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return 0;
        }

        // Only the date part is parsed, so time components do not affect the result.
        var x = Cevir.Tarih(Ilk10(a));
        var y = Cevir.Tarih(Ilk10(b));

        // Gives b − a in whole days. It is negative when b is earlier, and 0 when either value
        // cannot be parsed.
        return x != null && y != null ? (int)Math.Round((y.Value.Date - x.Value.Date).TotalDays, MidpointRounding.AwayFromZero) : 0;
    }

    /// <summary>Değerin ilk 10 karakteri (tarih kısmı); boş değerde boş metin.</summary>
    public static string Ilk10(string s)
    {
        return string.IsNullOrEmpty(s) ? string.Empty : s.Length <= 10 ? s : s[..10];
    }

    public static string Kg(decimal x, int b = 0)
    {
        return Tr.SayiBicim(x, b) + " kg";
    }

    /// <summary>Sayıyı işaretiyle (+/−) biçimler.</summary>
    public static string Isaret(decimal x, int b = 2)
    {
        // Uses the Unicode minus sign and formats the absolute value, so −3.5 becomes "−3,50"
        // rather than a doubled sign.
        return (x > 0 ? "+" : x < 0 ? "−" : string.Empty) + Tr.SayiBicim(Math.Abs(x), b);
    }

    /// <summary>Kilogramı kantarın bölüntüsüne (sektör ayarı kantar_bolunu; varsayılan 10 kg) yuvarlar; boş giriş null.</summary>
    public static long? TartiYuvarla(Uygulama app, object? kg)
    {
        if (Cevir.NullVeyaBos(kg))
        {
            return null;
        }

        // The division is clamped to at least 1, so a setting of 0 or less cannot cause a division
        // by zero.
        var bolun = Math.Max(1, Cevir.Tam(app.SektorAyar("kantar_bolunu", 10)));

        // With a division of 10, 1234 gives 123.4, which rounds to 1230, while 1235 gives 123.5,
        // which rounds away from zero to 1240. Unparsable text counts as 0.
        return (long)(Yuvarla((Sayi(kg) ?? 0) / bolun) * bolun);
    }

    /// <summary>WhatsApp wa.me bağlantısı; telefon boş/rakamsız ise null.</summary>
    public static string? WaLink(string? telefon, string metin)
    {
        if (string.IsNullOrWhiteSpace(telefon))
        {
            return null;
        }

        // The phone number is converted to international form and then stripped to digits only.
        // Text that has no digits yields null.
        var rakam = Regex.Replace(Tr.TelefonUluslararasi(telefon), @"\D", string.Empty);

        // The message text is percent-encoded so that spaces and Turkish letters are passed
        // through the query string.
        return rakam.Length > 0 ? $"https://wa.me/{rakam}?text={Uri.EscapeDataString(metin)}" : null;
    }

    /// <summary>Oturumda kullanıcı yoksa veya kullanıcı yöneticiyse true.</summary>
    public static bool Yetkili(Uygulama app)
    {
        return app.Kimlik.Kullanici == null || app.Kimlik.Yonetici;
    }

    /// <summary>Para sütunu görür mü? Yönetici veya cari hareket okuma izni olanlar görür.</summary>
    public static bool ParaGorur(Uygulama app)
    {
        return app.Kimlik.Yonetici || app.Kimlik.Izin("cari_hareket", "oku");
    }

    /// <summary>Maliyet/kâr sütunu görür mü? Oturum yoksa, yöneticiyse veya muhasebe ya da satış/ihracat rolündeyse.</summary>
    public static bool MaliyetGorur(Uygulama app)
    {
        // Unlike ParaGorur, this check also returns true when there is no user in the session.
        return app.Kimlik.Kullanici == null || app.Kimlik.Yonetici || app.Kimlik.RolIzinli("muhasebe", "satis_ihracat");
    }

    /// <summary>Sektör ayarını ondalık okur; ayar yoksa varsayılan.</summary>
    public static decimal AyarOndalik(Uygulama app, string k, decimal vars)
    {
        // The default is passed into SektorAyar and then converted, so a missing setting yields
        // the default in the requested type.
        return Cevir.Ondalik(app.SektorAyar(k, vars));
    }

    public static long AyarTam(Uygulama app, string k, long vars)
    {
        return Cevir.Tam(app.SektorAyar(k, vars));
    }

    public static bool AyarBool(Uygulama app, string k, bool vars)
    {
        return Cevir.Bool(app.SektorAyar(k, vars));
    }

    /// <summary>İkisi de sayıysa eşik toleranslı sayısal, değilse metin karşılaştırması.</summary>
    public static bool Farkli(object? y, object? e, decimal esik = 0.0001m)
    {
        // 1.00001 against 1.00002 differ by 0.00001, which is within the threshold, so they count
        // as equal. Non-numeric values are compared as converted text.
        return Cevir.SayisalMi(y) && Cevir.SayisalMi(e)
            ? Math.Abs(Cevir.Ondalik(y) - Cevir.Ondalik(e)) > esik
            : Cevir.Metin(y) != Cevir.Metin(e);
    }

    /// <summary>Doğrulama hatalarını tek metinde birleştirir; diğer hatalarda mesajı döner.</summary>
    public static string HataMetni(Exception e)
    {
        // When a validation error has several field messages, they are joined with spaces in
        // dictionary order.
        return e is DogrulamaHatasi d && d.Hatalar.Count > 0 ? string.Join(" ", d.Hatalar.Values) : e.Message;
    }

    /// <summary>Ürün grubu kodunun okunur başlığı; tanımsızsa kodun kendisi (katalog dışı değer sessizce yutulmaz).</summary>
    public static string GrupAdi(string? g)
    {
        // A null code shows "—". An unknown code is shown as it is.
        return g != null && Gruplar.TryGetValue(g, out var baslik) ? baslik : g ?? "—";
    }

    /// <summary>Köy/mahalle, ilçe ve ili " / " ile birleştirir.</summary>
    public static string KoyMetni(Kayit? c)
    {
        // Empty parts are skipped, so a missing district gives only village and province, without
        // a doubled separator.
        return c == null ? string.Empty : string.Join(" / ", new[] { c.Metin("koy_mahalle"), c.Metin("ilce"), c.Metin("il") }.Where(s => s.Length > 0));
    }

    /// <summary>Ürünün virgülle ayrılmış sınıf listesini çözer.</summary>
    public static List<string> Siniflar(Kayit? urun)
    {
        // The entries are trimmed and empty ones are dropped. "A, B,,C" gives [A, B, C].
        return urun == null ? [] : [.. urun.Metin("sinif_listesi").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
    }

    /// <summary>Tarihi TR biçimde döner; boş→"—".</summary>
    public static string TarihMetni(string? t)
    {
        return string.IsNullOrEmpty(t) ? "—" : Tr.TarihBicim(t);
    }

    /// <summary>Makbuz kesildikten sonra değiştirilemeyen alanlar.</summary>
    private static readonly string[] MakbuzKilitli = ["kaynak_turu", "alim_fisi_id", "emanet_fiyatlama_id", "cari_id", "brut_tutar", "toplam_kg"];

    /// <summary>İşleme emrinde kilitli alanlar.</summary>
    private static readonly string[] IslemeKilitli = ["tarih", "islem_turu", "iscilik", "enerji", "ambalaj_gider", "diger_gider", "dagitim_yontemi", "hedef_pazar"];

    /// <summary>Partilerde sistem alanları.</summary>
    private static readonly string[] PartiSistemAlanlari = ["alim_fisi_id", "isleme_emri_id", "kaynak", "cikan_kg", "duzeltme_kg", "emanet_kg", "analiz_durumu", "afla_b1", "afla_toplam", "ota", "so2", "hedef_pazar", "analiz_gecerlilik"];

    // ===================== Pozisyon satırları =====================

    private static PozisyonGrubu PozisyonGrubuAl(Kayit u, Dictionary<string, PozisyonGrubu> gruplar)
    {
        // A product without a group falls into "diger".
        var grup = u.MetinVeyaNull("urun_grubu") ?? "diger";

        // Get-or-create: the first product of a group creates its row, and later products reuse
        // that same object.
        if (!gruplar.TryGetValue(grup, out var satir))
        {
            satir = new PozisyonGrubu { Grup = grup };
            gruplar[grup] = satir;
        }

        return satir;
    }

    private static PozisyonUrunu PozisyonUrunuAl(Kayit u, Dictionary<long, PozisyonUrunu> urunSatir, Uygulama app, string gun, string zaman)
    {
        // The base price is resolved only when the product's row is first created. Later calls for
        // the same product return the cached row without querying again.
        if (!urunSatir.TryGetValue(u.Id, out var satir))
        {
            satir = new PozisyonUrunu { Urun = u };
            urunSatir[u.Id] = satir;

            var baz = BazFiyat(app, u.Id, string.Empty, zaman);

            // Baz fiyat satırı yoksa taslak olmayan son fiyat listesindeki fiyat alınır.
            satir.BazFiyat = baz == null
                ? app.Db.Satirlar("SELECT k.`baz_fiyat` FROM `fiyat_kalem` k JOIN `fiyat_listesi` l ON l.`id` = k.`fiyat_listesi_id` WHERE l.`durum` <> 'taslak' AND l.`tarih` <= ? AND k.`urun_id` = ? ORDER BY l.`tarih` DESC, l.`id` DESC LIMIT 1", [gun, u.Id])
                    .Select(r => (decimal?)r.Ondalik("baz_fiyat")).FirstOrDefault()
                : baz.Fiyat;
        }

        return satir;
    }

    // ===================== Alım değerleme =====================

    public sealed class AlimDegeri
    {
        /// <summary>
        /// Holds the computed result of a purchase valuation: receipt fields, lines, text lines,
        /// errors, warnings and the derived amounts.
        /// </summary>
        public EkspertizSonucu Eks { get; set; }

        public Kayit Fis { get; } = new();

        public Kayit Urun { get; set; }

        public List<Kayit> Kalemler { get; } = [];

        public List<string> Dokum { get; } = [];

        public List<string> Hatalar { get; } = [];

        public List<string> Uyarilar { get; } = [];

        public decimal FiyatliKg { get; set; }

        public decimal EmanetDeger { get; set; }

        public decimal UreticiMasraf { get; set; }

        public decimal AracNet { get; set; }
    }

    /// <summary>Alım girişinin form değerleri (tartı, ambalaj, masraflar, borsa tescili).</summary>
    public sealed partial class AlimGirdisi
    {
        public string TarihSaat { get; set; }

        public long CariId { get; set; }

        public long UrunId { get; set; }

        public string Plaka { get; set; }

        public string Sofor { get; set; }

        public string AlimNoktasi { get; set; }

        /// <summary>
        /// These weights are nullable, so a weight that was not entered can be told apart from a
        /// weighing of 0 kg.
        /// </summary>
        public decimal? DoluKg { get; set; }

        public decimal? BosKg { get; set; }

        public long AmbalajAdedi { get; set; }

        public decimal? AmbalajDara { get; set; }

        public string SinifKodu { get; set; }

        public string SahitNumuneNo { get; set; }

        public decimal Nakliye { get; set; }

        public decimal Hamaliye { get; set; }

        public bool BorsaTescil { get; set; }

        public string BorsaTescilNo { get; set; }

        public string Not { get; set; }

        /// <summary>
        /// Null means no expert was selected.
        /// </summary>
        public long? Eksper { get; set; }

        public string FiyatlamaSonTarih { get; set; }

        public long? DepoId { get; set; }
    }
}
