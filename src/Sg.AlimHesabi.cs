/*
 * Turns a purchase entry into a receipt and its lines, prices that receipt, and checks receipts
 * and edits made to it. AlimHazirla builds the receipt fields and line shares from an AlimGirdisi,
 * and AlimOlustur saves them. AlimDegerle takes such a receipt and its lines and runs them through
 * Ekspertiz, KgHesapla and KalemFiyat. It then spreads payable kg across the lines, adds
 * commission through Komisyon and costs, fills empty depots through VarsayilanDepo, and returns
 * derived fields with a text breakdown. KaynakMakbuz, MakbuzAktarilmis and AlimKritikDegisti let
 * callers find the receipt document for a source and spot changes to key fields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CY.Veri;

namespace SergiPro;

/// <summary>İş mantığı katmanı: alım fişi hesaplama motoru, köy aracısı komisyonu, varsayılan depo,
/// alım kaydı ve makbuz denetimleri. Burada düz, test edilebilir fonksiyonlar vardır.</summary>
public static partial class Sg
{
    /// <summary>Köy aracısının komisyon hesabı. Yöntemler: yuzde (tutar×değer%), kg_basi_tl (kg×değer).
    /// Cari kaydında komisyoncu_id boşsa ya da komisyoncu bulunamazsa (null, 0) döner; aksi halde
    /// (komisyoncu cari id, komisyon tutarı TL).</summary>
    public static (long? Id, decimal Tutar) Komisyon(Uygulama app, Kayit cari, decimal tutar, decimal kg)
    {
        if (Cevir.Bos(cari["komisyoncu_id"])) return (null, decimal.Zero);
        var komis = app.Bul("cari", cari.Tam("komisyoncu_id"));
        if (komis is null) return (null, decimal.Zero);
        var deger = komis.Ondalik("komisyon_degeri");
        // Any other or missing method gives zero commission. For example, yuzde with tutar 10000
        // and value 2 gives 200, and kg_basi_tl with 5000 kg and value 0.1 gives 500.
        var tutarK = komis.MetinVeyaNull("komisyon_yontemi") switch
        {
            "yuzde" => tutar * deger / 100m,
            "kg_basi_tl" => kg * deger,
            _ => decimal.Zero,
        };
        return (komis.Id, Yuvarla(tutarK, 2));
    }

    /// <summary>Alımda kullanılan depo seçimi: önce aktif merkez türü depo, yoksa ilk depo, o da yoksa sessizce
    /// oluşturulan "Merkez depo". Kalemlerde boş bırakılan depo_id'leri doldurur.</summary>
    public static long VarsayilanDepo(Uygulama app)
    {
        // A result of 0 is read as no matching row, so the code falls back from an active central
        // depot to the lowest id of any depot.
        var id = app.Db.DegerTam("SELECT `id` FROM `depo` WHERE `tur` = 'merkez' AND `aktif` = 1 ORDER BY `id` LIMIT 1");
        if (id != 0) return id;
        id = app.Db.DegerTam("SELECT `id` FROM `depo` ORDER BY `id` LIMIT 1");
        if (id != 0) return id;
        // When no depot exists at all, one is created with the silent save option, and the id
        // Kaydet returns is used.
        return app.Kaydet("depo", new Kayit { ["kod"] = "MRK", ["ad"] = "Merkez depo", ["tur"] = "merkez", ["aktif"] = 1 }, null, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>
    /// Builds an AlimDegeri holding derived receipt fields, priced lines, errors, warnings and
    /// breakdown lines. It writes nothing to the database, except that VarsayilanDepo may create a
    /// depot.
    /// </summary>
    public static AlimDegeri AlimDegerle(Uygulama app, Kayit fis, IReadOnlyList<Kayit> kalemler)
    {
        var d = new AlimDegeri();
        var urun = Cevir.Bos(fis["urun_id"]) ? null : app.Bul("urun", fis.Tam("urun_id"));
        // Without a product, the result holds only this error; no fields, lines or breakdown are
        // filled.
        if (urun is null) { d.Hatalar.Add("Ürün seçilmedi."); return d; }
        d.Urun = urun;
        var olcum = OlcumCoz(fis["olcum_json"]);
        // Receipt columns override the same values from olcum_json. Note that yabanci_madde is
        // stored under the key yabanci.
        foreach (var (saha, kod) in new[] { ("nem", "nem"), ("so2", "so2"), ("yabanci_madde", "yabanci") })
            if (!Cevir.NullVeyaBos(fis[saha])) olcum[kod] = Cevir.Ondalik(fis[saha]);
        // The receipt's randiman is copied in only when the measurement has no nonzero ic_gram.
        if (JsonSayi(olcum["ic_gram"]).GetValueOrDefault() == decimal.Zero && !Cevir.NullVeyaBos(fis["randiman"]))
            olcum["randiman"] = Cevir.Ondalik(fis["randiman"]);
        var eks = Ekspertiz(app, urun, olcum);
        d.Eks = eks;
        d.Uyarilar.AddRange(eks.Uyarilar);
        // Ambalaj darası: açıkça girilmişse o, yoksa ürün ve ambalaj türüne göre.
        decimal ambalajBirim = !Cevir.NullVeyaBos(fis["ambalaj_dara_kg"]) ? Cevir.Ondalik(fis["ambalaj_dara_kg"]) : Dara(urun, fis.MetinVeyaNull("ambalaj"));
        var dolu = fis.Ondalik("dolu_tarti_kg");
        var bos = fis.Ondalik("bos_tarti_kg");
        var aracNet = Math.Max(decimal.Zero, dolu - bos);
        d.AracNet = aracNet;
        var adet = fis.Tam("ambalaj_adedi");
        var ambalajToplam = adet * ambalajBirim;
        // Negative results are clamped to zero. Example: 12000 − 4000 = 8000 kg truck net; 40
        // sacks × 0.5 kg tare = 20, so net is 7980.
        var net = Math.Max(decimal.Zero, aracNet - ambalajToplam);
        decimal? nem = eks.Degerler.TryGetValue("nem", out var nm) ? nm : null;
        decimal? yab = eks.Degerler.TryGetValue("yabanci", out var y) ? y : null;
        var kg = KgHesapla(net, urun, nem, yab, eks.KgDusum);
        decimal? rand = eks.Degerler.TryGetValue("randiman", out var r) ? r : null;
        var kaliteDzt = eks.KaliteDuzeltme;
        var sabit = eks.SabitDuzeltme;
        // Kalem payları normalize edilir; ödenecek kg paylara göre dağıtılır.
        var n = kalemler.Count;
        var paylar = kalemler.Select(k => Math.Max(decimal.Zero, k.Ondalik("pay_yuzde"))).ToList();
        var topPay = paylar.Sum();
        // Shares are scaled to sum to 100. For example, 30/30 becomes 50/50. If every share is
        // zero or negative, they are split equally, so three lines get 33.33… each. No lines gives
        // an empty list.
        paylar = n == 0 ? [] : topPay > decimal.Zero ? paylar.Select(p => p / topPay * 100m).ToList() : Enumerable.Repeat(100m / n, n).ToList();
        // Each line's kg is rounded to whole kg. Example: 1000 kg over three equal shares gives
        // 333 each; the leftover 1 kg goes to the first line with the largest share.
        var dagilim = paylar.Select(p => Yuvarla(kg.Odenecek * p / 100m, 0)).ToList();
        if (n > 0) dagilim[paylar.IndexOf(paylar.Max())] += kg.Odenecek - dagilim.Sum(); // artık en büyük paya
        var alimTuru = fis.MetinVeyaNull("alim_turu") ?? "fiyatli";
        var tarihSaat = fis.MetinVeyaNull("tarih_saat") ?? Tr.Simdi();
        var bazlar = new List<string>();
        decimal fTop = 0, fKg = 0, eTop = 0, eKg = 0;
        long varsDepo = 0;
        for (var s = 0; s < n; s++)
        {
            var k = kalemler[s];
            // An emanet receipt makes every line emanet, and fiyatli (also the default when
            // alim_turu is null) makes none. Any other type, such as karma, keeps each line's own
            // flag.
            long emanet = alimTuru == "emanet" ? 1 : alimTuru == "fiyatli" ? 0 : (k.Bool("emanet") ? 1 : 0);
            var kod = Metin(k["sinif_kodu"]);
            var kf = KalemFiyat(app, urun, kod, tarihSaat, kaliteDzt, sabit, rand);
            // A pricing error stops the receipt only for priced lines; for emanet lines it becomes
            // a warning. Either way the line continues with zero prices so it still appears in the
            // result.
            if (kf.Hata is not null)
            {
                if (emanet == 1)
                    d.Uyarilar.Add(kf.Hata + " Emanet tahmini değeri 0 alındı.");
                else
                    d.Hatalar.Add(kf.Hata);
                kf = new KalemFiyati(decimal.Zero, decimal.Zero, string.Empty, null, null);
            }
            // For emanet lines this amount goes to tahmini_tutar and tutar stays zero.
            var tutar = Yuvarla(dagilim[s] * kf.Birim, 2);
            var depoId = k.Tam("depo_id");
            // The default depot is looked up at most once per call and cached in varsDepo by the
            // assignment inside the conditional.
            if (depoId == 0) depoId = varsDepo == 0 ? varsDepo = VarsayilanDepo(app) : varsDepo;
            d.Kalemler.Add(new Kayit
            {
                ["sinif_kodu"] = kod.Length > 0 ? kod : null,
                ["pay_yuzde"] = Yuvarla(paylar[s], 2),
                ["odenecek_kg"] = dagilim[s],
                ["emanet"] = emanet,
                ["baz_fiyat"] = kf.Baz,
                ["kalite_duzeltme_yuzde"] = kaliteDzt,
                ["sabit_duzeltme_tl"] = sabit,
                ["birim_fiyat"] = kf.Birim,
                ["tutar"] = emanet == 1 ? decimal.Zero : tutar,
                ["tahmini_tutar"] = emanet == 1 ? tutar : decimal.Zero,
                ["depo_id"] = depoId,
            });
            // bazlar stays index-aligned with d.Kalemler; the breakdown loop below reads bazlar[s]
            // for line s.
            bazlar.Add(kf.Aciklama);
            if (emanet == 1) { eKg += dagilim[s]; eTop += tutar; }
            else { fTop += tutar; fKg += dagilim[s]; }
        }
        // Komisyon (köy aracısı) — yalnız fiyatlı tutar ve kg üzerinden;
        // emanet tutarı komisyon hesabına girmez.
        var cari = Cevir.Bos(fis["cari_id"]) ? null : app.Bul("cari", fis.Tam("cari_id"));
        long? komisID = null;
        var komisTutar = decimal.Zero;
        if (cari is not null)
        {
            // Only priced totals and kg are passed, so emanet lines never raise commission.
            var ko = Komisyon(app, cari, fTop, fKg);
            komisID = ko.Id;
            komisTutar = ko.Tutar;
        }
        // Any value other than firma or uretici leaves both transport cost variables at zero.
        var masrafKimde = fis.MetinVeyaNull("masraf_kimde") ?? "firma";
        var nakliyeHamaliye = fis.Ondalik("nakliye_masraf") + fis.Ondalik("hamaliye_masraf");
        var firmaMasraf = masrafKimde == "firma" ? nakliyeHamaliye : decimal.Zero;
        var ureticiMasraf = masrafKimde == "uretici" ? nakliyeHamaliye : decimal.Zero;
        // Commission counts as a firm cost. The producer's share of costs is not spread over
        // lines; it is returned in UreticiMasraf.
        var firmaToplamMasraf = firmaMasraf + komisTutar;
        // Example: a firm cost of 300 over lines of 600 and 400 kg gives cost shares of 180 and
        // 120. Rounding each line to cents can leave the sum a cent off.
        var masrafKgToplam = dagilim.Sum();
        // This only avoids division by zero; with zero total kg every line's cost share is zero
        // anyway.
        if (masrafKgToplam == decimal.Zero) masrafKgToplam = 1;
        foreach (var s in d.Kalemler) // masraf payı: ödenecek kg oranına orantılı (emanet kalemler dahil tüm kalemlere dağıtılır).
            s["masraf_payi"] = Yuvarla(firmaToplamMasraf * s.Ondalik("odenecek_kg") / masrafKgToplam, 2);
        d.Fis["ambalaj_dara_kg"] = ambalajBirim;
        d.Fis["net_kg"] = net;
        d.Fis["nem"] = nem;
        // The so2 value from Ekspertiz wins; the receipt column is used only as a fallback.
        d.Fis["so2"] = eks.Degerler.TryGetValue("so2", out var so2) ? so2 : Cevir.NullVeyaBos(fis["so2"]) ? null : Cevir.Ondalik(fis["so2"]);
        d.Fis["yabanci_madde"] = yab;
        d.Fis["randiman"] = rand;
        d.Fis["nem_duzeltilmis_kg"] = kg.NemDuzeltilmis;
        d.Fis["odenecek_kg"] = kg.Odenecek;
        d.Fis["kalite_duzeltme_yuzde"] = kaliteDzt;
        d.Fis["sabit_duzeltme_tl"] = sabit;
        d.Fis["kg_dusum_yuzde"] = eks.KgDusum;
        d.Fis["red_onerisi"] = eks.Red ? 1L : 0L;
        d.Fis["ihracata_uygun_on"] = eks.IhracataUygunOn ? 1L : 0L;
        // brut_tutar covers priced lines only; the value of emanet lines is returned separately as
        // EmanetDeger.
        d.Fis["brut_tutar"] = Yuvarla(fTop, 2);
        d.Fis["emanet_kg"] = eKg;
        d.Fis["komisyon_tutar"] = komisTutar;
        d.Fis["komisyoncu_id"] = komisID;
        d.FiyatliKg = fKg;
        d.EmanetDeger = Yuvarla(eTop, 2);
        d.UreticiMasraf = Yuvarla(ureticiMasraf, 2);
        // Döküm satırları.
        var dok = d.Dokum;
        dok.Add("Araç net: " + Tr.SayiBicim(dolu, 0) + " − " + Tr.SayiBicim(bos, 0) + " = " + Kg(aracNet, 0));
        if (ambalajToplam > decimal.Zero) dok.Add("Ambalaj darası: " + adet + " × " + Tr.SayiBicim(ambalajBirim, 2) + " kg = " + Kg(ambalajToplam, 1) + " → net " + Kg(net, 0));
        // The moisture line is shown only when the correction changes the weight by more than 0.05
        // kg.
        if (Math.Abs(kg.NemDuzeltilmis - net) > 0.05m)
            dok.Add("Nem düzeltmesi: nem %" + Tr.SayiBicim(nem ?? 0, 1) + " > standart %" + Tr.SayiBicim(urun.Ondalik("standart_nem"), 1) + (urun.Ondalik("nem_tolerans") > decimal.Zero ? " + tolerans %" + Tr.SayiBicim(urun.Ondalik("nem_tolerans"), 1) : string.Empty) + " → " + Tr.SayiBicim(net, 0) + " × (100 − " + Tr.SayiBicim(nem ?? 0, 1) + ") / (100 − " + Tr.SayiBicim(urun.Ondalik("standart_nem"), 1) + ") = " + Kg(kg.NemDuzeltilmis, 0));
        if (kg.YabanciFazla > decimal.Zero)
            dok.Add("Yabancı madde: %" + Tr.SayiBicim(yab ?? 0, 2) + " (tolerans %" + Tr.SayiBicim(urun.Ondalik("yabanci_madde_tolerans"), 2) + ") → %" + Tr.SayiBicim(kg.YabanciFazla, 2) + " kg düşümü");
        if (eks.KgDusum > decimal.Zero) dok.Add("Kalite kriteri kg düşümü: %" + Tr.SayiBicim(eks.KgDusum, 2));
        dok.Add("Ödenecek miktar: " + Kg(kg.Odenecek, 0));
        foreach (var s in eks.Satirlar) dok.Add(s.Metin);
        if (rand is > decimal.Zero) dok.Add("Randıman (iç oranı): %" + Tr.SayiBicim(rand.Value, 2));
        dok.Add("Toplam kalite düzeltmesi: " + Isaret(kaliteDzt, 2) + "% (sınır −%" + Tr.SayiBicim(urun.Ondalik("max_toplam_kesinti"), 0) + " / +%" + Tr.SayiBicim(urun.Ondalik("max_toplam_prim"), 0) + ")" + (sabit != decimal.Zero ? " · sabit düzeltme " + Isaret(sabit, 2) + " ₺/kg" : string.Empty));
        for (var s = 0; s < d.Kalemler.Count; s++)
        {
            var k = d.Kalemler[s];
            var kod = Metin(k["sinif_kodu"]);
            // Each line shows class, share (only when there are several lines), kg × unit price
            // and base price. Emanet lines show their estimated value instead of an amount.
            dok.Add((kod.Length > 0 ? "Sınıf " + kod + " · " : string.Empty) + (n > 1 ? "%" + Tr.SayiBicim(k.Ondalik("pay_yuzde"), 1) + " · " : string.Empty) + Kg(k.Ondalik("odenecek_kg"), 0) + " × " + Tr.ParaBicim(k.Ondalik("birim_fiyat"), "₺") + " (baz " + Tr.ParaBicim(k.Ondalik("baz_fiyat"), "₺") + (bazlar[s].Length > 0 ? ", " + bazlar[s] : string.Empty) + ")" + (k.Tam("emanet") == 1 ? " → EMANET, tahmini değer " + Tr.ParaBicim(k.Ondalik("tahmini_tutar"), "₺") : " = " + Tr.ParaBicim(k.Ondalik("tutar"), "₺")));
        }
        if (n > 1 && kg.Odenecek > decimal.Zero)
            dok.Add("Ağırlıklı ortalama birim fiyat: " + Tr.ParaBicim(Yuvarla(d.Kalemler.Sum(s => s.Ondalik("odenecek_kg") * s.Ondalik("birim_fiyat")) / kg.Odenecek, 2), "₺"));
        if (komisTutar > decimal.Zero)
            dok.Add("Köy aracısı komisyonu (firma gideri): " + Tr.ParaBicim(komisTutar, "₺"));
        if (ureticiMasraf > decimal.Zero)
            dok.Add("Üreticiye yansıyan nakliye/hamaliye: " + Tr.ParaBicim(ureticiMasraf, "₺"));
        return d;
    }

    /// <summary>Alım girdisinden fiş alanlarını ve sınıf/emanet/kalibre dağılımına göre kalemleri hazırlar;
    /// kayıt yapmaz.</summary>
    public static (Kayit Fis, List<Kayit> Kalemler) AlimHazirla(Uygulama app, AlimGirdisi g)
    {
        // The product may be null; the receipt is still built with the given urun_id and gets the
        // single-class branch below.
        var urun = app.Bul("urun", g.UrunId);
        var olcumJson = new JsonObject();
        foreach (var (kod, deger) in g.Olcum) olcumJson[kod] = deger;
        // Caliber entries with a zero or negative share are dropped, and the rest are stored under
        // olcum_json's kalibre key.
        var kalibre = g.Kalibre.Where(x => x.Yuzde > decimal.Zero).ToList();
        if (kalibre.Count > 0)
        {
            var k = new JsonObject();
            foreach (var (adi, kilo) in kalibre) k[adi] = kilo;
            olcumJson["kalibre"] = k;
        }
        var turu = g.AlimTuru;
        var fis = new Kayit
        {
            ["tarih_saat"] = g.TarihSaat ?? Tr.Simdi(),
            ["cari_id"] = g.CariId == 0 ? null : g.CariId,
            ["urun_id"] = g.UrunId == 0 ? null : g.UrunId,
            ["plaka"] = g.Plaka,
            ["sofor"] = g.Sofor,
            ["alim_noktasi"] = g.AlimNoktasi,
            ["alim_turu"] = turu,
            ["dolu_tarti_kg"] = TartiYuvarla(app, g.DoluKg),
            ["bos_tarti_kg"] = TartiYuvarla(app, g.BosKg),
            ["ambalaj"] = g.Ambalaj,
            ["ambalaj_adedi"] = g.AmbalajAdedi,
            ["ambalaj_dara_kg"] = g.AmbalajDara,
            ["nem"] = g.Olcum.TryGetValue("nem", out var nm) ? nm : null,
            ["so2"] = g.Olcum.TryGetValue("so2", out var s2) ? s2 : null,
            ["yabanci_madde"] = g.Olcum.TryGetValue("yabanci", out var ym) ? ym : null,
            ["olcum_json"] = olcumJson.ToJsonString(null),
            ["sahit_numune_no"] = g.SahitNumuneNo,
            ["nakliye_masraf"] = g.Nakliye,
            ["hamaliye_masraf"] = g.Hamaliye,
            ["masraf_kimde"] = g.MasrafKimde,
            ["borsa_tescil"] = g.BorsaTescil ? 1L : 0L,
            ["borsa_tescil_no"] = g.BorsaTescilNo,
            ["durum"] = g.Durum,
            ["not"] = g.Not,
            ["eksper"] = g.Eksper,
            ["fiyatlama_son_tarih"] = g.FiyatlamaSonTarih,
        };
        // Clamped to the 0–100 range, so an input of 120 becomes 100 and −5 becomes 0.
        decimal emanetYuzde = Math.Max(decimal.Zero, Math.Min(100, g.EmanetYuzde));
        var depoId = g.DepoId;
        var hazirlanan = new List<Kayit>();
        // With per-caliber pricing, each caliber becomes a line with its share of the kept total,
        // e.g. 60 and 40 give 60.00 and 40.00. In karma, the emanet flag comes from KalibreEmanet
        // by caliber name.
        if (urun is not null && urun.Metin("fiyat_yontemi") == "kalibre_dagilimli" && kalibre.Count > 0)
        {
            var toplam = kalibre.Sum(x => x.Yuzde);
            foreach (var (adi, kilo) in kalibre)
                hazirlanan.Add(new Kayit
                {
                    ["sinif_kodu"] = adi,
                    ["pay_yuzde"] = Yuvarla(kilo / toplam * 100m, 2),
                    ["emanet"] = turu == "emanet" || (turu == "karma" && g.KalibreEmanet.Contains(adi)) ? 1L : 0L,
                    ["depo_id"] = depoId,
                });
        }
        else
        {
            // A karma purchase without caliber lines splits one class into a priced and an emanet
            // line. For example, 30 gives 70/30, and 0 gives an emanet line with zero share.
            if (turu == "karma")
            {
                hazirlanan.Add(new Kayit { ["sinif_kodu"] = g.SinifKodu, ["pay_yuzde"] = 100m - emanetYuzde, ["emanet"] = 0L, ["depo_id"] = depoId });
                hazirlanan.Add(new Kayit { ["sinif_kodu"] = g.SinifKodu, ["pay_yuzde"] = emanetYuzde, ["emanet"] = 1L, ["depo_id"] = depoId });
            }
            else hazirlanan.Add(new Kayit { ["sinif_kodu"] = g.SinifKodu, ["pay_yuzde"] = 100m, ["emanet"] = turu == "emanet" ? 1L : 0L, ["depo_id"] = depoId });
        }
        return (fis, hazirlanan);
    }

    /// <summary>Alım fişini kalemleriyle sessizce kaydeder; kayıt id'sini döner.</summary>
    public static long AlimOlustur(Uygulama app, AlimGirdisi g)
    {
        var (fis, kalemler) = AlimHazirla(app, g);
        // The receipt and its lines go to Kaydet together with the silent option; the returned id
        // is the new receipt's.
        return app.Kaydet("alim_fisi", fis, null, kalemler, KaydetSecenek.SessizSecenek);
    }

    /// <summary>
    /// Returns the newest non-cancelled receipt document for a source. Any type other than
    /// alim_fisi is matched on emanet_fiyatlama_id. The column name comes from one of two fixed
    /// strings, and the values go in as parameters.
    /// </summary>
    public static Kayit? KaynakMakbuz(Uygulama app, string tur, long id)
    {
        var kolon = tur == "alim_fisi" ? "alim_fisi_id" : "emanet_fiyatlama_id";
        return app.Db.Satir("SELECT * FROM `makbuz` WHERE `kaynak_turu` = ? AND `" + kolon + "` = ? AND `durum` <> 'iptal' ORDER BY `id` DESC LIMIT 1", tur, id);
    }

    /// <summary>Makbuz aktarılmış ya da GİB onaylı ise true.</summary>
    public static bool MakbuzAktarilmis(Kayit? m) => m is not null && m.Metin("durum") is "aktarildi" or "gib_onayli";

    /// <summary>Alım fişinin kritik alanlarından biri ya da kalemlerin sınıf/pay/emanet değerleri eski kayda göre
    /// değiştiyse true.</summary>
    public static bool AlimKritikDegisti(Kayit fis, Kayit eski, List<Kayit>? kalemler, Uygulama app)
    {
        string[] kolonlar = ["cari_id", "urun_id", "alim_turu", "dolu_tarti_kg", "bos_tarti_kg", "ambalaj_adedi", "ambalaj_dara_kg", "nem", "so2", "yabanci_madde", "randiman", "olcum_json", "durum", "tarih_saat"];
        // Each field is compared with a 0.0001 tolerance passed to Farkli; any single difference
        // is enough to return true.
        foreach (var k in kolonlar) if (Farkli(fis[k], eski[k], 0.0001m)) return true;
        // Without new lines, only the receipt fields are compared.
        if (kalemler is null) return false;
        var eskiK = app.Kalemler("alim_fisi", eski.Id);
        // Lines are compared by position, so reordering the same lines also counts as a change.
        // Share differences up to 0.01 are ignored.
        if (eskiK.Count != kalemler.Count) return true;
        for (var s = 0; s < kalemler.Count; s++)
        {
            if (Metin(kalemler[s]["sinif_kodu"]) != Metin(eskiK[s]["sinif_kodu"]) || Math.Abs(kalemler[s].Ondalik("pay_yuzde") - eskiK[s].Ondalik("pay_yuzde")) > 0.01m || kalemler[s].Tam("emanet") != eskiK[s].Tam("emanet")) return true;
        }
        return false;
    }
}
