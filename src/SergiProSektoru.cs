/*
 * Registers the dried-fruit buying sector with the host program. The class supplies brand and
 * landing texts. Davranislar attaches per-table hooks by table name: virtual fields, before and
 * after save and delete steps, list filters, detail panels and row colours, with most business
 * rules delegated to Sg and SgArayuz. The same method registers dashboard cards, reports, print
 * conditions and writers, custom pages, startup catalog loading, demo data and tests.
 * EkranSenaryolari probes the current database and yields a screen scenario only when a matching
 * record exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SergiPro;

/// <summary>
/// SergiPro: kuru meyve (kayısı/antepfıstığı/üzüm) alım tüccarı programı.
/// Kantardan ihracata alım maliyet zinciri tek veritabanında:
/// kantar+ekspertiz → alım fişi → e-Müstahsil (stopaj/SGK/borsa kesintisi) →
/// fiyatlama masası (FIFO) → parti (emanet/analiz limiti blokesi) → iç/dış satış +
/// kar/zarar.
/// </summary>
public sealed class SergiProSektoru : ArayuzSektoru
{
    /// <summary>
    /// Built once per instance through an initializer. Each GirisMaddeleri entry joins an icon key
    /// and its text with a "|" separator.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "SergiPro", AsciiAd = "SergiPro", UrunKodu = "SP",
        Sektor = "Kuru Kayısı, Antep Fıstığı ve Kuru Üzüm Alım Tüccarları ve İşleme Tesisleri",
        Slogan = "Kantar, ekspertiz, emanet fiyatlama ve parti maliyeti tek yerde",
        Renk = "#b45309", Ikon = "gunes", Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "terazi|Kantar ve ekspertiz: kalibre, randıman, tane sayısı ve nem düzeltmesi",
            "etiket|Kritere bağlı otomatik fiyat ve fişte adım adım fiyat dökümü",
            "saat|Emanet ve FIFO kısmi fiyatlama, avans ve girdi borcu mahsubu",
            "fis|Müstahsil makbuzu: stopaj, SGK, borsa kesintisi ve e-Müstahsil dosyası",
            "harita|Parti maliyeti, açık pozisyon, analiz limiti ve ihracat izlenebilirliği",
        },
    };

    public override string GirisBasligi => "Kantardan ihracata kadar alım, emanet ve parti maliyeti tek ekranda.";
    public override string SektorSatiri => "Kuru meyve alım ve işleme programı";
    public override string FirmaEtiketi => "Firma";
    public override string FirmaOrnegi => "Örn. Akçadağ Kuru Meyve Tarım Ürünleri Ltd. Şti.";
    public override string DemoFirmaAdi => "Akçadağ Kuru Meyve Tarım Ürünleri San. ve Tic. Ltd. Şti.";

    /// <summary>
    /// Every registration is keyed by a table, report, document or page name string. Hook delegates
    /// receive the record, the previous stored version (eski), the application and, for saves, the
    /// line items. The product checks treat a null eski as a new record.
    /// </summary>
    public override void Davranislar(Davranis d)
    {
        // ======================== SANAL ALANLAR =========================
        d.Sanal("cari", "bakiye", (k, app) => Sg.ParaGorur(app) ? Sg.Bakiye(app, k.Id) : null);
        // The balance is computed only when Sg.ParaGorur(app) is true; otherwise the field yields
        // null instead of a figure. The emanet quantity is computed unconditionally.
        d.Sanal("cari", "emanet_kg", (k, app) => Sg.EmanetKg(app, k.Id));

        // =============================== CARİ ===========================
        d.KaydetOnce("cari", (k, eski, app, kalemler) => Sg.CariKartOnce(k, eski, app));
        // Adds a summary panel to the account detail view. Inactive accounts are greyed.
        d.DetayEk("cari", (k, app) => SgArayuz.CariOzeti(k, app));
        d.ListeKosul("cari", Sg.CariListeKosul);
        d.SatirRengi("cari", (k, app) => Cevir.Bos(k["aktif"]) ? "gri" : null);

        // ================================ ÜRÜN ==========================
        d.Sanal("urun", "stok_kg", (k, app) =>
            app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan_kg`), 0) FROM `parti` WHERE `urun_id` = ? AND `kalan_kg` > 0.001", k.Id));
        d.KaydetOnce("urun", (k, eski, app, kalemler) =>
        {
            // Both checks require eski, so they apply only to edits. A new product can be saved as
            // randimana_bagli with no reference, and only a later edit enforces one.
            if (k.Metin("fiyat_yontemi") == "randimana_bagli" && Cevir.Bos(k["randiman_referans_urun_id"]) && eski != null)
                throw new Hata("Randımana bağlı fiyat için referans (iç) ürünü seçin.");
            // Compares against eski.Id because only a stored record has an id. A product that
            // points to itself as its yield reference is rejected.
            if (!Cevir.Bos(k["randiman_referans_urun_id"]) && eski != null && k.Tam("randiman_referans_urun_id") == eski.Id)
                throw new Hata("Ürün kendi randıman referansı olamaz.");
            return k;
        });
        d.SatirRengi("urun", (k, app) => Cevir.Bos(k["aktif"]) ? "gri" : null);

        // ============================ KALİTE KRİTERİ ====================
        d.KaydetOnce("kalite_kriter", (k, eski, app, kalemler) =>
        {
            // Analysis-limit criteria need a limit value and default their target market to
            // "genel". The code forces etki_turu to "yok" so they never change a price. Other
            // criteria get a positive step: a step of 0 or -2 is saved as 1.
            if (k.Metin("kullanim") == "analiz_limiti")
            {
                if (Cevir.NullVeyaBos(k["limit_degeri"]))
                    throw new DogrulamaHatasi("limit_degeri", "Analiz limiti için limit değerini girin.");
                if (Cevir.NullVeyaBos(k["hedef_pazar"])) k["hedef_pazar"] = "genel";
                k["etki_turu"] = "yok"; // kriter sonucu fiyata etki etmez
            }
            else if (k.Ondalik("adim") <= 0) k["adim"] = 1m;
            return k;
        });
        // The inactive check comes first, so an inactive analysis limit shows grey rather than
        // blue.
        d.SatirRengi("kalite_kriter", (k, app) =>
            Cevir.Bos(k["aktif"]) ? "gri" : (k.Metin("kullanim") == "analiz_limiti" ? "mavi" : null));

        // ============================= FİYAT LİSTESİ ====================
        d.KaydetOnce("fiyat_listesi", (l, eski, app, kalemler) => Sg.ListeOnce(l, eski, app, kalemler));
        // Sg.ListeSonra runs after each saved price list and gets only the saved list, not its
        // lines.
        d.KaydetSonra("fiyat_listesi", (l, eski, app, kalemler) => Sg.ListeSonra(app, l));
        // Precedence is draft yellow, then archive grey, then green for a list whose date string
        // equals Tr.Bugun() exactly.
        d.SatirRengi("fiyat_listesi", (k, app) =>
            k.Metin("durum") == "taslak" ? "sari" : (k.Metin("durum") == "arsiv" ? "gri" :
            (k.Metin("tarih") == Tr.Bugun() ? "yesil" : null)));

        // ============================== ALIM FİŞİ =======================
        d.KaydetOnce("alim_fisi", (f, eski, app, kalemler) => Sg.AlimOnce(f, eski, app, kalemler));
        // Sg.AlimSonra receives both the new and previous receipt, so it can act on what changed.
        d.KaydetSonra("alim_fisi", (f, eski, app, kalemler) => Sg.AlimSonra(app, f, eski));
        // Deletion goes through Sg.AlimSilOnce first, which can throw to stop it.
        d.SilOnce("alim_fisi", (f, app) => Sg.AlimSilOnce(f, app));
        d.DetayEk("alim_fisi", (f, app) => SgArayuz.AlimDetay(f, app));
        d.ListeKosul("alim_fisi", Sg.AlimListeKosul);
        // Status decides the colour first. Only receipts in another status, such as tamamlandi,
        // fall to the default arm, where remaining emanet kilos make them blue.
        d.SatirRengi("alim_fisi", (k, app) => k.Metin("durum") switch
        {
            "iptal" => "gri",
            "onay_bekliyor" => "kirmizi",
            "tartimda" => "sari",
            _ => k.Ondalik("emanet_kalan_kg") > 0 ? "mavi" : null,
        });
        // Action 0 is enabled only while the receipt is on the scale or awaiting approval.
        d.IslemKosulu("alim_fisi", 0, (k, app) => k.Metin("durum") is "tartimda" or "onay_bekliyor");
        // Action 1 is enabled only for completed receipts that still hold unpriced emanet kilos.
        d.IslemKosulu("alim_fisi", 1, (k, app) => k.Metin("durum") == "tamamlandi"
                                                  && k.Ondalik("emanet_kalan_kg") > 0);

        // ================================= DEPO =========================
        d.Sanal("depo", "stok_kg", (k, app) => Sg.DepoStok(app, k.Id));
        // Occupancy is stock divided by capacity times 100, rounded to one decimal: 45,300 kg in a
        // 60,000 kg depot gives 75.5. Zero or negative capacity yields 0 instead of dividing.
        // Sg.DepoStok is called again here, separately from stok_kg.
        d.Sanal("depo", "doluluk", (k, app) =>
            k.Ondalik("kapasite_kg") > 0 ? Sg.Yuvarla(Sg.DepoStok(app, k.Id) / k.Ondalik("kapasite_kg") * 100m, 1) : 0m);
        d.SilOnce("depo", (k, app) => Sg.DepoSilOnce(k, app));
        // Ordinal comparison orders dates correctly only when both strings share the same
        // fixed-width, year-first format as Tr.Bugun(). An overdue fumigation shows yellow even on
        // an inactive depot.
        d.SatirRengi("depo", (k, app) => !Cevir.NullVeyaBos(k["sonraki_fumigasyon"]) &&
            string.CompareOrdinal(k.Metin("sonraki_fumigasyon"), Tr.Bugun()) < 0 ? "sari"
            : (Cevir.Bos(k["aktif"]) ? "gri" : null));

        // ================================= PARTİ ========================
        d.KaydetOnce("parti", (p, eski, app, kalemler) => Sg.PartiOnce(p, eski, app));
        d.SilOnce("parti", (p, app) => Sg.PartiSilOnce(p, app));
        d.DetayEk("parti", (p, app) => SgArayuz.PartiDetay(p, app));
        // Precedence is blocked red, then exhausted grey (0.001 kg or less remaining), then
        // estimated-cost yellow, then passed-analysis green. A blocked lot with nothing left still
        // shows red.
        d.SatirRengi("parti", (k, app) => k.Bool("bloke") ? "kirmizi"
            : (k.Ondalik("kalan_kg") <= 0.001m ? "gri"
            : (k.Metin("maliyet_durumu") == "tahmini" ? "sari"
            : (k.Metin("analiz_durumu") == "uygun" ? "yesil" : null))));

        // ============================ STOK HAREKETİ =====================
        d.KaydetOnce("stok_hareket", (h, eski, app, kalemler) => Sg.StokHareketOnce(h, eski, app));
        // Stock movements update their effects after save with the previous version, and again
        // after delete.
        d.KaydetSonra("stok_hareket", (h, eski, app, kalemler) => Sg.StokHareketSonra(app, h, eski));
        d.SilSonra("stok_hareket", (h, app) => Sg.StokHareketSilSonra(app, h));
        // && binds tighter than ||, so fire and numune are always yellow, while sayim_farki is
        // yellow only for a negative kg. A +12 count difference stays uncoloured.
        d.SatirRengi("stok_hareket", (k, app) => k.Metin("tur") is "fire" or "numune"
            || k.Metin("tur") == "sayim_farki" && k.Ondalik("kg") < 0 ? "sari" : null);

        // =========================== EMANET FİYATLAMA ===================
        d.KaydetOnce("emanet_fiyatlama", (f, eski, app, kalemler) => Sg.FiyatlamaOnce(f, eski, app));
        // Pricing entries get validation before save, follow-up with the old version after save,
        // and a guard before delete.
        d.KaydetSonra("emanet_fiyatlama", (f, eski, app, kalemler) => Sg.FiyatlamaSonra(app, f, eski));
        d.SilOnce("emanet_fiyatlama", (f, app) => Sg.FiyatlamaSilOnce(f, app));
        d.SatirRengi("emanet_fiyatlama", (k, app) => k.Metin("durum") == "taslak" ? "sari"
            : (k.Metin("durum") == "iptal" ? "gri" : null));

        // ================================ MAKBUZ ========================
        d.KaydetOnce("makbuz", (m, eski, app, kalemler) => Sg.MakbuzOnce(m, eski, app, kalemler));
        // Sg.MakbuzSonra gets only the saved receipt.
        d.KaydetSonra("makbuz", (m, eski, app, kalemler) => Sg.MakbuzSonra(app, m));
        d.SilOnce("makbuz", (m, app) => Sg.MakbuzSilOnce(m, app));
        // A receipt ready for transfer turns red once aktarim_son_tarih sorts before today,
        // otherwise yellow. Cancelled receipts are grey first.
        d.SatirRengi("makbuz", (k, app) => k.Metin("durum") == "iptal" ? "gri"
            : (k.Metin("durum") == "veri_hazir" &&
               string.CompareOrdinal(k.Metin("aktarim_son_tarih"), Tr.Bugun()) < 0 ? "kirmizi"
            : (k.Metin("durum") == "veri_hazir" ? "sari" : null)));

        // ============================== CARİ HAREKET ====================
        d.KaydetOnce("cari_hareket", (h, eski, app, kalemler) => Sg.CariHareketOnce(h, eski, app));
        // Recalculates advance closing for the movement's account, and also for the old account
        // when the movement was moved, so neither keeps stale state. Nothing is recalculated while
        // Sg.Ic() returns true.
        d.KaydetSonra("cari_hareket", (h, eski, app, kalemler) =>
        {
            if (Sg.Ic()) return;
            Sg.AvansKapat(app, h.Tam("cari_id"));
            if (eski != null && eski.Tam("cari_id") != h.Tam("cari_id"))
                Sg.AvansKapat(app, eski.Tam("cari_id"));
        });
        d.SilOnce("cari_hareket", (h, app) => Sg.CariHareketSilOnce(h, app));
        // Deletion recloses advances for the account, but only after the row is gone, so the
        // removed amount is excluded.
        d.SilSonra("cari_hareket", (h, app) => Sg.AvansKapat(app, h.Tam("cari_id")));
        // An open advance or input debt with a due date before today is red. Closed rows are grey,
        // and remaining rows with a debit above zero are yellow.
        d.SatirRengi("cari_hareket", (k, app) =>
            k.Metin("tur") is "avans" or "girdi_borcu" && !k.Bool("kapandi")
            && !Cevir.NullVeyaBos(k["vade_tarihi"]) && string.CompareOrdinal(k.Metin("vade_tarihi"), Tr.Bugun()) < 0 ? "kirmizi"
            : (k.Bool("kapandi") ? "gri" : (k.Ondalik("borc") > 0 ? "sari" : null)));

        // ============================== İŞLEME EMRİ =====================
        d.KaydetOnce("isleme_emri", (e, eski, app, kalemler) => Sg.IslemeOnce(e, eski, app, kalemler));
        // Processing orders get validation with line items, follow-up with the old version, a
        // delete guard and a detail panel.
        d.KaydetSonra("isleme_emri", (e, eski, app, kalemler) => Sg.IslemeSonra(app, e, eski));
        d.SilOnce("isleme_emri", (e, app) => Sg.IslemeSilOnce(e, app));
        d.DetayEk("isleme_emri", (e, app) => SgArayuz.IslemeDetay(e, app));
        // A waste-deviation flag outranks status, so a draft with deviation shows red.
        d.SatirRengi("isleme_emri", (k, app) => k.Bool("fire_sapma") ? "kirmizi"
            : (k.Metin("durum") == "taslak" ? "sari" : (k.Metin("durum") == "iptal" ? "gri" : null)));

        // =============================== ANALİZ =========================
        d.KaydetOnce("analiz", (a, eski, app, kalemler) => Sg.AnalizOnce(a, eski, app));
        // Refreshes the analysis state of the lot the result belongs to, and of the former lot
        // when the result was reassigned. A lot's status therefore reflects only its current
        // results.
        d.KaydetSonra("analiz", (a, eski, app, kalemler) =>
        {
            Sg.PartiAnalizYenile(app, a.Tam("parti_id"));
            if (eski != null && eski.Tam("parti_id") != a.Tam("parti_id"))
                Sg.PartiAnalizYenile(app, eski.Tam("parti_id"));
        });
        // After deletion the lot is refreshed again so a removed result no longer counts.
        d.SilSonra("analiz", (a, app) => Sg.PartiAnalizYenile(app, a.Tam("parti_id")));
        // A failed result is red. A pending result whose expected date has passed is yellow.
        d.SatirRengi("analiz", (k, app) => k.Metin("sonuc") == "uygun_degil" ? "kirmizi"
            : (k.Metin("sonuc") == "bekleniyor" && !Cevir.NullVeyaBos(k["beklenen_sonuc_tarihi"])
               && string.CompareOrdinal(k.Metin("beklenen_sonuc_tarihi"), Tr.Bugun()) < 0 ? "sari" : null));

        // ============================ SATIŞ SÖZLEŞMESİ ==================
        d.KaydetOnce("satis_sozlesme", (s, eski, app, kalemler) => Sg.SozlesmeOnce(s, eski, app));
        d.SilOnce("satis_sozlesme", (s, app) => Sg.SozlesmeSilOnce(s, app));
        // Open or partly delivered contracts whose delivery end date has passed are red.
        d.SatirRengi("satis_sozlesme", (k, app) => k.Metin("durum") == "iptal" ? "gri"
            : (k.Metin("durum") is "acik" or "kismi" && !Cevir.NullVeyaBos(k["teslim_bitis"])
               && string.CompareOrdinal(k.Metin("teslim_bitis"), Tr.Bugun()) < 0 ? "kirmizi" : null));

        // ================================ SEVKİYAT ======================
        d.KaydetOnce("sevkiyat", (s, eski, app, kalemler) => Sg.SevkOnce(s, eski, app, kalemler));
        // Shipments get line-aware validation, follow-up with the old version, a delete guard and
        // a detail panel.
        d.KaydetSonra("sevkiyat", (s, eski, app, kalemler) => Sg.SevkSonra(app, s, eski));
        d.SilOnce("sevkiyat", (s, app) => Sg.SevkSilOnce(s, app));
        d.DetayEk("sevkiyat", (s, app) => SgArayuz.SevkDetay(s, app));
        // A planned shipment shows yellow even when its gross profit is negative, because status
        // is checked first.
        d.SatirRengi("sevkiyat", (k, app) => k.Metin("durum") == "iptal" ? "gri"
            : (k.Metin("durum") == "planlandi" ? "sari" : (k.Ondalik("brut_kar") < 0 ? "kirmizi" : null)));

        // ========================== TESİS BANT/BAKIM TAKİBİ =============
        d.KaydetOnce("tesis_takip", (k, eski, app, kalemler) =>
        {
            // Sonraki tarih boşsa ya da yalnız son tarih değiştiyse otomatik hesaplanır; manuel girdi korunur.
            if (Cevir.NullVeyaBos(k["sonraki_tarih"]) && !Cevir.NullVeyaBos(k["son_tarih"]))
                k["sonraki_tarih"] = Tr.TarihEkle(k.Metin("son_tarih"), (int)Math.Max(1m, k.Tam("periyot_ay")), "month");
            else if (eski != null && Sg.Farkli(k["son_tarih"], eski["son_tarih"], 0.0001m)
                     && !Cevir.NullVeyaBos(k["son_tarih"]) && !Sg.Farkli(k["sonraki_tarih"], eski["sonraki_tarih"], 0.0001m))
            {
                // Reached only when son_tarih changed and sonraki_tarih was left equal to its
                // stored value. Periods below one are clamped to one month, so periyot_ay 0 gives
                // one month after son_tarih, while 6 gives six.
                k["sonraki_tarih"] = Tr.TarihEkle(k.Metin("son_tarih"), (int)Math.Max(1m, k.Tam("periyot_ay")), "month");
            }
            return k;
        });
        // Red once the next due date sorts before today.
        d.SatirRengi("tesis_takip", (k, app) => !Cevir.NullVeyaBos(k["sonraki_tarih"])
            && string.CompareOrdinal(k.Metin("sonraki_tarih"), Tr.Bugun()) < 0 ? "kirmizi" : null);

        // ================================ PANO ==========================
        d.PanoOzel(4, SgPano.FiyatKarti);
        d.PanoOzel(5, SgPano.PozisyonKarti);
        d.PanoOzel(6, SgPano.BugunkuAlim);
        d.PanoOzel(7, SgPano.EmanetMaliyet);
        d.PanoOzel(8, SgPano.Odenecekler);
        d.PanoOzel(9, SgPano.DepoDoluluk);
        d.PanoOzel(10, SgPano.AnalizBekleyen);
        d.PanoOzel(11, SgPano.Randiman7);
        d.PanoOzel(12, SgPano.Sevkiyatlar);
        d.PanoOzel(13, SgPano.KaliteTrendi);

        // ============================== RAPORLAR ========================
        d.Rapor("emanet-yaslandirma", SgRaporlar.EmanetYaslandirma);
        d.Rapor("acik-pozisyon", SgRaporlar.AcikPozisyon);
        d.Rapor("stok-degerleme", SgRaporlar.StokDegerleme);
        d.Rapor("borsa-tescil", SgRaporlar.BorsaTescil);
        d.Rapor("avans-yaslandirma", SgRaporlar.AvansYaslandirma);
        d.Rapor("uretici-ekstresi", SgRaporlar.UreticiEkstresi);
        d.Rapor("izlenebilirlik", SgRaporlar.Izlenebilirlik);
        d.Rapor("komisyon-prim", SgRaporlar.KomisyonPrim);
        // Each print condition decides, per record, whether that document is offered. Documents
        // registered below without a condition have no gate here.
        d.BelgeKosulu("alim-fisi", (k, app) => k.Metin("durum") != "iptal");
        d.BelgeKosulu("alim-fisi-80", (k, app) => k.Metin("durum") is "tamamlandi" or "onay_bekliyor");
        d.BelgeKosulu("ekspertiz-tutanagi", (k, app) => k.Metin("durum") is "tamamlandi" or "onay_bekliyor");
        // The emanet receipt needs a completed purchase with some emanet kilos.
        d.BelgeKosulu("emanet-alindi", (k, app) => k.Metin("durum") == "tamamlandi" && k.Ondalik("emanet_kg") > 0);
        d.BelgeKosulu("fiyatlama-dekontu", (k, app) => k.Metin("durum") == "onaylandi");
        d.BelgeKosulu("makbuz-onizleme", (k, app) => k.Metin("durum") != "iptal");
        // A netting voucher needs a non-cancelled record with a positive mahsup_tutar.
        d.BelgeKosulu("mahsup-dekontu", (k, app) => k.Metin("durum") != "iptal" && k.Ondalik("mahsup_tutar") > 0);
        d.BelgeKosulu("odeme-makbuzu", (k, app) => k.Metin("tur") is "odeme" or "tahsilat");
        d.BelgeKosulu("avans-teslim", (k, app) => k.Metin("tur") is "avans" or "girdi_borcu");
        d.BelgeKosulu("proforma", (k, app) => k.Metin("durum") != "iptal");
        d.BelgeKosulu("ceki-listesi", (k, app) => k.Metin("durum") != "iptal");
        d.BelgeKosulu("irsaliye", (k, app) => k.Metin("durum") != "iptal");
        // Writers are matched to conditions by the same document key string.
        d.BelgeYaz("alim-fisi", AlimBelgeleri.AlimFisi);
        d.BelgeYaz("alim-fisi-80", AlimBelgeleri.AlimFisi80);
        d.BelgeYaz("ekspertiz-tutanagi", AlimBelgeleri.EkspertizTutanagi);
        d.BelgeYaz("emanet-alindi", AlimBelgeleri.EmanetAlindi);
        d.BelgeYaz("fiyatlama-dekontu", AlimBelgeleri.FiyatlamaDekontu);
        d.BelgeYaz("makbuz-onizleme", AlimBelgeleri.MakbuzOnizleme);
        d.BelgeYaz("mahsup-dekontu", AlimBelgeleri.MahsupDekontu);
        d.BelgeYaz("odeme-makbuzu", DigerBelgeler.OdemeMakbuzu);
        d.BelgeYaz("avans-teslim", DigerBelgeler.AvansTeslim);
        d.BelgeYaz("ekstre", DigerBelgeler.Ekstre);
        d.BelgeYaz("parti-etiketi", DigerBelgeler.PartiEtiketi);
        d.BelgeYaz("izlenebilirlik-raporu", DigerBelgeler.Izlenebilirlik);
        d.BelgeYaz("isleme-raporu", DigerBelgeler.IslemeRaporu);
        d.BelgeYaz("satis-sozlesmesi", DigerBelgeler.SatisSozlesmesi);
        d.BelgeYaz("proforma", DigerBelgeler.Proforma);
        d.BelgeYaz("ceki-listesi", DigerBelgeler.CekiListesi);
        d.BelgeYaz("irsaliye", DigerBelgeler.Irsaliye);

        // ========================= ÖZEL SAYFALAR ========================
        d.Sayfa("kantar", KantarSayfasi.Ciz);
        d.Sayfa("fiyatlama-masasi", FiyatlamaMasasiSayfasi.Ciz);
        d.Sayfa("odeme-masasi", OdemeMasasiSayfasi.Ciz);
        d.Sayfa("emustahsil", EMustahsilSayfasi.Ciz);
        d.Sayfa("pozisyon", PozisyonSayfasi.Ciz);
        d.Sayfa("isleme", IslemeSayfasi.Ciz);
        d.Sayfa("ihracat", IhracatSayfasi.Ciz);
        // Gives a display label to the pozisyon_kapanis action.
        d.IslemAdi("pozisyon_kapanis", "Pozisyon kapanışı alındı");

        // ========================= BAŞLANGIÇ VE DEMO ====================
        d.Baslangic(Sg.KatalogYukle);
        d.Demo(SgDemo.Yukle);
        SgTestler.Kaydet(d);
    }

    // ========================== EKRAN SENARYOLARI =======================
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Kantar: bekleyen tartımlardan ilki (tek sorgu).
        var tartimda = app.Listele("alim_fisi", new Kosul { ["durum"] = "tartimda" }, "tarih_saat ASC", 1).FirstOrDefault();
        // Being an iterator, each query runs only when the caller advances to it. Each scenario
        // pairs a name with a target, prefixed "s:" for a page, "r:" for a report or "v:" for a
        // table list, plus its parameters.
        if (tartimda != null)
            yield return new("sayfa-kantar-ekspertiz", "s:kantar", new { fis = tartimda.Id, ekspertiz = "1" });
        // Kantar: koli kayısı alımına kalibre kaydı önizleme.
        var kolili = app.Listele("urun", new Kosul { ["kod"] = "KK-S" }, null, 1).FirstOrDefault();
        // A result of 0 is treated as no completed receipt found, which suppresses the preview.
        var cariKaydi = app.Db.DegerTam("SELECT f.`cari_id` FROM `alim_fisi` f WHERE f.`durum` = 'tamamlandi' ORDER BY f.`id` LIMIT 1");
        // The six calibre counts in the preview sum to 1,000.
        if (kolili != null && cariKaydi != 0)
            yield return new("sayfa-kantar-kayisi-onizleme", "s:kantar",
                new
                {
                    cari = cariKaydi, urun = kolili.Id, alim_turu = "karma", plaka = "44 AFK 512",
                    brut_kg = "14780", dara_kg = "8350", ambalaj = "cuval", ambalaj_adet = "120",
                    nem = "27.5", tane_sayisi = "2150", kusur = "6", yabanci_madde = "1.5", kuf = "0.8",
                    kalibre_1 = "120", kalibre_2 = "260", kalibre_3 = "330", kalibre_4 = "190",
                    kalibre_5 = "70", kalibre_6 = "30", fiyat_hesapla = "1", kalibre_kaydi = "1", onizleme = "1",
                });
        // Fiyatlama masası: en çok emaneti olan mal sahibi.
        var ureticiId = app.Db.DegerTam(
            "SELECT f.`cari_id` FROM `alim_kalem` k JOIN `alim_fisi` f ON f.`id` = k.`alim_fisi_id` " +
            "WHERE f.`durum` = 'tamamlandi' AND k.`emanet` = 1 AND k.`emanet_kalan_kg` > 0 " +
            "GROUP BY f.`cari_id` ORDER BY SUM(k.`emanet_kalan_kg`) DESC LIMIT 1");
        // Picks the producer with the largest total of unpriced emanet kilos on completed receipts
        // and opens the desk with 2,000 kg.
        if (ureticiId != 0)
            yield return new("sayfa-fiyatlama-masasi-uretici", "s:fiyatlama-masasi", new { cari = ureticiId, kg = "2000" });
        // İşleme emri.
        var emir = app.Listele("isleme_emri", new Kosul { ["durum"] = "taslak" }, "id DESC", 1).FirstOrDefault()
                  ?? app.Listele("isleme_emri", new Kosul { ["durum"] = "tamamlandi" }, "id DESC", 1).FirstOrDefault();
        // Prefers the newest draft order and falls back to the newest completed one.
        if (emir != null)
            yield return new("sayfa-isleme-emir", "s:isleme", new { emir = emir.Id });
        // İhracat ayırma/birleştirme (izleme).
        var ihracatParti = app.Listele("parti", new Kosul { ["tur"] = "ihracat" }, "id DESC", 1).FirstOrDefault();
        // The same export lot is reused for the traceability report scenario further down.
        if (ihracatParti != null)
            yield return new("sayfa-ihracat-izleme", "s:ihracat", new { sekme = "izle", parti = ihracatParti.Id });
        // İhracat birleştirme: kalibreli ürün.
        var kalibreli = app.Listele("urun", new Kosul { ["kod"] = "KK-M" }, null, 1).FirstOrDefault();
        // Uses the product with code KK-M for the EU-market merge tab.
        if (kalibreli != null)
            yield return new("sayfa-ihracat-kalibreli", "s:ihracat", new { sekme = "birlestir", pazar = "ab", urun = kalibreli.Id });
        // Rapor: en hareketli cari ekstresi + ihracat parti izlenebilirlik.
        var cari = app.Db.DegerTam("SELECT `cari_id` FROM `cari_hareket` GROUP BY `cari_id` ORDER BY COUNT(*) DESC LIMIT 1");
        // The account with the most movements gives the longest statement.
        if (cari != 0)
            yield return new("rapor-uretici-ekstresi-cari", "r:uretici-ekstresi", new { cari });
        if (ihracatParti != null)
            yield return new("rapor-izlenebilirlik-parti", "r:izlenebilirlik", new { parti = ihracatParti.Id });
        // Liste onay bekliyor alımı + bloke parti (renk kuralı).
        var bekleyen = app.Listele("alim_fisi", new Kosul { ["durum"] = "onay_bekliyor" }, "id DESC", 1).FirstOrDefault();
        // Opens the table list on a receipt awaiting approval to show its red row.
        if (bekleyen != null)
            yield return new("liste-alim-fisi-onay-bekliyor", "v:alim_fisi", bekleyen.Id);
        var bloke = app.Listele("parti", new Kosul { ["bloke"] = 1 }, "id DESC", 1).FirstOrDefault();
        // Opens the lot list on the newest blocked lot to show the blocked colour.
        if (bloke != null)
            yield return new("liste-parti-bloke", "v:parti", bloke.Id);
    }
}
