// Stand-in for the missing CY framework (CY.Veri), written from SergiPro's callers.
using System.IO;
using System.Security.Cryptography;

namespace CY.Veri;

/// <summary>Oturumdaki kullanıcı. Her kullanıcının bir rolü, yöneticinin ayrıca yönetici bayrağı vardır.</summary>
public sealed class Kullanici
{
    public long Id { get; init; }
    public string AdSoyad { get; init; } = "";
    public string Eposta { get; init; } = "";
    public string? Rol { get; init; }
    public bool Yonetici { get; init; }
}

/// <summary>Oturum kimliği ve izinler. Kullanici null ise sistem bağlamıdır.</summary>
public class Kimlik
{
    readonly Uygulama app;
    internal Kimlik(Uygulama app) => this.app = app;

    public Kullanici? Kullanici { get; private set; }
    public long? KullaniciId => Kullanici?.Id;
    public string? Rol => Kullanici?.Rol;
    public bool Yonetici => Kullanici?.Yonetici == true;

    /// <summary>Varlık ya da ekran adresi için "oku" / "yaz" izni; yönetici ve sistem bağlamı her şeye izinlidir.</summary>
    public bool Izin(string varlik, string islem)
    {
        if (Kullanici == null || Yonetici) return true;
        if (Rol == null || !app.Sema.Roller.TryGetValue(Rol, out var r)) return false;
        bool Var(IReadOnlySet<string> k) => k.Contains("*") || k.Contains(varlik);
        return Var(r.Yaz) || islem == "oku" && Var(r.Oku);
    }

    public bool RolIzinli(params string[] roller) => Rol != null && roller.Contains(Rol);

    public void OturumAc(Kullanici? kullanici) => Kullanici = kullanici;

    public void OturumAc(long kullaniciId) =>
        Kullanici = Oku(app.Db.Satir("SELECT * FROM `kullanici` WHERE `id` = ?", kullaniciId)) ?? throw new Hata("Kullanıcı bulunamadı.");

    /// <summary>E-posta ve parolayla oturum açar; bilgiler yanlışsa false.</summary>
    public bool GirisYap(string eposta, string parola)
    {
        var s = app.Db.Satir("SELECT * FROM `kullanici` WHERE `eposta` = ? AND `aktif` = 1", eposta.Trim().ToLowerInvariant());
        if (s == null || !ParolaDogru(parola, s.Metin("parola"))) return false;
        Kullanici = Oku(s);
        return true;
    }

    internal static Kullanici? Oku(Kayit? s) => s == null ? null : new Kullanici
    {
        Id = s.Id, AdSoyad = s.Metin("ad_soyad"), Eposta = s.Metin("eposta"), Rol = s.MetinVeyaNull("rol"), Yonetici = s.Bool("yonetici"),
    };

    internal static string ParolaOzeti(string parola)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(parola, tuz, 100_000, HashAlgorithmName.SHA256, 32);
        return Convert.ToBase64String(tuz) + ":" + Convert.ToBase64String(ozet);
    }

    static bool ParolaDogru(string parola, string kayitli)
    {
        var p = kayitli.Split(':');
        if (p.Length != 2) return false;
        var ozet = Rfc2898DeriveBytes.Pbkdf2(parola, Convert.FromBase64String(p[0]), 100_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(ozet, Convert.FromBase64String(p[1]));
    }
}

/// <summary>Bilinen klasörler.</summary>
public class Yollar
{
    public Yollar(string urun) =>
        AktarimKlasoru = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), urun);

    public string AktarimKlasoru { get; }
}
