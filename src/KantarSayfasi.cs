/*
 * Builds the weighbridge and inspection page, redrawing it entirely from the page context's string
 * parameters each time the context's Yenile runs. Each input field created in Ciz registers a
 * writer that copies its value back into those parameters, so FormuYaz must run before any redraw,
 * preview or save, or typed values are lost. Girdi turns the parameters into an Sg.AlimGirdisi;
 * Onizleme and Kaydet both use it, so the preview and the saved slip come from the same input.
 * Opening a saved slip through the "fis" parameter makes FisYukle copy its values into the
 * parameters once, marked by "yuklu". After a save only "son" is kept, and SonKart uses it to show
 * the print buttons.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace SergiPro;

/// <summary>Kantar ve ekspertiz ekranı: tartım, ekspertiz ölçümleri ve alım fişinin kaydı.
/// Formun her girdisi sayfa parametresine (metin) yazılır; önizleme ve kayıt aynı <see cref="Girdi"/> eşlemesini kullanır.</summary>
public static class KantarSayfasi
{
    /// <summary>olcum_json anahtarları (Sg.OlcumDegerleri'nin okudukları).</summary>
    static readonly string[] OlcumKodlari = ["nem", "so2", "kusur", "kuf", "yabanci", "sap", "bocek", "numune_gram", "tane_adet", "citlak_adet", "kapali_adet", "bos_adet", "ic_gram", "randiman", "tane100"];

    /// <summary>Ölçüm kodunun sayfa parametresi: ekran senaryosunun adları (yabanci_madde, tane_sayisi), ötekilerde kodun kendisi.</summary>
    static string OlcumParametresi(string kod) => kod switch { "yabanci" => "yabanci_madde", "tane_adet" => "tane_sayisi", _ => kod };

    /// <summary>
    /// Missing or whitespace-only parameters give null and any other value is trimmed, so "  12 "
    /// becomes "12". Every other reader on this page relies on this, so an empty field behaves the
    /// same as a field that was never filled in.
    /// </summary>
    static string? Al(SayfaBaglami b, string a) => string.IsNullOrWhiteSpace(b.Al(a)) ? null : b.Al(a)!.Trim();
    /// <summary>
    /// Missing or non-numeric text gives 0. Callers treat 0 as "nothing selected" through their
    /// "&gt; 0" checks.
    /// </summary>
    static long Tam(SayfaBaglami b, string a) => Cevir.SayisalMi(Al(b, a)) ? Cevir.Tam(Al(b, a)) : 0;
    /// <summary>
    /// A null product gives false, because the null-conditional yields null and null never equals
    /// the string.
    /// </summary>
    static bool KalibreFiyatli(Kayit? urun) => urun?.Metin("fiyat_yontemi") == "kalibre_dagilimli";
    /// <summary>
    /// Calibre inputs apply either when the product is priced by calibre distribution or when a
    /// loaded slip carried calibre data. FisYukle signals the second case by setting kalibre_kaydi
    /// to "1".
    /// </summary>
    static bool KalibreGirilir(Kayit? urun, SayfaBaglami b) => urun != null && (KalibreFiyatli(urun) || b.Al("kalibre_kaydi") == "1");

    /// <summary>Sayfa parametrelerinden alım girdisi: cari, urun, alim_turu, emanet_yuzde, plaka, sofor, alim_noktasi, brut_kg → DoluKg,
    /// dara_kg → BosKg, ambalaj, ambalaj_adet, ambalaj_dara, sinif, depo, ölçümler (nem, so2, kusur, kuf, yabanci_madde, tane_sayisi …),
    /// kalibre_&lt;kod&gt; (gram) ve kalibre_emanet_&lt;kod&gt;, sahit_numune, nakliye, hamaliye, masraf_kimde, borsa_tescil(_no), not,
    /// yüklenen fişten tarih_saat, eksper, fiyatlama_son_tarih. Boş tartım yoksa fiş "tartimda", varsa "tamamlandi" kaydedilir.</summary>
    public static Sg.AlimGirdisi Girdi(Uygulama app, SayfaBaglami b)
    {
        // The product is looked up only for a positive id. Otherwise it stays null and UrunId
        // becomes 0.
        var urun = Tam(b, "urun") is var uid and > 0 ? app.Bul("urun", uid) : null;
#pragma warning disable CS8601 // AlimGirdisi'nin metin alanları boşken null'dır (AlimHazirla NULL yazar).
        // Several fields get defaults here. Any alim_turu other than emanet or karma becomes
        // "fiyatli", and a missing emanet_yuzde becomes 50. Ambalaj defaults to "cuval", and any
        // masraf_kimde other than "uretici" becomes "firma". A zero depot or eksper becomes null.
        var g = new Sg.AlimGirdisi
        {
            CariId = Tam(b, "cari"), UrunId = urun?.Id ?? 0,
            AlimTuru = Al(b, "alim_turu") is "emanet" or "karma" ? Al(b, "alim_turu")! : "fiyatli",
            EmanetYuzde = Sg.Sayi(Al(b, "emanet_yuzde")) ?? 50m,
            TarihSaat = Al(b, "tarih_saat"), Plaka = Al(b, "plaka"), Sofor = Al(b, "sofor"), AlimNoktasi = Al(b, "alim_noktasi"),
            DoluKg = Sg.Sayi(Al(b, "brut_kg")), BosKg = Sg.Sayi(Al(b, "dara_kg")),
            Ambalaj = Al(b, "ambalaj") ?? "cuval", AmbalajAdedi = Tam(b, "ambalaj_adet"), AmbalajDara = Sg.Sayi(Al(b, "ambalaj_dara")),
            SinifKodu = Al(b, "sinif"), DepoId = Tam(b, "depo") is var d and > 0 ? d : null,
            SahitNumuneNo = Al(b, "sahit_numune"), Nakliye = Sg.Sayi(Al(b, "nakliye")) ?? 0m, Hamaliye = Sg.Sayi(Al(b, "hamaliye")) ?? 0m,
            MasrafKimde = Al(b, "masraf_kimde") == "uretici" ? "uretici" : "firma",
            BorsaTescil = Al(b, "borsa_tescil") == "1", BorsaTescilNo = Al(b, "borsa_tescil_no"), Not = Al(b, "not"),
            Eksper = Tam(b, "eksper") is var e and > 0 ? e : null, FiyatlamaSonTarih = Al(b, "fiyatlama_son_tarih"),
        };
#pragma warning restore CS8601
        // The pattern "is > 0" fails for null, zero or a negative tare, so the slip stays
        // "tartimda". A tare of 3200 gives "tamamlandi"; an empty or 0 tare gives "tartimda".
        g.Durum = g.BosKg is > 0 ? "tamamlandi" : "tartimda";
        // Values are read under the page parameter name but stored under the code. For example,
        // the number typed into "yabanci_madde" lands in g.Olcum["yabanci"]. Empty or non-numeric
        // entries are skipped.
        foreach (var kod in OlcumKodlari)
            if (Sg.Sayi(Al(b, OlcumParametresi(kod))) is decimal deger) g.Olcum[kod] = deger;
        // Only the product's own class codes are read. Grams that are zero or negative are
        // dropped, so Kalibre holds positive grams only. An emanet flag is recorded only for a
        // class whose grams were kept.
        if (KalibreGirilir(urun, b))
            foreach (var kod in Sg.Siniflar(urun))
                if (Sg.Sayi(Al(b, "kalibre_" + kod)) is decimal gram && gram > 0)
                {
                    g.Kalibre.Add((kod, gram));
                    if (Al(b, "kalibre_emanet_" + kod) == "1") g.KalibreEmanet.Add(kod);
                }
        return g;
    }

    /// <summary>Bekleyen fişi sayfanın girdisiyle tamamlar (boş tartım, ekspertiz ya da yönetici onayı); kalemler sırayla eski id'leriyle eşlenir.</summary>
    static long FisTamamla(Uygulama app, long fisId, Sg.AlimGirdisi g)
    {
        // The slip and its items are rebuilt entirely from the page input, not edited in place.
        var (fis, kalemler) = Sg.AlimHazirla(app, g);
        var eski = app.Kalemler("alim_fisi", fisId);
        // Ids are matched by position: the first new item takes the first existing item's id, and
        // so on. If the new list has more items than the old one, the extra items get no id.
        for (var i = 0; i < kalemler.Count && i < eski.Count; i++) kalemler[i]["id"] = eski[i].Id;
        return app.Kaydet("alim_fisi", fis, fisId, kalemler);
    }

    /// <summary>Kayıtlı fişin değerlerini sayfa parametrelerine yükler (bir kez; "yuklu" işareti).</summary>
    static void FisYukle(Uygulama app, Kayit f, Dictionary<string, string?> p)
    {
        // Null or empty record values are skipped, so they never write empty strings into the
        // parameters.
        void K(string a, object? d) { if (!Cevir.NullVeyaBos(d)) p[a] = Cevir.Metin(d); }
        // These pairs map page parameter to record field. The names differ in places: brut_kg
        // comes from dolu_tarti_kg and dara_kg from bos_tarti_kg, the reverse of Girdi's mapping.
        foreach (var (a, alan) in new[] { ("cari", "cari_id"), ("urun", "urun_id"), ("alim_turu", "alim_turu"), ("tarih_saat", "tarih_saat"), ("plaka", "plaka"), ("sofor", "sofor"), ("alim_noktasi", "alim_noktasi"),
            ("brut_kg", "dolu_tarti_kg"), ("dara_kg", "bos_tarti_kg"), ("ambalaj", "ambalaj"), ("ambalaj_adet", "ambalaj_adedi"), ("sahit_numune", "sahit_numune_no"), ("nakliye", "nakliye_masraf"),
            ("hamaliye", "hamaliye_masraf"), ("masraf_kimde", "masraf_kimde"), ("borsa_tescil_no", "borsa_tescil_no"), ("not", "not"), ("eksper", "eksper"), ("fiyatlama_son_tarih", "fiyatlama_son_tarih") })
            K(a, f[alan]);
        // The flag is written only when the record holds 1; Onay treats a missing key as
        // unchecked.
        if (f.Tam("borsa_tescil") == 1) p["borsa_tescil"] = "1";
        var urun = app.Bul("urun", f.Tam("urun_id"));
        // The packaging tare is loaded only when it differs from Sg.Dara for the product and
        // package. When they are equal, the field stays empty, which matches the form label's
        // "boşsa ürününki".
        if (urun != null && !Cevir.NullVeyaBos(f["ambalaj_dara_kg"]) && f.Ondalik("ambalaj_dara_kg") != Sg.Dara(urun, f.Metin("ambalaj"))) K("ambalaj_dara", f["ambalaj_dara_kg"]);
        var olcum = Sg.OlcumCoz(f["olcum_json"]);
        // Measurements from olcum_json are written first.
        foreach (var kod in OlcumKodlari) K(OlcumParametresi(kod), Sg.JsonSayi(olcum[kod]));
        // These record columns fill only parameters that are still absent, so a value from
        // olcum_json takes precedence.
        foreach (var (a, alan) in new[] { ("nem", "nem"), ("so2", "so2"), ("yabanci_madde", "yabanci_madde"), ("randiman", "randiman") })
            if (!p.ContainsKey(a)) K(a, f[alan]);
        var kalibre = Sg.Kalibre(olcum);
        // Any calibre entry sets kalibre_kaydi. The calibre inputs then show even for a product
        // that is not priced by calibre.
        foreach (var (kal, gram) in kalibre) { K("kalibre_" + kal, gram); p["kalibre_kaydi"] = "1"; }
        var kalemler = app.Kalemler("alim_fisi", f.Id);
        // The depot and the class come from the first item only.
        if (kalemler.Count > 0) K("depo", kalemler[0]["depo_id"]);
        // The class is skipped when the product is calibre-priced and calibre data exists, because
        // the classes then come from the calibre entries.
        if (kalemler.Count > 0 && !(KalibreFiyatli(urun) && kalibre.Count > 0)) K("sinif", kalemler[0]["sinif_kodu"]);
        if (f.Metin("alim_turu") == "karma")
        {
            // For a karma slip, the calibre path restores the per-class emanet checkboxes.
            // Otherwise the emanet share is the sum of pay_yuzde over emanet items, so two emanet
            // items at 30 and 20 give 50.
            if (KalibreFiyatli(urun) && kalibre.Count > 0)
                foreach (var k in kalemler.Where(k => k.Tam("emanet") == 1)) p["kalibre_emanet_" + k.Metin("sinif_kodu")] = "1";
            else K("emanet_yuzde", kalemler.Where(k => k.Tam("emanet") == 1).Sum(k => k.Ondalik("pay_yuzde")));
        }
        // The marker is set last, so Ciz does not reload the slip on later redraws and overwrite
        // the user's edits.
        p["yuklu"] = f.Id.ToString(Sg.Inv);
    }

    /// <summary>Ürünün ekspertiz girdileri: kriterleri (Sg.Kriterler; oranı sayımdan çıkanlar adet girdisiyle) ve ekspertiz şablonunun sayım girdileri.</summary>
    static List<(string Anahtar, string Etiket, string? Birim)> OlcumGirdileri(Uygulama app, Kayit? urun)
    {
        // List order becomes the layout order of the inspection form.
        var l = new List<(string Anahtar, string Etiket, string? Birim)>();
        if (urun == null) return l;
        // Ekle skips a parameter key already present. This way, repeated Numune calls add
        // numune_gram and tane_sayisi only once.
        void Ekle(string kod, string etiket, string? birim = null) { var a = OlcumParametresi(kod); if (!l.Exists(x => x.Anahtar == a)) l.Add((a, etiket, birim)); }
        void Numune() { Ekle("numune_gram", "Numune", "g"); Ekle("tane_adet", "Numunedeki tane", "adet"); }
        foreach (var k in Sg.Kriterler(app, urun.Id))
        {
            var kod = k.Metin("kod");
            switch (kod)
            {
                // The count field key is the code plus "_adet", for example "citlak_adet", and it
                // is preceded by the sample gram and grain count fields.
                case "citlak" or "kapali" or "bos": Numune(); Ekle(kod + "_adet", Sg.KodAdi(app, kod), "adet"); break;
                case "tane100": Numune(); break;
                case "randiman": Numune(); Ekle("ic_gram", "İç", "g"); break;
                // Other criteria take their own code, with unit mg/kg for so2 and % for all
                // others.
                default: Ekle(kod, Sg.KodAdi(app, kod), kod == "so2" ? "mg/kg" : "%"); break;
            }
        }
        // Sun-dried products always get the so2 field. If so2 is already a criterion, the
        // duplicate check in Ekle prevents a second field.
        if (urun.Metin("form") == "gun_kurusu") Ekle("so2", Sg.KodAdi(app, "so2"), "mg/kg");   // Sg.Ekspertiz'in kükürtsüz eşiği
        switch (urun.Metin("ekspertiz_sablonu"))
        {
            case "fistik_randiman": Numune(); Ekle("ic_gram", "İç", "g"); break;   // randıman (iç oranı) fiyatı
            case "uzum_tane": Numune(); break;                                    // 100 gramdaki tane sayısı
            // This template adds only the grain count, without the sample gram field.
            case "kayisi_kalibre": Ekle("tane_adet", "Numunedeki tane", "adet"); break;
        }
        return l;
    }

    /// <summary>
    /// The field must exist in alim_fisi with a non-null option list; the null-forgiving operator
    /// does not check this.
    /// </summary>
    static IEnumerable<SecimOgesi> Secenekler(Uygulama app, string alan) =>
        app.Varlik("alim_fisi").Alanlar[alan].Secenekler!.Select(x => new SecimOgesi(x.Key, x.Value));

    /// <summary>
    /// An empty value removes the key rather than storing "", so Al returns null for it afterwards.
    /// </summary>
    static void Koy(Dictionary<string, string?> p, string a, string? d) { if (string.IsNullOrWhiteSpace(d)) p.Remove(a); else p[a] = d.Trim(); }

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var p = b.Parametreler;
        var fis = Tam(b, "fis") is var fid and > 0 ? app.Bul("alim_fisi", fid) : null;
        // A slip is loaded only when its id differs from the "yuklu" marker, which means once per
        // opened slip.
        if (fis != null && Al(b, "yuklu") != fis.Id.ToString(Sg.Inv)) FisYukle(app, fis, p);
        var sayfa = Ui.Dikey(16, Ui.Kart(UstSatir(app, b, fis)));
        // SonKart returns null for an unknown id, and nothing is added in that case.
        if (Tam(b, "son") is var son and > 0 && SonKart(app, b, son) is { } sonKart) sayfa.Children.Add(sonKart);
        if (Al(b, "hata") is { } hata) sayfa.Children.Add(Ui.Uyari(hata, "hata"));
        // Slips in any other status get a read-only notice and an early return, so none of the
        // form is built.
        if (fis != null && fis.Metin("durum") is not ("tartimda" or "onay_bekliyor"))
        {
            var id = fis.Id;
            sayfa.Children.Add(Ui.Kart(Ui.Uyari(fis.Metin("fis_no") + " " + app.Goster("alim_fisi", "durum", fis["durum"]) + "; kantar ekranından değiştirilemez, düzeltme kayıt formundan yapılır.", "bilgi",
                Ui.Buton("Fişi aç", "hayalet", "goz", () => Gezgin.Ac("alim_fisi", id)))));
            return sayfa;
        }

        // Each field helper below adds one writer here. FormuYaz runs them all, copying every
        // field's current value into the parameters.
        var yazicilar = new List<Action>();
        void FormuYaz() { foreach (var y in yazicilar) y(); }
        // This order matters: values are saved first, then the error is cleared, then the page
        // redraws from the parameters.
        void Yenile() { FormuYaz(); p.Remove("hata"); b.Yenile(); }
        SayiAlani Sayi(string a, string etiket, int basamak = 2, string? birim = null)
        {
            var s = Ui.Sayi(etiket, Sg.Sayi(Al(b, a)), basamak, birim);
            s.SabitBasamak = false;
            // The invariant culture keeps the decimal point, so Sg.Sayi can read the value back on
            // the next draw. A null value removes the key.
            yazicilar.Add(() => Koy(p, a, s.Deger?.ToString(Sg.Inv)));
            return s;
        }
        MetinAlani Metin(string a, string etiket, string? ornek = null)
        {
            var m = Ui.Metin(etiket, Al(b, a), ornek);
            yazicilar.Add(() => Koy(p, a, m.Deger));
            return m;
        }
        SecimAlani Secim(string a, string etiket, IEnumerable<SecimOgesi> ogeler, string? bos = null, string? vars = null)
        {
            // The stored parameter wins; the default vars applies only when the parameter is
            // absent.
            var s = Ui.Secim(etiket, ogeler, Al(b, a) ?? vars, bos);
            yazicilar.Add(() => Koy(p, a, s.SeciliDeger));
            return s;
        }
        OnayAlani Onay(string a, string etiket)
        {
            var o = Ui.OnayKutusu(etiket, Al(b, a) == "1");
            // Unchecking removes the key instead of storing "0", which is why every test compares
            // with "1".
            yazicilar.Add(() => Koy(p, a, o.Deger ? "1" : null));
            return o;
        }

        var urun = Tam(b, "urun") is var uid and > 0 ? app.Bul("urun", uid) : null;
        var tur = Al(b, "alim_turu") ?? "fiyatli";
        var cariler = app.Listele("cari", new Kosul { ["tur"] = new[] { "uretici", "tuccar" }, ["aktif !="] = 0 }, "unvan ASC");
        if (Tam(b, "cari") is var cid and > 0 && !cariler.Exists(c => c.Id == cid) && app.Bul("cari", cid) is { } seciliCari) cariler.Insert(0, seciliCari);
        var urunler = app.Listele("urun", new Kosul { ["tur"] = "ham", ["aktif !="] = 0 }, "ad ASC");
        if (urun != null && !urunler.Exists(u => u.Id == urun.Id)) urunler.Insert(0, urun);

        var cariSec = Secim("cari", "Üretici", cariler.Select(c => new SecimOgesi(c.Id.ToString(Sg.Inv), c.Metin("unvan") + (Sg.KoyMetni(c) is { Length: > 0 } koy ? " · " + koy : ""))), "Üretici seçin");
        var urunSec = Secim("urun", "Ürün", urunler.Select(u => new SecimOgesi(u.Id.ToString(Sg.Inv), u.Metin("ad"))), "Ürün seçin");
        urunSec.Degisti += (_, _) =>
        {
            // Other typed values are saved before the product-specific keys are dropped.
            FormuYaz();
            // Yeni ürünün göstermediği ölçüm, sınıf ve kalibre değerleri taşınmaz.
            var kalan = OlcumGirdileri(app, Cevir.SayisalMi(urunSec.SeciliDeger) ? app.Bul("urun", Cevir.Tam(urunSec.SeciliDeger)) : null).Select(x => x.Anahtar).ToHashSet();
            // Measurement parameters that the new product's inputs do not include are removed.
            // Every key starting with "kalibre_" is removed too, including kalibre_kaydi and the
            // emanet flags.
            foreach (var a in OlcumKodlari.Select(OlcumParametresi).Where(a => !kalan.Contains(a))) p.Remove(a);
            foreach (var a in p.Keys.Where(a => a.StartsWith("kalibre_", StringComparison.Ordinal)).ToList()) p.Remove(a);
            p.Remove("sinif"); p.Remove("ambalaj_dara"); p.Remove("hata");
            // This calls b.Yenile directly instead of the local Yenile. The local Yenile would run
            // FormuYaz again, and the still-existing fields would write the removed keys back.
            b.Yenile();
        };
        var turSec = Secim("alim_turu", "Alım türü", Secenekler(app, "alim_turu"), null, "fiyatli");
        // A change of purchase type redraws the page, because the emanet share and the calibre
        // emanet checkboxes depend on the type.
        turSec.Degisti += (_, _) => Yenile();
        var depolar = app.Listele("depo", new Kosul { ["aktif !="] = 0 }, "ad ASC");

        var kimlik = new List<(UIElement, AlanGenisligi)> { (cariSec, AlanGenisligi.Yarim), (urunSec, AlanGenisligi.Yarim), (turSec, AlanGenisligi.Ucte) };
        if (tur == "karma" && !KalibreFiyatli(urun)) kimlik.Add((Sayi("emanet_yuzde", "Emanet payı", 0, "%"), AlanGenisligi.Ucte));
        kimlik.Add((Secim("depo", "Depo", depolar.Select(x => new SecimOgesi(x.Id.ToString(Sg.Inv), x.Metin("ad"))), "Varsayılan depo"), AlanGenisligi.Ucte));
        kimlik.Add((Metin("plaka", "Plaka", "ör. 44 AFK 512"), AlanGenisligi.Ucte));
        kimlik.Add((Metin("sofor", "Şoför"), AlanGenisligi.Ucte));
        kimlik.Add((Metin("alim_noktasi", "Alım noktası", "ör. Merkez kantar"), AlanGenisligi.Ucte));

        var tartim = Ui.Form((Sayi("brut_kg", "Dolu tartım", 0, "kg"), AlanGenisligi.Ceyrek), (Sayi("dara_kg", "Boş tartım (dara)", 0, "kg"), AlanGenisligi.Ceyrek),
            (Secim("ambalaj", "Ambalaj", Secenekler(app, "ambalaj"), null, "cuval"), AlanGenisligi.Ceyrek),
            (Sayi("ambalaj_adet", "Ambalaj adedi", 0, "adet"), AlanGenisligi.Ceyrek), (Sayi("ambalaj_dara", "Ambalaj darası (boşsa ürününki)", 2, "kg/adet"), AlanGenisligi.Yarim));

        // One numeric field is added per OlcumGirdileri entry. The list is empty when no product
        // is chosen.
        var ekspertiz = OlcumGirdileri(app, urun).Select(x => ((UIElement)Sayi(x.Anahtar, x.Etiket, 2, x.Birim), AlanGenisligi.Ceyrek)).ToList();
        ekspertiz.Add((Metin("sahit_numune", "Şahit numune no"), AlanGenisligi.Ceyrek));

        var siniflar = Sg.Siniflar(urun);
        var sinif = new List<(UIElement, AlanGenisligi)>();
        if (KalibreGirilir(urun, b))
            foreach (var kod in siniflar)
            {
                sinif.Add((Sayi("kalibre_" + kod, "Kalibre " + kod, 0, "g"), AlanGenisligi.Ceyrek));
                if (tur == "karma" && KalibreFiyatli(urun)) sinif.Add((Onay("kalibre_emanet_" + kod, "Kalibre " + kod + " emanet"), AlanGenisligi.Ceyrek));
            }
        // Class selection appears only for products not priced by calibre. When kalibre_kaydi is
        // "1", it can appear alongside the calibre fields.
        if (!KalibreFiyatli(urun) && siniflar.Count > 0)
            sinif.Add((Secim("sinif", "Sınıf", siniflar.Select(s => new SecimOgesi(s, s)), "Sınıf seçin"), AlanGenisligi.Ucte));

        var masraf = Ui.Form((Sayi("nakliye", "Nakliye", 2, "₺"), AlanGenisligi.Ceyrek), (Sayi("hamaliye", "Hamaliye", 2, "₺"), AlanGenisligi.Ceyrek),
            (Secim("masraf_kimde", "Masraf kimde", Secenekler(app, "masraf_kimde"), null, "firma"), AlanGenisligi.Ceyrek),
            (Onay("borsa_tescil", "Borsada tescil edilecek"), AlanGenisligi.Ceyrek), (Metin("borsa_tescil_no", "Borsa tescil no"), AlanGenisligi.Ucte), (Metin("not", "Not"), AlanGenisligi.Tam));

        // This uses the same rule as Girdi's Durum, so the button's label and style match the
        // status that saving will produce.
        var bosVar = Sg.Sayi(Al(b, "dara_kg")) is > 0;
        // An approval-pending slip gets a label that depends on Sg.Yetkili. Otherwise a tare
        // completes the slip; without a tare, a new slip saves the loaded weighing and an existing
        // slip is updated.
        var kaydetMetni = fis?.Metin("durum") == "onay_bekliyor" ? (Sg.Yetkili(app) ? "Onayla ve tamamla" : "Kaydet (yönetici onayına)")
            : bosVar ? "Kaydet ve tamamla" : fis == null ? "Dolu tartımı kaydet (tartımda)" : "Güncelle (tartımda)";
        // The preview flag lives in the parameters, so the preview stays visible across later
        // redraws.
        var hesapla = Ui.Buton("Hesapla ve önizle", "ikincil", "hesap", () => { FormuYaz(); p["onizleme"] = "1"; p.Remove("hata"); b.Yenile(); });
        // This uses the slip found during this draw. A null slip creates a new record, and a
        // non-null one completes that slip.
        var kaydet = Ui.Buton(kaydetMetni, bosVar ? "basari" : "ana", bosVar ? "tik" : "kaydet", () => { FormuYaz(); Kaydet(app, b, fis); });

        var form = Ui.Dikey(12,
            fis == null ? null : Ui.Uyari(fis.Metin("fis_no") + (fis.Metin("durum") == "onay_bekliyor"
                ? ": red sınırı aşıldı, fiyatlı alım yönetici onayı bekliyor." + (Sg.Yetkili(app) ? " Değerleri kontrol edip onaylayın." : "")
                : ": boş tartım bekliyor. Dara ve ekspertiz değerlerini girip tamamlayın."), fis.Metin("durum") == "onay_bekliyor" ? "uyari" : "bilgi"),
            Ui.UstBaslik("Üretici ve ürün"), Ui.Form(kimlik.ToArray()),
            Ui.UstBaslik("Tartım"), tartim,
            urun == null ? null : Ui.UstBaslik("Ekspertiz" + (urun.Metin("ekspertiz_sablonu") is { Length: > 0 } sablon ? " · " + app.Goster("urun", "ekspertiz_sablonu", sablon) : "")),
            urun == null ? Ui.Ipucu("Ekspertiz kriterleri ürün seçilince gelir.") : Ui.Form(ekspertiz.ToArray()),
            sinif.Count == 0 ? null : Ui.UstBaslik(KalibreGirilir(urun, b) ? "Kalibre dağılımı (numune gramı)" : "Sınıf"),
            sinif.Count == 0 ? null : Ui.Form(sinif.ToArray()),
            Ui.UstBaslik("Masraf ve borsa"), masraf,
            Ui.Yatay(8, hesapla, kaydet),
            Ui.Ipucu("Boş tartım girilmezse fiş \"tartımda\" kaydedilir; araç boşaltıp döndüğünde bekleyen tartımlardan açılıp tamamlanır. Tartımlar kantar bölüntüsüne yuvarlanır."));

        // The preview shows when any of the three flags is "1".
        bool onizle = b.Al("onizleme") == "1" || b.Al("fiyat_hesapla") == "1" || b.Al("ekspertiz") == "1";
        var sag = onizle && urun != null ? Onizleme(app, b, urun) : Ui.Bos(urun == null ? "Ürün seçin." : "Değerleri girip \"Hesapla ve önizle\"ye basın.", "terazi");
        sayfa.Children.Add(IkiSutun(Ui.Kart(form, fis == null ? "Yeni alım (kantar + ekspertiz)" : fis.Metin("fis_no") + " · " + (fis.Metin("plaka") is { Length: > 0 } pl ? pl : "plakasız")),
            Ui.Kart(sag, "Önizleme", null, "Kaydetmeden önce: net ve ödenecek kg, fiyat dökümü, kesintiler ve makbuz."), 440));
        return sayfa;
    }

    /// <summary>Bekleyen tartımlar, yeni alım ve günün fiyat listesi (yoksa dünküden yüzdeyle kopya).</summary>
    static UIElement UstSatir(Uygulama app, SayfaBaglami b, Kayit? fis)
    {
        // Lists at most 50 pending slips, oldest first.
        var bekleyen = app.Listele("alim_fisi", new Kosul { ["durum"] = new[] { "tartimda", "onay_bekliyor" } }, "tarih_saat ASC", 50);
        var sec = Ui.Secim("Bekleyen tartım", bekleyen.Select(f => new SecimOgesi(f.Id.ToString(Sg.Inv),
            f.Metin("fis_no") + " · " + f.Metin("plaka") + " · " + app.GorunumAdi("cari", f.Tam("cari_id")) + " · " + app.Goster("alim_fisi", "durum", f["durum"]))),
            fis?.Id.ToString(Sg.Inv), bekleyen.Count == 0 ? "Bekleyen tartım yok" : bekleyen.Count + " fiş bekliyor");
        sec.Width = 460;
        // All parameters are cleared, including "yuklu", so the chosen slip is loaded fresh.
        // Picking the placeholder, which is not numeric, leaves an empty new form.
        sec.Degisti += (_, _) => { b.Parametreler.Clear(); if (Cevir.SayisalMi(sec.SeciliDeger)) b.Parametreler["fis"] = sec.SeciliDeger; b.Yenile(); };
        var yeni = Ui.Buton("Yeni alım", "ana", "ekle", () => { b.Parametreler.Clear(); b.Yenile(); });
        yeni.VerticalAlignment = VerticalAlignment.Bottom;
        return Ui.Dikey(10, Ui.Yatay(10, sec, yeni), ListeKopyalama(app, b));
    }

    /// <summary>Geçerli liste bugünün değilse: yüzdeyle bugüne kopyalama (Sg.ListeKopyala).</summary>
    static UIElement ListeKopyalama(Uygulama app, SayfaBaglami b)
    {
        // There are four outcomes. With no published list, the page shows a warning. With today's
        // list, it shows a hint. Without write permission, it shows a warning only. Otherwise it
        // shows the copy controls.
        var liste = Sg.GecerliListe(app);
        if (liste == null) return Ui.Uyari("Yayında fiyat listesi yok; fiyatlı alımın fiyatı hesaplanamaz. Önce günün fiyat listesini yayınlayın.");
        var baslik = liste.Metin("liste_no") + " (" + Tr.TarihBicim(liste["tarih"]) + ")";
        if (liste.Metin("tarih") == Tr.Bugun()) return Ui.Ipucu("Günün fiyat listesi: " + baslik);
        if (!app.Kimlik.Izin("fiyat_listesi", "yaz")) return Ui.Uyari("Bugünün fiyat listesi yayınlanmadı; geçerli liste " + baslik + ".");
        var oran = Ui.Sayi("Değişim", 0m, 2, "%");
        oran.SabitBasamak = false;
        oran.Width = 150;
        var kopyala = Ui.Buton("Bugüne kopyala ve yayınla", "ikincil", "yuzde", () =>
        {
            long yeni = 0;
            // An empty percentage field counts as a 0% change.
            var o = oran.Deger ?? 0m;
            // When Dene returns false, the method returns without a notification or redraw. The
            // new list id is set inside the lambda.
            if (!KayitIslemleri.Dene(app, () => yeni = Sg.ListeKopyala(app, o))) return;
            app.Bildir("basari", app.Bul("fiyat_listesi", yeni)?.Metin("liste_no") + " yayınlandı: " + liste.Metin("liste_no") + " listesinden " + Sg.Isaret(o, 1) + "%.");
            KayitIslemleri.Duyur("fiyat_listesi", yeni);
            b.Yenile();
        });
        kopyala.VerticalAlignment = VerticalAlignment.Bottom;
        return Ui.Dikey(8, Ui.Uyari("Bugünün fiyat listesi yayınlanmadı; geçerli liste " + baslik + ". Yüzdeyle bugüne kopyalayabilirsiniz."), Ui.Yatay(8, oran, kopyala));
    }

    /// <summary>Kaydetmeden önce hesap: Sg.AlimHazirla + Sg.AlimDegerle (kayıtla aynı yol), fiyatlıysa makbuz kesintileri.</summary>
    static UIElement Onizleme(Uygulama app, SayfaBaglami b, Kayit urun)
    {
        // Girdi is the same input that Kaydet uses, so the preview and the save compute from the
        // same values.
        var g = Girdi(app, b);
        Sg.AlimDegeri d;
        // Only Hata is caught and shown in place of the preview; other exceptions propagate.
        try { var (fis, kalemler) = Sg.AlimHazirla(app, g); d = Sg.AlimDegerle(app, fis, kalemler); }
        catch (Hata e) { return Ui.Uyari(Sg.HataMetni(e), "hata"); }
        // Money values show when Sg.ParaGorur allows it or the user has the "kantar" role.
        // Otherwise the page shows "—" in their place.
        bool para = Sg.ParaGorur(app) || app.Kimlik.RolIzinli("kantar");
        bool tartimda = g.Durum == "tartimda";   // boş tartım yok: kg ve tutar henüz anlamsız, yalnız ekspertiz etkisi gösterilir
        var f = d.Fis;
        var kutu = Ui.Dikey(12, tartimda
            ? Ui.Uyari("Boş tartım girilmedi: fiş \"tartımda\" kaydedilir; net, ödenecek kg ve tutar boş tartımla hesaplanır.", "bilgi")
            : Ui.DengeliIzgara([
                Ui.Istatistik("Net", Sg.Kg(f.Ondalik("net_kg")), "terazi", "mavi", "Araç net " + Sg.Kg(d.AracNet)),
                Ui.Istatistik("Ödenecek", Sg.Kg(f.Ondalik("odenecek_kg")), "kutu", "yesil", "Nem düz. " + Sg.Kg(f.Ondalik("nem_duzeltilmis_kg"))),
                Ui.Istatistik("Fiyatlı tutar", para ? Tr.ParaBicim(f["brut_tutar"]) : "—", "para", "turuncu", "Kalite " + Sg.Isaret(f.Ondalik("kalite_duzeltme_yuzde"), 2) + "%"),
                Ui.Istatistik("Emanet", Sg.Kg(f.Ondalik("emanet_kg")), "saat", "mor", para && d.EmanetDeger > 0 ? "Tahmini " + Tr.ParaBicim(d.EmanetDeger) : null)], 2, 10, 160));
        // Distinct removes messages that appear more than once.
        foreach (var h in d.Hatalar.Distinct()) kutu.Children.Add(Ui.Uyari(h, "hata"));
        foreach (var u in d.Uyarilar.Distinct()) kutu.Children.Add(Ui.Uyari(u, "uyari"));
        // The inspection table is added only when there are rows.
        if (d.Eks is { Satirlar.Count: > 0 } eks)
            kutu.Children.Add(Ui.Tablo(["Kriter", new TabloSutunu("Ölçüm", true), "Standart", new TabloSutunu("Etki", true)],
                eks.Satirlar.Select(s => (object?[])[s.Ad, Tr.SayiBicim(s.Olcum, 2), s.Aralik, s.Red ? Ui.Rozet("RED", "kirmizi", true) : s.Etki != 0 ? Sg.Isaret(s.Etki, 2) + s.Birim : "—"]).ToList()));
        // A slip still being weighed stops after the inspection part, because item kilograms and
        // amounts need the tare.
        if (tartimda) return kutu;
        kutu.Children.Add(Ui.Tablo(["Sınıf", new TabloSutunu("Pay", true), new TabloSutunu("Kg", true), new TabloSutunu("Birim", true), new TabloSutunu("Tutar", true)],
            d.Kalemler.Select(k => (object?[])[k.Metin("sinif_kodu") is { Length: > 0 } s ? s : "—", "%" + Tr.SayiBicim(k["pay_yuzde"], 1), Tr.SayiBicim(k["odenecek_kg"], 0),
                para ? Tr.ParaBicim(k["birim_fiyat"]) : "—", k.Tam("emanet") == 1 ? Ui.Rozet("Emanet" + (para ? " · " + Tr.ParaBicim(k["tahmini_tutar"]) : ""), "mor") : para ? Tr.ParaBicim(k["tutar"]) : "—"]).ToList()));
        var dokum = Ui.Dikey(3);
        for (var i = 0; i < d.Dokum.Count; i++)
            if (para || !d.Dokum[i].Contains('₺')) dokum.Children.Add(Ui.Yazi((i + 1) + ". " + d.Dokum[i], false, 12.5, false, true));
        kutu.Children.Add(Ui.Bolum("Fiyat hesabı dökümü", dokum));
        // A cari id of 0 means none was selected.
        var cari = g.CariId == 0 ? null : app.Bul("cari", g.CariId);
        var brut = f.Ondalik("brut_tutar");
        // Receipt deductions appear only with money permission, a known cari and a positive gross
        // amount.
        if (para && cari != null && brut > 0)
        {
            if (Sg.FaturaliMi(cari))
                kutu.Children.Add(Ui.Uyari("Tüccar / VKN'li cari: müstahsil makbuzu ve stopaj yok; tutar faturalı alım alacağı olarak yazılır.", "bilgi"));
            else
            {
                var m = Sg.MakbuzHesap(app, cari, brut, g.BorsaTescil, d.UreticiMasraf);
                kutu.Children.Add(Ui.Bolum("Makbuz kesintileri", SgArayuz.TekSutunTanim(
                    ("Brüt bedel", Tr.ParaBicim(brut)),
                    ("Stopaj (%" + Tr.SayiBicim(m.StopajOrani, 2) + ")", "− " + Tr.ParaBicim(m.Stopaj)),
                    ("SGK kesintisi (%" + Tr.SayiBicim(m.SgkOrani, 2) + ")", "− " + Tr.ParaBicim(m.SgkKesinti)),
                    ("Borsa (binde " + Tr.SayiBicim(m.BorsaBinde, 2) + ")", "− " + Tr.ParaBicim(m.BorsaKesinti)),
                    ("Üreticiye yansıyan masraf", "− " + Tr.ParaBicim(m.DigerKesinti)),
                    ("Net tutar", Ui.Kalin(Tr.ParaBicim(m.NetTutar))),
                    ("Önerilen mahsup", Tr.ParaBicim(m.MahsupTutar)),
                    ("Ödenecek nakit", Ui.Kalin(Tr.ParaBicim(m.OdenecekNakit))))));
            }
        }
        return kutu;
    }

    /// <summary>Kayıt: yeni fiş Sg.AlimOlustur ile, bekleyen fiş app.Kaydet ile (kalemleriyle); ret (Hata) sayfada gösterilir.</summary>
    static void Kaydet(Uygulama app, SayfaBaglami b, Kayit? fis)
    {
        // This runs after FormuYaz in the button handler, so it reads the values just typed.
        var g = Girdi(app, b);
        var p = b.Parametreler;
        long id;
        // A null slip creates a new one; otherwise the pending slip is completed with its existing
        // item ids.
        try { id = fis == null ? Sg.AlimOlustur(app, g) : FisTamamla(app, fis.Id, g); }
        catch (Hata e)
        {
            // The parameters are not cleared on error, so the form redraws with its values and the
            // error shown above it.
            p["hata"] = Sg.HataMetni(e);
            app.Bildir("hata", p["hata"]!);
            b.Yenile();
            return;
        }
        // The record may be missing. The message then falls back to empty text and 0 kg.
        var k = app.Bul("alim_fisi", id);
        app.Bildir("basari", k?.Metin("fis_no") + " " + (k?.Metin("durum") == "tartimda" ? "dolu tartımla kaydedildi; boş tartım bekleniyor."
            : app.Goster("alim_fisi", "durum", k?["durum"]) + ": net " + Sg.Kg(k?.Ondalik("net_kg") ?? 0) + ", ödenecek " + Sg.Kg(k?.Ondalik("odenecek_kg") ?? 0) + "."));
        KayitIslemleri.Duyur("alim_fisi", id);
        KayitIslemleri.Duyur("parti");
        KayitIslemleri.Duyur("makbuz");
        KayitIslemleri.Duyur("cari_hareket");
        // Everything except "son" is cleared. The next draw therefore shows an empty new form with
        // the saved-slip card above it.
        p.Clear();
        p["son"] = id.ToString(Sg.Inv);
        b.Yenile();
    }

    /// <summary>Son kaydedilen fiş: belgeleri (alim-fisi, alim-fisi-80, ekspertiz-tutanagi) ve bekliyorsa boş tartıma dönüş.</summary>
    static UIElement? SonKart(Uygulama app, SayfaBaglami b, long id)
    {
        var f = app.Bul("alim_fisi", id);
        if (f == null) return null;
        var durum = f.Metin("durum");
        // Both "tamamlandi" and "onay_bekliyor" have a tare, so net and payable kilograms are
        // meaningful for them. Other statuses show only the loaded weight.
        bool tartildi = durum is "tamamlandi" or "onay_bekliyor";
        return Ui.Kart(Ui.Dikey(10,
            Ui.Ipucu(app.GorunumAdi("cari", f.Tam("cari_id")) + " · " + app.GorunumAdi("urun", f.Tam("urun_id")) + " · " + f.Metin("plaka")
                + (tartildi ? " · net " + Sg.Kg(f.Ondalik("net_kg")) + " · ödenecek " + Sg.Kg(f.Ondalik("odenecek_kg")) : " · dolu " + Sg.Kg(f.Ondalik("dolu_tarti_kg")))),
            Ui.Yatay(8,
                durum != "iptal" ? Ui.Buton("Alım fişi", "hayalet", "yazdir", () => Gezgin.Yazdir("alim_fisi", id, "alim-fisi")) : null,
                tartildi ? Ui.Buton("Fiş (80 mm)", "hayalet", "yazdir", () => Gezgin.Yazdir("alim_fisi", id, "alim-fisi-80")) : null,
                tartildi ? Ui.Buton("Ekspertiz tutanağı", "hayalet", "belge", () => Gezgin.Yazdir("alim_fisi", id, "ekspertiz-tutanagi")) : null,
                Ui.Buton("Fişi aç", "hayalet", "goz", () => Gezgin.Ac("alim_fisi", id)),
                durum == "tartimda" ? Ui.Buton("Boş tartımı gir", "ikincil", "terazi", () => { b.Parametreler.Clear(); b.Parametreler["fis"] = id.ToString(Sg.Inv); b.Yenile(); }) : null)),
            f.Metin("fis_no") + " kaydedildi — " + app.Goster("alim_fisi", "durum", f["durum"]));
    }

    /// <summary>İki sütun: sağdaki verilen genişlikte (yoksa eşit paylaşılır).</summary>
    public static UIElement IkiSutun(UIElement sol, UIElement sag, double? sagGenislik = null)
    {
        // The layout has three columns: the left takes the remaining width, a fixed 16-unit gap
        // follows, and the right is fixed or equal to the left. Ciz passes 440.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = sagGenislik is { } w ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
        // No column is set on sol, so it stays in column 0.
        Grid.SetColumn(sag, 2);
        g.Children.Add(sol);
        g.Children.Add(sag);
        return g;
    }
}
