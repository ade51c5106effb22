// Stand-in for the missing CY framework (CY.Veri), written from SergiPro's callers.
namespace CY.Veri;

/// <summary>Açık firma veritabanı ve oturum: her kanca, sayfa, rapor ve testin <c>app</c> bağımsız değişkeni.</summary>
public class Uygulama : IDisposable
{
    Uygulama(Sektor sektor, Veritabani db)
    {
        Sektor = sektor;
        Db = db;
        Sema = Sema.Yukle(sektor.GetType().Assembly);
        Kimlik = new Kimlik(this);
        Yollar = new Yollar(sektor.Marka.AsciiAd);
        sektor.Davranislar(Davranis);
    }

    public Sektor Sektor { get; }
    public Sema Sema { get; }
    public Davranis Davranis { get; } = new();
    public Veritabani Db { get; }
    public Kimlik Kimlik { get; }
    public Yollar Yollar { get; }

    /// <summary>Bildir ile gönderilen (tür, ileti) bildirimleri; ekran dinler.</summary>
    public event Action<string, string>? Bildirim;
    /// <summary>Sessiz olmayan kayıt ve silmelerden sonra (varlık, id); açık listeler yenilenir.</summary>
    public event Action<string, long>? Degisti;

    public void Dispose() => Db.Dispose();

    // ====================================================================== açılış

    /// <summary>Sektörün veritabanını açar: tabloları kurar, davranışları kaydeder, başlangıç yordamlarını çalıştırır.
    /// Yeni veritabanında ilk kullanıcı olarak yöneticiyi oluşturur ve oturumunu açar; bu bilgi yoksa reddeder.</summary>
    public static Uygulama Ac(Sektor sektor, string yol, (string AdSoyad, string Eposta, string Parola)? yonetici = null)
    {
        var app = new Uygulama(sektor, new Veritabani(yol));
        try
        {
            bool yeni = app.Db.DegerTam("SELECT COUNT(*) FROM sqlite_master WHERE `type` = 'table' AND `name` = 'kullanici'") == 0;
            if (yeni && yonetici == null) throw new Hata("Yeni veritabanı için yönetici bilgileri gerekli.");
            app.TablolariKur();
            if (yeni)
            {
                var (ad, eposta, parola) = yonetici!.Value;
                app.Kimlik.OturumAc(app.KullaniciEkle(ad, eposta, parola, null, true));
            }
            foreach (var b in app.Davranis.Baslangiclar) b(app);
            return app;
        }
        catch
        {
            app.Dispose();
            throw;
        }
    }

    void TablolariKur()
    {
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `kullanici` (`id` INTEGER PRIMARY KEY, `ad_soyad` TEXT, `eposta` TEXT UNIQUE, `parola` TEXT, `rol` TEXT, `yonetici` INTEGER DEFAULT 0, `aktif` INTEGER DEFAULT 1, `olusturma` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `gunluk` (`id` INTEGER PRIMARY KEY, `tarih` TEXT, `islem` TEXT, `baslik` TEXT, `varlik` TEXT, `kayit_id` INTEGER, `aciklama` TEXT, `kullanici_id` INTEGER)");
        foreach (var v in Sema.Varliklar.Values)
        {
            var sutunlar = v.Alanlar.Values.Select(a => Db.Q(a.Ad) + " " + a.SqlTuru
                + (a.Varsayilan == null ? "" : " DEFAULT " + (a.Varsayilan is string s ? "'" + s.Replace("'", "''") + "'" : Cevir.Metin(a.Varsayilan))));
            Db.Sorgu($"CREATE TABLE IF NOT EXISTS {Db.Q(v.Ad)} (`id` INTEGER PRIMARY KEY, {string.Join(", ", sutunlar)}, `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER)");
        }
        foreach (var v in Sema.Varliklar.Values.Where(v => v.KalemBag != null))
            Db.Sorgu($"CREATE INDEX IF NOT EXISTS {Db.Q("ix_" + v.KalemVarlik)} ON {Db.Q(v.KalemVarlik!)} ({Db.Q(v.KalemBag!)})");
    }

    // ====================================================================== şema ve gösterim

    public Varlik Varlik(string ad) => Sema.Varliklar.TryGetValue(ad, out var v) ? v : throw new Hata("Tanımsız varlık: " + ad);

    /// <summary>Kaydın görünen adı (cari → unvan, urun → ad …); kayıt yoksa boş.</summary>
    public string GorunumAdi(string varlik, long id)
    {
        var v = Varlik(varlik);
        if (id == 0) return "";
        if (v.Gorunum == null) return "#" + id;
        return Db.DegerMetin($"SELECT {Db.Q(v.Gorunum)} FROM {Db.Q(varlik)} WHERE `id` = ?", id);
    }

    /// <summary>Alan değerinin okunur metni: seçenek etiketi, bağlı kaydın adı, kullanıcı adı, Evet/Hayır, tarih.</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        if (Cevir.NullVeyaBos(deger)) return "";
        if (!Varlik(varlik).Alanlar.TryGetValue(alan, out var a)) return Cevir.Metin(deger);
        var m = Cevir.Metin(deger);
        return a.Tur switch
        {
            "secim" => a.Secenekler != null && a.Secenekler.TryGetValue(m, out var etiket) ? etiket : m,
            "bag" => GorunumAdi(a.Hedef!, Cevir.Tam(deger)),
            "kullanici" => KullaniciAdi(Cevir.Tam(deger)),
            "bool" => Cevir.Bool(deger) ? "Evet" : "Hayır",
            "tarih" => Tr.TarihBicim(deger),
            "tarihsaat" => Tr.TarihSaatBicim(deger),
            _ => m,
        };
    }

