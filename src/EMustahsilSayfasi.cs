/*
 * Builds the e-Müstahsil page from a period read out of the page parameters, and lists receipts at
 * two stages of a status chain: "veri_hazir", then "aktarildi", then "gib_onayli". Pending
 * receipts can be exported to Excel or XML and marked as transferred. Transferred ones get a GİB
 * number typed in, which moves them to the last state. Every write ends in b.Yenile, so Ciz runs
 * again and all lists and totals are rebuilt. Icmal feeds the same rate-grouped withholding
 * summary to the screen table, the Excel export and the PDF.
 */
using System.IO;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SergiPro;

/// E-Müstahsil sayfası: aktarılacak makbuzların öneri listesi (tarih, köy, üretici TCKN/ad, ürün, miktar, fiyat,
/// tutar, stopaj oranı, stopaj), GİB makbuz numaralarının geri işlenmesi ve dönem stopaj icmali.
public static class EMustahsilSayfasi
{
    /// <summary>
    /// There are 17 headers, paired by position with the 17 values each row from AktarimSatirlari
    /// carries, so adding or moving a column means changing both places together.
    /// </summary>
    private static readonly string[] AktarimBasliklari =
    {
        "Makbuz no", "Tarih", "Üretici TCKN", "Üretici", "Adres (köy / ilçe / il)", "Ürün", "Miktar", "Birim",
        "Birim fiyat", "Tutar", "Stopaj oranı", "Stopaj", "SGK", "Borsa", "Net", "Borsada tescilli", "Tescil no"
    };

    /// <summary>
    /// Builds the whole page on every refresh; the button closures capture bas, bit and the row
    /// lists as they were when the page was drawn.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // When this is false, the mark button and the GİB save cells are passed as null, so
        // read-only users see only the exports.
        bool yazabilir = app.Kimlik.Izin("makbuz", "yaz");
        // A parameter is accepted only if it is exactly 10 characters long (the yyyy-MM-dd form
        // written by the Göster button); any other value falls back to month start or today.
        string bas = Sg.Metin(b.Al("bas")) is { Length: 10 } a ? a : Tr.AyBasi();
        string bit = Sg.Metin(b.Al("bit")) is { Length: 10 } c ? c : Tr.Bugun();
        var basT = Ui.Tarih("Dönem başı", Cevir.Tarih(bas));
        var bitT = Ui.Tarih("Dönem sonu", Cevir.Tarih(bit));

        // Writes the picker values back as invariant yyyy-MM-dd text so that the next draw accepts
        // them; a cleared picker writes null and the default is used again.
        var goster = Ui.Buton("Göster", "ikincil", "filtre", () => { b.Parametreler["bas"] = basT.Deger?.ToString("yyyy-MM-dd", Sg.Inv); b.Parametreler["bit"] = bitT.Deger?.ToString("yyyy-MM-dd", Sg.Inv); b.Yenile(); });
        goster.VerticalAlignment = VerticalAlignment.Bottom;
        // Passes the bas/bit of the current draw, not any unapplied picker change.
        var tescil = Ui.Buton("Borsa tescil listesi", "hayalet", "liste", () => Gezgin.Rapor("borsa-tescil", new { bas, bit }));
        tescil.VerticalAlignment = VerticalAlignment.Bottom;

        // Dönem + istatistikler.
        var kok = Ui.Dikey(16, Ui.Kart(Ui.Yatay(10, basT, bitT, goster, tescil)));

        // Neither list is limited to the period; only the withholding statistic and the summary
        // use bas/bit.
        var bekleyen = app.Listele("makbuz", new() { ["durum"] = "veri_hazir" }, "tarih ASC, id ASC");
        var aktarilan = app.Listele("makbuz", new() { ["durum"] = "aktarildi" }, "aktarim_tarihi ASC, id ASC");
        // Overdue is an ordinal string comparison of the deadline with today; this orders
        // correctly only because both are yyyy-MM-dd text.
        kok.Children.Add(Ui.DengeliIzgara(new[]
        {
            Ui.Istatistik("Aktarılacak makbuz", bekleyen.Count.ToString(Sg.Inv), "fis", "sari", Tr.ParaBicim(bekleyen.Sum(m => m.Ondalik("net_tutar"))) + " net"),
            Ui.Istatistik("Süresi geçen", bekleyen.Count(m => string.CompareOrdinal(m.Metin("aktarim_son_tarih"), Tr.Bugun()) < 0).ToString(Sg.Inv), "uyari", "kirmizi", "Aktarım son günü geçti"),
            Ui.Istatistik("GİB numarası bekleyen", aktarilan.Count.ToString(Sg.Inv), "saat", "mavi"),
            Ui.Istatistik("Dönem stopajı", Tr.ParaBicim(app.Topla("makbuz", "stopaj", new() { ["durum !="] = "iptal", ["tarih >="] = bas, ["tarih <="] = bit })), "hesap", "mor")
        }));

