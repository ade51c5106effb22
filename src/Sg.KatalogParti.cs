/*
 * Seeds a starter product catalogue and manages lot (parti) records: their deletion, cost
 * recalculation for consignment purchase lines, and the checks run before a lot is saved.
 * KatalogYukle runs once on an empty product table, writing products, then their expertise
 * criteria, then per-market analysis limits, all through app.Kaydet. Lot deletion and consignment
 * recalculation use direct SQL through app.Db. EmanetYenile writes a lot's unit cost, cost state
 * and consignment kg from its purchase line. PartiOnce is the pre-save hook that resets or
 * restores those system fields. Both KatalogYukle and PartiOnce fall back on VarsayilanDepo when
 * no depot is present.
 */
using System;
using CY.Veri;

namespace SergiPro;

public static partial class Sg
{
    /// <summary>Veritabanında ürün yoksa örnek ürün kataloğunu, ürünlerin ekspertiz kriterlerini ve
    /// hedef pazara göre analiz limitlerini yükler; depo yoksa varsayılan depoyu açar.</summary>
    public static void KatalogYukle(Uygulama app)
    {
        // The depot check comes before the product check, so a default depot is opened even when
        // products already exist and the rest of the seeding is skipped. The returned value is not
        // used here.
        if (app.Say("depo") == 0) VarsayilanDepo(app);
        // A single existing product row skips the whole catalogue, so a partly filled table is
        // never topped up by this method.
        if (app.Say("urun") > 0) return;
        // The same options object is passed to every Kaydet call below.
        var s = KaydetSecenek.SessizSecenek;

        // Only keys the caller left out receive a default. Values given per product, such as tur
        // "mamul" or a different ham_esdeger_katsayi, are kept. The passed record is modified in
        // place, and the id from Kaydet is returned so criteria and limits can refer to the
        // product.
        long UrunEkle(Kayit a)
        {
            foreach (var (alan, deger) in new (string, object)[]
            {
                ("aktif", 1L), ("tur", "ham"), ("kdv_orani", 1m), ("ham_esdeger_katsayi", 1m),
                ("max_toplam_kesinti", 30m), ("max_toplam_prim", 10m)
            }) if (!a.ContainsKey(alan)) a[alan] = deger;
            return app.Kaydet("urun", a, null, null, s);
        }

        // One counter shared by every KriterEkle call, so ordering runs across all products, not
        // per product. It is first assigned just before the first call. Traced: KK-S gets 1–4,
        // KK-G 5–8, the KK-S SO₂ row 9, and the pistachio rows continue from 10.
        int sira;
        // Fills defaults only for missing keys, so a criterion can override them. Direction
        // defaults to "ust_sinir", but the çıtlak criterion passes "alt_sinir". Effect defaults to
        // "yok", step to 1, and usage to "ekspertiz".
        void KriterEkle(long urun, string kod, string ad, Kayit kriter)
        {
            foreach (var (alan, deger) in new (string, object)[]
            {
                ("urun_id", urun), ("kod", kod), ("ad", ad), ("kullanim", "ekspertiz"), ("yon", "ust_sinir"),
                ("adim", 1m), ("etki_turu", "yok"), ("aktif", 1L), ("sira", (long)++sira),
                ("kaynak_not", "Örnek firma teamülü; kendi alım şartlarınıza göre düzenleyin.")
            }) if (!kriter.ContainsKey(alan)) kriter[alan] = deger;
            app.Kaydet("kalite_kriter", kriter, null, null, s);
        }

        // Unlike KriterEkle, this builds the whole record itself with no default merging and no
        // sira. It writes one "analiz_limiti" row per product, code and target market.
        void LimitEkle(long urun, string kod, string ad, string pazar, decimal limit, string bag) =>
            app.Kaydet("kalite_kriter", new Kayit
            {
                ["urun_id"] = urun, ["kod"] = kod, ["ad"] = ad, ["kullanim"] = "analiz_limiti",
                ["yon"] = "ust_sinir", ["hedef_pazar"] = pazar, ["limit_degeri"] = limit,
                ["etki_turu"] = "yok", ["aktif"] = 1L, ["kaynak_not"] = bag
            }, null, null, s);

        // The ids kept in locals are the products that later receive criteria, limits or a
        // randıman reference.
        long ks = UrunEkle(new Kayit
        {
            ["kod"] = "KK-S", ["ad"] = "Kuru kayısı kükürtlü", ["urun_grubu"] = "kayisi", ["form"] = "kukurtlu",
            ["sinif_listesi"] = "1,2,3,4,5,6", ["ekspertiz_sablonu"] = "kayisi_kalibre",
            ["fiyat_yontemi"] = "kalibre_dagilimli",
            ["cuval_dara_kg"] = 0.4m, ["bigbag_dara_kg"] = 2.5m,
            ["standart_nem"] = 25m, ["nem_tolerans"] = 0m, ["nem_yontemi"] = "agirlik_duzeltme",
            ["yabanci_madde_tolerans"] = 0.5m, ["beklenen_fire"] = 3m,
            ["gtip"] = "0813.10"
        });
        long kg = UrunEkle(new Kayit
        {
            ["kod"] = "KK-G", ["ad"] = "Kuru kayısı gün kurusu", ["urun_grubu"] = "kayisi", ["form"] = "gun_kurusu",
            ["sinif_listesi"] = "Standart,Iskarta", ["ekspertiz_sablonu"] = "kayisi_kalibre",
            ["fiyat_yontemi"] = "sinif_bazli",
            ["cuval_dara_kg"] = 0.4m, ["bigbag_dara_kg"] = 2.5m,
            ["standart_nem"] = 25m, ["nem_tolerans"] = 0m, ["nem_yontemi"] = "agirlik_duzeltme",
            ["yabanci_madde_tolerans"] = 0.5m, ["beklenen_fire"] = 4m, ["gtip"] = "0813.10"
        });
        // Red-shell pistachio. Its randıman reference is set to the kernel product after all
        // products exist.
        long afk = UrunEkle(new Kayit
        {
            ["kod"] = "AF-K", ["ad"] = "Antep fıstığı kırmızı kabuklu", ["urun_grubu"] = "antep_fistigi",
            ["form"] = "kirmizi_kabuklu", ["sinif_listesi"] = "",
            ["ekspertiz_sablonu"] = "fistik_randiman", ["fiyat_yontemi"] = "randimana_bagli",
            ["isleme_payi"] = 4m,
            ["cuval_dara_kg"] = 0.3m, ["bigbag_dara_kg"] = 2.5m,
            ["standart_nem"] = 6m, ["nem_tolerans"] = 1m, ["nem_yontemi"] = "agirlik_duzeltme",
            ["yabanci_madde_tolerans"] = 0.5m, ["beklenen_fire"] = 2m, ["gtip"] = "0802.51"
        });
        // Grey-shell pistachio. It differs from AF-K only in isleme_payi and beklenen_fire.
        long afb = UrunEkle(new Kayit
        {
            ["kod"] = "AF-B", ["ad"] = "Antep fıstığı boz kabuklu", ["urun_grubu"] = "antep_fistigi",
            ["form"] = "boz_kabuklu", ["sinif_listesi"] = "",
            ["ekspertiz_sablonu"] = "fistik_randiman", ["fiyat_yontemi"] = "randimana_bagli",
            ["isleme_payi"] = 3m,
            ["cuval_dara_kg"] = 0.3m, ["bigbag_dara_kg"] = 2.5m,
            ["standart_nem"] = 6m, ["nem_tolerans"] = 1m, ["nem_yontemi"] = "agirlik_duzeltme",
            ["yabanci_madde_tolerans"] = 0.5m, ["beklenen_fire"] = 1.5m, ["gtip"] = "0802.51"
        });
        long afc = UrunEkle(new Kayit
        {
            ["kod"] = "AF-C", ["ad"] = "Antep fıstığı çıtlak", ["urun_grubu"] = "antep_fistigi",
            ["form"] = "citlak", ["sinif_listesi"] = "24/26,26/28,28/30",
            ["ekspertiz_sablonu"] = "fistik_randiman", ["fiyat_yontemi"] = "sinif_bazli",
            ["cuval_dara_kg"] = 0.3m, ["bigbag_dara_kg"] = 2.5m,
            ["standart_nem"] = 6m, ["nem_tolerans"] = 1m, ["nem_yontemi"] = "agirlik_duzeltme",
            ["yabanci_madde_tolerans"] = 0.3m, ["beklenen_fire"] = 1.5m, ["gtip"] = "0802.51"
        });
        // Kernel product (tur "mamul") with ham_esdeger_katsayi 2.08 instead of the default 1. It
        // must be created before the two reference updates below, which store its id.
        long afi = UrunEkle(new Kayit
        {
            ["kod"] = "AF-I", ["ad"] = "Antep fıstığı iç", ["urun_grubu"] = "antep_fistigi", ["form"] = "ic",
            ["tur"] = "mamul", ["sinif_listesi"] = "", ["ekspertiz_sablonu"] = "genel", ["fiyat_yontemi"] = "sinif_bazli",
            ["cuval_dara_kg"] = 0.3m, ["standart_nem"] = 5m, ["nem_tolerans"] = 1m, ["nem_yontemi"] = "yok",
            ["yabanci_madde_tolerans"] = 0.1m, ["ham_esdeger_katsayi"] = 2.08m, ["gtip"] = "0802.52"
        });
        long kus = UrunEkle(new Kayit
        {
            ["kod"] = "KU-S", ["ad"] = "Çekirdeksiz sultani kuru üzüm", ["urun_grubu"] = "kuru_uzum", ["form"] = "sultani",
            ["sinif_listesi"] = "7,8,9,10", ["ekspertiz_sablonu"] = "uzum_tane", ["fiyat_yontemi"] = "sinif_bazli",
            ["cuval_dara_kg"] = 0.25m, ["bigbag_dara_kg"] = 2.5m,
            ["standart_nem"] = 16m, ["nem_tolerans"] = 1m, ["nem_yontemi"] = "agirlik_duzeltme",
            ["yabanci_madde_tolerans"] = 0.5m, ["beklenen_fire"] = 3m, ["gtip"] = "0806.20"
        });
        long kim = UrunEkle(new Kayit
        {
            ["kod"] = "KK-M", ["ad"] = "İşlenmiş kuru kayısı (kalibreli)", ["urun_grubu"] = "kayisi",
            ["form"] = "kukurtlu", ["tur"] = "mamul", ["sinif_listesi"] = "1,2,3,4,5,6",
            ["ekspertiz_sablonu"] = "kayisi_kalibre", ["fiyat_yontemi"] = "sinif_bazli",
            ["cuval_dara_kg"] = 0.4m, ["standart_nem"] = 22m, ["nem_tolerans"] = 1m, ["nem_yontemi"] = "yok",
            ["yabanci_madde_tolerans"] = 0.1m, ["ham_esdeger_katsayi"] = 1.03m, ["kdv_orani"] = 1m, ["gtip"] = "0813.10"
        });
        long kum = UrunEkle(new Kayit
        {
            ["kod"] = "KU-M", ["ad"] = "İşlenmiş kuru üzüm (yıkanmış)", ["urun_grubu"] = "kuru_uzum",
            ["form"] = "sultani", ["tur"] = "mamul", ["sinif_listesi"] = "7,8,9",
            ["ekspertiz_sablonu"] = "uzum_tane", ["fiyat_yontemi"] = "sinif_bazli",
            ["cuval_dara_kg"] = 0.25m, ["standart_nem"] = 15m, ["nem_tolerans"] = 1m, ["nem_yontemi"] = "yok",
            ["yabanci_madde_tolerans"] = 0.1m, ["ham_esdeger_katsayi"] = 1.05m, ["gtip"] = "0806.20"
        });
        // The three by-products are not kept in variables, because no criteria or limits are
        // attached to them.
        UrunEkle(new Kayit
        {
            ["kod"] = "YU-KC", ["ad"] = "Kayısı çekirdeği", ["urun_grubu"] = "kayisi", ["form"] = "diger",
            ["tur"] = "yan_urun", ["sinif_listesi"] = "", ["ekspertiz_sablonu"] = "genel",
            ["fiyat_yontemi"] = "sinif_bazli", ["cuval_dara_kg"] = 0.4m,
            ["standart_nem"] = 8m, ["nem_yontemi"] = "yok", ["yabanci_madde_tolerans"] = 1m, ["gtip"] = "1212.99"
        });
        UrunEkle(new Kayit
        {
            ["kod"] = "YU-FK", ["ad"] = "Fıstık kabuğu", ["urun_grubu"] = "antep_fistigi", ["form"] = "diger",
            ["tur"] = "yan_urun", ["sinif_listesi"] = "", ["ekspertiz_sablonu"] = "genel",
            ["fiyat_yontemi"] = "sinif_bazli", ["nem_yontemi"] = "yok"
        });
        UrunEkle(new Kayit
        {
            ["kod"] = "YU-US", ["ad"] = "Üzüm sapı ve ıskarta", ["urun_grubu"] = "kuru_uzum", ["form"] = "diger",
            ["tur"] = "yan_urun", ["sinif_listesi"] = "", ["ekspertiz_sablonu"] = "genel",
            ["fiyat_yontemi"] = "sinif_bazli", ["nem_yontemi"] = "yok"
        });
        // Kabuklu fıstığın randımanı iç fıstık ürününe göre ölçülür.
        app.Kaydet("urun", new Kayit { ["randiman_referans_urun_id"] = afi }, afk, null, s);
        // Same reference update as the line above, applied to the grey-shell product's id.
        app.Kaydet("urun", new Kayit { ["randiman_referans_urun_id"] = afi }, afb, null, s);

        // Assigned here, before the first KriterEkle call, which is what lets the local functions
        // above use it.
        sira = 0;
        // Both dried-apricot forms get the same four criteria. The SO₂ criterion is added only for
        // the sulphured form.
        foreach (var aid in new[] { ks, kg })
        {
            // No etki_turu is given, so the "yok" default applies. Nem therefore has a standard, a
            // tolerance and a rejection limit of 32, but no price or kg effect.
            KriterEkle(aid, "nem", "Nem", new Kayit { ["standart_deger"] = 25m, ["tolerans"] = 0m, ["red_siniri"] = 32m });
            // The only apricot criterion with a premium: prim_adim 0.5 up to max_prim 2, beside a
            // 1.5 price-percent deduction per step capped at 15.
            KriterEkle(aid, "kusur", "Kusurlu tane", new Kayit
            {
                ["standart_deger"] = 5m, ["tolerans"] = 1m, ["etki_turu"] = "fiyat_yuzde", ["kesinti_adim"] = 1.5m,
                ["max_kesinti"] = 15m, ["prim_uygula"] = 1L, ["prim_adim"] = 0.5m, ["max_prim"] = 2m, ["red_siniri"] = 25m
            });
            KriterEkle(aid, "kuf", "Küflü tane", new Kayit
            {
                ["standart_deger"] = 0m, ["tolerans"] = 1m, ["etki_turu"] = "kg_dusum", ["kesinti_adim"] = 1m,
                ["max_kesinti"] = 10m, ["red_siniri"] = 8m
            });
            KriterEkle(aid, "yabanci", "Yabancı madde", new Kayit { ["standart_deger"] = 0.5m, ["tolerans"] = 0m, ["red_siniri"] = 5m });
        }
        // SO₂ uses a step of 250, so the 1-point deduction is counted per 250 units above the
        // standard 2000, capped at 5. Rejection is at 3500.
        KriterEkle(ks, "so2", "Kükürt (SO₂)", new Kayit
        {
            ["standart_deger"] = 2000m, ["tolerans"] = 0m, ["adim"] = 250m, ["etki_turu"] = "fiyat_yuzde",
            ["kesinti_adim"] = 1m, ["max_kesinti"] = 5m, ["red_siniri"] = 3500m
        });
        // The three pistachio forms share these criteria. The çıtlak product only gets different
        // values on the kapali criterion.
        foreach (var aid in new[] { afk, afb, afc })
        {
            KriterEkle(aid, "nem", "Nem", new Kayit { ["standart_deger"] = 6m, ["tolerans"] = 1m, ["red_siniri"] = 14m });
            // Traced: AF-C gets standard 3 and tolerance 1, while AF-K and AF-B get 15 and 3. All
            // three use step 2, 1 per step, capped at 8.
            KriterEkle(aid, "kapali", "Kapalı oranı", new Kayit
            {
                ["standart_deger"] = aid == afc ? 3m : 15m, ["tolerans"] = aid == afc ? 1m : 3m, ["adim"] = 2m,
                ["etki_turu"] = "fiyat_yuzde", ["kesinti_adim"] = 1m, ["max_kesinti"] = 8m
            });
            KriterEkle(aid, "bos", "Boş", new Kayit
            {
                ["standart_deger"] = 3m, ["tolerans"] = 1m, ["etki_turu"] = "fiyat_yuzde", ["kesinti_adim"] = 1.5m,
                ["max_kesinti"] = 10m, ["red_siniri"] = 15m
            });
            KriterEkle(aid, "yabanci", "Yabancı madde", new Kayit
            {
                ["standart_deger"] = 0.5m, ["tolerans"] = 0m, ["red_siniri"] = 5m
            });
        }
        // The çıtlak-ratio criterion is a lower limit, so it applies only to the two shelled
        // forms, not to AF-C. A premium of 1 per 5-point step is capped at 5.
        foreach (var aid in new[] { afk, afb })
        {
            KriterEkle(aid, "citlak", "Çıtlak oranı", new Kayit
            {
                ["yon"] = "alt_sinir", ["standart_deger"] = 70m, ["tolerans"] = 5m, ["adim"] = 5m,
                ["etki_turu"] = "fiyat_yuzde", ["kesinti_adim"] = 2m, ["max_kesinti"] = 12m,
                ["prim_uygula"] = 1L, ["prim_adim"] = 1m, ["max_prim"] = 5m
            });
        }
        KriterEkle(kus, "nem", "Nem", new Kayit { ["standart_deger"] = 16m, ["tolerans"] = 1m, ["red_siniri"] = 20m });
        // Both deduction and premium steps are 20 grains, with a tolerance of 20 around 300.
        KriterEkle(kus, "tane100", "100 gramdaki tane sayısı", new Kayit
        {
            ["standart_deger"] = 300m, ["tolerans"] = 20m, ["adim"] = 20m, ["etki_turu"] = "fiyat_yuzde",
            ["kesinti_adim"] = 1m, ["max_kesinti"] = 10m, ["prim_uygula"] = 1L,
            ["prim_adim"] = 1m, ["max_prim"] = 3m
        });
        // Sap is a kg-deduction criterion, not a price one: 0.5 per 0.5 step, capped at 5.
        KriterEkle(kus, "sap", "Sap", new Kayit
        {
            ["standart_deger"] = 0.5m, ["tolerans"] = 0.2m, ["adim"] = 0.5m, ["etki_turu"] = "kg_dusum",
            ["kesinti_adim"] = 0.5m, ["max_kesinti"] = 5m
        });
        KriterEkle(kus, "yabanci", "Yabancı madde", new Kayit { ["standart_deger"] = 0.5m, ["tolerans"] = 0m, ["red_siniri"] = 4m });

        // Three products × two markets × three toxin codes gives 18 limit rows from this loop.
        foreach (var aid in new[] { ks, kg, kim })
        {
            foreach (var pz in new[] { "ab", "genel" })
            {
                LimitEkle(aid, "afla_b1", "Aflatoksin B1", pz, 2m, "Örnek değer — güncel mevzuat ve alıcı şartnamesiyle teyit edin.");
                LimitEkle(aid, "afla_toplam", "Toplam aflatoksin", pz, 4m, "Örnek değer — güncel mevzuat ve alıcı şartnamesiyle teyit edin.");
                LimitEkle(aid, "ota", "Okratoksin A", pz, 10m, "Örnek değer — güncel mevzuat ve alıcı şartnamesiyle teyit edin.");
            }
        }
        // SO₂ limits exist only for the sulphured raw and processed apricot, at 2000 in both
        // markets.
        LimitEkle(ks, "so2", "Kükürt dioksit (sülfit)", "ab", 2000m, "Örnek değer — güncel mevzuat ve alıcı şartnamesiyle teyit edin.");
        LimitEkle(ks, "so2", "Kükürt dioksit (sülfit)", "genel", 2000m, "Örnek değer — güncel mevzuat ve alıcı şartnamesiyle teyit edin.");
        LimitEkle(kim, "so2", "Kükürt dioksit (sülfit)", "ab", 2000m, "Örnek değer — güncel mevzuat ve alıcı şartnamesiyle teyit edin.");
        LimitEkle(kim, "so2", "Kükürt dioksit (sülfit)", "genel", 2000m, "Örnek değer — güncel mevzuat ve alıcı şartnamesiyle teyit edin.");
        // The sun-dried form gets a single SO₂ limit of 10, in the "genel" market only.
        LimitEkle(kg, "so2", "Kükürt dioksit (sülfit)", "genel", 10m, "Kükürtsüz (gün kurusu) beyanı için iç eşik.");
        // The kernel product is included here. Each tuple is (market, B1 limit, total limit), and
        // "rusya" appears only for pistachio, with a lower B1 of 5.
        foreach (var aid in new[] { afk, afb, afc, afi })
        {
            foreach (var (pz, a, t) in new[] { ("ab", 8m, 10m), ("genel", 8m, 10m), ("rusya", 5m, 10m) })
            {
                LimitEkle(aid, "afla_b1", "Aflatoksin B1", pz, a, "Örnek değer — güncel mevzuat ve alıcı şartnamesiyle teyit edin.");
                LimitEkle(aid, "afla_toplam", "Toplam aflatoksin", pz, t, "Örnek değer — güncel mevzuat ve alıcı şartnamesiyle teyit edin.");
            }
        }
        // Raisins, raw and processed, get OTA and B1 limits but no total-aflatoxin row.
        foreach (var pz in new[] { "ab", "genel" })
        {
            LimitEkle(kus, "ota", "Okratoksin A", pz, 10m, "Örnek değer — güncel mevzuat ve alıcı şartnamesiyle teyit edin.");
            LimitEkle(kus, "afla_b1", "Aflatoksin B1", pz, 2m, "Örnek değer — güncel mevzuat ve alıcı şartnamesiyle teyit edin.");
            LimitEkle(kum, "ota", "Okratoksin A", pz, 10m, "Örnek değer — güncel mevzuat ve alıcı şartnamesiyle teyit edin.");
            LimitEkle(kum, "afla_b1", "Aflatoksin B1", pz, 2m, "Örnek değer — güncel mevzuat ve alıcı şartnamesiyle teyit edin.");
        }
    }

