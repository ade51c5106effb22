/*
 * Builds the WPF summary panels that are embedded in the record screens for current accounts,
 * purchase slips, lots, shipments and processing orders. Each detail method takes the open record
 * and the app context. It reads derived figures from the Sg helpers and extra rows through app.Bul
 * and app.Db, then arranges them as KPI tiles in a two-column grid with tables, warnings and
 * action buttons below. It wraps the result in a titled section through Ui.Bolum. Money and cost
 * tiles are added only when Sg.ParaGorur or Sg.MaliyetGorur allows it for the current user. Button
 * actions capture record ids in locals and navigate through Gezgin, and nothing is kept between
 * calls.
 */
using CY.Arayuz;
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SergiPro;

/// <summary>Kayıt ekranlarına gömülen özetler ve dökümler.</summary>
public static class SgArayuz
{
  /// <summary>
  /// Number formatting with zero decimals by default, used for the kg cells in the trace tables.
  /// </summary>
  public static string Sayi(object x, int b = 0) => Tr.SayiBicim(x, b);

  /// <summary>
  /// Small 12-size text, used under the red badge in SevkDetay to show the export obstacle reason.
  /// </summary>
  public static UIElement Soluk(string metin) => Ui.Yazi(metin, true, 12);

  /// <summary>Cariler ekranı özeti.</summary>
  public static UIElement CariOzeti(Kayit c, Uygulama app)
  {
    long id = c.Id;
    // The unpriced consignment kg is read once and reused by the tile, the pricing button
    // condition and the WhatsApp text.
    decimal emanet = Sg.EmanetKg(app, id);
    var kpi = new List<UIElement>();
    // The money permission gates the balance, advance, current value and commission tiles, and
    // also the statement and WhatsApp buttons.
    bool para = Sg.ParaGorur(app);
    if (para)
    {
      decimal bakiye = Sg.Bakiye(app, id);
      // The sign of the balance picks the label and colour, while only its absolute value is
      // shown; for example -1500 gives "Carinin borcu" with 1500 in red, and zero counts as green
      // "Cariye borcumuz".
      kpi.Add(Ui.Istatistik(bakiye >= 0 ? "Cariye borcumuz" : "Carinin borcu", Tr.ParaBicim(Math.Abs(bakiye)), "cuzdan", bakiye >= 0 ? "yesil" : "kirmizi", "Bakiye: alacak − borç"));
      // When avans_limiti is zero or less, the hint says every advance needs manager approval
      // instead of showing a limit.
      kpi.Add(Ui.Istatistik("Açık avans / girdi", Tr.ParaBicim(Sg.AcikAvans(app, id)), "kart", "turuncu",
        c.Ondalik("avans_limiti") > 0 ? "Limit " + Tr.ParaBicim(c.Ondalik("avans_limiti")) : "Limit: her avans yönetici onaylı"));
    }
    // The consignment tile is shown even without money permission; its current value hint appears
    // only when there is consignment and para is true, otherwise the hint is null.
    kpi.Add(Ui.Istatistik("Fiyatlanmamış emanet", Sg.Kg(emanet), "saat", "mor", emanet > 0 && para ? "Güncel değer " + Tr.ParaBicim(Sg.EmanetDeger(app, id)) : null));
    // The commission tile is only for koy_aracisi accounts; it sums alacak over komisyon_alacak
    // movements, with COALESCE giving 0 when there are none, and the hint counts accounts whose
    // komisyoncu_id points here.
    if (c.Metin("tur") == "koy_aracisi" && para)
      kpi.Add(Ui.Istatistik("Hak edilen komisyon", Tr.ParaBicim(app.Db.DegerOndalik("SELECT COALESCE(SUM(`alacak`), 0) FROM `cari_hareket` WHERE `cari_id` = ? AND `tur` = 'komisyon_alacak'", id)), "yuzde", "turkuaz", app.Say("cari", new Kosul { ["komisyoncu_id"] = id }) + " üretici getirdi"));
    var gövde = Ui.Dikey(10, Ui.Izgara(kpi, 2, 10));
    // Komut çubuğu.
    var dugmeler = new WrapPanel();
    // Local helper that gives each button a right and bottom margin of 8 so wrapped rows stay
    // spaced; elements that are not FrameworkElement are added without a margin.
    void DugmeEkle(UIElement b) { if (b is FrameworkElement f) f.Margin = new Thickness(0, 0, 8, 8); dugmeler.Children.Add(b); }
    // Pricing the consignment needs both consignment kg and the muhasebe role, and opens the
    // pricing desk filtered to this account.
    if (emanet > 0 && app.Kimlik.RolIzinli("muhasebe")) DugmeEkle(Ui.Buton("Emanet fiyatla", "ana", "etiket", () => Gezgin.Sayfa("fiyatlama-masasi", new { cari = id })));
    if (para)
    {
      DugmeEkle(Ui.Buton("Ekstre yazdır", "ikincil", "yazdir", () => Gezgin.Yazdir("cari", id, "ekstre")));
      if (c.Bool("whatsapp_izin"))
      {
        // Unlike the tile, the balance in this message is formatted as its signed value; the
        // consignment clause is appended only when kg is positive, and the firm name falls back to
        // an empty string.
        string? wa = Sg.WaLink(c.MetinVeyaNull("telefon"), "Sayın " + c.Metin("unvan") + ", " + Tr.TarihBicim(Tr.Bugun()) + " itibarıyla cari bakiyeniz " + Tr.ParaBicim(Sg.Bakiye(app, id))
          + (emanet > 0 ? ", fiyatlanmamış emanetiniz " + Sg.Kg(emanet) : "") + ". " + app.Ayar("firma_adi", ""));  // izin + geçerli telefon yoksa düğme hiç yok
        if (wa != null) DugmeEkle(Ui.Buton("WhatsApp ile özet", "hayalet", "whatsapp", () => Ileti.Baglanti(wa)));
      }
    }
    // The button bar is attached only if at least one button was added, so no empty panel is left
    // in the layout.
    if (dugmeler.Children.Count > 0) gövde.Children.Add(dugmeler);
    // The KVKK warning applies only to uretici accounts whose kvkk_onay flag is not set.
    if (!c.Bool("kvkk_onay") && c.Metin("tur") == "uretici") gövde.Children.Add(Ui.Uyari("""KVKK aydınlatma metni verildi olarak işaretlenmemiş.""", "uyari"));
    return Ui.Bolum("Cari özeti", gövde);
  }

