/*
 * Holds two lookup helpers that share no state. TimeZoneIdDictionary fills a per-instance map from
 * integer codes to time zone name strings on the first call to GetTimeZoneIdDictionary, then hands
 * back that same map on every later call. UNIT_SYMBOL is a closed set of static instances, each
 * pairing an integer code with an SI and a US unit suffix. ToString yields the US suffix, and
 * IntToSymbol turns a stored integer code back into one of those static instances.
 */
using System;
using System.Collections.Generic;

    /// <summary>
    /// Each instance keeps its own map, so two instances build two separate but equal dictionaries;
    /// there is no static cache shared between them.
    /// </summary>
    public class TimeZoneIdDictionary
    {
        /// <summary>
        /// Starts empty and doubles as the cache. The method returns this very object rather than a
        /// copy, so any entry a caller adds or removes is seen by every later call on the same
        /// instance.
        /// </summary>
        private Dictionary<int, string> timeZoneIdDictionary = new Dictionary<int, string>();
        ///<summary>
        ///This fills a list with a string that identifies the timeZone Name.
        ///The strings are given by Microsoft see 
        ///http://msdn.microsoft.com/en-us/library/ms912391(v=winembedded.11).aspx
        ///</summary>
        public Dictionary<int, string> GetTimeZoneIdDictionary()
        {
            // A non-empty map is taken to mean it was already filled. This guard matters because
            // Dictionary.Add throws ArgumentException on a key that already exists, so a second
            // full pass would fail on its first Add. If a caller empties the map with Clear, the
            // next call fills it again from scratch.
            if (timeZoneIdDictionary.Count > 0)
            {
                return this.timeZoneIdDictionary;
            }

            // Fills the map with 99 entries, and every key is unique. Some keys are added out of
            // ascending order, for example 840 before 800 and 1550 before 1540. Dictionary gives
            // no sorted enumeration, so a caller that needs the codes in order must sort the keys
            // itself. A repeated key here would throw on Add and leave a partly filled map, which
            // the Count guard would then return as if complete.
            timeZoneIdDictionary.Add(0, "Dateline Standard Time");
            timeZoneIdDictionary.Add(110, "UTC-11");
            timeZoneIdDictionary.Add(200, "Hawaiian Standard Time");
            timeZoneIdDictionary.Add(300, "Alaskan Standard Time");
            timeZoneIdDictionary.Add(400, "Pacific Standard Time");
            timeZoneIdDictionary.Add(410, "Pacific Standard Time (Mexico)");
            timeZoneIdDictionary.Add(500, "Mountain Standard Time");
            timeZoneIdDictionary.Add(510, "Mountain Standard Time (Mexico)");
            timeZoneIdDictionary.Add(520, "US Mountain Standard Time");
            timeZoneIdDictionary.Add(600, "Canada Central Standard Time");
            timeZoneIdDictionary.Add(610, "Central America Standard Time");
            timeZoneIdDictionary.Add(620, "Central Standard Time");
            timeZoneIdDictionary.Add(630, "Central Standard Time (Mexico)");
            timeZoneIdDictionary.Add(700, "Eastern Standard Time");
            timeZoneIdDictionary.Add(710, "SA Pacific Standard Time");
            timeZoneIdDictionary.Add(720, "US Eastern Standard Time");
            timeZoneIdDictionary.Add(840, "Venezuela Standard Time");
            timeZoneIdDictionary.Add(800, "Atlantic Standard Time");
            timeZoneIdDictionary.Add(810, "Central Brazilian Standard Time");
            timeZoneIdDictionary.Add(820, "Pacific SA Standard Time");
            timeZoneIdDictionary.Add(830, "SA Western Standard Time");
            timeZoneIdDictionary.Add(850, "Paraguay Standard Time");
            timeZoneIdDictionary.Add(900, "Newfoundland Standard Time");
            timeZoneIdDictionary.Add(910, "E. South America Standard Time");
            timeZoneIdDictionary.Add(920, "Greenland Standard Time");
            timeZoneIdDictionary.Add(930, "Montevideo Standard Time");
            timeZoneIdDictionary.Add(940, "SA Eastern Standard Time");
            timeZoneIdDictionary.Add(950, "Argentina Standard Time");
            timeZoneIdDictionary.Add(1000, "Mid-Atlantic Standard Time");
            timeZoneIdDictionary.Add(1010, "UTC-2");
            timeZoneIdDictionary.Add(1100, "Azores Standard Time");
            timeZoneIdDictionary.Add(1110, "Cabo Verde Standard Time");
            timeZoneIdDictionary.Add(1200, "GMT Standard Time");
            timeZoneIdDictionary.Add(1210, "Greenwich Standard Time");
            timeZoneIdDictionary.Add(1220, "Morocco Standard Time");
            timeZoneIdDictionary.Add(1230, "UTC");
            timeZoneIdDictionary.Add(1300, "Central Europe Standard Time");
            timeZoneIdDictionary.Add(1310, "Central European Standard Time");
            timeZoneIdDictionary.Add(1320, "Romance Standard Time");
            timeZoneIdDictionary.Add(1330, "W. Central Africa Standard Time");
            timeZoneIdDictionary.Add(1340, "W. Europe Standard Time");
            timeZoneIdDictionary.Add(1350, "Namibia Standard Time");
            timeZoneIdDictionary.Add(1400, "E. Europe Standard Time");
            timeZoneIdDictionary.Add(1410, "Egypt Standard Time");
            timeZoneIdDictionary.Add(1420, "FLE Standard Time");
            timeZoneIdDictionary.Add(1430, "GTB Standard Time");
            timeZoneIdDictionary.Add(1440, "Israel Standard Time");
            timeZoneIdDictionary.Add(1450, "Jordan Standard Time");
            timeZoneIdDictionary.Add(1460, "Middle East Standard Time");
            timeZoneIdDictionary.Add(1470, "South Africa Standard Time");
            timeZoneIdDictionary.Add(1480, "Syria Standard Time");
            timeZoneIdDictionary.Add(1490, "Turkey Standard Time");
            timeZoneIdDictionary.Add(1500, "Arab Standard Time");
            timeZoneIdDictionary.Add(1510, "Arabic Standard Time");
            timeZoneIdDictionary.Add(1520, "E. Africa Standard Time");
            timeZoneIdDictionary.Add(1530, "Kaliningrad Standard Time");
            timeZoneIdDictionary.Add(1550, "Iran Standard Time");
            timeZoneIdDictionary.Add(1540, "Russian Standard Time");
            timeZoneIdDictionary.Add(1600, "Arabian Standard Time");
            timeZoneIdDictionary.Add(1610, "Azerbaijan Standard Time");
            timeZoneIdDictionary.Add(1620, "Caucasus Standard Time");
            timeZoneIdDictionary.Add(1640, "Georgian Standard Time");
            timeZoneIdDictionary.Add(1650, "Mauritius Standard Time");
            timeZoneIdDictionary.Add(1630, "Afghanistan Standard Time");
            timeZoneIdDictionary.Add(1710, "West Asia Standard Time");
            timeZoneIdDictionary.Add(1750, "Pakistan Standard Time");
            timeZoneIdDictionary.Add(1720, "India Standard Time");
            timeZoneIdDictionary.Add(1730, "Sri Lanka Standard Time");
            timeZoneIdDictionary.Add(1740, "Nepal Standard Time");
            timeZoneIdDictionary.Add(1700, "Ekaterinburg Standard Time");
            timeZoneIdDictionary.Add(1800, "Central Asia Standard Time");
            timeZoneIdDictionary.Add(1830, "Bangladesh Standard Time");
            timeZoneIdDictionary.Add(1820, "Myanmar Standard Time");
            timeZoneIdDictionary.Add(1810, "N. Central Asia Standard Time");
            timeZoneIdDictionary.Add(1910, "SE Asia Standard Time");
            timeZoneIdDictionary.Add(1900, "North Asia Standard Time");
            timeZoneIdDictionary.Add(2000, "China Standard Time");
            timeZoneIdDictionary.Add(2020, "Singapore Standard Time");
            timeZoneIdDictionary.Add(2030, "Taipei Standard Time");
            timeZoneIdDictionary.Add(2040, "W. Australia Standard Time");
            timeZoneIdDictionary.Add(2050, "Ulaanbaatar Standard Time");
            timeZoneIdDictionary.Add(2010, "North Asia East Standard Time");
            timeZoneIdDictionary.Add(2100, "Korea Standard Time");
            timeZoneIdDictionary.Add(2110, "Tokyo Standard Time");
            timeZoneIdDictionary.Add(2130, "AUS Central Standard Time");
            timeZoneIdDictionary.Add(2140, "Cen. Australia Standard Time");
            timeZoneIdDictionary.Add(2120, "Yakutsk Standard Time");
            timeZoneIdDictionary.Add(2200, "AUS Eastern Standard Time");
            timeZoneIdDictionary.Add(2210, "E. Australia Standard Time");
            timeZoneIdDictionary.Add(2220, "Tasmania Standard Time");
            timeZoneIdDictionary.Add(2240, "West Pacific Standard Time");
            timeZoneIdDictionary.Add(2230, "Vladivostok Standard Time");
            timeZoneIdDictionary.Add(2300, "Central Pacific Standard Time");
            timeZoneIdDictionary.Add(2310, "Magadan Standard Time");
            timeZoneIdDictionary.Add(2400, "Fiji Standard Time");
            timeZoneIdDictionary.Add(2410, "New Zealand Standard Time");
            timeZoneIdDictionary.Add(2430, "UTC+12");
            timeZoneIdDictionary.Add(2500, "Tonga Standard Time");
            timeZoneIdDictionary.Add(2510, "Samoa Standard Time");

            // The caller receives the live field, the same reference the early return above hands
            // out.
            return timeZoneIdDictionary;
        }
    }



