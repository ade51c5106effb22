/*
 * Builds the read-only report pages: unpriced consignment ageing, open advances, open position and
 * price sensitivity, stock valuation, exchange registration, a counterparty statement, lot
 * traceability and village-broker commissions. Each page method takes the app and a page context,
 * queries data through app.Db or helpers on Sg, and turns rows into object arrays. It then wraps
 * them in Ui tables, cards and hints and returns the layout as an object. Three data methods
 * (EmanetYaslari, BorsaListesi, Ekstre) are separate from their pages, so the screen and its Excel
 * export read the same list. Pages with a selector write the choice into b.Parametreler and call
 * b.Yenile, so the method runs again with the new parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SergiPro
{
    /// <summary>
    /// Stateless holder of the report pages; nothing is cached between calls, so each page rebuilds
    /// its data on every refresh.
    /// </summary>
    public static class SgRaporlar
    {
        /// <summary>
        /// Labels for the four age buckets; the index matches the slot in EmanetYasi.Kova and the
        /// totals in EmanetYaslandirma. The length must stay 4, since EmanetYaslandirma indexes
        /// Kova with it.
        /// </summary>
        public static readonly string[] KovaAdlari = { "0-30 gün", "31-60", "61-90", "90+" };

        /// <summary>Emanet yaşlandırma: cari bazında kalan emanet kg, kova, en eski yaş ve kalan kg üzerinden güncel
        /// fiyatla (baz fiyat × alım anındaki kalite düzeltmesi) oluşacak borç yükü.</summary>
        public sealed class EmanetYasi { public long CariId { get; init; } public decimal[] Kova { get; } = new decimal[4]; public decimal Kg { get; set; } public decimal Deger { get; set; } public int EnEski { get; set; } public string SonTarih { get; set; } }

        /// <summary>
        /// Groups every remaining consignment row by counterparty and fills buckets, total kg,
        /// current-price value, oldest age and earliest pricing deadline. Returns the groups
        /// ordered by total kg, largest first.
        /// </summary>
        public static List<EmanetYasi> EmanetYaslari(Uygulama app)
        {
            // Keyed by cari_id, so any number of rows for one counterparty collapse into a single
            // EmanetYasi.
            var sonuc = new Dictionary<long, EmanetYasi>();
            // Product records are fetched once per urun_id and reused. A null result from app.Bul
            // is stored too, so a missing product is not looked up again.
            var urunCache = new Dictionary<long, Kayit>();
            string bugun = Tr.Bugun();
            foreach (var k in Sg.EmanetSatirlari(app))
            {
                long cid = k.Tam("cari_id");
                if (!sonuc.TryGetValue(cid, out var y)) sonuc[cid] = y = new EmanetYasi { CariId = cid };
                // The value from Sg.Gun for the row date and today is treated as the age in days
                // and drives both the bucket and EnEski.
                int yas = Sg.Gun(k.MetinVeyaNull("tarih_saat"), bugun);
                // Boundaries are inclusive at the top: age 30 goes to slot 0, 45 to slot 1
                // ("31-60"), 90 to slot 2 and 91 to slot 3. Any zero or negative age lands in slot
                // 0.
                int kova = yas <= 30 ? 0 : yas <= 60 ? 1 : yas <= 90 ? 2 : 3;
                decimal kg = k.Ondalik("emanet_kalan_kg");
                // Kg is added to both the bucket and the total, so the four buckets always sum to
                // Kg.
                y.Kova[kova] += kg; y.Kg += kg;
                long uid = k.Tam("urun_id");
                if (!urunCache.TryGetValue(uid, out var urun)) urunCache[uid] = urun = app.Bul("urun", uid);
                // When no current unit price comes back, the row adds 0 to the value but its kg
                // still counts. A counterparty can therefore show weight with a lower or zero
                // burden.
                y.Deger += kg * (Sg.EmanetGuncelBirim(app, k, urun) ?? 0m);
                // EnEski starts at 0 and only grows, so it holds the largest age seen and never
                // drops below zero.
                y.EnEski = Math.Max(y.EnEski, yas);
                var sonTarih = k.MetinVeyaNull("fiyatlama_son_tarih");
                // Keeps the earliest non-empty deadline, compared as ordinal strings; this orders
                // correctly only while dates are stored in a fixed-width year-first text form.
                if (!string.IsNullOrEmpty(sonTarih) && (y.SonTarih == null || string.CompareOrdinal(sonTarih, y.SonTarih) < 0)) y.SonTarih = sonTarih;
            }
            return sonuc.Values.OrderByDescending(x => x.Kg).ToList();
        }

        /// <summary>
        /// Renders the ageing list as a table with one link per producer, a totals footer and an
        /// Excel export that gets the raw numbers.
        /// </summary>
        public static object EmanetYaslandirma(Uygulama app, SayfaBaglami b)
        {
            var liste = EmanetYaslari(app);
            var bugun = Tr.Bugun();
            var satirlar = new List<object[]>();
            // Totals are sized from KovaAdlari, so they line up with the four table columns built
            // from the same labels.
            var toplamKova = new decimal[KovaAdlari.Length]; decimal toplamKg = 0, toplamDeger = 0;
            foreach (var y in liste)
            {
                long cid = y.CariId;
                // Flags the deadline red when Sg.Gun from today to it gives 15 or less. The
                // comparison also catches any zero or negative result.
                bool sonYakin = y.SonTarih != null && Sg.Gun(bugun, y.SonTarih) <= 15;
                var satir = new List<object>
                {
                    Ui.Baglanti(app.GorunumAdi("cari", cid), () => Gezgin.Sayfa("fiyatlama-masasi", new { cari = cid })),
                };
                // One formatted cell per bucket, in slot order, matching the four bucket columns
                // that follow the producer column.
                satir.AddRange(y.Kova.Select(v => Tr.SayiBicim(v, 0)));
                satir.Add(Tr.SayiBicim(y.Kg, 0));
                satir.Add(Tr.ParaBicim(y.Deger));
                satir.Add(y.EnEski + " gün");
                // Three cases: no deadline shows a dash, a near deadline shows a red badge,
                // otherwise it shows the plain formatted date.
                satir.Add(y.SonTarih == null ? "—" : sonYakin ? Ui.Rozet(Tr.TarihBicim(y.SonTarih), "kirmizi") : Tr.TarihBicim(y.SonTarih));
                satirlar.Add(satir.ToArray());
                for (int i = 0; i < KovaAdlari.Length; i++) toplamKova[i] += y.Kova[i];
                toplamKg += y.Kg; toplamDeger += y.Deger;
            }
            var alt = new List<object> { "Toplam" };
            alt.AddRange(toplamKova.Select(v => Tr.SayiBicim(v, 0)));
            // The two blank cells fill the "En eski" and deadline columns, so the footer has the
            // same nine cells as the header.
            alt.AddRange(new object[] { Tr.SayiBicim(toplamKg, 0), Tr.ParaBicim(toplamDeger), "", "" });
            var tablo = Ui.Tablo(
            [
                new("Üretici", false, "2*", 180, false), new(KovaAdlari[0], Sayi: true), new(KovaAdlari[1], Sayi: true), new(KovaAdlari[2], Sayi: true), new(KovaAdlari[3], Sayi: true),
                new("Toplam kg", Sayi: true), new("Güncel fiyatla borç yükü", Sayi: true), new("En eski", Sayi: true), new("Fiyatlama son tarihi"),
            ], satirlar, alt, bos: "Fiyatlanmamış emanet yok.");

            // The export reuses the already computed list instead of the formatted cells, so
            // numbers stay numeric. Only the value is rounded through Sg.Yuvarla; the deadline is
            // written unformatted.
            var disa = Ui.Buton("Excel'e aktar", "hayalet", "excel", () => DisaAktar.Tablo(app, "emanet-yaslandirma-" + bugun, "Emanet yaşlandırma",
                ["Üretici", "0-30", "31-60", "61-90", "90+", "Toplam kg", "Borç yükü", "En eski (gün)", "Son tarih"],
                liste.Select(x => (IReadOnlyList<object>)new object[] { app.GorunumAdi("cari", x.CariId), x.Kova[0], x.Kova[1], x.Kova[2], x.Kova[3], x.Kg, Sg.Yuvarla(x.Deger), x.EnEski, x.SonTarih })));
            // The hint's formula describes what Sg.EmanetGuncelBirim is expected to return. This
            // method itself only multiplies kg by that unit price.
            return Ui.Dikey(16, Ui.Kart(Ui.GenisTablo(tablo, 1000), "Üretici bazında fiyatlanmamış emanet", disa),
                Ui.Ipucu("Borç yükü: kalan emanet kg × bugünkü baz fiyat × (1 + alım anındaki kalite düzeltmesi). Kırmızı tarih: fiyatlama son tarihine 15 günden az kaldı. Üreticiye tıklayınca fiyatlama masası açılır."));
        }

        // --- Avans yaşlandırma ---
        public static object AvansYaslandirma(Uygulama app, SayfaBaglami b)
        {
            // Delay is measured against this single date, so every row on the page uses the same
            // reference day.
            string bugun = Tr.Bugun();
            // Açık avansların ve kapanmamış girdi borçlarının dökümü.
            var satirlar = new List<object[]>();
            var cariIds = new List<long>();
            // Only open advance and input-debt rows are read. Sorting by due date, or the entry
            // date when there is none, puts the most overdue rows first.
            foreach (var h in app.Db.Satirlar("SELECT * FROM `cari_hareket` WHERE `tur` IN ('avans', 'girdi_borcu') AND `kapandi` = 0 ORDER BY COALESCE(`vade_tarihi`, `tarih`) ASC"))
            {
                // Rows without a due date get zero delay and show a dash. Only a positive delay
                // becomes a red badge.
                int gecikme = Cevir.NullVeyaBos(h["vade_tarihi"]) ? 0 : Sg.Gun(h.MetinVeyaNull("vade_tarihi"), bugun);
                long hid = h.Id;
                satirlar.Add(new object[]
                {
                    app.GorunumAdi("cari", h.Tam("cari_id")), Ui.Baglanti(h.Metin("hareket_no"), () => Gezgin.Ac("cari_hareket", hid)), Ui.IkiSatir(Sg.Hareketler.TryGetValue(h.Metin("tur"), out var t) ? t.Baslik : h.Metin("tur"), h.MetinVeyaNull("girdi_aciklama")),
                    Tr.TarihBicim(h["tarih"]), Sg.TarihMetni(h.MetinVeyaNull("vade_tarihi")), gecikme <= 0 ? "—" : Ui.Rozet(gecikme + " gün", "kirmizi"), Tr.ParaBicim(h["borc"]),
                });
                // Collects each counterparty once, in the order of its earliest open row, which
                // also orders the summary table.
                if (!cariIds.Contains(h.Tam("cari_id"))) cariIds.Add(h.Tam("cari_id"));
            }
            var ozet = new List<object[]>();
            foreach (long cid in cariIds)
            {
                var c = app.Bul("cari", cid);
                // A counterparty record that cannot be found gets a limit of 0 and the title "#"
                // plus its id. Any open amount above zero then shows as over the limit.
                decimal acik = Sg.AcikAvans(app, cid); decimal limit = c?.Ondalik("avans_limiti") ?? 0;
                decimal emanet = Sg.EmanetDeger(app, cid);
                // The last column is what the consignment value cannot cover, floored at zero. For
                // example, open 10,000 with consignment 4,000 gives 6,000; with consignment 12,000
                // it gives 0.
                ozet.Add(new object[] { c?.Metin("unvan") ?? "#" + cid, Tr.ParaBicim(acik), Tr.ParaBicim(limit), acik > limit ? Ui.Rozet("Limit aşımı", "kirmizi", true) : Ui.Rozet("Limit içinde", "yesil", true), Tr.ParaBicim(emanet), Tr.ParaBicim(Math.Max(0, acik - emanet)) });
            }
            // Late-payment drafts are only counted and summed here; approving them happens on
            // another screen.
            var vade = Sg.VadeFarkiTaslagi(app, bugun);
            var kutu = Ui.Dikey(16,
                Ui.Kart(Ui.GenisTablo(Ui.Tablo(
                [
                    new("Üretici", false, "2*", 170, false), new("Açık avans / girdi", Sayi: true), new("Limit", Sayi: true), new("Durum"),
                    new("Mahsup potansiyeli (emanet × güncel fiyat)", Sayi: true), new("Emanetle kapanmayan", Sayi: true),
                ], ozet, bos: "Açık avans yok."), 900), "Üretici bazında"),
                Ui.Kart(Ui.GenisTablo(Ui.Tablo(
                [
                    new("Üretici", false, "2*", 160, false), new("Belge"), new("Tür", false, "2*", 160, false), new("Tarih"), new("Vade"), new("Gecikme", Sayi: true), new("Tutar", Sayi: true),
                ], satirlar, bos: "Kapanmamış avans ya da girdi borcu yok."), 900), "Kapanmamış avans ve girdi satırları (en eski vadeden mahsup edilir)"));
            // The notice is added only when drafts exist, so an empty draft list leaves the page
            // unchanged.
            if (vade.Count > 0)
            {
                kutu.Children.Add(Ui.Uyari(vade.Count + " satır için vade farkı taslağı var (toplam " + Tr.ParaBicim(vade.Sum(v => v.Tutar)) + "). Onay için Ödeme, avans ve mahsup ekranını kullanın.", "bilgi"));
            }
            return kutu;
        }

        // --- Açık pozisyon ve fiyat duyarlılığı ---
        public static object AcikPozisyon(Uygulama app, SayfaBaglami b)
        {
            // A single call to Sg.Pozisyon feeds the warnings, the position table and the
            // sensitivity rows, so they all reflect the same snapshot.
            var sonuc = Sg.Pozisyon(app);
            var kutu = Ui.Dikey(16);
            // One error banner per product group whose own stock is flagged negative. These come
            // before the tables so they are seen first.
            foreach (var g in sonuc.Gruplar.Where(x => x.KendiMalEksi))
            {
                kutu.Children.Add(Ui.Uyari(Sg.GrupAdi(g.Grup) + ": kendi mal " + Tr.SayiBicim(g.KendiMal, 0) + " kg — emanet mal işlenmiş ya da satılmış.", "hata"));
            }
            kutu.Children.Add(Ui.Kart(SgPano.PozisyonTablosu(sonuc, false), "Ürün grubu bazında açık pozisyon (ham eşdeğer kg)"));
            kutu.Children.Add(Ui.Kart(PozisyonSayfasi.Trend(app), "Kapanış trendi (net pozisyon, kg)"));
            // Fiyat duyarlılığı: emanet borç yükü ve pozisyonun fiyat hareketine göre net etkisi
            var satirlar = new List<object[]>();
            // Four fixed scenarios, price moves of -10, -5, +5 and +10 percent. Each becomes one
            // row.
            foreach (decimal yuz in new[] { -10m, -5m, 5m, 10m })
            {
                // The burden change is linear, e.g. total burden 50,000 at -10 gives -5,000.
                decimal borcEfek = sonuc.Gruplar.Sum(g => g.BorcYuku) * yuz / 100m;
                // Piyasa fiyatı yükselince net pozisyon değeri artar; düşünce değer azalır
                decimal pozEfek = sonuc.Gruplar.Sum(g => g.Net * g.OrtFiyat / (g.Fiziksel > 0 && g.StokKg > 0 ? g.Fiziksel / g.StokKg : 1m)) * yuz / 100m;
                // The position effect is green when zero or positive and red when negative; the
                // burden change is shown without colour.
                satirlar.Add(new object[] { Sg.Isaret(yuz) + "%", Tr.ParaBicim(borcEfek), Ui.Rozet(Tr.ParaBicim(pozEfek), pozEfek >= 0 ? "yesil" : "kirmizi") });
            }
            kutu.Children.Add(Ui.Kart(Ui.Tablo(
            [
                new TabloSutunu("Fiyat değişimi"), new TabloSutunu("Emanet borç yükü değişimi", true, "*"), new TabloSutunu("Net pozisyonun kâr/zarar etkisi", true, "*"),
            ], satirlar, bos: "Kayıt bulunamadı."),
                "Fiyat duyarlılığı", null, "Ayrıntılı senaryo için Açık pozisyon ve maliyet ekranı."));
            return kutu;
        }

        // --- Stok değer raporu ---
        public static object StokDegerleme(Uygulama app, SayfaBaglami b)
        {
            // Rows come already grouped by product, class and warehouse; this method only formats
            // them and builds the footer.
            var liste = Sg.StokDegerleme(app);
            // When cost visibility is off, every cost-derived cell shows a dash and the export
            // leaves those cells null. Kg, counts and prices are still shown.
            bool maliyetGorur = Sg.MaliyetGorur(app);
            var satirlar = liste.Select(x => new object[]
            {
                x.Urun.Metin("ad"), x.Sinif ?? "—", app.GorunumAdi("depo", x.DepoId), x.PartiSayisi.ToString(Sg.Inv), Tr.SayiBicim(x.Kg, 0),
                maliyetGorur ? Tr.ParaBicim(x.OrtMaliyet) : "—",
                x.Tahmini ? Ui.Rozet("Tahmini", "turuncu", true) : Ui.Rozet("Kesin", "yesil", true),
                x.Fiyat == null ? "—" : Tr.ParaBicim(x.Fiyat),
                maliyetGorur && x.Deger != null ? Tr.ParaBicim(x.Deger) : "—",
                maliyetGorur && x.Potansiyel != null ? (object)Ui.Rozet(Tr.ParaBicim(x.Potansiyel), x.Potansiyel >= 0 ? "yesil" : "kirmizi") : "—",
            }).ToList();
            // The footer's average cost is total cost over total kg, not the mean of row averages.
            // Rows of 1,000 and 3,000 cost with 100 kg each give 20. The kg check avoids dividing
            // by zero on an empty list.
            var toplam = new object[]
            {
                "Toplam", "", "", liste.Sum(x => x.PartiSayisi).ToString(Sg.Inv), Tr.SayiBicim(liste.Sum(x => x.Kg), 0),
                maliyetGorur && liste.Sum(x => x.Kg) > 0 ? Tr.ParaBicim(liste.Sum(x => x.Maliyet) / liste.Sum(x => x.Kg)) : "—", "", "",
                maliyetGorur ? Tr.ParaBicim(liste.Sum(x => x.Deger ?? 0)) : "—", maliyetGorur ? Tr.ParaBicim(liste.Sum(x => x.Potansiyel ?? 0)) : "—",
            };
            // The column titled "Maliyet" holds the estimated/confirmed badge rather than an
            // amount.
            var tablo = Ui.Tablo(
            [
                new TabloSutunu("Ürün", false, "2*", 170, false), new TabloSutunu("Sınıf"), new TabloSutunu("Depo"), new TabloSutunu("Parti", Sayi: true), new TabloSutunu("Kalan kg", Sayi: true),
                new TabloSutunu("Ort. maliyet", Sayi: true), new TabloSutunu("Maliyet"), new TabloSutunu("Güncel fiyat", Sayi: true), new TabloSutunu("Değer", Sayi: true), new TabloSutunu("Potansiyel", Sayi: true),
            ], satirlar, toplam, bos: "Stokta parti yok.");
            // The export has no potential column and writes "Evet"/"Hayır" for the estimate flag.
            // Cost fields are rounded or left null depending on visibility.
            var disa = Ui.Buton("Excel'e aktar", "hayalet", "excel", () => DisaAktar.Tablo(app, "stok-degerleme-" + Tr.Bugun(), "Stok değerleme",
                ["Ürün", "Sınıf", "Depo", "Parti", "Kalan kg", "Ort. maliyet", "Tahmini", "Güncel fiyat", "Değer"],
                liste.Select(x => (IReadOnlyList<object>)new object[] { x.Urun.Metin("ad"), x.Sinif, app.GorunumAdi("depo", x.DepoId), x.PartiSayisi, x.Kg, maliyetGorur ? Sg.Yuvarla(x.OrtMaliyet) : null, x.Tahmini ? "Evet" : "Hayır", x.Fiyat, !maliyetGorur || x.Deger == null ? null : Sg.Yuvarla(x.Deger.Value) })));
            return Ui.Dikey(16, Ui.Kart(Ui.GenisTablo(tablo, 1100), "Ürün, sınıf ve depo bazında stok değeri", disa),
                Ui.Ipucu("Ortalama maliyet: Σ(kalan × parti birim maliyeti) / Σ kalan. Tahmini: fiyatlanmamış emanet içeren partiler (fiyatlama onaylanınca maliyet kendiliğinden düzelir). Güncel fiyat: geçerli listedeki satış referans fiyatı, yoksa baz fiyat."));
        }

        // --- Borsa tescil listesi ---
        public sealed record BorsaSatiri(string Tur, string Belge, string Tarih, long CariId, long UrunId, decimal Kg, decimal Tutar, string TescilNo, decimal Ucret, string Varlik, long Id);

        /// <summary>
        /// Merges completed, registered purchase slips and shipped, registered shipments within a
        /// date range into one list sorted by date. Each row carries the fee at the configured
        /// per-mille rate.
        /// </summary>
        public static List<BorsaSatiri> BorsaListesi(Uygulama app, string bas = null, string bit = null)
        {
            // The rate is per mille: an amount of 100,000 at 2 gives a fee of 100,000 × 2 / 1000 =
            // 200, then rounded by Sg.Yuvarla.
            decimal binde = Sg.AyarOndalik(app, "borsa_binde", 2);
            var liste = new List<BorsaSatiri>();
            // Missing bounds become text that sorts before and after any year-first date, so a
            // null range means no date filter.
            bas ??= "0000-00-00"; bit ??= "9999-12-31";
            // Purchase dates are cut to their first 10 characters before the BETWEEN, so a
            // timestamp on the end date still falls inside the range.
            foreach (var f in app.Db.Satirlar("SELECT * FROM `alim_fisi` WHERE `durum` = 'tamamlandi' AND `borsa_tescil` = 1 AND substr(`tarih_saat`, 1, 10) BETWEEN ? AND ? ORDER BY `tarih_saat`", bas, bit))
            {
                // A slip with no positive gross amount falls back to the sum of its lines'
                // estimated amounts, with 0 when it has no lines.
                decimal tutar = f.Ondalik("brut_tutar") > 0 ? f.Ondalik("brut_tutar") : app.Db.DegerOndalik("SELECT COALESCE(SUM(`tahmini_tutar`), 0) FROM `alim_kalem` WHERE `alim_fisi_id` = ?", f.Id);
                liste.Add(new BorsaSatiri("Alım", f.Metin("fis_no"), Sg.Ilk10(f.Metin("tarih_saat")), f.Tam("cari_id"), f.Tam("urun_id"), f.Ondalik("odenecek_kg"), tutar, f.MetinVeyaNull("borsa_tescil_no"), Sg.Yuvarla(tutar * binde / 1000), "alim_fisi", f.Id));
            }
            foreach (var s in app.Db.Satirlar("SELECT * FROM `sevkiyat` WHERE `durum` = 'sevk_edildi' AND `borsa_tescil` = 1 AND `tarih` BETWEEN ? AND ? ORDER BY `tarih`", bas, bit))
            {
                // A shipment's product is taken from the lot of its first line by id. A shipment
                // with mixed lots is therefore reported under one product.
                long uid = app.Db.DegerTam("SELECT p.`urun_id` FROM `sevk_kalem` k JOIN `parti` p ON p.`id` = k.`parti_id` WHERE k.`sevkiyat_id` = ? ORDER BY k.`id` LIMIT 1", s.Id);
                liste.Add(new BorsaSatiri("Satış", s.Metin("sevk_no"), s.Metin("tarih"), s.Tam("musteri_id"), uid, s.Ondalik("toplam_kg"), s.Ondalik("ara_toplam"), s.MetinVeyaNull("borsa_tescil_no"), Sg.Yuvarla(s.Ondalik("ara_toplam") * binde / 1000), "sevkiyat", s.Id));
            }
            // Purchases are cut to 10 characters with Sg.Ilk10, so both kinds sort as date
            // strings. OrderBy is stable, so on equal dates purchases stay ahead of sales.
            return liste.OrderBy(x => x.Tarih, StringComparer.Ordinal).ToList();
        }

        public static object BorsaTescil(Uygulama app, SayfaBaglami b)
        {
            // Range bounds come from the page parameters; absent ones reach BorsaListesi as null
            // and fall back to its open range.
            var liste = BorsaListesi(app, b.Al("bas"), b.Al("bit"));
            var satirlar = liste.Select(x => new object[]
            {
                x.Tur, Ui.Baglanti(x.Belge, () => Gezgin.Ac(x.Varlik, x.Id)), Tr.TarihBicim(x.Tarih), app.GorunumAdi("cari", x.CariId), app.GorunumAdi("urun", x.UrunId),
                Tr.SayiBicim(x.Kg, 0), Tr.ParaBicim(x.Tutar), string.IsNullOrEmpty(x.TescilNo) ? Ui.Rozet("Tescil bekliyor", "turuncu", true) : Ui.Rozet(x.TescilNo, "yesil"), Tr.ParaBicim(x.Ucret),
            }).ToList();
            var tablo = Ui.Tablo(
            [
                new TabloSutunu("Tür"), new TabloSutunu("Belge"), new TabloSutunu("Tarih"), new TabloSutunu("Karşı taraf", false, "2*", 160, false), new TabloSutunu("Ürün", false, "2*", 140, false),
                new TabloSutunu("Kg", Sayi: true), new TabloSutunu("Tutar", Sayi: true), new TabloSutunu("Tescil no"), new TabloSutunu("Borsa ücreti", Sayi: true),
            ], satirlar,
                bos: "Borsaya tescil edilecek alım ya da satış yok.",
                alt: new object[] { "Toplam", "", "", "", "", Tr.SayiBicim(liste.Sum(x => x.Kg), 0), Tr.ParaBicim(liste.Sum(x => x.Tutar)), liste.Count(x => string.IsNullOrEmpty(x.TescilNo)) + " bekliyor", Tr.ParaBicim(liste.Sum(x => x.Ucret)) });
            var disa = Ui.Buton("Excel'e aktar", "hayalet", "excel", () => DisaAktar.Tablo(app, "borsa-tescil-" + Tr.Bugun(), "Borsa tescil",
                ["Tür", "Belge", "Tarih", "Karşı taraf", "Ürün", "Kg", "Tutar", "Tescil no", "Borsa ücreti"],
                liste.Select(x => (IReadOnlyList<object>)new object[] { x.Tur, x.Belge, Tr.TarihBicim(x.Tarih), app.GorunumAdi("cari", x.CariId), app.GorunumAdi("urun", x.UrunId), x.Kg, x.Tutar, x.TescilNo, x.Ucret })));
            return Ui.Dikey(16, Ui.Kart(Ui.GenisTablo(tablo, 1050), "Borsa tescil listesi (5174 sayılı Kanun)", disa),
                Ui.Ipucu("Tescil numarası alım fişine ya da sevkiyata yazılınca satır 'tescilli' görünür. Borsa ücreti ayarlardaki binde oranla hesaplanır; satıcı payı müstahsil makbuzundan kesilir."));
        }

        // --- Cari hesap ekstresi ---
        public sealed record EkstreSatiri(string Tarih, string Belge, string Aciklama, decimal Borc, decimal Alacak, decimal Bakiye, bool Kapandi);

        /// <summary>
        /// Lists every movement of one counterparty in date order, with a running balance of credit
        /// minus debit.
        /// </summary>
        public static List<EkstreSatiri> Ekstre(Uygulama app, long cariId)
        {
            var liste = new List<EkstreSatiri>(); decimal bakiye = 0;
            // Ordering by id after date keeps rows on the same day in a fixed order, so the
            // running balance repeats identically.
            foreach (var h in app.Db.Satirlar("SELECT * FROM `cari_hareket` WHERE `cari_id` = ? ORDER BY `tarih` ASC, `id` ASC", cariId))
            {
                // The running sum is kept unrounded and only the stored copy is rounded, so
                // rounding does not build up. For example, credit 500 gives 500, then a debit of
                // 200 gives 300.
                bakiye += h.Ondalik("alacak") - h.Ondalik("borc");
                // The type title is followed by the description and the input description, each
                // joined with " · " only when not empty.
                string aciklama = (Sg.Hareketler.TryGetValue(h.Metin("tur"), out var t) ? t.Baslik : h.Metin("tur")) + (h.Metin("aciklama").Length > 0 ? " · " + h.Metin("aciklama") : "") + (h.Metin("girdi_aciklama").Length > 0 ? " · " + h.Metin("girdi_aciklama") : "");
                liste.Add(new EkstreSatiri(h.Metin("tarih"), h.Metin("hareket_no"), aciklama, h.Ondalik("borc"), h.Ondalik("alacak"), Sg.Yuvarla(bakiye, 2), h.Bool("kapandi")));
            }
            return liste;
        }

        /// <summary>
        /// Shows a counterparty selector, then summary figures, the statement table and
        /// print/message actions for the chosen one.
        /// </summary>
        public static object UreticiEkstresi(Uygulama app, SayfaBaglami b)
        {
            // Only counterparties with at least one movement appear in the selector; DISTINCT
            // keeps each one once despite the join.
            var cariler = app.Db.Satirlar("SELECT DISTINCT c.`id`, c.`unvan` FROM `cari` c JOIN `cari_hareket` h ON h.`cari_id` = c.`id` ORDER BY c.`unvan`");
            // A missing or non-numeric parameter becomes 0, which means nothing is selected.
            long cariId = Cevir.SayisalMi(b.Al("cari")) ? Cevir.Tam(b.Al("cari")) : 0;
            var sec = Ui.Secim("Cari", cariler.Select(c => new SecimOgesi(c.Id.ToString(Sg.Inv), c.Metin("unvan"))), cariId == 0 ? null : cariId.ToString(Sg.Inv), "Cari seçin");
            sec.Width = 340;
            // Changing the selection stores the id and reloads the page, which calls this method
            // again with the new parameter.
            sec.Degisti += (_, _) => { b.Parametreler["cari"] = sec.SeciliDeger; b.Yenile(); };
            var kutu = Ui.Dikey(16, Ui.Kart(Ui.Yatay(10, sec)));
            var cari = cariId == 0 ? null : app.Bul("cari", cariId);
            // An id that does not match a record is handled like no selection: the selector stays
            // and an empty-state card is shown.
            if (cari == null)
            {
                kutu.Children.Add(Ui.Kart(Ui.Bos("Ekstresi görüntülenecek cariyi seçin.", "belge")));
                return kutu;
            }
            var hareketler = Ekstre(app, cari.Id);
            // The header balance comes from Sg.Bakiye, not from the last statement row, so the two
            // figures are computed separately.
            decimal fkg = Sg.EmanetKg(app, cari.Id), bakiye = Sg.Bakiye(app, cari.Id);
            kutu.Children.Add(Ui.DengeliIzgara(
            [
                Ui.Istatistik(bakiye >= 0 ? "Cariye borcumuz" : "Carinin borcu", Tr.ParaBicim(Math.Abs(bakiye)), "cuzdan", bakiye >= 0 ? "yesil" : "kirmizi"),
                Ui.Istatistik("Açık avans / girdi", Tr.ParaBicim(Sg.AcikAvans(app, cari.Id)), "kart", "turuncu"),
                Ui.Istatistik("Fiyatlanmamış emanet", Sg.Kg(fkg, 0), "saat", "mor", fkg > 0 ? "Güncel değer " + Tr.ParaBicim(Sg.EmanetDeger(app, cari.Id)) : null),
                Ui.Istatistik("Hareket", hareketler.Count.ToString(Sg.Inv), "liste", "mavi"),
            ]));
            var tablo = Ui.Tablo(
            [
                new TabloSutunu("Tarih"), new TabloSutunu("Belge"), new TabloSutunu("Açıklama", false, "3*", 220, true), new TabloSutunu("Borç", Sayi: true), new TabloSutunu("Alacak", Sayi: true), new TabloSutunu("Bakiye", Sayi: true),
            ], hareketler.Select(x => new object[] { Tr.TarihBicim(x.Tarih), x.Belge, x.Aciklama + (x.Kapandi ? " (mahsup edildi)" : ""), x.Borc > 0 ? Tr.ParaBicim(x.Borc) : "", x.Alacak > 0 ? Tr.ParaBicim(x.Alacak) : "", Tr.ParaBicim(x.Bakiye) }).ToList(), bos: "Hareket yok.");
            var eylem = Ui.Yatay(8, Ui.Buton("A4 ekstre", "ikincil", "yazdir", () => Gezgin.Yazdir("cari", cari.Id, "ekstre")));
            // The message button is added only when the permission flag is set and Sg.WaLink
            // returns a string. Any other result leaves just the print button.
            if (cari.Bool("whatsapp_izin") && (Sg.WaLink(cari.MetinVeyaNull("telefon"), "Sayın " + cari.Metin("unvan") + ", " + Tr.TarihBicim(Tr.Bugun()) + " itibarıyla cari bakiyeniz " + Tr.ParaBicim(bakiye) + (fkg > 0 ? ", fiyatlanmamış emanetiniz " + Sg.Kg(fkg, 0) : "") + ". " + app.Ayar("firma_adi", "")) is string wa))
            {
                eylem.Children.Add(Ui.Buton("WhatsApp ile gönder", "hayalet", "whatsapp", () => Ileti.Baglanti(wa)));
            }
            kutu.Children.Add(Ui.Kart(Ui.GenisTablo(tablo, 900), cari.Metin("unvan") + " — hesap ekstresi", eylem));
            // Without permission a hint explains why the message button is missing.
            if (!cari.Bool("whatsapp_izin"))
            {
                kutu.Children.Add(Ui.Ipucu("WhatsApp bağlantısı için cari kartında bilgilendirme izni (açık rıza) işaretlenmelidir."));
            }
            return kutu;
        }

        // --- İzlenebilirlik ---
        public static object Izlenebilirlik(Uygulama app, SayfaBaglami b)
        {
            // The selector offers at most the 300 most recent lots, newest first by entry date and
            // then id.
            var partiler = app.Listele("parti", new Kosul(), "giris_tarihi DESC, id DESC", 300);
            long secili = Cevir.SayisalMi(b.Al("parti")) ? Cevir.Tam(b.Al("parti")) : 0;
            var sec = Ui.Secim("Parti", partiler.Select(p => new SecimOgesi(p.Id.ToString(Sg.Inv), p.Metin("parti_no") + " · " + app.GorunumAdi("urun", p.Tam("urun_id")))), secili == 0 ? null : secili.ToString(Sg.Inv), "Parti seçin");
            sec.Width = 380;
            // Same reload pattern as the statement page: the chosen lot id goes into the
            // parameters and the page is rebuilt.
            sec.Degisti += (_, _) => { b.Parametreler["parti"] = sec.SeciliDeger; b.Yenile(); };
            var kutu = Ui.Dikey(16, Ui.Kart(Ui.Yatay(10, sec)));
            var parti = secili == 0 ? null : app.Bul("parti", secili);
            if (parti == null)
            {
                kutu.Children.Add(Ui.Kart(Ui.Bos("Geri ve ileri izleme için bir parti seçin (etiketteki parti no).", "harita")));
                return kutu;
            }
            // Backward and forward traces sit side by side with equal width, and both use the same
            // table layout.
            kutu.Children.Add(Ui.Kolonlar(
            [
                (Ui.Kart(IzlemeTablosu(app, Sg.GeriIzle(app, parti.Id)), "Geri izleme: üretici, köy, alım fişi"), 1),
                (Ui.Kart(IzlemeTablosu(app, Sg.IleriIzle(app, parti.Id)), "İleri izleme: işleme, sevkiyat, müşteri"), 1),
            ]));
            kutu.Children.Add(Ui.Kart(AnalizTablosu(app, parti.Id), "Analiz sonuçları"));
            kutu.Children.Add(Ui.Yatay(8, Ui.Buton("A4 izlenebilirlik raporu", "ikincil", "yazdir", () => Gezgin.Yazdir("parti", parti.Id, "izlenebilirlik-raporu")), Ui.Buton("Partiyi aç", "hayalet", "goz", () => Gezgin.Ac("parti", parti.Id))));
            return kutu;
        }

        /// <summary>
        /// Renders a trace list as a two-column table. The depth of each node becomes leading
        /// spaces and a branch mark in the title.
        /// </summary>
        public static UIElement IzlemeTablosu(Uygulama app, List<Sg.IzDugum> liste)
        {
            var satirlar = liste.Select(d =>
            {
                // Each level adds three spaces, and any level above zero adds the branch mark.
                // Depth 2 gives six spaces then "└ ".
                string girinti = new string(' ', d.Duzey * 3) + (d.Duzey > 0 ? "└ " : "");
                return new object[]
                {
                    Ui.Rozet(d.Tur, d.Tur switch { "Parti" => "mavi", "İşleme" => "turuncu", "Alım fişi" => "yesil", "Üretici" => "mor", "Sevkiyat" => "turkuaz", _ => "gri" }),
                    Ui.Dikey(1,
                        d.Varlik != null && d.Id > 0 ? (UIElement)Ui.Baglanti(girinti + d.Baslik, () => Gezgin.Ac(d.Varlik, d.Id)) : Ui.Yazi(girinti + d.Baslik, false, 13, false, true),
                        SgArayuz.Soluk(d.Ayrinti)),
                };
            }).ToList();
            return Ui.Tablo([new TabloSutunu("Halka"), new TabloSutunu("Kayıt", false, "*", 0, true)], satirlar, bos: "Kayıt yok.");
        }

        public static UIElement AnalizTablosu(Uygulama app, long partiId)
        {
            // Each analysis row shows a link to the record, formatted dates and results, and the
            // result and target-market values as display text.
            var analizler = Sg.PartiAnalizleri(app, partiId);
            return Ui.Tablo(
            [
                new TabloSutunu("Analiz"), new TabloSutunu("Tarih"), new TabloSutunu("Pazar"), new TabloSutunu("B1", Sayi: true), new TabloSutunu("Toplam", Sayi: true),
                new TabloSutunu("OTA", Sayi: true), new TabloSutunu("SO₂", Sayi: true), new TabloSutunu("Sonuç"), new TabloSutunu("Rapor"),
            ], analizler.Select(a => new object[]
            {
                Ui.Baglanti(a.Metin("analiz_no"), () => Gezgin.Ac("analiz", a.Id)), Tr.TarihBicim(a["numune_tarihi"]), app.Goster("analiz", "hedef_pazar", a["hedef_pazar"]),
                Deger(a, "afla_b1"), Deger(a, "afla_toplam"), Deger(a, "ota", 2), Deger(a, "so2", 0), Ui.SecimRozeti(app, "analiz", "sonuc", a["sonuc"]), a.Metin("rapor_no"),
            }).ToList(), bos: "Analiz kaydı yok.");
        }

        /// <summary>
        /// Empty or null fields show a dash instead of a number, so a missing result cannot be read
        /// as zero.
        /// </summary>
        public static string Deger(Kayit k, string alan, int basamak = 2) => Cevir.NullVeyaBos(k[alan]) ? "—" : Tr.SayiBicim(k.Ondalik(alan), basamak);

        // --- Komisyon raporu: köy aracısı ---
        public static object KomisyonPrim(Uygulama app, SayfaBaglami b)
        {
            // Only counterparties of the village-broker type are listed.
            var kosul = new Kosul { ["tur"] = "koy_aracisi" };
            // Saha alıcı yalnız kendi aracılarını görür.
            if (app.Kimlik.Rol == "saha_alici" && !app.Kimlik.Yonetici) kosul["saha_alici"] = ":kullanici";
            var araclar = app.Listele("cari", kosul, "unvan ASC");
            var satirlar = new List<object[]>();
            decimal toKg = 0, toTutar = 0, toKom = 0, toOdenen = 0;
            foreach (var a in araclar)
            {
                // The broker's producers are the counterparties whose komisyoncu_id points to it.
                var ureticiler = app.Db.KolonTam("SELECT `id` FROM `cari` WHERE `komisyoncu_id` = ?", a.Id);
                // Builds one "?" per producer id so the ids go in as parameters. With no producers
                // the query is skipped, alim stays null and the purchase cells show 0.
                var alim = ureticiler.Count == 0 ? null : app.Db.Satir("SELECT COUNT(*) AS `n`, COALESCE(SUM(`odenecek_kg`), 0) AS `kg`, COALESCE(SUM(`brut_tutar`), 0) AS `tutar` FROM `alim_fisi` WHERE `durum` = 'tamamlandi' AND `cari_id` IN (" + string.Join(",", ureticiler.Select(_ => "?")) + ")", ureticiler.Cast<object>().ToArray());
                // Commission earned is the total credit of the broker's commission-type movements;
                // paid is the total debit of its payment movements.
                decimal kom = app.Db.DegerOndalik("SELECT COALESCE(SUM(`alacak`), 0) FROM `cari_hareket` WHERE `cari_id` = ? AND `tur` = 'komisyon_alacak'", a.Id);
                decimal odenen = app.Db.DegerOndalik("SELECT COALESCE(SUM(`borc`), 0) FROM `cari_hareket` WHERE `cari_id` = ? AND `tur` = 'odeme'", a.Id);
                long aid = a.Id;
                satirlar.Add(new object[]
                {
                    Ui.Baglanti(a.Metin("unvan"), () => Gezgin.Ac("cari", aid)), app.Goster("cari", "komisyon_yontemi", a["komisyon_yontemi"]) + " " + Tr.SayiBicim(a["komisyon_degeri"], 2),
                    ureticiler.Count.ToString(Sg.Inv), (alim?.Tam("n") ?? 0).ToString(Sg.Inv), Tr.SayiBicim(alim?.Ondalik("kg") ?? 0, 0), Tr.ParaBicim(alim?.Ondalik("tutar") ?? 0),
                    Tr.ParaBicim(kom), Tr.ParaBicim(odenen), Tr.ParaBicim(kom - odenen),
                });
                // Producer and slip counts are not totalled, which is why those footer cells are
                // blank.
                toKg += alim?.Ondalik("kg") ?? 0; toTutar += alim?.Ondalik("tutar") ?? 0; toKom += kom; toOdenen += odenen;
            }
            var tablo = Ui.Tablo(
            [
                new TabloSutunu("Köy aracısı", false, "2*", 160, false), new TabloSutunu("Yöntem"), new TabloSutunu("Üretici", Sayi: true), new TabloSutunu("Fiş", Sayi: true),
                new TabloSutunu("Alım kg", Sayi: true), new TabloSutunu("Alım tutarı", Sayi: true), new TabloSutunu("Komisyon", Sayi: true), new TabloSutunu("Ödenen", Sayi: true), new TabloSutunu("Kalan", Sayi: true),
            ], satirlar,
                bos: "Köy aracısı tanımlı değil.",
                alt: new object[] { "Toplam", "", "", "", Tr.SayiBicim(toKg, 0), Tr.ParaBicim(toTutar), Tr.ParaBicim(toKom), Tr.ParaBicim(toOdenen), Tr.ParaBicim(toKom - toOdenen) });
            return Ui.Dikey(16, Ui.Kart(Ui.GenisTablo(tablo, 1000), "Köy aracısı komisyonları"),
                Ui.Ipucu("Komisyon, aracının getirdiği üreticilerden fiyatlı alımda fiş tamamlanınca, emanette fiyatlama onaylanınca gerçek tutar üzerinden aracıya alacak yazılır ve parti maliyetine eklenir."));
        }
    }
}