    /// <summary>Sanal (saklanmayan) alanları kayda hesaplayıp ekler.</summary>
    public Kayit SanalDoldur(string varlik, Kayit kayit)
    {
        if (Davranis.Sanallar.TryGetValue(varlik, out var l))
            foreach (var (alan, hesapla) in l) kayit[alan] = hesapla(kayit, this);
        return kayit;
    }

    public bool AlaniGorur(string varlik, string alan) =>
        !(Varlik(varlik).Alanlar.TryGetValue(alan, out var a) && a.Kvkk)
        || Kimlik.Kullanici == null || Kimlik.Yonetici || Kimlik.RolIzinli(Sema.KvkkGorur.ToArray());

    /// <summary>Görme izni olmayana kişisel verinin maskeli hâli (baştan 4, sondan 2 karakter kalır).</summary>
    public string KvkkMetin(string varlik, string alan, string deger) =>
        AlaniGorur(varlik, alan) || deger.Length <= 6 ? deger : deger[..4] + new string('•', deger.Length - 6) + deger[^2..];

    // ====================================================================== ayarlar

    public string Ayar(string anahtar, string varsayilan = "") =>
        Db.Deger("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar) is string s ? s : varsayilan;

    public void AyarYaz(string anahtar, string? deger) =>
        Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);

    /// <summary>Sektör ayarı (kayıtlıysa metin olarak) ya da verilen varsayılan.</summary>
    public object? SektorAyar(string anahtar, object? varsayilan) =>
        Db.Deger("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", "sektor." + anahtar) is string s ? s : varsayilan;

    // ====================================================================== kullanıcılar, günlük, bildirim

    public long KullaniciOlustur(string adSoyad, string eposta, string parola, string rol) => KullaniciEkle(adSoyad, eposta, parola, rol, false);

