// Stand-in for the missing CY framework (CY.Veri), written from SergiPro's callers.
namespace CY.Veri;

/// <summary>Sektör modülünün Davranislar(d) içinde doldurduğu kayıt defteri. Ekran üreten temsilciler object döner
/// (çalışırken UIElement), böylece CY.Veri WPF'e bağlanmaz.</summary>
public class Davranis
{
    static List<T> Liste<T>(Dictionary<string, List<T>> s, string anahtar) =>
        s.TryGetValue(anahtar, out var l) ? l : s[anahtar] = new List<T>();

    public Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Hesapla)>> Sanallar { get; } = new();
    public Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit?>>> KaydetOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> KaydetSonralar { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar { get; } = new();
    public Dictionary<string, List<Func<Kayit, Uygulama, object>>> DetayEkler { get; } = new();
    public Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new();
    public Dictionary<(string Varlik, int Sira), Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = new();
    public SortedDictionary<int, Func<Uygulama, object>> PanoKartlari { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    /// <summary>Belge adı → yazıcı temsilcisi (CY.Belge'deki BelgeYaz uzantısı doldurur).</summary>
    public Dictionary<string, Delegate> Belgeler { get; } = new();
    public Dictionary<string, string> IslemAdlari { get; } = new();
    public List<Action<Uygulama>> Baslangiclar { get; } = new();
    public List<Action<Uygulama>> DemoYukleyiciler { get; } = new();
    public List<(string Ad, Action<Uygulama> Govde)> Testler { get; } = new();

    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> hesapla) => Liste(Sanallar, varlik).Add((alan, hesapla));
    public void KaydetOnce(string varlik, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit?> kanca) => Liste(KaydetOnceler, varlik).Add(kanca);
    public void KaydetSonra(string varlik, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> kanca) => Liste(KaydetSonralar, varlik).Add(kanca);
    public void SilOnce(string varlik, Action<Kayit, Uygulama> kanca) => Liste(SilOnceler, varlik).Add(kanca);
    public void SilSonra(string varlik, Action<Kayit, Uygulama> kanca) => Liste(SilSonralar, varlik).Add(kanca);
    public void DetayEk(string varlik, Func<Kayit, Uygulama, object> ciz) => Liste(DetayEkler, varlik).Add(ciz);
    public void ListeKosul(string varlik, Func<Uygulama, Kosul?> kosul) => ListeKosullari[varlik] = kosul;
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> renk) => SatirRenkleri[varlik] = renk;
    public void IslemKosulu(string varlik, int islemSirasi, Func<Kayit, Uygulama, bool> kosul) => IslemKosullari[(varlik, islemSirasi)] = kosul;
    public void PanoOzel(int sira, Func<Uygulama, object> ciz) => PanoKartlari[sira] = ciz;
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object> ciz) => Raporlar[ad] = ciz;
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object> ciz) => Sayfalar[ad] = ciz;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> kosul) => BelgeKosullari[belge] = kosul;
    public void IslemAdi(string islem, string ad) => IslemAdlari[islem] = ad;
    public void Baslangic(Action<Uygulama> eylem) => Baslangiclar.Add(eylem);
    public void Demo(Action<Uygulama> yukle) => DemoYukleyiciler.Add(yukle);
    public void Test(string ad, Action<Uygulama> govde) => Testler.Add((ad, govde));
}

/// <summary>Ürün markası.</summary>
public class Marka
{
    public string Ad { get; init; } = "";
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    public string Renk { get; init; } = "";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    public string[] GirisMaddeleri { get; init; } = Array.Empty<string>();
}

/// <summary>Sektör modülünün ekrandan bağımsız yarısı: marka, örnek firma adı ve davranışlar.</summary>
public abstract class Sektor
{
    public abstract Marka Marka { get; }
    public virtual string DemoFirmaAdi => "Örnek Firma";
    public abstract void Davranislar(Davranis d);
}

/// <summary>Sayfa ve rapor çizicilerine verilen bağlam: metin parametreler, yeniden çizim ve açıldığı kayıt.</summary>
public class SayfaBaglami
{
    public SayfaBaglami(object? parametre = null, string? varlik = null, long? id = null)
    {
        Varlik = varlik;
        Id = id;
        if (parametre is IEnumerable<KeyValuePair<string, string?>> sozluk)
            foreach (var (a, d) in sozluk) Parametreler[a] = d;
        else if (parametre != null)
            foreach (var p in parametre.GetType().GetProperties())
                Parametreler[p.Name] = Cevir.NullVeyaBos(p.GetValue(parametre)) ? null : Cevir.Metin(p.GetValue(parametre));
    }

    public Dictionary<string, string?> Parametreler { get; } = new(StringComparer.Ordinal);
    public string? Varlik { get; }
    public long? Id { get; }
    /// <summary>Ev sahibi ekranın yeniden çizim eylemi.</summary>
    public Action? YenileEylemi { get; set; }

    public string? Al(string anahtar) => Parametreler.TryGetValue(anahtar, out var d) ? d : null;
    public void Yenile() => YenileEylemi?.Invoke();
}
