/*
 * Registers business-rule scenarios with a Davranis runner, each of which receives an Uygulama and
 * checks its outcome through app.Dogrula. The private helpers build fixtures: producers, customers
 * and purchase slips with fixed default measurements, plus opening-balance batches with a known
 * cost and id lookups by product or depot code. Engellendi turns an expected Hata into its message
 * so that negative cases can assert on the text of the rejection. The static _sira counter is
 * shared by every helper and test that creates a named record, so titles and user names stay
 * distinct across scenarios run against the same data. Tests that switch to a restricted user
 * restore the manager session in a finally block, and several tests cancel or delete what they
 * created so later scenarios see unchanged stock and balances.
 */
namespace SergiPro;

using CY.Veri;

/// <summary>Ticari mantığın senaryoları arka arkaya denenir.</summary>
public static class SgTestler
{
    /// <summary>
    /// Incremented before use by Uretici, Musteri and the tests that create users, brokers or
    /// buyers. It is never reset, so each new record in the process gets a higher suffix.
    /// </summary>
    static int _sira;

    /// <summary>Test üreticisi kaydeder; ad benzersizliği için sayaç kullanır.</summary>
    static long Uretici(Uygulama app, decimal limit = 500000, long? komisyoncu = null, bool sgk = true)
        => app.Kaydet("cari", new Kayit
        {
            ["unvan"] = "Test Üreticisi " + (++_sira).ToString(Sg.Inv),
            ["tur"] = "uretici",
            ["tckn_vkn"] = "10000000146",
            ["il"] = "Malatya",
            ["ilce"] = "Akçadağ",
            ["koy_mahalle"] = "Test",
            ["stopaj_uygula"] = 1,
            ["sgk_kesinti_uygula"] = sgk ? 1 : 0,
            ["avans_limiti"] = limit,
            ["komisyoncu_id"] = komisyoncu,
        });

    /// <summary>
    /// Returns the id of the product with the given code; the scenarios depend on codes such as
    /// KK-G, KK-S and AF-K already being in the database.
    /// </summary>
    static long Urun(Uygulama app, string kod) =>
        app.Db.DegerTam("SELECT `id` FROM `urun` WHERE `kod` = ?", kod);

    /// <summary>
    /// Depot lookup by code, used for the MRK default depot and the AKC transfer target.
    /// </summary>
    static long Depo(Uygulama app, string kod) =>
        app.Db.DegerTam("SELECT `id` FROM `depo` WHERE `kod` = ?", kod);

    /// <summary>Eylem hata verirse iletisini, vermezse null döndürür.</summary>
    static string? Engellendi(Action a)
    {
        // Only Hata and its subclasses are caught, so any other exception still fails the test.
        // For a DogrulamaHatasi with field errors, the messages are joined with spaces so that
        // Contains checks can match any one of them; otherwise the plain exception message is
        // returned.
        try { a(); return null; }
        catch (Hata h) { return h is DogrulamaHatasi v && v.Hatalar.Count > 0 ? string.Join(" ", v.Hatalar.Values) : h.Message; }
    }

    /// <summary>Ürünün o anki baz fiyatı; fiyat yoksa 0.</summary>
    static decimal Baz(Uygulama app, string kod, string? sinif)
        => Sg.BazFiyat(app, Urun(app, kod), sinif, Tr.Simdi())?.Fiyat ?? 0;

    /// <summary>Standart ölçümlerle bir alım fişi oluşturur.</summary>
    static long Fis(Uygulama app, long cari, string tur, decimal net, decimal kusur = 5, string durum = "tamamlandi",
        string? tarihSaat = null, decimal? bos = 8000)
    {
        // The full weight is 8000 + net and the tare defaults to 8000, so the computed net weight
        // equals the net argument. Passing bos: null leaves the tare weighing empty, which the
        // tare test relies on.
        var fis = new Sg.AlimGirdisi
        {
            CariId = cari, UrunId = Urun(app, "KK-G"), AlimTuru = tur,
            SinifKodu = "Standart", Ambalaj = "dokme", AmbalajAdedi = 0,
            DoluKg = 8000 + net, BosKg = bos, Durum = durum, TarihSaat = tarihSaat, DepoId = Depo(app, "MRK"),
        };
        // Fixed measurements: moisture 25 and foreign matter 0.5 match the tolerances used
        // elsewhere, and kusur 5 is treated by the FIFO test as a slip with no quality difference.
        // Only kusur varies per call.
        fis.Olcum["nem"] = 25; fis.Olcum["so2"] = 5; fis.Olcum["kusur"] = kusur; fis.Olcum["kuf"] = 0; fis.Olcum["yabanci"] = 0.5m;
        // Returns the new slip id; when the slip is rejected, the Hata propagates to the caller.
        return Sg.AlimOlustur(app, fis);
    }

    /// <summary>Devir kaynaklı, maliyeti kesin bir parti açar.</summary>
    static long Parti(Uygulama app, string kod, decimal kg, decimal birim, string? sinif = null, string depo = "MRK")
        => app.Kaydet("parti", new Kayit
        {
            ["tur"] = app.Bul("urun", Urun(app, kod))?.Metin("tur") == "mamul" ? "mamul" : "ham", ["kaynak"] = "devir",
            ["urun_id"] = Urun(app, kod), ["sinif_kodu"] = sinif, ["depo_id"] = Depo(app, depo), ["giris_tarihi"] = Tr.Bugun(),
            ["giris_kg"] = kg, ["birim_maliyet"] = birim, ["maliyet_durumu"] = "kesin",
        });

    /// <summary>
    /// Customers get a VKN from Demo.Vkn and no producer-specific fields such as withholding or an
    /// advance limit.
    /// </summary>
    static long Musteri(Uygulama app) => app.Kaydet("cari", new Kayit
        { ["unvan"] = "Test Müşterisi " + (++_sira).ToString(Sg.Inv), ["tur"] = "musteri", ["tckn_vkn"] = Demo.Vkn() });

    /// <summary>
    /// Throws a Hata instead of returning null, so a missing record fails the scenario with a
    /// readable message rather than a NullReferenceException later.
    /// </summary>
    static Kayit Bul(Uygulama app, string v, long id) => app.Bul(v, id) ?? throw new Hata($"{v} #{id} bulunamadı.");

    /// <summary>
    /// The default tolerance of 0.011 allows a one-kuruş difference from rounding when expected
    /// amounts are recomputed here independently of the code under test.
    /// </summary>
    static bool Yakin(decimal a, decimal b, decimal tol = 0.011m) => Math.Abs(a - b) <= tol;

