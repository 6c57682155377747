/*
 * Keeps a fixed table of daylight-factor targets, one row per country code, and answers lookups
 * from it. The static constructor builds the table once through CreateDesiredValues and stores it
 * in DesiredValues. GetDesiredValues picks one row by its code. On that row, GetDaylightFactor and
 * GetDaylightFactorForHorizontalDiffuseOpenings map an illuminance target of 100, 300, 500 or 750
 * to the matching factor, the second reading the horizontal-diffuse-openings set. Every property
 * is get-only, so a row cannot change after construction.
 */
using System.Linq;

namespace BuildingDesign.EN17037
{
  public class DaylightFactorValues
  {
    public string CountryCode { get; }
    public string Country { get; }
    public string Capital { get; }

    /// <summary>
    /// Latitude and the medians are stored as given; no method of this type computes with them.
    /// </summary>
    public double Latitude { get; }
    public double MedianExternalDiffuseIlluminance { get; }

    /// <summary>
    /// Factors keyed by the four targets that GetDaylightFactor accepts; in the Cyprus row, 300 /
    /// 18100 × 100 ≈ 1.66, which is stored as 1.7.
    /// </summary>
    public double DaylightFactorFor100Lx { get; }
    public double DaylightFactorFor300Lx { get; }
    public double DaylightFactorFor500Lx { get; }
    public double DaylightFactorFor750Lx { get; }

    /// <summary>
    /// Separate median and factor set read by GetDaylightFactorForHorizontalDiffuseOpenings; for
    /// Cyprus, 300 / 43200 × 100 ≈ 0.69, which is stored as 0.7.
    /// </summary>
    public double MedianExternalDiffuseIlluminanceHorizontalDiffuseOpenings { get; }

    public double DaylightFactorFor100LxHorizontalDiffuseOpenings { get; }
    public double DaylightFactorFor300LxHorizontalDiffuseOpenings { get; }
    public double DaylightFactorFor500LxHorizontalDiffuseOpenings { get; }
    public double DaylightFactorFor750LxHorizontalDiffuseOpenings { get; }

    /// <summary>
    /// Runs once before the type is first used, so DesiredValues is already filled when
    /// GetDesiredValues reads it.
    /// </summary>
    static DaylightFactorValues ( )
    {
      DesiredValues = CreateDesiredValues ( );
    }

    /// <summary>
    /// Every row in CreateDesiredValues passes all fourteen values by position, so swapping any two
    /// double parameters here would still compile but would shift columns in every row.
    /// </summary>
    public DaylightFactorValues ( string countryCode , string country , string capital , double latitude ,
       double medianExternalDiffuseIlluminance ,
       double daylightFactorFor100Lx , double daylightFactorFor300Lx , double daylightFactorFor500Lx ,
       double daylightFactorFor750Lx ,
       double medianExternalDiffuseIlluminanceHorizontalDiffuseOpenings ,
       double daylightFactorFor100LxHorizontalDiffuseOpenings ,
       double daylightFactorFor300LxHorizontalDiffuseOpenings ,
       double daylightFactorFor500LxHorizontalDiffuseOpenings ,
       double daylightFactorFor750LxHorizontalDiffuseOpenings )
    {
      this.CountryCode = countryCode;
      this.Country = country;
      this.Capital = capital;

      this.Latitude = latitude;
      this.MedianExternalDiffuseIlluminance = medianExternalDiffuseIlluminance;

      this.DaylightFactorFor100Lx = daylightFactorFor100Lx;
      this.DaylightFactorFor300Lx = daylightFactorFor300Lx;
      this.DaylightFactorFor500Lx = daylightFactorFor500Lx;
      this.DaylightFactorFor750Lx = daylightFactorFor750Lx;

      this.MedianExternalDiffuseIlluminanceHorizontalDiffuseOpenings
         = medianExternalDiffuseIlluminanceHorizontalDiffuseOpenings;

      this.DaylightFactorFor100LxHorizontalDiffuseOpenings = daylightFactorFor100LxHorizontalDiffuseOpenings;
      this.DaylightFactorFor300LxHorizontalDiffuseOpenings = daylightFactorFor300LxHorizontalDiffuseOpenings;
      this.DaylightFactorFor500LxHorizontalDiffuseOpenings = daylightFactorFor500LxHorizontalDiffuseOpenings;
      this.DaylightFactorFor750LxHorizontalDiffuseOpenings = daylightFactorFor750LxHorizontalDiffuseOpenings;
    }

