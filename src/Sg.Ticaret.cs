/*
 * Holds the business rules for ledger accounts, overdue-interest charges and processing orders,
 * which run around record saves and deletes. The 'Once' methods check and adjust a record before
 * it is stored and throw Hata to stop the save, while IslemeSonra acts after a processing order is
 * stored. The account and purchase list filters limit a field buyer without admin rights to
 * accounts stamped with their own user id. Overdue charges take two steps: VadeFarkiTaslagi
 * computes draft lines and VadeFarkiOnayla books them, tagging each new movement so the next draft
 * starts from that date. IslemeHesapla is the shared calculation that IslemeOnce and IslemeSonra
 * both run on a line list, and its per-line cost list stays aligned with those lines by index.
 */
using CY.Belge;
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SergiPro;

public static partial class Sg
{
    /// <summary>
    /// Refuses the deletion when any field named in HareketBaglari holds a value, unless Ic(0) is
    /// true; a movement with all those fields empty is deleted without complaint.
    /// </summary>
    public static void CariHareketSilOnce(Kayit h, Uygulama app)
    {
        if (!Ic(0) && HareketBaglari.Any(b => !Cevir.Bos(h[b])))
            throw new Hata("Belgeden gelen cari hareket silinemez; kaynak belgeyi (alım fişi, makbuz, fiyatlama, sevkiyat) iptal edin.");
    }

    /// <summary>
    /// Checks and normalizes an account card before saving, changes the given record in place and
    /// returns it. eski is null for a new card, which skips the self-reference and other-region
    /// checks.
    /// </summary>
    public static Kayit CariKartOnce(Kayit c, Kayit eski, Uygulama app)
    {
        if (!Cevir.Bos(c["komisyoncu_id"]))
        {
            var k = app.Bul("cari", c.Tam("komisyoncu_id"));
            // The broker must exist and be of type koy_aracisi. This check runs before the field
            // is cleared below, so a non-producer card with a bad broker id is still rejected.
            if (k is null || k.Metin("tur") != "koy_aracisi") throw new Hata("Getiren köy aracısı 'Köy aracısı' türünde bir cari olmalı.");
            if (eski is not null && k.Id == eski.Id) throw new Hata("Cari kendisinin köy aracısı olamaz.");
        }
        // Only producers keep a broker link, and only brokers keep a commission method and value;
        // other types are reset to 'yok' and null, so stale values do not survive a type change.
        if (c.Metin("tur") != "uretici") c["komisyoncu_id"] = null;
        if (c.Metin("tur") != "koy_aracisi")
        {
            c["komisyon_yontemi"] = "yok";
            c["komisyon_degeri"] = null;
        }
        // For a field buyer without admin rights, an existing card stamped with another user
        // cannot be changed, and every card they save is stamped with their own id, which is the
        // column the list filters match on.
        if (app.Kimlik.Rol == "saha_alici" && !app.Kimlik.Yonetici)
        {
            // Güvenlik kuralı: saha alıcı yalnız kendi bölgesindeki cari üzerinde işlem yapar.
            if (eski is not null && !Cevir.Bos(eski["saha_alici"]) && eski.Tam("saha_alici") != app.Kimlik.KullaniciId)
                throw new Hata("Başka bölgenin carisini değiştiremezsiniz.");
            c["saha_alici"] = app.Kimlik.KullaniciId;
        }
        return c;
    }

    /// <summary>
    /// Returns null, meaning no restriction, except for a non-admin field buyer, whose list is
    /// limited by the ':kullanici' placeholder on saha_alici.
    /// </summary>
    public static Kosul? CariListeKosul(Uygulama app) =>
        app.Kimlik.Rol == "saha_alici" && !app.Kimlik.Yonetici
            ? new Kosul { ["saha_alici"] = ":kullanici" }
            : null;

