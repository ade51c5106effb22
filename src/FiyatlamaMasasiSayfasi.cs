/*
 * Builds the pricing desk for producers' unpriced consignment stock. Ciz picks a producer from the
 * page parameters, or from a linked purchase slip or pricing record. With no producer it shows an
 * all-producers summary. With one it shows totals, the consignment rows, a pricing form, a FIFO
 * calculation from Sg.FiyatlamaHesapla and a receipt preview. All form state lives in
 * b.Parametreler, and b.Yenile redraws the whole page from it, so each action writes its values
 * there before refreshing. Kaydet stores a pricing record built from those parameters, not from
 * the live controls.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System.Windows;
using static CY.Arayuz.Ui;

namespace SergiPro;

/// <summary>Fiyatlama masası: üreticinin fiyatlanmamış emaneti (FIFO), günün listesi
/// veya pazarlık fiyatı, alım anındaki kalite farkı ve onayda mahsuplu makbuz önizlemesi.</summary>
public static class FiyatlamaMasasiSayfasi
{
	public static object Ciz(Uygulama app, SayfaBaglami b)
	{
		// A numeric "cari" parameter wins; otherwise cariId starts at 0 and the next two lines may
		// fill it from the linked record.
		var cariId = Cevir.SayisalMi(b.Al("cari")) ? Cevir.Tam(b.Al("cari")) : 0L;
		// Each fallback runs only while cariId is still 0, and a missing record leaves it at 0.
		if (cariId == 0 && b.Varlik == "alim_fisi" && b.Id is long alimFisiId) cariId = app.Bul("alim_fisi", alimFisiId)?.Tam("cari_id") ?? 0;
		if (cariId == 0 && b.Varlik == "emanet_fiyatlama" && b.Id is long fiyatlamaId) cariId = app.Bul("emanet_fiyatlama", fiyatlamaId)?.Tam("cari_id") ?? 0;
		var yaslar = SgRaporlar.EmanetYaslari(app);
		// Options come from the consignment-age report rows, labelled with name and kg; the
		// selection is null when no producer is chosen.
		var cariSec = Secim("Üretici", yaslar.Select(x => new SecimOgesi(x.CariId.ToString(Sg.Inv), app.GorunumAdi("cari", x.CariId) + " · " + Sg.Kg(x.Kg, 0))), cariId == 0 ? null : cariId.ToString(Sg.Inv), "Toplu görünüm (tüm üreticiler)");
		cariSec.Width = 420;
		// All parameters are cleared, so product, kg, source and margin from one producer never
		// carry over to another. An empty choice sets no "cari" and returns to the summary view.
		cariSec.Degisti += (a, c) => { b.Parametreler.Clear(); if (!string.IsNullOrEmpty(cariSec.SeciliDeger)) b.Parametreler["cari"] = cariSec.SeciliDeger; b.Yenile(); };
		var sayfa = Dikey(16, Kart(Yatay(10, cariSec)));
		// With no producer only the summary is drawn and the method returns early.
		if (cariId == 0) { sayfa.Children.Add(TopluGorunum(app, b, yaslar)); return sayfa; }
		var cari = app.Bul("cari", cariId);
		if (cari == null) { sayfa.Children.Add(Uyari("Cari bulunamadı.")); return sayfa; }
		var satirlar = Sg.EmanetSatirlari(app, cariId);
		var urunIdleri = satirlar.Select(s => s.Tam("urun_id")).Distinct().ToList();
		var urunId = Cevir.SayisalMi(b.Al("urun")) ? Cevir.Tam(b.Al("urun")) : (urunIdleri.FirstOrDefault());
		if (!urunIdleri.Contains(urunId) && urunIdleri.Count > 0) urunId = urunIdleri[0];
		sayfa.Children.Add(DengeliIzgara([
			Istatistik("Fiyatlanmamış emanet", Sg.Kg(satirlar.Sum(s => s.Ondalik("emanet_kalan_kg")), 0), "saat", "mor", satirlar.Count + " satır"),
			Istatistik("Güncel değer", Tr.ParaBicim(Sg.EmanetDeger(app, cariId), "₺"), "para", "turuncu", "Bugünkü fiyat, alım anındaki kalite farkı"),
			Istatistik("Açık avans / girdi", Tr.ParaBicim(Sg.AcikAvans(app, cariId), "₺"), "kart", "kirmizi"),
			Istatistik("Bakiye", Tr.ParaBicim(Sg.Bakiye(app, cariId), "₺"), "cuzdan", "mavi", "Pozitif: firmanın cariye borcu")], 4, 16, 200));
		if (satirlar.Count == 0) { sayfa.Children.Add(Kart(Bos(cari.Metin("unvan") + " için fiyatlanmamış emanet yok."))); sayfa.Children.Add(SonFiyatlamalar(app, cariId)); return sayfa; }

		var urunSec = Secim("Ürün", urunIdleri.Select(u => new SecimOgesi(u.ToString(Sg.Inv), app.GorunumAdi("urun", u))), urunId.ToString(Sg.Inv));
		urunSec.Width = 260;
		var urun = app.Bul("urun", urunId);
		// A date parameter is used only when it has exactly 10 characters; anything else falls
		// back to today.
		var tarih = Sg.Metin(b.Al("tarih")) is { Length: 10 } t ? t : Tr.Bugun();
		// The default quantity is the remaining kg summed over this product's rows.
		var varsayilanKg = satirlar.Where(s => s.Tam("urun_id") == urunId).Sum(s => s.Ondalik("emanet_kalan_kg"));
		var kg = Sayi("Fiyatlanacak kg", Sg.Sayi(b.Al("kg")) ?? varsayilanKg, 0, "kg");
		kg.SabitBasamak = false;
		var kaynak = Secim("Fiyat kaynağı", [new("gunun_listesi", "Günün listesi"), new("pazarlik", "Pazarlık fiyatı (yönetici onaylı)")], b.Al("kaynak") ?? "gunun_listesi");
		var fark = Sayi("Pazarlık farkı (%)", Sg.Sayi(b.Al("fark")) ?? 0, 2);
		fark.SabitBasamak = false;
		var borsa = OnayKutusu("Borsada tescil edilecek", b.Al("borsa") == "1");
		urunSec.Degisti += (a, c) => { b.Parametreler["urun"] = urunSec.SeciliDeger; b.Parametreler.Remove("kg"); b.Yenile(); };
		sayfa.Children.Add(Kart(GenisTablo(Tablo([new("Alım"), new("Fiş"), "Ürün", new("Sınıf"), new("Kalan kg", true), new("Kalite düz.", true), new("Bekleme", true), new("Güncel ₺/kg", true), new("Güncel değer", true), new("Son tarih")],
			satirlar.Select(s =>
			{
				var guncel = Sg.EmanetGuncelBirim(app, s);
				var gun = Sg.Gun(s.MetinVeyaNull("tarih_saat"), Tr.Bugun());
				var sonTarih = s.MetinVeyaNull("fiyatlama_son_tarih");
				// 999 stands for "no deadline" and keeps such rows out of the ≤ 15 days red badge.
				// Passed deadlines give negative days and are also red.
				var kalanGun = sonTarih == null ? 999 : Sg.Gun(Tr.Bugun(), sonTarih);
				// Row value is remaining kg times the current unit price; both price cells show
				// "—" when no current price is found.
				return (object[])[Tr.TarihBicim(s["tarih_saat"]), Baglanti(s.Metin("fis_no"), () => Gezgin.Ac("alim_fisi", s.Tam("alim_fisi_id"))), app.GorunumAdi("urun", s.Tam("urun_id")), s.Metin("sinif_kodu"), Tr.SayiBicim(s["emanet_kalan_kg"], 0), Sg.Isaret(s.Ondalik("kalite_duzeltme_yuzde"), 2) + "%", gun + " gün", guncel == null ? "—" : Tr.ParaBicim(guncel, "₺"), guncel == null ? "—" : Tr.ParaBicim(s.Ondalik("emanet_kalan_kg") * guncel.Value, "₺"), sonTarih == null ? "—" : kalanGun <= 15 ? Rozet(Tr.TarihBicim(sonTarih), "kirmizi") : Tr.TarihBicim(sonTarih)];
			}).ToList()), 1000), cari.Metin("unvan") + " — fiyatlanmamış emanet satırları (en eskiden)"));

		// After copying the form into the parameters it sets "on" and redraws; Kaydet removes "on"
		// again.
		var hesapla = Buton("Hesapla", "ikincil", "hesap", () => { Hesapla(); b.Parametreler["on"] = "1"; b.Yenile(); });
		hesapla.VerticalAlignment = VerticalAlignment.Bottom;
		// Copies the current control values into the parameters. Kaydet reads only parameters, so
		// every save button calls this first.
		void Hesapla()
		{
			b.Parametreler["urun"] = urunSec.SeciliDeger; b.Parametreler["kg"] = Cevir.Metin(kg.Deger);
			b.Parametreler["kaynak"] = kaynak.SeciliDeger; b.Parametreler["fark"] = Cevir.Metin(fark.Deger); b.Parametreler["borsa"] = borsa.Deger ? "1" : "0";
		}
		var form = Dikey(12, Form((urunSec, AlanGenisligi.Ucte), (kg, AlanGenisligi.Ucte), (kaynak, AlanGenisligi.Ucte), (fark, AlanGenisligi.Ucte), (borsa, AlanGenisligi.Ucte), (hesapla, AlanGenisligi.Ucte)));
		// Works from the control values, which were loaded from the parameters on this draw. An
		// empty kg or margin counts as 0, and an empty source as the day's list.
		var hes = Sg.FiyatlamaHesapla(app, cariId, urunId, kg.Deger ?? 0, tarih, kaynak.SeciliDeger ?? "gunun_listesi", fark.Deger ?? 0);
		foreach (var h in hes.Hatalar) form.Children.Add(Uyari(h));
		if (hes.Kalemler.Count > 0)
		{
			form.Children.Add(Tablo([new("Fiş"), new("Alım"), new("Sınıf"), new("Kg", true), new("Bekleme", true), new("Baz", true), new("Kalite", true), new("Birim", true), new("Tutar", true), new("Tahmine göre", true)],
				hes.Kalemler.Select(k => (object[])[k.FisNo, Tr.TarihBicim(k.AlimTarihi), k.SinifKodu, Tr.SayiBicim(k.FiyatlananKg, 0), k.BeklemeGun + " gün", Tr.ParaBicim(k.BazFiyat, "₺"), Sg.Isaret(k.KaliteDuzeltme, 2) + "%", Tr.ParaBicim(k.BirimFiyat, "₺"), Tr.ParaBicim(k.Tutar, "₺"), Rozet(Sg.Isaret(k.FiyatFarki, 2) + " ₺", k.FiyatFarki >= 0 ? "turuncu" : "yesil")]).ToList(),
				["Toplam", "", "", Tr.SayiBicim(hes.ToplamKg, 0), "", "", "", "", Tr.ParaBicim(hes.ToplamTutar, "₺"), Sg.Isaret(hes.FiyatFarki, 2) + " ₺"]));
			// Shown only when a waiting fee exists; it is kept out of the receipt deduction and
			// noted as separate debt.
			if (hes.BeklemeUcreti > 0) form.Children.Add(Uyari("Emanet bekleme ücreti " + Tr.ParaBicim(hes.BeklemeUcreti, "₺") + ": makbuzdan düşülmez, cariye ayrı borç yazılır.", "bilgi"));
		}
		form.Children.Add(Yatay(8, Buton("Taslak kaydet", "hayalet", "kaydet", () => { Hesapla(); Kaydet(app, b, cariId, urunId, tarih, "taslak"); }),
			Buton(kaynak.SeciliDeger == "pazarlik" && !Sg.Yetkili(app) ? "Onaya gönder (taslak)" : "Onayla ve makbuz verisini oluştur", "basari", "tik", () => { Hesapla(); Kaydet(app, b, cariId, urunId, tarih, kaynak.SeciliDeger == "pazarlik" && !Sg.Yetkili(app) ? "taslak" : "onaylandi"); })));
		var onizleme = MakbuzOnizleme(app, cari, hes, borsa.Deger);
		sayfa.Children.Add(KantarSayfasi.IkiSutun(Kart(form, "FIFO fiyatlama — " + urun!.Metin("ad")), Kart(onizleme, "Makbuz ön izlemesi"), 360));
		sayfa.Children.Add(SonFiyatlamalar(app, cariId));
		return sayfa;
	}

	/// <summary>Cari faturalı (VKN'li) ise stopaj/SGK/borsa kesintisiz fiyatlama
	/// tutarı gösterilir.</summary>
	private static UIElement MakbuzOnizleme(Uygulama app, Kayit cari, Sg.FiyatlamaHesabi hes, bool borsa)
	{
		// For invoiced (VKN) producers MakbuzHesap is not called at all; only the gross pricing
		// total is shown.
		if (Sg.FaturaliMi(cari))
			return Dikey(10, Uyari("Tüccar / VKN'li cari: müstahsil makbuzu ve stopaj yok; fiyatlama tutarı faturalı alım alacağı olarak yazılır.", "bilgi"),
				SgArayuz.TekSutunTanim(("Fiyatlama tutarı", Tr.ParaBicim(hes.ToplamTutar, "₺"))));
		// Deductions, offset and cash come from MakbuzHesap, using the gross total and the
		// exchange flag; the open-advance line is read separately through Sg.AcikAvans.
		var m = Sg.MakbuzHesap(app, cari, hes.ToplamTutar, borsa);
		return Dikey(10, SgArayuz.TekSutunTanim(
			("Brüt bedel", Tr.ParaBicim(hes.ToplamTutar, "₺")),
			("Stopaj (%" + Tr.SayiBicim(m.StopajOrani, 2) + ")", "− " + Tr.ParaBicim(m.Stopaj, "₺")),
			("SGK kesintisi (%" + Tr.SayiBicim(m.SgkOrani, 2) + ")", "− " + Tr.ParaBicim(m.SgkKesinti, "₺")),
			("Borsa (binde " + Tr.SayiBicim(m.BorsaBinde, 2) + ")", "− " + Tr.ParaBicim(m.BorsaKesinti, "₺")),
			("Net tutar", Kalin(Tr.ParaBicim(m.NetTutar, "₺"))),
			("Açık avans ve girdi borcu", Tr.ParaBicim(Sg.AcikAvans(app, cari.Id), "₺")),
			("Önerilen mahsup", Tr.ParaBicim(m.MahsupTutar, "₺")),
			("Ödenecek nakit", Kalin(Tr.ParaBicim(m.OdenecekNakit, "₺")))), Ipucu("Oranlar ayarlardan gelir; mali müşavirinizle teyit edin. Mahsup tek cari hesap üzerinde kendiliğinden oluşur, avans satırları en eski vadeden kapanır."));
	}

	/// <summary>
	/// Builds the record from page parameters, so Hesapla must have run first. istenen_kg is stored
	/// as null when no kg parameter exists.
	/// </summary>
	private static void Kaydet(Uygulama app, SayfaBaglami b, long cariId, long urunId, string tarih, string durum)
	{
		long id = 0;
		// If the save fails inside Dene, the method returns with no message, announcement or
		// refresh.
		if (!KayitIslemleri.Dene(app, () => id = app.Kaydet("emanet_fiyatlama", new Kayit
		{
			["tarih"] = tarih, ["cari_id"] = cariId, ["urun_id"] = urunId,
			["istenen_kg"] = Sg.Sayi(b.Al("kg")), ["fiyat_kaynagi"] = b.Al("kaynak") ?? "gunun_listesi",
			["pazarlik_fark_yuzde"] = Sg.Sayi(b.Al("fark")) ?? 0,
			["borsa_tescil"] = b.Al("borsa") == "1" ? 1L : 0L,
			["durum"] = durum
		})))
			return;
		// Reads the record back for number, total kg and amount, fields this method never writes.
		var k = app.Bul("emanet_fiyatlama", id);
		app.Bildir("basari", k?.Metin("fiyatlama_no") + " " + (durum == "onaylandi" ? "onaylandı: " : "taslak kaydedildi: ") + Sg.Kg(k?.Ondalik("toplam_kg") ?? 0, 0) + " · " + Tr.ParaBicim(k?["toplam_tutar"], "₺") + ".");
		// Announces changes to the pricing record, purchase slips and receipts so views of those
		// entities can refresh.
		KayitIslemleri.Duyur("emanet_fiyatlama", id);
		KayitIslemleri.Duyur("alim_fisi");
		KayitIslemleri.Duyur("makbuz");
		// Dropping "kg" makes the next draw default to the newly remaining stock.
		b.Parametreler.Remove("on"); b.Parametreler.Remove("kg"); b.Yenile();
		// Only approved records offer to print the pricing slip.
		if (durum == "onaylandi" && Ileti.Sor("Fiyatlama dekontu yazdırılsın mı?", "Fiyatlama onaylandı", "Dekontu aç", "Sonra")) Gezgin.Yazdir("emanet_fiyatlama", id, "fiyatlama-dekontu");
	}

	private static UIElement SonFiyatlamalar(Uygulama app, long cariId)
	{
		// Lists this producer's eight latest records, newest date first, with id breaking ties.
		var son = app.Listele("emanet_fiyatlama", new Kosul { ["cari_id"] = cariId }, "tarih DESC, id DESC", 8);
		return Kart(Tablo([new("Fiyatlama"), new("Tarih"), "Ürün", new("Kg", true), new("Tutar", true), new("Durum"), new("")],
			son.Select(f =>
			{
				var id = f.Id;
				// The print button appears only on approved rows. Other rows get null in the last
				// column.
				return (object[])[Baglanti(f.Metin("fiyatlama_no"), () => Gezgin.Ac("emanet_fiyatlama", id)), Tr.TarihBicim(f["tarih"]), app.GorunumAdi("urun", f.Tam("urun_id")), Tr.SayiBicim(f["toplam_kg"], 0), Tr.ParaBicim(f["toplam_tutar"], "₺"), SecimRozeti(app, "emanet_fiyatlama", "durum", f["durum"]), f.Metin("durum") == "onaylandi" ? Buton("Dekont", "hayalet", "yazdir", () => Gezgin.Yazdir("emanet_fiyatlama", id, "fiyatlama-dekontu")) : null];
			}).ToList(), null, null, "Bu üreticiye fiyatlama yapılmadı."), "Son fiyatlamalar");
	}

	/// <summary>Fiyatlanmamış emaneti olan tüm üreticiler; emanet yaşı (en eski satırdan)
	/// sütunu ve ≤ 15 gün kalmışa kırmızı fiyatlama son tarihi.</summary>
	private static UIElement TopluGorunum(Uygulama app, SayfaBaglami b, List<SgRaporlar.EmanetYasi> yaslar)
	{
		var bugun = Tr.Bugun();
		var satirlar = yaslar.Select(x =>
		{
			var cari = app.Bul("cari", x.CariId);
			var cid = x.CariId;
			// Same 999 "no deadline" value as the detail table, so these rows never turn red.
			var kalanGun = x.SonTarih == null ? 999 : Sg.Gun(bugun, x.SonTarih);
			// A reminder link is built only for producers with WhatsApp permission. The message
			// holds the kg, the deadline when set, and the firm name setting.
			var wa = cari?.Bool("whatsapp_izin") == true ? Sg.WaLink(cari.MetinVeyaNull("telefon"), "Sayın " + cari.Metin("unvan") + ", " + Sg.Kg(x.Kg, 0) + " fiyatlanmamış emanet ürününüz bulunmaktadır" + (x.SonTarih != null ? "; fiyatlama son tarihi " + Tr.TarihBicim(x.SonTarih) : "") + ". " + app.Ayar("firma_adi", "")) : null;
			// Clicking a producer clears all parameters and sets only "cari", which opens the
			// detail view. The red badge reads "(geçti)" once the deadline has passed, otherwise
			// the days left.
			return (object[])[Baglanti(cari?.Metin("unvan") ?? "#" + cid, () => { b.Parametreler.Clear(); b.Parametreler["cari"] = cid.ToString(Sg.Inv); b.Yenile(); }), Sg.KoyMetni(cari), Tr.SayiBicim(x.Kg, 0), Tr.ParaBicim(x.Deger, "₺"), x.EnEski + " gün", x.SonTarih == null ? "—" : kalanGun <= 15 ? Rozet(Tr.TarihBicim(x.SonTarih) + (kalanGun < 0 ? " (geçti)" : " (" + kalanGun + " gün)"), "kirmizi") : Tr.TarihBicim(x.SonTarih), wa == null ? null : Buton("Hatırlat", "hayalet", "whatsapp", () => Ileti.Baglanti(wa))];
		}).ToList();
		// Footer sums kg and value over all report rows, not only those with a deadline.
		return Kart(GenisTablo(Tablo([new("Üretici", false, "2*", 170), new("Köy / ilçe", false, "2*", 150), new("Emanet kg", true), new("Güncel değer", true), new("En eski", true), new("Fiyatlama son tarihi"), new("")], satirlar,
			["Toplam", "", Tr.SayiBicim(yaslar.Sum(x => x.Kg), 0), Tr.ParaBicim(yaslar.Sum(x => x.Deger), "₺"), "", "", ""], null, "Fiyatlanmamış emanet yok."), 950), "Tüm üreticilerin emanet bakiyesi", null, "Üreticiye tıklayınca fiyatlama ekranı açılır; son tarihi 15 günden az kalanlar kırmızıdır.");
	}
}