  /// <summary>Alım fişi düzenleme ekranı.</summary>
  public static UIElement AlimDetay(Kayit f, Uygulama app)
  {
    var gövde = Ui.Dikey(10);
    if (f.Metin("durum") == "onay_bekliyor") gövde.Children.Add(Ui.Uyari("""
      Red sınırı aşıldığı için fiyatlı alım yönetici onayı bekliyor. Yönetici fişi düzenleyip durumu "Tamamlandı" yaparak onaylar; o zamana kadar parti ve makbuz oluşmaz.
      """, "uyari"));
    // This warning shows only on completed slips whose ihracata_uygun_on flag is false.
    if (!f.Bool("ihracata_uygun_on") && f.Metin("durum") == "tamamlandi") gövde.Children.Add(Ui.Uyari("""Ekspertizde ihracata uygun bulunmadı (ör. SO₂ AB limiti üzerinde); partiler "iç piyasa" olarak açıldı.""", "uyari"));
    // The payable-kg tile is always present; its hint shows net and moisture-adjusted kg.
    var kpi = new List<UIElement>
    {
      Ui.Istatistik("Ödenecek", Sg.Kg(f.Ondalik("odenecek_kg")), "terazi", "mavi", "Net " + Sg.Kg(f.Ondalik("net_kg")) + " · nem düz. " + Sg.Kg(f.Ondalik("nem_duzeltilmis_kg"))),
    };
    // The priced amount tile appears only when brut_tutar is positive.
    if (f.Ondalik("brut_tutar") > 0) kpi.Add(Ui.Istatistik("Fiyatlı tutar", Tr.ParaBicim(f.Ondalik("brut_tutar")), "para", "yesil", "Kalite düzeltmesi " + Sg.Isaret(f.Ondalik("kalite_duzeltme_yuzde"), 2) + "%"));
    // The deadline suffix is added only when fiyatlama_son_tarih is neither null nor empty.
    if (f.Ondalik("emanet_kg") > 0) kpi.Add(Ui.Istatistik("Emanet", Sg.Kg(f.Ondalik("emanet_kg")), "saat", "mor", "Fiyatlanmamış: " + Sg.Kg(f.Ondalik("emanet_kalan_kg")) + (!Cevir.NullVeyaBos(f["fiyatlama_son_tarih"]) ? " · son gün " + Tr.TarihBicim(f["fiyatlama_son_tarih"]) : "")));
    // The receipt tile needs a non-empty makbuz_id and money permission; if app.Bul returns null,
    // the tile is skipped, and clicking the tile opens the receipt.
    if (!Cevir.Bos(f["makbuz_id"]) && Sg.ParaGorur(app))
    {
      var mk = app.Bul("makbuz", f.Tam("makbuz_id"));
      if (mk != null) kpi.Add(Ui.Istatistik("Makbuz net", Tr.ParaBicim(mk.Ondalik("net_tutar")), "fis", "turuncu", mk.Metin("makbuz_no") + " · nakit " + Tr.ParaBicim(mk.Ondalik("odenecek_nakit")), () => Gezgin.Ac("makbuz", mk.Id)));
    }
    gövde.Children.Add(Ui.Izgara(kpi, 2, 10));
    // ekspertiz_dokum is split on newlines and whitespace-only lines are dropped, so "a\n\nRED b"
    // becomes "1. a" and "2. RED b".
    var satirlar = f.Metin("ekspertiz_dokum").Split('\n').Where(s => s.Trim().Length > 0).ToList();
    if (satirlar.Count == 0) gövde.Children.Add(Ui.Bos("Döküm yok."));
    else
    {
      var dokum = Ui.Dikey(3);
      for (int i = 0; i < satirlar.Count; i++)
      {
        var tb = Ui.Yazi((i + 1) + ". " + satirlar[i], false, 12.5);
        // The match is ordinal and case-sensitive, so a line containing "red" in lowercase keeps
        // the normal colour.
        if (satirlar[i].Contains("RED", StringComparison.Ordinal)) tb.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");  // metin rengi {DynamicResource} ile
        dokum.Children.Add(tb);
      }
      gövde.Children.Add(dokum);
    }
    long id = f.Id;
    // The scale button exists only while durum is tartimda; otherwise null is passed to Ui.Yatay
    // in its place.
    gövde.Children.Add(Ui.Yatay(8, Ui.Buton("Fişi yazdır", "hayalet", "yazdir", () => Gezgin.Yazdir("alim_fisi", id, "alim-fisi")),
      f.Metin("durum") == "tartimda" ? Ui.Buton("Kantar ekranı", "ikincil", "terazi", () => Gezgin.Sayfa("kantar", new { fis = id })) : null));
    return Ui.Bolum("Fiyat hesabı dökümü (fişe basılır)", gövde);
  }