    /// <summary>
    /// Tests the argument against 100, 300, 500 and 750 in turn through DoubleHelper.Equal, passing
    /// 1e-12 as its last argument, and throws ArgumentException for any other value, such as 0 or
    /// 1000. For the CZ_NV_361:2024 row, 500 returns the stored 0.0 and does not throw.
    /// </summary>
    public double GetDaylightFactor ( double illumination )
    {
      if ( LorsaRa.Common.DoubleHelper.Equal ( illumination , 100 , 0.000000000001 ) )
      {
        return this.DaylightFactorFor100Lx;
      }

      if ( LorsaRa.Common.DoubleHelper.Equal ( illumination , 300 , 0.000000000001 ))
      {
        return this.DaylightFactorFor300Lx;
      }

      if ( LorsaRa.Common.DoubleHelper.Equal ( illumination , 500 , 0.000000000001 ) )
      {
        return this.DaylightFactorFor500Lx;
      }

      if ( LorsaRa.Common.DoubleHelper.Equal ( illumination , 750 , 0.000000000001 ) )
      {
        return this.DaylightFactorFor750Lx;
      }

      throw new System.ArgumentException ( $"Invalid illumination value: {illumination}." );
    }

    /// <summary>
    /// Uses the same four-way match as GetDaylightFactor but reads the horizontal-diffuse-openings
    /// set, so a target added to one method must also be added to the other.
    /// </summary>
    public double GetDaylightFactorForHorizontalDiffuseOpenings ( double illumination )
    {
      if ( LorsaRa.Common.DoubleHelper.Equal ( illumination , 100 , 0.000000000001 ) )
      {
        return this.DaylightFactorFor100LxHorizontalDiffuseOpenings;
      }

      if ( LorsaRa.Common.DoubleHelper.Equal ( illumination , 300 , 0.000000000001 ) )
      {
        return this.DaylightFactorFor300LxHorizontalDiffuseOpenings;
      }

      if ( LorsaRa.Common.DoubleHelper.Equal ( illumination , 500 , 0.000000000001 ) )
      {
        return this.DaylightFactorFor500LxHorizontalDiffuseOpenings;
      }

      if ( LorsaRa.Common.DoubleHelper.Equal ( illumination , 750 , 0.000000000001 ) )
      {
        return this.DaylightFactorFor750LxHorizontalDiffuseOpenings;
      }

      throw new System.ArgumentException ( $"Invalid illumination value: {illumination}." );
    }

    #region Static

    /// <summary>
    /// Assigned only by the static constructor, because the setter is private.
    /// </summary>
    public static DaylightFactorValues[ ] DesiredValues { get; private set;}

    /// <summary>
    /// Returns null for a null or empty code and also when no row matches. The string == comparison
    /// is case-sensitive, so "cz" finds nothing, while "CZ" and "CZ_NV_361:2024" are distinct keys.
    /// If two rows shared a code, the first in array order would win.
    /// </summary>
    public static DaylightFactorValues GetDesiredValues ( string countryCode )
    {
      if ( string.IsNullOrEmpty ( countryCode ) )
      {
        return null;
      }

      return DesiredValues.FirstOrDefault ( v => v.CountryCode == countryCode ) ;
    }


