using CY.Veri;

// SgDemo ve SgTestler durumlarını statik alanlarda tutar (program bir seferde tek veritabanı açar): testler sırayla koşar.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SergiPro.Tests;

/// <summary>SergiPro'nun kendi açılış çağrısıyla bellek içi veritabanı; istenirse örnek veriyle.</summary>
public static class TestVeritabani
{
    /// <summary>
    /// Every call opens a separate in-memory database, so no state carries between tests through
    /// it.
    /// </summary>
    public static Uygulama Yeni() =>
        Uygulama.Ac(new SergiProSektoru(), ":memory:", ("Test Yöneticisi", "yonetici@test.local", "test"));

    public static Uygulama Demolu()
    {
        var app = Yeni();
        // Sample data is loaded on top of the fresh database.
        app.DemoYukle();
        return app;
    }
}
