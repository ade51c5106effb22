// Stand-in for the missing CY framework (CY.Veri), written from SergiPro's callers.
namespace CY.Veri;

/// <summary>Bir satır ya da form değerleri: sütun adı → değer. Olmayan anahtar null okunur.</summary>
public class Kayit : Dictionary<string, object?>
{
    public Kayit() : base(StringComparer.Ordinal) { }

    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var d) && d is not DBNull ? d : null;
        set => base[alan] = value;
    }

    public long Id => Tam("id");
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Metin(alan);
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public long? TamVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Tam(alan);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public bool Bool(string alan) => Cevir.Bool(this[alan]);

    public Kayit Kopya()
    {
        var k = new Kayit();
        foreach (var (a, d) in this) k[a] = d;
        return k;
    }
}

/// <summary>Listele/Say/Topla süzgeci: anahtar sütun (isteğe bağlı işleçle: "tarih &lt;="), değer tekil, null, dizi ya da ":kullanici"/":bugun".</summary>
public class Kosul : Dictionary<string, object?>
{
    public Kosul() : base(StringComparer.Ordinal) { }

    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var d) ? d : null;
        set => base[alan] = value;
    }

    public List<string> HamParcalar { get; } = new();

    public void Ham(string sql) => HamParcalar.Add(sql);
}

/// <summary>İş kuralı hatası: kaydı ya da silmeyi durdurur, iletisi kullanıcıya gösterilir.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Alan düzeyinde doğrulama hatası.</summary>
public class DogrulamaHatasi : Hata
{
    public DogrulamaHatasi(string alan, string mesaj) : base(mesaj) =>
        Hatalar = new Dictionary<string, string> { [alan] = mesaj };

    public IReadOnlyDictionary<string, string> Hatalar { get; }
}

/// <summary>Kaydet seçenekleri: sessiz kayıt açık listelere değişiklik duyurusu yapmaz.</summary>
public sealed class KaydetSecenek
{
    public bool Sessiz { get; init; }
    public static KaydetSecenek SessizSecenek { get; } = new() { Sessiz = true };
}