  public static UIElement PartiDetay(Kayit p, Uygulama app)
  {
    // İhracat engeli (null ise uygun).
    string? engel = Sg.IhracatEngel(app, p);
    // With no obstacle the tile is green and shows the analysis validity date; otherwise it is red
    // and shows the reason shortened to 60 characters.
    var kpi = new List<UIElement>
    {
      Ui.Istatistik("Kalan", Sg.Kg(p.Ondalik("kalan_kg")), "depo", "mavi", "Giriş " + Sg.Kg(p.Ondalik("giris_kg"))),
      Ui.Istatistik("İhracat", engel != null ? "Uygun değil" : "Uygun", engel != null ? "kilit" : "onay", engel != null ? "kirmizi" : "yesil", engel != null ? Tr.Kisalt(engel, 60) : "Analiz geçerli: " + Tr.TarihBicim(p["analiz_gecerlilik"])),
    };
    if (p.Ondalik("emanet_kg") > 0) kpi.Add(Ui.Istatistik("Fiyatlanmamış emanet", Sg.Kg(p.Ondalik("emanet_kg")), "saat", "turuncu", "Maliyet tahmini"));
    // The tile is orange with "Tahmini" when maliyet_durumu is tahmini, and green "Kesin" for any
    // other value.
    if (Sg.MaliyetGorur(app)) kpi.Add(Ui.Istatistik("Birim maliyet", Tr.ParaBicim(p.Ondalik("birim_maliyet")) + "/kg", "hesap", p.Metin("maliyet_durumu") == "tahmini" ? "turuncu" : "yesil", p.Metin("maliyet_durumu") == "tahmini" ? "Tahmini (emanet içeriyor)" : "Kesin"));
    var icerik = Ui.Dikey(10, Ui.Izgara(kpi, 2, 10));
    var geriRef = new List<(string Etiket, object Deger)>();  // geri izleme: alım → ekspertiz → üretici
    Kayit? af;
    // The backward trace prefers the purchase slip, then the processing order, and finally the
    // plain source label; af is assigned inside the condition, so it is set only when the id is
    // present.
    if (!Cevir.Bos(p["alim_fisi_id"]) && (af = app.Bul("alim_fisi", p.Tam("alim_fisi_id"))) != null)
    {
      var u = app.Bul("cari", af.Tam("cari_id"));
      long fid = af.Id;
      geriRef.Add(("Alım fişi", Ui.Baglanti(af.Metin("fis_no") + " · " + Tr.TarihSaatBicim(af["tarih_saat"]), () => Gezgin.Ac("alim_fisi", fid))));
      // A missing account shows "—", and the ÇKS part appears only when cks_no is non-empty.
      geriRef.Add(("Üretici", (u?.Metin("unvan") ?? "—") + (u != null && u.Metin("cks_no").Length > 0 ? " · ÇKS " + u.Metin("cks_no") : "")));
      geriRef.Add(("Köy / ilçe / il", Sg.KoyMetni(u)));
      geriRef.Add(("Ekspertiz", "Nem %" + Tr.SayiBicim(af.Ondalik("nem"), 1) + " · kalite düzeltmesi " + Sg.Isaret(af.Ondalik("kalite_duzeltme_yuzde"), 2) + "%" + (af.Metin("sahit_numune_no").Length > 0 ? " · şahit numune " + af.Metin("sahit_numune_no") : "")));
      geriRef.Add(("Plaka", af.Metin("plaka")));
    }
    else if (!Cevir.Bos(p["isleme_emri_id"]) && app.Bul("isleme_emri", p.Tam("isleme_emri_id")) is { } ie)
    {
      long eid = ie.Id;
      geriRef.Add(("İşleme emri", Ui.Baglanti(ie.Metin("emir_no") + " · " + app.Goster("isleme_emri", "islem_turu", ie["islem_turu"]), () => Gezgin.Ac("isleme_emri", eid))));
      // Input lots of the processing order are read in line-id order and listed by lot number,
      // separated by commas.
      var girdi = app.Db.Satirlar(
        "SELECT p.`id`, p.`parti_no` FROM `isleme_kalem` k JOIN `parti` p ON p.`id` = k.`parti_id` WHERE k.`isleme_emri_id` = ? AND k.`yon` = 'girdi' ORDER BY k.`id`", eid);
      geriRef.Add(("Girdi partileri", string.Join(", ", girdi.Select(g => g.Metin("parti_no")))));
      geriRef.Add(("Randıman", "%" + Tr.SayiBicim(ie.Ondalik("randiman"), 2) + " · fire %" + Tr.SayiBicim(ie.Ondalik("fire_yuzde"), 2)));
    }
    else geriRef.Add(("Kaynak", app.Goster("parti", "kaynak", p["kaynak"])));
    long pid = p.Id;
    icerik.Children.Add(Ui.UstBaslik("Geri izleme (bir önceki halka)"));
    icerik.Children.Add(Ui.TanimListesi(geriRef.ToArray()));
    // İleri izleme: bu parti nereye gitti — sevkiyat + işleme.
    var ileri = app.Db.Satirlar("""
      SELECT k.`kg`, s.`id`, s.`sevk_no`, s.`tarih`, s.`musteri_id`, s.`durum` FROM `sevk_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id`
      WHERE k.`parti_id` = ? ORDER BY s.`tarih`
      """, pid);
    var islemeler = app.Db.Satirlar("""
      SELECT k.`kg`, e.`id`, e.`emir_no`, e.`tarih`, e.`durum`, e.`islem_turu` FROM `isleme_kalem` k JOIN `isleme_emri` e ON e.`id` = k.`isleme_emri_id`
      WHERE k.`parti_id` = ? AND k.`yon` = 'girdi' ORDER BY e.`tarih`
      """, pid);
    // Processing rows are added before shipment rows, so each group is date-ordered on its own but
    // the table as a whole is not chronological.
    var ileriSatir = new List<object?[]>();
    foreach (var e in islemeler)
    {
      // Ids are copied into per-iteration locals so each link lambda opens its own record.
      long eid = e.Id;
      ileriSatir.Add(new object?[] { Ui.Baglanti(e.Metin("emir_no"), () => Gezgin.Ac("isleme_emri", eid)), Tr.TarihBicim(e["tarih"]), app.Goster("isleme_emri", "islem_turu", e["islem_turu"]), Ui.SecimRozeti(app, "isleme_emri", "durum", e["durum"]), Sayi(e["kg"]) });
    }
    foreach (var s in ileri)
    {
      long sid = s.Id;
      ileriSatir.Add(new object?[] { Ui.Baglanti(s.Metin("sevk_no"), () => Gezgin.Ac("sevkiyat", sid)), Tr.TarihBicim(s["tarih"]), app.GorunumAdi("cari", s.Tam("musteri_id")), Ui.SecimRozeti(app, "sevkiyat", "durum", s["durum"]), Sayi(s["kg"]) });
    }
    icerik.Children.Add(Ui.UstBaslik("İleri izleme (bir sonraki halka)"));
    icerik.Children.Add(Ui.Tablo(new[] { new TabloSutunu("Belge"), new TabloSutunu("Tarih"), "Müşteri / işlem", new TabloSutunu("Durum"), new TabloSutunu("Kg", Sayi: true) }, ileriSatir, bos: "Bu partiden işleme ya da sevkiyat yok."));
    icerik.Children.Add(Ui.Yatay(8, Ui.Buton("Etiket", "ikincil", "etiket", () => Gezgin.Yazdir("parti", pid, "parti-etiketi")), Ui.Buton("İzlenebilirlik", "hayalet", "harita", () => Gezgin.Sayfa("ihracat", new { parti = pid }))));
    return Ui.Bolum("Parti özeti ve izlenebilirlik", icerik);
  }

