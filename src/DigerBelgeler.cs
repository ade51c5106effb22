/*
 * Builds printable business documents: a payment receipt, an advance voucher, an account
 * statement, a batch label, a traceability report, a processing report, a sales contract and three
 * shipment documents. Each public method takes a BelgeYazici, the main Kayit and the Uygulama. It
 * looks up related records through app (Bul, Kalemler, Goster, GorunumAdi, Ayar), formats values
 * with the Tr and Sg helpers, and writes boxes, tables, paragraphs, notes and signature blocks to
 * the writer, so the output follows the order of the calls. No state is kept between calls.
 * CariSatirlari, SevkUst and SevkSatirlari are shared by several documents.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SergiPro;

public static class DigerBelgeler
{
    /// <summary>
    /// Turns any value into text with Cevir.Metin and passes it through BelgeBicim.Kacis. It is
    /// applied to free-text fields, while the "**" markers the code adds are concatenated outside
    /// the call.
    /// </summary>
    private static string K(object? s) => BelgeBicim.Kacis(Cevir.Metin(s));

    /// <summary>
    /// A missing account gives a single dash line. Each optional line becomes null when its field
    /// is empty and is then removed by the Where, so only filled lines remain. The country line is
    /// also dropped for "Türkiye". For example, an account with only unvan and adres yields two
    /// lines. The tax number and phone are not passed through K.
    /// </summary>
    private static string[] CariSatirlari(Kayit? c)
        => c == null
            ? ["—"]
            : new[]
              {
                  "**" + K(c.Metin("unvan")) + "**",
                  c.Metin("tckn_vkn").Length > 0 ? "TCKN / VKN: " + c.Metin("tckn_vkn")
                      + (c.Metin("vergi_dairesi").Length > 0 ? " · " + K(c.Metin("vergi_dairesi")) + " V.D." : "") : null,
                  Sg.KoyMetni(c).Length > 0 ? K(Sg.KoyMetni(c)) : null,
                  c.Metin("adres").Length > 0 ? K(c.Metin("adres")) : null,
                  c.Metin("ulke").Length > 0 && c.Metin("ulke") != "Türkiye" ? K(c.Metin("ulke")) : null,
                  c.Metin("telefon").Length > 0 ? "Tel: " + Tr.TelefonBicim(c.Metin("telefon")) : null,
              }.Where(x => !string.IsNullOrEmpty(x)).Select(x => x!).ToArray();

    // ── Ödeme makbuzu ────────────────────────────────────────
    public static void OdemeMakbuzu(BelgeYazici b, Kayit h, Uygulama app)
    {
        // Bul may return null; later uses go through c?., so the receipt still prints with an
        // empty name.
        var c   = app.Bul("cari", h.Tam("cari_id"));
        var tut = h.Ondalik("tutar");
        // Only tur "odeme" reads as a payment made to the account. Any other value is worded as a
        // collection, and the signature roles below switch on the same test.
        var yon = h.Metin("tur") == "odeme" ? "tarafınıza ödenmiştir." : "tarafınızdan tahsil edilmiştir.";
        // Goster turns the stored payment-method code into its display label, which is lower-cased
        // with Tr.TrKucuk inside the sentence.
        var sek = app.Goster("cari_hareket", "odeme_sekli", h["odeme_sekli"]);

        // The same tut value is printed both as formatted money and in words through Tr.Yaziyla,
        // so the two always agree.
        b.Kutu("Sayın " + K(c?.Metin("unvan")), new[]
        {
            Tr.TarihBicim(h["tarih"]) + " tarihinde **" + Tr.ParaBicim(tut, "₺")
                + "** (yalnız " + Tr.Yaziyla(tut) + ") " + Tr.TrKucuk(sek) + " olarak " + yon,
            h.Metin("aciklama").Length > 0 ? "Açıklama: " + K(h.Metin("aciklama")) : null,
        });
        // The balance row is computed by Sg.Bakiye when the document is printed and is not read
        // from the movement, so a later reprint can show a different figure.
        b.TanimTablosu(new[]
        {
            ("Belge no", h.Metin("hareket_no")),
            ("Hareket", app.Goster("cari_hareket", "tur", h["tur"])),
            ("IBAN", (c?.Metin("iban") is { Length: > 0 } i ? Alan.IbanBicim(i) : "—")),
            ("Güncel cari bakiye", Tr.ParaBicim(Sg.Bakiye(app, h.Tam("cari_id")), "₺")),
        }, sutun: 2);
        // For a payment, the account signs as receiver and the creator as payer. For a collection,
        // the account signs as payer and the creator as collector; the user comes from
        // olusturan_id.
        b.Imzalar(
            new Imza(h.Metin("tur") == "odeme" ? "Teslim alan" : "Ödeyen", c?.Metin("unvan")),
            new Imza(h.Metin("tur") == "odeme" ? "Ödeyen" : "Tahsil eden", app.KullaniciAdi(h.TamVeyaNull("olusturan_id"))));
    }

    // ── Nakit / girdi avans senedi ───────────────────────────
    public static void AvansTeslim(BelgeYazici b, Kayit h, Uygulama app)
    {
        var c   = app.Bul("cari", h.Tam("cari_id"));
        var tut = h.Ondalik("tutar");
        // True only for tur "girdi_borcu"; every other type is treated as a cash advance. This
        // flag picks the box title, the "Teslim edilen" row (girdi_aciklama or the payment method)
        // and the wording of the paragraph.
        var girdi = h.Metin("tur") == "girdi_borcu";

        b.Kutular(
            new KutuIcerigi("Teslim alan (üretici)", CariSatirlari(c)),
            new KutuIcerigi(girdi ? "Girdi teslimi" : "Nakit avans", new[]
            {
                "Belge no: **" + h.Metin("hareket_no") + "**",
                "Tarih: " + Tr.TarihBicim(h["tarih"]),
                "Vade: **" + Sg.TarihMetni(h.MetinVeyaNull("vade_tarihi")) + "**",
            }));
        // The late-fee row shows the account's monthly rate with 2 decimals only when the account
        // exists and the rate is above zero. A rate of 0 or a missing account prints "Uygulanmaz".
        b.TanimTablosu(new[]
        {
            ("Tutar", "**" + Tr.ParaBicim(tut, "₺") + "**"),
            ("Yazıyla", Tr.Yaziyla(tut)),
            ("Teslim edilen", girdi ? K(h.Metin("girdi_aciklama")) : app.Goster("cari_hareket", "odeme_sekli", h["odeme_sekli"])),
            ("Aylık vade farkı", c != null && c.Ondalik("avans_vade_farki_aylik") > 0
                ? "%" + Tr.SayiBicim(c.Ondalik("avans_vade_farki_aylik"), 2) + " (vadeden sonra)" : "Uygulanmaz"),
        });
        b.Paragraf("Yukarıda yazılı " + (girdi ? "girdiyi (gübre / ilaç / çuval vb.)" : "nakit avansı")
            + " teslim aldım. Bu borcun, teslim edeceğim ürün bedelinden (müstahsil makbuzu net tutarından) en eski"
            + " vadeden başlanarak mahsup edileceğini kabul ederim.");
        // The approval note is added only when the onaylayan field is not empty, and it names that
        // user.
        if (!Cevir.Bos(h["onaylayan"]))
            b.Not("Avans limiti aşımı yönetici onaylıdır: " + app.KullaniciAdi(h.TamVeyaNull("onaylayan")) + ".");
        b.Imzalar(
            new Imza("Teslim alan", c?.Metin("unvan")),
            new Imza("Teslim eden", app.KullaniciAdi(h.TamVeyaNull("olusturan_id"))));
    }

    // ── Cari ekstresi ────────────────────────────────────────
    public static void Ekstre(BelgeYazici b, Kayit c, Uygulama app)
    {
        // The statement rows come from SgRaporlar.Ekstre, while the balance is fetched separately
        // from Sg.Bakiye.
        var satirlar = SgRaporlar.Ekstre(app, c.Id);
        var bakiye = Sg.Bakiye(app, c.Id);
        // A positive or zero balance is labelled as the firm's debt and a negative one as the
        // account's debt, with the absolute value shown. For example, -1500 prints as 1500 ₺ with
        // "(carinin borcu)".
        b.Kutular(
            new KutuIcerigi("Cari", CariSatirlari(c)),
            new KutuIcerigi("Özet", new[]
            {
                "Bakiye: **" + Tr.ParaBicim(Math.Abs(bakiye), "₺") + "** "
                    + (bakiye >= 0 ? "(firmanın borcu)" : "(carinin borcu)"),
                "Açık avans / girdi: " + Tr.ParaBicim(Sg.AcikAvans(app, c.Id), "₺"),
                "Fiyatlanmamış emanet: " + Sg.Kg(Sg.EmanetKg(app, c.Id), 0),
                "Hareket: " + satirlar.Count,
            }));
        // Zero debit or credit cells are left blank. The third argument lists the money columns
        // 3–5 by index. The footer sums the Borc and Alacak of the rows, but its balance cell is
        // the Sg.Bakiye value and is not taken from the last running balance.
        b.Tablo(
            ["Tarih", "Belge", "Açıklama", "Borç", "Alacak", "Bakiye"],
            satirlar.Select(x => new[]
            {
                Tr.TarihBicim(x.Tarih), x.Belge,
                K(x.Aciklama) + (x.Kapandi ? " (mahsup edildi)" : ""),
                x.Borc > 0 ? Tr.ParaBicim(x.Borc, "₺") : "",
                x.Alacak > 0 ? Tr.ParaBicim(x.Alacak, "₺") : "",
                Tr.ParaBicim(x.Bakiye, "₺"),
            }),
            new[] { 3, 4, 5 },
            altToplam: ["Toplam", "", "",
                Tr.ParaBicim(satirlar.Sum(x => x.Borc), "₺"),
                Tr.ParaBicim(satirlar.Sum(x => x.Alacak), "₺"),
                Tr.ParaBicim(bakiye, "₺")]);
        // The consignment section, with its heading and table, is written only when the account
        // has at least one open consignment row.
        var emanet = Sg.EmanetSatirlari(app, cariId: c.Id);
        if (emanet.Count > 0)
        {
            b.Bolum("Fiyatlanmamış emanet");
            b.Tablo(["Alım fişi", "Tarih", "Ürün", "Sınıf", "Kalan kg", "Son tarih"],
                emanet.Select(s => new[]
                {
                    s.Metin("fis_no"), Tr.TarihBicim(s["tarih_saat"]),
                    K(app.GorunumAdi("urun", s.Tam("urun_id"))), s.Metin("sinif_kodu"),
                    Tr.SayiBicim(s["emanet_kalan_kg"], 0),
                    Sg.TarihMetni(s.MetinVeyaNull("fiyatlama_son_tarih")),
                }).ToList(), new[] { 4 });
        }
        b.Not("Bakiye = alacak − borç. Pozitif bakiye firmanın cariye borcudur; avans ve girdi borcu ürün bedelinden mahsup edilir.");
    }

    // ── Parti etiketi ────────────────────────────────────────
    public static void PartiEtiketi(BelgeYazici b, Kayit p, Uygulama app)
    {
        var urun = app.GorunumAdi("urun", p.Tam("urun_id"));
        // The QR payload is pipe-separated: "SP", the batch no, the product kod (empty when the
        // product is not found), the class, giris_kg rounded to 0 decimals and formatted with
        // Sg.Inv, and the raw giris_tarihi text. For example, P-12, FN, A and 1250.4 kg give
        // "SP|P-12|FN|A|1250|" followed by the date. The same string is repeated in the closing
        // note.
        var qr = "SP|" + p.Metin("parti_no") + "|" + app.Bul("urun", p.Tam("urun_id"))?.Metin("kod")
            + "|" + p.Metin("sinif_kodu") + "|" + Sg.Yuvarla(p.Ondalik("giris_kg"), 0).ToString(Sg.Inv)
            + "|" + p.Metin("giris_tarihi");
        // With no cari_id, cari stays null and the "Köy / üretici" row shows the batch's kaynak
        // label instead.
        var cari = Cevir.Bos(p["cari_id"]) ? null : app.Bul("cari", p.Tam("cari_id"));
        // Shows at least 1 package, even when ambalaj_adedi is 0 or negative.
        var adet = Math.Max(1L, p.Tam("ambalaj_adedi"));
        // Prints three identical labels. The spacing and separator line come only after the first
        // two (i < 2), so nothing trails the last label.
        for (var i = 0; i < 3; i++)
        {
            // The left column holds the batch number and its details, and the right column holds
            // the QR code at size 150.
            b.IkiSutun(sol: s =>
            {
                s.Paragraf("**" + p.Metin("parti_no") + "**", boyut: 22);
                s.TanimTablosu(new[]
                {
                    ("Ürün", K(urun)),
                    ("Sınıf / kalibre", p.Metin("sinif_kodu").Length > 0 ? p.Metin("sinif_kodu") : "—"),
                    ("Giriş", Sg.Kg(p.Ondalik("giris_kg"), 0) + " · " + adet.ToString() + " ambalaj"),
                    ("Depo", K(app.GorunumAdi("depo", p.Tam("depo_id")))),
                    ("Giriş tarihi", Tr.TarihBicim(p["giris_tarihi"])),
                    ("Köy / üretici", cari == null ? app.Goster("parti", "kaynak", p["kaynak"]) : K(Sg.KoyMetni(cari))),
                    ("Nem", p.Ondalik("nem") > 0 ? "%" + Tr.SayiBicim(p.Ondalik("nem"), 1) : "—"),
                    ("Analiz", app.Goster("parti", "analiz_durumu", p["analiz_durumu"])
                        + (p.Bool("bloke") ? " · BLOKE" : "")),
                });
            }, sag: s => s.Karekod(qr, 150));
            if (i < 2) { b.Bosluk(6); b.Cizgi(); b.Bosluk(6); }
        }
        b.Not("Karekod: " + qr + " · Kesik çizgilerden kesip çuvala / big bag'e yapıştırın.");
    }

    // ── İzlenebilirlik raporu (geri + ileri) ─────────────────
    public static void Izlenebilirlik(BelgeYazici b, Kayit p, Uygulama app)
    {
        b.Kutular(
            new KutuIcerigi("Parti", new[]
            {
                "**" + p.Metin("parti_no") + "** · " + app.Goster("parti", "tur", p["tur"]),
                K(app.GorunumAdi("urun", p.Tam("urun_id"))) + (p.Metin("sinif_kodu").Length > 0 ? " · " + p.Metin("sinif_kodu") : ""),
                "Giriş " + Sg.Kg(p.Ondalik("giris_kg"), 0) + " · kalan " + Sg.Kg(p.Ondalik("kalan_kg"), 0),
            }),
            new KutuIcerigi("Uygunluk", new[]
            {
                "Analiz: " + app.Goster("parti", "analiz_durumu", p["analiz_durumu"]),
                "Geçerlilik: " + Sg.TarihMetni(p.MetinVeyaNull("analiz_gecerlilik")),
                Sg.IhracatEngel(app, p) is { } k ? "İhracat: uygun değil (" + K(k) + ")" : "İhracat: uygun",
            }));
        // Writes one trace section. Each node is indented by two spaces per Duzey level, with "└ "
        // added below the top level; for example, Duzey 2 gives four spaces and "└ ". The empty
        // index array marks no numeric columns.
        void IzBolumu(string baslik, List<Sg.IzDugum> l)
        {
            b.Bolum(baslik);
            b.Tablo(["Halka", "Kayıt", "Ayrıntı"],
                l.Select(x => new[] { x.Tur, new string(' ', x.Duzey * 2) + (x.Duzey > 0 ? "└ " : "") + K(x.Baslik), K(x.Ayrinti) }).ToList(), Array.Empty<int>());
        }
        // The cell order must match the nine headers of the analysis table below. The four toxin
        // values go through SgRaporlar.Deger with 2, 2, 2 and 0 decimals, and they fill columns
        // 3–6.
        IReadOnlyList<string> AnalizSatiri(Kayit a)
            => new[]
                {
                    a.Metin("analiz_no"), Tr.TarihBicim(a["numune_tarihi"]), app.Goster("analiz", "hedef_pazar", a["hedef_pazar"]),
                    SgRaporlar.Deger(a, "afla_b1", 2), SgRaporlar.Deger(a, "afla_toplam", 2), SgRaporlar.Deger(a, "ota", 2), SgRaporlar.Deger(a, "so2", 0),
                    app.Goster("analiz", "sonuc", a["sonuc"]), a.Metin("rapor_no"),
                };
        // Backward trace to the previous link, from Sg.GeriIzle. The forward trace on the next
        // line uses Sg.IleriIzle, and both render through IzBolumu.
        IzBolumu("Geri izleme (bir önceki halka): üretici, köy, alım fişi", Sg.GeriIzle(app, p.Id));
        IzBolumu("İleri izleme (bir sonraki halka): işleme, sevkiyat, müşteri", Sg.IleriIzle(app, p.Id));
        var analizler = Sg.PartiAnalizleri(app, p.Id);
        b.Bolum("Analiz sonuçları");
        b.Tablo(["Analiz", "Tarih", "Pazar", "Aflatoksin B1", "Toplam afla.", "Okratoksin A", "SO₂", "Sonuç", "Rapor"],
            analizler.Select(AnalizSatiri).ToList(), new[] { 3, 4, 5, 6 });
        b.Not("5996 sayılı Kanun kapsamında bir önceki ve bir sonraki halka izlenebilirliği. Analiz rapor dosyaları analiz kayıtlarının eklerindedir.");
    }

    // ── İşleme kayıt raporu ──────────────────────────────────
    public static void IslemeRaporu(BelgeYazici b, Kayit e, Uygulama app)
    {
        // All figures are stored fields of the order, not recomputed here. The fire_sapma flag
        // appends the tolerance warning to the expected-loss row.
        b.TanimTablosu(new[]
        {
            ("Emir no", e.Metin("emir_no")), ("Tarih", Tr.TarihBicim(e["tarih"])),
            ("İşlem", app.Goster("isleme_emri", "islem_turu", e["islem_turu"])), ("Hat", K(e.Metin("hat"))),
            ("Girdi", Sg.Kg(e.Ondalik("toplam_girdi_kg"), 0)), ("Ana çıktı", Sg.Kg(e.Ondalik("toplam_cikti_kg"), 0)),
            ("Yan ürün", Sg.Kg(e.Ondalik("yan_urun_kg"), 0)), ("Fire", Sg.Kg(e.Ondalik("fire_kg"), 0) + " · %" + Tr.SayiBicim(e.Ondalik("fire_yuzde"), 2)),
            ("Randıman", "**%" + Tr.SayiBicim(e.Ondalik("randiman"), 2) + "**"),
            ("Beklenen fire", "%" + Tr.SayiBicim(e.Ondalik("beklenen_fire"), 2)
                + (e.Bool("fire_sapma") ? " — TOLERANS AŞILDI" : "")),
        }, sutun: 2);
        var kalemler = app.Kalemler("isleme_emri", e.Id);
        // Column order here is direction, batch, product, kg, sales value and unit cost, with
        // columns 3–5 listed as numeric.
        b.Tablo(["Satır", "Parti", "Ürün", "Kg", "Satış değeri", "Birim maliyet"],
            kalemler.Select(k =>
            {
                // A line may point at a consumed batch (parti_id) or a created one
                // (olusan_parti_id). The batch cell prefers the consumed batch's number, otherwise
                // shows "→" plus the created batch's number, otherwise a dash. The product comes
                // from the consumed batch, or else from the line's own urun_id.
                var p = Cevir.Bos(k["parti_id"]) ? null : app.Bul("parti", k.Tam("parti_id"));
                var o = Cevir.Bos(k["olusan_parti_id"]) ? null : app.Bul("parti", k.Tam("olusan_parti_id"));
                return new[]
                {
                    app.Goster("isleme_kalem", "yon", k["yon"]),
                    p?.Metin("parti_no") ?? (o != null ? "→ " + o.Metin("parti_no") : "—"),
                    K(app.GorunumAdi("urun", p?.Tam("urun_id") ?? k.Tam("urun_id"))) + (k.Metin("sinif_kodu").Length > 0 ? " " + k.Metin("sinif_kodu") : ""),
                    Tr.SayiBicim(k["kg"], 0),
                    Cevir.NullVeyaBos(k["satis_degeri"]) ? "—" : Tr.ParaBicim(k["satis_degeri"], "₺"),
                    Tr.ParaBicim(k["birim_maliyet"], "₺"),
                };
            }).ToList(), new[] { 3, 4, 5 });
        // Only the middle total is computed here, as the sum of labour, energy, packaging and
        // other costs. Input cost and allocated cost are read from stored fields.
        b.Toplamlar(new[]
        {
            ("Girdi maliyeti", Tr.ParaBicim(e["girdi_maliyet"], "₺")),
            ("İşçilik + enerji + ambalaj + diğer", Tr.ParaBicim(e.Ondalik("iscilik") + e.Ondalik("enerji") + e.Ondalik("ambalaj_gider") + e.Ondalik("diger_gider"), "₺")),
            ("Dağıtılan maliyet (yan ürün değeri düşülmüş)", Tr.ParaBicim(e["toplam_maliyet"], "₺")),
        });
        // The sentence about estimated cost is added only when tahmini_maliyet is true.
        b.Not("Maliyet dağıtımı: " + app.Goster("isleme_emri", "dagitim_yontemi", e["dagitim_yontemi"])
            + (e.Bool("tahmini_maliyet") ? ". Girdilerden biri fiyatlanmamış emanet içerdiği için çıktı maliyeti tahminidir." : "."));
        b.Imzalar(new Imza("İşleme sorumlusu", app.KullaniciAdi(e.TamVeyaNull("olusturan_id"))),
            new Imza("Onaylayan", app.KullaniciAdi(e.TamVeyaNull("onaylayan"))));
    }

    // ── Satış sözleşmesi ─────────────────────────────────────
    public static void SatisSozlesmesi(BelgeYazici b, Kayit s, Uygulama app)
    {
        var c = app.Bul("cari", s.Tam("musteri_id"));
        // A null doviz falls back to "TRY" for every currency label in the contract.
        var kur = s.MetinVeyaNull("doviz") ?? "TRY";
        b.Kutular(
            new KutuIcerigi("Satıcı", new[]
            {
                "**" + K(app.Ayar("firma_adi")) + "**", K(app.Ayar("firma_adres")),
                "VKN: " + app.Ayar("firma_vergi_no"),
            }),
            new KutuIcerigi("Alıcı", CariSatirlari(c)));
        // The total is computed here as miktar_kg × birim_fiyat and shown with 2 decimals, while
        // the unit price is shown with 4. For example, 20000 kg × 3.25 gives 65000.
        b.TanimTablosu(new[]
        {
            ("Sözleşme no", s.Metin("sozlesme_no")), ("Tarih", Tr.TarihBicim(s["tarih"])),
            ("Ürün", K(app.GorunumAdi("urun", s.Tam("urun_id"))) + (s.Metin("sinif_kodu").Length > 0 ? " · " + s.Metin("sinif_kodu") : "")),
            ("Miktar", Sg.Kg(s.Ondalik("miktar_kg"), 0) + " (±%" + Tr.SayiBicim(s.Ondalik("tolerans_yuzde"), 1) + ")"),
            ("Birim fiyat", Tr.SayiBicim(s.Ondalik("birim_fiyat"), 4) + " " + kur + "/kg"),
            ("Toplam", Tr.SayiBicim(s.Ondalik("miktar_kg") * s.Ondalik("birim_fiyat"), 2) + " " + kur),
            ("Teslim şekli", app.Goster("satis_sozlesme", "teslim_sekli", s["teslim_sekli"])),
            ("Teslim", Sg.TarihMetni(s.MetinVeyaNull("teslim_baslangic")) + " – " + Sg.TarihMetni(s.MetinVeyaNull("teslim_bitis"))),
            ("Hedef pazar", app.Goster("satis_sozlesme", "hedef_pazar", s["hedef_pazar"])),
            ("Müşteri ref.", K(s.Metin("musteri_ref"))),
        }, sutun: 2);
        // Receives the possibly null analiz_sarti text, as does the note block further down.
        b.UzunMetin("Analiz şartı", s.MetinVeyaNull("analiz_sarti"));
        b.Paragraf("1. Ürün, sözleşmedeki analiz şartını sağlayan, bloke olmayan partilerden sevk edilir; her sevkiyatla parti numaraları ve analiz raporları verilir.");
        // Repeats the same tolerance_yuzde shown in the Miktar row, with 1 decimal.
        b.Paragraf("2. Teslim edilen miktar sözleşme miktarının ±%" + Tr.SayiBicim(s.Ondalik("tolerans_yuzde"), 1) + " toleransı içinde olduğunda sözleşme tamamlanmış sayılır.");
        b.Paragraf("3. Ödeme, teslim şekli ve belgeler taraflarca ayrıca belirlenen koşullara göre yapılır.");
        b.UzunMetin("Not", s.MetinVeyaNull("not"));
        b.Imzalar(new Imza("Satıcı", app.Ayar("firma_adi")), new Imza("Alıcı", c?.Metin("unvan")));
    }

    // ── Proforma · Çeki listesi · İrsaliye ───────────────────
    private static List<IReadOnlyList<string>> SevkSatirlari(Uygulama app, Kayit s, bool fiyatli)
    {
        // Builds one row per shipment line, numbered from 1. A missing batch leaves the batch cell
        // null and looks up product id 0, and a package count of 0 prints "—". With fiyatli the
        // two price cells are added, so each row has 7 cells instead of 5; this must match the
        // caller's header.
        var r = new List<IReadOnlyList<string>>();
        var sira = 1;
        foreach (var sv in app.Kalemler("sevkiyat", s.Id))
        {
            var p = app.Bul("parti", sv.Tam("parti_id"));
            var l = new[]
            {
                (sira++).ToString(Sg.Inv),
                p?.Metin("parti_no"),
                K(app.GorunumAdi("urun", p?.Tam("urun_id") ?? 0)) + (p != null && p.Metin("sinif_kodu").Length > 0 ? " · " + p.Metin("sinif_kodu") : ""),
                sv.Tam("ambalaj_adedi") > 0 ? sv.Tam("ambalaj_adedi").ToString(Sg.Inv) : "—",
                Tr.SayiBicim(sv["kg"], 0),
            }.ToList();
            if (fiyatli)
            {
                l.Add(Tr.SayiBicim(sv.Ondalik("birim_fiyat"), 4));
                l.Add(Tr.SayiBicim(sv.Ondalik("tutar"), 2));
            }
            r.Add(l);
        }
        return r;
    }

    /// <summary>
    /// Shared header for the proforma, packing list and waybill: the buyer's account lines and the
    /// shipment details. Container and seal numbers appear only when filled.
    /// </summary>
    private static void SevkUst(BelgeYazici b, Kayit s, Uygulama app)
    {
        var c = app.Bul("cari", s.Tam("musteri_id"));
        b.Kutular(new KutuIcerigi("Alıcı", CariSatirlari(c)),
            new KutuIcerigi("Sevkiyat", new[]
            {
                "No: **" + s.Metin("sevk_no") + "**", "Tarih: " + Tr.TarihBicim(s["tarih"]),
                "Teslim: " + app.Goster("sevkiyat", "teslim_sekli", s["teslim_sekli"])
                    + (s.Metin("varis_yeri").Length > 0 ? " · " + K(s.Metin("varis_yeri")) : ""),
                "GTİP: " + s.Metin("gtip") + (s.Metin("konteyner_no").Length > 0 ? " · Konteyner " + K(s.Metin("konteyner_no")) : "")
                    + (s.Metin("muhur_no").Length > 0 ? " · Mühür " + K(s.Metin("muhur_no")) : ""),
            }));
    }

    public static void Proforma(BelgeYazici b, Kayit s, Uygulama app)
    {
        SevkUst(b, s, app);
        var kur = s.MetinVeyaNull("doviz") ?? "TRY";
        var sats = SevkSatirlari(app, s, true);
        // The currency total is recomputed by summing the lines' tutar, while the kg footer uses
        // the stored toplam_kg. The TL equivalent reads the stored ara_toplam and is not derived
        // from toplam × kur here.
        var toplam = app.Kalemler("sevkiyat", s.Id).Sum(k => k.Ondalik("tutar"));
        b.Tablo(
            ["#", "Parti", "Ürün", "Ambalaj", "Kg", "Birim (" + kur + "/kg)", "Tutar (" + kur + ")"],
            sats, new[] { 0, 3, 4, 5, 6 },
            altToplam: ["", "", "Toplam", "", Tr.SayiBicim(s["toplam_kg"], 0), "", Tr.SayiBicim(toplam, 2)]);
        b.Toplamlar(new[]
        {
            ("Toplam (" + kur + ")", Tr.SayiBicim(toplam, 2) + " " + kur),
            ("Kur", Tr.SayiBicim(s.Ondalik("kur"), 4)),
            ("TL karşılığı", Tr.ParaBicim(s["ara_toplam"], "₺")),
        });
        // The VAT sentence is appended only when tur is "ihracat".
        b.Not("Proforma faturadır; resmi fatura e-Fatura / e-Arşiv olarak entegratör üzerinden düzenlenir." + (s.Metin("tur") == "ihracat" ? " İhracat: KDV uygulanmaz." : ""));
    }

    public static void CekiListesi(BelgeYazici b, Kayit s, Uygulama app)
    {
        SevkUst(b, s, app);
        var sats = SevkSatirlari(app, s, false);
        // The footer package count sums every line's ambalaj_adedi, including lines whose count is
        // 0 and that the rows show as "—".
        b.Tablo(
            ["#", "Parti", "Ürün", "Ambalaj", "Net kg"],
            sats, new[] { 0, 3, 4 },
            altToplam: ["", "", "Toplam", app.Kalemler("sevkiyat", s.Id).Sum(k => k.Tam("ambalaj_adedi")).ToString(Sg.Inv), Tr.SayiBicim(s["toplam_kg"], 0)]);
        b.Paragraf("Partilerin analiz sonuçları ve izlenebilirlik bilgisi parti numaralarıyla izlenir.", default, true);
        b.Imzalar("Yükleyen", "Teslim alan");
    }

    public static void Irsaliye(BelgeYazici b, Kayit s, Uygulama app)
    {
        SevkUst(b, s, app);
        // Uses the priced rows with unit and amount in the shipment currency. The totals block
        // below reads the stored ara_toplam, kdv and genel_toplam and labels them in ₺.
        var sats = SevkSatirlari(app, s, true);
        var kur = s.MetinVeyaNull("doviz") ?? "TRY";
        b.Tablo(
            ["#", "Parti", "Ürün", "Ambalaj", "Kg", "Birim (" + kur + ")", "Tutar (" + kur + ")"],
            sats, new[] { 0, 3, 4, 5, 6 });
        b.Toplamlar(new[]
        {
            ("Tutar (₺)", Tr.ParaBicim(s["ara_toplam"], "₺")),
            ("KDV", Tr.ParaBicim(s["kdv"], "₺")),
            ("Genel toplam", Tr.ParaBicim(s["genel_toplam"], "₺")),
        });
        // The e-document number is appended to the status label only when e_belge_no is filled.
        b.TanimTablosu(new[]
        {
            ("Araç plakası", s.Metin("plaka")),
            ("e-Belge durumu", app.Goster("sevkiyat", "e_belge_durum", s["e_belge_durum"]) + (s.Metin("e_belge_no").Length > 0 ? " · " + s.Metin("e_belge_no") : "")),
        }, sutun: 2);
        b.Not("Bu çıktı e-İrsaliye / e-Fatura değildir; entegratöre aktarılacak verinin kontrolü içindir. Resmi belge entegratör üzerinden düzenlenir ve numarası sevkiyata işlenir.");
        b.Imzalar("Teslim eden", "Teslim alan");
    }
}