    /// <summary>Partiyi siler. Sevkiyatta, analizde, işleme emrinde ya da stok hareketinde kullanılmış
    /// parti silinmez; alım ve işleme kalemlerindeki parti bağı boşaltılır.</summary>
    public static void PartiKaldir(Uygulama app, Kayit parti)
    {
        // Used only in the error messages below.
        var no = parti.Metin("parti_no");
        // Each check throws Hata before anything is written. They run in order: shipment,
        // analysis, processing input, then stock movement, so the first matching reference decides
        // the message.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `sevk_kalem` WHERE `parti_id` = ?", parti.Id) > 0)
            throw new Hata(no + " partisi sevkiyatta kullanılmış; bağlı fiş değiştirilemez ya da iptal edilemez.");
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `analiz` WHERE `parti_id` = ?", parti.Id) > 0)
            throw new Hata(no + " partisinin analiz kaydı var; önce analiz kayıtlarını silin.");
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `isleme_kalem` WHERE `parti_id` = ?", parti.Id) > 0)
            throw new Hata(no + " partisi işleme emrinde kullanılmış; bağlı belge değiştirilemez ya da iptal edilemez.");
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `parti_id` = ?", parti.Id) > 0)
            throw new Hata(no + " partisinin stok hareketi (transfer, sayım, fire) var; önce stok hareketlerini silin.");
        // These run only after all four checks pass. They clear links on purchase lines and on
        // processing lines that produced this lot, and then the lot row is deleted.
        app.Db.Sorgu("UPDATE `alim_kalem` SET `parti_id` = NULL WHERE `parti_id` = ?", parti.Id);
        app.Db.Sorgu("UPDATE `isleme_kalem` SET `olusan_parti_id` = NULL WHERE `olusan_parti_id` = ?", parti.Id);
        app.Db.SilId("parti", parti.Id);
    }

