// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Ekran yapı taşlarının kaynak anahtarıyla andığı fırçalar ve düğme biçemi. Başlangıçta uygulamaya eklenir:
/// <c>Application.Current.Resources.MergedDictionaries.Add(Tema.Kaynaklar());</c> Eklenmezse öğeler WPF'in varsayılan
/// renkleriyle çizilir (kaynak başvuruları boş kalır, hata vermez).</summary>
public static class Tema
{
    /// <summary>Fırça anahtarı → renk. Sayfalar da bu anahtarları kullanabilir (SetResourceReference, DynamicResource).</summary>
    static readonly (string Anahtar, string Renk)[] Fircalar =
    [
        ("ZeminBrush", "#F3F5F8"),        // sayfa zemini
        ("KartBrush", "#FFFFFF"),         // kart, pencere, ikincil düğme
        ("KenarBrush", "#DDE2E8"),        // kenar ve satır çizgileri
        ("MetinBrush", "#1F2933"),        // ana metin
        ("SolukBrush", "#68768A"),        // ipucu, etiket, alt satır
        ("VurguBrush", "#1D6FB8"),        // ana düğme, bağlantı, seçili
        ("VurguMetinBrush", "#FFFFFF"),   // dolu düğme üstündeki metin
        ("BasariBrush", "#15803D"),
        ("UyariBrush", "#B45309"),
        ("DangerBrush", "#C62828"),
        ("BaslikBrush", "#F1F4F7"),       // tablo başlığı, alt toplam, segment zemini
        ("CizgiliBrush", "#F9FAFB"),      // çizgili tablonun tek satırları
        ("UstundeBrush", "#E8F1FB"),      // tıklanır satırın fare üstü
    ];

    const string ButonBicemi = """
        <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
               xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="Button">
          <Setter Property="Cursor" Value="Hand"/>
          <Setter Property="BorderThickness" Value="1"/>
          <Setter Property="FontWeight" Value="SemiBold"/>
          <Setter Property="SnapsToDevicePixels" Value="True"/>
          <Setter Property="Template">
            <Setter.Value>
              <ControlTemplate TargetType="Button">
                <Grid>
                  <Border x:Name="Kutu" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}"
                          BorderThickness="{TemplateBinding BorderThickness}" CornerRadius="6"/>
                  <Border x:Name="Isik" Background="#000000" Opacity="0" CornerRadius="6"/>
                  <ContentPresenter Margin="{TemplateBinding Padding}" RecognizesAccessKey="False"
                                    HorizontalAlignment="{TemplateBinding HorizontalContentAlignment}"
                                    VerticalAlignment="{TemplateBinding VerticalContentAlignment}"/>
                </Grid>
                <ControlTemplate.Triggers>
                  <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Isik" Property="Opacity" Value="0.06"/></Trigger>
                  <Trigger Property="IsPressed" Value="True"><Setter TargetName="Isik" Property="Opacity" Value="0.12"/></Trigger>
                  <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="Kutu" Property="BorderBrush" Value="{DynamicResource VurguBrush}"/></Trigger>
                  <Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.45"/></Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </Setter.Value>
          </Setter>
        </Style>
        """;

    /// <summary>Fırçalar (<c>DangerBrush</c>, <c>MetinBrush</c>, <c>SolukBrush</c>, <c>VurguBrush</c> …) ve <c>CyButon</c> biçemi.</summary>
    public static ResourceDictionary Kaynaklar()
    {
        var sozluk = new ResourceDictionary();
        foreach (var (anahtar, renk) in Fircalar)
        {
            var firca = new SolidColorBrush((Color)ColorConverter.ConvertFromString(renk));
            firca.Freeze();
            sozluk[anahtar] = firca;
        }
        sozluk["CyButon"] = (Style)XamlReader.Parse(ButonBicemi);
        return sozluk;
    }
}

/// <summary>Adlı renkler (kirmizi, yesil, sari, mavi, gri, turuncu, mor, turkuaz) ve ikon adlarının karşılığı olan simgeler.</summary>
internal static class Palet
{
    static readonly Dictionary<string, Color> Renkler = new(StringComparer.Ordinal)
    {
        ["kirmizi"] = Color.FromRgb(0xDC, 0x26, 0x26), ["yesil"] = Color.FromRgb(0x16, 0xA3, 0x4A),
        ["sari"] = Color.FromRgb(0xCA, 0x8A, 0x04), ["mavi"] = Color.FromRgb(0x25, 0x63, 0xEB),
        ["gri"] = Color.FromRgb(0x6B, 0x72, 0x80), ["turuncu"] = Color.FromRgb(0xEA, 0x58, 0x0C),
        ["mor"] = Color.FromRgb(0x7C, 0x3A, 0xED), ["turkuaz"] = Color.FromRgb(0x0D, 0x94, 0x88),
    };

    static readonly Dictionary<(string, byte, bool), SolidColorBrush> Onbellek = new();

    internal static Color Renk(string? ad) => ad != null && Renkler.TryGetValue(ad, out var r) ? r : Renkler["gri"];

    /// <summary>Adlı rengin fırçası; alfa &lt; 255 açık zemin tonu, koyu = aynı rengin metne uygun koyu hâli.</summary>
    internal static SolidColorBrush Firca(string? ad, byte alfa = 255, bool koyu = false)
    {
        var anahtar = (ad ?? "gri", alfa, koyu);
        if (Onbellek.TryGetValue(anahtar, out var f)) return f;
        var r = Renk(ad);
        if (koyu) r = Color.FromRgb((byte)(r.R * 0.72), (byte)(r.G * 0.72), (byte)(r.B * 0.72));
        f = new SolidColorBrush(Color.FromArgb(alfa, r.R, r.G, r.B));
        f.Freeze();
        return Onbellek[anahtar] = f;
    }

    static readonly Dictionary<string, string> Simgeler = new(StringComparer.Ordinal)
    {
        ["yazdir"] = "🖨", ["excel"] = "📗", ["pdf"] = "📕", ["ekle"] = "➕", ["kaydet"] = "💾", ["tik"] = "✓", ["onay"] = "✔",
        ["etiket"] = "🏷", ["terazi"] = "⚖", ["harita"] = "🗺", ["fabrika"] = "🏭", ["whatsapp"] = "💬", ["cuzdan"] = "👛",
        ["kart"] = "💳", ["saat"] = "🕒", ["para"] = "💰", ["fis"] = "🧾", ["depo"] = "🏬", ["kilit"] = "🔒", ["hesap"] = "🧮",
        ["artis"] = "📈", ["azalis"] = "📉", ["gemi"] = "🚢", ["kutu"] = "📦", ["kullanicilar"] = "👥", ["liste"] = "☰",
        ["yuzde"] = "%", ["uyari"] = "⚠", ["belge"] = "📄", ["kamyon"] = "🚚", ["laboratuvar"] = "🔬", ["grafik"] = "📊",
        ["katman"] = "🗂", ["filtre"] = "🔍", ["ara"] = "🔍", ["gonder"] = "➤", ["indir"] = "⬇", ["goz"] = "👁", ["duzenle"] = "✎",
        ["sil"] = "🗑", ["iptal"] = "✕", ["bilgi"] = "ℹ", ["hata"] = "⛔", ["basari"] = "✔",
    };

    /// <summary>İkon adının simgesi; tanınmayan ad için null (simge çizilmez).</summary>
    internal static string? Simge(string? ikon) => ikon != null && Simgeler.TryGetValue(ikon, out var s) ? s : null;

    internal static readonly FontFamily SimgeYazisi = new("Segoe UI Emoji, Segoe UI Symbol, Segoe UI");
}
