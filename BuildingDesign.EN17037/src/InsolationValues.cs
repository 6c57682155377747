/*
 * Holds a fixed per-country table of a latitude and a minimal horizontal angle, and looks entries
 * up by country code. The static constructor builds the table once, before the type is first used,
 * and GetDesiredValues runs a plain exact-match search over it. The constructor converts the
 * horizontal angle from degrees to radians but stores Latitude unchanged, so the two properties
 * are in different units.
 */
using System.Linq;

namespace BuildingDesign.EN17037;

public class InsolationValues
{
    public InsolationValues(string countryCode, string country, string capital, double latitude, double minimalHorizontalAngle)
    {
        CountryCode = countryCode;
        Country = country;
        Capital = capital;
        Latitude = latitude;
        // Only this angle is converted. For example, 23 degrees becomes about 0.401 radians, while
        // Latitude keeps the degree value it was given.
        MinimalHorizontalAngle = LorsaRa.Math.AngleHelper.DegreeToRadian(minimalHorizontalAngle);
    }

    static InsolationValues()
    {
        // Runs once, before the first static member access or instance creation, so DesiredValues
        // is filled before any lookup.
        DesiredValues = CreateDesiredValues();
    }

    /// <summary>
    /// One array is shared by every lookup. It is assigned only by the static constructor.
    /// </summary>
    public static InsolationValues[] DesiredValues { get; private set; }

    /// <summary>
    /// Returns null for a null or empty code and also when no entry matches. The comparison is
    /// ordinal and case-sensitive, so "cy" finds nothing while "CY" finds the Cyprus entry. If
    /// codes were ever duplicated, the first entry in table order would win.
    /// </summary>
    public static InsolationValues GetDesiredValues(string countryCode)
    {
        if (string.IsNullOrEmpty(countryCode))
            return null;

        return DesiredValues.FirstOrDefault(v => v.CountryCode == countryCode);
    }
    
    private static InsolationValues[] CreateDesiredValues()
    {
        // Entries are listed by rising latitude, and the angle never increases down the list, from
        // 23 at 34.88 to 6 at 64.13. The lookup does not depend on this order. Callers must pass
        // codes exactly as written here.
        return new InsolationValues[]
        {
            new InsolationValues("CY", "Cyprus", "Nicosia", 34.88, 23),
            new InsolationValues("MT", "Malta", "Valleta", 35.54, 22),
            new InsolationValues("EL", "Greece", "Athens", 37.9, 20),
            new InsolationValues("PT", "Portugal", "Lisbon", 38.73, 20),
            new InsolationValues("TR", "Turkey", "Ankara", 40.12, 19),
            new InsolationValues("ES", "Spain", "Madrid", 40.45, 19),
            
            new InsolationValues("IT", "Italy", "Rome", 41.8, 18), 

            new InsolationValues("MK", "Former Yugoslav Republic of Macedonia", "Skopje", 42, 17),
            new InsolationValues("BG", "Bulgaria", "Sofia", 42.73, 17),

            new InsolationValues("RO", "Romania", "Bucharest", 44.5, 16),

            new InsolationValues("HR", "Croatia", "Zagreb", 45.48, 15),
            new InsolationValues("SL", "Slovenia", "Ljublana", 46.22, 15),
            new InsolationValues("CH", "Switzerland", "Bern", 46.25, 15),

            new InsolationValues("HU", "Hungary", "Budapest", 47.48, 14),
            new InsolationValues("AT", "Austria", "Wien", 48.12, 14),

            new InsolationValues("SK", "Slovakia", "Bratislava", 48.2, 14),
            new InsolationValues("FR", "France", "Paris", 48.73, 13),
            new InsolationValues("LU", "Luxembourg", "Luxembourg", 49.36, 13),

            new InsolationValues("CZ", "Czech Republic", "Prague", 50.1, 13),
            new InsolationValues("BE", "Belgium", "Brussels", 50.9, 12),
            new InsolationValues("UK", "United Kingdom", "London", 51.51, 12),
            new InsolationValues("PL", "Poland", "Warsaw", 52.17, 12),

            new InsolationValues("NL", "The Netherlands", "Amsterdam", 52.3, 11),
            new InsolationValues("DE", "Germany", "Berlin", 52.47, 11),
            new InsolationValues("IE", "Ireland", "Dublin", 53.43, 11),

            new InsolationValues("LT", "Lithuania", "Vilnius", 54.88, 10),
            new InsolationValues("DK", "Denmark", "Copenhagen", 55.63, 10),
            new InsolationValues("LV", "Latvia", "Riga", 56.57, 10),

            new InsolationValues("ET", "Estonia", "Tallinn", 59.25, 8),
            new InsolationValues("SE", "Sweden", "Stockholm", 59.65, 8),
            new InsolationValues("NO", "Norway", "Oslo", 59.9, 8),
            new InsolationValues("FI", "Finland", "Helsinky", 60.32, 8),

            new InsolationValues("IS", "Iceland", "Reykjavik", 64.13, 6)
        };
    }

    public string CountryCode { get; }
    
    public string Country { get; }

    public string Capital { get; }
    
    /// <summary>
    /// Stored in degrees, as passed to the constructor.
    /// </summary>
    public double Latitude { get; }

    /// <summary>
    /// In radians, converted in the constructor.
    /// </summary>
    public double MinimalHorizontalAngle { get; }
}