  public static UIElement SevkDetay(Kayit s, Uygulama app)
  {
    var geriRef = new List<object?[]>();
    // Lines whose lot cannot be found are skipped, so they are missing from the table.
    foreach (var k in app.Kalemler("sevkiyat", s.Id))
    {
      var p = app.Bul("parti", k.Tam("parti_id"));
      if (p == null) continue;
      // The slip and account lookups run only for non-empty ids; without a slip the source label
      // is shown, and without an account the name shows "—".
      var fis = !Cevir.Bos(p["alim_fisi_id"]) ? app.Bul("alim_fisi", p.Tam("alim_fisi_id")) : null;
      var u = !Cevir.Bos(p["cari_id"]) ? app.Bul("cari", p.Tam("cari_id")) : null;
      string? engel = Sg.IhracatEngel(app, p);
      long pid = p.Id;
      geriRef.Add(new object?[] { Ui.Baglanti(p.Metin("parti_no"), () => Gezgin.Ac("parti", pid)), Sayi(k["kg"]),
        fis != null ? fis.Metin("fis_no") : app.Goster("parti", "kaynak", p["kaynak"]), Ui.IkiSatir(u?.Metin("unvan") ?? "—", Sg.KoyMetni(u)),
        engel == null ? Ui.Rozet("Analiz uygun", "yesil") : Ui.Dikey(2, Ui.Rozet("Uygun değil", "kirmizi"), Soluk(engel)) });
    }
    var icerik = Ui.Dikey(10);
    // The currency hint appears when doviz is not TRY; the margin is computed only when ara_toplam
    // is positive, for example 2000 / 10000 × 100 gives 20.0.
    if (Sg.MaliyetGorur(app))
      icerik.Children.Add(Ui.Izgara(new[]
      {
        Ui.Istatistik("Tutar (₺)", Tr.ParaBicim(s.Ondalik("ara_toplam")), "para", "mavi", s.Metin("doviz") != "TRY" ? s.Metin("doviz") + " × " + Tr.SayiBicim(s.Ondalik("kur"), 4) : null),
        Ui.Istatistik("Brüt kâr", Tr.ParaBicim(s.Ondalik("brut_kar")), "artis", s.Ondalik("brut_kar") >= 0 ? "yesil" : "kirmizi", s.Ondalik("ara_toplam") > 0 ? "Marj %" + Tr.SayiBicim(s.Ondalik("brut_kar") / s.Ondalik("ara_toplam") * 100, 1) : null),
      }, 2, 10));
    icerik.Children.Add(Ui.Tablo(new[] { new TabloSutunu("Parti"), new TabloSutunu("Kg", Sayi: true), new TabloSutunu("Alım"), "Üretici / köy", new TabloSutunu("Analiz") },
      geriRef, bos: "Kalem yok."));
    return Ui.Bolum("İzlenebilirlik: sevkiyat → parti → alım → üretici", icerik);
  }