        // Aktarılacak makbuzlar — dosya üretimi ve aktarıldı işaretleme.
        var secim = new List<(CheckBox Onay, Kayit Makbuz)>();
        // Read at click time, so it reflects whatever boxes the user has unticked since the page
        // was drawn.
        List<Kayit> Secilenler() => secim.Where(x => x.Onay.IsChecked == true).Select(x => x.Makbuz).ToList();
        // The empty 34-wide first column holds the selection checkbox.
        var tablo = Ui.Tablo(new[] { new TabloSutunu(string.Empty, false, "34"), new TabloSutunu("Makbuz"), new TabloSutunu("Tarih"), new TabloSutunu("Üretici / TCKN", false, "2*", 180), new TabloSutunu("Kg", true), new TabloSutunu("Brüt", true), new TabloSutunu("Stopaj", true), new TabloSutunu("Net", true), new TabloSutunu("Son gün") }, bekleyen.Select(m =>
        {
            // Every pending receipt starts ticked, so exporting without touching the boxes sends
            // all of them.
            var onay = new CheckBox { IsChecked = true };
            // secim is filled while the rows are built; ToList forces this before any button can
            // be clicked.
            secim.Add((onay, m));
            // The id is copied into a local so the link closure holds a plain value.
            long mid = m.Id;
            // A missing cari shows "—" and a blank TCKN instead of failing the row.
            var cari = app.Bul("cari", m.Tam("cari_id"));
            // Same ordinal test as the statistic; late deadlines are shown as a red badge.
            bool geciken = string.CompareOrdinal(m.Metin("aktarim_son_tarih"), Tr.Bugun()) < 0;
            return new object[] { onay, Ui.Baglanti(m.Metin("makbuz_no"), () => Gezgin.Ac("makbuz", mid)),
                Tr.TarihBicim(m["tarih"]), Ui.IkiSatir(cari?.Metin("unvan") ?? "—", cari?.Metin("tckn_vkn")),
                Tr.SayiBicim(m["toplam_kg"], 0), Tr.ParaBicim(m["brut_tutar"]), Tr.ParaBicim(m["stopaj"]),
                Tr.ParaBicim(m["net_tutar"]), geciken ? Ui.Rozet(Tr.TarihBicim(m["aktarim_son_tarih"]), "kirmizi", false) : Tr.TarihBicim(m["aktarim_son_tarih"]) };
        }).ToList(), bos: "Aktarılacak makbuz verisi yok.");
        // Excel and XML stay available without write permission; they only read data.
        var aktarimDugmeleri = Ui.Yatay(8,
            Ui.Buton("Excel'e aktar", "ikincil", "excel", () => ExcelAktar(app, Secilenler())),
            Ui.Buton("XML dosyası", "ikincil", "indir", () => XmlAktar(app, Secilenler())),
            yazabilir ? Ui.Buton("Aktarıldı olarak işaretle", "ana", "gonder", () =>
            {
                List<Kayit> secili = Secilenler();
                // An empty selection returns quietly here, while the export methods show a
                // warning.
                if (secili.Count == 0 || !Ileti.Sor(secili.Count + " makbuz \"e-Müstahsil'e aktarıldı\" durumuna alınsın mı?", "e-Müstahsil", "İşaretle", "Vazgeç")) return;
                // Dene reports success; only then are other views notified and the page redrawn.
                if (KayitIslemleri.Dene(app, () =>
                {
                    // Each update sets only the status and today's transfer date, and all updates
                    // run inside one app.Db.Islem call.
                    app.Db.Islem(() => { foreach (var m in secili) app.Kaydet("makbuz", new Kayit { ["durum"] = "aktarildi", ["aktarim_tarihi"] = Tr.Bugun() }, m.Id); });
                    app.Bildir("basari", secili.Count + " makbuz aktarıldı olarak işaretlendi. GİB makbuz numaralarını aşağıdan girin.");
                }))
                {
                    // Tells other open views that makbuz records changed.
                    KayitIslemleri.Duyur("makbuz");
                    b.Yenile();
                }
            }) : null);
        kok.Children.Add(Ui.Kart(
            Ui.Dikey(10, Ui.GenisTablo(tablo, 1000), aktarimDugmeleri),
            "Aktarılacak makbuz verisi",
            aciklama: "Dosya GİB e-Müstahsil portalına ya da özel entegratöre yüklenir; program doğrudan gönderim yapmaz."));

