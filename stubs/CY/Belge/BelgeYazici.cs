// Stand-in for the missing CY framework (CY.Belge), written from SergiPro's callers.
using System.Globalization;
using System.Text;
using CY.Veri;
using QRCoder;

namespace CY.Belge;

public enum SayfaBoyutu { A4, Termal80 }

public sealed class KutuIcerigi
{
    public KutuIcerigi(string baslik, params string?[] satirlar) { Baslik = baslik; Satirlar = satirlar.Where(s => s != null).Select(s => s!).ToList(); }
    public string Baslik { get; }
    public IReadOnlyList<string> Satirlar { get; }
}

public sealed record Imza(string Baslik, string? Ad = null);

/// <summary>Belgeyi kendi başına açılabilen bir HTML sayfası olarak yazar: başlıkta firma ve belgenin adı, numarası,
/// tarihi; altında yazıcının sırayla eklediği bloklar. Metinlerde <c>**kalın**</c> işareti geçerlidir.</summary>
public class BelgeYazici
{
    readonly BelgeYazici? ana;
    readonly StringBuilder g;
    readonly string firma = "", adres = "", vergiNo = "", baslik = "";
    readonly string? altBaslik, belgeNo;
    readonly DateTime? tarih;
    SayfaBoyutu boyut;

    public BelgeYazici(Uygulama app, string baslik, string? altBaslik = null, string? belgeNo = null, DateTime? tarih = null)
    {
        g = new StringBuilder();
        firma = app.Ayar("firma_adi");
        adres = app.Ayar("firma_adres");
        vergiNo = app.Ayar("firma_vergi_no");
        this.baslik = baslik;
        this.altBaslik = altBaslik;
        this.belgeNo = belgeNo;
        this.tarih = tarih;
    }

    /// <summary>IkiSutun'un alt yazıcısı: aynı belgeye, açık sütunun içine yazar.</summary>
    BelgeYazici(BelgeYazici ust)
    {
        ana = ust.ana ?? ust;
        g = ust.g;
    }

    public SayfaBoyutu SayfaBoyutu { get => ana?.boyut ?? boyut; set { if (ana != null) ana.boyut = value; else boyut = value; } }

    static string H(string? s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    static string S(double x) => x.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Metni HTML'e çevirir: <c>**…**</c> kalın, satır sonu &lt;br&gt;; BelgeBicim.Kacis'in <c>\*</c> ve
    /// <c>\\</c> kaçışları harfiyen yazılır. Kapanmayan <c>**</c> olduğu gibi kalır.</summary>
    internal static string Isaretle(string? metin)
    {
        metin ??= "";
        var s = new StringBuilder();
        int acik = -1;
        for (int i = 0; i < metin.Length; i++)
        {
            char c = metin[i];
            if (c == '\\' && i + 1 < metin.Length && metin[i + 1] is '*' or '\\') s.Append(metin[++i]);
            else if (c == '*' && i + 1 < metin.Length && metin[i + 1] == '*')
            {
                i++;
                if (acik < 0) { acik = s.Length; s.Append("<b>"); }
                else { s.Append("</b>"); acik = -1; }
            }
            else if (c == '\n') s.Append("<br>");
            else if (c != '\r') s.Append(H(c.ToString()));
        }
        if (acik >= 0) s.Remove(acik, 3).Insert(acik, "**");
        return s.ToString();
    }

    public void Bolum(string baslik) => g.Append("<h2>").Append(Isaretle(baslik)).Append("</h2>\n");

    public void Paragraf(string metin, double? boyut = null, bool bold = false)
    {
        var stil = (boyut is { } b ? "font-size:" + S(b) + "pt;" : "") + (bold ? "font-weight:bold;" : "");
        g.Append(stil.Length > 0 ? "<p style=\"" + stil + "\">" : "<p>").Append(Isaretle(metin)).Append("</p>\n");
    }

    public void Not(string metin) => g.Append("<p class=\"not\">").Append(Isaretle(metin)).Append("</p>\n");

    public void BilgiKutusu(string metin) => g.Append("<div class=\"bilgi\">").Append(Isaretle(metin)).Append("</div>\n");

    public void UzunMetin(string baslik, string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return;
        g.Append("<div class=\"uzun\"><h3>").Append(Isaretle(baslik)).Append("</h3><p>").Append(Isaretle(metin.Trim())).Append("</p></div>\n");
    }

    static string KutuHtml(string baslik, IEnumerable<string?> satirlar) =>
        "<div class=\"kutu\"><h3>" + Isaretle(baslik) + "</h3>"
        + string.Concat(satirlar.Where(s => s != null).Select(s => "<div>" + Isaretle(s) + "</div>")) + "</div>";

    public void Kutu(string baslik, params string?[] satirlar) => g.Append(KutuHtml(baslik, satirlar)).Append('\n');

    public void Kutular(params KutuIcerigi[] kutular) =>
        g.Append("<div class=\"kutular\">").Append(string.Concat(kutular.Select(k => KutuHtml(k.Baslik, k.Satirlar)))).Append("</div>\n");

    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> satirlar, int sutun = 1)
    {
        var l = satirlar.ToList();
        sutun = Math.Max(1, sutun);
        g.Append("<table class=\"tanim\">");
        for (int i = 0; i < l.Count; i += sutun)
        {
            g.Append("<tr>");
            for (int j = i; j < i + sutun; j++)
                g.Append(j < l.Count ? "<th>" + Isaretle(l[j].Etiket) + "</th><td>" + Isaretle(l[j].Deger) + "</td>" : "<th></th><td></td>");
            g.Append("</tr>");
        }
        g.Append("</table>\n");
    }