  public static UIElement IslemeDetay(Kayit e, Uygulama app)
  {
    // The scrap tile turns red when fire_sapma is set.
    var kpi = new List<UIElement>
    {
      Ui.Istatistik("Randıman", "%" + Tr.SayiBicim(e.Ondalik("randiman"), 2), "fabrika", "mavi", "Çıktı " + Sg.Kg(e.Ondalik("toplam_cikti_kg")) + " / girdi " + Sg.Kg(e.Ondalik("toplam_girdi_kg"))),
      Ui.Istatistik("Fire", "%" + Tr.SayiBicim(e.Ondalik("fire_yuzde"), 2), "uyari", e.Bool("fire_sapma") ? "kirmizi" : "yesil", Sg.Kg(e.Ondalik("fire_kg")) + " · beklenen %" + Tr.SayiBicim(e.Ondalik("beklenen_fire"), 2)),
    };
    if (Sg.MaliyetGorur(app)) kpi.Add(Ui.Istatistik("Dağıtılan maliyet", Tr.ParaBicim(e.Ondalik("toplam_maliyet")), "hesap", e.Bool("tahmini_maliyet") ? "turuncu" : "yesil", e.Bool("tahmini_maliyet") ? "Tahmini (emanet içeriyor)" : "Kesin"));
    var icerik = Ui.Dikey(10, Ui.Izgara(kpi, 2, 10));
    var satirlar = new List<object?[]>();
    foreach (var k in app.Kalemler("isleme_emri", e.Id))
    {
      var p = !Cevir.Bos(k["parti_id"]) ? app.Bul("parti", k.Tam("parti_id")) : null;
      var op = !Cevir.Bos(k["olusan_parti_id"]) ? app.Bul("parti", k.Tam("olusan_parti_id")) : null;
      // The row links to the consumed lot if found, else to the produced lot; hid falls back to 0
      // and the cell shows "—" when neither exists.
      var hedef = p ?? op;
      long hid = hedef?.Id ?? 0L;
      // The product comes from the consumed lot's urun_id; otherwise it comes from the line's own
      // urun_id, with sinif_kodu appended when present.
      satirlar.Add(new object?[] { app.Goster("isleme_kalem", "yon", k["yon"]), hedef != null ? Ui.Baglanti(hedef.Metin("parti_no"), () => Gezgin.Ac("parti", hid)) : "—",
        p != null ? app.GorunumAdi("urun", p.Tam("urun_id")) : app.GorunumAdi("urun", k.Tam("urun_id")) + (k.Metin("sinif_kodu").Length > 0 ? " · " + k.Metin("sinif_kodu") : ""),
        Sayi(k["kg"]), Sg.MaliyetGorur(app) ? Tr.ParaBicim(k["birim_maliyet"]) : "—" });
    }
    icerik.Children.Add(Ui.Tablo(new[] { new TabloSutunu("Satır"), new TabloSutunu("Parti"), "Ürün", new TabloSutunu("Kg", Sayi: true), new TabloSutunu("₺/kg", Sayi: true) },
      satirlar, bos: "Satır yok."));
    long id = e.Id;
    icerik.Children.Add(Ui.Yatay(8, Ui.Buton("Randıman ekranı", "ikincil", "fabrika", () => Gezgin.Sayfa("isleme", new { emir = id })),
      Ui.Buton("Rapor", "hayalet", "yazdir", () => Gezgin.Yazdir("isleme_emri", id, "isleme-raporu"))));
    return Ui.Bolum("Randıman ve maliyet", icerik);
  }

  /// <summary>Tek sütunlu tanım listesi.</summary>
  public static UIElement TekSutunTanim(params (string Etiket, object? Deger)[] ciftler) => Ui.TanimListesi(ciftler.Select(c => new KeyValuePair<string, object?>(c.Etiket, c.Deger)), 1);
}