    long KullaniciEkle(string adSoyad, string eposta, string parola, string? rol, bool yonetici)
    {
        eposta = eposta.Trim().ToLowerInvariant();
        if (Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE `eposta` = ?", eposta) > 0)
            throw new Hata(eposta + " e-postasıyla bir kullanıcı zaten var.");
        return Db.Ekle("kullanici", new Kayit
        {
            ["ad_soyad"] = adSoyad, ["eposta"] = eposta, ["parola"] = Kimlik.ParolaOzeti(parola), ["rol"] = rol,
            ["yonetici"] = yonetici ? 1L : 0L, ["aktif"] = 1L, ["olusturma"] = Tr.Simdi(),
        });
    }

    public string KullaniciAdi(long? kullaniciId) =>
        kullaniciId is null or 0 ? "" : Db.DegerMetin("SELECT `ad_soyad` FROM `kullanici` WHERE `id` = ?", kullaniciId);

    /// <summary>İşlem günlüğüne kayıt; başlık Davranis.IslemAdi ile kaydedilen etikettir.</summary>
    public void KayitEkle(string islem, string varlik, long? kayitId, string aciklama) =>
        Db.Ekle("gunluk", new Kayit
        {
            ["tarih"] = Tr.Simdi(), ["islem"] = islem, ["baslik"] = Davranis.IslemAdlari.GetValueOrDefault(islem, islem),
            ["varlik"] = varlik, ["kayit_id"] = kayitId, ["aciklama"] = aciklama, ["kullanici_id"] = Kimlik.KullaniciId,
        });

    /// <summary>Uygulama günlüğüne bir satır.</summary>
    public void GunlukYaz(string mesaj) => KayitEkle("gunluk", "", null, mesaj);

    public void Bildir(string tur, string mesaj) => Bildirim?.Invoke(tur, mesaj);

    // ====================================================================== okuma

    public Kayit? Bul(string varlik, long id) => Db.Satir($"SELECT * FROM {Db.Q(Varlik(varlik).Ad)} WHERE `id` = ?", id);

    public List<Kayit> Kalemler(string varlik, long id)
    {
        var v = Varlik(varlik);
        if (v.KalemVarlik == null) return new();
        return Db.Satirlar($"SELECT * FROM {Db.Q(v.KalemVarlik)} WHERE {Db.Q(v.KalemBag!)} = ? ORDER BY `id`", id);
    }

    public List<Kayit> Listele(string varlik, Kosul? kosul = null, string? sirala = null, int limit = 0)
    {
        var p = new List<object?>();
        var sql = $"SELECT * FROM {Db.Q(Varlik(varlik).Ad)}{Nerede(kosul, p)}";
        if (!string.IsNullOrWhiteSpace(sirala))
            sql += " ORDER BY " + string.Join(", ", sirala.Split(',').Select(s => s.Trim().Split(' ', 2)).Select(s => Db.Q(s[0]) + (s.Length > 1 ? " " + s[1] : "")));
        if (limit > 0) sql += " LIMIT " + limit;
        return Db.Satirlar(sql, p.ToArray());
    }

    public int Say(string varlik, Kosul? kosul = null)
    {
        var p = new List<object?>();
        return (int)Db.DegerTam($"SELECT COUNT(*) FROM {Db.Q(Varlik(varlik).Ad)}{Nerede(kosul, p)}", p.ToArray());
    }

    public decimal Topla(string varlik, string alan, Kosul? kosul = null)
    {
        var p = new List<object?>();
        return Db.DegerOndalik($"SELECT COALESCE(SUM({Db.Q(alan)}), 0) FROM {Db.Q(Varlik(varlik).Ad)}{Nerede(kosul, p)}", p.ToArray());
    }

    static readonly string[] Islecler = { "!=", "<>", "<=", ">=", "<", ">", "=", "LIKE" };

    /// <summary>Koşulu WHERE parçasına çevirir: anahtarda işleç, null → IS NULL, dizi → IN, ":kullanici" ve ":bugun" yer tutucuları.</summary>
    string Nerede(Kosul? kosul, List<object?> p)
    {
        if (kosul == null) return "";
        var parca = new List<string>();
        foreach (var (anahtar, ham) in kosul)
        {
            var bol = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var sutun = Db.Q(bol[0]);
            var islec = bol.Length > 1 && Islecler.Contains(bol[1].Trim()) ? bol[1].Trim() : "=";
            var deger = ham is ":kullanici" ? Kimlik.KullaniciId : ham is ":bugun" ? Tr.Bugun() : ham;
            if (deger is null or DBNull)
                parca.Add(sutun + (islec is "!=" or "<>" ? " IS NOT NULL" : " IS NULL"));
            else if (deger is System.Collections.IEnumerable liste and not string)
            {
                var ogeler = liste.Cast<object?>().ToList();
                p.AddRange(ogeler);
                parca.Add(sutun + (islec is "!=" or "<>" ? " NOT IN (" : " IN (") + string.Join(", ", ogeler.Select(_ => "?")) + (ogeler.Count == 0 ? "NULL" : "") + ")");
            }
            else
            {
                p.Add(deger);
                parca.Add(islec is "!=" or "<>" ? $"({sutun} IS NULL OR {sutun} <> ?)" : $"{sutun} {islec} ?");
            }
        }
        parca.AddRange(kosul.HamParcalar.Select(h => "(" + h + ")"));
        return parca.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parca);
    }