/// <summary>
/// A type-safe enumeration: the static readonly fields are the intended values, built once when the
/// type is initialized. Its constructor is public, so more instances can be made, but IntToSymbol
/// never returns them.
/// </summary>
public sealed class UNIT_SYMBOL
{
    /// <summary>
    /// Code 0 with empty suffixes. IntToSymbol also returns it for any code it does not recognise,
    /// so appending it to a number leaves the number unchanged.
    /// </summary>
    public static readonly UNIT_SYMBOL NONE                  = new UNIT_SYMBOL(  0, String.Empty, String.Empty);
    /// <summary>
    /// Most suffixes start with a space so they read well after a number, as in "5 kPa".
    /// Temperature, percent and angle symbols attach directly, so 21.5 followed by TEMPERATURE
    /// gives "21.5°F".
    /// </summary>
    public static readonly UNIT_SYMBOL TEMPERATURE           = new UNIT_SYMBOL(  1, "°C", "°F");
    /// <summary>
    /// The US suffix is a space, a double quote, then "w.c.", so the value 2 renders as 2 "w.c.
    /// </summary>
    public static readonly UNIT_SYMBOL PRESSURE              = new UNIT_SYMBOL(  2, " kPa", " \"w.c.");
    public static readonly UNIT_SYMBOL PERCENT               = new UNIT_SYMBOL(  3, "%", "%");
    public static readonly UNIT_SYMBOL LENGTH_CM_INCH        = new UNIT_SYMBOL(  4, " cm", " \"");
    public static readonly UNIT_SYMBOL ENERGY_PER_WEIGHT     = new UNIT_SYMBOL(  5, " kJoules/kg", " BTU/lb");
    /// <summary>
    /// Some units have the same text in both systems: ppm, amperes, volts, ohms, watts, angle and
    /// the time units. For these, the SI/US choice makes no difference.
    /// </summary>
    public static readonly UNIT_SYMBOL PART_PER_MIL          = new UNIT_SYMBOL(  6, " ppm", " ppm");  
    public static readonly UNIT_SYMBOL AIR_FLOW              = new UNIT_SYMBOL(  7, " l/s", " CFM");
    /// <summary>
    /// AIR_FLOW and WATER_FLOW share the SI suffix " l/s" and differ only in their US suffix, so
    /// code that matches on the suffix text cannot tell them apart in SI.
    /// </summary>
    public static readonly UNIT_SYMBOL WATER_FLOW            = new UNIT_SYMBOL(  8, " l/s", " GPM");
    public static readonly UNIT_SYMBOL AMPERES               = new UNIT_SYMBOL(  9, " A", " A");
    public static readonly UNIT_SYMBOL MILLI_AMPERES         = new UNIT_SYMBOL( 10, " mA", " mA");
    public static readonly UNIT_SYMBOL ANGLE                 = new UNIT_SYMBOL( 11, "°", "°");
    public static readonly UNIT_SYMBOL AREA                  = new UNIT_SYMBOL( 12, " m²", " f²");
    public static readonly UNIT_SYMBOL VOLTS_DC              = new UNIT_SYMBOL( 13, " VDC", " VDC");
    public static readonly UNIT_SYMBOL VOLTS_AC              = new UNIT_SYMBOL( 14, " VAC", " VAC");
    public static readonly UNIT_SYMBOL VOLTS                 = new UNIT_SYMBOL( 15, " V", " V");
    public static readonly UNIT_SYMBOL MILLI_VOLTS           = new UNIT_SYMBOL( 16, " mV", " mV");
    public static readonly UNIT_SYMBOL VOLUME                = new UNIT_SYMBOL( 17, " l", " g");
    public static readonly UNIT_SYMBOL OHM                   = new UNIT_SYMBOL( 18, " Ω", " Ω");
    public static readonly UNIT_SYMBOL MILLI_OHM             = new UNIT_SYMBOL( 19, " mΩ", " mΩ");
    public static readonly UNIT_SYMBOL KILO_OHM              = new UNIT_SYMBOL( 20, " kΩ", " kΩ");
    public static readonly UNIT_SYMBOL WATTS                 = new UNIT_SYMBOL( 21, " W", " W");
    public static readonly UNIT_SYMBOL KILO_WATTS            = new UNIT_SYMBOL( 22, " kW", " kW");
    public static readonly UNIT_SYMBOL LENGTH_M_FEET         = new UNIT_SYMBOL( 23, " m", " '");
    public static readonly UNIT_SYMBOL LENGTH_KILO_MILES     = new UNIT_SYMBOL( 24, " km", " mile");
    public static readonly UNIT_SYMBOL VELOCITY              = new UNIT_SYMBOL( 25, " m/s", " FPM");
    /// <summary>
    /// The uppercase SI text " KPA" differs from the " kPa" used by PRESSURE, so string comparisons
    /// between the two pressure units will not match.
    /// </summary>
    public static readonly UNIT_SYMBOL PRESSURE_HIGH         = new UNIT_SYMBOL( 26, " KPA", " PSI");
    public static readonly UNIT_SYMBOL TIME_SEC              = new UNIT_SYMBOL( 27, " Sec(s)", " Sec(s)");
    public static readonly UNIT_SYMBOL TIME_MIN              = new UNIT_SYMBOL( 28, " Min(s)", " Min(s)");
    public static readonly UNIT_SYMBOL TIME_HOUR             = new UNIT_SYMBOL( 29, " Hr(s)", " Hr(s)");
    //---------------------------------------------------------------------------

