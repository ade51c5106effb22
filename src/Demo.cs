/*
 * Fills every module with about two months of connected sample records: users, depots, facility
 * tracking, parties of several types, then a day-by-day season of price lists, purchase receipts,
 * advances, processing, lab analyses, contracts, shipments, payments and weekly closings, and
 * finally receipt-voucher and exchange-registration follow-ups. Each step runs under G, which pins
 * the application clock to a chosen day and hour so the records carry back-dated timestamps. Most
 * steps also go through Dene, so a step rejected by a business rule is logged and skipped and the
 * run goes on. Yukle must be called first, because it sets the static state (_app, _bugun,
 * _eksper) that every helper reads.
 */
using System.Data;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SergiPro;

/// <summary>Geliştirme/deneme için tek seferlik ÖRNEK VERİ — tüm modüller dolar (yaklaşık 60 gün).</summary>
public static class SgDemo
{
    /// <summary>
    /// Set by Yukle and read by every helper through the null-forgiving operator, so calling a
    /// helper before Yukle throws.
    /// </summary>
    private static Uygulama? _app = null;
    /// <summary>
    /// Anchor for all day offsets; G adds its day, hour and minute values to this snapshot of
    /// Saat.Bugun.
    /// </summary>
    private static DateTime _bugun;
    /// <summary>
    /// Collects the messages of steps that Dene caught; cleared at the start of each Yukle run and
    /// counted in the closing log line.
    /// </summary>
    private static readonly List<string> Hatalar = new();
    /// <summary>
    /// Id of the user created with the eksper role; Alim puts it on every purchase receipt.
    /// </summary>
    private static long? _eksper = null;
    /// <summary>
    /// Computes _bugun + gun days + saat hours + dk minutes, pins the clock there and runs a. The
    /// handle is disposed as soon as a returns. Example: G(-62, 8, 0, …) runs at _bugun minus 62
    /// days plus 8 hours.
    /// </summary>
    private static void G(int gun, int saat, int dk, Action a)
    { var s = _bugun.AddDays(gun).AddHours(saat).AddMinutes(dk); using var _ = Saat.Sabitle(s); a(); }
    /// <summary>
    /// Runs fn inside Db.KayitNoktasi and catches only Hata. On a catch it stores the message,
    /// writes a warning to the log and returns default, which is 0 for long results, so callers
    /// test the result against 0. Other exception types still propagate.
    /// </summary>
    private static T? Dene<T>(Func<T> fn)
    { try { return _app!.Db.KayitNoktasi(fn); } catch (Hata x) { Hatalar.Add(x.Message); _app!.GunlukYaz("Örnek veri uyarısı: " + Sg.HataMetni(x)); return default; } }
    /// <summary>
    /// Looks up a product id by its code; all product codes used below must already exist in urun.
    /// </summary>
    private static long Urun(string kod) => _app!.Db.DegerTam("SELECT `id` FROM `urun` WHERE `kod` = ?", kod);
    /// <summary>
    /// Looks up a depot id by code; the MRK depot must exist before Yukle runs, while AKC, ISL, SGK
    /// and LIS are created in the first G block.
    /// </summary>
    private static long Depo(string kod) => _app!.Db.DegerTam("SELECT `id` FROM `depo` WHERE `kod` = ?", kod);
    // ==============================================================
    // Ana ÖRNEK VERİ yükleyici
    // ==============================================================
    public static void Yukle(Uygulama app)
    {
        // Resets the shared state so a second run does not count errors from an earlier one.
        _app = app; _bugun = Saat.Bugun; Hatalar.Clear();
        // Remembered so the session can be switched back after the kantar user posts yesterday's
        // receipt near the end.
        var yonetici = app.Kimlik.Kullanici;
        // Creates six users, one per operational role; only the kantar, eksper and saha user ids
        // are kept, for receipts, measurements and field-buyer links.
        app.KullaniciOlustur("Elif Yıldırım", "muhasebe@demo.local", "Demo1234", "muhasebe");
        long uKantar = app.KullaniciOlustur("Murat Demirci", "kantar@demo.local", "Demo1234", "kantar");
        long uEksper = app.KullaniciOlustur("Hatice Kılınç", "eksper@demo.local", "Demo1234", "eksper");
        _eksper = uEksper;
        app.KullaniciOlustur("Serkan Aslan", "depo@demo.local", "Demo1234", "depo_isleme");
        app.KullaniciOlustur("Burcu Erdem", "ihracat@demo.local", "Demo1234", "satis_ihracat");
        long uSaha = app.KullaniciOlustur("Ramazan Doğan", "saha@demo.local", "Demo1234", "saha_alici");
        // ---- ilk kayıt anı: depolar ve tesis takip kayıtları (hareketlerden önce) ----
        G(-62, 8, 0, () =>
        {
            // The MRK depot is looked up, not created, and the next call passes its id so the
            // existing row receives name, capacity and fumigation fields.
            long merkez = Depo("MRK");
            app.Kaydet("depo", new Kayit { ["ad"] = "Merkez depo (Akçadağ yolu)", ["kapasite_kg"] = 900000m, ["adres"] = "Battalgazi / Malatya", ["son_fumigasyon"] = Tr.TarihEkle(Tr.Bugun(), -30, "day"), ["sonraki_fumigasyon"] = Tr.TarihEkle(Tr.Bugun(), 66, "day"), ["fumigasyon_ilaci"] = "Fosfin tablet · Malatya İlaçlama Ltd." }, merkez);
            // The remaining depots are new rows; receipts, transfers and shipments later refer to
            // them by code, so they must exist before the season loop.
            app.Kaydet("depo", new Kayit { ["kod"] = "AKC", ["ad"] = "Akçadağ alım noktası", ["tur"] = "sube", ["kapasite_kg"] = 250000m, ["adres"] = "Akçadağ / Malatya", ["aktif"] = 1 });
            app.Kaydet("depo", new Kayit { ["kod"] = "ISL", ["ad"] = "İşleme ambarı", ["tur"] = "isleme", ["kapasite_kg"] = 200000m, ["adres"] = "Organize Sanayi / Malatya", ["aktif"] = 1 });
            app.Kaydet("depo", new Kayit { ["kod"] = "SGK", ["ad"] = "Soğuk depo (fıstık)", ["tur"] = "soguk", ["kapasite_kg"] = 120000m, ["adres"] = "Organize Sanayi / Malatya", ["son_fumigasyon"] = Tr.TarihEkle(Tr.Bugun(), -55, "day"), ["sonraki_fumigasyon"] = Tr.TarihEkle(Tr.Bugun(), 59, "day"), ["fumigasyon_ilaci"] = "CO₂ ile atmosfer kontrolü", ["aktif"] = 1 });
            app.Kaydet("depo", new Kayit { ["kod"] = "LIS", ["ad"] = "Malatya lisanslı depo", ["tur"] = "lisansli", ["kapasite_kg"] = 500000m, ["adres"] = "Yeşilyurt / Malatya", ["aktif"] = 1 });
            // tesis takip — `Kaydet` (doğrulamadan geçirir)
            app.Kaydet("tesis_takip", new Kayit { ["ad"] = "60 ton köprü kantar", ["tur"] = "kantar_muayene", ["seri_no"] = "KNT-2019-0412", ["son_tarih"] = Tr.TarihEkle(Tr.Bugun(), -340, "day"), ["periyot_ay"] = 12, ["belge_no"] = "Damga 2025/118" });
            // Each tracked item stores a last date in the past and a period in months, for example
            // 340 days ago with a 12-month period, so the items sit at different distances from
            // their next due dates.
            app.Kaydet("tesis_takip", new Kayit { ["ad"] = "Tahıl ve kuru meyve nem ölçer", ["tur"] = "nem_olcer", ["seri_no"] = "NO-8841", ["son_tarih"] = Tr.TarihEkle(Tr.Bugun(), -150, "day"), ["periyot_ay"] = 6 });
            app.Kaydet("tesis_takip", new Kayit { ["ad"] = "Numune terazisi (0,01 g)", ["tur"] = "terazi", ["seri_no"] = "TRZ-552", ["son_tarih"] = Tr.TarihEkle(Tr.Bugun(), -200, "day"), ["periyot_ay"] = 12 });
            app.Kaydet("tesis_takip", new Kayit { ["ad"] = "Gıda işletmesi kayıt belgesi", ["tur"] = "gida_kayit", ["belge_no"] = "TR-44-K-001872", ["son_tarih"] = Tr.TarihEkle(Tr.Bugun(), -700, "day"), ["periyot_ay"] = 36 });
            app.Kaydet("tesis_takip", new Kayit { ["ad"] = "Lisanslı depo hizmet sözleşmesi", ["tur"] = "lisansli_depo", ["belge_no"] = "LD-2026-044", ["son_tarih"] = Tr.TarihEkle(Tr.Bugun(), -300, "day"), ["periyot_ay"] = 12 });
        });
        // ------------------------------------------------- cariler --
        var araci = new Dictionary<string, long>();
        var kayisiUretici = new List<long>();
        var fistikUretici = new List<long>();
        var uzumUretici = new List<long>();
        // Assigned inside the next G lambda; G runs its action at once, so later steps see the ids
        // filled in.
        long tuccarKayisi = 0, tuccarUzum = 0, musteriAnadolu = 0, musteriEge = 0, ihrAlman = 0, ihrKorfez = 0, labMalatya = 0, labIzmir = 0;
        // Local shorthand that returns the new cari id.
        long CariEkle(Kayit k) => app.Kaydet("cari", k);
        G(-62, 9, 0, () =>
        {
            // The three intermediaries use different commission methods, percentage and per-kg,
            // with values of 1.5, 0.40 and 1.
            araci["akcadag"] = CariEkle(new Kayit { ["unvan"] = "Hasan Öztürk (Akçadağ köy aracısı)", ["tur"] = "koy_aracisi", ["tckn_vkn"] = Demo.Tckn(), ["telefon"] = Demo.Telefon(), ["il"] = "Malatya", ["ilce"] = "Akçadağ", ["komisyon_yontemi"] = "yuzde", ["komisyon_degeri"] = 1.5m, ["saha_alici"] = uSaha, ["iban"] = Demo.Iban(), ["kvkk_onay"] = 1, ["whatsapp_izin"] = 1 });
            araci["darende"] = CariEkle(new Kayit { ["unvan"] = "Mehmet Ali Kaya (Darende köy aracısı)", ["tur"] = "koy_aracisi", ["tckn_vkn"] = Demo.Tckn(), ["telefon"] = Demo.Telefon(), ["il"] = "Malatya", ["ilce"] = "Darende", ["komisyon_yontemi"] = "kg_basi_tl", ["komisyon_degeri"] = 0.40m, ["iban"] = Demo.Iban(), ["kvkk_onay"] = 1 });
            araci["nizip"] = CariEkle(new Kayit { ["unvan"] = "İbrahim Şahin (Nizip fıstık aracısı)", ["tur"] = "koy_aracisi", ["tckn_vkn"] = Demo.Tckn(), ["telefon"] = Demo.Telefon(), ["il"] = "Gaziantep", ["ilce"] = "Nizip", ["komisyon_yontemi"] = "yuzde", ["komisyon_degeri"] = 1m, ["iban"] = Demo.Iban(), ["kvkk_onay"] = 1 });
            // Each tuple gives province, district, village, the intermediary key (null for none)
            // and whether the field buyer is linked. Three Akçadağ villages get both links, two
            // Darende villages get only the intermediary, and the other seven get neither.
            foreach (var (il, ilce, koy, arac, saha) in new[] { ("Malatya", "Akçadağ", "Ören", "akcadag", true), ("Malatya", "Akçadağ", "Kolköy", "akcadag", true), ("Malatya", "Akçadağ", "Durulova", "akcadag", true),
                     ("Malatya", "Battalgazi", "Bahçebaşı", (string?)null, false), ("Malatya", "Yeşilyurt", "Gündüzbey", (string?)null, false), ("Malatya", "Yeşilyurt", "Bostanbaşı", (string?)null, false),
                     ("Malatya", "Darende", "Balaban", "darende", false), ("Malatya", "Darende", "Ilıca", "darende", false), ("Malatya", "Doğanşehir", "Polat", (string?)null, false),
                     ("Malatya", "Hekimhan", "Kurşunlu", (string?)null, false), ("Malatya", "Battalgazi", "Konak", (string?)null, false), ("Elazığ", "Baskil", "Kuşsarayı", (string?)null, false) })
            {
                // Every apricot producer gets random identity, bank and registration data. About
                // 85% get the SGK deduction, about 40% a 2% monthly advance charge, and an advance
                // limit of 50,000 to 250,000 in steps of 10,000.
                var unvan = Demo.AdSoyad();
                kayisiUretici.Add(CariEkle(new Kayit { ["unvan"] = unvan, ["tur"] = "uretici", ["tckn_vkn"] = Demo.Tckn(), ["telefon"] = Demo.Telefon(), ["il"] = il, ["ilce"] = ilce, ["koy_mahalle"] = koy, ["iban"] = Demo.Iban(), ["cks_no"] = "44" + Demo.Sayi(100000, 999999), ["cks_belge_tarihi"] = Demo.Tarih(-400, -60), ["stopaj_uygula"] = 1, ["sgk_kesinti_uygula"] = Demo.Olasilik(85) ? 1 : 0, ["avans_limiti"] = Demo.Sayi(5, 25) * 10000m, ["avans_vade_farki_aylik"] = Demo.Olasilik(40) ? 2m : 0m, ["komisyoncu_id"] = arac is null ? null : araci[arac], ["saha_alici"] = saha ? uSaha : null, ["kvkk_onay"] = 1, ["acik_riza_tarihi"] = Demo.Tarih(-300, -62), ["whatsapp_izin"] = Demo.Olasilik(70) ? 1 : 0 }));
            }
            // Pistachio producers take a registration prefix chosen by province. Only those in
            // Nizip are linked to the Nizip intermediary.
            foreach (var (il, ilce, koy) in new[] { ("Gaziantep", "Nizip", "Kayalar"), ("Gaziantep", "Nizip", "Gazi"), ("Şanlıurfa", "Birecik", "Akarçay"), ("Gaziantep", "Oğuzeli", "Dutluca"), ("Siirt", "Merkez", "Doluharman") })
                fistikUretici.Add(CariEkle(new Kayit { ["unvan"] = Demo.AdSoyad(), ["tur"] = "uretici", ["tckn_vkn"] = Demo.Tckn(), ["telefon"] = Demo.Telefon(), ["il"] = il, ["ilce"] = ilce, ["koy_mahalle"] = koy, ["iban"] = Demo.Iban(), ["cks_no"] = (il == "Siirt" ? "56" : il == "Şanlıurfa" ? "63" : "27") + Demo.Sayi(100000, 999999), ["stopaj_uygula"] = 1, ["sgk_kesinti_uygula"] = 1, ["avans_limiti"] = Demo.Sayi(10, 30) * 10000m, ["komisyoncu_id"] = ilce == "Nizip" ? araci["nizip"] : null, ["kvkk_onay"] = 1, ["whatsapp_izin"] = 1 }));
            // Raisin producers, all in one province, always carry a 2% monthly advance charge.
            foreach (var (ilce, koy) in new[] { ("Alaşehir", "Badınca"), ("Alaşehir", "Yeşilyurt"), ("Salihli", "Mersinli"), ("Sarıgöl", "Bağlıca") })
                uzumUretici.Add(CariEkle(new Kayit { ["unvan"] = Demo.AdSoyad(), ["tur"] = "uretici", ["tckn_vkn"] = Demo.Tckn(), ["telefon"] = Demo.Telefon(), ["il"] = "Manisa", ["ilce"] = ilce, ["koy_mahalle"] = koy, ["iban"] = Demo.Iban(), ["cks_no"] = "45" + Demo.Sayi(100000, 999999), ["stopaj_uygula"] = 1, ["sgk_kesinti_uygula"] = Demo.Olasilik(70) ? 1 : 0, ["avans_limiti"] = Demo.Sayi(5, 15) * 10000m, ["avans_vade_farki_aylik"] = 2m, ["kvkk_onay"] = 1, ["whatsapp_izin"] = Demo.Olasilik(50) ? 1 : 0 }));
            // Traders, domestic customers, two foreign buyers, two labs and a carrier. The trader
            // ids stand in for producers in about 8% of receipts, and the customer and lab ids are
            // used by the contract, shipment and analysis steps.
            tuccarKayisi = CariEkle(new Kayit { ["unvan"] = "Yeşilyurt Kayısı Ticaret – Kemal Arslan", ["tur"] = "tuccar", ["tckn_vkn"] = Demo.Vkn(), ["vergi_dairesi"] = "Fırat", ["telefon"] = Demo.SabitTelefon("422"), ["il"] = "Malatya", ["ilce"] = "Yeşilyurt", ["iban"] = Demo.Iban() });
            tuccarUzum = CariEkle(new Kayit { ["unvan"] = "Alaşehir Bağ Ürünleri Tic. Ltd. Şti.", ["tur"] = "tuccar", ["tckn_vkn"] = Demo.Vkn(), ["vergi_dairesi"] = "Alaşehir", ["telefon"] = Demo.SabitTelefon("236"), ["il"] = "Manisa", ["ilce"] = "Alaşehir", ["iban"] = Demo.Iban() });
            musteriAnadolu = CariEkle(new Kayit { ["unvan"] = "Anadolu Kuruyemiş Paketleme A.Ş.", ["tur"] = "musteri", ["tckn_vkn"] = Demo.Vkn(), ["vergi_dairesi"] = "Kozyatağı", ["telefon"] = Demo.SabitTelefon("216"), ["il"] = "İstanbul", ["ilce"] = "Tuzla", ["adres"] = "Aydınlı OSB, Tuzla / İstanbul" });
            musteriEge = CariEkle(new Kayit { ["unvan"] = "Ege Kuru Gıda San. ve Tic. Ltd. Şti.", ["tur"] = "musteri", ["tckn_vkn"] = Demo.Vkn(), ["vergi_dairesi"] = "Kemalpaşa", ["telefon"] = Demo.SabitTelefon("232"), ["il"] = "İzmir", ["ilce"] = "Kemalpaşa" });
            ihrAlman = CariEkle(new Kayit { ["unvan"] = "Rheinfrucht Trockenobst GmbH", ["tur"] = "ihracatci", ["ulke"] = "Almanya", ["adres"] = "Großmarktstraße 12, 20457 Hamburg", ["telefon"] = "+49 40 3389 1200", ["eposta"] = "einkauf@rheinfrucht.example" });
            ihrKorfez = CariEkle(new Kayit { ["unvan"] = "Gulf Dry Fruits Trading LLC", ["tur"] = "ihracatci", ["ulke"] = "Birleşik Arap Emirlikleri", ["adres"] = "Jebel Ali Free Zone, Dubai", ["telefon"] = "+971 4 881 2290" });
            labMalatya = CariEkle(new Kayit { ["unvan"] = "Malatya Gıda Kontrol Laboratuvarı", ["tur"] = "laboratuvar", ["tckn_vkn"] = Demo.Vkn(), ["telefon"] = Demo.SabitTelefon("422"), ["il"] = "Malatya" });
            labIzmir = CariEkle(new Kayit { ["unvan"] = "İzmir Akredite Gıda Analiz Laboratuvarı", ["tur"] = "laboratuvar", ["tckn_vkn"] = Demo.Vkn(), ["telefon"] = Demo.SabitTelefon("232"), ["il"] = "İzmir" });
            CariEkle(new Kayit { ["unvan"] = "Fırat Nakliyat", ["tur"] = "nakliyeci", ["tckn_vkn"] = Demo.Vkn(), ["telefon"] = Demo.Telefon(), ["il"] = "Malatya" });
        });
        // --------------------------------------------- sezon boyu: fiyat listesi + alım fişleri --
        decimal fiyatFaktor = 1m;
        // toplamGun ends at 61 (days -60 through 0); toplamFis counts planned receipts, including
        // ones Dene may reject.
        int toplamGun = 0, toplamFis = 0;
        for (int gun = -60; gun <= 0; gun++)
        {
            // True on every third day counting from -60 (-60, -57, …, 0). The factor compounds: 1
            // × 1.01 = 1.01, then × 0.995 = 1.00495, so prices drift within each step's range of
            // -1.2% to +2%.
            if ((gun + 60) % 3 == 0 || gun == 0)
            { fiyatFaktor *= 1 + Demo.Ondalik(-0.012m, 0.02m, 4); G(gun, 8, 5, () => Dene(() => FiyatListesi(app, fiyatFaktor))); }
            // sezon öncesi avans ve girdi teslimleri
            if (gun == -60 || gun == -58 || gun == -55 || gun == -52 || gun == -48)
            {
                G(gun, 10, 0, () =>
                {
                    // Draws three ids from the apricot and raisin producers together; Distinct
                    // drops repeats, so a day can give fewer than three records.
                    foreach (long cari in Enumerable.Range(0, 3).Select(_ => Demo.Sec(kayisiUretici.Concat(uzumUretici).ToList())).Distinct())
                    {
                        // About 45% of draws become an input debt paid in goods (8,000 to 40,000);
                        // the rest become cash or transfer advances (50,000 to 250,000).
                        bool girdi = Demo.Olasilik(45);
                        // The due date is offset from the current day so the first two batches
                        // fall due on fixed days. On day -60, -25 - (-60) = 35 days ahead, which
                        // is day -25; on day -58, 46 days ahead, which is day -12. Later batches
                        // get 20 to 90 days.
                        long vadeGun = gun == -60 ? -25 - gun : gun == -58 ? -12 - gun : Demo.Sayi(20, 90);
                        Dene(() => app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["cari_id"] = cari, ["tur"] = girdi ? "girdi_borcu" : "avans", ["tutar"] = girdi ? Demo.Sayi(8, 40) * 1000m : Demo.Sayi(5, 25) * 10000m, ["odeme_sekli"] = girdi ? "mal" : Demo.Olasilik(60) ? "havale_eft" : "nakit", ["vade_tarihi"] = Tr.TarihEkle(Tr.Bugun(), (int)vadeGun, "day"), ["girdi_aciklama"] = girdi ? Demo.Sec(new[] { "40 çuval DAP gübre", "25 lt bakır sülfat + 10 kg kükürt", "600 adet jüt çuval", "20 çuval amonyum nitrat", "Damla sulama borusu 1.200 m" }) : null, ["aciklama"] = girdi ? "Sezon öncesi girdi teslimi" : "Sezon öncesi nakit avans" }));
                    }
                });
            }
            // sezon avansı + hareketsiz bir üretici
            if (gun == -55)
            {
                // The extra producer is never added to any producer list, so it gets no receipts
                // and is skipped by the payment rounds. All three saves run in one Dene call and
                // share one KayitNoktasi scope.
                G(gun, 11, 0, () => Dene(() =>
                {
                    long p = CariEkle(new Kayit { ["unvan"] = Demo.AdSoyad(), ["tur"] = "uretici", ["tckn_vkn"] = Demo.Tckn(), ["telefon"] = Demo.Telefon(), ["il"] = "Malatya", ["ilce"] = "Yazıhan", ["koy_mahalle"] = "Boyaca", ["iban"] = Demo.Iban(), ["stopaj_uygula"] = 1, ["sgk_kesinti_uygula"] = 1, ["avans_limiti"] = 100000m, ["avans_vade_farki_aylik"] = 2.5m, ["kvkk_onay"] = 1, ["whatsapp_izin"] = 1 });
                    app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["cari_id"] = p, ["tur"] = "avans", ["tutar"] = 60000m, ["odeme_sekli"] = "havale_eft", ["vade_tarihi"] = Tr.TarihEkle(Tr.Bugun(), 35, "day"), ["aciklama"] = "Sezon öncesi nakit avans" });
                    return app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["cari_id"] = p, ["tur"] = "girdi_borcu", ["tutar"] = 18500m, ["odeme_sekli"] = "mal", ["vade_tarihi"] = Tr.TarihEkle(Tr.Bugun(), 48, "day"), ["girdi_aciklama"] = "30 çuval kompoze gübre", ["aciklama"] = "Girdi teslimi" });
                }));
            }
            // Day 0 gets exactly two receipts. Days strictly between -45 and -10 use Demo.Sayi(1,
            // 2) and all other days Demo.Sayi(0, 1), so the middle of the season is busiest.
            int fis = gun == 0 ? 2 : (int)Demo.Sayi(gun > -45 && gun < -10 ? 1 : 0, gun > -45 && gun < -10 ? 2 : 1);
            for (int i = 0; i < fis; i++)
            {
                // Maps a 1–100 draw to a product: up to 45 KK-S, 46–60 KK-G, 61–75 AF-K, 76–83
                // AF-C, above that KU-S.
                long s = Demo.Sayi(1, 100); string kod = s <= 45 ? "KK-S" : s <= 60 ? "KK-G" : s <= 75 ? "AF-K" : s <= 83 ? "AF-C" : "KU-S";
                var liste = kod.StartsWith("KK") ? kayisiUretici : kod.StartsWith("AF") ? fistikUretici : uzumUretici;
                // About 8% of receipts come from a trader: the raisin trader for KU products,
                // otherwise the apricot trader.
                long cari = Demo.Olasilik(8) ? (kod.StartsWith("KU") ? tuccarUzum : tuccarKayisi) : Demo.Sec(liste);
                // A pistachio receipt that drew the apricot trader is handed to a random pistachio
                // producer instead, so pistachio receipts never come from a trader.
                if (kod.StartsWith("AF") && cari == tuccarKayisi) cari = Demo.Sec(fistikUretici);
                long zar = Demo.Sayi(1, 100);
                // Draws of 1–55 give a priced receipt, 56–85 consignment, and the rest a mixed
                // receipt in which Alim consigns two calibre classes.
                string tur = zar <= 55 ? "fiyatli" : zar <= 85 ? "emanet" : "karma";
                // Spaces receipts on the same day by three hours: the first at 09:xx–11:xx, the
                // second at 12:xx–14:xx.
                int saat = 9 + i * 3 + (int)Demo.Sayi(0, 2), dk = (int)Demo.Sayi(0, 59);
                G(gun, saat, dk, () => Dene(() => Alim(app, kod, cari, tur, gun)));
                toplamFis++;
            }
            if (gun == -50) G(gun, 15, 10, () =>
            {
                // Kabul edilmeyen bir fiyat: üretici kabul etmez → fiş iptal.
                var id = Dene(() => Alim(app, "KK-S", kayisiUretici[3], "fiyatli", gun));
                // Dene returns 0 when the receipt was rejected, so cancellation is only attempted
                // on a receipt that exists; it runs 30 minutes after the receipt.
                if (id != 0) G(gun, 15, 40, () => Dene(() => app.Kaydet("alim_fisi", new Kayit { ["durum"] = "iptal", ["not"] = "Üretici fiyatı kabul etmedi, ürün geri yüklendi." }, id)));
            });
            // A regular apricot receipt for a fixed producer, with its defect measurement
            // overridden to 27 through the ayar callback, which Alim applies last.
            if (gun == -36) G(gun, 16, 20, () => Dene(() => Alim(app, "KK-S", kayisiUretici[8], "fiyatli", gun, g => g.Olcum["kusur"] = 27m)));
            // emanet fiyatlamaları
            if (gun == -40 || gun == -33 || gun == -26 || gun == -19 || gun == -12 || gun == -6 || gun == -2)
            {
                // Only the day -19 pricing is a negotiated one, marked +2% in Fiyatla.
                bool pazarlik = gun == -19;
                G(gun, 14, 30, () => Dene(() => Fiyatla(app, gun, pazarlik, "onaylandi")));
            }
            // ek sezon hareketleri
            if (gun == -48) G(gun, 11, 0, () => Dene(() => Transfer(app, "AKC", "MRK", "Köy alım noktasından merkeze aktarma")));
            // Moves the oldest raw party at MRK to the licensed depot; the final true makes
            // Transfer also store a warehouse-receipt number and due date on that party.
            if (gun == -30) G(gun, 11, 30, () => Dene(() => Transfer(app, "MRK", "LIS", "Lisanslı depoya yatırıldı", true)));
            // A negative kg for a count shortfall, a positive one for loss; Duzeltme passes the
            // sign through unchanged.
            if (gun == -20) G(gun, 17, 0, () => Dene(() => Duzeltme(app, "sayim_farki", -35m, "Ay sonu sayımı: çuval sayımında eksik")));
            if (gun == -18) G(gun, 17, 10, () => Dene(() => Duzeltme(app, "fire", 22m, "Depo nem kaybı ve dökülme")));
            // Runs calibration on up to four raw KK-S parties. Outputs are 40%, 36% and 19% of
            // input into KK-M classes 2–4, plus a 1.5% by-product; the three amounts are labour,
            // energy and packaging costs.
            if (gun == -42) G(gun, 8, 30, () => Dene(() => Isleme(app, "KK-S", "kalibrasyon", 4, new[] { ("KK-M", "2", 0.40m, 236m), ("KK-M", "3", 0.36m, 214m), ("KK-M", "4", 0.19m, 195m) }, ("YU-KC", 0.015m, 44m), 18000m, 6500m, 9000m, "tamamlandi")));
            // Not wrapped in Dene here: AnalizYap looks up its party directly and wraps only the
            // final save.
            if (gun == -38) G(gun, 10, 0, () => AnalizYap(app, "KK-M", "2", labMalatya, "ab", 0.6m, 1.1m, 1.8m, 1820m, gun));
            if (gun == -38) G(gun, 10, 10, () => AnalizYap(app, "KK-M", "3", labMalatya, "ab", 0.9m, 1.6m, 2.4m, 2140m, gun));
            if (gun == -37) G(gun, 10, 0, () => AnalizYap(app, "KK-M", "4", labMalatya, "genel", 0.7m, 1.2m, 2.0m, 1790m, gun));
            if (gun == -32) G(gun, 8, 30, () => Dene(() => Isleme(app, "KK-S", "kalibrasyon", 4, new[] { ("KK-M", "2", 0.52m, 236m), ("KK-M", "3", 0.43m, 214m) }, ("YU-KC", 0.015m, 44m), 15000m, 5200m, 7400m, "tamamlandi")));
            if (gun == -28) G(gun, 10, 0, () => AnalizYap(app, "KK-M", "2", labIzmir, "ab", 0.5m, 0.9m, 1.6m, 1760m, gun));
            // Cracking uses only two pistachio parties; 48% becomes kernels and 49% shells as the
            // by-product.
            if (gun == -26) G(gun, 8, 30, () => Dene(() => Isleme(app, "AF-K", "kirma", 2, new[] { ("AF-I", "", 0.48m, 950m) }, ("YU-FK", 0.49m, 3.2m), 24000m, 8000m, 6000m, "tamamlandi")));
            // Uses the kernel product with no class filter; the last two values, ochratoxin and
            // SO₂, are left null.
            if (gun == -22) G(gun, 10, 0, () => AnalizYap(app, "AF-I", null, labIzmir, "korfez", 2.9m, 5.4m, null, null, gun)); // iç fıstıkta aflatoksin
            if (gun == -13) G(gun, 8, 30, () => Dene(() => Isleme(app, "KU-S", "yikama_kurutma", 3, new[] { ("KU-M", "8", 0.935m, 121m) }, ("YU-US", 0.045m, 5.5m), 9500m, 7200m, 4100m, "tamamlandi")));
            if (gun == -10) G(gun, 10, 0, () => AnalizYap(app, "KU-M", "8", labIzmir, "genel", 0.4m, null, 3.2m, null, gun));
            if (gun == -9) G(gun, 9, 0, () => AnalizYap(app, "AF-C", null, labIzmir, "ab", 9.1m, 12.5m, null, null, gun));
            // All four results are null, so AnalizYap records a sample sent with no result date or
            // report.
            if (gun == -8) G(gun, 9, 30, () => AnalizYap(app, "KK-G", null, labMalatya, "ab", null, null, null, null, gun)); // sonuç girilmedi
            if (gun == -35) G(gun, 11, 0, () =>
            {
                // The export contract's delivery window runs from 10 to 48 days after the current
                // day. It is the open contract SozId finds for this buyer on day -3.
                Dene(() => app.Kaydet("satis_sozlesme", new Kayit { ["tarih"] = Tr.Bugun(), ["tur"] = "ihracat", ["musteri_id"] = ihrAlman, ["musteri_ref"] = "PO-RF-26-0417", ["urun_id"] = Urun("KK-M"), ["sinif_kodu"] = "2", ["hedef_pazar"] = "ab", ["miktar_kg"] = 20000m, ["tolerans_yuzde"] = 5m, ["birim_fiyat"] = 9.80m, ["doviz"] = "USD", ["teslim_sekli"] = "fob", ["teslim_baslangic"] = Tr.TarihEkle(Tr.Bugun(), 10, "day"), ["teslim_bitis"] = Tr.TarihEkle(Tr.Bugun(), 48, "day"), ["analiz_sarti"] = "AB limitleri: aflatoksin B1 ≤ 2 µg/kg, toplam ≤ 4 µg/kg, okratoksin A ≤ 10 µg/kg, SO₂ ≤ 2.000 mg/kg; akredite laboratuvar raporu her parti için." }));
                // The domestic contract for KU-M class 8 is what SozId returns for this customer
                // on day -5.
                Dene(() => app.Kaydet("satis_sozlesme", new Kayit { ["tarih"] = Tr.Bugun(), ["tur"] = "yurt_ici", ["musteri_id"] = musteriAnadolu, ["urun_id"] = Urun("KU-M"), ["sinif_kodu"] = "8", ["hedef_pazar"] = "yurt_ici", ["miktar_kg"] = 8000m, ["tolerans_yuzde"] = 3m, ["birim_fiyat"] = 135m, ["doviz"] = "TRY", ["teslim_sekli"] = "yurt_ici", ["teslim_baslangic"] = Tr.TarihEkle(Tr.Bugun(), 20, "day"), ["teslim_bitis"] = Tr.TarihEkle(Tr.Bugun(), 45, "day") }));
            });
            if (gun == -20) G(gun, 11, 0, () => Dene(() => app.Kaydet("satis_sozlesme", new Kayit { ["tarih"] = Tr.Bugun(), ["tur"] = "ihracat", ["musteri_id"] = ihrKorfez, ["urun_id"] = Urun("AF-I"), ["hedef_pazar"] = "korfez", ["miktar_kg"] = 5000m, ["tolerans_yuzde"] = 5m, ["birim_fiyat"] = 24.50m, ["doviz"] = "USD", ["teslim_sekli"] = "cif", ["teslim_baslangic"] = Tr.TarihEkle(Tr.Bugun(), 15, "day"), ["teslim_bitis"] = Tr.TarihEkle(Tr.Bugun(), 70, "day"), ["analiz_sarti"] = "Aflatoksin B1 ≤ 8 µg/kg, toplam ≤ 10 µg/kg." })));
            // A domestic KK-S shipment; Sevk also requires ic_piyasa = 1 on the parties and takes
            // up to five of them, with no contract id.
            if (gun == -15) G(gun, 13, 0, () => Dene(() => Sevk(app, musteriEge, "yurt_ici", null, "KK-S", null, 172m, "TRY", 1m, true, "sevk_edildi", 1m, varis: "Kemalpaşa / İzmir", partiSayisi: 5)));
            if (gun == -8) G(gun, 15, 0, () => Dene(() => { // seçilen partileri birleştir (AB kalibre sınıfı)
                // Takes KK-M class 2 parties with stock left and a passing analysis, in id order.
                var liste = app.Listele("parti", new Kosul { ["urun_id"] = Urun("KK-M"), ["sinif_kodu"] = "2", ["kalan_kg >"] = 0, ["analiz_durumu"] = "uygun" }, "id ASC");
                // Merging needs at least two parties; with fewer, the step returns 0 and nothing
                // is merged.
                return liste.Count >= 2 ? IhracatSayfasi.BirlestirmeYap(app, liste, "ab") : 0L;
            }));
            // The "ihracat" argument limits the search to parties whose tur is ihracat.
            if (gun == -6) G(gun, 10, 0, () => AnalizYap(app, "KK-M", "2", labIzmir, "ab", 0.5m, 1.0m, 1.7m, 1790m, gun, "ihracat")); // ihracat raporu
            // Caps the shipment at 5,200 kg across the selected parties, tied to the customer's
            // open contract.
            if (gun == -5) G(gun, 14, 0, () => Dene(() => Sevk(app, musteriAnadolu, "yurt_ici", SozId(app, musteriAnadolu), "KU-M", "8", 135m, "TRY", 1m, true, "sevk_edildi", 1m, varis: "Tuzla / İstanbul", enCokKg: 5200m)));
            // Export shipment at 9.80 USD per kg and a rate of 41.35. borsa is false, and the
            // "ihracat" party-type filter means only export parties that pass Sg.IhracatEngel are
            // shipped.
            if (gun == -3) G(gun, 16, 0, () => Dene(() => Sevk(app, ihrAlman, "ihracat", SozId(app, ihrAlman), "KK-M", "2", 9.80m, "USD", 41.35m, false, "sevk_edildi", 1m, "ihracat", teslim: "fob", varis: "Mersin Limanı → Hamburg")));
            if (gun == -1)
            {
                // Planned shipments dated two and four days ahead. They take 45% and 50% of each
                // party's remaining kg and get no e-document number.
                G(gun, 11, 0, () => Dene(() => Sevk(app, ihrKorfez, "ihracat", SozId(app, ihrKorfez), "AF-I", null, 24.50m, "USD", 41.48m, false, "planlandi", 0.45m, ileriGun: 4, teslim: "cif", varis: "Jebel Ali")));
                G(gun, 11, 20, () => Dene(() => Sevk(app, musteriAnadolu, "yurt_ici", null, "KK-G", null, 131m, "TRY", 1m, false, "planlandi", 0.5m, ileriGun: 2, varis: "Tuzla / İstanbul")));
            }
            // Collects the customer's whole debt as Sg.Bakiye reports it. A balance of -4,200
            // gives 4,200, while a zero or positive balance gives the minimum of 1.
            if (gun == -8) G(gun, 16, 0, () => Dene(() => app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["cari_id"] = musteriEge, ["tur"] = "tahsilat", ["tutar"] = Math.Max(1m, -Sg.Bakiye(app, musteriEge)), ["odeme_sekli"] = "havale_eft", ["aciklama"] = "Sevkiyat bedeli" })));
            // Collects 60% of the debt rounded to whole units; for example a balance of -10,000
            // gives 6,000.
            if (gun == -1) G(gun, 15, 0, () => Dene(() => app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["cari_id"] = musteriAnadolu, ["tur"] = "tahsilat", ["tutar"] = Sg.Yuvarla(Math.Max(1m, -Sg.Bakiye(app, musteriAnadolu)) * 0.60m, 0), ["odeme_sekli"] = "havale_eft", ["aciklama"] = "Kısmi ödeme" })));
            // üretici ödemeleri — borçların bir kısmı ödenir
            if (gun == -45 || gun == -35 || gun == -25 || gun == -15 || gun == -7 || gun == -2) G(gun, 16, 30, () =>
            {
                // Walks every producer, both traders and the intermediaries.
                foreach (long cari in kayisiUretici.Concat(fistikUretici).Concat(uzumUretici).Append(tuccarKayisi).Append(tuccarUzum).Concat(araci.Values))
                {
                    decimal bak = Sg.Bakiye(app, cari);
                    // Pays only balances of at least 5,000, and then only about 85% of the time,
                    // so some debts stay open.
                    if (bak >= 5000m && Demo.Olasilik(85))
                    {
                        // Pays the full balance or 60% of it; for example 12,345.67 × 0.6 =
                        // 7,407.402, rounded to 7,407.40.
                        decimal oran = Demo.Olasilik(60) ? 1m : 0.6m;
                        Dene(() => app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["cari_id"] = cari, ["tur"] = "odeme", ["tutar"] = Sg.Yuvarla(bak * oran, 2), ["odeme_sekli"] = "havale_eft", ["aciklama"] = "Ürün bedeli ödemesi" }));
                    }
                }
            });
            // haftalık kapanış
            if ((gun + 56) % 7 == 0) G(gun, 18, 30, () => Dene(() => Sg.KapanisKaydet(app, null)));
            // C# keeps the sign on %, so (gun + 56) % 7 is zero only for days -56, -49, …, -7 and
            // 0. That gives nine weekly closings.
            toplamGun++;
        }
        // dünkü fiş: kantar şefi tarafından düzenlenmiş
        G(-1, 17, 15, () => { app.Kimlik.OturumAc(uKantar); try { Dene(() => Alim(app, "KK-S", kayisiUretici[9], "fiyatli", -1, g => g.Olcum["kusur"] = 26.5m)); } finally { if (yonetici is not null) app.Kimlik.OturumAc(yonetici); } });
        // --- bugün: tartımda bekleyen bir emanet fişi
        G(0, 10, 40, () => Dene(() =>
        {
            // A consignment receipt still at weighing, with only the gross weight and bag count
            // and no tare.
            var g = new Sg.AlimGirdisi { CariId = kayisiUretici[0], UrunId = Urun("KK-S"), AlimTuru = "emanet", Plaka = "44 ADR 318", Sofor = "Ali Rıza Temiz", AlimNoktasi = "Akçadağ alım noktası", DoluKg = 17260m, AmbalajAdedi = 168, Durum = "tartimda", DepoId = Depo("AKC") };
            // Goes straight to Sg.AlimOlustur with the hand-built input, bypassing Alim's random
            // measurements.
            return Sg.AlimOlustur(app, g);
        }));
        // Today's processing is saved as a draft ("taslak") over three KK-S parties.
        G(0, 11, 30, () => Dene(() => Isleme(app, "KK-S", "kalibrasyon", 3, new[] { ("KK-M", "2", 0.53m, 236m), ("KK-M", "3", 0.42m, 214m) }, ("YU-KC", 0.015m, 44m), 9000m, 3500m, 5200m, "taslak")));
        G(0, 15, 0, () => Dene(() => Fiyatla(app, 0, false, "taslak")));
        // Takes 2 kg from the oldest raw AF-C party with more than 500 kg as a lab sample.
        G(0, 15, 30, () => Dene(() => Duzeltme(app, "numune", 2m, "Analiz numunesi (laboratuvara gönderildi)", "AF-C")));
        // ----------------------------------- makbuz yaşam döngüsü --
        bool kalibreBekleyenVar = false;
        // Walks receipt vouchers still in veri_hazir, oldest first; the order matters for which
        // one in the 10–20 day band stays pending.
        foreach (var m in app.Listele("makbuz", new Kosul { ["durum"] = "veri_hazir" }, "tarih ASC, id ASC"))
        {
            // off is the day offset of the voucher's date. If Sg.Gun gives 25, off is -25, so the
            // transfer is dated day -21 and the approval day -19.
            int gun = Sg.Gun(m.Metin("tarih"), Tr.Bugun());
            long mid = m.Id; int off = -gun;
            // Vouchers older than 20 days go through two steps, transfer and then approval with a
            // generated number; vouchers older than 10 days get only the transfer.
            if (gun > 20) { G(off + 4, 10, 0, () => Dene(() => app.Kaydet("makbuz", new Kayit { ["durum"] = "aktarildi" }, mid))); G(off + 6, 11, 0, () => Dene(() => app.Kaydet("makbuz", new Kayit { ["durum"] = "gib_onayli", ["emustahsil_no"] = "GIB2026" + Demo.Sayi(100000000, 999999999) }, mid))); }
            else if (gun > 10) { if (!kalibreBekleyenVar) { kalibreBekleyenVar = true; } else G(off + 5, 10, 0, () => Dene(() => app.Kaydet("makbuz", new Kayit { ["durum"] = "aktarildi" }, mid))); }
        }
        // ------------------------------------- borsa tescil numaraları --
        foreach (var alim in app.Listele("alim_fisi", new Kosul { ["borsa_tescil"] = 1, ["durum"] = "tamamlandi", ["borsa_tescil_no"] = null }, "tarih_saat ASC"))
        {
            // Receipts with exchange registration requested but no number, older than 10 days, get
            // a random number. The write uses Db.Guncelle, outside G and Dene, so it runs at the
            // unpinned clock and a failure stops Yukle.
            if (Sg.Gun(alim.Metin("tarih_saat"), Tr.Bugun()) > 10)
            { long id = alim.Id; app.Db.Guncelle("alim_fisi", new Kayit { ["borsa_tescil_no"] = "MTB-2026/" + Demo.Sayi(1000, 9999) }, id); }
        }
        // Writes a summary only when some steps were rejected, giving the rejected step count with
        // the planned receipt and day counts.
        if (Hatalar.Count > 0) app.GunlukYaz("Örnek veri: " + Hatalar.Count + " adım iş kuralına takıldı (" + toplamFis + " fiş, " + toplamGun + " gün).");
    }
    // ======================================================
    // İhtiyaçlar
    // ======================================================
    private static long SozId(Uygulama app, long musteri) => app.Db.DegerTam("SELECT `id` FROM `satis_sozlesme` WHERE `musteri_id` = ? AND `durum` IN ('acik', 'kismi') ORDER BY `id` LIMIT 1", musteri);
    /// <summary>
    /// Publishes a price list built from BazFiyatlar scaled by the running factor, then archives
    /// every other published list.
    /// </summary>
    private static long FiyatListesi(Uygulama app, decimal faktor)
    {
        // The rounding step comes from the fiyat_yuvarlama setting, with 0.05 as the default.
        decimal adim = Sg.AyarOndalik(app, "fiyat_yuvarlama", 0.05m);
        // One row per BazFiyatlar entry, with an empty class stored as null. The sales reference
        // is 12% above the purchase price. Example: 214 × 1.01 = 216.14, which becomes 216.15 if
        // AdimYuvarla rounds to the nearest 0.05.
        var satirlar = BazFiyatlar.Select(x => new Kayit { ["urun_id"] = Urun(x.Kod), ["sinif_kodu"] = x.Sinif.Length > 0 ? x.Sinif : null, ["baz_fiyat"] = Sg.AdimYuvarla(x.Fiyat * faktor, adim), ["satis_referans_fiyat"] = Sg.AdimYuvarla(x.Fiyat * faktor * 1.12m, adim) }).ToList();
        long id = app.Kaydet("fiyat_listesi", new Kayit { ["tarih"] = Tr.Bugun(), ["durum"] = "yayinda", ["aciklama"] = "Günün alım fiyatları (Malatya Ticaret Borsası kapanışı ve ihracatçı talebine göre)" }, null, satirlar);
        // Runs after the insert and excludes the new id, so after this call the new list is the
        // only one left in yayinda.
        app.Db.Sorgu("UPDATE `fiyat_listesi` SET `durum` = 'arsiv' WHERE `durum` = 'yayinda' AND `id` <> ?", id);
        return id;
    }
    /// <summary>Tek bir alım fişi; doğru alan adları ve gerçekçi tartı/ölçüm değerleriyle.</summary>
    private static long Alim(Uygulama app, string kod, long cariId, string tur, int gun, Action<Sg.AlimGirdisi>? ayar = null)
    {
        // Throws if the product code has no urun row, because of the null-forgiving operator.
        var urun = app.Bul("urun", Urun(kod))!;
        // Receipts from this helper are created complete; the callers that need another state
        // change it afterwards or build the input themselves.
        var g = new Sg.AlimGirdisi { CariId = cariId, UrunId = urun.Id, AlimTuru = tur, Durum = "tamamlandi" };
        decimal net;
        switch (kod)
        {
            case "KK-S":   // sertifikalı kayısı A
                // Net weights are drawn per product; the measurement keys differ by product and
                // are filled into g.Olcum.
                net = Demo.Sayi(2500, 14000);
                g.Olcum["nem"] = Demo.Ondalik(23m, 29m, 1);
                g.Olcum["so2"] = Demo.Sayi(1450, 2350);
                g.Olcum["kusur"] = Demo.Ondalik(2.5m, 9m, 1);
                g.Olcum["kuf"] = Demo.Ondalik(0m, 2.5m, 1);
                g.Olcum["yabanci"] = Demo.Ondalik(0.2m, 1.2m, 2);
                // Base calibre shares for classes 1–6. Each is scaled by a random 0.6–1.4 and ×10,
                // then rounded, so 30 × 1.1 × 10 gives 330.
                var dagilim = new[] { 8m, 20m, 30m, 24m, 12m, 6m };
                for (int i = 0; i < 6; i++) g.Kalibre.Add(((i + 1).ToString(Sg.Inv), Sg.Yuvarla(dagilim[i] * Demo.Ondalik(0.6m, 1.4m, 2) * 10m, 0)));
                // For a mixed receipt, classes 1 and 2 are kept on consignment and the rest are
                // priced.
                if (tur == "karma") { g.KalibreEmanet.Add("1"); g.KalibreEmanet.Add("2"); }
                break;
            case "KK-G":   // sertifikalı kayısı B
                net = Demo.Sayi(2000, 9000);
                g.SinifKodu = Demo.Olasilik(85) ? "Standart" : "Iskarta";
                g.Olcum["nem"] = Demo.Ondalik(22m, 28m, 1);
                g.Olcum["so2"] = Demo.Sayi(3, 14);
                g.Olcum["kusur"] = Demo.Ondalik(3m, 10m, 1);
                g.Olcum["kuf"] = Demo.Ondalik(0m, 2m, 1);
                g.Olcum["yabanci"] = Demo.Ondalik(0.2m, 1.0m, 2);
                break;
            case "AF-K":   // orijinal kavuzlu fıstık
                net = Demo.Sayi(1500, 9000);
                // Grain counts are taken from a 250 g sample: split nuts are 62–86% of the count,
                // closed 8–20% and empty 1–5%, each rounded to whole grains.
                decimal numune = 250m, tane = Demo.Sayi(270, 330);
                g.Olcum["numune_gram"] = numune;
                g.Olcum["tane_adet"] = tane;
                g.Olcum["citlak_adet"] = Sg.Yuvarla(tane * Demo.Ondalik(0.62m, 0.86m, 2), 0);
                g.Olcum["kapali_adet"] = Sg.Yuvarla(tane * Demo.Ondalik(0.08m, 0.2m, 2), 0);
                g.Olcum["bos_adet"] = Sg.Yuvarla(tane * Demo.Ondalik(0.01m, 0.05m, 2), 0);
                g.Olcum["ic_gram"] = Demo.Ondalik(112m, 138m, 1);
                g.Olcum["nem"] = Demo.Ondalik(5m, 9.5m, 1);
                g.Olcum["yabanci"] = Demo.Ondalik(0.2m, 1.0m, 2);
                break;
            case "AF-C":   // çıtlaksız fıstık
                net = Demo.Sayi(1500, 7000);
                g.SinifKodu = Demo.Sec(new[] { "24/26", "26/28", "28/30" });
                decimal numune2 = 250m, tane2 = 300m;
                g.Olcum["numune_gram"] = numune2; g.Olcum["tane_adet"] = tane2;
                // The count is fixed at 300, so split nuts are the remainder: with 10 closed and 5
                // empty, 285 are split.
                decimal ic = Demo.Sayi(3, 15), bos = Demo.Sayi(3, 12);
                g.Olcum["kapali_adet"] = ic;
                g.Olcum["bos_adet"] = bos;
                g.Olcum["citlak_adet"] = tane2 - ic - bos;
                g.Olcum["nem"] = Demo.Ondalik(5m, 8m, 1);
                g.Olcum["yabanci"] = Demo.Ondalik(0.1m, 0.6m, 2);
                break;
            default:       // kuru üzüm
                net = Demo.Sayi(2000, 12000);
                // "8" appears twice in the list, so class 8 is drawn twice as often as each of the
                // others.
                g.SinifKodu = Demo.Sec(new[] { "7", "8", "8", "9", "10" });
                g.Olcum["numune_gram"] = 100;
                g.Olcum["tane_adet"] = Demo.Sayi(260, 360);
                g.Olcum["nem"] = Demo.Ondalik(14m, 19.5m, 1);
                g.Olcum["sap"] = Demo.Ondalik(0.3m, 1.6m, 2);
                g.Olcum["yabanci"] = Demo.Ondalik(0.2m, 1.0m, 2);
                break;
        }
        decimal dara = Demo.Sayi(7200, 9800);
        // Bags are net/50 rounded, and each adds 0.4 kg to the gross weight. A net of 5,000 kg
        // gives 100 bags and a gross of tare + 5,040.
        g.BosKg = dara; g.DoluKg = dara + net + (Sg.Yuvarla(net / 50m, 0)) * 0.4m; g.AmbalajAdedi = (long)Sg.Yuvarla(net / 50m, 0); g.Ambalaj = "cuval";
        g.Plaka = Demo.Plaka(kod.StartsWith("KK") ? "44" : kod.StartsWith("AF") ? "27" : "45"); g.Sofor = Demo.AdSoyad();
        // About 30% of apricot receipts go to the AKC depot; pistachios go to SGK and everything
        // else to MRK.
        bool akc = kod.StartsWith("KK") && Demo.Olasilik(30); g.DepoId = Depo(akc ? "AKC" : kod.StartsWith("AF") ? "SGK" : "MRK");
        g.AlimNoktasi = akc ? "Akçadağ alım noktası" : "Merkez kantar";
        g.SahitNumuneNo = "SN-" + Demo.Sayi(10000, 99999);
        // About 30% of receipts carry transport and handling costs, charged to the producer about
        // 40% of the time.
        if (Demo.Olasilik(30)) { g.Nakliye = Demo.Sayi(5, 25) * 100m; g.Hamaliye = Demo.Sayi(2, 8) * 100m; g.MasrafKimde = Demo.Olasilik(40) ? "uretici" : "firma"; }
        // Consignment receipts never request exchange registration; others do about 45% of the
        // time.
        g.BorsaTescil = tur != "emanet" && Demo.Olasilik(45);
        g.Eksper = _eksper;
        // Runs after all random values are set, so callers can override any field.
        ayar?.Invoke(g);
        return Sg.AlimOlustur(app, g);
    }
    /// <summary>
    /// Prices part of an open consignment. It groups consignment rows by (cari, product), sums the
    /// remaining kg and picks at random among the three largest groups.
    /// </summary>
    private static long Fiyatla(Uygulama app, int gun, bool pazarlik, string durum)
    {
        var emanetler = Sg.EmanetSatirlari(app).GroupBy(s => (CariId: s.Tam("cari_id"), UrunId: s.Tam("urun_id"))).Select(x => (x.Key, Kalan: x.Sum(s => s.Ondalik("emanet_kalan_kg")))).OrderByDescending(x => x.Kalan).ToList();
        // Returns 0 when there is no consignment left to price.
        if (emanetler.Count == 0) return 0;
        var hedef = emanetler[(int)Demo.Sayi(0, Math.Min(2, emanetler.Count - 1))];
        // Takes 35–100% of the remainder, rounded down to tens, with at least 10 kg. For 4,567 kg
        // at 0.5, 2,283.5 becomes 2,280.
        decimal satilacak = Math.Max(10m, Math.Floor(hedef.Kalan * Demo.Ondalik(0.35m, 1.0m, 2) / 10m) * 10m);
        // The 10 kg minimum can exceed a small remainder; for 7.5 kg the amount is capped to 7.
        if (satilacak > hedef.Kalan) satilacak = Math.Floor(hedef.Kalan);
        return app.Kaydet("emanet_fiyatlama", new Kayit
        {
            ["tarih"] = Tr.Bugun(), ["cari_id"] = hedef.Key.CariId, ["urun_id"] = hedef.Key.UrunId, ["istenen_kg"] = satilacak,
            ["fiyat_kaynagi"] = pazarlik ? "pazarlik" : "gunun_listesi", ["pazarlik_fark_yuzde"] = pazarlik ? 2m : 0m,
            ["borsa_tescil"] = Demo.Olasilik(40) ? 1 : 0, ["durum"] = durum, ["aciklama"] = pazarlik ? "Üreticinin talebiyle +%2 pazarlık; yönetici onaylı." : null
        });
    }
    /// <summary>
    /// Moves the oldest raw party holding more than 1,000 kg in the source depot; returns 0 if none
    /// qualifies.
    /// </summary>
    private static long Transfer(Uygulama app, string kaynak, string hedef, string aciklama, bool elus = false)
    {
        var parti = app.Listele("parti", new Kosul { ["depo_id"] = Depo(kaynak), ["kalan_kg >"] = 1000, ["tur"] = "ham" }, "giris_tarihi ASC", 1).FirstOrDefault();
        if (parti is null) return 0;
        long hareket = app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["tur"] = "transfer", ["parti_id"] = parti.Id, ["hedef_depo_id"] = Depo(hedef), ["aciklama"] = aciklama });
        // Runs after the transfer is saved and writes the warehouse-receipt number and a due date
        // 55 days later onto the same party.
        if (elus) app.Kaydet("parti", new Kayit { ["elus_no"] = "ELÜS-44-" + Demo.Sayi(100000, 999999), ["elus_vade"] = Tr.TarihEkle(Tr.Bugun(), 55, "day") }, parti.Id);
        return hareket;
    }
    /// <summary>
    /// Posts a stock adjustment of the given signed kg against the oldest raw party with more than
    /// 500 kg, optionally of one product; returns 0 if none qualifies.
    /// </summary>
    private static long Duzeltme(Uygulama app, string tur, decimal kg, string aciklama, string? urunKod = null)
    {
        var ek = new Kosul { ["kalan_kg >"] = 500, ["tur"] = "ham" };
        if (urunKod is not null) ek["urun_id"] = Urun(urunKod);
        var parti = app.Listele("parti", ek, "giris_tarihi ASC", 1).FirstOrDefault();
        if (parti is null) return 0;
        return app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["tur"] = tur, ["parti_id"] = parti.Id, ["kg"] = kg, ["aciklama"] = aciklama });
    }
    /// <summary>
    /// Builds a processing order from up to partiSayisi oldest eligible raw parties: more than 800
    /// kg, not blocked and not ic_piyasa.
    /// </summary>
    private static long Isleme(Uygulama app, string girdiKod, string islem, int partiSayisi, (string Kod, string Sinif, decimal Oran, decimal Deger)[] ciktilar, (string Kod, decimal Oran, decimal Deger) yan, decimal iscilik, decimal enerji, decimal ambalaj, string durum = "tamamlandi")
    {
        var partiler = app.Listele("parti", new Kosul { ["urun_id"] = Urun(girdiKod), ["tur"] = "ham", ["kalan_kg >"] = 800, ["bloke"] = 0, ["ic_piyasa"] = 0 }, "giris_tarihi ASC", partiSayisi);
        if (partiler.Count == 0) return 0;
        // Every selected party is consumed in full; output weights are fractions of this total.
        decimal toplam = partiler.Sum(p => p.Ondalik("kalan_kg"));
        var satirlar = partiler.Select(p => new Kayit { ["yon"] = "girdi", ["parti_id"] = p.Id, ["kg"] = p.Ondalik("kalan_kg") }).ToList();
        // Each output is total × ratio × a random 0.98–1.01, rounded. With 20,000 kg, a ratio of
        // 0.40 and a factor of 1.00 it gives 8,000 kg.
        foreach (var (kod, sinif, oran, deger) in ciktilar)
            satirlar.Add(new Kayit { ["yon"] = "cikti", ["urun_id"] = Urun(kod), ["sinif_kodu"] = sinif.Length > 0 ? sinif : null, ["kg"] = Sg.Yuvarla(toplam * oran * Demo.Ondalik(0.98m, 1.01m, 3), 0), ["satis_degeri"] = deger });
        // The by-product uses its ratio with no random factor.
        satirlar.Add(new Kayit { ["yon"] = "yan_urun", ["urun_id"] = Urun(yan.Kod), ["kg"] = Sg.Yuvarla(toplam * yan.Oran, 0), ["satis_degeri"] = yan.Deger });
        // Costs are split by output value (dagitim_yontemi "deger"); the line name depends on
        // whether the operation is cracking.
        return app.Kaydet("isleme_emri", new Kayit { ["tarih"] = Tr.Bugun(), ["islem_turu"] = islem, ["hat"] = islem == "kirma" ? "Kırma hattı" : "Kalibre hattı 1", ["iscilik"] = iscilik, ["enerji"] = enerji, ["ambalaj_gider"] = ambalaj, ["dagitim_yontemi"] = "deger", ["durum"] = durum }, null, satirlar);
    }
    /// <summary>
    /// Records an analysis for the lowest-id party of the product that still has stock and no
    /// analysis, optionally filtered by class and party type. It returns silently if no party
    /// matches.
    /// </summary>
    private static void AnalizYap(Uygulama app, string kod, string? sinif, long lab, string pazar, decimal? b1, decimal? top, decimal? ota, decimal? so2, int gun, string? tur = null)
    {
        var ek = new Kosul { ["urun_id"] = Urun(kod), ["kalan_kg >"] = 0, ["analiz_durumu"] = "yapilmadi" };
        if (sinif is not null) ek["sinif_kodu"] = sinif;
        if (tur is not null) ek["tur"] = tur;
        var parti = app.Listele("parti", ek, "id ASC", 1).FirstOrDefault();
        if (parti is null) return;
        // When all four results are null, the analysis counts as waiting: sampled today, with no
        // result date, report number or pesticide result.
        bool bekleniyor = b1 is null && top is null && ota is null && so2 is null;
        long pid = parti.Id;
        // Only this save is wrapped in Dene; an error in the party lookup reaches the caller.
        Dene(() => app.Kaydet("analiz", new Kayit { ["parti_id"] = pid, ["laboratuvar_id"] = lab, ["hedef_pazar"] = pazar, ["numune_tarihi"] = Tr.TarihEkle(Tr.Bugun(), bekleniyor ? 0 : -4, "day"), ["sonuc_tarihi"] = bekleniyor ? null : Tr.Bugun(), ["afla_b1"] = b1, ["afla_toplam"] = top, ["ota"] = ota, ["so2"] = so2, ["nem"] = Demo.Ondalik(5m, 22m, 1), ["pestisit"] = bekleniyor ? "yapilmadi" : "uygun", ["rapor_no"] = bekleniyor ? null : "LAB-" + Demo.Sayi(20000, 99999), ["maliyet"] = (decimal)Demo.Sayi(18, 45) * 100m, ["not"] = bekleniyor ? "Numune laboratuvara gönderildi." : null }));
    }
    /// <summary>
    /// Builds a shipment from up to partiSayisi oldest parties that have more than 100 kg and are
    /// not blocked, taking oran of each party's remaining kg up to an optional total cap.
    /// </summary>
    private static long Sevk(Uygulama app, long musteri, string tur, long? sozlesme, string kod, string? sinif, decimal birimFiyat, string doviz, decimal kur, bool borsa, string durum, decimal oran, string? partiTuru = null, int? ileriGun = null, string teslim = "yurt_ici", string? varis = null, decimal enCokKg = 0m, int partiSayisi = 2)
    {
        var ek = new Kosul { ["urun_id"] = Urun(kod), ["kalan_kg >"] = 100, ["bloke"] = 0 };
        if (sinif is not null) ek["sinif_kodu"] = sinif;
        if (partiTuru is not null) ek["tur"] = partiTuru;
        // Domestic shipments of KK-S may only use parties flagged ic_piyasa.
        if (tur == "yurt_ici" && kod == "KK-S")
            ek["ic_piyasa"] = 1;
        var partiler = app.Listele("parti", ek, "giris_tarihi ASC", partiSayisi);
        // For exports, parties for which Sg.IhracatEngel returns a reason are dropped after the
        // query, so fewer than partiSayisi may remain.
        if (tur == "ihracat") partiler = partiler.Where(p => Sg.IhracatEngel(app, p) is null).ToList();
        if (partiler.Count == 0) return 0;
        // With no cap, decimal.MaxValue keeps Math.Min below from ever limiting the amount.
        decimal kalan = enCokKg > 0 ? enCokKg : decimal.MaxValue;
        var satirlar = new List<Kayit>();
        foreach (var p in partiler)
        {
            // A 3,000 kg party at 0.45 gives 1,350 kg. With a 5,200 kg cap and parties of 4,000
            // and 3,000 at full share, the second gives min(3,000, 1,200) = 1,200 and the loop
            // stops at the next party.
            decimal miktar = Math.Min(Math.Floor(p.Ondalik("kalan_kg") * oran), kalan);
            if (miktar <= 0) break;
            kalan -= miktar;
            // Package count uses 25 kg units for pistachio products and 12.5 kg for all others,
            // rounded down.
            satirlar.Add(new Kayit { ["parti_id"] = p.Id, ["kg"] = miktar, ["ambalaj_adedi"] = (long)Math.Floor(miktar / (kod.StartsWith("AF") ? 25m : 12.5m)), ["birim_fiyat"] = birimFiyat });
        }
        // A null contract id compares false with 0, so both null and 0 become null. Container and
        // seal numbers are set only for exports, and the e-document only once the shipment has
        // been sent.
        var veri = new Kayit { ["tarih"] = ileriGun.HasValue ? Tr.TarihEkle(Tr.Bugun(), ileriGun.Value, "day") : Tr.Bugun(), ["tur"] = tur, ["musteri_id"] = musteri, ["sozlesme_id"] = sozlesme > 0 ? (object?)sozlesme : null, ["durum"] = durum, ["doviz"] = doviz, ["kur"] = kur, ["teslim_sekli"] = teslim, ["plaka"] = Demo.Plaka("44"), ["konteyner_no"] = tur == "ihracat" ? "MSKU " + Demo.Sayi(100000, 999999) + "-" + Demo.Sayi(1, 9) : null, ["muhur_no"] = tur == "ihracat" ? "TR " + Demo.Sayi(1000000, 9999999) : null, ["varis_yeri"] = varis, ["borsa_tescil"] = borsa ? 1 : 0, ["borsa_tescil_no"] = borsa && durum == "sevk_edildi" ? "MTB-2026/S" + Demo.Sayi(100, 999) : null, ["e_belge_durum"] = durum == "sevk_edildi" ? "duzenlendi" : "hazirlanmadi", ["e_belge_no"] = durum == "sevk_edildi" ? "AKM2026" + Demo.Sayi(100000000, 999999999) : null };
        return app.Kaydet("sevkiyat", veri, null, satirlar);
    }
    /// <summary>
    /// Base purchase prices per product and class, with an empty class where the product has none.
    /// FiyatListesi turns each entry into one price-list row.
    /// </summary>
    private static readonly (string Kod, string Sinif, decimal Fiyat)[] BazFiyatlar =
    {
        ("KK-S", "1", 214m), ("KK-S", "2", 198m), ("KK-S", "3", 183m), ("KK-S", "4", 167m), ("KK-S", "5", 151m), ("KK-S", "6", 136m),
        ("KK-G", "Standart", 122m), ("KK-G", "Iskarta", 71m),
        ("KK-M", "1", 245m), ("KK-M", "2", 228m), ("KK-M", "3", 211m), ("KK-M", "4", 192m), ("KK-M", "5", 174m), ("KK-M", "6", 158m),
        ("AF-I", "", 905m), ("AF-C", "24/26", 618m), ("AF-C", "26/28", 592m), ("AF-C", "28/30", 563m),
        ("KU-S", "7", 106m), ("KU-S", "8", 99m), ("KU-S", "9", 91m), ("KU-S", "10", 81m), ("KU-M", "7", 128m), ("KU-M", "8", 119m), ("KU-M", "9", 110m),
        ("YU-KC", "", 44m), ("YU-FK", "", 3.2m), ("YU-US", "", 5.5m)
    };
}