    /// <summary>Emanet satırının fiyatlamasını ve kalan ağırlığını yeniden saymak.</summary>
    public static void EmanetYenile(Uygulama app, long kalemId, bool fisiYenile = true)
    {
        // An unknown line id returns without changes.
        var k = app.Db.Satir("SELECT * FROM `alim_kalem` WHERE `id` = ?", kalemId);
        if (k == null) return;
        // Only pricing lines whose consignment pricing is "onaylandi" are counted. COALESCE makes
        // the sums 0 when none exist.
        var f = app.Db.Satir("SELECT COALESCE(SUM(fk.`fiyatlanan_kg`), 0) AS `kg`, COALESCE(SUM(fk.`tutar`), 0) AS `tutar` "
            + "FROM `fiyatlama_kalem` fk JOIN `emanet_fiyatlama` e ON e.`id` = fk.`emanet_fiyatlama_id` "
            + "WHERE e.`durum` = 'onaylandi' AND fk.`alim_kalem_id` = ?", kalemId);
        // A missing result row is treated as 0 kg, and the sum is rounded to 3 decimals.
        var fiyatlanan = Yuvarla(f?.Ondalik("kg") ?? 0, 3);
        var odenecek = k.Ondalik("odenecek_kg");
        var emanet = k.Tam("emanet") == 1;
        // Remaining unpriced kg is clamped at zero and is always 0 for non-consignment lines.
        // Example: 1000 payable, 400 priced gives 600; 1100 priced gives 0.
        var kalan = emanet ? Math.Max(0, Yuvarla(odenecek - fiyatlanan, 3)) : 0;
        app.Db.Guncelle("alim_kalem", new Kayit { ["fiyatlanan_kg"] = fiyatlanan, ["emanet_kalan_kg"] = kalan }, kalemId);
        // The lot is updated only when the line has a lot.
        if (!Cevir.Bos(k["parti_id"]))
        {
            // For consignment, the total is the approved priced amount plus the unpriced share of
            // the estimate. Example: estimate 50,000 for 1000 kg, approved 24,000, remaining 600
            // gives 24,000 + 600 × 50,000 / 1000 = 54,000. With masraf_payi 1000 added, the unit
            // cost is 55.00. Otherwise the line's tutar is used.
            var tut = emanet ? (f?.Ondalik("tutar") ?? 0)
                + (odenecek > 0 ? kalan * k.Ondalik("tahmini_tutar") / odenecek : 0) : k.Ondalik("tutar");
            tut += k.Ondalik("masraf_payi");
            app.Db.Guncelle("parti", new Kayit
            {
                ["birim_maliyet"] = odenecek > 0 ? Yuvarla(tut / odenecek, 2) : 0,
                ["maliyet_durumu"] = emanet && kalan > 0.0001m ? "tahmini" : "kesin",
                ["emanet_kg"] = kalan
            }, k.Tam("parti_id"));
        }
        // With false, the receipt's emanet_kalan_kg is not refreshed by this call.
        if (fisiYenile)
        {
            // Sums every line of the same receipt, including the value just written for this line.
            var fk = app.Db.DegerOndalik("SELECT COALESCE(SUM(`emanet_kalan_kg`), 0) FROM `alim_kalem` WHERE `alim_fisi_id` = ?", k.Tam("alim_fisi_id"));
            app.Db.Guncelle("alim_fisi", new Kayit { ["emanet_kalan_kg"] = fk }, k.Tam("alim_fisi_id"));
        }
    }