        // GİB numarası bekleyenler.
        var geri = aktarilan.Select(m =>
        {
            long mid = m.Id;
            // Pre-filled with any GİB number already stored, so a save can overwrite it.
            var no = Ui.Metin(null, m.MetinVeyaNull("emustahsil_no"), "GİB makbuz no", false);
            no.Width = 200;
            return new object[] { Ui.Baglanti(m.Metin("makbuz_no"), () => Gezgin.Ac("makbuz", mid)),
                Tr.TarihBicim(m["tarih"]), app.GorunumAdi("cari", m.Tam("cari_id")), Tr.ParaBicim(m["net_tutar"]), Tr.TarihBicim(m["aktarim_tarihi"]),
                yazabilir ? Ui.Yatay(6, no, Ui.Buton("Kaydet", "basari", "tik", () =>
                {
                    // One Kaydet stores the typed number and moves the receipt to "gib_onayli",
                    // which drops it from this list on the next draw.
                    if (KayitIslemleri.Dene(app, () => app.Kaydet("makbuz", new Kayit { ["emustahsil_no"] = no.Deger, ["durum"] = "gib_onayli" }, mid)))
                    {
                        // Uses the receipt captured for this row, so the message names the right
                        // receipt.
                        app.Bildir("basari", m.Metin("makbuz_no") + " GİB onaylı: " + no.Deger + ".");
                        KayitIslemleri.Duyur("makbuz", mid);
                        b.Yenile();
                    }
                })) : null };
        }).ToList();
        kok.Children.Add(Ui.Kart(Ui.GenisTablo(Ui.Tablo(new[] { new TabloSutunu("Makbuz"), new TabloSutunu("Tarih"), new TabloSutunu("Üretici", false, "2*", 170), new TabloSutunu("Net", true), new TabloSutunu("Aktarım"), new TabloSutunu("GİB makbuz no") }, geri, bos: "GİB numarası bekleyen makbuz yok."), 950),
            "GİB makbuz numarasının geri işlenmesi"));

