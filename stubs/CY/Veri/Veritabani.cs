// Stand-in for the missing CY framework (CY.Veri), written from SergiPro's callers.
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>Ham SQL erişimi (SQLite). Kancaları, numaraları ve denetim sütunlarını atlar.</summary>
public class Veritabani : IDisposable
{
    readonly SqliteConnection bag;
    int derinlik;

    public Veritabani(string yol)
    {
        bag = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol }.ToString());
        bag.Open();
        Sorgu("PRAGMA foreign_keys = OFF");
    }

    public void Dispose() => bag.Dispose();

    /// <summary>Soru işaretli konum parametrelerini (?) adlı parametrelere çevirip komutu hazırlar.</summary>
    SqliteCommand Komut(string sql, object?[] parametreler)
    {
        var sb = new StringBuilder(sql.Length + 16);
        char? tirnak = null;
        int n = 0;
        foreach (var c in sql)
        {
            if (tirnak != null) { if (c == tirnak) tirnak = null; sb.Append(c); }
            else if (c is '\'' or '"' or '`') { tirnak = c; sb.Append(c); }
            else if (c == '?') sb.Append("@p").Append(n++);
            else sb.Append(c);
        }
        var k = bag.CreateCommand();
        k.CommandText = sb.ToString();
        for (int i = 0; i < parametreler.Length; i++) k.Parameters.AddWithValue("@p" + i, SqlDegeri(parametreler[i]));
        return k;
    }

    internal static object SqlDegeri(object? d) => d switch
    {
        null => DBNull.Value,
        decimal m => (double)m,
        bool b => b ? 1L : 0L,
        int i => (long)i,
        DateTime t => Cevir.Metin(t),
        System.Text.Json.Nodes.JsonNode j => j.ToJsonString(),
        Enum e => e.ToString(),
        _ => d,
    };

    static object? OkunanDeger(object d) => d switch
    {
        DBNull => null,
        double f => Cevir.Ondalik(f),
        _ => d,
    };

    public List<Kayit> Satirlar(string sql, params object?[] parametreler)
    {
        using var k = Komut(sql, parametreler);
        using var r = k.ExecuteReader();
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var s = new Kayit();
            for (int i = 0; i < r.FieldCount; i++) s[r.GetName(i)] = OkunanDeger(r.GetValue(i));
            liste.Add(s);
        }
        return liste;
    }

    public Kayit? Satir(string sql, params object?[] parametreler) => Satirlar(sql, parametreler).FirstOrDefault();

    /// <summary>İlk satırın ilk sütunu; satır yoksa null, NULL ise DBNull.</summary>
    public object? Deger(string sql, params object?[] parametreler)
    {
        using var k = Komut(sql, parametreler);
        var d = k.ExecuteScalar();
        return d is double f ? Cevir.Ondalik(f) : d;
    }

    public long DegerTam(string sql, params object?[] parametreler) => Cevir.Tam(Deger(sql, parametreler));
    public decimal DegerOndalik(string sql, params object?[] parametreler) => Cevir.Ondalik(Deger(sql, parametreler));
    public string DegerMetin(string sql, params object?[] parametreler) => Cevir.Metin(Deger(sql, parametreler));

    public List<long> KolonTam(string sql, params object?[] parametreler) =>
        Satirlar(sql, parametreler).Select(s => Cevir.Tam(s.Values.FirstOrDefault())).ToList();

    public int Sorgu(string sql, params object?[] parametreler)
    {
        using var k = Komut(sql, parametreler);
        return k.ExecuteNonQuery();
    }

    public string Q(string tanimlayici) => "`" + tanimlayici.Replace("`", "``") + "`";

    public long Ekle(string tablo, Kayit veri)
    {
        var sutunlar = veri.Keys.Where(a => a != "id").ToList();
        var sql = sutunlar.Count == 0
            ? $"INSERT INTO {Q(tablo)} DEFAULT VALUES"
            : $"INSERT INTO {Q(tablo)} ({string.Join(", ", sutunlar.Select(Q))}) VALUES ({string.Join(", ", sutunlar.Select(_ => "?"))})";
        Sorgu(sql, sutunlar.Select(a => veri[a]).ToArray());
        return DegerTam("SELECT last_insert_rowid()");
    }

    public void Guncelle(string tablo, Kayit veri, long id)
    {
        var sutunlar = veri.Keys.Where(a => a != "id").ToList();
        if (sutunlar.Count == 0) return;
        Sorgu($"UPDATE {Q(tablo)} SET {string.Join(", ", sutunlar.Select(a => Q(a) + " = ?"))} WHERE `id` = ?",
            sutunlar.Select(a => veri[a]).Append(id).ToArray());
    }

    public void SilId(string tablo, long id) => Sorgu($"DELETE FROM {Q(tablo)} WHERE `id` = ?", id);

    public void Islem(Action islem) => KayitNoktasi(() => { islem(); return 0; });

    /// <summary>İşlevi bir kayıt noktasında çalıştırır; hata olursa o noktaya geri alıp hatayı yeniden atar. İç içe çağrılabilir.</summary>
    public T KayitNoktasi<T>(Func<T> islem)
    {
        var ad = "kn" + ++derinlik;
        Sorgu("SAVEPOINT " + ad);
        try
        {
            var sonuc = islem();
            Sorgu("RELEASE " + ad);
            return sonuc;
        }
        catch
        {
            Sorgu("ROLLBACK TO " + ad);
            Sorgu("RELEASE " + ad);
            throw;
        }
        finally { derinlik--; }
    }
}