    private readonly string symbolSI;
    /// <summary>
    /// The integer code that IntToSymbol maps from. For each static instance it equals the matching
    /// case label, which keeps the two in step.
    /// </summary>
    private readonly int value;
    private readonly string symbolUS;
    //---------------------------------------------------------------------------

    public UNIT_SYMBOL(int value, string symbolSI, string symbolUS)
    {
        // Stores the arguments as given with no validation, so null or duplicate codes are
        // accepted.
        this.symbolSI = symbolSI;
        this.symbolUS = symbolUS;
        this.value = value;
    }
    //---------------------------------------------------------------------------

    public override string ToString()
    {
        // Gives only the US suffix, whichever system is meant. For example, LENGTH_M_FEET prints "
        // '" and AREA prints " f²". String concatenation and formatting that call ToString
        // therefore always show US units.
        return (symbolUS);
    }
    //---------------------------------------------------------------------------

    public UNIT_SYMBOL IntToSymbol( int i ) {
        // An instance method that reads no instance state, so it must be called through some
        // instance, such as UNIT_SYMBOL.NONE.IntToSymbol(26), which returns PRESSURE_HIGH and
        // prints " PSI". It covers codes 0 to 29, each mapped to the static field built with that
        // code. A new static unit needs a matching case added here, or its code will come back as
        // NONE.
        switch ( i )
        {
            case 0:  return UNIT_SYMBOL.NONE;
            case 1:  return UNIT_SYMBOL.TEMPERATURE;
            case 2:  return UNIT_SYMBOL.PRESSURE;
            case 3:  return UNIT_SYMBOL.PERCENT;
            case 4:  return UNIT_SYMBOL.LENGTH_CM_INCH;
            case 5:  return UNIT_SYMBOL.ENERGY_PER_WEIGHT;
            case 6:  return UNIT_SYMBOL.PART_PER_MIL;
            case 7:  return UNIT_SYMBOL.AIR_FLOW;
            case 8:  return UNIT_SYMBOL.WATER_FLOW;
            case 9:  return UNIT_SYMBOL.AMPERES;
            case 10:  return UNIT_SYMBOL.MILLI_AMPERES;
            case 11:  return UNIT_SYMBOL.ANGLE;
            case 12:  return UNIT_SYMBOL.AREA;
            case 13:  return UNIT_SYMBOL.VOLTS_DC;
            case 14:  return UNIT_SYMBOL.VOLTS_AC;
            case 15:  return UNIT_SYMBOL.VOLTS;
            case 16:  return UNIT_SYMBOL.MILLI_VOLTS;
            case 17:  return UNIT_SYMBOL.VOLUME;
            case 18:  return UNIT_SYMBOL.OHM;
            case 19:  return UNIT_SYMBOL.MILLI_OHM;
            case 20:  return UNIT_SYMBOL.KILO_OHM;
            case 21:  return UNIT_SYMBOL.WATTS;
            case 22:  return UNIT_SYMBOL.KILO_WATTS;
            case 23:  return UNIT_SYMBOL.LENGTH_M_FEET;
            case 24:  return UNIT_SYMBOL.LENGTH_KILO_MILES;
            case 25:  return UNIT_SYMBOL.VELOCITY;
            case 26:  return UNIT_SYMBOL.PRESSURE_HIGH;
            case 27:  return UNIT_SYMBOL.TIME_SEC;
            case 28:  return UNIT_SYMBOL.TIME_MIN;
            case 29:  return UNIT_SYMBOL.TIME_HOUR;
            // Negative codes and codes of 30 or more fall through to NONE. An unknown code
            // therefore looks the same as a stored 0, and no exception is raised.
            default: return UNIT_SYMBOL.NONE;
        }
    }
}