    public static Kosul? AlimListeKosul(Uygulama app)
    {
        if (app.Kimlik.Rol != "saha_alici" || app.Kimlik.Yonetici) return null;
        var k = new Kosul();
        // The purchase filter goes through the owning account with a subquery on cari.saha_alici.
        // The user id is written into the SQL text as a number, and a null id becomes 0.
        k.Ham("`cari_id` IN (SELECT `id` FROM `cari` WHERE `saha_alici` = " + app.Kimlik.KullaniciId.GetValueOrDefault().ToString(Inv) + ")");
        return k;
    }

    /// <summary>Uygulanacak vade farkı taslağı: aylık oranı pozitif carilerin vadesi dolmuş avans/girdi borçları için;
    /// 'vade_farki_uygula' ayarı kapalıysa boş döner.</summary>
    public static List<VadeFarkiSatiri> VadeFarkiTaslagi(Uygulama app, string tarih)
    {
        var liste = new List<VadeFarkiSatiri>();
        // The setting defaults to on; when it is off the result is an empty list.
        if (!AyarBool(app, "vade_farki_uygula", true)) return liste;
        foreach (var cid in app.Db.KolonTam("SELECT DISTINCT `cari_id` FROM `cari_hareket` WHERE `tur` IN ('avans', 'girdi_borcu') AND `kapandi` = 0"))
        {
            var c = app.Bul("cari", cid);
            decimal oran = c?.Ondalik("avans_vade_farki_aylik") ?? 0;
            // A missing account, or one whose monthly rate is zero or negative, produces no lines.
            if (c is null || oran <= 0) continue;
            // Reads all advance and input-debt rows, closed ones included, ordered by due date (or
            // entry date when there is none). The running total therefore treats the earliest debt
            // as paid first.
            var acik = app.Db.Satirlar("SELECT * FROM `cari_hareket` WHERE `cari_id` = ? AND `tur` IN ('avans', 'girdi_borcu') " +
                "ORDER BY COALESCE(`vade_tarihi`, `tarih`) ASC, `id` ASC", cid);
            decimal toplam = acik.Sum(h => h.Ondalik("borc"));
            // The negated balance, clamped to 0..toplam, is treated as still owed, and kapatilan
            // is the part of toplam already settled. Example: rows of 100, 200 and 300 with 350
            // owed give toplam 600 and kapatilan 250.
            decimal kapatilan = toplam - Math.Min(toplam, Math.Max(0, -Bakiye(app, cid)));
            decimal onceki = 0;
            foreach (var h in acik)
            {
                // The row covers baslangicKumu..onceki of the running total, and only the part
                // above kapatilan is unpaid. In the example the 100 row comes out negative and is
                // skipped, the 200 row gives 300-250=50, and the 300 row gives all 300. Closed
                // rows still advance the total before they are skipped.
                decimal baslangicKumu = onceki;
                onceki += h.Ondalik("borc");
                if (h.Tam("kapandi") == 1) continue;
                string? vade = h.MetinVeyaNull("vade_tarihi");
                // A row with no due date, or one due on or after the draft date, is not overdue.
                // Dates are compared as ordinal strings, so they order correctly only in one
                // zero-padded, year-first format.
                if (string.IsNullOrEmpty(vade) || string.CompareOrdinal(vade, tarih) >= 0) continue;
                decimal borc = Yuvarla(Math.Min(h.Ondalik("borc"), onceki - Math.Max(baslangicKumu, kapatilan)), 2);
                if (borc <= 0.004m) continue;
                // Finds the latest earlier charge for this row through the tag VadeFarkiOnayla
                // writes into kaynak_belge (hareket number, a space, then a date prefix). Charging
                // resumes from that date when it is later than the due date, so a period is not
                // charged twice.
                string ikinci = app.Db.DegerMetin("SELECT MAX(`tarih`) FROM `cari_hareket` WHERE `cari_id` = ? AND `tur` = 'vade_farki' AND `kaynak_belge` LIKE ?",
                    cid, h.Metin("hareket_no") + " %");
                string baslangic = string.IsNullOrEmpty(ikinci) || string.CompareOrdinal(ikinci, vade!) < 0 ? vade! : ikinci;
                int gun = Gun(baslangic, tarih);
                if (gun <= 0) continue;
                // Simple interest on a 30-day month: 1000 owed at 3% monthly for 45 days gives
                // 1000*3/100*45/30 = 45.00. Amounts that round to zero are dropped.
                decimal tutar = Yuvarla(borc * oran / 100m * gun / 30m, 2);
                if (tutar <= 0.004m) continue;
                liste.Add(new VadeFarkiSatiri(h.Id, cid, h.Metin("hareket_no"), h.Metin("tur"), vade!, borc, oran, baslangic, gun, tutar));
            }
        }
        return liste;
    }

