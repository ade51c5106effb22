/*
 * Builds provenance views of a lot and keeps lot and product values in step with processing
 * orders. GeriIzle walks backward from a lot to the order that produced it and that order's input
 * lots, recursively, and ends at a purchase slip with its producer or at a plain source node.
 * IleriIzle walks forward to the orders that consumed the lot, their output lots, and shipments.
 * Both recursions share one visited set and a depth cap, and they append IzDugum nodes in
 * depth-first order to a single list, where depth gives the indentation. KaynakUreticiler reads
 * producers off the backward trace.
 */
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

namespace SergiPro
{
    public static partial class Sg
    {
        /// <summary>
        /// Birleştirme/karıştırma emrinin çıktı (tüccar) partisine, girdi partilerin
        /// analizlerinden elde edilen BİRLEŞİK analiz bilgisini yazar: en kabarık afla,
        /// en yüksek OTA/SO₂, en erken geçerlilik.
        /// </summary>
        private static void BirlesikAnalizYaz(Uygulama app, long pid, Kayit emir, List<Kayit> girdiler)
        {
            // EnCok takes the maximum of a column over the inputs that have a value. When no input
            // has one, DefaultIfEmpty(null) makes the result null instead of throwing. For
            // example, ota values of 3.1, empty and 4.5 give 4.5.
            decimal? EnCok(string a) => girdiler.Where(g => !Cevir.NullVeyaBos(g[a]))
                .Select(g => (decimal?)g.Ondalik(a)).DefaultIfEmpty(null).Max();
            // When the setting is on (it defaults to true) or there are no inputs, the output lot
            // is only marked as not analysed and given the order's market. The Count check also
            // keeps girdiler[0] below from being read on an empty list.
            if (Sg.AyarBool(app, "birlesimde_yeniden_analiz", true) || girdiler.Count == 0)
            {
                app.Db.Guncelle("parti", new Kayit
                {
                    ["analiz_durumu"] = "yapilmadi", ["hedef_pazar"] = emir["hedef_pazar"]
                }, pid);
                return;
            }
            // Validity values are compared as ordinal strings, so the earliest date wins only if
            // all of them share a sortable format such as yyyy-MM-dd. Empty values are dropped
            // first; if none remain, null is written.
            string gecerlilik = girdiler.Select(g => g.Metin("analiz_gecerlilik"))
                .Where(s => s.Length > 0).DefaultIfEmpty(string.Empty).Min(StringComparer.Ordinal);
            app.Db.Guncelle("parti", new Kayit
            {
                ["analiz_durumu"] = "uygun",
                ["afla_b1"] = EnCok("afla_b1"),
                ["afla_toplam"] = EnCok("afla_toplam"),
                ["ota"] = EnCok("ota"),
                ["so2"] = EnCok("so2"),
                ["hedef_pazar"] = emir.MetinVeyaNull("hedef_pazar") ?? girdiler[0].MetinVeyaNull("hedef_pazar"),
                ["analiz_gecerlilik"] = string.IsNullOrEmpty(gecerlilik) ? null : gecerlilik,
            }, pid);
        }

        /// <summary>
        /// Son 30 günde TAMAMLANMIŞ, ÇIKTISINDA bu ürünün olan üretimlerin ortalama
        /// randımanından ham eşdeğeri yeniden hesaplar (100 / ort randıman). Birleştirme
        /// emirleri sayılmaz. Üretim olmayan ürün dokunulmaz.
        /// </summary>
        public static void KatsayiGuncelle(Uygulama app, long urunId)
        {
            // Only products of type mamul are recalculated; a missing product is ignored.
            Kayit u = app.Bul("urun", urunId);
            if (u == null || u.Metin("tur") != "mamul")
                return;
            // The window starts 30 days before today, and orders dated on or after that day are
            // counted.
            string bas = Tr.TarihEkle(Tr.Bugun(), -30, "day");
            // Only completed, non-merge orders with a positive yield and an output line for this
            // product are averaged. COALESCE turns an empty set into 0, which the next check
            // treats as no production.
            decimal ort = app.Db.DegerOndalik(
                "SELECT COALESCE(AVG(e.`randiman`), 0) FROM `isleme_emri` e " +
                "WHERE e.`durum` = 'tamamlandi' AND e.`islem_turu` <> 'birlestirme' AND e.`tarih` >= ? " +
                "AND e.`randiman` > 0 AND EXISTS (SELECT 1 FROM `isleme_kalem` k " +
                "WHERE k.`isleme_emri_id` = e.`id` AND k.`yon` = 'cikti' AND k.`urun_id` = ?)",
                bas, urunId);
            if (ort <= 0)
                return; // üretim yok → katsayıya dokunma
            // The coefficient is 100 divided by the average yield, rounded to 3 places: an average
            // of 80 gives 1.25, and 65 gives 1.538.
            app.Db.Guncelle("urun", new Kayit { ["ham_esdeger_katsayi"] = Sg.Yuvarla(100m / ort, 3) }, urunId);
        }