    /// <summary>Parti kaydedilmeden önce: yeni partide belge bağları, sayaçlar ve analiz alanları
    /// sıfırlanır; mevcut partide sistem alanları eski değerlerine geri alınır. Kalan miktarın eksiye
    /// düşmesi engellenir, blokaj nedeni ve depo tamamlanır.</summary>
    public static Kayit PartiOnce(Kayit p, Kayit? eski, Uygulama app)
    {
        // When Ic(0) is true, all resets and restores are skipped. Only the checks from the
        // quantity check onward run.
        if (!Ic(0))
        {
            // For a new lot, document links are cleared and the document-based origins alim,
            // isleme and birlestirme become "devir". Counters start at zero, analysis values are
            // emptied, and analiz_durumu is set to "yapilmadi".
            if (eski == null)
            {
                p["alim_fisi_id"] = null;
                p["isleme_emri_id"] = null;
                if (p.Metin("kaynak") is "alim" or "isleme" or "birlestirme") p["kaynak"] = "devir";
                p["cikan_kg"] = 0m;
                p["duzeltme_kg"] = 0m;
                p["emanet_kg"] = 0m;
                foreach (var a in new[] { "afla_b1", "afla_toplam", "ota", "so2", "hedef_pazar", "analiz_gecerlilik" })
                    p[a] = null;
                p["analiz_durumu"] = "yapilmadi";
            }
            else
            {
                // For an existing lot, every field in PartiSistemAlanlari is copied back from the
                // stored record, so edits to those fields are discarded.
                foreach (var a in PartiSistemAlanlari) p[a] = eski[a];
                // For a lot tied to a purchase receipt or processing order, origin and cost fields
                // are also restored from the stored record.
                if (!Cevir.Bos(eski["alim_fisi_id"]) || !Cevir.Bos(eski["isleme_emri_id"]))
                    // Fişe bağlı partinin kökeni fişten gelir; elle değiştirilemez.
                    foreach (var a in new[] { "tur", "urun_id", "sinif_kodu", "cari_id", "giris_kg", "giris_tarihi", "birim_maliyet", "maliyet_durumu" })
                        p[a] = eski[a];
                // Only removing a block needs Yetkili. Setting a block is allowed to anyone.
                if (eski.Bool("bloke") && !p.Bool("bloke") && !Yetkili(app))
                    throw new Hata("Parti blokajını yalnızca yönetici kaldırabilir.");
            }
        }
        // Remaining quantity is giris − cikan + duzeltme, with 0.05 kg allowed below zero.
        // Example: 100 in and 100.04 out passes; 100.06 out throws.
        if (p.Ondalik("giris_kg") - p.Ondalik("cikan_kg") + p.Ondalik("duzeltme_kg") < -0.05m)
            throw new Hata("Partinin kalan miktarı eksiye düşemez (giriş " + Kg(p.Ondalik("giris_kg")) + ", çıkan " + Kg(p.Ondalik("cikan_kg")) + ").");
        // A blocked lot without a reason gets a default one. When the lot is not blocked, the next
        // line clears any reason.
        if (p.Bool("bloke") && p.Metin("bloke_nedeni").Length == 0) p["bloke_nedeni"] = "Elle bloke";
        if (!p.Bool("bloke")) p["bloke_nedeni"] = null;
        // An empty depot is filled with the id returned by VarsayilanDepo.
        if (Cevir.Bos(p["depo_id"])) p["depo_id"] = VarsayilanDepo(app);
        // The same record is returned after being changed in place.
        return p;
    }
}