    /// <summary>Taslaktan her satır için ayrı cari_hareket (tür 'vade_farki', mahsup) açar; kaynak_belge üzerinden iz kurulur.</summary>
    public static int VadeFarkiOnayla(Uygulama app, string tarih, IEnumerable<VadeFarkiSatiri> satirlar)
    {
        int n = 0;
        // Every line is saved inside the callback passed to app.Db.Islem, and the number of booked
        // lines is returned after it finishes.
        app.Db.Islem(() =>
        {
            foreach (var s in satirlar)
            {
                // The movement is saved first because its new id is needed to write the trace tag
                // in a second update.
                long yeni = app.Kaydet("cari_hareket", new Kayit
                {
                    ["tarih"] = tarih, ["cari_id"] = s.CariId, ["tur"] = "vade_farki", ["tutar"] = s.Tutar, ["odeme_sekli"] = "mahsup",
                    ["aciklama"] = "Vade farkı: " + s.HareketNo + " · " + Tr.TarihBicim(s.Baslangic) + " – " + Tr.TarihBicim(tarih) +
                        " (" + s.GecikmeGun + " gün, aylık %" + Tr.SayiBicim(s.Oran, 2) + ")",
                });
                // The tag is the source hareket number, a space and the first seven characters of
                // Ilk10(tarih). VadeFarkiTaslagi matches the number plus a space, then reads this
                // row's tarih as the next start date.
                app.Db.Guncelle("cari_hareket", new Kayit { ["kaynak_belge"] = s.HareketNo + " " + Ilk10(tarih)[..7] }, yeni);
                n++;
            }
        });
        return n;
    }
    /// <summary>
    /// Computes totals, checks and per-line unit costs for a processing order without writing
    /// anything. Problems are collected in Hatalar and Uyarilar for the caller to act on, not
    /// thrown.
    /// </summary>
    public static IslemeHesabi IslemeHesapla(Uygulama app, Kayit emir, IReadOnlyList<Kayit> kalemler)
    {
        var h = new IslemeHesabi();
        bool birlestirme = emir.Metin("islem_turu") == "birlestirme";
        var cariId = new HashSet<long>();
        foreach (var k in kalemler)
        {
            // A line with no direction counts as an input, and any direction other than girdi or
            // cikti is handled as a by-product.
            string yon = k.MetinVeyaNull("yon") ?? "girdi";
            decimal kg = k.Ondalik("kg");
            Kayit? parti = null;
            if (yon == "girdi")
            {
                parti = Cevir.Bos(k["parti_id"]) ? null : app.Bul("parti", k.Tam("parti_id"));
                if (parti is null) { h.Hatalar.Add("Girdi satırında parti seçin."); }
                else
                {
                    h.GirdiSayisi++;
                    h.GirdiKg += kg;
                    h.GirdiMaliyet += kg * parti.Ondalik("birim_maliyet");
                    // Raw-equivalent weight uses the batch factor when it is positive, otherwise
                    // 1: 500 kg at factor 1.2 adds 600.
                    h.GirdiKatsayiKg += kg * (parti.Ondalik("ham_esdeger_katsayi") > 0 ? parti.Ondalik("ham_esdeger_katsayi") : 1m);
                    h.GirdiNemKg += kg * parti.Ondalik("nem");
                    if (parti.Metin("maliyet_durumu") == "tahmini") h.Tahmini = true;
                    if (parti.Bool("ic_piyasa")) h.IcPiyasa = true;
                    // Product, class and warehouse come from the first input batch only, and the
                    // merge check below compares later batches against them.
                    h.UrunId ??= parti.Tam("urun_id");
                    h.SinifKodu ??= parti.MetinVeyaNull("sinif_kodu");
                    h.DepoId ??= parti.Tam("depo_id");
                    // 0 stands for a batch with no account, so mixing such a batch with an owned
                    // one leaves two set members and no single owner.
                    if (!Cevir.Bos(parti["cari_id"])) cariId.Add(parti.Tam("cari_id")); else cariId.Add(0);
                    if (birlestirme)
                    {
                        // Birleştirme emrine yalnız aynı ürün + sınıftaki partiler alınır.
                        if (parti.Tam("urun_id") != h.UrunId || Metin(parti["sinif_kodu"]) != Metin(h.SinifKodu))
                            h.Hatalar.Add(parti.Metin("parti_no") + ": birleştirmeye yalnız aynı ürün ve sınıftaki partiler alınabilir.");
                        string? ihr = IhracatEngel(app, parti);
                        if (ihr is not null) h.Hatalar.Add(parti.Metin("parti_no") + " ihracata uygun değil (" + ihr + "); seyreltme amacıyla birleştirilemez.");
                    }
                }
            }
            else if (yon == "cikti")
            {
                h.CiktiSayisi++;
                h.CiktiKg += kg;
                if (Cevir.Bos(k["urun_id"])) h.Hatalar.Add("Çıktı satırında ürün seçin.");
            }
            else
            {
                h.YanKg += kg;
                h.YanDeger += kg * k.Ondalik("satis_degeri");
                if (Cevir.Bos(k["urun_id"])) h.Hatalar.Add("Yan ürün satırında ürün seçin.");
            }
            // Partiler gets one entry per line, null for non-input lines, so it stays
            // index-aligned with kalemler.
            h.Partiler.Add(parti);
        }
        h.CariId = cariId.Count == 1 && cariId.First() != 0 ? cariId.First() : null;
        if (birlestirme && h.YanKg > 0) h.Hatalar.Add("Birleştirme emrinde yan ürün satırı olmaz.");
        // Scrap is the input weight not covered by outputs and by-products. Example: 1000 kg in,
        // 850 out and 100 by-product give 50 kg scrap, yield 85.00 and scrap 5.00%. A deficit
        // beyond 0.05 kg is an error, and smaller ones are clamped to 0.
        h.FireKg = h.GirdiKg - h.CiktiKg - h.YanKg;
        if (h.FireKg < -0.05m)
            h.Hatalar.Add("Çıktı ve yan ürün toplamı (" + Kg(h.CiktiKg + h.YanKg, 0) + ") girdiden (" + Kg(h.GirdiKg, 0) + ") fazla; tartımları kontrol edin.");
        h.FireKg = Math.Max(0, h.FireKg);
        h.Randiman = h.GirdiKg > 0 ? Yuvarla(h.CiktiKg / h.GirdiKg * 100m, 2) : 0;
        h.FireYuzde = h.GirdiKg > 0 ? Yuvarla(h.FireKg / h.GirdiKg * 100m, 2) : 0;
        var u = h.UrunId is null ? null : app.Bul("urun", h.UrunId.Value);
        h.BeklenenFire = birlestirme ? 0 : (u?.Ondalik("beklenen_fire") ?? 0);
        decimal tol = AyarOndalik(app, "fire_tolerans", 1m);
        // Merges expect no scrap and are never flagged. Otherwise 5.00% scrap against an expected
        // 3 plus tolerance 1 is flagged, as a warning only.
        h.FireSapma = !birlestirme && h.GirdiKg > 0 && h.FireYuzde > h.BeklenenFire + tol;
        if (h.FireSapma) h.Uyarilar.Add("Fire %" + Tr.SayiBicim(h.FireYuzde, 2) + ", beklenen %" + Tr.SayiBicim(h.BeklenenFire, 2) + " + tolerans %" + Tr.SayiBicim(tol, 2) + " üzerinde.");
        // Maliyet dağıtımı: (girdi maliyeti + giderler - yan ürün bedeli) çıktılara satış değeri ya da kg payına göre;
        // kg'sız çıktıya maliyet yüklenmez.
        h.Gider = emir.Ondalik("iscilik") + emir.Ondalik("enerji") + emir.Ondalik("ambalaj_gider") + emir.Ondalik("diger_gider");
        h.GirdiMaliyet = Yuvarla(h.GirdiMaliyet, 2);
        h.YanDeger = Yuvarla(h.YanDeger, 2);
        // The cost to spread is floored at 0 when by-product value exceeds input cost plus
        // expenses.
        h.ToplamMaliyet = Math.Max(0, Yuvarla(h.GirdiMaliyet + h.Gider - h.YanDeger, 2));
        decimal ciktiDegeriTop = kalemler.Where(k => k.Metin("yon") == "cikti").Sum(k => k.Ondalik("kg") * k.Ondalik("satis_degeri"));
        // Value share applies unless the method is kg or no output carries a sales value; in those
        // cases every output gets the same per-kg cost.
        bool degerPayi = emir.Metin("dagitim_yontemi") != "kg" && ciktiDegeriTop > 0;
        // Adds one unit cost per line, in line order, so BirimMaliyet[i] belongs to kalemler[i].
        // Inputs keep their batch cost and by-products their sales value. Value example: outputs
        // of 600 kg at 10 and 200 kg at 5 (7000 total value) with 7000 cost get 10.00 and 5.00 per
        // kg.
        foreach (var k in kalemler)
        {
            string yon = k.MetinVeyaNull("yon") ?? "girdi";
            decimal kg = k.Ondalik("kg");
            decimal m;
            if (yon == "girdi") m = Cevir.Bos(k["parti_id"]) ? 0 : app.Db.DegerOndalik("SELECT COALESCE(`birim_maliyet`, 0) FROM `parti` WHERE `id` = ?", k.Tam("parti_id"));
            else if (yon == "cikti")
            {
                if (kg <= 0) m = 0; // kg'sız çıktı: maliyet yüklenmez
                else if (degerPayi) m = Yuvarla(h.ToplamMaliyet * (kg * k.Ondalik("satis_degeri") / ciktiDegeriTop) / kg, 2);
                else m = h.CiktiKg > 0 ? Yuvarla(h.ToplamMaliyet / h.CiktiKg, 2) : 0;
            }
            else m = k.Ondalik("satis_degeri");
            h.BirimMaliyet.Add(m);
        }
        return h;
    }