        // Stopaj icmali.
        var icmal = Icmal(app, bas, bit);
        // The footer row is the sum of the grouped rows; the Excel export beside it sends raw
        // decimals and no total row.
        var icmalTablo = Ui.Tablo(new[] { new TabloSutunu("Stopaj oranı"), new TabloSutunu("Makbuz", true), new TabloSutunu("Brüt bedel", true, "*"), new TabloSutunu("Stopaj", true, "*"), new TabloSutunu("SGK", true, "*"), new TabloSutunu("Borsa", true, "*"), new TabloSutunu("Net", true, "*") }, icmal.Select(r => new object[] { "%" + Tr.SayiBicim(r.Oran, 2), r.Adet.ToString(Sg.Inv), Tr.ParaBicim(r.Brut), Tr.ParaBicim(r.Stopaj), Tr.ParaBicim(r.Sgk), Tr.ParaBicim(r.Borsa), Tr.ParaBicim(r.Net) }).ToList(), new object[] { "Toplam", icmal.Sum(r => r.Adet).ToString(Sg.Inv), Tr.ParaBicim(icmal.Sum(r => r.Brut)), Tr.ParaBicim(icmal.Sum(r => r.Stopaj)), Tr.ParaBicim(icmal.Sum(r => r.Sgk)), Tr.ParaBicim(icmal.Sum(r => r.Borsa)), Tr.ParaBicim(icmal.Sum(r => r.Net)) }, bos: "Dönemde makbuz yok.");
        // Excel rows hold unformatted numbers (Oran as a plain decimal, no "%"), unlike the screen
        // cells.
        kok.Children.Add(Ui.Kart(icmalTablo, "Stopaj icmali " + Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit),
            Ui.Yatay(6, Ui.Buton("PDF", "hayalet", "pdf", () => IcmalPdf(app, bas, bit)), Ui.Buton("Excel", "hayalet", "excel", () => DisaAktar.Tablo(app, "stopaj-icmali-" + bas + "-" + bit, "Stopaj icmali",
                new[] { "Stopaj oranı", "Makbuz", "Brüt", "Stopaj", "SGK", "Borsa", "Net" }, icmal.Select(r => (IReadOnlyList<object>)new object[] { r.Oran, r.Adet, r.Brut, r.Stopaj, r.Sgk, r.Borsa, r.Net })))),
            "Muhtasar beyanname hazırlığı için mali müşavire; iptal makbuzlar hariç."));

        // The root stack is returned for the caller to host.
        return kok;
    }

    /// Stopaj icmali (oran kırılımı) — ekrandaki ve çıkardaki satırlar tek yerden.
    public static List<IcmalSatiri> Icmal(Uygulama app, string bas, string bit) => app.Db.Satirlar(
            "SELECT `stopaj_orani` AS `o`, COUNT(*) AS `n`, SUM(`brut_tutar`) AS `brut`, SUM(`stopaj`) AS `st`, SUM(`sgk_kesinti`) AS `sgk`, SUM(`borsa_kesinti`) AS `bor`, SUM(`net_tutar`) AS `net` FROM `makbuz` WHERE `durum` <> 'iptal' AND `tarih` BETWEEN ? AND ? GROUP BY `stopaj_orani` ORDER BY `stopaj_orani`", bas, bit)
        .Select(r => new IcmalSatiri(r.Ondalik("o"), (int)r.Tam("n"), r.Ondalik("brut"), r.Ondalik("st"), r.Ondalik("sgk"), r.Ondalik("bor"), r.Ondalik("net"))).ToList();

    /// Öneri listesi satırları (aktarım sütunları), kalem başına bir satır.
    public static List<IReadOnlyList<object>> AktarimSatirlari(Uygulama app, IEnumerable<Kayit> makbuzlar)
    {
        // One row per line item, with receipt-level values repeated on each; a receipt with 3
        // items gives 3 rows that all carry its full stopaj, so summing that column counts it
        // three times.
        var sonuc = new List<IReadOnlyList<object>>();
        foreach (var mak in makbuzlar)
        {
            // A missing cari leaves TCKN and name cells null.
            var cari = app.Bul("cari", mak.Tam("cari_id"));
            // A receipt with no line items produces no row at all.
            foreach (var k in app.Kalemler("makbuz", mak.Id))
                sonuc.Add(new object?[] { mak.Metin("makbuz_no"), Tr.TarihBicim(mak["tarih"]), cari?.Metin("tckn_vkn"), cari?.Metin("unvan"),
                    Sg.KoyMetni(cari), app.GorunumAdi("urun", k.Tam("urun_id")) + (k.Metin("sinif_kodu").Length > 0 ? " " + k.Metin("sinif_kodu") : string.Empty),
                    k.Ondalik("kg"), "KG", k.Ondalik("birim_fiyat"), k.Ondalik("tutar"), mak.Ondalik("stopaj_orani"), mak.Ondalik("stopaj"),
                    mak.Ondalik("sgk_kesinti"), mak.Ondalik("borsa_kesinti"), mak.Ondalik("net_tutar"), mak.Bool("borsa_tescil") ? "Evet" : "Hayır", mak.Metin("borsa_tescil_no") });
        }
        // Row order follows the input receipts, then their items.
        return sonuc;
    }

    /// <summary>
    /// The file name carries today's date, so two exports on the same day share a name.
    /// </summary>
    private static void ExcelAktar(Uygulama app, List<Kayit> l)
    {
        if (l.Count == 0) { app.Bildir("uyari", "Aktarılacak makbuz seçin."); return; }
        DisaAktar.Tablo(app, "e-mustahsil-" + Tr.Bugun(), "e-Müstahsil", AktarimBasliklari, AktarimSatirlari(app, l));
    }

    /// <summary>
    /// Same empty-selection guard as Excel, then a save dialog that opens in the export folder.
    /// </summary>
    private static void XmlAktar(Uygulama app, List<Kayit> l)
    {
        if (l.Count == 0) { app.Bildir("uyari", "Aktarılacak makbuz seçin."); return; }
        string? yol = Ileti.DosyaKaydet("XML dosyası (*.xml)|*.xml", "e-mustahsil-" + Tr.Bugun() + ".xml", app.Yollar.AktarimKlasoru);
        // A null path means the dialog was cancelled; nothing is written.
        if (yol is null) return;
        // UTF-8 without a byte-order mark, matching the encoding in the XML declaration.
        File.WriteAllText(yol, XmlMetni(app, l), new UTF8Encoding(false));
        app.Bildir("basari", l.Count + " makbuz XML dosyasına yazıldı.");
        // Opens the folder with the new file selected for uploading.
        Ileti.KlasordeGoster(yol);
    }

    /// Öneri listesi XML metni.
    public static string XmlMetni(Uygulama app, IEnumerable<Kayit> makbuzlar)
    {
        // Rounds to 2 places and formats with the invariant culture, so the separator is always
        // "." (1234.5 becomes "1234.50").
        static string D(decimal x) => Sg.Yuvarla(x, 2).ToString("0.00", Sg.Inv);

        // The XML is built by string concatenation: text attributes go through XmlKacis and
        // numbers through D.
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        // Root attributes record the creation time and the buying company's tax number and name
        // from settings.
        sb.AppendLine("<MustahsilMakbuzlari olusturma=\"" + XmlKacis(Tr.Simdi()) + "\" alici_vkn=\"" + XmlKacis(app.Ayar("firma_vergi_no")) + "\" alici=\"" + XmlKacis(app.Ayar("firma_adi")) + "\">");
        foreach (var m in makbuzlar)
        {
            var cari = app.Bul("cari", m.Tam("cari_id"));
            // The date is written raw, not through TarihBicim as in the Excel rows.
            sb.AppendLine("  <Makbuz no=\"" + XmlKacis(m["makbuz_no"]) + "\" tarih=\"" + XmlKacis(m["tarih"]) + "\">");
            // Adds cks_no, which the Excel rows do not carry.
            sb.AppendLine("    <Uretici tckn=\"" + XmlKacis(cari?["tckn_vkn"]) + "\" ad=\"" + XmlKacis(cari?["unvan"]) + "\" adres=\"" + XmlKacis(Sg.KoyMetni(cari)) + "\" cks=\"" + XmlKacis(cari?["cks_no"]) + "\"/>");
            foreach (var k in app.Kalemler("makbuz", m.Id))
                sb.AppendLine("    <Kalem urun=\"" + XmlKacis(app.GorunumAdi("urun", k.Tam("urun_id"))) + "\" sinif=\"" + XmlKacis(k["sinif_kodu"]) + "\" miktar=\"" + D(k.Ondalik("kg")) + "\" birim=\"KG\" birim_fiyat=\"" + D(k.Ondalik("birim_fiyat")) + "\" tutar=\"" + D(k.Ondalik("tutar")) + "\"/>");
            // Includes diger_kesinti, which is absent from the Excel columns and the summary.
            sb.AppendLine("    <Kesintiler stopaj_orani=\"" + D(m.Ondalik("stopaj_orani")) + "\" stopaj=\"" + D(m.Ondalik("stopaj")) + "\" sgk=\"" + D(m.Ondalik("sgk_kesinti")) + "\" borsa=\"" + D(m.Ondalik("borsa_kesinti")) + "\" diger=\"" + D(m.Ondalik("diger_kesinti")) + "\"/>");
            // The registration flag is written as 1/0 here and as Evet/Hayır in Excel.
            sb.AppendLine("    <Toplam brut=\"" + D(m.Ondalik("brut_tutar")) + "\" net=\"" + D(m.Ondalik("net_tutar")) + "\" borsa_tescil=\"" + (m.Bool("borsa_tescil") ? "1" : "0") + "\" tescil_no=\"" + XmlKacis(m["borsa_tescil_no"]) + "\"/>");
            sb.AppendLine("  </Makbuz>");
        }
        sb.AppendLine("</MustahsilMakbuzlari>");
        return sb.ToString();
    }

    /// <summary>
    /// Queries the summary again, so the PDF shows data as of the click, not as of the page draw.
    /// </summary>
    private static void IcmalPdf(Uygulama app, string bas, string bit)
    {
        var icmal = Icmal(app, bas, bit);
        var b = BelgeServisi.Yazici(app, "Stopaj İcmali", Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit), null, DateTime.Today);
        b.TanimTablosu(new[] { ("Dönem", Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit)), ("Makbuz sayısı", icmal.Sum(r => r.Adet).ToString(Sg.Inv)) }, 2);
        // The totals row is built the same way as the screen footer.
        b.Tablo(new[] { "Stopaj oranı", "Makbuz", "Brüt bedel", "Stopaj", "SGK", "Borsa", "Net" }, icmal.Select(r => (IReadOnlyList<string>)new[] { "%" + Tr.SayiBicim(r.Oran, 2), r.Adet.ToString(Sg.Inv), Tr.ParaBicim(r.Brut), Tr.ParaBicim(r.Stopaj), Tr.ParaBicim(r.Sgk), Tr.ParaBicim(r.Borsa), Tr.ParaBicim(r.Net) }),
            new[] { 1, 2, 3, 4, 5, 6 },
            new[] { "Toplam", icmal.Sum(r => r.Adet).ToString(Sg.Inv), Tr.ParaBicim(icmal.Sum(r => r.Brut)), Tr.ParaBicim(icmal.Sum(r => r.Stopaj)), Tr.ParaBicim(icmal.Sum(r => r.Sgk)), Tr.ParaBicim(icmal.Sum(r => r.Borsa)), Tr.ParaBicim(icmal.Sum(r => r.Net)) });
        b.Bolum("Makbuz dökümü");
        // Same filter as Icmal (not cancelled, date within bas..bit inclusive), so these rows add
        // up to the summary totals.
        var detay = app.Listele("makbuz", new() { ["durum !="] = "iptal", ["tarih >="] = bas, ["tarih <="] = bit }, "tarih ASC, id ASC");
        // Looks up cari twice per row, once for the name and once for the TCKN.
        b.Tablo(new[] { "Makbuz", "Tarih", "Üretici", "TCKN", "Brüt", "Stopaj", "SGK", "Borsa", "Net", "GİB no" },
            detay.Select(m => (IReadOnlyList<string>)new[] { m.Metin("makbuz_no"), Tr.TarihBicim(m["tarih"]), app.GorunumAdi("cari", m.Tam("cari_id")), app.Bul("cari", m.Tam("cari_id"))?.Metin("tckn_vkn"), Tr.ParaBicim(m["brut_tutar"]), Tr.ParaBicim(m["stopaj"]), Tr.ParaBicim(m["sgk_kesinti"]), Tr.ParaBicim(m["borsa_kesinti"]), Tr.ParaBicim(m["net_tutar"]), m.Metin("emustahsil_no") }),
            new[] { 4, 5, 6, 7, 8 });
        // Adds a note telling the reader to confirm the rates with the accountant.
        b.Not("Oranlar program ayarlarındandır; beyan öncesinde mali müşavirinizle teyit edin.");
        // The file name carries the period bounds.
        DisaAktar.Pdf(app, b, "stopaj-icmali-" + bas + "-" + bit);
    }

    /// <summary>
    /// Converts to text, then replaces &lt;, &gt;, &amp;, quotes and apostrophes with entities; a
    /// null result becomes an empty attribute.
    /// </summary>
    internal static string XmlKacis(object? x) => SecurityElement.Escape(Cevir.Metin(x)) ?? string.Empty;

    /// <param name="Oran">Stopaj oranı %</param>
    /// <param name="Adet">Makbuz adedi</param>
    /// <param name="Brut">Brüt bedel</param>
    /// <param name="Stopaj">Stopaj tutarı</param>
    /// <param name="Sgk">SGK</param>
    /// <param name="Borsa">Borsa</param>
    /// <param name="Net">Net</param>
    public sealed record IcmalSatiri(decimal Oran, int Adet, decimal Brut, decimal Stopaj, decimal Sgk, decimal Borsa, decimal Net);
}
