// Stand-in for the missing CY framework (CY.Belge), written from SergiPro's callers.
using CY.Veri;

namespace CY.Belge;

public static class BelgeServisi
{
    /// <summary>Kayda bağlı olmayan belge (A4): başlıkta firma, belgenin adı, alt başlığı, numarası ve tarihi.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik = null, string? belgeNo = null, DateTime? tarih = null) =>
        new(app, baslik, altBaslik, belgeNo, tarih);

    static bool Sunulur(Uygulama app, string belge, Kayit kayit) =>
        !app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) || kosul(kayit, app);

    /// <summary>Kaydın belgesini yazar ve HTML'ini döner; belge bu varlığın değilse ya da BelgeKosulu tutmazsa Hata.</summary>
    public static string Yazdir(Uygulama app, string varlik, long id, string belge)
    {
        var v = app.Varlik(varlik);
        if (!v.Belgeler.TryGetValue(belge, out var baslik)) throw new Hata(v.Baslik + " kaydının \"" + belge + "\" diye bir belgesi yok.");
        var kayit = app.Bul(varlik, id) ?? throw new Hata(v.Baslik + ": #" + id + " kaydı bulunamadı.");
        if (!Sunulur(app, belge, kayit)) throw new Hata(baslik + " bu kaydın şimdiki durumunda yazdırılamaz.");
        if (app.Davranis.Belgeler.GetValueOrDefault(belge) is not Action<BelgeYazici, Kayit, Uygulama> yaz)
            throw new Hata(baslik + " için yazıcı kayıtlı değil.");
        var no = v.Alanlar.Values.FirstOrDefault(a => a.Tur == "numara") is { } n ? kayit.MetinVeyaNull(n.Ad) : null;
        var b = new BelgeYazici(app, baslik, null, no, Cevir.Tarih(kayit["tarih"] ?? kayit["tarih_saat"]));
        yaz(b, kayit, app);
        return b.Html();
    }

    /// <summary>Kayıt için koşulu tutan belgeler (kod, başlık).</summary>
    public static List<(string Kod, string Baslik)> Belgeler(Uygulama app, string varlik, Kayit kayit) =>
        app.Varlik(varlik).Belgeler.Where(x => Sunulur(app, x.Key, kayit)).Select(x => (x.Key, x.Value)).ToList();
}

public static class BelgeDavranisi
{
    public static void BelgeYaz(this Davranis d, string belge, Action<BelgeYazici, Kayit, Uygulama> yaz) => d.Belgeler[belge] = yaz;
}