    private static DaylightFactorValues[ ] CreateDesiredValues ( )
    {
      // Rows run in ascending latitude, though the lookup does not depend on that order. Czech
      // Republic appears twice with the same location and medians: once under "CZ" and once under
      // "CZ_NV_361:2024", whose 500 and 750 factors are 0.0.
      return new DaylightFactorValues[ ]
      {
      new DaylightFactorValues("CY", "Cyprus", "Nicosia", 34.88, 18100, 0.6, 1.7, 2.8, 4.1, 43200, 0.2, 0.7, 1.2, 1.7),
      new DaylightFactorValues("MT", "Malta", "Valleta", 35.54, 16500, 0.6, 1.8, 3.0, 4.5, 33600, 0.3, 0.9, 1.5, 2.2),
      new DaylightFactorValues("EL", "Greece", "Athens", 37.90, 19400, 0.5, 1.5, 2.6, 3.9, 35350, 0.3, 0.8, 1.4, 2.1),
      new DaylightFactorValues("PT", "Portugal", "Lisbon", 38.73, 18220, 0.5, 1.6, 2.7, 4.1, 38717, 0.3, 0.8, 1.3, 1.9),
      new DaylightFactorValues("TR", "Turkey", "Ankara", 40.12, 19000, 0.5, 1.6, 2.6, 3.9, 31300, 0.3, 1.0, 1.6, 2.4),
      new DaylightFactorValues("ES", "Spain", "Madrid", 40.45, 16900, 0.6, 1.8, 3.0, 4.4, 35200, 0.3, 0.9, 1.4, 2.1),
      new DaylightFactorValues("IT", "Italy", "Rome", 41.80, 19200, 0.5, 1.6, 2.6, 3.9, 30900, 0.3, 1.0, 1.6, 2.4),
      new DaylightFactorValues("MK", "Former Yugoslav Republic of Macedonia", "Skopje", 42.00, 15400, 0.6, 1.9, 3.2, 4.9, 24300, 0.4, 1.2, 2.1, 3.1),
      new DaylightFactorValues("BG", "Bulgaria", "Sofia", 42.73, 18700, 0.5, 1.6, 2.7, 4.0, 22200, 0.5, 1.4, 2.3, 3.4),
      new DaylightFactorValues("RO", "Romania", "Bucharest", 44.50, 18200, 0.5, 1.6, 2.7, 4.1, 28500, 0.4, 1.1, 1.8, 2.6),
      new DaylightFactorValues("HR", "Croatia", "Zagreb", 45.48, 17000, 0.6, 1.8, 2.9, 4.4, 20300, 0.5, 1.5, 2.5, 3.7),
      new DaylightFactorValues("SL", "Slovenia", "Ljublana", 46.22, 17000, 0.6, 1.8, 2.9, 4.4, 19800, 0.5, 1.5, 2.5, 3.8),
      new DaylightFactorValues("CH", "Switzerland", "Bern", 46.25, 16000, 0.6, 1.9, 3.1, 4.7, 21700, 0.5, 1.4, 2.3, 3.5),
      new DaylightFactorValues("HU", "Hungary", "Budapest", 47.48, 18100, 0.6, 1.7, 2.8, 4.1, 25100, 0.4, 1.2, 2, 3.0),
      new DaylightFactorValues("AT", "Austria", "Wien", 48.12, 16000, 0.6, 1.9, 3.1, 4.7, 20800, 0.5, 1.4, 2.4, 3.6),
      new DaylightFactorValues("SK", "Slovakia", "Bratislava", 48.20, 16300, 0.6, 1.8, 3.1, 4.6, 22600, 0.4, 1.3, 2.2, 3.3),
      new DaylightFactorValues("FR", "France", "Paris", 48.73, 15900, 0.6, 1.9, 3.1, 4.7, 20400, 0.5, 1.5, 2.5, 3.7),
      new DaylightFactorValues("LU", "Luxembourg", "Luxembourg", 49.36, 16000, 0.6, 1.9, 3.1, 4.7, 17100, 0.6, 1.8, 2.9, 4.4),
      new DaylightFactorValues("CZ", "Czech Republic", "Prague", 50.10, 14900, 0.7, 2.0, 3.4, 5.0, 17400, 0.6, 1.7, 2.9, 4.3),
      new DaylightFactorValues("CZ_NV_361:2024", "Czech Republic", "Prague", 50.10, 14900, 0.5, 1.0, 0.0, 0.0, 17400, 0.5, 1.5, 0.0, 0.0),

      new DaylightFactorValues("BE", "Belgium", "Brussels", 50.90, 15000, 0.7, 2.0, 3.3, 5.0, 17200, 0.6, 1.7, 2.9, 4.4),
      new DaylightFactorValues("UK", "United Kingdom", "London", 51.51, 14100, 0.7, 2.1, 3.5, 5.3, 17650, 0.6, 1.7, 2.8, 4.2),
      new DaylightFactorValues("PL", "Poland", "Warsaw", 52.17, 14700, 0.7, 2.0, 3.4, 5.1, 18300, 0.5, 1.6, 2.7, 4.1),
      new DaylightFactorValues("NL", "The Netherlands", "Amsterdam", 52.30, 14400, 0.7, 2.1, 3.5, 5.2, 17600, 0.6, 1.7, 2.8, 4.3),
      new DaylightFactorValues("DE", "Germany", "Berlin", 52.47, 13900, 0.7, 2.2, 3.6, 5.4, 17100, 0.6, 1.8, 2.9, 4.4),
      new DaylightFactorValues("IE", "Ireland", "Dublin", 53.43, 14900, 0.7, 2, 3.4, 5, 18200, 0.5, 1.6, 2.7, 4.1),
      new DaylightFactorValues("LT", "Lithuania", "Vilnius", 54.88, 15300, 0.7, 2.0, 3.3, 4.9, 18400, 0.5, 1.6, 2.7, 4.1),
      new DaylightFactorValues("DK", "Denmark", "Copenhagen", 55.63, 14200, 0.7, 2.1, 3.5, 5.3, 17300, 0.6, 1.7, 2.9, 4.3),
      new DaylightFactorValues("LV", "Latvia", "Riga", 56.57, 13600, 0.7, 2.2, 3.7, 5.5, 15000, 0.7, 2.0, 3.3, 5.0),
      new DaylightFactorValues("ET", "Estonia", "Tallinn", 59.25, 13600, 0.7, 2.2, 3.7, 5.5, 14500, 0.7, 2.1, 3.4, 5.2),
      new DaylightFactorValues("SE", "Sweden", "Stockholm", 59.65, 12100, 0.8, 2.5, 4.1, 6.2, 15200, 0.7, 2.0, 3.3, 4.9),
      new DaylightFactorValues("NO", "Norway", "Oslo", 59.90, 12400, 0.8, 2.4, 4.0, 6.0, 14600, 0.7, 2.1, 3.4, 5.1),
      new DaylightFactorValues("FI", "Finland", "Helsinky", 60.32, 13500, 0.7, 2.2, 3.7, 5.6, 16900, 0.6, 1.8, 3.0, 4.4),
      new DaylightFactorValues("IS", "Iceland", "Reykjavik", 64.13, 11500, 0.9, 2.6, 4.3, 6.5, 14000, 0.7, 2.1, 3.6, 5.4),
      };

    }

    #endregion
  }
}
