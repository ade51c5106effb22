// Stand-in for the missing CY framework (CY.Arayuz), written from SergiPro's callers.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;
using Microsoft.Data.Sqlite;

namespace CY.Arayuz;

/// <summary>İlk açılış (veritabanı dosyası yokken): firma (ad, vergi no, adres) ve yönetici bilgileriyle ya da örnek verilerle kurulum.</summary>
internal sealed class KurulumPenceresi : Window
{
    readonly ArayuzSektoru sektor;
    readonly string yol;
    readonly TextBox firma, vergiNo, adres, ad, eposta;
    readonly PasswordBox parola = new() { Padding = new Thickness(4) };
    readonly TextBlock hata = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    Uygulama? sonuc;

    /// <summary>Kurulumu gösterir; açılan veritabanını (yönetici oturumu açık) ya da vazgeçilirse null döner.</summary>
    public static Uygulama? Kur(ArayuzSektoru sektor, string yol)
    {
        var p = new KurulumPenceresi(sektor, yol);
        return p.ShowDialog() == true ? p.sonuc : null;
    }

    KurulumPenceresi(ArayuzSektoru sektor, string yol)
    {
        this.sektor = sektor;
        this.yol = yol;
        Title = sektor.Marka.Ad + " — İlk kurulum";
        Width = 920; Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.CanMinimize;

        (var firmaKutu, firma) = Parca.OrnekliKutu(sektor.FirmaOrnegi);
        vergiNo = new TextBox { Padding = new Thickness(4) };
        adres = new TextBox { Padding = new Thickness(4) };
        ad = new TextBox { Padding = new Thickness(4) };
        eposta = new TextBox { Padding = new Thickness(4) };
        var basla = new Button { Content = "Başla", IsDefault = true, Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(0, 0, 10, 0) };
        basla.Click += (_, _) => Olustur(false);
        var demo = new Button { Content = "Örnek verilerle başla", Padding = new Thickness(14, 6, 14, 6) };
        demo.Click += (_, _) => Olustur(true);

        var form = new StackPanel { Margin = new Thickness(28), VerticalAlignment = VerticalAlignment.Center };
        form.Children.Add(Parca.Yazi("İlk kurulum", 20, true));
        form.Children.Add(Parca.Yazi("Firmanızın veritabanı bu bilgisayarda oluşturulacak.", 12, soluk: true));
        form.Children.Add(new Border { Height = 14 });
        form.Children.Add(Parca.Etiketli(sektor.FirmaEtiketi, firmaKutu));
        form.Children.Add(Parca.Etiketli("Vergi no", vergiNo));
        form.Children.Add(Parca.Etiketli("Adres", adres));
        form.Children.Add(Parca.Yazi("Yönetici", 14, true));
        form.Children.Add(Parca.Etiketli("Ad soyad", ad));
        form.Children.Add(Parca.Etiketli("E-posta", eposta));
        form.Children.Add(Parca.Etiketli("Parola (en az 6 karakter)", parola));
        form.Children.Add(hata);
        form.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { basla, demo } });
        form.Children.Add(new Border { Height = 8 });
        form.Children.Add(Parca.Yazi("Örnek veriler \"" + sektor.DemoFirmaAdi + "\" adıyla yüklenir; yönetici yine yukarıdaki bilgilerle giriş yapar.", 11, soluk: true));

        Content = Parca.MarkaPaneli(sektor, form);
        Loaded += (_, _) => firma.Focus();
    }

    void Olustur(bool demo)
    {
        var firmaAdi = firma.Text.Trim();
        var yonetici = (AdSoyad: ad.Text.Trim(), Eposta: eposta.Text.Trim(), Parola: parola.Password);
        hata.Text = !demo && firmaAdi.Length == 0 ? sektor.FirmaEtiketi + " adını yazın."
            : yonetici.AdSoyad.Length == 0 ? "Yöneticinin adını yazın."
            : !yonetici.Eposta.Contains('@') ? "Geçerli bir e-posta yazın."
            : yonetici.Parola.Length < 6 ? "Parola en az 6 karakter olmalı."
            : "";
        if (hata.Text.Length > 0) return;

        Uygulama? app = null;
        Cursor = Cursors.Wait;
        try
        {
            app = Uygulama.Ac(sektor, yol, yonetici);
            if (demo)
            {
                var kullanici = app.Kimlik.Kullanici;
                app.DemoYukle();
                app.Kimlik.OturumAc(kullanici);
            }
            else
            {
                app.AyarYaz("firma_adi", firmaAdi);
                app.AyarYaz("firma_vergi_no", vergiNo.Text.Trim());
                app.AyarYaz("firma_adres", adres.Text.Trim());
            }
            sonuc = app;
            DialogResult = true;
        }
        catch (Exception e)
        {
            // Yarım kalan kurulum dosyası bırakılmaz: bir sonraki açılış yine kurulumla başlar.
            app?.Dispose();
            SqliteConnection.ClearAllPools();
            if (File.Exists(yol)) File.Delete(yol);
            hata.Text = e.Message;
        }
        finally { Cursor = null; }
    }
}

/// <summary>Var olan veritabanında e-posta ve parolayla oturum açma.</summary>
internal sealed class GirisPenceresi : Window
{
    /// <summary>Oturum açılırsa true, pencere kapatılırsa false.</summary>
    public static bool GirisYap(ArayuzSektoru sektor, Uygulama app) => new GirisPenceresi(sektor, app).ShowDialog() == true;

    GirisPenceresi(ArayuzSektoru sektor, Uygulama app)
    {
        Title = sektor.Marka.Ad + " — Giriş";
        Width = 860; Height = 500;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.CanMinimize;

        var eposta = new TextBox { Padding = new Thickness(4) };
        var parola = new PasswordBox { Padding = new Thickness(4) };
        var hata = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        var gir = new Button { Content = "Giriş yap", IsDefault = true, Padding = new Thickness(18, 6, 18, 6), HorizontalAlignment = HorizontalAlignment.Left };
        gir.Click += (_, _) =>
        {
            if (app.Kimlik.GirisYap(eposta.Text, parola.Password)) { DialogResult = true; return; }
            hata.Text = "E-posta ya da parola yanlış.";
            parola.Clear();
            parola.Focus();
        };

        var form = new StackPanel { Margin = new Thickness(28), VerticalAlignment = VerticalAlignment.Center };
        form.Children.Add(Parca.Yazi("Giriş", 20, true));
        form.Children.Add(Parca.Yazi(app.Ayar("firma_adi"), 13, soluk: true));
        form.Children.Add(new Border { Height = 14 });
        form.Children.Add(Parca.Etiketli("E-posta", eposta));
        form.Children.Add(Parca.Etiketli("Parola", parola));
        form.Children.Add(hata);
        form.Children.Add(gir);

        Content = Parca.MarkaPaneli(sektor, form);
        Loaded += (_, _) => eposta.Focus();
    }
}
