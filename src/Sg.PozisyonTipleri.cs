/*
 * Declares the result shapes for stock position calculations: depth-tagged tree nodes, per-group
 * and per-product position totals, and per-row stock valuation lines. The classes only hold totals
 * set by other code and derive averages, differences and potential gain from them.
 */
using System.Collections.Generic;
using CY.Veri;

namespace SergiPro;

public static partial class Sg
{
    #region Izleyici

    public sealed record IzDugum(
        int Duzey,
        string Tur,
        string Baslik,
        string Ayrinti,
        string? Varlik = null,
        long Id = 0);

    #endregion

    #region PozisyonHesap

    public sealed class PozisyonGrubu
    {
        public string Grup { get; init; } = "diger";
        public decimal StokKg { get; set; }
        public decimal Fiziksel { get; set; }
        public decimal Emanet { get; set; }
        public decimal AcikSatis { get; set; }
        public decimal Maliyet { get; set; }
        public decimal Deger { get; set; }
        public decimal DegerliKg { get; set; }
        public decimal DegerliMaliyet { get; set; }
        public decimal BorcYuku { get; set; }

        /// <summary>
        /// For example, Fiziksel 100, Emanet 30 and AcikSatis 20 give KendiMal 70 and Net 50.
        /// </summary>
        public decimal KendiMal => Fiziksel - Emanet;
        public decimal Net => KendiMal - AcikSatis;
        public decimal OrtMaliyet => StokKg > 0 ? Maliyet / StokKg : 0;
        /// <summary>
        /// Average price and Potansiyel use only the priced quantity and its cost, so unpriced
        /// stock does not dilute them; each average returns 0 rather than dividing by a
        /// non-positive quantity.
        /// </summary>
        public decimal OrtFiyat => DegerliKg > 0 ? Deger / DegerliKg : 0;
        public decimal Potansiyel => Deger - DegerliMaliyet;
        // -0,5 tolerans.
        public bool KendiMalEksi => KendiMal < -0.5m;
    }

    public sealed class PozisyonUrunu
    {
        public Kayit Urun { get; init; } = new Kayit();
        public decimal Kg { get; set; }
        public decimal Maliyet { get; set; }
        public decimal Deger { get; set; }
        public decimal DegerliKg { get; set; }
        public decimal DegerliMaliyet { get; set; }
        public decimal Emanet { get; set; }
        public decimal AcikSatis { get; set; }
        public bool Tahmini { get; set; }
        public decimal? BazFiyat { get; set; }
    }

    public sealed record PozisyonSonucu(
        List<PozisyonGrubu> Gruplar,
        List<PozisyonUrunu> Urunler);

    public sealed record StokDegerSatiri(
        Kayit Urun,
        string Sinif,
        long DepoId,
        decimal Kg,
        decimal Maliyet,
        bool Tahmini,
        decimal? Fiyat,
        int PartiSayisi)
    {
        public decimal OrtMaliyet => Kg > 0 ? Maliyet / Kg : 0;
        /// <summary>
        /// A missing price leaves Deger null, and Potansiyel stays null with it rather than
        /// counting as zero.
        /// </summary>
        public decimal? Deger => Fiyat == null ? null : Kg * Fiyat.Value;
        public decimal? Potansiyel => Deger == null ? null : Deger.Value - Maliyet;
    }

    #endregion
}