    // ---- İşleme emri ve birleştirme akışı ------------------------------------------------------------

    public static Kayit IslemeOnce(Kayit e, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // A missing status is treated as draft.
        string durum = e.MetinVeyaNull("durum") ?? "taslak";
        if (eski is not null)
        {
            if (eski.Metin("durum") == "iptal" && durum != "iptal")
                throw new Hata("İptal edilmiş işleme emri yeniden açılamaz; yeni emir açın.");
            if (eski.Metin("durum") == "tamamlandi")
            {
                if (durum == "taslak") throw new Hata("Tamamlanmış işleme emri taslağa döndürülemez; iptal edin.");
                // The order is locked if any IslemeKilitli field differs by more than 0.0001. It
                // is also locked if the lines differ in count, or, compared pairwise in stored
                // order, in direction, kg, batch or product, so reordering lines also counts as a
                // change.
                bool kilitli = IslemeKilitli.Any(a => Farkli(e[a], eski[a], 0.0001m));
                if (!kilitli && kalemler is not null)
                {
                    var eskiKalem = app.Kalemler("isleme_emri", eski.Id);
                    kilitli = eskiKalem.Count != kalemler.Count || eskiKalem.Zip(kalemler).Any(x =>
                        x.First.Metin("yon") != x.Second.Metin("yon") || Farkli(x.First["kg"], x.Second["kg"], 0.0001m) ||
                        x.First.Tam("parti_id") != x.Second.Tam("parti_id") || x.First.Tam("urun_id") != x.Second.Tam("urun_id"));
                }
                if (kilitli && durum != "iptal")
                    throw new Hata("Tamamlanmış işleme emrinin miktar, gider ve satırları değiştirilemez; iptal edip yeniden oluşturun.");
                // Cancelling a completed order goes ahead only after IslemeIptalDenetle finds its
                // created batches unused. Totals are not recomputed on this path.
                if (durum == "iptal") IslemeIptalDenetle(app, eski.Id);
                return e; // kilitsiz alanlar serbest
            }
        }
        // Cancelling an order that was never completed needs no checks.
        if (durum == "iptal") return e;
        // Without lines from the caller, the stored lines are used, or an empty list for a new
        // order.
        var kal = kalemler ?? (eski is null ? new List<Kayit>() : app.Kalemler("isleme_emri", eski.Id));
        var h = IslemeHesapla(app, e, kal);
        if (durum == "tamamlandi")
        {
            // Completion is refused unless Ic(0), Yetkili(app) or the muhasebe role allows it.
            if (!Ic(0) && !Yetkili(app) && !app.Kimlik.RolIzinli("muhasebe"))
                throw new Hata("İşleme emrini tamamlama (stok düşümü ve maliyet dağıtımı) yönetici ya da muhasebe onayıyla yapılır; taslak olarak kaydedin.");
            if (h.Hatalar.Count > 0) throw new Hata(string.Join(" ", h.Hatalar.Distinct()));
            if (h.GirdiSayisi == 0 || h.CiktiSayisi == 0) throw new Hata("Tamamlamak için en az bir girdi partisi ve bir ana çıktı satırı girin.");
            if (e.Metin("islem_turu") == "birlestirme" && h.CiktiSayisi != 1) throw new Hata("Birleştirme emrinde tek çıktı (ihracat partisi) satırı olur.");
            // Kalan kg denetimi: aynı partiden gelen satırlar toplanır.
            var kullanim = new Dictionary<long, decimal>();
            // Lines drawing on one batch are summed first, so two 300 kg lines against 500 kg
            // remaining fail although each fits alone. A 0.005 kg margin absorbs rounding.
            foreach (var k in kal.Where(k => k.Metin("yon") == "girdi" && !Cevir.Bos(k["parti_id"]))) kullanim[k.Tam("parti_id")] = kullanim.GetValueOrDefault(k.Tam("parti_id")) + k.Ondalik("kg");
            foreach (var (pid, kg) in kullanim)
            {
                var p = app.Bul("parti", pid);
                if (kg > p.Ondalik("kalan_kg") + 0.005m) throw new Hata(p.Metin("parti_no") + " partisinde kalan " + Kg(p.Ondalik("kalan_kg"), 0) + "; " + Kg(kg, 0) + " işlenemez.");
                // A blocked batch stops only merge orders.
                if (p.Bool("bloke") && e.Metin("islem_turu") == "birlestirme") throw new Hata(p.Metin("parti_no") + " bloke: " + p.Metin("bloke_nedeni") + ".");
            }
            e["onaylayan"] = app.Kimlik.Kullanici?.Id;
        }
        else if (h.Hatalar.Count > 0)
        {
            // Taslak: yalnız satır eksikleri kaydı engeller; dengesizlik taslakta kabul edilir.
            if (h.Hatalar.Any(x => x.Contains("seçin", StringComparison.Ordinal))) throw new Hata(string.Join(" ", h.Hatalar.Distinct()));
        }
        // On the draft and completion paths the calculated summary is copied onto the record
        // before it is stored.
        e["urun_id"] = h.UrunId;
        e["toplam_girdi_kg"] = h.GirdiKg;
        e["toplam_cikti_kg"] = h.CiktiKg;
        e["yan_urun_kg"] = h.YanKg;
        e["fire_kg"] = h.FireKg;
        e["randiman"] = h.Randiman;
        e["fire_yuzde"] = h.FireYuzde;
        e["beklenen_fire"] = h.BeklenenFire;
        e["fire_sapma"] = h.FireSapma ? 1L : 0L;
        e["girdi_maliyet"] = h.GirdiMaliyet;
        e["toplam_maliyet"] = h.ToplamMaliyet;
        e["tahmini_maliyet"] = h.Tahmini ? 1L : 0L;
        return e;
    }