    // ====================================================================== kayıt

    /// <summary>Ekler (id null) ya da günceller (kısmi veri saklı satırın üzerine yazılır). KaydetOnce → yazım (numara,
    /// denetim sütunları, formüller) → kalemler → KaydetSonra; hepsi tek işlemde, Hata'da tümü geri alınır.</summary>
    public long Kaydet(string varlik, Kayit veri, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        var v = Varlik(varlik);
        var sonuc = Db.KayitNoktasi(() =>
        {
            var eski = id is null ? null : Bul(varlik, id.Value) ?? throw new Hata(v.Baslik + ": #" + id + " kaydı bulunamadı.");
            var yeni = eski?.Kopya() ?? Varsayilanlar(v);
            foreach (var (a, d) in veri) if (a != "id") yeni[a] = d;
            var kv = v.KalemVarlik == null ? null : Varlik(v.KalemVarlik);
            var kalemListe = kalemler?.Select(k =>
            {
                var c = Varsayilanlar(kv!);
                foreach (var (a, d) in k) c[a] = d;
                Formuller(kv!, c);
                return c;
            }).ToList();
            foreach (var a in v.Alanlar.Values.Where(a => a.KalemToplami != null && kalemListe != null))
                yeni[a.Ad] = kalemListe!.Sum(k => k.Ondalik(a.KalemToplami!));

            if (Davranis.KaydetOnceler.TryGetValue(varlik, out var onceler))
                foreach (var kanca in onceler) yeni = kanca(yeni, eski, this, kalemListe) ?? yeni;
            Formuller(v, yeni);

            var yaz = new Kayit();
            foreach (var a in v.Alanlar.Keys) if (yeni.ContainsKey(a)) yaz[a] = yeni[a];
            yaz["guncelleme"] = Tr.Simdi();
            long kid;
            if (eski == null)
            {
                yaz["olusturma"] = yaz["guncelleme"];
                yaz["olusturan_id"] = Kimlik.KullaniciId;
                kid = Db.Ekle(varlik, yaz);
                var numara = new Kayit();
                foreach (var a in v.Alanlar.Values.Where(a => a.Tur == "numara" && Cevir.NullVeyaBos(yaz[a.Ad])))
                    numara[a.Ad] = (a.Onek ?? "") + "-" + kid.ToString("D5");
                Db.Guncelle(varlik, numara, kid);
            }
            else
            {
                kid = eski.Id;
                Db.Guncelle(varlik, yaz, kid);
            }

            if (kalemListe != null) KalemleriYaz(v, kv!, kid, kalemListe);

            var kayit = Bul(varlik, kid)!;
            if (Davranis.KaydetSonralar.TryGetValue(varlik, out var sonralar))
                foreach (var kanca in sonralar) kanca(kayit, eski, this, kalemListe);
            return kid;
        });
        if (secenek?.Sessiz != true) Degisti?.Invoke(varlik, sonuc);
        return sonuc;
    }

    void KalemleriYaz(Varlik v, Varlik kv, long anaId, List<Kayit> kalemler)
    {
        var mevcut = Db.KolonTam($"SELECT `id` FROM {Db.Q(kv.Ad)} WHERE {Db.Q(v.KalemBag!)} = ?", anaId).ToHashSet();
        var kalan = new HashSet<long>();
        foreach (var k in kalemler)
        {
            var yaz = new Kayit();
            foreach (var a in kv.Alanlar.Keys) if (k.ContainsKey(a)) yaz[a] = k[a];
            yaz[v.KalemBag!] = anaId;
            yaz["guncelleme"] = Tr.Simdi();
            if (k.Id != 0 && mevcut.Contains(k.Id))
            {
                Db.Guncelle(kv.Ad, yaz, k.Id);
                kalan.Add(k.Id);
            }
            else
            {
                yaz["olusturma"] = yaz["guncelleme"];
                yaz["olusturan_id"] = Kimlik.KullaniciId;
                Db.Ekle(kv.Ad, yaz);
            }
        }
        foreach (var silinen in mevcut.Except(kalan)) Db.SilId(kv.Ad, silinen);
    }

