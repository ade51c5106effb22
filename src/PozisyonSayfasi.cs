/*
 * Builds the position page as a vertical stack of cards, all drawn from one Sg.Pozisyon result:
 * warnings, total tiles, a group table, a per-product cost and price table, a price scenario and a
 * closing trend. Per-product costs come from open lots in the parti table. Consigned kilos are
 * valued at a current consigned unit price where one is found, and own kilos at the lot's recorded
 * cost. The scenario rate is kept in the page context's parameters. The Hesapla button writes the
 * rate back and calls Yenile, so the whole page is rebuilt with the new value. Admin or accounting
 * users get a button that saves a daily closing, and the trend reads the last 56 days of those
 * closings from pozisyon_kapanis.
 */
namespace SergiPro;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

/// <summary>Pozisyon sayfası: fiziksel stok, emanet yükümlülüğü, açık satış ve net pozisyon; ürün bazında maliyet ve fiyat, fiyat senaryosu ve kapanış trendi.</summary>
public static class PozisyonSayfasi {
    /// <summary>Ürün başına kalan kg, emanet kg, kendi malın gerçek ağırlıklı ortalama maliyeti ve emanet kısmı güncel birimle değerlenmiş ortalama maliyet.
    /// Emanet partiler güncel emanet birimiyle, kendi partiler kendi maliyetiyle değerlenir.</summary>
    public static Dictionary<long, UrunMaliyeti> UrunMaliyetleri(Uygulama app) {
        // Maps lot id to its current consigned unit price. Rows without a lot id are skipped, and
        // lots with no value are left out, so the loop below falls back to their own cost.
        var guncel = new Dictionary<long, decimal>();
        foreach (var e in Sg.EmanetSatirlari(app)) {
            if (Cevir.Bos(e["parti_id"])) continue;
            var b = Sg.EmanetGuncelBirim(app, e);
            if (b.HasValue) guncel[e.Tam("parti_id")] = b.Value;
        }
        // Running totals per urun_id: total kg, consigned kg, own kg, own cost sum and valued sum.
        var t = new Dictionary<long, (decimal Kg, decimal EmanetKg, decimal KendiKg, decimal KendiMaliyet, decimal Deger)>();
        // Only lots with more than 0.001 kg left are counted, so near-zero remainders do not enter
        // the averages.
        foreach (var p in app.Db.Satirlar("SELECT `id`, `urun_id`, `kalan_kg`, `emanet_kg`, `birim_maliyet` FROM `parti` WHERE `kalan_kg` > 0.001")) {
            var kalan = p.Ondalik("kalan_kg");
            // Consigned kg is capped at the remaining kg so own kg never goes negative; with kalan
            // 80 and emanet 100, em is 80 and km is 0.
            var em = Math.Min(p.Ondalik("emanet_kg"), kalan);
            var km = kalan - em;
            var gerc = p.Ondalik("birim_maliyet");
            var uid = p.Tam("urun_id");
            // For a product's first lot this returns an all-zero tuple, so the sums start from
            // zero.
            var a = t.GetValueOrDefault(uid);
            // With 100 kg left, 40 kg consigned, cost 50 and a current consigned price of 60: own
            // kg is 60, own cost is 3000, and value is 3000 + 40 × 60 = 5400.
            t[uid] = (a.Kg + kalan, a.EmanetKg + em, a.KendiKg + km, a.KendiMaliyet + km * gerc, a.Deger + km * gerc + em * guncel.GetValueOrDefault(p.Id, gerc));
        }
        // A zero divisor yields 0 instead of throwing. In the example above, GercekOrt is 3000 /
        // 60 = 50 and DegerlenmisOrt is 5400 / 100 = 54.
        return t.ToDictionary(k => k.Key, k => new UrunMaliyeti(k.Value.Kg, k.Value.EmanetKg,
            k.Value.KendiKg > 0 ? k.Value.KendiMaliyet / k.Value.KendiKg : 0, k.Value.Kg > 0 ? k.Value.Deger / k.Value.Kg : 0));
    }

    /// <summary>Pozisyon sayfasını döndürür.</summary>
    public static object Ciz(Uygulama app, SayfaBaglami b) {
        var poz = Sg.Pozisyon(app);
        var govde = Ui.Dikey(16);
        // Adds one error warning for each group whose KendiMalEksi flag is set.
        foreach (var g in poz.Gruplar.Where(x => x.KendiMalEksi))
            govde.Children.Add(Ui.Uyari(Sg.GrupAdi(g.Grup) + ": kendi mal " + Tr.SayiBicim(g.KendiMal, 0) + " kg — emanet mal işlenmiş ya da satılmış; fiyat yükselirse emanet borç yükü stoktan fazla artar.", "hata", null));
        // Four tiles are each summed over all groups, with four per row. The net tile turns red
        // once the total net falls below zero.
        govde.Children.Add(Ui.DengeliIzgara(new UIElement[] {Ui.Istatistik("Fiziksel stok (ham eşd.)", Sg.Kg(poz.Gruplar.Sum(g => g.Fiziksel), 0), "depo", "mavi"),
            Ui.Istatistik("Emanet yükümlülüğü", Sg.Kg(poz.Gruplar.Sum(g => g.Emanet), 0), "saat", "mor", "Borç yükü " + Tr.ParaBicim(poz.Gruplar.Sum(g => g.BorcYuku), "₺")),
            Ui.Istatistik("Açık satış", Sg.Kg(poz.Gruplar.Sum(g => g.AcikSatis), 0), "gemi", "turuncu", "Açık sözleşme + planlı sevkiyat"),
            Ui.Istatistik("Net pozisyon", Sg.Kg(poz.Gruplar.Sum(g => g.Net), 0), "terazi",
                poz.Gruplar.Sum(g => g.Net) >= 0 ? "yesil" : "kirmizi")}, 4, 16, 200));
        govde.Children.Add(Ui.Kart(SgPano.PozisyonTablosu(poz, false), "Ürün grubu bazında açık pozisyon (ham eşdeğer kg)"));

