/*
 * Writes the purchase-side documents into a `BelgeYazici`: the A4 and 80 mm purchase slips, the
 * inspection report, the consignment receipt, the pricing slip, the receipt preview and the offset
 * slip. Each public method takes one record, fetches related rows through `Uygulama`, and calls
 * the writer's box, table, totals, note and signature methods in order, so the call order is the
 * document's layout. The private helpers `K`, `Uretici` and `UreticiSatirlari` are shared by all
 * the documents to format text and the producer block. Amounts and weights are printed as stored,
 * except the remaining consignment and the account balance, which are computed at print time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Belge;
using CY.Veri;

namespace SergiPro;

/// <summary>
/// Ürün alım belgeleri: alım fişi, fiyat hesabı dökümü, ekspertiz tutanağı, emanet makbuzu, fiyatlama
/// dekontu, makbuz önizlemesi ve mahsup dekontu. Makbuz burada <b>önizlemedir</b> (GİB e-Müstahsil'e
/// aktarılacak verinin kontrolü).
/// </summary>
public static class AlimBelgeleri
{
    /// <summary>
    /// Turns any value into text with `Cevir.Metin`, then passes it through `BelgeBicim.Kacis`. It
    /// is applied to free-text fields such as names, product names, driver and breakdown lines,
    /// while codes like `fis_no` and `plaka` are inserted unchanged.
    /// </summary>
    private static string K(object? s) => BelgeBicim.Kacis(Cevir.Metin(s));

    /// <summary>
    /// Returns the producer's `unvan`, or "—" when no `cari` record exists for the id. The result
    /// is raw text, so callers that place it inside formatted strings wrap it in `K`, while `Imza`
    /// receives it as is.
    /// </summary>
    private static string Uretici(Uygulama app, long cariId)
    {
        var c = app.Bul("cari", cariId);
        return c is not null ? c.Metin("unvan") : "—";
    }

    /// <summary>
    /// Builds the producer box lines. A missing record gives the single line "—".
    /// </summary>
    private static string[] UreticiSatirlari(Uygulama app, long cariId)
    {
        var c = app.Bul("cari", cariId);
        if (c is null) return ["—"];
        // Each optional entry evaluates to null when its field is empty, and the filter below
        // drops null or empty entries, including an empty village text. For example, a producer
        // with only a name and a village yields two lines: the bold name and the village.
        return new[] { "**" + K(c.Metin("unvan")) + "**",
                       c.Metin("tckn_vkn").Length > 0 ? "TCKN / VKN: " + c.Metin("tckn_vkn") : null,
                       Sg.KoyMetni(c),
                       c.Metin("cks_no").Length > 0 ? "ÇKS no: " + c.Metin("cks_no") : null,
                       c.Metin("telefon").Length > 0 ? "Tel: " + Tr.TelefonBicim(c.Metin("telefon")) : null }
            .Where(x => !string.IsNullOrEmpty(x)).Select(x => x!).ToArray();
    }

    // =========================== Alım fişi ===========================
    /// <summary>
    /// Alım fişi; üreticinin teslim ettiği ürünün kantar, kalem ve fiyat hesabı dökümüne dair
    /// bilgilendirici fiştir (GİB e-Müstahsil makbuzu değildir).
    /// </summary>
    public static void AlimFisi(BelgeYazici b, Kayit f, Uygulama app)
    {
        // The plate line appends the driver after a " · " separator only when `sofor` is
        // non-empty, so a slip with no driver shows just the plate.
        b.Kutular(new KutuIcerigi("Üretici / satıcı", UreticiSatirlari(app, f.Tam("cari_id"))),
            new KutuIcerigi("Fiş", "Fiş no: **" + f.Metin("fis_no") + "**",
                "Tarih: " + Tr.TarihSaatBicim(f["tarih_saat"]),
                "Ürün: " + K(app.GorunumAdi("urun", f.Tam("urun_id"))),
                "Alım türü: " + app.Goster("alim_fisi", "alim_turu", f["alim_turu"]),
                "Plaka: " + f.Metin("plaka") + (f.Metin("sofor").Length > 0 ? " · " + K(f.Metin("sofor")) : "")));

        b.Bolum("Kantar");
        // Every weight here is read from the record; this method derives none of them. The
        // packaging row combines the displayed packaging type, the count and the unit tare at two
        // decimals. The trailing argument is 2 here and 1 in the 80 mm version.
        b.TanimTablosu([
            ("Dolu tartım", Sg.Kg(f.Ondalik("dolu_tarti_kg"))),
            ("Boş tartım", Sg.Kg(f.Ondalik("bos_tarti_kg"))),
            ("Araç net", Sg.Kg(f.Ondalik("arac_net_kg"))),
            ("Ambalaj", app.Goster("alim_fisi", "ambalaj", f["ambalaj"]) + " × " + f.Tam("ambalaj_adedi")
                + " (birim dara " + Tr.SayiBicim(f.Ondalik("ambalaj_dara_kg"), 2) + " kg)"),
            ("Ürün net", Sg.Kg(f.Ondalik("net_kg"))),
            ("Nem düzeltilmiş", Sg.Kg(f.Ondalik("nem_duzeltilmis_kg"), 1)),
            ("Ödenecek miktar", "**" + Sg.Kg(f.Ondalik("odenecek_kg")) + "**"),
            ("Şahit numune", f.Metin("sahit_numune_no").Length > 0 ? f.Metin("sahit_numune_no") : "—")], 2);

        b.Bolum("Kalemler");
        // Consigned (`emanet`) rows show their estimated amount marked "(tahmini)" instead of
        // `tutar`, and are typed "Emanet". The alignment indices 1–5 cover the numeric columns,
        // leaving class and type as they are.
        var kalemler = app.Kalemler("alim_fisi", f.Id);
        b.Tablo(["Sınıf", "Pay", "Ödenecek kg", "Baz fiyat", "Birim fiyat", "Tutar", "Tür"],
            kalemler.Select(k => (IReadOnlyList<string>)new[]
            {
                k.Metin("sinif_kodu").Length > 0 ? k.Metin("sinif_kodu") : "—",
                "%" + Tr.SayiBicim(k.Ondalik("pay_yuzde"), 1),
                Tr.SayiBicim(k["odenecek_kg"], 0), Tr.ParaBicim(k["baz_fiyat"]), Tr.ParaBicim(k["birim_fiyat"]),
                k.Bool("emanet") ? Tr.ParaBicim(k["tahmini_tutar"]) + " (tahmini)" : Tr.ParaBicim(k["tutar"]),
                k.Bool("emanet") ? "Emanet" : "Fiyatlı"
            }).ToList(),
            kolonHiza: [1, 2, 3, 4, 5]);

        // The priced total starts as the only row, and later inserts position themselves relative
        // to it. A positive consigned weight goes to index 0. For example, 500 kg consigned plus
        // producer-borne costs gives the order consigned row, cost deduction row, priced total.
        var toplamlar = new List<(string, string)> { ("Fiyatlı tutar", Tr.ParaBicim(f["brut_tutar"])) };
        if (f.Ondalik("emanet_kg") > 0) toplamlar.Insert(0, ("Emanet (fiyatlanmamış)", Sg.Kg(f.Ondalik("emanet_kg"))));
        // Masraf üreticideyse nakliye / hamaliye, fiyatlı tutarın önünde düşüm olarak gösterilir.
        if (f.Metin("masraf_kimde") == "uretici"
            && f.Ondalik("nakliye_masraf") + f.Ondalik("hamaliye_masraf") > 0)
        {
            // `Count - 1` is always the priced-total row, because it stays last, so the deduction
            // lands directly above it whether or not the consigned row exists. The deduction is
            // only displayed; `brut_tutar` is printed unchanged.
            toplamlar.Insert(toplamlar.Count - 1, ("Üreticiye yansıyan nakliye / hamaliye",
                "− " + Tr.ParaBicim(f.Ondalik("nakliye_masraf") + f.Ondalik("hamaliye_masraf"))));
        }
        b.Toplamlar(toplamlar);

        // Müstahsil makbuzuna bağlıysa kesintiler de belgede (müşavir kontrolü için)
        if (!Cevir.Bos(f["makbuz_id"]))
        {
            var m = app.Bul("makbuz", f.Tam("makbuz_id"));
            if (m is not null)
                b.BilgiKutusu("Müstahsil makbuzu verisi " + m.Metin("makbuz_no") + ": brüt "
                    + Tr.ParaBicim(m["brut_tutar"]) + ", stopaj " + Tr.ParaBicim(m["stopaj"])
                    + ", SGK " + Tr.ParaBicim(m["sgk_kesinti"]) + ", borsa " + Tr.ParaBicim(m["borsa_kesinti"])
                    + ", **net " + Tr.ParaBicim(m["net_tutar"]) + "**.");
        }

        b.Bolum("Fiyat hesabı dökümü");
        // The stored breakdown is split on newlines and whitespace-only lines are skipped before
        // numbering, so numbers stay consecutive. For example, "a\n\nb" prints "1. a" and "2. b".
        // Each line is escaped with `K`.
        var adim = 1;
        foreach (var satir in f.Metin("ekspertiz_dokum").Split('\n').Where(s => s.Trim().Length > 0))
            b.Paragraf(adim++ + ". " + K(satir), bold: true);

        // The pricing-deadline note needs both a positive consigned weight and a deadline value; a
        // fully priced slip never shows it.
        if (f.Ondalik("emanet_kg") > 0 && !Cevir.NullVeyaBos(f["fiyatlama_son_tarih"]))
            b.Not("Emanet ürün fiyatlama son tarihi: " + Tr.TarihBicim(f["fiyatlama_son_tarih"])
                + ". Fiyatlama, fiyatlama gününün baz fiyatı ve alım anındaki kalite farkıyla yapılır.");

        // The inspector signature falls back to the record's creator when `eksper` is null.
        b.Imzalar(new Imza("Teslim eden (üretici)", Uretici(app, f.Tam("cari_id"))),
            new Imza("Kantar / eksper", app.KullaniciAdi(f.TamVeyaNull("eksper") ?? f.TamVeyaNull("olusturan_id"))));
    }

    /// <summary>80 mm fiş: tanım tablosu + sınıf dağılımı + dökümün A4 fişe referansı.</summary>
    public static void AlimFisi80(BelgeYazici b, Kayit f, Uygulama app)
    {
        // The page size is set before anything is written, so every following call targets the 80
        // mm thermal format.
        b.SayfaBoyutu = SayfaBoyutu.Termal80;
        b.TanimTablosu([
            ("Fiş", f.Metin("fis_no")),
            ("Tarih", Tr.TarihSaatBicim(f["tarih_saat"])),
            ("Üretici", K(Uretici(app, f.Tam("cari_id")))),
            ("Ürün", K(app.GorunumAdi("urun", f.Tam("urun_id")))),
            ("Plaka", f.Metin("plaka")),
            ("Dolu", Sg.Kg(f.Ondalik("dolu_tarti_kg"))),
            ("Boş", Sg.Kg(f.Ondalik("bos_tarti_kg"))),
            ("Net", Sg.Kg(f.Ondalik("net_kg"))),
            ("Nem", "%" + Tr.SayiBicim(f.Ondalik("nem"), 1)),
            ("Kalite düz.", Sg.Isaret(f.Ondalik("kalite_duzeltme_yuzde")) + "%"),
            ("Ödenecek", "**" + Sg.Kg(f.Ondalik("odenecek_kg")) + "**")], 1);
        // Unlike the A4 table, this one shows "Emanet" in place of any amount for consigned rows.
        // The money cells use the `ParaBicim` overload with an empty second argument, while the
        // totals use the one-argument form.
        b.Tablo(["Sınıf", "Kg", "₺/kg", "Tutar"],
            app.Kalemler("alim_fisi", f.Id).Select(k => (IReadOnlyList<string>)new[]
            {
                k.Metin("sinif_kodu").Length > 0 ? k.Metin("sinif_kodu") : "—",
                Tr.SayiBicim(k["odenecek_kg"], 0), Tr.ParaBicim(k["birim_fiyat"], ""),
                k.Bool("emanet") ? "Emanet" : Tr.ParaBicim(k["tutar"], "")
            }).ToList(), kolonHiza: [1, 2, 3]);
        // Both totals rows are always printed here, including a zero consigned weight, whereas the
        // A4 slip adds the consigned row only when it is positive.
        b.Toplamlar(("Fiyatlı tutar", Tr.ParaBicim(f["brut_tutar"])), ("Emanet", Sg.Kg(f.Ondalik("emanet_kg"))));
        b.Not("Fiyat hesabının adım adım dökümü A4 fişte yazılıdır.");
    }

    // =========================== Ekspertiz tutanağı ===========================
    public static void EkspertizTutanagi(BelgeYazici b, Kayit f, Uygulama app)
    {
        // The inspection report reuses the producer block and shows the witness-sample bag number
        // escaped, or "—" when empty.
        b.Kutular(new KutuIcerigi("Üretici", UreticiSatirlari(app, f.Tam("cari_id"))),
            new KutuIcerigi("Numune", "Fiş no: **" + f.Metin("fis_no") + "**",
                "Ürün: " + K(app.GorunumAdi("urun", f.Tam("urun_id"))),
                "Tarih: " + Tr.TarihSaatBicim(f["tarih_saat"]),
                "Şahit numune poşet no: **" + (f.Metin("sahit_numune_no").Length > 0 ? K(f.Metin("sahit_numune_no")) : "—") + "**"));
        // Measurements are all `ekspertiz_olcum` rows of this slip in id order. The effect column
        // shows the signed value with its displayed type only when the effect is non-zero, and the
        // limit column flags rows whose `red` is set.
        var olcumler = app.Listele("ekspertiz_olcum", new Kosul { ["alim_fisi_id"] = f.Id }, "id ASC");
        b.Tablo(["Kriter", "Ölçüm", "Standart", "Etki", "Red sınırı"],
            olcumler.Select(o => (IReadOnlyList<string>)new[]
            {
                K(o.Metin("ad")), Tr.SayiBicim(o.Ondalik("olcum"), 2), o.Metin("aralik"),
                o.Ondalik("etki") != 0 ? Sg.Isaret(o.Ondalik("etki")) + " (" + app.Goster("ekspertiz_olcum", "etki_turu", o["etki_turu"]) + ")" : "—",
                o.Bool("red") ? "**AŞILDI**" : "—"
            }).ToList(), kolonHiza: [1, 3]);

        // The calibre distribution is parsed from `olcum_json`, and the section is left out when
        // it yields no entries. Each share is that entry's grams over the total; for example, 300
        // g and 700 g print %30.0 and %70.0.
        var dagilim = Sg.Kalibre(Sg.OlcumCoz(f["olcum_json"]));
        if (dagilim.Count > 0)
        {
            var top = dagilim.Sum(x => x.Gram);
            b.Bolum("Kalibre dağılımı");
            b.Tablo(["Kalibre", "Gram", "Pay"],
                dagilim.Select(x => (IReadOnlyList<string>)new[] { x.Kalibre, Tr.SayiBicim(x.Gram, 0), "%" + Tr.SayiBicim(x.Gram / top * 100m, 1) }).ToList(),
                kolonHiza: [1, 2]);
        }
        // These summary values come straight from the slip record; the measurement rows above are
        // not re-summed here.
        b.TanimTablosu([
            ("Toplam kalite düzeltmesi", Sg.Isaret(f.Ondalik("kalite_duzeltme_yuzde")) + "%"),
            ("Kriter kg düşümü", "%" + Tr.SayiBicim(f.Ondalik("kg_dusum_yuzde"), 2)),
            ("Red önerisi", f.Bool("red_onerisi") ? "Evet (fiyatlı alım yönetici onaylı)" : "Hayır"),
            ("İhracata uygun (ön)", f.Bool("ihracata_uygun_on") ? "Evet" : "Hayır — iç piyasa")], 2);
        b.Not("Üretici ekspertiz sonucuna itiraz ederse şahit numune mühürlü olarak saklanır ve yeniden ekspertiz yapılır.");

        b.Imzalar(new Imza("Eksper", app.KullaniciAdi(f.TamVeyaNull("eksper"))),
            new Imza("Üretici", Uretici(app, f.Tam("cari_id"))));
    }

    // =========================== Emanet / fiyatlama ===========================
    public static void EmanetAlindi(BelgeYazici b, Kayit f, Uygulama app)
    {
        // The greeting sentence states the slip's total consigned weight, while the table below
        // breaks it down per class.
        b.Kutu("Sayın " + K(Uretici(app, f.Tam("cari_id"))),
            Tr.TarihSaatBicim(f["tarih_saat"]) + " tarihinde " + f.Metin("fis_no") + " numaralı fişle teslim ettiğiniz "
            + "**" + Sg.Kg(f.Ondalik("emanet_kg")) + " " + K(app.GorunumAdi("urun", f.Tam("urun_id"))) + "** emanet olarak teslim alınmıştır.");
        // Only item rows flagged `emanet` are listed. Their quality and fixed adjustments are
        // shown because they are kept when the goods are priced later.
        var emanetSatirlar = app.Kalemler("alim_fisi", f.Id).Where(k => k.Bool("emanet"));
        b.Tablo(["Sınıf", "Emanet kg", "Kalite düzeltmesi", "Sabit düzeltme", "Alım günü baz fiyatı"],
            emanetSatirlar.Select(k => (IReadOnlyList<string>)new[]
            {
                k.Metin("sinif_kodu").Length > 0 ? k.Metin("sinif_kodu") : "—", Tr.SayiBicim(k["odenecek_kg"], 0),
                Sg.Isaret(k.Ondalik("kalite_duzeltme_yuzde")) + "%", Tr.ParaBicim(k["sabit_duzeltme_tl"]),
                Tr.ParaBicim(k["baz_fiyat"])
            }).ToList(), kolonHiza: [1, 2, 3, 4]);

        // When the daily fee setting is 0 (its default), clause 4 states that no waiting fee
        // applies. Otherwise the free-day count is read from its own setting, defaulting to 90
        // days.
        var gunlukUcret = Sg.AyarOndalik(app, "emanet_gunluk_ton_ucreti", 0m);
        b.Bolum("Fiyatlama koşulları");
        b.Paragraf("1. Emanet ürün, üreticinin talebiyle istediği gün kısmen ya da tamamen fiyatlanır; en eski emanetten başlanarak (FIFO) düşülür.");
        b.Paragraf("2. Fiyatlamada fiyatlama gününün baz fiyatı uygulanır; alım anında tespit edilen kalite farkı (yukarıdaki düzeltmeler) korunur.");
        b.Paragraf("3. Fiyatlama son tarihi: **" + Tr.TarihBicim(f["fiyatlama_son_tarih"]) + "**.");
        b.Paragraf(gunlukUcret > 0
            ? "4. " + Sg.AyarTam(app, "emanet_ucretsiz_gun", 90) + " günü aşan bekleme için ton başına günlük " + Tr.ParaBicim(gunlukUcret) + " bekleme ücreti uygulanır."
            : "4. Emanet bekleme ücreti uygulanmaz.");

        // The receiving side is signed with the `firma_adi` setting, which is empty if unset.
        b.Imzalar(new Imza("Teslim eden (üretici)", Uretici(app, f.Tam("cari_id"))),
            new Imza("Teslim alan", app.Ayar("firma_adi", "")));
    }

    public static void FiyatlamaDekontu(BelgeYazici b, Kayit f, Uygulama app)
    {
        // For the `pazarlik` price source, the signed bargaining difference percentage is appended
        // in parentheses after the displayed source.
        b.Kutular(new KutuIcerigi("Üretici", UreticiSatirlari(app, f.Tam("cari_id"))),
            new KutuIcerigi("Fiyatlama", "No: **" + f.Metin("fiyatlama_no") + "**",
                "Tarih: " + Tr.TarihBicim(f["tarih"]),
                "Ürün: " + K(app.GorunumAdi("urun", f.Tam("urun_id"))),
                "Fiyat kaynağı: " + app.Goster("emanet_fiyatlama", "fiyat_kaynagi", f["fiyat_kaynagi"])
                    + (f.Metin("fiyat_kaynagi") == "pazarlik" ? " (" + Sg.Isaret(f.Ondalik("pazarlik_fark_yuzde")) + "%)" : "")));
        // Rows are the `fiyatlama_kalem` records of this pricing in id order. Each row's slip
        // number comes from a lookup of its purchase slip. The footer row has nine cells to match
        // the nine headers, and its totals are read from the pricing record rather than summed
        // from the rows.
        var kalemler = app.Listele("fiyatlama_kalem", new Kosul { ["emanet_fiyatlama_id"] = f.Id }, "id ASC");
        b.Tablo(["Alım fişi", "Alım tarihi", "Sınıf", "Kg", "Bekleme", "Baz", "Kalite", "Birim", "Tutar"],
            kalemler.Select(k => (IReadOnlyList<string>)new[]
            {
                app.Bul("alim_fisi", k.Tam("alim_fisi_id"))?.Metin("fis_no"),
                Tr.TarihBicim(k["alim_tarihi"]), k.Metin("sinif_kodu"), Tr.SayiBicim(k["fiyatlanan_kg"], 0), k.Tam("bekleme_gun") + " gün",
                Tr.ParaBicim(k["baz_fiyat"]), Sg.Isaret(k.Ondalik("kalite_duzeltme_yuzde")) + "%", Tr.ParaBicim(k["birim_fiyat"]), Tr.ParaBicim(k["tutar"])
            }).ToList(), kolonHiza: [3, 4, 5, 6, 7, 8],
            altToplam: ["Toplam", "", "", Tr.SayiBicim(f["toplam_kg"], 0), "", "", "", "", Tr.ParaBicim(f["toplam_tutar"])]);

        // The waiting fee is listed only when positive, labelled as a separate debt, and is not
        // subtracted from the priced amount.
        var toplamlar = new List<(string, string)> { ("Fiyatlanan tutar", Tr.ParaBicim(f["toplam_tutar"])) };
        if (f.Ondalik("bekleme_ucreti") > 0) toplamlar.Add(("Bekleme ücreti (ayrı borç)", Tr.ParaBicim(f["bekleme_ucreti"])));
        // The remaining consignment is computed at print time from the producer and product
        // through `Sg.EmanetKg`, not read from this record.
        toplamlar.Add(("Kalan emanet (" + K(app.GorunumAdi("urun", f.Tam("urun_id"))) + ")",
            Sg.Kg(Sg.EmanetKg(app, f.Tam("cari_id"), f.Tam("urun_id")))));
        b.Toplamlar(toplamlar);

        // As in the purchase slip, the receipt summary needs both a `makbuz_id` value and a found
        // receipt record.
        if (!Cevir.Bos(f["makbuz_id"]))
        {
            var m = app.Bul("makbuz", f.Tam("makbuz_id"));
            if (m is not null)
                b.BilgiKutusu("Müstahsil makbuzu verisi " + m.Metin("makbuz_no") + ": net " + Tr.ParaBicim(m["net_tutar"])
                    + " (stopaj " + Tr.ParaBicim(m["stopaj"]) + ", SGK " + Tr.ParaBicim(m["sgk_kesinti"]) + ", borsa " + Tr.ParaBicim(m["borsa_kesinti"]) + ").");
        }
        b.Imzalar(new Imza("Üretici", Uretici(app, f.Tam("cari_id"))),
            new Imza("Onaylayan", app.KullaniciAdi(f.TamVeyaNull("onaylayan"))));
    }

    // =========================== e-Müstahsil (önizleme) ===========================
    public static void MakbuzOnizleme(BelgeYazici b, Kayit m, Uygulama app)
    {
        // The GİB number is appended to the status line only when `emustahsil_no` is non-empty.
        b.Kutular(new KutuIcerigi("Satıcı (üretici)", UreticiSatirlari(app, m.Tam("cari_id"))),
            new KutuIcerigi("Makbuz verisi", "No: **" + m.Metin("makbuz_no") + "**",
                "Tarih: " + Tr.TarihBicim(m["tarih"]),
                "Kaynak: " + app.Goster("makbuz", "kaynak_turu", m["kaynak_turu"]),
                "Durum: " + app.Goster("makbuz", "durum", m["durum"]) + (m.Metin("emustahsil_no").Length > 0 ? " · GİB no " + m.Metin("emustahsil_no") : "")));
        // Receipt rows may span several products, so each row resolves its own product name
        // instead of using a header product.
        b.Tablo(["Ürün", "Sınıf", "Miktar (kg)", "Birim fiyat", "Tutar"],
            app.Kalemler("makbuz", m.Id).Select(k => (IReadOnlyList<string>)new[]
            {
                K(app.GorunumAdi("urun", k.Tam("urun_id"))), k.Metin("sinif_kodu"), Tr.SayiBicim(k["kg"], 0), Tr.ParaBicim(k["birim_fiyat"]), Tr.ParaBicim(k["tutar"])
            }).ToList(), kolonHiza: [2, 3, 4]);
        // Rate labels and deduction amounts are both read from the receipt record; nothing is
        // recomputed from the rates here. Each deduction is shown with a leading minus sign, and
        // the net is printed as stored.
        b.Toplamlar(
            ("Brüt bedel", Tr.ParaBicim(m["brut_tutar"])),
            ("Gelir vergisi stopajı (%" + Tr.SayiBicim(m.Ondalik("stopaj_orani"), 2) + ")", "− " + Tr.ParaBicim(m["stopaj"])),
            ("SGK kesintisi (%" + Tr.SayiBicim(m.Ondalik("sgk_orani"), 2) + ")", "− " + Tr.ParaBicim(m["sgk_kesinti"])),
            ("Borsa tescil ücreti (binde " + Tr.SayiBicim(m.Ondalik("borsa_binde"), 2) + ")", "− " + Tr.ParaBicim(m["borsa_kesinti"])),
            ("Diğer kesinti", "− " + Tr.ParaBicim(m["diger_kesinti"])),
            ("Net tutar", Tr.ParaBicim(m["net_tutar"])));
        // The amount in words is produced from the stored net.
        b.Not("Yalnız " + Tr.Yaziyla(m.Ondalik("net_tutar")) + ". Bu çıktı e-Müstahsil makbuzu değildir; GİB portalına / entegratöre aktarılacak verinin kontrolü içindir. Oranlar ayarlardandır, mali müşavirle teyit edilir.");
        // The registry line appears only when `borsa_tescil` is set; with no registration number
        // yet, it shows a waiting text instead.
        if (m.Bool("borsa_tescil"))
            b.Paragraf("Borsa tescil: " + (m.Metin("borsa_tescil_no").Length > 0 ? m.Metin("borsa_tescil_no") : "tescil numarası bekleniyor"), bold: true);
    }

    // =========================== Mahsup dekontu ===========================
    public static void MahsupDekontu(BelgeYazici b, Kayit m, Uygulama app)
    {
        var cariId = m.Tam("cari_id");
        b.Kutu("Sayın " + K(Uretici(app, cariId)),
            m.Metin("makbuz_no") + " numaralı müstahsil makbuzunuzun net tutarı **" + Tr.ParaBicim(m["net_tutar"]) + "** olup bunun "
            + "**" + Tr.ParaBicim(m["mahsup_tutar"]) + "** tutarındaki kısmı açık avans ve girdi borcunuza mahsup edilmiştir.");
        // Movements are filtered to this producer and to either of the two listed `tur` codes,
        // ordered by due date and then id. Both closed and open movements are listed, and the
        // status column tells them apart.
        var hareketler = app.Listele("cari_hareket", new Kosul { ["cari_id"] = cariId, ["tur"] = new[] { "avans", "girdi_borcu" } }, "vade_tarihi ASC, id ASC");
        b.Tablo(["Belge", "Tarih", "Tür", "Vade", "Tutar", "Durum"],
            hareketler.Select(h => (IReadOnlyList<string>)new[]
            {
                h.Metin("hareket_no"), Tr.TarihBicim(h["tarih"]),
                Sg.Hareketler.TryGetValue(h.Metin("tur"), out var ht) ? ht.Baslik : h.Metin("tur"),
                Sg.TarihMetni(h.MetinVeyaNull("vade_tarihi")), Tr.ParaBicim(h["borc"]),
                h.Bool("kapandi") ? "Mahsup edildi" : "Açık"
            }).ToList(), kolonHiza: [4]);
        // The three figures are read from the receipt. The cash line is not derived here as net
        // minus offset.
        b.Toplamlar(("Makbuz net", Tr.ParaBicim(m["net_tutar"])), ("Mahsup", "− " + Tr.ParaBicim(m["mahsup_tutar"])),
            ("Ödenecek nakit", Tr.ParaBicim(m["odenecek_nakit"])));
        // The balance is computed at print time for the producer, so a reprint reflects later
        // movements. The sign convention is written into the text itself.
        b.Paragraf("Güncel cari bakiye: **" + Tr.ParaBicim(Sg.Bakiye(app, cariId)) + "** (pozitif: firmanın üreticiye borcu).", bold: true);
        b.Imzalar(new Imza("Üretici", Uretici(app, cariId)), new Imza("Muhasebe", app.KullaniciAdi(m.TamVeyaNull("olusturan_id"))));
    }
}