    static Kayit Varsayilanlar(Varlik v)
    {
        var k = new Kayit();
        foreach (var a in v.Alanlar.Values.Where(a => a.Varsayilan != null)) k[a.Ad] = a.Varsayilan;
        return k;
    }

    /// <summary>Formül alanlarını sırayla hesaplar: SQLite ifadeyi kaydın sütun değerleri üzerinde değerlendirir.</summary>
    void Formuller(Varlik v, Kayit k)
    {
        foreach (var a in v.Alanlar.Values.Where(a => a.Formul != null))
        {
            var sutunlar = v.Alanlar.Keys.ToList();
            k[a.Ad] = Db.Deger($"SELECT ({a.Formul}) FROM (SELECT {string.Join(", ", sutunlar.Select(s => "? AS " + Db.Q(s)))})",
                sutunlar.Select(s => k[s]).ToArray()) is var d and not DBNull ? d : null;
        }
    }

    /// <summary>Kaydı ve kalemlerini siler; SilOnce / SilSonra kancaları çalışır, Hata'da geri alınır.</summary>
    public void Sil(string varlik, long id)
    {
        var v = Varlik(varlik);
        Db.Islem(() =>
        {
            var kayit = Bul(varlik, id) ?? throw new Hata(v.Baslik + ": #" + id + " kaydı bulunamadı.");
            if (Davranis.SilOnceler.TryGetValue(varlik, out var onceler))
                foreach (var kanca in onceler) kanca(kayit, this);
            if (v.KalemVarlik != null) Db.Sorgu($"DELETE FROM {Db.Q(v.KalemVarlik)} WHERE {Db.Q(v.KalemBag!)} = ?", id);
            Db.SilId(varlik, id);
            if (Davranis.SilSonralar.TryGetValue(varlik, out var sonralar))
                foreach (var kanca in sonralar) kanca(kayit, this);
        });
        Degisti?.Invoke(varlik, id);
    }

    // ====================================================================== örnek veri ve öz testler

    /// <summary>Sektörün örnek veri yükleyicilerini çalıştırır; firma adı DemoFirmaAdi olur.</summary>
    public void DemoYukle()
    {
        if (Ayar("firma_adi").Length == 0) AyarYaz("firma_adi", Sektor.DemoFirmaAdi);
        foreach (var y in Davranis.DemoYukleyiciler) y(this);
    }

    sealed class DogrulamaBasarisiz(string mesaj) : Exception(mesaj);

    /// <summary>Öz test iddiası: koşul tutmazsa test bu iletiyle başarısız olur.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new DogrulamaBasarisiz(mesaj);
    }

    /// <summary>Öz testleri yeni bir bellek içi veritabanında, başlangıç ve örnek veri yüklendikten sonra, her birini
    /// ötekilerden yalıtarak (kayıt noktasında çalıştırıp geri alarak) koşar. Sonuç: ad ve başarısızsa iletisi.</summary>
    public static List<(string Ad, string? Hata)> TestleriCalistir(Sektor sektor)
    {
        using var app = Ac(sektor, ":memory:", ("Test Yöneticisi", "yonetici@test.local", Guid.NewGuid().ToString()));
        app.DemoYukle();
        var yonetici = app.Kimlik.Kullanici;
        var sonuc = new List<(string, string?)>();
        foreach (var (ad, govde) in app.Davranis.Testler)
        {
            string? hata = null;
            try { app.Db.KayitNoktasi<int>(() => { govde(app); throw new GeriAl(); }); }
            catch (GeriAl) { }
            catch (Exception e) { hata = e.Message; }
            app.Kimlik.OturumAc(yonetici);
            sonuc.Add((ad, hata));
        }
        return sonuc;
    }

    sealed class GeriAl : Exception;
}