    /// <summary>İptal: emirden oluşan partiler sevkiyatta, başka bir işleme emrinde ya da analizde kullanıldıysa engeller.</summary>
    static void IslemeIptalDenetle(Uygulama app, long emirId)
    {
        // Each batch created by this order is checked against shipment lines, lines of any
        // non-cancelled processing order, and analysis records; the first match throws.
        foreach (var part in app.Db.Satirlar("SELECT * FROM `parti` WHERE `isleme_emri_id` = ?", emirId))
        {
            string no = part.Metin("parti_no");
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `sevk_kalem` WHERE `parti_id` = ?", part.Id) > 0) throw new Hata(no + " partisi sevkiyatta kullanılmış; işleme emri iptal edilemez.");
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `isleme_kalem` k JOIN `isleme_emri` e ON e.`id` = k.`isleme_emri_id` WHERE k.`parti_id` = ? AND e.`durum` <> 'iptal'", part.Id) > 0) throw new Hata(no + " partisi başka bir işleme emrinde kullanılmış; işleme emri iptal edilemez.");
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `analiz` WHERE `parti_id` = ?", part.Id) > 0) throw new Hata(no + " partisinin analiz kaydı var; işleme emri iptal edilemez.");
        }
    }

    public static void IslemeSonra(Uygulama app, Kayit e, Kayit? eski)
    {
        long id = e.Id;
        var kalemler = app.Kalemler("isleme_emri", id);
        // Recomputes from the stored lines, so the costs reflect batch values at the moment of
        // saving.
        var h = IslemeHesapla(app, e, kalemler); // kayıt sonrası: maliyet dağıtımı partilerin o anki durumuna göre
        // yeni marks the step into completed and iptal the step from completed to cancelled; any
        // other save only refreshes line costs.
        bool yeni = e.Metin("durum") == "tamamlandi" && (eski is null || eski.Metin("durum") != "tamamlandi");
        bool iptal = e.Metin("durum") == "iptal" && eski is not null && eski.Metin("durum") == "tamamlandi";
        // Line costs are rewritten only while the order was not already completed, so they stay
        // fixed once completion has created batches.
        if (eski is null || eski.Metin("durum") != "tamamlandi")
            for (int i = 0; i < kalemler.Count; i++) app.Db.Guncelle("isleme_kalem", new Kayit { ["birim_maliyet"] = h.BirimMaliyet[i] }, kalemler[i].Id);
        bool birlestirme = e.Metin("islem_turu") == "birlestirme";
        if (yeni)
        {
            // Çıktı katsayısı: Σ(girdi ham_esdeger_katsayi × kg) / çıktı kg'si; çıktı kg'si yoksa 1.
            decimal ciktiKatsayi = h.CiktiKg > 0 ? Yuvarla(h.GirdiKatsayiKg / h.CiktiKg, 3) : 1m;
            for (int i = 0; i < kalemler.Count; i++)
            {
                var k = kalemler[i];
                string yon = k.Metin("yon");
                decimal kg = k.Ondalik("kg");
                if (yon == "girdi" || kg <= 0) continue; // kg'sız çıktı: parti açılmaz
                // Each output or by-product line becomes one batch. Merges produce export batches,
                // only main outputs inherit the estimated-cost flag, and merged moisture is
                // kg-weighted: 600 kg at 12 and 400 kg at 10 give 11.2.
                var partiKaydi = new Kayit
                {
                    ["tur"] = birlestirme ? "ihracat" : yon == "cikti" ? "mamul" : "yan_urun",
                    ["kaynak"] = birlestirme ? "birlestirme" : "isleme", ["isleme_emri_id"] = id,
                    ["urun_id"] = k["urun_id"], ["sinif_kodu"] = Cevir.Bos(k["sinif_kodu"]) ? (birlestirme ? h.SinifKodu : null) : k["sinif_kodu"],
                    ["cari_id"] = h.CariId, ["depo_id"] = h.DepoId, ["giris_tarihi"] = e["tarih"],
                    ["giris_kg"] = k["kg"], ["birim_maliyet"] = h.BirimMaliyet[i],
                    ["maliyet_durumu"] = h.Tahmini && yon == "cikti" ? "tahmini" : "kesin",
                    ["ham_esdeger_katsayi"] = yon == "cikti" ? ciktiKatsayi : 1m,
                    ["nem"] = birlestirme && h.GirdiKg > 0 ? Yuvarla(h.GirdiNemKg / h.GirdiKg, 1) : null,
                    // İç piyasa girdisi işleme çıktısına geçer; birleştirme partisinde işaretlenmez.
                    ["ic_piyasa"] = h.IcPiyasa && !birlestirme ? 1L : 0L,
                };
                long pid = IcKaydet(app, "parti", partiKaydi);
                // olusan_parti_id links the line to the batch it produced.
                app.Db.Guncelle("isleme_kalem", new Kayit { ["olusan_parti_id"] = pid }, k.Id);
                // Every input batch of the order is passed to BirlesikAnalizYaz for each created
                // merge batch.
                if (birlestirme)
                    BirlesikAnalizYaz(app, pid, e, h.Partiler.Where(x => x is not null).Select(x => x!).ToList());
            }
            // Remaining kg is refreshed once for each distinct input batch, after all new batches
            // exist.
            foreach (long sid in kalemler.Where(k => k.Metin("yon") == "girdi" && !Cevir.Bos(k["parti_id"])).Select(k => k.Tam("parti_id")).Distinct())
                PartiMiktarYenile(app, sid);
            if (!birlestirme) // birleştirmede ürün katsayısı güncellenmez
                foreach (long uid in kalemler.Where(k => k.Metin("yon") == "cikti" && !Cevir.Bos(k["urun_id"])).Select(k => k.Tam("urun_id")).Distinct())
                    KatsayiGuncelle(app, uid);
        }
        else if (iptal)
        {
            // For the cancel transition, stock movements of each created batch are deleted before
            // PartiKaldir removes the batch; on the same transition IslemeOnce has checked them
            // with IslemeIptalDenetle.
            foreach (var part in app.Db.Satirlar("SELECT * FROM `parti` WHERE `isleme_emri_id` = ?", id))
            {
                app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `parti_id` = ?", part.Id);
                PartiKaldir(app, part);
            }
            foreach (long sid in kalemler.Where(k => k.Metin("yon") == "girdi" && !Cevir.Bos(k["parti_id"])).Select(k => k.Tam("parti_id")).Distinct())
                PartiMiktarYenile(app, sid); // girdi partilerinin kalanı yeniden hesaplanır
        }
    }

}
