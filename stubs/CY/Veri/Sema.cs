// Stand-in for the missing CY framework (CY.Veri), written from SergiPro's callers.
using System.Reflection;
using System.Text.Json.Nodes;

namespace CY.Veri;

/// <summary>Bir varlığın (tablonun) şeması: alanlar, görünen ad alanı, kalem tablosu, işlemler ve belgeler.</summary>
public class Varlik
{
    public string Ad { get; init; } = "";
    public string Baslik { get; init; } = "";
    public string? Menu { get; init; }
    public string? Gorunum { get; init; }
    public string? Sirala { get; init; }
    public IReadOnlyDictionary<string, Alan> Alanlar { get; init; } = new Dictionary<string, Alan>();
    public IReadOnlyList<string> Liste { get; init; } = [];
    /// <summary>Kalem tablosu ve kalemin ana kayda bağ sütunu (yoksa null).</summary>
    public string? KalemVarlik { get; init; }
    public string? KalemBag { get; init; }
    public IReadOnlyList<VarlikIslemi> Islemler { get; init; } = [];
    /// <summary>Belge kodu → başlık.</summary>
    public IReadOnlyDictionary<string, string> Belgeler { get; init; } = new Dictionary<string, string>();
}

/// <summary>Kayıt formundaki işlem düğmesi: hedef adres ("s:sayfa") ve kayıttan alınan parametreler (ad → alan).</summary>
public sealed record VarlikIslemi(string Ad, string Hedef, IReadOnlyDictionary<string, string> Parametre);

/// <summary>Alan şeması.</summary>
public class Alan
{
    public string Ad { get; init; } = "";
    /// <summary>metin, uzun, tarih, tarihsaat, tam, ondalik, bool, secim, json, bag, kullanici, numara.</summary>
    public string Tur { get; init; } = "metin";
    public string Etiket { get; init; } = "";
    public IReadOnlyDictionary<string, string>? Secenekler { get; init; }
    public object? Varsayilan { get; init; }
    /// <summary>bag alanının hedef varlığı.</summary>
    public string? Hedef { get; init; }
    /// <summary>Kayıtta hesaplanan SQL ifadesi (aynı kaydın sütunlarıyla).</summary>
    public string? Formul { get; init; }
    /// <summary>Kalemlerin bu alanının toplamı.</summary>
    public string? KalemToplami { get; init; }
    /// <summary>numara alanının ön eki.</summary>
    public string? Onek { get; init; }
    public bool Kvkk { get; init; }
    /// <summary>Program yazar; formda salt okunur.</summary>
    public bool Salt { get; init; }

    public string SqlTuru => Tur switch
    {
        "tam" or "bool" or "bag" or "kullanici" => "INTEGER",
        "ondalik" => "REAL",
        _ => "TEXT",
    };

    /// <summary>IBAN'ı dörtlü gruplar hâlinde yazar.</summary>
    public static string IbanBicim(string iban)
    {
        var s = new string(iban.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        return string.Join(" ", Enumerable.Range(0, (s.Length + 3) / 4).Select(i => s.Substring(i * 4, Math.Min(4, s.Length - i * 4))));
    }
}

/// <summary>Rol: okuyabildiği ve yazabildiği varlıklar ve ekran adresleri ("*" hepsi).</summary>
public sealed record Rol(string Kod, string Ad, IReadOnlySet<string> Oku, IReadOnlySet<string> Yaz);

/// <summary>Sektörün şema dosyası (derlemeye gömülü *.sema.json).</summary>
public sealed class Sema
{
    public Dictionary<string, Varlik> Varliklar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Rol> Roller { get; } = new(StringComparer.Ordinal);
    public HashSet<string> KvkkGorur { get; } = new(StringComparer.Ordinal);

    public static Sema Yukle(Assembly derleme)
    {
        var ad = derleme.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith("sema.json", StringComparison.Ordinal))
                 ?? throw new Hata(derleme.GetName().Name + " derlemesinde şema dosyası (*.sema.json) yok.");
        using var akis = derleme.GetManifestResourceStream(ad)!;
        return Coz(JsonNode.Parse(akis, documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true })!.AsObject());
    }

    static Dictionary<string, string> Sozluk(JsonNode? n) =>
        n is JsonObject o ? o.ToDictionary(x => x.Key, x => x.Value?.GetValue<string>() ?? "") : new();

    static HashSet<string> Kume(JsonNode? n) =>
        n is JsonArray a ? a.Select(x => x!.GetValue<string>()).ToHashSet(StringComparer.Ordinal) : new(StringComparer.Ordinal);

    static object? Deger(JsonNode? n) => n is not JsonValue v ? null
        : v.TryGetValue<string>(out var s) ? s : v.TryGetValue<bool>(out var b) ? (b ? 1L : 0L)
        : v.TryGetValue<long>(out var l) ? l : v.GetValue<decimal>();

    static Sema Coz(JsonObject kok)
    {
        var sema = new Sema();
        foreach (var (kod, r) in kok["roller"]?.AsObject() ?? new JsonObject())
            sema.Roller[kod] = new Rol(kod, r?["ad"]?.GetValue<string>() ?? kod, Kume(r?["oku"]), Kume(r?["yaz"]));
        sema.KvkkGorur.UnionWith(Kume(kok["kvkk_gorur"]));
        foreach (var (ad, vn) in kok["varliklar"]!.AsObject())
        {
            var v = vn!.AsObject();
            var alanlar = new Dictionary<string, Alan>(StringComparer.Ordinal);
            foreach (var (alanAdi, an) in v["alanlar"]!.AsObject())
            {
                var a = an!.AsObject();
                var secenek = a["secenekler"] is JsonObject ? Sozluk(a["secenekler"]) : null;
                var tur = a["tur"]?.GetValue<string>() ?? "metin";
                alanlar[alanAdi] = new Alan
                {
                    Ad = alanAdi, Tur = tur,
                    Etiket = a["etiket"]?.GetValue<string>() ?? alanAdi,
                    Secenekler = secenek,
                    Varsayilan = Deger(a["varsayilan"]) ?? (tur == "bool" ? 0L : null),
                    Hedef = a["hedef"]?.GetValue<string>(),
                    Formul = a["formul"]?.GetValue<string>(),
                    KalemToplami = a["kalem_toplami"]?.GetValue<string>(),
                    Onek = a["onek"]?.GetValue<string>(),
                    Kvkk = a["kvkk"]?.GetValue<bool>() ?? false,
                    Salt = a["salt"]?.GetValue<bool>() ?? false,
                };
            }
            sema.Varliklar[ad] = new Varlik
            {
                Ad = ad,
                Baslik = v["baslik"]?.GetValue<string>() ?? ad,
                Menu = v["menu"]?.GetValue<string>(),
                Gorunum = v["gorunum"]?.GetValue<string>(),
                Sirala = v["sirala"]?.GetValue<string>(),
                Alanlar = alanlar,
                Liste = v["liste"] is JsonArray l ? l.Select(x => x!.GetValue<string>()).ToList() : alanlar.Keys.Take(6).ToList(),
                KalemVarlik = v["kalemler"]?["varlik"]?.GetValue<string>(),
                KalemBag = v["kalemler"]?["bag"]?.GetValue<string>(),
                Islemler = v["islemler"] is JsonArray i
                    ? i.Select(x => new VarlikIslemi(x!["ad"]!.GetValue<string>(), x["hedef"]!.GetValue<string>(), Sozluk(x["parametre"]))).ToList()
                    : [],
                Belgeler = Sozluk(v["belgeler"]),
            };
        }
        return sema;
    }
}