    /// <summary>
    /// Each d.Test call pairs a title with a lambda that the runner invokes with an Uygulama; the
    /// scenarios share the database and the _sira counter.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        d.Test("Kriter etkisi: kademe, tavan, prim ve red sınırı", app =>
        {
            // Standart 5, tolerans 1, adım 1; kademe başı −1,5, en çok −15; red sınırı 25.
            var k = new Kayit
            {
                ["standart_deger"] = 5m, ["tolerans"] = 1m, ["adim"] = 1m, ["yon"] = "ust_sinir",
                ["etki_turu"] = "fiyat_yuzde", ["kesinti_adim"] = 1.5m, ["max_kesinti"] = 15m,
                ["prim_uygula"] = 1L, ["prim_adim"] = 0.5m, ["max_prim"] = 2m,
                ["red_siniri"] = 25m,
            };
            var e = Sg.KriterEtki(k, 8.2m); // 8,2−6=2,2 → 3 kademe → −4,5
            app.Dogrula(e.Kademe == 3 && e.Etki == -4.5m && !e.Red, $"8,2 ölçümde 3 kademe −4,5 beklenir, bulunan {e.Kademe} / {e.Etki}");

            // 2.5 is 1.5 below the lower edge 4 (5 − tolerance 1). One step of prim_adim 0.5 gives
            // +0.5, well under the max_prim of 2.
            var p = Sg.KriterEtki(k, 2.5m);
            app.Dogrula(p.Kademe == 1 && p.Etki == 0.5m, $"2,5 ölçümde +0,5 prim beklenir, bulunan {p.Etki}");

            // Beyond the red limit the effect is clamped to max_kesinti and the Red flag is set at
            // the same time.
            var tavan = Sg.KriterEtki(k, 30m); // red sınırı aşıldı, etki tavanı −15
            app.Dogrula(tavan.Etki == -15m && tavan.Red, $"30 ölçümde kesinti en çok −15 ve red beklenir, bulunan {tavan.Etki} / {tavan.Red}");

            // Alt sınır: standart 70, tolerans 5, adım 5; kademe başı −2, en çok −12.
            var alt = new Kayit
            {
                ["standart_deger"] = 70m, ["tolerans"] = 5m, ["adim"] = 5m, ["yon"] = "alt_sinir",
                ["etki_turu"] = "fiyat_yuzde", ["kesinti_adim"] = 2m, ["max_kesinti"] = 12m,
                ["prim_uygula"] = 1L, ["prim_adim"] = 1m, ["max_prim"] = 5m,
            };
            // The expected values fit penalty steps counted upward and bonus steps counted
            // downward: 58 is 7 below 65 (70 − 5), which gives 2 steps × 2 = −4, while 86 is 11
            // above 75, which gives 2 full steps × 1 = +2.
            app.Dogrula(Sg.KriterEtki(alt, 58m).Etki == -4m, $"Çıtlak %58'de −4 beklenir, bulunan {Sg.KriterEtki(alt, 58m).Etki}");
            app.Dogrula(Sg.KriterEtki(alt, 86m).Etki == 2m, $"Çıtlak %86'da +2 prim beklenir, bulunan {Sg.KriterEtki(alt, 86m).Etki}");

            // Setting etki_turu to "yok" on the same record must cancel any effect even though the
            // measurement is out of range.
            alt["etki_turu"] = "yok";
            app.Dogrula(Sg.KriterEtki(alt, 58m).Etki == 0m, "Etkisiz kriterde etki 0 olmalı.");
        });

        d.Test("Nem düzeltmesi ve yabancı madde düşümü", app =>
        {
            var k = new Kayit { ["standart_nem"] = 25m, ["nem_tolerans"] = 0m, ["nem_yontemi"] = "agirlik_duzeltme", ["yabanci_madde_tolerans"] = 0.5m };
            // The nulls and zeros are the foreign-matter reading and the criterion kg deduction;
            // only moisture varies in this case.
            var n = Sg.KgHesapla(1000, k, 28m, null, 0m);
            // Weight correction: 1000 × (100 − 28) / (100 − 25) = 1000 × 72 / 75 = 960 kg.
            app.Dogrula(n.NemDuzeltilmis == 960 && n.Odenecek == 960, $"1.000 kg nem %28 → 960 kg beklenir, bulunan {n.NemDuzeltilmis}");

            var y = Sg.KgHesapla(1000, k, 28m, 1.5m, 0m);
            // Foreign matter 1.5 with tolerance 0.5 leaves 1 point excess, and 960 × 0.99 = 950.4,
            // which the test expects as 950 kg.
            app.Dogrula(y.YabanciFazla == 1 && y.Odenecek == 950, $"Yabancı madde %1,5 → %1 düşüm, 950 kg beklenir, bulunan {y.Odenecek}");

            var q = Sg.KgHesapla(1000, k, 28m, null, 2m); // kriterdeki kg düşümü %
            // A 2% criterion deduction is applied after moisture correction: 960 × 0.98 = 940.8,
            // expected as 941, which is consistent with rounding to whole kilograms.
            app.Dogrula(q.Odenecek == 941, $"Kriter kg düşümü %2 → 941 kg beklenir, bulunan {q.Odenecek}");

            // At 24% moisture, below the 25% standard, the weight must not be increased.
            var h = Sg.KgHesapla(1000, k, 24m, null, 0m);
            app.Dogrula(h.Odenecek == 1000, "Standart altı nemde düzeltme olmamalı.");

            // With price-based moisture handling, the weight stays unchanged and the penalty is
            // expected on price instead.
            k["nem_yontemi"] = "fiyat_kesinti";
            app.Dogrula(Sg.KgHesapla(1000, k, 28m, null, 0m).Odenecek == 1000, "Fiyat kesintisi yönteminde kg değişmemeli.");
        });

        d.Test("Kalibre dağılımı kalemleri böler, yuvarlama farkı en büyük dilime", app =>
        {
            // Net is 9000 − 9000 + 1000 → 1000 kg split by the three caliber shares below, with
            // the slip left in tartimda so nothing is finalised.
            var fis = new Sg.AlimGirdisi
            {
                CariId = Uretici(app, sgk: true), UrunId = Urun(app, "KK-S"), AlimTuru = "karma",
                Ambalaj = "dokme", DoluKg = 9000, BosKg = 8000, Durum = "tartimda",
            };
            fis.Olcum["nem"] = 25; fis.Olcum["so2"] = 1800; fis.Olcum["kusur"] = 5; fis.Olcum["kuf"] = 0; fis.Olcum["yabanci"] = 0.5m;
            // Three equal shares of 100 make each slice 333.33 kg before rounding.
            fis.Kalibre.Add(("1", 100m));
            fis.Kalibre.Add(("2", 100m));
            fis.Kalibre.Add(("3", 100m));
            fis.KalibreEmanet.Add("3"); // üçüncü kalibre emanet
            // AlimHazirla returns the header and item records that AlimDegerle prices; no slip id
            // is needed for this check.
            var (h, k) = Sg.AlimHazirla(app, fis);
            // Items are expected in the order the calibers were added, so index 2 is caliber "3",
            // the one marked emanet.
            app.Dogrula(k.Count == 3 && k[2].Tam("emanet") == 1 && k[0].Tam("emanet") == 0, "Üç kalibre kalemi ve 3. kalibrenin emanet olması beklenir.");
            var f = Sg.AlimDegerle(app, h, k);
            // The lambda parameter is named k2 because k already holds the item list from the
            // deconstruction.
            var kg = f.Kalemler.Select(k2 => k2.Ondalik("odenecek_kg")).ToList();
            // 3 × 333 = 999, so the remaining 1 kg goes to one slice; with all shares equal the
            // first slice receives it, giving 334/333/333.
            app.Dogrula(kg.Sum() == 1000 && kg[0] == 334 && kg[1] == 333 && kg[2] == 333,
                $"1.000 kg üç eşit dilimde 334/333/333 beklenir, bulunan {string.Join("/", kg)}");
            // An emanet item has no payable amount yet but still carries an estimated value.
            app.Dogrula(f.Kalemler[2].Ondalik("tutar") == 0 && f.Kalemler[2].Ondalik("tahmini_tutar") > 0,
                "Emanet kalemde tutar 0, tahmini değer dolu olmalı.");
            app.Dogrula(f.Kalemler[0].Ondalik("birim_fiyat") > f.Kalemler[2].Ondalik("birim_fiyat"),
                "1. kalibrenin birim fiyatı 3. kalibreden yüksek olmalı.");
        });

        d.Test("Randımana bağlı fıstık fiyatı iç fiyattan hesaplanır", app =>
        {
            var fistik = Bul(app, "urun", Urun(app, "AF-K"));
            // AF-K is priced from the published kernel price of AF-I, with no class.
            var baz = Baz(app, "AF-I", null); // yayındaki iç fiyat
            app.Dogrula(baz > 0, "İç fıstık için yayında fiyat olmalı.");
            // The last argument, 50, is the yield percentage; the two zeros are further numeric
            // inputs that this case leaves at zero.
            var f = Sg.KalemFiyat(app, fistik, null, Tr.Simdi(), 0, 0, 50m);
            // Expected base = kernel price × 0.5 (50% yield) × (1 − processing share / 100),
            // rounded to 2 decimals; the unit price is that base stepped to 0.05.
            var beklenen = Sg.Yuvarla(baz * 0.5m * (1 - fistik.Ondalik("isleme_payi") / 100m), 2);
            app.Dogrula(f.Hata == null && f.Baz == beklenen && f.Birim == Sg.AdimYuvarla(beklenen, 0.05m),
                $"Baz {beklenen} beklenir, bulunan {f.Baz} ({f.Hata})");

            // Without a yield value, no price may be produced, and the error text must mention
            // randıman.
            var r = Sg.KalemFiyat(app, fistik, null, Tr.Simdi(), 0, 0, null);
            app.Dogrula(r.Hata != null && r.Hata.Contains("randıman", StringComparison.Ordinal), "Randıman ölçülmeden fiyat hesaplanmamalı.");
        });

        d.Test("Fiyatlı alım: parti, makbuz kesintileri ve cari alacak", app =>
        {
            var cari = Uretici(app, sgk: true);
            // Net is 2000 kg, as Fis derives it from the full and tare weights.
            var fid = Fis(app, cari, "fiyatli", 2000); // 2.000 kg net, Standart, nem 25, kusur 5

            var fis = Bul(app, "alim_fisi", fid);
            // The raw price is the published Standart base stepped to 0.05, with no quality
            // adjustment because the default measurements sit within the criteria.
            var hamFiyat = Sg.AdimYuvarla(Baz(app, "KK-G", "Standart"), 0.05m);
            var brut = Sg.Yuvarla(2000 * hamFiyat, 2);
            // Fiş tamamlanmış ve brüt tutar hesaplanmış olmalı.
            app.Dogrula(fis.Metin("durum") == "tamamlandi" && fis.Ondalik("odenecek_kg") == 2000 && Yakin(fis.Ondalik("brut_tutar"), brut),
                $"2.000 kg × {hamFiyat} = {brut} beklenir, bulunan {fis["brut_tutar"]}");

            // Each completed priced slip should open exactly one raw batch linked by alim_fisi_id,
            // costed at the raw unit price.
            var partiler = app.Listele("parti", new Kosul { ["alim_fisi_id"] = fid });
            app.Dogrula(partiler.Count == 1 && partiler[0].Ondalik("giris_kg") == 2000 &&
                        Yakin(partiler[0].Ondalik("birim_maliyet"), hamFiyat),
                "Bir ham parti (2.000 kg, maliyet birim fiyat) açılmalı.");

            // The receipt link is read from the slip; Bul on an empty id is expected to return
            // null, which the next assertion would catch.
            var ma = app.Bul("makbuz", fis.Tam("makbuz_id"));
            app.Dogrula(ma != null && ma.Metin("durum") == "veri_hazir" && Yakin(ma.Ondalik("brut_tutar"), brut),
                "Makbuz verisi brüt tutarla oluşmalı.");
            // Withholding is 2% and SGK 1% of gross. For example, gross 100,000 gives 2,000 and
            // 1,000, so net is 97,000.
            var stopaj = Sg.Yuvarla(brut * 2m / 100, 2);
            var sgk = Sg.Yuvarla(brut / 100, 2);
            app.Dogrula(Yakin(ma!.Ondalik("stopaj"), stopaj) && Yakin(ma.Ondalik("sgk_kesinti"), sgk) &&
                        Yakin(ma.Ondalik("net_tutar"), brut - stopaj - sgk),
                $"Stopaj %2 ve SGK %1 kesilmeli, net {brut - stopaj - sgk} beklenir, bulunan {ma["net_tutar"]}");

            // Avans yoksa makbuz neti cariye alacak olarak yazılır.
            app.Dogrula(Yakin(Sg.Bakiye(app, cari), ma.Ondalik("net_tutar")), $"Cariye makbuz net tutarı kadar alacak yazılmalı, bakiye {Sg.Bakiye(app, cari)}");
            // Accepts three or more measurement rows, since the slip records at least these five
            // default measurements.
            app.Dogrula(app.Say("ekspertiz_olcum", new Kosul { ["alim_fisi_id"] = fid }) >= 3, "Ekspertiz ölçüm satırları yazılmalı.");
        });

        d.Test("Boş tartım yapılmadan fiş tamamlanamaz", app =>
        {
            var cari = Uretici(app, sgk: true);
            // A completed slip without a tare weight must be rejected before anything is created.
            var hata = Engellendi(() => Fis(app, cari, "fiyatli", 1500, bos: null));
            app.Dogrula(hata != null && hata.Contains("Boş tartım", StringComparison.Ordinal), $"Boş tartımsız tamamlama engellenmeli, ileti: {hata}");

            // Boş tartımı yapılmamış fiş tartımda olarak kaydedilebilir.
            var id = Fis(app, cari, "fiyatli", 1500, durum: "tartimda", bos: null);
            // A tartimda slip is saved but must not open a batch; batches are expected only on
            // completion.
            app.Dogrula(Bul(app, "alim_fisi", id).Metin("durum") == "tartimda" && app.Say("parti", new Kosul { ["alim_fisi_id"] = id }) == 0,
                "Tartımdaki fiş kaydedilmeli, parti açılmamalı.");

            // A tare of 99000 exceeds the 9500 full weight (8000 + 1500), so the error is expected
            // to name the full weighing.
            var hata2 = Engellendi(() => app.Kaydet("alim_fisi", new Kayit { ["bos_tarti_kg"] = 99000, ["durum"] = "tamamlandi" }, id));
            app.Dogrula(hata2 != null && hata2.Contains("Dolu tartım", StringComparison.Ordinal), $"Boş tartım dolu tartımdan büyükse engellenmeli, ileti: {hata2}");
        });

        d.Test("Red sınırını aşan fiyatlı alım yönetici onayı bekler", app =>
        {
            // The current manager user is kept so the session can be restored after acting as a
            // weighbridge user.
            var yonetici = app.Kimlik.Kullanici;
            var cari = Uretici(app, sgk: true);
            // Creates a user with the kantar role; _sira is incremented in the name and reused in
            // the login.
            var kantar = app.KullaniciOlustur($"Test Kantar {++_sira}", $"testkantar{_sira}@demo.local", "Demo1234", "kantar");
            app.Kimlik.OturumAc(kantar);
            long fid;
            // The finally block restores the manager session even if Fis throws, so later
            // assertions and tests do not run as the restricted user.
            try
            {
                // Kusur 27 red sınırını aşar.
                fid = Fis(app, cari, "fiyatli", 1800, kusur: 27);
            }
            finally { app.Kimlik.OturumAc(yonetici); }

            var fis = Bul(app, "alim_fisi", fid);
            // kusur 27 exceeds the red limit, so for this role the slip waits for approval with a
            // rejection suggestion instead of completing.
            app.Dogrula(fis.Metin("durum") == "onay_bekliyor" && fis.Bool("red_onerisi"),
                $"Kantar kullanıcısında red sınırı aşılınca fiş onay beklemeli, durum {fis.Metin("durum")}");
            // While awaiting approval, neither a batch nor a receipt may exist.
            app.Dogrula(app.Say("parti", new Kosul { ["alim_fisi_id"] = fid }) == 0 && Cevir.Bos(fis["makbuz_id"]),
                "Onay beklerken parti ve makbuz oluşmamalı.");

            // Yönetici aynı fişi onaylayıp tamamlar.
            app.Kaydet("alim_fisi", new Kayit { ["durum"] = "tamamlandi" }, fid);
            // The slip is reloaded because the manager's save changed the stored record.
            fis = Bul(app, "alim_fisi", fid);
            // red_onay is expected to be filled when a manager completes a slip that was flagged
            // for rejection.
            app.Dogrula(fis.Metin("durum") == "tamamlandi" && !Cevir.Bos(fis["red_onay"]) &&
                        app.Say("parti", new Kosul { ["alim_fisi_id"] = fid }) == 1,
                "Yönetici onayıyla fiş tamamlanmalı ve parti açılmalı.");
            // Even when approved, the defect penalty stays negative.
            app.Dogrula(fis.Ondalik("kalite_duzeltme_yuzde") < 0, $"Kusurlu tane kesintisi uygulanmalı, bulunan {fis["kalite_duzeltme_yuzde"]}");
        });

        d.Test("Emanet FIFO fiyatlama: kalite farkı korunur, fazlası engellenir", app =>
        {
            var cari = Uretici(app, sgk: true);
            // Dating the first slip two days back makes it the oldest, so FIFO pricing consumes it
            // first.
            var eski = Tr.TarihEkle(Tr.Bugun(), -2, "day") + " 10:00:00"; // En eski fiş önce fiyatlansın
            var f1 = Fis(app, cari, "emanet", 1000, kusur: 9, tarihSaat: eski); // kalite farkı −4,5
            Fis(app, cari, "emanet", 1000, kusur: 5);                            // kalite farkı yok
            // kusur 9 against the criterion gives a stored quality adjustment of −4.5%.
            var k1 = Bul(app, "alim_fisi", f1).Ondalik("kalite_duzeltme_yuzde");
            app.Dogrula(k1 == -4.5m, $"Kusur %9 → −4,5% kalite düzeltmesi beklenir, bulunan {k1}");

            // Both emanet slips of 1000 kg add up to the producer's 2000 kg held balance.
            app.Dogrula(Sg.EmanetKg(app, cari) == 2000, "Emanet bakiyesi 2.000 kg olmalı.");

            // Saving with durum onaylandi triggers the FIFO allocation and receipt creation in one
            // step.
            var eid = app.Kaydet("emanet_fiyatlama", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["cari_id"] = cari, ["urun_id"] = Urun(app, "KK-G"),
                ["istenen_kg"] = 1500m, ["durum"] = "onaylandi",
            });
            // Ordering by id ascending makes the item order match the allocation order for the
            // assertions below.
            var kalemler = app.Listele("fiyatlama_kalem", new Kosul { ["emanet_fiyatlama_id"] = eid }, "id ASC");
            var baz = Baz(app, "KK-G", "Standart");
            // FIFO with 1500 kg requested: the old slip is fully used (1000 kg), then 500 kg comes
            // from the newer one.
            app.Dogrula(kalemler.Count == 2 && kalemler[0].Ondalik("fiyatlanan_kg") == 1000 && kalemler[0].Tam("alim_fisi_id") == f1 &&
                        kalemler[1].Ondalik("fiyatlanan_kg") == 500,
                "FIFO: önce eski fişten 1.000, sonra 500 kg düşülmeli.");
            // 0.955 is 1 − 4.5%, so the old slip keeps its own quality adjustment when priced
            // later.
            var f1Baz = Sg.AdimYuvarla(baz * 0.955m, 0.05m);
            app.Dogrula(kalemler[0].Ondalik("kalite_duzeltme_yuzde") == -4.5m && kalemler[0].Ondalik("birim_fiyat") == f1Baz,
                $"Eski fişin kalite farkı korunmalı, birim {f1Baz} beklenir, bulunan {kalemler[0]["birim_fiyat"]}");

            // 2000 − 1500 leaves 500 kg held.
            var kalanBakiye = Sg.EmanetKg(app, cari);
            app.Dogrula(kalanBakiye == 500, $"Kalan emanet 500 kg olmalı, bulunan {kalanBakiye}");

            var fi = Bul(app, "emanet_fiyatlama", eid);
            // The receipt gross must equal the pricing total, within one kuruş.
            app.Dogrula(!Cevir.Bos(fi["makbuz_id"]) && Yakin(Bul(app, "makbuz", fi.Tam("makbuz_id")).Ondalik("brut_tutar"), fi.Ondalik("toplam_tutar")),
                "Onayda makbuz verisi fiyatlama tutarıyla oluşmalı.");

            // Only 500 kg remains, so requesting 600 must be refused.
            var fazla = Engellendi(() => app.Kaydet("emanet_fiyatlama", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["cari_id"] = cari, ["urun_id"] = Urun(app, "KK-G"),
                ["istenen_kg"] = 600m, ["durum"] = "onaylandi",
            }));
            app.Dogrula(fazla != null && fazla.Contains("Fazlası fiyatlanamaz", StringComparison.Ordinal),
                $"Bakiyeyi aşan fiyatlama engellenmeli, ileti: {fazla}");
        });

        d.Test("Fiyatlama iptali emanet bakiyesini ve makbuzu geri alır", app =>
        {
            var cari = Uretici(app, sgk: true);
            // Uses the default kusur 5, so no quality adjustment is involved.
            Fis(app, cari, "emanet", 1000);
            var id = app.Kaydet("emanet_fiyatlama", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["cari_id"] = cari, ["urun_id"] = Urun(app, "KK-G"),
                ["istenen_kg"] = 400m, ["durum"] = "onaylandi",
            });
            // 1000 − 400 = 600 kg held, and the priced part creates a positive balance owed to the
            // producer.
            app.Dogrula(Sg.EmanetKg(app, cari) == 600 && Sg.Bakiye(app, cari) > 0, "Fiyatlamadan sonra emanet 600 kg ve cari alacak olmalı.");

            // The receipt id is read before cancellation so its status can be checked afterwards.
            var makbuz = Bul(app, "emanet_fiyatlama", id).Tam("makbuz_id");
            // Approved pricing records cannot be deleted; cancellation goes through a status
            // change instead.
            var sil = Engellendi(() => app.Sil("emanet_fiyatlama", id));
            app.Dogrula(sil != null, "Onaylı fiyatlama silinememeli.");

            app.Kaydet("emanet_fiyatlama", new Kayit { ["durum"] = "iptal" }, id);
            // Cancelling must restore the full 1000 kg.
            app.Dogrula(Sg.EmanetKg(app, cari) == 1000, $"İptalden sonra emanet 1.000 kg'a dönmeli, bulunan {Sg.EmanetKg(app, cari)}");
            // The producer balance returning to exactly 0 means the receipt's credit was fully
            // reversed.
            app.Dogrula(Bul(app, "makbuz", makbuz).Metin("durum") == "iptal" && Sg.Bakiye(app, cari) == 0,
                $"Makbuz iptal olmalı ve cari alacak kalkmalı, bakiye {Sg.Bakiye(app, cari)}");

            // Moving a cancelled pricing back to approved must be refused with the "yeniden
            // açılamaz" message.
            var yeniden = Engellendi(() => app.Kaydet("emanet_fiyatlama", new Kayit { ["durum"] = "onaylandi" }, id));
            app.Dogrula(yeniden != null && yeniden.Contains("yeniden açılamaz", StringComparison.Ordinal), "İptal fiyatlama yeniden açılamamalı.");
        });

        d.Test("Makbuz mahsubu: borçlu üreticide avans kapanır", app =>
        {
            // Advance limit 100,000, enough for the 50,000 advance below.
            var cari = Uretici(app, 100000, sgk: true);
            // 50.000 ₺ avans → bakiye −50.000.
            var avans = app.Kaydet("cari_hareket", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["cari_id"] = cari, ["tur"] = "avans", ["tutar"] = 50000m,
                ["odeme_sekli"] = "nakit", ["vade_tarihi"] = Tr.TarihEkle(Tr.Bugun(), 30, "day"),
            });
            // An advance makes the producer a debtor: the balance is −50,000 and the open advance
            // is 50,000.
            app.Dogrula(Sg.Bakiye(app, cari) == -50000 && Sg.AcikAvans(app, cari) == 50000, "Avanstan sonra üretici 50.000 ₺ borçlu olmalı.");

            // Fiyatlı alımın makbuzunda açık avans mahsup edilir.
            var fid = Fis(app, cari, "fiyatli", 2000);
            var fis = Bul(app, "alim_fisi", fid);
            var ma = Bul(app, "makbuz", fis.Tam("makbuz_id"));
            // The full 50,000 advance is offset because the receipt net exceeds it; the cash
            // payable is net − 50,000.
            app.Dogrula(ma.Ondalik("mahsup_tutar") == 50000 && Yakin(ma.Ondalik("odenecek_nakit"), ma.Ondalik("net_tutar") - 50000),
                $"Mahsup 50.000 ₺, ödenecek nakit net − 50.000 olmalı, bulunan {ma["mahsup_tutar"]}");

            // Offsetting marks the advance row kapandi, so no open advance remains.
            app.Dogrula(Bul(app, "cari_hareket", avans).Bool("kapandi") && Sg.AcikAvans(app, cari) == 0, "Avans satırı mahsup edildi (kapandı) olmalı.");
            // The balance becomes net − 50,000: the receipt credit less the closed advance.
            app.Dogrula(Yakin(Sg.Bakiye(app, cari), ma.Ondalik("net_tutar") - 50000), $"Bakiye net − avans olmalı, bulunan {Sg.Bakiye(app, cari)}");
        });

        d.Test("Avans limiti aşımını yalnız yönetici girer", app =>
        {
            var yonetici = app.Kimlik.Kullanici;
            // A limit of 10,000 makes the 8,000 advance allowed and a further 5,000 debt exceed
            // it.
            var cari = Uretici(app, 10000, sgk: true);
            var muh = app.KullaniciOlustur($"Test Muhasebe {++_sira}", $"testmuh{_sira}@demo.local", "Demo1234", "muhasebe");
            app.Kimlik.OturumAc(muh);
            // uyari is assigned inside try; it stays definitely assigned for the assertion because
            // an exception would skip the assertion entirely.
            string? uyari; try
            {
                 app.Kaydet("cari_hareket", new Kayit
                 {
                     ["tarih"] = Tr.Bugun(), ["cari_id"] = cari, ["tur"] = "avans", ["tutar"] = 8000m, ["odeme_sekli"] = "nakit",
                 });
                 // 8,000 + 5,000 = 13,000 > 10,000, so this entry by a muhasebe user must be
                 // blocked.
                 uyari = Engellendi(() => app.Kaydet("cari_hareket", new Kayit
                 {
                     ["tarih"] = Tr.Bugun(), ["cari_id"] = cari, ["tur"] = "girdi_borcu", ["tutar"] = 5000m, ["girdi_aciklama"] = "10 çuval gübre",
                 }));
            }
            finally { app.Kimlik.OturumAc(yonetici); }
            app.Dogrula(uyari != null && uyari.Contains("Avans limiti aşılıyor", StringComparison.Ordinal),
                $"Limit aşan girdi borcu muhasebede engellenmeli, ileti: {uyari}");

            // Yönetici aynı hareketi girebilmeli; hareket onaylayanla kaydedilir.
            var id = app.Kaydet("cari_hareket", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["cari_id"] = cari, ["tur"] = "girdi_borcu", ["tutar"] = 5000m, ["girdi_aciklama"] = "10 çuval gübre",
            });
            // The same entry by the manager is accepted and recorded with an approver; the open
            // advance becomes 8,000 + 5,000 = 13,000.
            app.Dogrula(!Cevir.Bos(Bul(app, "cari_hareket", id)["onaylayan"]) && Sg.AcikAvans(app, cari) == 13000,
                "Yönetici girişi onaylayanla kaydedilmeli, açık avans 13.000 olmalı.");
        });

        d.Test("Faturalı (VKN'li) cariden alımda makbuz ve stopaj yok", app =>
        {
            // A tuccar type with a VKN stands for an invoicing supplier.
            var cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Test Tüccar " + ++_sira, ["tur"] = "tuccar", ["tckn_vkn"] = Demo.Vkn() });
            var fid = Fis(app, cari, "fiyatli", 1000);

            var fis = Bul(app, "alim_fisi", fid);
            // No producer receipt is expected for this supplier type, both on the slip and by
            // query.
            app.Dogrula(Cevir.Bos(fis["makbuz_id"]) && app.Say("makbuz", new Kosul { ["alim_fisi_id"] = fid }) == 0,
                "Faturalı alımda müstahsil makbuzu oluşmamalı.");
            // The variable named ma here holds current-account movements of type fatura_alacak,
            // not a receipt.
            var ma = app.Listele("cari_hareket", new Kosul { ["alim_fisi_id"] = fid, ["tur"] = "fatura_alacak" });
            // The credit equals gross because no withholding or SGK is deducted.
            app.Dogrula(ma.Count == 1 && Yakin(ma[0].Ondalik("alacak"), fis.Ondalik("brut_tutar")),
                "Faturalı alım alacağı brüt tutar (stopajsız) olmalı.");

            // VKN'li cariye elle makbuz girilemez.
            var fatura = Engellendi(() => app.Kaydet("makbuz", new Kayit
                { ["tarih"] = Tr.Bugun(), ["cari_id"] = cari }, null, new[]
                    { new Kayit { ["urun_id"] = Urun(app, "KK-G"), ["kg"] = 100m, ["birim_fiyat"] = 100m } }));
            app.Dogrula(fatura is not null, "VKN'li cariye elle makbuz engellenmeli.");
        });

        d.Test("Analiz limit aşımı partiyi bloke eder, düzelince kalkar", app =>
        {
            // An opening batch of 1000 kg at 150 per kg, class "2", with no analysis yet.
            var parti = Parti(app, "KK-S", 1000, 150, "2");
            var analiz = app.Kaydet("analiz", new Kayit
            {
                ["parti_id"] = parti, ["hedef_pazar"] = "ab", ["numune_tarihi"] = Tr.Bugun(),
                ["afla_b1"] = 3m, ["afla_toplam"] = 3.5m, ["ota"] = 2m,
            });
            // The analysis result and the batch are both reloaded, since saving the analysis is
            // expected to update the batch.
            var a = Bul(app, "analiz", analiz);
            var p = Bul(app, "parti", parti);
            // Per the message, B1 3 exceeds a limit of 2, so the result is uygun_degil and the
            // block reason begins with "Analiz ".
            app.Dogrula(a.Metin("sonuc") == "uygun_degil" && p.Bool("bloke") && p.Metin("bloke_nedeni").StartsWith("Analiz ", StringComparison.Ordinal),
                "Aflatoksin B1 3 > 2 → uygun değil ve otomatik blokaj beklenir.");
            app.Dogrula(Sg.IhracatEngel(app, p) != null, "Bloke parti ihracata uygun sayılmamalı.");

            // Lowering B1 to 1.5 on the same analysis must lift only the automatic block and mark
            // the batch suitable with a validity date.
            app.Kaydet("analiz", new Kayit { ["afla_b1"] = 1.5m }, analiz);
            p = Bul(app, "parti", parti);
            app.Dogrula(!p.Bool("bloke") && p.Metin("analiz_durumu") == "uygun" && !Cevir.NullVeyaBos(p["analiz_gecerlilik"]) && Sg.IhracatEngel(app, p) == null,
                "Düzelen analizde otomatik blokaj kalkmalı ve parti uygun olmalı.");
        });

        d.Test("İhracat sevkiyatı uygunsuz partiyi kabul etmez", app =>
        {
            var parti = Parti(app, "KK-S", 800, 150, "3");
            var alici = app.Kaydet("cari", new Kayit { ["unvan"] = "Test İhracat Alıcısı " + ++_sira, ["tur"] = "ihracatci", ["ulke"] = "Almanya" });
            // The same item array is reused for both the rejected and the planned shipment.
            var kalem = new[] { new Kayit { ["parti_id"] = parti, ["kg"] = 500m, ["birim_fiyat"] = 6m } };

            // The batch has no analysis, so adding it to a dispatched export shipment must fail.
            var sevk = Engellendi(() => app.Kaydet("sevkiyat", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["tur"] = "ihracat", ["musteri_id"] = alici, ["doviz"] = "USD", ["kur"] = 41m, ["durum"] = "sevk_edildi",
            }, null, kalem));
            app.Dogrula(sevk != null && sevk.Contains("ihracat sevkiyatına alınamaz", StringComparison.Ordinal),
                $"Analizsiz parti ihracat sevkiyatına alınmamalı, ileti: {sevk}");

            // A planned shipment accepts the unsuitable batch, since the suitability check is
            // expected only at dispatch.
            var id = app.Kaydet("sevkiyat", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["tur"] = "ihracat", ["musteri_id"] = alici, ["doviz"] = "USD", ["kur"] = 41m, ["durum"] = "planlandi",
            }, null, kalem);
            // Planned shipments do not reduce remaining stock.
            app.Dogrula(Bul(app, "parti", parti).Ondalik("kalan_kg") == 800, "Planlı sevkiyat stoktan düşmemeli.");

            // Changing the planned shipment to dispatched applies the same check and must fail.
            var sevk2 = Engellendi(() => app.Kaydet("sevkiyat", new Kayit { ["durum"] = "sevk_edildi" }, id));
            app.Dogrula(sevk2 != null, "Planlı sevkiyat uygunsuz partiyle sevk edilememeli.");
            // Cancelling the planned shipment leaves no open record behind.
            app.Kaydet("sevkiyat", new Kayit { ["durum"] = "iptal" }, id);
        });

        d.Test("Sevkiyat stoktan düşer, maliyet ve brüt kâr hesaplanır", app =>
        {
            // Cost 100 per kg, so the expected cost and profit below are easy to trace.
            var parti = Parti(app, "KK-G", 1000, 100, "Standart");
            var musteri = Musteri(app);
            var id = app.Kaydet("sevkiyat", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["tur"] = "yurt_ici", ["musteri_id"] = musteri, ["doviz"] = "TRY", ["durum"] = "sevk_edildi",
            }, null, new[] { new Kayit { ["parti_id"] = parti, ["kg"] = 400m, ["birim_fiyat"] = 150m } });
            var s = Bul(app, "sevkiyat", id);
            app.Dogrula(Bul(app, "parti", parti).Ondalik("kalan_kg") == 600, "Sevkten sonra parti kalanı 600 kg olmalı.");
            // 400 × 150 = 60,000 sales; 400 × 100 = 40,000 cost; profit 20,000; 1% VAT = 600.
            app.Dogrula(s.Ondalik("ara_toplam") == 60000 && s.Ondalik("maliyet_toplam") == 40000 && s.Ondalik("brut_kar") == 20000 && s.Ondalik("kdv") == 600,
                $"Tutar 60.000, maliyet 40.000, brüt kâr 20.000, KDV %1 = 600 beklenir; bulunan {s["ara_toplam"]} / {s["maliyet_toplam"]} / {s["kdv"]}");
            // The customer owes sales plus VAT: −(60,000 + 600) = −60,600.
            app.Dogrula(Sg.Bakiye(app, musteri) == -60600, $"Müşteriye 60.600 ₺ satış borcu yazılmalı, bakiye {Sg.Bakiye(app, musteri)}");

            // Only 600 kg remains after the first shipment, so 700 kg must be refused.
            var fazla = Engellendi(() => app.Kaydet("sevkiyat", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["tur"] = "yurt_ici", ["musteri_id"] = musteri, ["durum"] = "sevk_edildi",
            }, null, new[] { new Kayit { ["parti_id"] = parti, ["kg"] = 700m, ["birim_fiyat"] = 150m } }));
            app.Dogrula(fazla != null && fazla.Contains("sevk edilemez", StringComparison.Ordinal), "Kalanı aşan sevk engellenmeli.");

            // Cancelling the dispatched shipment must restore the 400 kg and clear the customer's
            // debt.
            app.Kaydet("sevkiyat", new Kayit { ["durum"] = "iptal" }, id);
            app.Dogrula(Bul(app, "parti", parti).Ondalik("kalan_kg") == 1000 && Sg.Bakiye(app, musteri) == 0, "İptalde stok ve cari geri alınmalı.");
        });

        d.Test("İşleme emri: fire, randıman ve maliyet dağıtımı", app =>
        {
            var p1 = Parti(app, "KU-S", 1000, 100, "8");
            var p2 = Parti(app, "KU-S", 1000, 110, "8");
            // Input 2000 kg; outputs 1800 kg product plus 100 kg by-product, so 100 kg is loss.
            var id = app.Kaydet("isleme_emri", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["islem_turu"] = "yikama_kurutma", ["iscilik"] = 10000m, ["dagitim_yontemi"] = "kg", ["durum"] = "tamamlandi",
            }, null, new[]
            {
                new Kayit { ["yon"] = "girdi", ["parti_id"] = p1, ["kg"] = 1000m },
                new Kayit { ["yon"] = "girdi", ["parti_id"] = p2, ["kg"] = 1000m },
                new Kayit { ["yon"] = "cikti", ["urun_id"] = Urun(app, "KU-M"), ["sinif_kodu"] = "8", ["kg"] = 1800m, ["satis_degeri"] = 130m },
                new Kayit { ["yon"] = "yan_urun", ["urun_id"] = Urun(app, "YU-US"), ["kg"] = 100m, ["satis_degeri"] = 5m },
            });
            var emir = Bul(app, "isleme_emri", id);
            // Loss is 2000 − 1900 = 100 kg (5% of input); yield is 1800 / 2000 = 90%.
            app.Dogrula(emir.Ondalik("fire_kg") == 100 && emir.Ondalik("fire_yuzde") == 5 && emir.Ondalik("randiman") == 90,
                $"Fire 100 kg (%5), randıman %90 beklenir; bulunan {emir["fire_kg"]} / {emir["randiman"]}");
            // Input cost 1000 × 100 + 1000 × 110 = 210,000, plus labour 10,000, minus by-product
            // value 100 × 5 = 500.
            app.Dogrula(emir.Ondalik("toplam_maliyet") == 219500, $"Maliyet 210.000 + 10.000 − 500 = 219.500 beklenir, bulunan {emir["toplam_maliyet"]}");
            app.Dogrula(Bul(app, "parti", p1).Ondalik("kalan_kg") == 0 && Bul(app, "parti", p2).Ondalik("kalan_kg") == 0, "Girdi partileri tükenmeli.");

            var cikti = app.Listele("parti", new Kosul { ["isleme_emri_id"] = id, ["tur"] = "mamul" });
            // 219,500 / 1800 = 121.944…, stored as 121.94; the raw-equivalent factor 2000 / 1800 ≈
            // 1.111.
            app.Dogrula(cikti.Count == 1 && cikti[0].Ondalik("giris_kg") == 1800 && cikti[0].Ondalik("birim_maliyet") == 121.94m &&
                        Yakin(cikti[0].Ondalik("ham_esdeger_katsayi"), 1.111m, 0.001m),
                "Çıktı partisi 1.800 kg, 121,94 ₺/kg, ham eşdeğer 1,111 beklenir; bulunan " +
                (cikti.Count > 0 ? $"{cikti[0]["birim_maliyet"]} / {cikti[0]["ham_esdeger_katsayi"]}" : "yok"));

            // p1 was fully consumed above, so even 10 kg must be refused with "işlenemez".
            var bos = Engellendi(() => app.Kaydet("isleme_emri", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["islem_turu"] = "ayiklama", ["durum"] = "tamamlandi",
            }, null, new[]
            {
                new Kayit { ["yon"] = "girdi", ["parti_id"] = p1, ["kg"] = 10m },
                new Kayit { ["yon"] = "cikti", ["urun_id"] = Urun(app, "KU-M"), ["kg"] = 10m },
            }));
            app.Dogrula(bos != null && bos.Contains("işlenemez", StringComparison.Ordinal), $"Kalanı olmayan partiden işleme engellenmeli, ileti: {bos}");

            // Cancelling returns the input stock and removes the batches the order created.
            app.Kaydet("isleme_emri", new Kayit { ["durum"] = "iptal" }, id);
            app.Dogrula(Bul(app, "parti", p1).Ondalik("kalan_kg") == 1000 && app.Say("parti", new Kosul { ["isleme_emri_id"] = id }) == 0,
                "İptalde girdi stoku geri gelmeli, oluşan partiler kalkmalı.");
        });

        d.Test("Birleştirme: seyreltme yasağı ve ağırlıklı maliyet", app =>
        {
            // Creates a KK-M batch in class "2" with an EU analysis whose total aflatoxin is B1 +
            // 0.5, so only B1 differs between batches.
            long AnalizliParti(decimal kg, decimal birim, decimal b1)
            {
                var id = Parti(app, "KK-M", kg, birim, "2");
                app.Kaydet("analiz", new Kayit
                {
                    ["parti_id"] = id, ["hedef_pazar"] = "ab", ["numune_tarihi"] = Tr.Bugun(),
                    ["afla_b1"] = b1, ["afla_toplam"] = b1 + 0.5m, ["ota"] = 1m, ["so2"] = 1800m,
                });
                return id;
            }

            var p1 = AnalizliParti(1000, 200, 1);
            var p2 = AnalizliParti(500, 230, 1.2m);
            // B1 of 3 makes this batch unsuitable, as in the analysis test, so including it must
            // be refused as dilution.
            var p3 = AnalizliParti(400, 150, 3);
            // BirlestirmeYap takes loaded batch records rather than ids.
            var uc = new[] { p1, p2, p3 }.Select(x => Bul(app, "parti", x)).ToList();
            var hata = Engellendi(() => IhracatSayfasi.BirlestirmeYap(app, uc, "ab"));
            app.Dogrula(hata != null && hata.Contains("seyreltme", StringComparison.Ordinal), $"Uygunsuz parti birleştirmeye alınmamalı, ileti: {hata}");

            // Merging only the two suitable batches succeeds and returns the new batch id.
            var yeni = IhracatSayfasi.BirlestirmeYap(app, new[] { p1, p2 }.Select(x => Bul(app, "parti", x)).ToList(), "ab");
            var birlesik = Bul(app, "parti", yeni);
            // The weighted cost is (1000 × 200 + 500 × 230) / 1500 = 315,000 / 1500 = 210.
            app.Dogrula(birlesik.Metin("tur") == "ihracat" && birlesik.Ondalik("giris_kg") == 1500 && birlesik.Ondalik("birim_maliyet") == 210,
                $"Birleşik parti 1.500 kg, 210 ₺/kg beklenir; bulunan {birlesik["giris_kg"]} / {birlesik["birim_maliyet"]}");
            // The merged batch starts without an analysis, so export stays blocked until a new one
            // is recorded.
            app.Dogrula(birlesik.Metin("analiz_durumu") == "yapilmadi" && Sg.IhracatEngel(app, birlesik) != null,
                "Ayar gereği birleşik partiye yeni analiz zorunlu olmalı.");
            app.Dogrula(Bul(app, "parti", p1).Ondalik("kalan_kg") == 0 && Bul(app, "parti", p2).Ondalik("kalan_kg") == 0, "Birleşen partiler tükenmeli.");
            // Tracing back from the merged batch should list three batch entries: itself and its
            // two sources.
            app.Dogrula(Sg.GeriIzle(app, yeni).Count(x => x.Tur == "Parti") == 3, "Geri izlemede birleşik parti ve iki kaynak parti görünmeli.");
        });

        d.Test("Açık pozisyon: emanet mal işlenip satılınca kendi mal eksiye düşer", app =>
        {
            // Recomputes the position each call, so each checkpoint sees the effect of the
            // preceding step.
            Sg.PozisyonGrubu? DigerGrup() => Sg.Pozisyon(app, null).Gruplar.FirstOrDefault(x => x.Grup == "diger");

            // Both products are in the diger group; the exact figures asserted below assume this
            // test's stock is the only stock in that group.
            var ham = app.Kaydet("urun", new Kayit
            {
                ["kod"] = "TST-H", ["ad"] = "Test kuru incir", ["urun_grubu"] = "diger", ["tur"] = "ham",
                ["fiyat_yontemi"] = "sinif_bazli", ["nem_yontemi"] = "yok", ["ham_esdeger_katsayi"] = 1m,
            });
            var mamul = app.Kaydet("urun", new Kayit
            {
                ["kod"] = "TST-M", ["ad"] = "Test işlenmiş incir", ["urun_grubu"] = "diger", ["tur"] = "mamul",
                ["fiyat_yontemi"] = "sinif_bazli", ["nem_yontemi"] = "yok", ["ham_esdeger_katsayi"] = 1m,
            });
            var cari = Uretici(app, sgk: true);
            // Net is 9000 − 8000 = 1000 kg; no measurements are given, and the product has no
            // moisture handling.
            var fid = Sg.AlimOlustur(app, new Sg.AlimGirdisi
            {
                CariId = cari, UrunId = ham, AlimTuru = "emanet", Ambalaj = "dokme",
                DoluKg = 9000, BosKg = 8000, Durum = "tamamlandi", DepoId = Depo(app, "MRK"),
            });
            var g1 = DigerGrup();
            // Held goods count as physical stock but not as own goods, so own goods are 0 and not
            // negative.
            app.Dogrula(g1 != null && g1.Fiziksel == 1000 && g1.Emanet == 1000 && g1.KendiMal == 0 && !g1.KendiMalEksi,
                "Emanet alımda fiziksel 1.000, emanet 1.000, kendi mal 0 beklenir.");

            // The emanet purchase is expected to have opened a batch linked to the slip.
            var hamParti = app.Listele("parti", new Kosul { ["alim_fisi_id"] = fid }).First();
            app.Kaydet("isleme_emri", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["islem_turu"] = "ayiklama", ["durum"] = "tamamlandi",
            }, null, new[]
            {
                new Kayit { ["yon"] = "girdi", ["parti_id"] = hamParti.Id, ["kg"] = 1000m },
                new Kayit { ["yon"] = "cikti", ["urun_id"] = mamul, ["kg"] = 950m, ["satis_degeri"] = 80m },
            });
            var g2 = DigerGrup()!;
            // Processing 1000 into 950 should keep the raw equivalent near 1000 kg; the 0.6 kg
            // tolerance allows for rounding of the output factor.
            app.Dogrula(Yakin(g2.Fiziksel, 1000, 0.6m) && g2.KendiMal > -0.5m, $"İşleme ham eşdeğeri korur: fiziksel ≈ 1.000 kg, bulunan {g2.Fiziksel}");

            var mamulParti = app.Listele("parti", new Kosul { ["urun_id"] = mamul }).First();
            app.Kaydet("sevkiyat", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["tur"] = "yurt_ici", ["musteri_id"] = Musteri(app), ["durum"] = "sevk_edildi",
            }, null, new[] { new Kayit { ["parti_id"] = mamulParti.Id, ["kg"] = 950m, ["birim_fiyat"] = 90m } });
            var g3 = DigerGrup()!;
            // After the 950 kg is sold, nothing physical remains while 1000 kg is still owed to
            // the producer, so own goods fall to about −1000 and are flagged negative.
            app.Dogrula(g3.KendiMalEksi && Yakin(g3.KendiMal, -1000, 0.6m), $"Emanet mal satılınca kendi mal −1.000 kg olmalı, bulunan {g3.KendiMal}");
        });

        d.Test("Fiyat listesi yüzdeyle kopyalanır, değişim yazılır", app =>
        {
            // Copying with +5% to today must be refused because a published list already exists
            // for today.
            var hata = Engellendi(() => Sg.ListeKopyala(app, 5, null));
            app.Dogrula(hata != null && hata.Contains("zaten var", StringComparison.Ordinal), $"Bugün yayında liste varken kopyalama engellenmeli, ileti: {hata}");

            var yarin = Tr.TarihEkle(Tr.Bugun(), 1, "day");
            // The list valid tomorrow supplies the previous prices that the copy is compared
            // against.
            var liste = Sg.GecerliListe(app, yarin);
            var onceki = app.Kalemler("fiyat_listesi", liste.Id)
                .First(k => k.Tam("urun_id") == Urun(app, "KK-G") && k.Metin("sinif_kodu") == "Standart").Ondalik("baz_fiyat");
            // The copy, dated tomorrow, raises prices by 5% and returns the new list id.
            var yeni = Sg.ListeKopyala(app, 5, yarin);
            var kalem = app.Kalemler("fiyat_listesi", yeni)
                .First(x => x.Tam("urun_id") == Urun(app, "KK-G") && x.Metin("sinif_kodu") == "Standart");
            // The expected price is the old price × 1.05, stepped to 0.05.
            var beklenen = Sg.AdimYuvarla(onceki * 1.05m, 0.05m);
            app.Dogrula(kalem.Ondalik("baz_fiyat") == beklenen, $"Yeni baz {beklenen} beklenir, bulunan {kalem["baz_fiyat"]}");
            // The change is checked within 0.06 because step rounding moves the exact 5% slightly.
            app.Dogrula(kalem.Ondalik("onceki_fiyat") == onceki && Yakin(kalem.Ondalik("degisim_yuzde"), 5, 0.06m),
                $"Önceki fiyat ve +%5 değişim yazılmalı, bulunan {kalem["degisim_yuzde"]}");
            // Deleting the copy keeps later tests using the same price list.
            app.Sil("fiyat_listesi", yeni);
        });

        d.Test("e-Müstahsil'e aktarılmış makbuzun fişi iptal edilemez", app =>
        {
            var cari = Uretici(app, sgk: true);
            var id = Fis(app, cari, "fiyatli", 1000);
            var mk = Bul(app, "alim_fisi", id).Tam("makbuz_id");
            // Setting the receipt to aktarildi simulates a transfer and locks the slip and the
            // receipt.
            app.Kaydet("makbuz", new Kayit { ["durum"] = "aktarildi" }, mk);

            var iptal = Engellendi(() => app.Kaydet("alim_fisi", new Kayit { ["durum"] = "iptal" }, id));
            app.Dogrula(iptal != null && iptal.Contains("e-Müstahsil", StringComparison.Ordinal), $"Aktarılmış makbuzun fişi iptal edilememeli, ileti: {iptal}");

            var sil = Engellendi(() => app.Sil("makbuz", mk));
            app.Dogrula(sil != null, "Aktarılmış makbuz silinememeli.");

            // Approval requires the e-Müstahsil number, so the status change alone must fail.
            var onay = Engellendi(() => app.Kaydet("makbuz", new Kayit { ["durum"] = "gib_onayli" }, mk));
            app.Dogrula(onay != null && onay.Contains("numarasını", StringComparison.Ordinal), "GİB numarasız onaylı duruma geçilmemeli.");

            // Supplying the number makes the same transition allowed.
            app.Kaydet("makbuz", new Kayit { ["durum"] = "gib_onayli", ["emustahsil_no"] = "GIB2026000000123" }, mk);
            app.Dogrula(Bul(app, "makbuz", mk).Metin("durum") == "gib_onayli", "GİB numarasıyla onaylı duruma geçmeli.");
        });

        d.Test("Sayım farkı ve transfer partiyi günceller", app =>
        {
            var parti = Parti(app, "KK-G", 1000, 120, "Standart");
            app.Kaydet("stok_hareket", new Kayit
                { ["tarih"] = Tr.Bugun(), ["tur"] = "sayim_farki", ["parti_id"] = parti, ["kg"] = -30m, ["aciklama"] = "Test sayımı" });
            app.Kaydet("stok_hareket", new Kayit
                { ["tarih"] = Tr.Bugun(), ["tur"] = "fire", ["parti_id"] = parti, ["kg"] = 20m, ["aciklama"] = "Test firesi" });
            // 1000 − 30 − 20 = 950 kg: a negative count difference and a fire both reduce the
            // remainder.
            app.Dogrula(Bul(app, "parti", parti).Ondalik("kalan_kg") == 950,
                $"Sayım −30 ve fire 20 → kalan 950 kg beklenir, bulunan {Bul(app, "parti", parti)["kalan_kg"]}");

            // A transfer has no kg; it moves the whole batch to the target depot.
            var transfer = app.Kaydet("stok_hareket", new Kayit
                { ["tarih"] = Tr.Bugun(), ["tur"] = "transfer", ["parti_id"] = parti, ["hedef_depo_id"] = Depo(app, "AKC"), ["aciklama"] = "Test transferi" });
            app.Dogrula(Bul(app, "parti", parti).Tam("depo_id") == Depo(app, "AKC"), "Transferle parti deposu değişmeli.");
            // Deleting the transfer movement reverts the batch to MRK.
            app.Sil("stok_hareket", transfer);
            app.Dogrula(Bul(app, "parti", parti).Tam("depo_id") == Depo(app, "MRK"), "Transfer silinince parti eski depoya dönmeli.");

            // A 2000 kg loss would take the 950 kg remainder negative.
            var asiri = Engellendi(() => app.Kaydet("stok_hareket", new Kayit
                { ["tarih"] = Tr.Bugun(), ["tur"] = "fire", ["parti_id"] = parti, ["kg"] = 2000m, ["aciklama"] = "Aşırı fire" }));
            app.Dogrula(asiri != null && asiri.Contains("eksiye", StringComparison.Ordinal), $"Kalanı aşan fire engellenmeli, ileti: {asiri}");

            // A count correction without aciklama must be refused.
            var aciklamasiz = Engellendi(() => app.Kaydet("stok_hareket", new Kayit
                { ["tarih"] = Tr.Bugun(), ["tur"] = "sayim_farki", ["parti_id"] = parti, ["kg"] = 5m }));
            app.Dogrula(aciklamasiz != null, "Açıklamasız düzeltme engellenmeli.");
        });

        d.Test("Komisyon köy aracısına alacak yazılır", app =>
        {
            // A village intermediary with a 2% commission; the producer below is linked to it.
            var araci = app.Kaydet("cari", new Kayit
            {
                ["unvan"] = "Test Aracı " + ++_sira, ["tur"] = "koy_aracisi", ["tckn_vkn"] = "10000000146",
                ["komisyon_yontemi"] = "yuzde", ["komisyon_degeri"] = 2m,
            });
            var cari = Uretici(app, komisyoncu: araci, sgk: true);
            var fid = Fis(app, cari, "fiyatli", 1000);
            var fis = Bul(app, "alim_fisi", fid);
            // Commission = gross × 2 / 100, rounded to 2 decimals.
            var komisyon = Sg.Yuvarla(fis.Ondalik("brut_tutar") * 2 / 100, 2);
            app.Dogrula(fis.Tam("komisyoncu_id") == araci && fis.Ondalik("komisyon_tutar") == komisyon,
                $"Komisyon %2 = {komisyon} beklenir, bulunan {fis["komisyon_tutar"]}");
            // The intermediary's balance equals the commission, as its only movement.
            app.Dogrula(Sg.Bakiye(app, araci) == komisyon, $"Köy aracısına komisyon alacağı yazılmalı, bakiye {Sg.Bakiye(app, araci)}");

            var parti = app.Listele("parti", new Kosul { ["alim_fisi_id"] = fid }).First();
            // The batch unit cost includes commission: (gross + commission) / 1000 kg.
            app.Dogrula(Yakin(parti.Ondalik("birim_maliyet"), Sg.Yuvarla((fis.Ondalik("brut_tutar") + komisyon) / 1000, 2)),
                $"Komisyon parti maliyetine eklenmeli, bulunan {parti["birim_maliyet"]}");

            // A producer is not a village intermediary, so setting it as its own broker must be
            // refused.
            var hata = Engellendi(() => app.Kaydet("cari", new Kayit { ["komisyoncu_id"] = cari }, cari));
            app.Dogrula(hata != null, "Köy aracısı olmayan cari komisyoncu seçilememeli.");
        });
    }
}