        /// <summary>İşleme emri silinmeden önce doğrulama.</summary>
        public static void IslemeSilOnce(Kayit e, Uygulama app)
        {
            // Completed orders are always refused. Orders in any other status are still refused
            // while a lot references them.
            if (e.Metin("durum") == "tamamlandi")
                throw new Hata("Tamamlanmış işleme emri silinemez; durumunu \"İptal\" yapın (oluşan partiler kaldırılır, girdi stoku geri gelir).");
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `parti` WHERE `isleme_emri_id` = ?", e.Id) > 0)
                throw new Hata("Bu emirden oluşan parti var; önce emri iptal edin.");
        }

        // ------------------------------------------------ İZLENEBİLİRLİK (iç)
        public static List<IzDugum> GeriIzle(Uygulama app, long partiId)
        {
            var l = new List<IzDugum>();
            // Each call gets a fresh visited set, so separate traces do not affect each other.
            GeriEkle(app, partiId, 0, l, new HashSet<long>());
            return l;
        }

        private static void GeriEkle(Uygulama app, long pid, int d, List<IzDugum> l, HashSet<long> gorulen)
        {
            // Depth grows by 2 per processing step, so lots at depths 0, 2, 4, 6 and 8 are listed,
            // which is five production levels. A lot reached through a second branch is listed
            // only once.
            if (d > 8 || !gorulen.Add(pid))
                return; // derinlik emniyeti + döngü koruması
            Kayit p = app.Bul("parti", pid);
            if (p == null)
                return;
            l.Add(new IzDugum(d, "Parti", p.Metin("parti_no") + " · " + app.GorunumAdi("urun", p.Tam("urun_id")) +
                (p.Metin("sinif_kodu").Length > 0 ? " " + p.Metin("sinif_kodu") : string.Empty),
                "Giriş " + Sg.Kg(p.Ondalik("giris_kg"), 0) + " · " + Sg.TarihMetni(p.MetinVeyaNull("giris_tarihi")) +
                " · " + app.Goster("parti", "analiz_durumu", p["analiz_durumu"]), "parti", pid));
            // A lot produced by an order is traced only through that order's inputs, and the
            // return skips the purchase-slip branch. If the order record is missing, the code
            // falls through to the slip.
            if (!Cevir.Bos(p["isleme_emri_id"]))
            {
                Kayit e = app.Bul("isleme_emri", p.Tam("isleme_emri_id"));
                if (e != null)
                {
                    l.Add(new IzDugum(d + 1, "İşleme", e.Metin("emir_no") + " · " + app.Goster("isleme_emri", "islem_turu", e["islem_turu"]),
                        Sg.TarihMetni(e.MetinVeyaNull("tarih")) + " · randıman %" + Tr.SayiBicim(e.Ondalik("randiman"), 2), "isleme_emri", e.Id));
                    // Inputs are followed in line-id order, and input lines without a lot are
                    // skipped.
                    foreach (long gid in app.Db.KolonTam("SELECT `parti_id` FROM `isleme_kalem` WHERE `isleme_emri_id` = ? AND `yon` = 'girdi' AND `parti_id` IS NOT NULL ORDER BY `id`", e.Id))
                        GeriEkle(app, gid, d + 2, l, gorulen);
                    return;
                }
            }
            if (!Cevir.Bos(p["alim_fisi_id"]))
            {
                Kayit f = app.Bul("alim_fisi", p.Tam("alim_fisi_id"));
                if (f != null)
                {
                    l.Add(new IzDugum(d + 1, "Alım fişi", f.Metin("fis_no") + " · " + Tr.TarihSaatBicim(f["tarih_saat"]),
                        "Plaka " + f.Metin("plaka") + " · nem %" + Tr.SayiBicim(f.Ondalik("nem"), 1) +
                        (f.Metin("sahit_numune_no").Length > 0 ? " · şahit numune " + f.Metin("sahit_numune_no") : string.Empty),
                        "alim_fisi", f.Id));
                    // The producer is placed one level below the slip.
                    Kayit c = app.Bul("cari", f.Tam("cari_id"));
                    if (c != null)
                        l.Add(new IzDugum(d + 2, "Üretici", c.Metin("unvan"), Sg.KoyMetni(c) +
                            (c.Metin("cks_no").Length > 0 ? " · ÇKS " + c.Metin("cks_no") : string.Empty), "cari", c.Id));
                    return;
                }
            }
            // When neither an order nor a slip is found, a source node is added with no entity or
            // id.
            l.Add(new IzDugum(d + 1, "Kaynak", app.Goster("parti", "kaynak", p["kaynak"]), p.Metin("not")));
        }

