/*
 * Builds the payment desk page for producer-type accounts (uretici, tuccar, koy_aracisi): summary
 * cards, a table of positive balances with a payment entry on each row, a bulk EFT Excel export, a
 * movement entry form, and a late-fee draft that can be approved. The balance list and the
 * late-fee draft are each computed once per draw and shared by the cards, the table and the
 * export. Every write runs inside KayitIslemleri.Dene. Only when that succeeds does the page
 * announce the changed tables and call b.Yenile, which redraws it with fresh queries.
 */
using CY.Arayuz;
using CY.Veri;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SergiPro;
/// <summary>Ödeme masası: üretici avans/ödeme defteri ve vade farkı taslağı.</summary>
public static class OdemeMasasiSayfasi
{
    /// <summary>
    /// Returns the root vertical panel. The controls captured in button closures are read when
    /// clicked, not when drawn.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // This one permission check gates the per-row payment buttons, the movement form and the
        // late-fee approve button.
        bool yazabilir = app.Kimlik.Izin("cari_hareket", "yaz");
        var kok = Ui.Dikey(gap: 16);
        // Balance is credits minus debits per account, for example alacak 1500 and borc 1000 give
        // b = 500. The HAVING > 0.005 filter drops zero and near-zero balances, and the rows are
        // sorted largest first.
        var bakiyeler = app.Db.Satirlar(
            "SELECT h.`cari_id`, SUM(h.`alacak`) - SUM(h.`borc`) AS `b` FROM `cari_hareket` h "
            + "JOIN `cari` c ON c.`id` = h.`cari_id` WHERE c.`tur` IN ('uretici', 'tuccar', 'koy_aracisi') "
            + "GROUP BY h.`cari_id` HAVING SUM(h.`alacak`) - SUM(h.`borc`) > 0.005 ORDER BY `b` DESC");
        // The total covers only the listed rows, so it is a sum of positive balances.
        decimal borcToplam = bakiyeler.Sum(r => r.Ondalik("b"));
        // The draft is computed for today and reused by the fourth card and the late-fee card
        // below.
        var vade = Sg.VadeFarkiTaslagi(app, Tr.Bugun());
        // The receipt card counts waiting, non-cancelled receipts, with an overdue sub-count that
        // adds odeme_vadesi < :bugun. The open advance card calls Sg.AcikAvans once for each
        // distinct account with unclosed avans or girdi_borcu rows.
        kok.Children.Add(Ui.DengeliIzgara(new UIElement[] {
            Ui.Istatistik("Ödenecek bakiye", Tr.ParaBicim(borcToplam), "cuzdan", "kirmizi", bakiyeler.Count + " cari"),
            Ui.Istatistik("Bekleyen makbuz", app.Say("makbuz", new Kosul { ["odeme_durumu"] = "bekliyor", ["durum !="] = "iptal" }).ToString(Sg.Inv), "fis", "turuncu",
                "Vadesi geçen " + app.Say("makbuz", new Kosul { ["odeme_durumu"] = "bekliyor", ["durum !="] = "iptal", ["odeme_vadesi <"] = ":bugun" })),
            Ui.Istatistik("Açık avans / girdi", Tr.ParaBicim(app.Db.KolonTam("SELECT DISTINCT `cari_id` FROM `cari_hareket` WHERE `tur` IN ('avans', 'girdi_borcu') AND `kapandi` = 0").Sum(c => Sg.AcikAvans(app, c))), "kart", "turuncu"),
            Ui.Istatistik("Vade farkı taslağı", Tr.ParaBicim(vade.Sum(v => v.Tutar)), "yuzde", "mor", vade.Count + " satır") }, 4, 16, 200));
        var satirlar = new List<object[]>();
        foreach (var r in bakiyeler)
        {
            // The account is looked up again by id, and rows whose account is not found are
            // skipped. The table can therefore be shorter than the card's account count.
            var cari = app.Bul("cari", r.Tam("cari_id"));
            if (cari is null) continue;
            long cid = cari.Id;
            // The amount is prefilled with the balance rounded to 2 decimals but stays editable.
            // Per the card note, any excess over the balance is treated as an advance.
            var tutarAlani = Ui.Para(null, Sg.Yuvarla(r.Ondalik("b"), 2));
            tutarAlani.Width = 130;
            // The default method is havale_eft when the account has an IBAN, otherwise nakit.
            var sekil = Ui.Secim(null, new[] {
                new SecimOgesi("havale_eft", "Havale / EFT"), new SecimOgesi("nakit", "Nakit"),
                new SecimOgesi("cek", "Çek") }, cari.Metin("iban").Length > 0 ? "havale_eft" : "nakit");
            sekil.Width = 130;
            // This picks the one waiting, non-cancelled receipt with the earliest due date. When
            // there is none, the cell shows a dash.
            var enEski = app.Listele("makbuz", new Kosul { ["cari_id"] = cid, ["odeme_durumu"] = "bekliyor", ["durum !="] = "iptal" }, "odeme_vadesi ASC", 1).FirstOrDefault();
            // The IBAN is formatted only if the user can see that field, otherwise it goes through
            // KvkkMetin. The due date is flagged with DangerBrush when it sorts before today by
            // ordinal string comparison. Each button closure captures its own row's amount field
            // and method selector.
            satirlar.Add(new object[] {
                Ui.IkiSatir(cari.Metin("unvan"), Sg.KoyMetni(cari)),
                cari.Metin("iban").Length > 0
                    ? (app.AlaniGorur("cari", "iban") ? Alan.IbanBicim(cari.Metin("iban")) : app.KvkkMetin("cari", "iban", cari.Metin("iban")))
                    : "—",
                Tr.ParaBicim(r["b"]),
                enEski is null ? "—" : Ui.IkiSatir(enEski.Metin("makbuz_no"), "vade " + Tr.TarihBicim(enEski["odeme_vadesi"]), false,
                    string.CompareOrdinal(enEski.Metin("odeme_vadesi"), Tr.Bugun()) < 0 ? "DangerBrush" : null),
                yazabilir
                ? Ui.Yatay(gap: 6, tutarAlani, sekil, Ui.Buton("Ödeme kaydet", "basari", "tik",
                    () => OdemeKaydet(app, b, cid, tutarAlani.Deger, sekil.SeciliDeger)))
                : null
            });
        }
        var tablo = Ui.Tablo(new[] {
            new TabloSutunu("Cari", Genislik: "2*", Enlek: 180),
            new TabloSutunu("IBAN", Genislik: "Auto"),
            new TabloSutunu("Bakiye", true, "Auto"),
            new TabloSutunu("En eski bekleyen makbuz", Genislik: "Auto"),
            new TabloSutunu("Ödeme", Genislik: "Auto") }, satirlar, bos: "Ödenecek üretici bakiyesi yok.");
        // The export resolves the accounts again, keeps only those with an IBAN, and always passes
        // the IBAN through KvkkMetin. Its amount comes from Sg.Bakiye at click time, not from the
        // row's edited amount field.
        var excelBtn = Ui.Buton("Toplu EFT listesi (Excel)", "hayalet", "excel",
            () => DisaAktar.Tablo(app, "eft-listesi-" + Tr.Bugun(), "EFT listesi",
                new[] { "Alıcı", "TCKN / VKN", "IBAN", "Tutar", "Açıklama" },
                bakiyeler.Select(r => app.Bul("cari", r.Tam("cari_id"))).Where(c => c is not null && c.Metin("iban").Length > 0)
                .Select(c => (IReadOnlyList<object?>)new object?[] {
                    c!.Metin("unvan"), c.Metin("tckn_vkn"), app.KvkkMetin("cari", "iban", c.Metin("iban")), Sg.Bakiye(app, c.Id),
                    "Ürün bedeli " + Tr.TarihBicim(Tr.Bugun()) })));
        kok.Children.Add(Ui.Kart(Ui.GenisTablo(tablo, 1000), "Ödenecek üretici bakiyeleri", excelBtn,
            "Ödeme tutarı bakiyeyi aşarsa fark avans sayılır ve avans limitine tabidir."));
        // The entry form is shown only to users with write permission.
        if (yazabilir)
            kok.Children.Add(Ui.Kart(HareketFormu(app, b), "Avans, girdi borcu ve tahsilat"));
        // The description depends on the vade_farki_uygula setting, which defaults to true.
        kok.Children.Add(Ui.Kart(VadeFarki(app, b, vade, yazabilir),
            "Vade farkı taslağı (" + Tr.TarihBicim(Tr.Bugun()) + ")",
            aciklama: Sg.AyarBool(app, "vade_farki_uygula", true)
                ? "Kalan borç × cari kartındaki aylık oran × gecikme günü / 30" : "Ayarlarda vade farkı kapalı."));
        return kok;
    }
    /// <summary>
    /// Saves one payment movement for the account. A null, zero or negative amount only shows a
    /// warning and saves nothing.
    /// </summary>
    static void OdemeKaydet(Uygulama app, SayfaBaglami b, long cariId, decimal? tutar, string? sekil)
    {
        if (tutar is null or <= 0) { app.Bildir("uyari", "Ödeme tutarını girin."); return; }
        if (KayitIslemleri.Dene(app, () =>
        {
            // A null method falls back to havale_eft. The saved record is read back so the message
            // can show its hareket_no.
            long id = app.Kaydet("cari_hareket", new Kayit
            {
                ["tarih"] = Tr.Bugun(),
                ["cari_id"] = cariId,
                ["tur"] = "odeme",
                ["tutar"] = tutar,
                ["odeme_sekli"] = sekil ?? "havale_eft",
                ["aciklama"] = "Ürün bedeli ödemesi"
            });
            app.Bildir("basari", app.GorunumAdi("cari", cariId) + ": " + Tr.ParaBicim(tutar) + " ödeme kaydedildi (" + app.Bul("cari_hareket", id)?.Metin("hareket_no") + ").");
        }))
        {
            // Both cari_hareket and makbuz changes are announced before the page redraws.
            KayitIslemleri.Duyur("cari_hareket");
            KayitIslemleri.Duyur("makbuz");
            b.Yenile();
        }
    }
    /// <summary>
    /// Builds the avans, girdi_borcu and tahsilat entry form. The save closure reads every
    /// control's value at click time.
    /// </summary>
    static UIElement HareketFormu(Uygulama app, SayfaBaglami b)
    {
        var varlik = app.Varlik("cari_hareket");
        var cari = Ui.AlanGirdisi(app, varlik.Alanlar["cari_id"]);
        var tur = Ui.Secim("Hareket", [
            new SecimOgesi("avans", "Nakit avans (borç)"),
            new SecimOgesi("girdi_borcu", "Girdi borcu: gübre, ilaç, çuval"),
            new SecimOgesi("tahsilat", "Müşteriden tahsilat") ], "avans");
        var tutar = Ui.Para("Tutar");
        // The due date defaults to 90 days from today.
        var vade = Ui.Tarih("Vade", Saat.Bugun.AddDays(90));
        var girdi = Ui.Metin("Teslim edilen girdi", ornek: "ör. 20 çuval gübre");
        var sekil = Ui.Secim("Ödeme şekli", [
            new SecimOgesi("nakit", "Nakit"), new SecimOgesi("havale_eft", "Havale / EFT"),
            new SecimOgesi("mal", "Mal (girdi teslimi)"), new SecimOgesi("cek", "Çek") ], "nakit");
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            if (KayitIslemleri.Dene(app, () =>
            {
                // With nothing selected, the type falls back to avans.
                string t = tur.SeciliDeger ?? "avans";
                // For girdi_borcu the method is forced to mal and the goods description is stored.
                // For tahsilat no due date is stored.
                long id = app.Kaydet("cari_hareket", new Kayit
                {
                    ["tarih"] = Tr.Bugun(),
                    ["cari_id"] = cari.Deger,
                    ["tur"] = t,
                    ["tutar"] = tutar.Deger,
                    ["odeme_sekli"] = t == "girdi_borcu" ? "mal" : sekil.SeciliDeger,
                    ["vade_tarihi"] = t == "tahsilat" ? null : vade.Deger,
                    ["girdi_aciklama"] = t == "girdi_borcu" ? girdi.Deger : null
                });
                // The record is re-read after saving. A non-empty onaylayan adds the
                // manager-approval note to the message.
                var kayit = app.Bul("cari_hareket", id);
                app.Bildir("basari", kayit?.Metin("hareket_no") + " kaydedildi"
                    + (Cevir.Bos(kayit?["onaylayan"]) ? "" : " (avans limiti aşımı yönetici onaylı)") + ".");
            }))
            {
                KayitIslemleri.Duyur("cari_hareket");
                b.Yenile();
            }
        });
        return Ui.Dikey(gap: 12,
            Ui.Form((cari.Girdi, AlanGenisligi.Yarim), (tur, AlanGenisligi.Yarim),
                (tutar, AlanGenisligi.Ceyrek), (vade, AlanGenisligi.Ceyrek), (sekil, AlanGenisligi.Ceyrek), (girdi, AlanGenisligi.Ceyrek)),
            Ui.Yatay(gap: 8, kaydet),
            Ui.Ipucu("Açık avans ve girdi borcu cari kartındaki limiti aşarsa kaydı yalnız yönetici girebilir. Teslim belgesi kayıttan sonra hareketin Yazdır menüsünden basılır."));
    }
    /// <summary>Açık avans/borç dökümü + vade farkı taslağı ve seçili satırları onaylama.</summary>
    static UIElement VadeFarki(Uygulama app, SayfaBaglami b, List<Sg.VadeFarkiSatiri> vade, bool yazabilir)
    {
        // Pairs each checkbox with its draft row, so approval can collect the ticked rows.
        var secili = new List<(CheckBox Secim, Sg.VadeFarkiSatiri Satir)>();
        // Every row starts ticked. The type title comes from Sg.Hareketler when the code is known,
        // otherwise the raw code is shown.
        var satirlar = vade.Select(v => new object[] {
            new CheckBox { IsChecked = true },
            app.GorunumAdi("cari", v.CariId), v.HareketNo,
            Sg.Hareketler.TryGetValue(v.Tur, out var tn) ? tn.Baslik : v.Tur,
            Tr.TarihBicim(v.Vade), Tr.ParaBicim(v.KalanBorc), "%" + Tr.SayiBicim(v.Oran, 2),
            Tr.TarihBicim(v.Baslangic) + " · " + v.GecikmeGun + " gün", Tr.ParaBicim(v.Tutar) }).ToList();
        // IndexOf matches each array by reference, and Select keeps order, so each index equals
        // the row's position in vade.
        foreach (var satir in satirlar) secili.Add(((CheckBox)satir[0], vade[satirlar.IndexOf(satir)]));
        var tablo = Ui.Tablo(new[] {
            new TabloSutunu("", false, "34"),
            new TabloSutunu("Üretici", Genislik: "2*", Enlek: 160), new TabloSutunu("Belge", Genislik: "Auto"), new TabloSutunu("Tür", Genislik: "2*", Enlek: 150),
            new TabloSutunu("Vade", Genislik: "Auto"), new TabloSutunu("Kalan borç", true, "Auto"),
            new TabloSutunu("Aylık", true, "Auto"), new TabloSutunu("Dönem", Genislik: "Auto"), new TabloSutunu("Vade farkı", true, "Auto") },
            satirlar, bos: "Vade farkı çıkacak, vadesi geçmiş açık avans yok.");
        var icerik = Ui.Dikey(gap: 10, Ui.GenisTablo(tablo, 1000));
        // The approve button appears only when there are draft rows and the user can write.
        if (vade.Count > 0 && yazabilir)
            icerik.Children.Add(Ui.Yatay(gap: 8, Ui.Buton("Seçilenleri onayla (cariye borç yaz)", "ana", "tik", () =>
            {
                // Ticked rows are read at click time. Nothing happens if none are ticked or the
                // user answers Vazgeç.
                var onay = secili.Where(x => x.Secim.IsChecked == true).Select(x => x.Satir).ToList();
                if (onay.Count == 0 || !Ileti.Sor(onay.Count + " satır için toplam " + Tr.ParaBicim(onay.Sum(x => x.Tutar))
                    + " vade farkı cariye borç yazılsın mı?", "Vade farkı", "Onayla", "Vazgeç")) return;
                // The message shows the value returned by Sg.VadeFarkiOnayla. Only on success is
                // cari_hareket announced and the page redrawn.
                if (KayitIslemleri.Dene(app, () =>
                    app.Bildir("basari", Sg.VadeFarkiOnayla(app, Tr.Bugun(), onay) + " vade farkı satırı yazıldı.")))
                { KayitIslemleri.Duyur("cari_hareket"); b.Yenile(); }
            })));
        return icerik;
    }
}