        // Ürün bazında maliyet ve fiyat tablosu: gerçek ağırlıklı maliyet ve değerlenmiş ortalama maliyet, günün baz fiyatı ve satış referans fiyatı ile güncel potansiyel kar/zarar yan yana.
        var maliyetler = UrunMaliyetleri(app);
        // When this is false, both cost columns and the potential K/Z column show a dash.
        var maliyetGor = Sg.MaliyetGorur(app);
        // Products with no stock, consignment or open sales are dropped. A product with no lot
        // above the threshold leaves m null and gets dashes. The sales reference column is Deger /
        // DegerliKg.
        var urunSatir = poz.Urunler.Where(u => u.Kg > 0 || u.Emanet > 0 || u.AcikSatis > 0).Select(u => {
            maliyetler.TryGetValue(u.Urun.Id, out var m);
            // Copied into a local so the click handler opens the lot list filtered to this
            // product.
            var uid = u.Urun.Id;
            return new object[] {Ui.Baglanti(u.Urun.Metin("ad"), () => Gezgin.Liste("parti", new { urun_id = uid })), Tr.SayiBicim(u.Kg, 0), Tr.SayiBicim(u.Emanet, 0), Tr.SayiBicim(u.AcikSatis, 0),
                maliyetGor && m != null ? Tr.ParaBicim(m.GercekOrt, "₺") : "—", maliyetGor && m != null ? Tr.ParaBicim(m.DegerlenmisOrt, "₺") : "—",
                !u.BazFiyat.HasValue ? "—" : Tr.ParaBicim(u.BazFiyat, "₺"), u.DegerliKg > 0 ? Tr.ParaBicim(u.Deger / u.DegerliKg, "₺") : "—",
                maliyetGor && u.DegerliKg > 0 ? Ui.Rozet(Tr.ParaBicim(u.Deger - u.DegerliMaliyet, "₺"), u.Deger >= u.DegerliMaliyet ? "yesil" : "kirmizi") as object : "—",
                u.Tahmini ? Ui.Rozet("Tahmini", "turuncu", true) as object : null};
        }).ToList();
        // The table keeps a width of 1100, so narrow windows get a wide layout rather than
        // squeezed columns.
        govde.Children.Add(Ui.Kart(Ui.GenisTablo(Ui.Tablo(new[] {
            new TabloSutunu("Ürün", false, "2*", 180), new TabloSutunu("Stok kg", true), new TabloSutunu("Emanet kg", true), new TabloSutunu("Açık satış kg", true),
            new TabloSutunu("Gerçek ort. maliyet", true), new TabloSutunu("Değerlenmiş ort.", true),
            new TabloSutunu("Günün baz fiyatı", true), new TabloSutunu("Satış ref.", true),
            new TabloSutunu("Potansiyel K/Z", true), new TabloSutunu("")}, urunSatir, bos: "Stok yok."), 1100),
            "Ürün bazında maliyet ve fiyat", null, "Ürüne tıklayınca partileri açılır."));