    /// <summary>Veri tablosu; kolonHiza sağa yaslanan sütunların sırası, altToplam kalın alt satır.</summary>
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string?>> satirlar, IReadOnlyList<int>? kolonHiza = null, IReadOnlyList<string>? altToplam = null)
    {
        string Hucre(string etiket, int i, string? metin) =>
            "<" + etiket + (kolonHiza?.Contains(i) == true ? " class=\"sag\">" : ">") + Isaretle(metin) + "</" + etiket + ">";
        string Satir(IReadOnlyList<string?> s, string? sinif = null) =>
            (sinif == null ? "<tr>" : "<tr class=\"" + sinif + "\">") + string.Concat(Enumerable.Range(0, basliklar.Count).Select(i => Hucre("td", i, i < s.Count ? s[i] : null))) + "</tr>";

        g.Append("<table class=\"tablo\"><thead><tr>").Append(string.Concat(basliklar.Select((b, i) => Hucre("th", i, b)))).Append("</tr></thead><tbody>");
        var bos = true;
        foreach (var s in satirlar) { g.Append(Satir(s)); bos = false; }
        if (bos) g.Append("<tr><td class=\"bos\" colspan=\"").Append(basliklar.Count).Append("\">Kayıt yok.</td></tr>");
        if (altToplam is { } alt) g.Append(Satir(alt, "alt"));
        g.Append("</tbody></table>\n");
    }

    public void Toplamlar(params (string Etiket, string Deger)[] satirlar) => Toplamlar((IEnumerable<(string, string)>)satirlar);

    /// <summary>Sağa yaslı toplamlar (etiket, değer).</summary>
    public void Toplamlar(IEnumerable<(string Etiket, string Deger)> satirlar)
    {
        g.Append("<table class=\"toplamlar\">");
        foreach (var (etiket, deger) in satirlar) g.Append("<tr><th>").Append(Isaretle(etiket)).Append("</th><td>").Append(Isaretle(deger)).Append("</td></tr>");
        g.Append("</table>\n");
    }

    /// <summary>İmza blokları; başlık ve ad düz metindir (ad kullanıcı verisidir, işaret taşımaz).</summary>
    public void Imzalar(params Imza[] imzalar) =>
        g.Append("<div class=\"imzalar\">")
         .Append(string.Concat(imzalar.Select(i => "<div class=\"imza\"><div>" + H(i.Baslik) + "</div><div class=\"cizgi\">" + H(i.Ad) + "</div></div>")))
         .Append("</div>\n");

    public void Imzalar(params string[] basliklar) => Imzalar(basliklar.Select(b => new Imza(b)).ToArray());

    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
    {
        var alt = new BelgeYazici(this);
        g.Append("<div class=\"iki\"><div class=\"sol\">\n");
        sol(alt);
        g.Append("</div><div class=\"sag\">\n");
        sag(alt);
        g.Append("</div></div>\n");
    }

    /// <summary>Verinin karekodu (QRCoder, satır içi SVG); boyut nokta (pt) cinsinden kenar uzunluğu.</summary>
    public void Karekod(string veri, double boyut)
    {
        var svg = SvgQRCodeHelper.GetQRCode(veri, 4, "#000000", "#ffffff", QRCodeGenerator.ECCLevel.M, sizingMode: SvgQRCode.SizingMode.ViewBoxAttribute);
        g.Append("<div class=\"karekod\" style=\"width:").Append(S(boyut)).Append("pt;height:").Append(S(boyut)).Append("pt\">")
         .Append(svg[svg.IndexOf("<svg", StringComparison.Ordinal)..]).Append("</div>\n");
    }

    public void Bosluk(double yukseklik) => g.Append("<div style=\"height:").Append(S(yukseklik)).Append("pt\"></div>\n");

    public void Cizgi() => g.Append("<hr class=\"kesik\">\n");

    const string Stil = """
        *{box-sizing:border-box}
        body{font-family:"Segoe UI",Arial,"DejaVu Sans",sans-serif;font-size:10pt;line-height:1.35;color:#111;margin:0 auto;max-width:182mm;padding:8mm 0}
        header{display:flex;justify-content:space-between;align-items:flex-start;gap:12pt;border-bottom:2px solid #222;padding-bottom:6pt;margin-bottom:10pt}
        header .firma b{font-size:13pt} header .ek{font-size:8.5pt;color:#444}
        header .belge{text-align:right} header h1{font-size:15pt;margin:0 0 2pt}
        h2{font-size:11pt;margin:12pt 0 5pt;padding-bottom:2pt;border-bottom:1px solid #999}
        h3{font-size:8pt;font-weight:600;text-transform:uppercase;letter-spacing:.03em;color:#555;margin:0 0 3pt}
        p{margin:4pt 0}
        .not{font-size:8pt;color:#555;margin:6pt 0}
        .bilgi{border-left:3pt solid #3a7;background:#eef6f0;padding:5pt 8pt;margin:6pt 0}
        .uzun{margin:6pt 0}
        .kutular{display:flex;gap:8pt;margin:6pt 0} .kutu{flex:1;border:1px solid #999;border-radius:3pt;padding:5pt 7pt;margin:6pt 0} .kutular .kutu{margin:0}
        table{border-collapse:collapse;width:100%;margin:6pt 0}
        .tablo th{background:#eee;border-bottom:1px solid #555;text-align:left;font-size:8.5pt;padding:3pt 4pt}
        .tablo td{border-bottom:1px solid #ddd;padding:3pt 4pt;vertical-align:top;white-space:pre-wrap}
        .tablo .sag{text-align:right} .tablo tr.alt td{font-weight:bold;border-top:1.5px solid #555;border-bottom:none} .tablo .bos{color:#777;text-align:center}
        .tanim th{font-weight:normal;color:#555;text-align:left;padding:2pt 8pt 2pt 0;white-space:nowrap;vertical-align:top} .tanim td{padding:2pt 14pt 2pt 0;vertical-align:top}
        .toplamlar{width:auto;margin:6pt 0 6pt auto;border-top:1px solid #555} .toplamlar th{font-weight:normal;text-align:right;padding:2pt 0} .toplamlar td{text-align:right;padding:2pt 0 2pt 18pt;white-space:nowrap}
        .imzalar{display:flex;gap:16pt;margin-top:24pt;break-inside:avoid} .imza{flex:1;text-align:center} .imza .cizgi{border-top:1px solid #333;margin-top:34pt;padding-top:3pt;min-height:14pt}
        .iki{display:flex;gap:10pt;align-items:center;break-inside:avoid} .iki .sol{flex:1}
        .karekod svg{display:block;width:100%;height:100%}
        hr.kesik{border:none;border-top:1px dashed #777;margin:0}
        @media print{body{padding:0}}
        """;

    const string A4 = "@page{size:A4;margin:14mm}\n";

    const string Termal = """
        @page{size:80mm 297mm;margin:3mm}
        body{max-width:74mm;font-size:8.5pt;padding:3mm 0}
        header{display:block;text-align:center} header .belge{text-align:center;margin-top:4pt} header h1{font-size:11pt}
        .kutular{display:block} .kutular .kutu{margin:4pt 0}
        .tablo th,.tablo td{padding:2pt 2pt} .toplamlar{width:100%} .toplamlar th{text-align:left}
        """;

    /// <summary>Belgenin kendi başına açılabilen HTML metni.</summary>
    public string Html()
    {
        if (ana != null) return ana.Html();
        var termal = SayfaBoyutu == SayfaBoyutu.Termal80;
        var t = tarih is not { } d ? "" : d.TimeOfDay == TimeSpan.Zero ? Tr.TarihBicim(d) : Tr.TarihSaatBicim(d);
        var s = new StringBuilder();
        s.Append("<!DOCTYPE html>\n<html lang=\"tr\"><head><meta charset=\"utf-8\">\n<title>")
         .Append(H(baslik + (string.IsNullOrEmpty(belgeNo) ? "" : " " + belgeNo))).Append("</title>\n<style>\n")
         .Append(Stil).Append('\n').Append(termal ? Termal : A4).Append("</style></head>\n<body class=\"").Append(termal ? "termal" : "a4").Append("\">\n<header><div class=\"firma\">");
        if (firma.Length > 0) s.Append("<b>").Append(H(firma)).Append("</b>");
        if (adres.Length > 0) s.Append("<div class=\"ek\">").Append(H(adres)).Append("</div>");
        if (vergiNo.Length > 0) s.Append("<div class=\"ek\">VKN: ").Append(H(vergiNo)).Append("</div>");
        s.Append("</div><div class=\"belge\"><h1>").Append(H(baslik)).Append("</h1>");
        if (!string.IsNullOrEmpty(altBaslik)) s.Append("<div>").Append(H(altBaslik)).Append("</div>");
        if (!string.IsNullOrEmpty(belgeNo)) s.Append("<div>No: <b>").Append(H(belgeNo)).Append("</b></div>");
        if (t.Length > 0) s.Append("<div>Tarih: ").Append(t).Append("</div>");
        s.Append("</div></header>\n").Append(g).Append("</body></html>\n");
        return s.ToString();
    }
}

public static class BelgeBicim
{
    /// <summary>Kullanıcı metnindeki işaretleri kaçırır (<c>\</c> → <c>\\</c>, <c>*</c> → <c>\*</c>): <c>**</c> kalın olmaz, harfiyen yazılır.</summary>
    public static string Kacis(string metin) => metin.Replace("\\", "\\\\").Replace("*", "\\*");
}
