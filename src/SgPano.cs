/*
 * Builds the wholesaler's home-page dashboard cards. Each public method takes the Uygulama, reads
 * fresh data through its Db queries or record helpers, and returns a UI element assembled with Ui
 * helpers. Click handlers on buttons, links and stats navigate through Gezgin. The methods keep no
 * shared state and need no call order. PozisyonKarti and EmanetMaliyet both start from the
 * Pozisyon result, and PozisyonKarti renders it through PozisyonTablosu in its short layout.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System.Windows;
using static SergiPro.Sg;

namespace SergiPro;

/// <summary>Ana sayfa panoları — toptancının günün işleri.</summary>
public static class SgPano
{
    /// <summary>
    /// When GecerliListe returns null, only a warning is shown. The add button appears only when
    /// Kimlik.Yonetici is true; otherwise null is passed as the second child.
    /// </summary>
    public static object FiyatKarti(Uygulama app)
    {
        var liste = GecerliListe(app);
        if (liste is null)
        {
            return Ui.Dikey(10,
                Ui.Uyari("Yayında fiyat listesi yok. Alım yapmadan önce günün fiyat listesini yayınlayın."),
                app.Kimlik.Yonetici
                    ? Ui.Buton("Fiyat listesi gir", "ana", "ekle", () => Gezgin.YeniKayit("fiyat_listesi", null))
                    : null);
        }
        var kutu = Ui.Dikey();
        // A tarih that differs from Tr.Bugun() adds a warning above the table, but the older
        // list's items are still shown.
        if (liste.Metin("tarih") != Tr.Bugun())
            kutu.Children.Add(Ui.Uyari(
                $"Bugünün fiyat listesi yayınlanmadı; geçerli liste {liste.Metin("liste_no")} ({Tr.TarihBicim(liste["tarih"])}). Kantar ekranından dünkü listeyi yüzdeyle kopyalayabilirsiniz."));
        // Take(8) caps the rows at eight items, in whatever order app.Kalemler returns them.
        var satirlar = app.Kalemler("fiyat_listesi", liste.Id).Take(8).Select(k =>
        {
            // A null or empty degisim_yuzde shows a dash rather than a 0% badge. Otherwise the
            // sign picks the colour: 2.5 gives green, −1 red and 0 grey.
            decimal? d = Cevir.NullVeyaBos(k["degisim_yuzde"]) ? null : k.Ondalik("degisim_yuzde");
            return new object[]
            {
                app.GorunumAdi("urun", k.Tam("urun_id")),
                k.Metin("sinif_kodu"),
                Tr.ParaBicim(k["baz_fiyat"]),
                d is { } v ? Ui.Rozet($"{Isaret(v, 1)}%", v > 0 ? "yesil" : v < 0 ? "kirmizi" : "gri", false) : "—",
            };
        }).ToList();
        kutu.Children.Add(Ui.Ipucu($"{liste.Metin("liste_no")} · {Tr.TarihBicim(liste["tarih"])}"));
        kutu.Children.Add(Ui.Tablo([
            "Ürün",
            new TabloSutunu("Sınıf"),
            new TabloSutunu("Baz (₺/kg)", Sayi: true),
            new TabloSutunu("Değişim", Sayi: true),
        ], satirlar));
        return kutu;
    }

    /// <summary>
    /// Adds one error-style warning for each group flagged KendiMalEksi, then the short position
    /// table and a link to the full position page.
    /// </summary>
    public static object PozisyonKarti(Uygulama app)
    {
        var poz = Pozisyon(app);
        var kutu = Ui.Dikey();
        foreach (var g in poz.Gruplar.Where(x => x.KendiMalEksi))
            kutu.Children.Add(Ui.Uyari(
                $"{GrupAdi(g.Grup)}: kendi mal {Tr.SayiBicim(g.KendiMal, 0)} kg — emanet mal işlenmiş ya da satılmış; fiyat yükselirse zarar riski var.",
                "hata"));
        kutu.Children.Add(PozisyonTablosu(poz, kisa: true));
        kutu.Children.Add(Ui.Baglanti("Pozisyon ve maliyet panosu, fiyat senaryosu →",
            () => Gezgin.Sayfa("pozisyon")));
        return kutu;
    }

    /// <summary>
    /// The cell order here must match the headers chosen below. The short layout has five cells:
    /// name, physical, emanet, kendi mal and net. The long layout inserts AcikSatis after kendi mal
    /// and appends BorcYuku, for seven cells.
    /// </summary>
    public static UIElement PozisyonTablosu(PozisyonSonucu poz, bool kisa)
    {
        var satirlar = new List<object[]>();
        // renkler runs parallel to satirlar, so satirRengi's index i picks each row's colour.
        // Flagged groups get red and the rest null.
        var renkler = new List<string?>();
        foreach (var g in poz.Gruplar)
        {
            object adHucre = g.KendiMalEksi
                ? Ui.Yatay(6, Ui.Kalin(GrupAdi(g.Grup)), Ui.Rozet("Kendi mal eksi", "kirmizi", true))
                : Ui.Kalin(GrupAdi(g.Grup));
            var satir = new List<object>
            {
                adHucre,
                Tr.SayiBicim(g.Fiziksel, 0),
                Tr.SayiBicim(g.Emanet, 0),
                g.KendiMalEksi ? Ui.Kalin(Tr.SayiBicim(g.KendiMal, 0)) : Tr.SayiBicim(g.KendiMal, 0),
            };
            if (!kisa) satir.Add(Tr.SayiBicim(g.AcikSatis, 0));
            satir.Add(Ui.Kalin(Tr.SayiBicim(g.Net, 0)));
            if (!kisa) satir.Add(Tr.ParaBicim(g.BorcYuku));
            satirlar.Add(satir.ToArray());
            renkler.Add(g.KendiMalEksi ? "kirmizi" : null);
        }
        // The sigma flag is passed as true only for the long layout.
        return Ui.Tablo(
            kisa
                ? ["Grup", new TabloSutunu("Fiziksel (kg)", Sayi: true), new TabloSutunu("Emanet (kg)", Sayi: true), new TabloSutunu("Kendi mal", Sayi: true), new TabloSutunu("Net", Sayi: true)]
                : ["Ürün grubu", new TabloSutunu("Fiziksel stok (ham eşd. kg)", Sayi: true), new TabloSutunu("Emanet yükümlülüğü (kg)", Sayi: true),
                    new TabloSutunu("Kendi mal (kg)", Sayi: true), new TabloSutunu("Açık satış (kg)", Sayi: true),
                    new TabloSutunu("Net pozisyon (kg)", Sayi: true), new TabloSutunu("Emanetin güncel değeri", Sayi: true)],
            satirlar, bos: "Stok ya da emanet yok.", satirRengi: i => renkler[i], sigma: !kisa);
    }

    /// <summary>
    /// Totals today's completed alım fişleri per product, sorted by payable kg, highest first.
    /// Money columns are filled only when ParaGorur is true or the "kantar" role is permitted;
    /// otherwise they show dashes.
    /// </summary>
    public static object BugunkuAlim(Uygulama app)
    {
        bool para = ParaGorur(app) || app.Kimlik.RolIzinli("kantar");
        // The lower bound on tarih_saat is the Tr.Bugun() value with " 00:00:00" appended.
        var satirlar = app.Db.Satirlar(
            "SELECT `urun_id`, COUNT(*) AS `n`, SUM(`net_kg`) AS `net`, SUM(`odenecek_kg`) AS `od`, SUM(`brut_tutar`) AS `tutar`," +
            " SUM(`emanet_kg`) AS `emanet` FROM `alim_fisi` WHERE `durum` = 'tamamlandi' AND `tarih_saat` >= ? GROUP BY `urun_id` ORDER BY `od` DESC",
            Tr.Bugun() + " 00:00:00");
        if (satirlar.Count == 0)
            return Ui.Bos("Bugün tamamlanan alım yok.", "kamyon",
                Ui.Buton("Kantar ekranı", "ana", "terazi", () => Gezgin.Sayfa("kantar")));
        var tablo = satirlar.Select(r =>
        {
            // The average price divides the priced amount by payable weight minus entrusted
            // weight. For example, tutar 50,000 with od 12,000 and emanet 2,000 gives 50,000 /
            // 10,000 = 5.00 ₺/kg. A net of zero or less shows a dash instead of dividing.
            decimal net = r.Ondalik("od") - r.Ondalik("emanet");
            return new object[]
            {
                app.GorunumAdi("urun", r.Tam("urun_id")),
                r.Tam("n").ToString(Inv), Tr.SayiBicim(r["net"], 0), Tr.SayiBicim(r["emanet"], 0),
                para ? Tr.ParaBicim(r["tutar"]) : "—",
                para && net > 0 ? Tr.ParaBicim(r.Ondalik("tutar") / net) : "—",
            };
        }).ToList();
        return Ui.Tablo(["Ürün", new TabloSutunu("Araç", Sayi: true), new TabloSutunu("Net kg", Sayi: true),
            new TabloSutunu("Emanet kg", Sayi: true), new TabloSutunu("Fiyatlı tutar", Sayi: true), new TabloSutunu("Ort. ₺/kg", Sayi: true)], tablo);
    }

    /// <summary>
    /// Three stats summarise entrusted goods, debt load and potential stock gain. A table below
    /// compares each stocked group's average cost with its current price.
    /// </summary>
    public static object EmanetMaliyet(Uygulama app)
    {
        var bekleyenler = EmanetSatirlari(app);
        decimal toplam = bekleyenler.Sum(s => s.Ondalik("emanet_kalan_kg"));
        // With no pending rows this falls back to 0, because Max on an empty list would throw.
        int enEskiGun = bekleyenler.Count > 0 ? bekleyenler.Max(s => Gun(s.MetinVeyaNull("tarih_saat"), Tr.Bugun())) : 0;
        var poz = Pozisyon(app);
        // Both totals add up the per-group BorcYuku and Potansiyel values from the Pozisyon
        // result.
        decimal borc = poz.Gruplar.Sum(g => g.BorcYuku);
        decimal potansiyel = poz.Gruplar.Sum(g => g.Potansiyel);
        var izgara = Ui.Izgara([
            Ui.Istatistik("Emanet", Kg(toplam, 0), "saat", "mor",
                bekleyenler.Select(s => s.Tam("cari_id")).Distinct().Count() + " üretici"),
            Ui.Istatistik("Güncel fiyatla borç yükü", Tr.ParaBicim(borc), "cuzdan", "turuncu",
                "En eski emanet " + enEskiGun + " gün", () => Gezgin.Rapor("emanet-yaslandirma")),
            Ui.Istatistik("Stokun potansiyel kâr/zararı", Tr.ParaBicim(potansiyel),
                potansiyel >= 0 ? "artis" : "azalis", potansiyel >= 0 ? "yesil" : "kirmizi",
                "Güncel fiyat − ortalama maliyet"),
        ]);
        var tablo = Ui.Tablo(
            ["Ürün grubu", new TabloSutunu("Ort. maliyet", Sayi: true), new TabloSutunu("Güncel fiyat", Sayi: true), new TabloSutunu("Fark", Sayi: true)],
            poz.Gruplar.Where(g => g.StokKg > 0).Select(g => new object[]
            {
                GrupAdi(g.Grup), Tr.ParaBicim(g.OrtMaliyet), g.OrtFiyat > 0 ? Tr.ParaBicim(g.OrtFiyat) : "—",
                g.OrtFiyat <= 0 ? "—" : Ui.Rozet(Isaret(g.OrtFiyat - g.OrtMaliyet, 2) + " ₺", g.OrtFiyat >= g.OrtMaliyet ? "yesil" : "kirmizi", false),
            }).ToList(), bos: "Stok yok.");
        return Ui.Dikey(12, izgara, tablo);
    }

    public static object Odenecekler(Uygulama app)
    {
        // Each cari's balance is its summed alacak minus its summed borc, limited to the uretici,
        // tuccar and koy_aracisi types.
        var bakiye = app.Db.Satirlar(
            "SELECT h.`cari_id`, SUM(h.`alacak`) - SUM(h.`borc`) AS `b` FROM `cari_hareket` h JOIN `cari` c ON c.`id` = h.`cari_id`" +
            " WHERE c.`tur` IN ('uretici','tuccar','koy_aracisi') GROUP BY h.`cari_id`");
        // Only balances above 0.005 count, so a residue such as 0.004 is not shown as payable. The
        // cari count in the stat below uses the same threshold.
        decimal odenecek = bakiye.Where(r => r.Ondalik("b") > 0.005m).Sum(r => r.Ondalik("b"));
        string hafta = Tr.TarihEkle(Tr.Bugun(), 7);
        // Pending, non-cancelled receipts due on or before the date seven days ahead are summed.
        // There is no lower bound, so overdue ones are included.
        decimal vadeli = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`net_tutar`), 0) FROM `makbuz` WHERE `durum` <> 'iptal' AND `odeme_durumu` = 'bekliyor' AND `odeme_vadesi` <= ?", hafta);
        var avans = app.Db.Satirlar(
            "SELECT `cari_id`, SUM(`borc`) AS `t`, MIN(`vade_tarihi`) AS `v` FROM `cari_hareket`" +
            " WHERE `tur` IN ('avans','girdi_borcu') AND `kapandi` = 0 GROUP BY `cari_id`");
        // The grouped rows only supply cari ids. Each open amount comes from AcikAvans rather than
        // from the summed t column.
        decimal acikAvans = avans.Sum(r => AcikAvans(app, r.Tam("cari_id")));
        decimal vadeGecen = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`borc`), 0) FROM `cari_hareket` WHERE `tur` IN ('avans','girdi_borcu') AND `kapandi` = 0 AND `vade_tarihi` < ?", Tr.Bugun());
        // A cari counts as over its limit when AcikAvans exceeds avans_limiti by more than 0.004.
        // Rows whose cari record is not found are skipped.
        int limitAsan = avans.Count(r =>
        {
            var c = app.Bul("cari", r.Tam("cari_id"));
            return c is not null && AcikAvans(app, c.Id) > c.Ondalik("avans_limiti") + 0.004m;
        });
        // The count and the total in the third stat both filter on durum "veri_hazir".
        int uygunsuzMakbuz = app.Say("makbuz", new Kosul { ["durum"] = "veri_hazir" });

        return Ui.Izgara([
            Ui.Istatistik("Ödenecek üretici bakiyesi", Tr.ParaBicim(odenecek), "cuzdan", "kirmizi",
                bakiye.Count(r => r.Ondalik("b") > 0.005m) + " cari · bu hafta vadeli " + Tr.ParaBicim(vadeli),
                () => Gezgin.Sayfa("odeme-masasi")),
            Ui.Istatistik("Açık avans / girdi", Tr.ParaBicim(acikAvans), "kart", "turuncu",
                "Vadesi geçen " + Tr.ParaBicim(vadeGecen) + " · limit aşan " + limitAsan,
                () => Gezgin.Rapor("avans-yaslandirma")),
            Ui.Istatistik("e-Müstahsil'e aktarılmamış", uygunsuzMakbuz.ToString(Inv) + " makbuz", "fis", "sari",
                Tr.ParaBicim(app.Topla("makbuz", "net_tutar", new Kosul { ["durum"] = "veri_hazir" })),
                () => Gezgin.Sayfa("emustahsil")),
        ]);
    }

    /// <summary>
    /// Lists active depots by kod, each showing stock against capacity, then a bar chart of the
    /// eight products with the most remaining kg.
    /// </summary>
    public static object DepoDoluluk(Uygulama app)
    {
        var aktifler = app.Listele("depo", new Kosul { ["aktif"] = 1 }, "kod ASC");
        if (aktifler.Count == 0)
            return Ui.Bos("Henüz depo tanımlanmadı.", "depo", Ui.Buton("Depo ekle", "ana", "ekle", () => Gezgin.YeniKayit("depo")));
        var kutu = Ui.Dikey(6);
        foreach (var d in aktifler)
        {
            decimal stok = DepoStok(app, d.Id);
            decimal kapasite = d.Ondalik("kapasite_kg");
            // The ratio is capped at 1. A capacity of zero or less gives 0 and hides the bar and
            // percentage. For example, 8,000 of 10,000 kg gives 0.8, which is orange; above 0.9 is
            // red, and 0.75 or below is green.
            double oran = kapasite > 0 ? (double)Math.Min(1, stok / kapasite) : 0;
            string renk = oran > 0.9 ? "kirmizi" : oran > 0.75 ? "turuncu" : "yesil";
            // Copying into a local lets each click lambda capture its own depot's id.
            long id = d.Id;
            kutu.Children.Add(Ui.ListeOgesi(d.Metin("ad"),
                Kg(stok, 0) + (kapasite > 0 ? " / " + Kg(kapasite, 0) + " · %" + Tr.SayiBicim((decimal)oran * 100, 0) : string.Empty),
                renk, kapasite > 0 ? Ui.IlerlemeCubugu(oran, renk) : null, () => Gezgin.Liste("parti", new { depo_id = id })));
        }
        // The kalan_kg > 0.001 filter drops near-zero remainders before the products are ranked.
        var stoklar = app.Db.Satirlar(
            "SELECT `urun_id`, SUM(`kalan_kg`) AS `kg` FROM `parti` WHERE `kalan_kg` > 0.001 GROUP BY `urun_id` ORDER BY `kg` DESC LIMIT 8");
        if (stoklar.Count > 0)
        {
            kutu.Children.Add(Ui.UstBaslik("Ürün bazında stok (kg)"));
            kutu.Children.Add(Ui.CubukGrafik(
                stoklar.Select(r => (app.GorunumAdi("urun", r.Tam("urun_id")), (double)r.Ondalik("kg"))), "sayi", 180));
        }
        return kutu;
    }

    /// <summary>
    /// Shows up to eight parties needing attention, blocked ones first and then the oldest entries.
    /// Two count badges always appear, even when no party matches.
    /// </summary>
    public static object AnalizBekleyen(Uygulama app)
    {
        // yakin lies 15 days ahead, so "uygun" parties whose validity ends by then are included,
        // along with any whose validity has already passed.
        string yakin = Tr.TarihEkle(Tr.Bugun(), 15);
        var bekleyen = app.Db.Satirlar(
            "SELECT * FROM `parti` WHERE `kalan_kg` > 0.001 AND (`bloke` = 1 OR `analiz_durumu` IN ('numune_gonderildi','uygun_degil')" +
            " OR (`analiz_durumu` = 'uygun' AND `analiz_gecerlilik` <= ?)) ORDER BY `bloke` DESC, `giris_tarihi` ASC LIMIT 8", yakin);
        int acikAnaliz = app.Say("analiz", new Kosul { ["sonuc"] = "bekleniyor" });
        // Parties of type yan_urun and those flagged ic_piyasa are left out of the
        // missing-analysis count.
        long analizsiz = app.Db.DegerTam(
            "SELECT COUNT(*) FROM `parti` WHERE `kalan_kg` > 0.001 AND `analiz_durumu` = 'yapilmadi' AND `tur` <> 'yan_urun' AND `ic_piyasa` = 0");
        var kutu = Ui.Dikey();
        kutu.Children.Add(Ui.Yatay(8,
            Ui.Rozet(acikAnaliz + " analiz sonucu bekleniyor", acikAnaliz > 0 ? "sari" : "gri", true),
            Ui.Rozet(analizsiz + " partide analiz yok", "gri", true)));
        if (bekleyen.Count == 0)
        {
            kutu.Children.Add(Ui.Ipucu("Bloke, uygunsuz ya da süresi dolmak üzere olan parti yok."));
            return kutu;
        }
        kutu.Children.Add(Ui.Tablo([new TabloSutunu("Parti"), "Ürün", new TabloSutunu("Kalan kg", Sayi: true), new TabloSutunu("Durum"), "Geçerlilik / neden"],
            bekleyen.Select(p => new object[]
            {
                Ui.Baglanti(p.Metin("parti_no"), () => Gezgin.Ac("parti", p.Id)),
                app.GorunumAdi("urun", p.Tam("urun_id")),
                Tr.SayiBicim(p["kalan_kg"], 0),
                p.Bool("bloke") ? Ui.Rozet("Bloke", "kirmizi", true) : Ui.SecimRozeti(app, "parti", "analiz_durumu", p["analiz_durumu"]),
                p.Metin("analiz_durumu") == "uygun" ? Tr.TarihBicim(p["analiz_gecerlilik"]) : Tr.Kisalt(p.Metin("bloke_nedeni"), 40),
            }).ToList()));
        return kutu;
    }

    /// <summary>
    /// Charts the yield of completed processing orders from Tr.Bugun() minus six days onward,
    /// excluding birlestirme orders.
    /// </summary>
    public static object Randiman7(Uygulama app)
    {
        string baslangic = Tr.TarihEkle(Tr.Bugun(), -6);
        var emirler = app.Listele("isleme_emri", new Kosul { ["durum"] = "tamamlandi", ["tarih >="] = baslangic, ["islem_turu !="] = "birlestirme" }, "tarih ASC");
        if (emirler.Count == 0)
        {
            // When that window is empty, the five most recent completed orders are used instead.
            // They are reversed into ascending date order to match the main path.
            var son = app.Listele("isleme_emri", new Kosul { ["durum"] = "tamamlandi", ["islem_turu !="] = "birlestirme" }, "tarih DESC", 5);
            if (son.Count == 0)
                return Ui.Bos("Tamamlanmış işleme emri yok.", "fabrika");
            emirler = son.AsEnumerable().Reverse().ToList();
        }
        var kutu = Ui.Dikey();
        // Each label joins the order number with the first five characters of the TarihBicim
        // output.
        kutu.Children.Add(Ui.CubukGrafik(emirler.Select(e => (e.Metin("emir_no") + " · " + Tr.TarihBicim(e["tarih"])[..5], (double)e.Ondalik("randiman"))), "yuzde", 180));
        // emirler is never empty at this point, so Average cannot throw on an empty sequence.
        decimal ortFire = emirler.Average(e => e.Ondalik("fire_yuzde"));
        kutu.Children.Add(Ui.Ipucu("Ortalama randıman %" + Tr.SayiBicim(emirler.Average(e => e.Ondalik("randiman")), 1)
            + " · ortalama fire %" + Tr.SayiBicim(ortFire, 2)
            + (emirler.Any(e => e.Bool("fire_sapma")) ? " · " + emirler.Count(e => e.Bool("fire_sapma")) + " emirde fire toleransı aşıldı" : string.Empty)));
        return kutu;
    }

    /// <summary>
    /// Lists up to five planned shipments followed by up to five open or partial sales contracts.
    /// The rows are not re-sorted across the two sources.
    /// </summary>
    public static object Sevkiyatlar(Uygulama app)
    {
        var planlanan = app.Listele("sevkiyat", new Kosul { ["durum"] = "planlandi" }, "tarih ASC", 5);
        var yaklasan = app.Listele("satis_sozlesme", new Kosul { ["durum"] = new[] { "acik", "kismi" } }, "teslim_bitis ASC", 5);
        var satirlar = new List<object[]>();
        foreach (var s in planlanan)
        {
            // The local id gives each link's lambda its own record id.
            long id = s.Id;
            satirlar.Add(new object[]
            {
                Ui.Baglanti(s.Metin("sevk_no"), () => Gezgin.Ac("sevkiyat", id)), Tr.TarihBicim(s["tarih"]),
                app.GorunumAdi("cari", s.Tam("musteri_id")),
                Tr.SayiBicim(s["toplam_kg"], 0) + " kg", Ui.Rozet("Planlı sevk", "sari", true),
            });
        }
        foreach (var s in yaklasan)
        {
            long id = s.Id;
            // The badge text is "Sözleşme" when teslim_bitis is null or empty, "Teslim süresi
            // geçti" when kalanGun is negative, and the number of days left otherwise. The colour
            // always follows kalanGun: below zero red, up to 15 orange, otherwise blue.
            int kalanGun = Gun(Tr.Bugun(), s.MetinVeyaNull("teslim_bitis"));
            satirlar.Add(new object[]
            {
                Ui.Baglanti(s.Metin("sozlesme_no"), () => Gezgin.Ac("satis_sozlesme", id)), Tr.TarihBicim(s["teslim_bitis"]),
                app.GorunumAdi("cari", s.Tam("musteri_id")), "Kalan " + Tr.SayiBicim(s["kalan_kg"], 0) + " kg",
                Ui.Rozet(Cevir.NullVeyaBos(s["teslim_bitis"]) ? "Sözleşme" : kalanGun < 0 ? "Teslim süresi geçti" : kalanGun + " gün kaldı",
                    kalanGun < 0 ? "kirmizi" : kalanGun <= 15 ? "turuncu" : "mavi", true),
            });
        }
        return Ui.Tablo([new TabloSutunu("Belge"), new TabloSutunu("Tarih"), "Müşteri", new TabloSutunu("Miktar", Sayi: true), new TabloSutunu("Durum")],
            satirlar, bos: "Planlı sevkiyat ya da açık sözleşme yok.");
    }

    /// <summary>
    /// Builds daily quality averages for completed and awaiting-approval fişler from Tr.Bugun()
    /// minus six days onward. Days are grouped by the first ten characters of tarih_saat.
    /// </summary>
    public static object KaliteTrendi(Uygulama app)
    {
        string baslangic = Tr.TarihEkle(Tr.Bugun(), -6) + " 00:00:00";
        var gunler = app.Db.Satirlar(
            "SELECT substr(`tarih_saat`, 1, 10) AS `gun`, COUNT(*) AS `n`, AVG(`nem`) AS `nem`, AVG(`kalite_duzeltme_yuzde`) AS `duz`," +
            " AVG(`randiman`) AS `ran`, SUM(`red_onerisi`) AS `red` FROM `alim_fisi` WHERE `durum` IN ('tamamlandi','onay_bekliyor') AND `tarih_saat` >= ?" +
            " GROUP BY substr(`tarih_saat`, 1, 10) ORDER BY `gun`", baslangic);
        if (gunler.Count == 0)
            return Ui.Bos("Son 7 günde ekspertizli alım yok.", "laboratuvar");
        var satirlar = gunler.Select(x => new object[]
        {
            Tr.TarihBicim(x["gun"]), x.Tam("n").ToString(Inv),
            Cevir.NullVeyaBos(x["nem"]) ? "—" : "%" + Tr.SayiBicim(x.Ondalik("nem"), 1),
            Isaret(Yuvarla(x.Ondalik("duz"), 2), 2) + "%",
            Cevir.NullVeyaBos(x["ran"]) ? "—" : "%" + Tr.SayiBicim(x.Ondalik("ran"), 1),
            x.Tam("red") > 0 ? Ui.Rozet("%" + Tr.SayiBicim(x.Ondalik("red") / x.Ondalik("n") * 100, 0), "kirmizi", false) : "%0",
        }).ToList();
        return Ui.Tablo([new TabloSutunu("Gün"), new TabloSutunu("Fiş", Sayi: true), new TabloSutunu("Ort. nem", Sayi: true),
            new TabloSutunu("Kalite düz.", Sayi: true), new TabloSutunu("Ort. randıman", Sayi: true), new TabloSutunu("Red oranı", Sayi: true)], satirlar);
    }
}