        // Fiyat senaryosu: girilen yüzde fiyat değişiminin emanet borç yüküne ve net pozisyonun kar/zararına etkisi.
        var oran = Sg.Sayi(b.Al("oran")) ?? 10m;
        // The rate falls back to 10 when the oran parameter gives no number.
        var oranKutu = Ui.Sayi("Fiyat değişimi (%)", oran, 1, null, false, null, null, null, null);
        oranKutu.SabitBasamak = false;
        oranKutu.Width = 160;
        // Stores the rate as text in Parametreler and rebuilds the page, which reads it back
        // through b.Al.
        var hesapla = Ui.Buton("Hesapla", "ikincil", "hesap", () => { b.Parametreler["oran"] = Cevir.Metin(oranKutu.Deger); b.Yenile(); });
        hesapla.VerticalAlignment = VerticalAlignment.Bottom;
        var senaryoSatir = poz.Gruplar.Select(g => {
            // With a debt load of 200000 and a rate of 10, the change is 20000, shown red because
            // it is positive.
            var borcDegisim = g.BorcYuku * oran / 100;
            // Scales the average price by StokKg / Fiziksel when both are positive. With OrtFiyat
            // 50, StokKg 800 and Fiziksel 1000 this gives 40; otherwise OrtFiyat is used
            // unchanged.
            var fiyat = g.Fiziksel > 0 && g.StokKg > 0 ? g.OrtFiyat * g.StokKg / g.Fiziksel : g.OrtFiyat;
            // With net −500 kg, a price of 40 and a rate of 10, the effect is −2000, shown red.
            var etki = g.Net * fiyat * oran / 100;
            return new object[] {Sg.GrupAdi(g.Grup), Tr.ParaBicim(g.BorcYuku, "₺"),
                Ui.Rozet((borcDegisim >= 0 ? "+" : "") + Tr.ParaBicim(borcDegisim, "₺"), borcDegisim > 0 ? "kirmizi" : "yesil"),
                Tr.SayiBicim(g.Net, 0), Ui.Rozet(Tr.ParaBicim(etki, "₺"), etki >= 0 ? "yesil" : "kirmizi")};
        }).ToList();
        govde.Children.Add(Ui.Kart(Ui.Dikey(12, Ui.Yatay(10, oranKutu, hesapla),
            Ui.Tablo(new[] { new TabloSutunu("Ürün grubu"), new TabloSutunu("Emanet borç yükü", true, "*"), new TabloSutunu("Borç yükü değişimi", true, "*"),
                new TabloSutunu("Net pozisyon (kg)", true, "*"), new TabloSutunu("Pozisyonun K/Z etkisi", true, "*")}, senaryoSatir, bos: "Kayıt bulunamadı."),
            Ui.Ipucu("Emanet borç yükü değişimi = borç yükü × x / 100 (fiyatlanmamış emanet fiyat artışında üreticiye fazla ödenir). Pozisyon etkisi = net pozisyon × güncel fiyat × x / 100.")),
            "Fiyat senaryosu", null, null));
        // The closing button goes into the card next to the title and is null for users without
        // the role.
        govde.Children.Add(Ui.Kart(Trend(app), "Haftalık trend (günlük kapanışlar)", KapanisDugmesi(app, b), null));
        return govde;
    }

    /// <summary>Yönetici ya da muhasebe rolüne günlük pozisyon kapanışını kaydeden düğme; diğer kullanıcılara null.</summary>
    static UIElement? KapanisDugmesi(Uygulama app, SayfaBaglami b) => app.Kimlik.Yonetici || app.Kimlik.RolIzinli("muhasebe") ? Ui.Buton("Günlük kapanışı kaydet", "ikincil", "kaydet",
        () => {
            // The success message, announcement and refresh happen only when Dene returns true.
            // The message shows the count returned by KapanisKaydet.
            if (KayitIslemleri.Dene(app, () => { app.Bildir("basari", "Pozisyon kapanışı kaydedildi (" + Sg.KapanisKaydet(app) + " ürün grubu)."); })) {
                KayitIslemleri.Duyur("pozisyon_kapanis", 0);
                b.Yenile();
            }
        }) : null;

    /// <summary>Son 56 günün günlük pozisyon kapanışlarından net pozisyon eğrisi ve son kapanışın kendi mal/emanet özeti.</summary>
    public static UIElement Trend(Uygulama app) {
        // The query sums every group per date in ascending order, so the last row is the latest
        // closing.
        var baslangic = Tr.TarihEkle(Tr.Bugun(), -56, "day");
        var veriler = app.Db.Satirlar("SELECT `tarih`, SUM(`net_kg`) AS `net`, SUM(`emanet_kg`) AS `em`, SUM(`kendi_mal_kg`) AS `km` FROM `pozisyon_kapanis` WHERE `tarih` >= ? GROUP BY `tarih` ORDER BY `tarih`", baslangic);
        // If no closing exists in the window, an empty state is returned instead of a chart.
        if (veriler.Count == 0) return Ui.Bos("Henüz pozisyon kapanışı alınmadı. Gün sonunda \"Günlük kapanışı kaydet\" düğmesiyle özet kayda geçer.", "grafik");
        // Takes the latest closing for the summary line. Chart labels use the first five
        // characters of each formatted date.
        var v = veriler[^1];
        return Ui.Dikey(10,
            Ui.AlanGrafik(veriler.Select(x => (Tr.TarihBicim(x["tarih"])[..5], (double)x.Ondalik("net"))), "sayi", 200),
            Ui.Ipucu("Net pozisyon (kg, ham eşdeğer). Son kapanış " + Tr.TarihBicim(v["tarih"]) + ": kendi mal " + Tr.SayiBicim(v["km"], 0) + " kg, emanet " + Tr.SayiBicim(v["em"], 0) + " kg."));
    }

    /// <summary>Ürün maliyet özeti: kalan kg, emanet kg, gerçek ve değerlenmiş ortalama birim maliyet.</summary>
    public sealed record UrunMaliyeti(decimal Kg, decimal EmanetKg, decimal GercekOrt, decimal DegerlenmisOrt);
}