        public static List<IzDugum> IleriIzle(Uygulama app, long partiId)
        {
            var l = new List<IzDugum>();
            IleriEkle(app, partiId, 0, l, new HashSet<long>());
            return l;
        }

        private static void IleriEkle(Uygulama app, long pid, int d, List<IzDugum> l, HashSet<long> gorulen)
        {
            if (d > 8 || !gorulen.Add(pid))
                return;
            Kayit p = app.Bul("parti", pid);
            if (p == null)
                return;
            l.Add(new IzDugum(d, "Parti", p.Metin("parti_no") + " · " + app.GorunumAdi("urun", p.Tam("urun_id")),
                "Kalan " + Sg.Kg(p.Ondalik("kalan_kg"), 0), "parti", pid));
            // DISTINCT keeps one row per order even if the lot appears on several of its input
            // lines. Cancelled orders are left out, and dates set the order.
            foreach (Kayit e in app.Db.Satirlar(
                "SELECT DISTINCT e.* FROM `isleme_kalem` k JOIN `isleme_emri` e ON e.`id` = k.`isleme_emri_id` " +
                "WHERE k.`parti_id` = ? AND k.`yon` = 'girdi' AND e.`durum` <> 'iptal' ORDER BY e.`tarih`", pid))
            {
                l.Add(new IzDugum(d + 1, "İşleme", e.Metin("emir_no") + " · " + app.Goster("isleme_emri", "islem_turu", e["islem_turu"]),
                    Sg.TarihMetni(e.MetinVeyaNull("tarih")) + " · " + app.Goster("isleme_emri", "durum", e["durum"]), "isleme_emri", e.Id));
                // Every lot the order produced is followed, not only those made from this lot.
                foreach (long cid in app.Db.KolonTam("SELECT `id` FROM `parti` WHERE `isleme_emri_id` = ? ORDER BY `id`", e.Id))
                    IleriEkle(app, cid, d + 2, l, gorulen);
            }
            // Shipment lines are leaves and are not recursed. Each line shows that line's kg, so a
            // shipment with two lines for the lot appears twice.
            foreach (Kayit sv in app.Db.Satirlar(
                "SELECT s.*, k.`kg` AS `parti_kg` FROM `sevk_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` " +
                "WHERE k.`parti_id` = ? ORDER BY s.`tarih`", pid))
            {
                l.Add(new IzDugum(d + 1, "Sevkiyat", sv.Metin("sevk_no") + " · " + app.GorunumAdi("cari", sv.Tam("musteri_id")),
                    Sg.TarihMetni(sv.MetinVeyaNull("tarih")) + " · " + Sg.Kg(sv.Ondalik("parti_kg"), 0) + " · " +
                    app.Goster("sevkiyat", "durum", sv["durum"]) + (sv.Metin("konteyner_no").Length > 0 ? " · konteyner " + sv.Metin("konteyner_no") : string.Empty),
                    "sevkiyat", sv.Id));
            }
        }

        /// <summary>
        /// Samples are listed newest first, and id breaks ties on the same date.
        /// </summary>
        public static List<Kayit> PartiAnalizleri(Uygulama app, long partiId) =>
            app.Listele("analiz", new Kosul { ["parti_id"] = partiId }, "numune_tarihi DESC, id DESC");

        /// <summary>
        /// Producers are the cari nodes of the backward trace. Distinct removes producers reached
        /// through several lots, and records that no longer exist are dropped.
        /// </summary>
        public static List<Kayit> KaynakUreticiler(Uygulama app, long partiId) =>
            GeriIzle(app, partiId).Where(x => x.Varlik == "cari").Select(x => x.Id).Distinct()
                .Select(id => app.Bul("cari", id)).Where(c => c != null).ToList();
    }
}
