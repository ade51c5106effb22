/*
 * Builds the processing-order page, where a user picks an order, sees its totals and lines, and
 * adds lines or completes it. Ciz reads the selected order from the page context and then either
 * lists recent orders or shows one order in detail. Totals, per-line source batches and unit costs
 * come from one Sg.IslemeHesapla result. The two add forms rebuild the full line list with
 * KalemKopya, append one line and save it on the order. Every change clears the page parameters,
 * sets "emir" and calls b.Yenile, so the page is redrawn from scratch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace SergiPro;

/// <summary>İşleme emri kartı: seçim + özet + tablolar + girdi/çıktı ekleme + taslak eylemleri.</summary>
public static class IslemeSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The "emir" parameter wins when it is numeric; otherwise the context's own id is used
        // only when the context entity is isleme_emri. Zero means nothing is selected.
        long secili = Cevir.SayisalMi(b.Al("emir")) ? Cevir.Tam(b.Al("emir")) : (b.Varlik == "isleme_emri" ? b.Id ?? 0 : 0);
        Kayit? emir = secili != 0 ? app.Bul("isleme_emri", secili) : null;
        bool yaz = app.Kimlik.Izin("isleme_emri", "yaz");

        // The picker and the fallback table both use drafts (up to 20, newest first) followed by
        // completed orders (up to 8), in this same concatenated order.
        var acik = app.Listele("isleme_emri", new Kosul { ["durum"] = "taslak" }, "tarih DESC, id DESC", limit: 20);
        var son = app.Listele("isleme_emri", new Kosul { ["durum"] = "tamamlandi" }, "tarih DESC, id DESC", limit: 8);
        var secim = Ui.Secim("İşleme emri",
            acik.Concat(son).Select(e => new SecimOgesi(e.Id.ToString(Sg.Inv),
                e.Metin("emir_no") + " · " + app.Goster("isleme_emri", "islem_turu", e["islem_turu"]) + " · " + app.Goster("isleme_emri", "durum", e["durum"]))),
            emir != null ? emir.Id.ToString(Sg.Inv) : null, "Emir seçin");
        secim.Width = 420;
        secim.Degisti += (_, _) =>
        {
            // Clearing before setting drops any other parameter, so the redraw depends only on the
            // chosen order; an emptied picker leaves no "emir" and shows the list view.
            b.Parametreler.Clear();
            if (!string.IsNullOrEmpty(secim.SeciliDeger)) b.Parametreler["emir"] = secim.SeciliDeger;
            b.Yenile();
        };

        var ust = Ui.Yatay(10, secim,
            yaz ? Ui.Buton("Yeni işleme emri", "ana", "ekle", () =>
            {
                // A null id means no record was created, so the page is left as it is.
                var id = Gezgin.YeniKayit("isleme_emri");
                if (id != null) { b.Parametreler.Clear(); b.Parametreler["emir"] = id.Value.ToString(Sg.Inv); b.Yenile(); }
            }) : null);

        var dikey = Ui.Dikey(16, Ui.Kart(ust));

        // With no order selected, the page shows a clickable summary table and returns early.
        if (emir == null)
        {
            dikey.Children.Add(Ui.Kart(
                Ui.Tablo(new TabloSutunu[]
                    {
                        new TabloSutunu("Emir"), new TabloSutunu("Tarih"), "İşlem",
                        new TabloSutunu("Girdi kg", true), new TabloSutunu("Randıman", true), new TabloSutunu("Durum"),
                    },
                acik.Concat(son).Select(e => (IEnumerable<object?>)new object?[]
                {
                    e.Metin("emir_no"), Tr.TarihBicim(e["tarih"]), app.Goster("isleme_emri", "islem_turu", e["islem_turu"]),
                    Tr.SayiBicim(e["toplam_girdi_kg"], 0), e.Ondalik("randiman") > 0 ? "%" + Tr.SayiBicim(e.Ondalik("randiman"), 2) : "—",
                    Ui.SecimRozeti(app, "isleme_emri", "durum", e["durum"]),
                }).ToList(),
                null,
                i => { b.Parametreler.Clear(); b.Parametreler["emir"] = acik.Concat(son).ElementAt(i).Id.ToString(Sg.Inv); b.Yenile(); },
                "İşleme emri yok."), "Açık ve son işleme emirleri"));
            return dikey;
        }

        var kalemler = app.Kalemler("isleme_emri", emir.Id);
        // h carries the totals, messages and per-line lists. Partiler and BirimMaliyet are read by
        // the same index as kalemler, so they must line up one-to-one with it.
        Sg.IslemeHesabi h = Sg.IslemeHesapla(app, emir, kalemler);
        bool maliyetYetkili = Sg.MaliyetGorur(app);

        dikey.Children.Add(Ui.DengeliIzgara(new UIElement[]
        {
            Ui.Istatistik("Girdi", Sg.Kg(h.GirdiKg), "kutu", "mavi", $"{h.GirdiSayisi} parti"),
            Ui.Istatistik("Randıman", "%" + Tr.SayiBicim(h.Randiman, 2), "fabrika", "yesil",
                $"Çıktı {Sg.Kg(h.CiktiKg)} · yan ürün {Sg.Kg(h.YanKg)}"),
            Ui.Istatistik("Fire", "%" + Tr.SayiBicim(h.FireYuzde, 2), "uyari", h.FireSapma ? "kirmizi" : "yesil",
                $"{Sg.Kg(h.FireKg)} · beklenen %{Tr.SayiBicim(h.BeklenenFire, 2)}"),
            Ui.Istatistik("Dağıtılacak maliyet", maliyetYetkili ? Tr.ParaBicim(h.ToplamMaliyet, "₺") : "—", "hesap", h.Tahmini ? "turuncu" : "mor",
                maliyetYetkili ? $"Girdi {Tr.ParaBicim(h.GirdiMaliyet, "₺")} + gider {Tr.ParaBicim(h.Gider, "₺")} − yan ürün {Tr.ParaBicim(h.YanDeger, "₺")}" : null),
        }));

        // Distinct keeps a repeated error message from being shown more than once; warnings are
        // shown as they come.
        foreach (var hata in h.Hatalar.Distinct()) dikey.Children.Add(Ui.Uyari(hata, "hata"));
        foreach (var u in h.Uyarilar) dikey.Children.Add(Ui.Uyari(u, "uyari"));
        if (h.Tahmini) dikey.Children.Add(Ui.Uyari("Girdilerden biri fiyatlanmamış emanet içeriyor: çıktıların maliyeti tahmini olur.", "bilgi"));

        var satirlar = new List<object?[]>();
        for (int i = 0; i < kalemler.Count; i++)
        {
            var k = kalemler[i];
            // A line with a source batch shows that batch and its remaining kg. Otherwise it shows
            // the batch created from the line, if olusan_parti_id is set, or a dash.
            var parti = h.Partiler[i];
            var yeni = Cevir.Bos(k["olusan_parti_id"]) ? null : app.Bul("parti", k.Tam("olusan_parti_id"));
            satirlar.Add(new object?[]
            {
                Ui.SecimRozeti(app, "isleme_kalem", "yon", k["yon"]),
                parti != null ? Ui.IkiSatir(parti.Metin("parti_no"), "kalan " + Sg.Kg(parti.Ondalik("kalan_kg"))) : (yeni != null ? (object)Ui.IkiSatir("→ " + yeni.Metin("parti_no"), "oluşan parti") : "—"),
                parti != null
                    ? app.GorunumAdi("urun", parti.Tam("urun_id")) + (parti.Metin("sinif_kodu").Length > 0 ? " · " + parti.Metin("sinif_kodu") : "")
                    : app.GorunumAdi("urun", k.Tam("urun_id")) + (k.Metin("sinif_kodu").Length > 0 ? " · " + k.Metin("sinif_kodu") : ""),
                Tr.SayiBicim(k["kg"], 0),
                k.Metin("yon") == "girdi" || Cevir.NullVeyaBos(k["satis_degeri"]) ? "—" : Tr.ParaBicim(k["satis_degeri"], "₺"),
                maliyetYetkili ? Tr.ParaBicim(h.BirimMaliyet[i], "₺") : "—",
            });
        }

        // The id is copied to a local so the button handlers below use it when they run later.
        long eid = emir.Id;
        bool taslak = emir.Metin("durum") == "taslak";
        var eylemler = Ui.Yatay(8);
        // Editing, completing and the add forms appear only on draft orders for users with write
        // permission; the report button is always added.
        if (taslak && yaz)
        {
            eylemler.Children.Add(Ui.Buton("Emri düzenle", "ikincil", "duzenle", () => { if (Gezgin.Duzenle("isleme_emri", eid)) b.Yenile(); }));
            // Completing needs admin rights or the accounting role; other writers see a grey badge
            // instead.
            bool yet = Sg.Yetkili(app) || app.Kimlik.RolIzinli("muhasebe");
            if (yet) eylemler.Children.Add(Ui.Buton("Tamamla (stok düş, partileri aç)", "basari", "tik", () =>
            {
                if (!Ileti.Sor($"Girdi partilerinden {Sg.Kg(h.GirdiKg)} düşülecek ve çıktı partileri açılacak. Devam edilsin mi?", "İşleme emrini tamamla", "Tamamla", "Vazgeç")) return;
                // Completion only sets durum to tamamlandi. The confirmation text says stock is
                // deducted and output batches opened, and the success path announces a batch
                // change with id 0 before the order itself.
                if (KayitIslemleri.Dene(app, () => app.Kaydet("isleme_emri", new Kayit { ["durum"] = "tamamlandi" }, eid)))
                {
                    app.Bildir("basari", emir.Metin("emir_no") + " tamamlandı; çıktı partileri açıldı.");
                    KayitIslemleri.Duyur("parti", 0); KayitIslemleri.Duyur("isleme_emri", eid);
                    b.Yenile();
                }
            }));
            else eylemler.Children.Add(Ui.Rozet("Tamamlama yönetici / muhasebe onayıyla", "gri", true));
        }
        eylemler.Children.Add(Ui.Buton("Randıman raporu", "hayalet", "yazdir", () => Gezgin.Yazdir("isleme_emri", eid, "isleme-raporu")));

        dikey.Children.Add(Ui.Kart(Ui.Dikey(12,
            Ui.GenisTablo(Ui.Tablo(new TabloSutunu[]
                {
                    new TabloSutunu("Satır"), new TabloSutunu("Parti"), new TabloSutunu("Ürün", false, "2*", 180),
                    new TabloSutunu("Kg", true), new TabloSutunu("Satış değeri", true), new TabloSutunu("Birim maliyet", true),
                },
                satirlar, null, null, "Satır yok."), 900),
            eylemler),
            emir.Metin("emir_no") + " — " + app.Goster("isleme_emri", "islem_turu", emir["islem_turu"]) + " · " + app.Goster("isleme_emri", "durum", emir["durum"])));

        if (taslak && yaz)
            dikey.Children.Add(KantarSayfasi.IkiSutun(Ui.Kart(GirdiEkle(app, b, emir, kalemler), "Girdi partisi ekle"),
                Ui.Kart(CiktiEkle(app, b, emir, kalemler), "Çıktı / yan ürün ekle")));

        return dikey;
    }

    /// <summary>
    /// Copies every existing line, id included, with only the fields the save needs. The add
    /// handlers send this copy plus the new line as the order's full line list.
    /// </summary>
    static List<Kayit> KalemKopya(List<Kayit> kalemler) =>
        kalemler.Select(k => new Kayit
        {
            ["id"] = k.Id, ["yon"] = k["yon"], ["parti_id"] = k["parti_id"], ["urun_id"] = k["urun_id"],
            ["sinif_kodu"] = k["sinif_kodu"], ["kg"] = k["kg"], ["satis_degeri"] = k["satis_degeri"],
        }).ToList();

    static UIElement GirdiEkle(Uygulama app, SayfaBaglami b, Kayit emir, List<Kayit> kalemler)
    {
        // Batches already used as inputs on this order are left out of the picker, so one batch
        // can't be added twice as an input.
        var kullanilan = kalemler.Where(k => k.Metin("yon") == "girdi").Select(k => k.Tam("parti_id")).ToHashSet();
        // Only batches with remaining stock that are not blocked and not by-product type are
        // listed, oldest entry first, capped at 200 before the filter runs.
        var partiler = app.Listele("parti", new Kosul { ["kalan_kg >"] = 0, ["bloke"] = 0, ["tur !="] = "yan_urun" }, "giris_tarihi ASC", limit: 200)
            .Where(p => !kullanilan.Contains(p.Id)).ToList();
        var sec = Ui.Secim("Parti",
            partiler.Select(p => new SecimOgesi(p.Id.ToString(Sg.Inv), p.Metin("parti_no") + " · " + app.GorunumAdi("urun", p.Tam("urun_id")) +
                (p.Metin("sinif_kodu").Length > 0 ? " " + p.Metin("sinif_kodu") : "") + " · " + Sg.Kg(p.Ondalik("kalan_kg")))),
            null, "Parti seçin");
        var kg = Ui.Sayi("Kg (boşsa tamamı)", null, 0, "kg");
        var ekle = Ui.Buton("Girdi ekle", "ana", "ekle", () =>
        {
            // The lookup is made in the list shown to the user, so an id not offered there counts
            // as no selection.
            var p = Cevir.SayisalMi(sec.SeciliDeger) ? partiler.FirstOrDefault(x => x.Id == Cevir.Tam(sec.SeciliDeger)) : null;
            if (p == null) { app.Bildir("uyari", "Girdi partisi seçin."); return; }
            var liste = KalemKopya(kalemler);
            // A blank kg field takes the batch's whole remainder; for example, a batch with 1250
            // kg left adds a 1250 kg input.
            liste.Add(new Kayit { ["yon"] = "girdi", ["parti_id"] = p.Id, ["kg"] = kg.Deger ?? p.Ondalik("kalan_kg") });
            // The header record is empty, so only the line list changes; on success the order
            // change is announced and the page redrawn.
            if (KayitIslemleri.Dene(app, () => app.Kaydet("isleme_emri", new Kayit(), emir.Id, liste)))
            { KayitIslemleri.Duyur("isleme_emri", emir.Id); b.Yenile(); }
        });
        return Ui.Dikey(10,
            Ui.Form((sec, AlanGenisligi.Tam), (kg, AlanGenisligi.Yarim)),
            Ui.Yatay(8, ekle),
            Ui.Ipucu("Bloke ve kalanı olmayan partiler listelenmez; girdi kg'ı parti kalanını aşamaz."));
    }

    static UIElement CiktiEkle(Uygulama app, SayfaBaglami b, Kayit emir, List<Kayit> kalemler)
    {
        // The line type starts as main output; the other choice is by-product.
        var yon = Ui.Secim("Satır", new[] { new SecimOgesi("cikti", "Ana çıktı"), new SecimOgesi("yan_urun", "Yan ürün") }, "cikti");
        // Only active products can be picked, sorted by name.
        var urunler = app.Listele("urun", new Kosul { ["aktif"] = 1 }, "ad ASC");
        var urun = Ui.Secim("Ürün", urunler.Select(u => new SecimOgesi(u.Id.ToString(Sg.Inv), u.Metin("ad") + " (" + app.Goster("urun", "tur", u["tur"]) + ")")),
            null, "Ürün seçin");
        var sinif = Ui.Metin("Sınıf / boy", null, "ör. 3 ya da 26/28");
        var kg = Ui.Sayi("Kg", null, 0, "kg");
        var deger = Ui.Para("Satış değeri (₺/kg)", null, false, null, null, "₺");
        var ekle = Ui.Buton("Satır ekle", "ana", "ekle", () =>
        {
            // A product and a positive kg are required; class and sales value may stay empty and
            // are saved as given.
            if (!Cevir.SayisalMi(urun.SeciliDeger) || kg.Deger == null || kg.Deger <= 0) { app.Bildir("uyari", "Ürün ve kg girin."); return; }
            var liste = KalemKopya(kalemler);
            liste.Add(new Kayit { ["yon"] = yon.SeciliDeger, ["urun_id"] = Cevir.Tam(urun.SeciliDeger), ["sinif_kodu"] = sinif.Deger, ["kg"] = kg.Deger, ["satis_degeri"] = deger.Deger });
            if (KayitIslemleri.Dene(app, () => app.Kaydet("isleme_emri", new Kayit(), emir.Id, liste)))
            { KayitIslemleri.Duyur("isleme_emri", emir.Id); b.Yenile(); }
        });
        return Ui.Dikey(10,
            Ui.Form((yon, AlanGenisligi.Yarim), (urun, AlanGenisligi.Yarim), (sinif, AlanGenisligi.Ucte), (kg, AlanGenisligi.Ucte), (deger, AlanGenisligi.Ucte)),
            Ui.Yatay(8, ekle),
            Ui.Ipucu("Değer bazlı dağıtımda maliyet, çıktılara kg × satış değeri oranında paylaştırılır; yan ürün birim maliyeti satış değeridir."));
    }
}
