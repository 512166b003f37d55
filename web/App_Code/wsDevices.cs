/*
 * Exposes ASMX web methods that list LNS and BACnet devices, return stored LNS device definitions
 * annotated with import status, turn network variables and configuration properties into rows of
 * the Points table, keep a LonWorks types document in the Settings table, and delete devices. Each
 * web method starts with a check against DevicesUserInfo, using userName or allowedAccess
 * depending on the method, and treats any exception there as "not logged in". XML answers are
 * built as an XDocument with a Root element, which collects Error1 to Error5 elements, and are
 * converted with clsGeneric.ToXmlDocument. GetLnsDeviceXml chains GetLnsTypes,
 * GetImportedPointsForDevice, FormatStructuredNetVar and IsImported. ConvertLnsToSqlPoint locates
 * the chosen Nv or Cp and passes it to ImportPoints, which relies on ImportPointAlreadyExist and
 * ImportPointParameters. The shared state is the connection string from app settings, the
 * SNVT_list table and a types document loaded lazily from disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Collections;
using System.Xml;
using System.Xml.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.IO.BACnet;

/// <summary>
/// This web service handles the Devices and LNS devices tables for INET.  
/// It allows for search and display of items for the specified device.
/// </summary>
[WebService(Namespace = "http://www.webservices.example/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class wsDevices : System.Web.Services.WebService
{
    /// <summary>
    /// Cache behind HardDriveTypesFile. It is an instance field, so it lasts only as long as this
    /// service object, and it is set only when a file load succeeds.
    /// </summary>
    private XDocument _HardDriveTypesFile;

    /// <summary>
    /// Lookup table of snvt entries. In this class only GetEngUnitsFromSnvtName reads it, matching
    /// the "name" attribute exactly and case-sensitively and reading "eng". The other attributes
    /// are not read anywhere in this class. The table is an instance field, so it is rebuilt for
    /// every service object.
    /// </summary>
    public XElement SNVT_list = new XElement("SNVT_list", new object[]{
        new XElement("snvt", new XAttribute("name", "SNVT_abs_humid"), new XAttribute("id", "160"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "2"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_adress"), new XAttribute("id", "114"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", "64768"), new XAttribute("imperialDefault", "64768")),
        new XElement("snvt", new XAttribute("name", "SNVT_amp"), new XAttribute("id", "1"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "9"), new XAttribute("metricDefault", "3276.7"), new XAttribute("imperialDefault", "3276.7")),
        new XElement("snvt", new XAttribute("name", "SNVT_amp_ac"), new XAttribute("id", "139"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "9"), new XAttribute("metricDefault", "65535"), new XAttribute("imperialDefault", "65535")),
        new XElement("snvt", new XAttribute("name", "SNVT_amp_f"), new XAttribute("id", "48"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "9"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_amp_mil"), new XAttribute("id", "2"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "10"), new XAttribute("metricDefault", "3276.7"), new XAttribute("imperialDefault", "3276.7")),
        new XElement("snvt", new XAttribute("name", "SNVT_angle"), new XAttribute("id", "3"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "11"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_angle_deg"), new XAttribute("id", "104"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "11")),
        new XElement("snvt", new XAttribute("name", "SNVT_angle_f"), new XAttribute("id", "49"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "11"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_angle_vel"), new XAttribute("id", "4"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "11"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_angle_vel_f"), new XAttribute("id", "50"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "11"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_area"), new XAttribute("id", "110"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "12"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_btu_f"), new XAttribute("id", "67"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "5"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_btu_kilo"), new XAttribute("id", "5"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "5"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_btu_mega"), new XAttribute("id", "6"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "5"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_count"), new XAttribute("id", "8"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", "32767"), new XAttribute("imperialDefault", "32767")),
        new XElement("snvt", new XAttribute("name", "SNVT_count_f"), new XAttribute("id", "51"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_count_inc"), new XAttribute("id", "9"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "0"), new XAttribute("metricDefault", "32767"), new XAttribute("imperialDefault", "32767")),
        new XElement("snvt", new XAttribute("name", "SNVT_count_inc_f"), new XAttribute("id", "52"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_density"), new XAttribute("id", "100"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_density_f"), new XAttribute("id", "101"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_elec_kwh"), new XAttribute("id", "13"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "22"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_elec_whr"), new XAttribute("id", "14"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "22"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_elec_whr_f"), new XAttribute("id", "68"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "22"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_enthalpy"), new XAttribute("id", "153"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "5"), new XAttribute("metricDefault", "327.67"), new XAttribute("imperialDefault", "148.54")),
        new XElement("snvt", new XAttribute("name", "SNVT_flow"), new XAttribute("id", "15"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "7"), new XAttribute("metricDefault", "65535"), new XAttribute("imperialDefault", "138862")),
        new XElement("snvt", new XAttribute("name", "SNVT_flow_f"), new XAttribute("id", "53"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "7"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_flow_mil"), new XAttribute("id", "16"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "7"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_flow_p"), new XAttribute("id", "161"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "8"), new XAttribute("metricDefault", "655.35"), new XAttribute("imperialDefault", "385.72")),
        new XElement("snvt", new XAttribute("name", "SNVT_freq_f"), new XAttribute("id", "75"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_freq_hz"), new XAttribute("id", "76"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_freq_kilohz"), new XAttribute("id", "77"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_freq_milhz"), new XAttribute("id", "78"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_grammage"), new XAttribute("id", "71"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_grammage_f"), new XAttribute("id", "72"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_hvac_emerg"), new XAttribute("id", "103"), new XAttribute("byte", "2"), new XAttribute("type", "3"), new XAttribute("eng", "0"), new XAttribute("metricDefault", "HVAC_NUL"), new XAttribute("imperialDefault", "HVAC_NUL")),
        new XElement("snvt", new XAttribute("name", "SNVT_length"), new XAttribute("id", "17"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "23"), new XAttribute("metricDefault", "6553.5"), new XAttribute("imperialDefault", "21500.7")),
        new XElement("snvt", new XAttribute("name", "SNVT_length_f"), new XAttribute("id", "54"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "23"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_length_kilo"), new XAttribute("id", "18"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "24"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_lenth_micr"), new XAttribute("id", "19"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "4"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_lenth_mil"), new XAttribute("id", "20"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "4"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_lev_cont"), new XAttribute("id", "55"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_lev_cont_f"), new XAttribute("id", "55"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_lev_disc"), new XAttribute("id", "22"), new XAttribute("byte", "2"), new XAttribute("type", "3"), new XAttribute("eng", "0"), new XAttribute("metricDefault", "ST_NUL"), new XAttribute("imperialDefault", "ST_NUL")),
        new XElement("snvt", new XAttribute("name", "SNVT_lev_percent"), new XAttribute("id", "81"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "3"), new XAttribute("metricDefault", "163.835"), new XAttribute("imperialDefault", "163.835")),
        new XElement("snvt", new XAttribute("name", "SNVT_lux"), new XAttribute("id", "79"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_mass"), new XAttribute("id", "23"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_mass_f"), new XAttribute("id", "56"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_mass_kilo"), new XAttribute("id", "24"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_mass_mega"), new XAttribute("id", "25"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_mass_mil"), new XAttribute("id", "26"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_multiplier"), new XAttribute("id", "82"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0")),
        new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", ""),
        new XElement("snvt", new XAttribute("name", "SNVT_ph"), new XAttribute("id", "125"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_ph_f"), new XAttribute("id", "126"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_power"), new XAttribute("id", "27"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "21"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_power_f"), new XAttribute("id", "57"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "21"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_power_kilo"), new XAttribute("id", "28"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "22"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_ppm"), new XAttribute("id", "29"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "6"), new XAttribute("metricDefault", "32767"), new XAttribute("imperialDefault", "32767")),
        new XElement("snvt", new XAttribute("name", "SNVT_ppm_f"), new XAttribute("id", "58"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "6"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_press"), new XAttribute("id", "30"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "26"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_press_f"), new XAttribute("id", "59"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "2"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_press_p"), new XAttribute("id", "113"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "2"), new XAttribute("metricDefault", "32767"), new XAttribute("imperialDefault", "131.78")),
        new XElement("snvt", new XAttribute("name", "SNVT_pwr_fact"), new XAttribute("id", "98"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_pwr_fact_f"), new XAttribute("id", "99"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_occupancy"), new XAttribute("id", "109"), new XAttribute("byte", "2"), new XAttribute("type", "3"), new XAttribute("eng", "0"), new XAttribute("metricDefault", "OC_NUL"), new XAttribute("imperialDefault", "OC_NUL")),
        new XElement("snvt", new XAttribute("name", "SNVT_res"), new XAttribute("id", "31"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "18"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_res_f"), new XAttribute("id", "60"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "18"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_res_kilo"), new XAttribute("id", "32"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "20"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_rpm"), new XAttribute("id", "102"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_smo_obscur"), new XAttribute("id", "129"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_sound_db"), new XAttribute("id", "33"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_sound_db_f"), new XAttribute("id", "61"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_speed"), new XAttribute("id", "34"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_speed_f"), new XAttribute("id", "62"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_speed_mil"), new XAttribute("id", "35"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_switch"), new XAttribute("id", "95"), new XAttribute("byte", "2"), new XAttribute("type", "4"), new XAttribute("eng", "3"), new XAttribute("metricDefault", "0.0 -1"), new XAttribute("imperialDefault", "0.0 -1")),
        new XElement("snvt", new XAttribute("name", "SNVT_temp"), new XAttribute("id", "39"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "1"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_temp_diff_p"), new XAttribute("id", "147"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "1"), new XAttribute("metricDefault", "327.67"), new XAttribute("imperialDefault", "589.806")),
        new XElement("snvt", new XAttribute("name", "SNVT_temp_f"), new XAttribute("id", "63"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "1"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_temp_p"), new XAttribute("id", "105"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "1"), new XAttribute("metricDefault", "327.67"), new XAttribute("imperialDefault", "621.806")),
        new XElement("snvt", new XAttribute("name", "SNVT_temp_ror"), new XAttribute("id", "131"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "1"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_time_f"), new XAttribute("id", "64"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_time_hour"), new XAttribute("id", "124"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "29"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_time_min"), new XAttribute("id", "123"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "28"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_time_sec"), new XAttribute("id", "107"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "27"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_turbidity"), new XAttribute("id", "143"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_turbidity_f"), new XAttribute("id", "144"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "0"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_vol"), new XAttribute("id", "41"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "17"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_vol_f"), new XAttribute("id", "65"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "17"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_vol_kilo"), new XAttribute("id", "42"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "17"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_vol_mil"), new XAttribute("id", "43"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "17"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_volt"), new XAttribute("id", "44"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "15"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_volt_ac"), new XAttribute("id", "138"), new XAttribute("byte", "2"), new XAttribute("type", "1"), new XAttribute("eng", "14"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_volt_dbmv"), new XAttribute("id", "45"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "15"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_volt_f"), new XAttribute("id", "66"), new XAttribute("byte", "4"), new XAttribute("type", "2"), new XAttribute("eng", "15"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_volt_kilo"), new XAttribute("id", "46"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "15"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "SNVT_volt_mil"), new XAttribute("id", "47"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "16"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", "")),
        new XElement("snvt", new XAttribute("name", "UNVT_flow_gpm"), new XAttribute("id", "-1"), new XAttribute("byte", "2"), new XAttribute("type", "0"), new XAttribute("eng", "8"), new XAttribute("metricDefault", ""), new XAttribute("imperialDefault", ""))
    });

    /// <summary>
    /// An empty constructor is required, even if no code is in it.
    /// </summary>
    public wsDevices () {
    }

    /// <summary>
    /// Reads the app setting on every access, with no caching. A missing key yields null, which
    /// then makes each Open call below fail. Audit logging uses the separate connInetLogs setting.
    /// </summary>
    private string connectionString {
        get {
            return ConfigurationManager.AppSettings["connDradaDor"];
        }
    }

    /// <summary>
    /// Returns a status string rather than XML: "Error1 …" when access or parsing fails, "Error2
    /// &lt;message&gt;" when the Modbus conversion throws, and otherwise the point number from
    /// wsModbus as text. A result of 0 or less is returned unchanged but is not logged.
    /// </summary>
    [WebMethod(EnableSession=true)]
    public string ConvertModbusToSqlPoint(XmlDocument pointToImport, XmlDocument attributes, bool doAll) {
        DevicesUserInfo webUser = new DevicesUserInfo();
        System.Xml.Linq.XDocument inputPoint = new System.Xml.Linq.XDocument();
        System.Xml.Linq.XDocument newAttributes = new XDocument();
        int nextPoint = 0;

        try {
            // Reading allowedAccess is wrapped in try, and the catch below gives the same answer,
            // so a failing session lookup is treated exactly like a user without access.
            if (webUser.allowedAccess == false) {	//does nobody have access to this function? if not then dont waste cpu time
                return "Error1 User is not logged in";
            }
        }
        catch {
            return "Error1 User is not logged in";
        }

        try {
            // OuterXml serialises the incoming XmlDocument so that it can be reparsed as LINQ to
            // XML. A null argument throws here, and the catch reports it as badly formatted XML.
            inputPoint = XDocument.Parse(pointToImport.OuterXml);
            newAttributes = XDocument.Parse(attributes.OuterXml);
        }
        catch {
            return "Error1 the xml was not formatted corectly";
        }
        
        try {
            // SOAP clients may send namespaced XML. Removing namespace declarations and renaming
            // every element to its local name lets the later Descendants("Point") and
            // Descendants("Attributes") calls match plain names. Any failure here is ignored and
            // the documents are used as they are.
            inputPoint.Descendants().Attributes().Where(x => x.IsNamespaceDeclaration).Remove();
            foreach (var el in inputPoint.Descendants()) {
                el.Name = el.Name.LocalName;
            }
            newAttributes.Descendants().Attributes().Where(x => x.IsNamespaceDeclaration).Remove();
            foreach (var el in newAttributes.Descendants()) {
                el.Name = el.Name.LocalName;
            }
        } catch { }

        try {
            // ToArray()[0] takes only the first Point element. When no Point exists it throws, and
            // the outer catch turns that into an "Error2" string with the exception message.
            nextPoint = new wsModbus().ConvertModbusToSqlPoint(inputPoint.Root.Descendants("Point").ToArray()[0], newAttributes.Root.Descendants("Attributes").ToList(), doAll);
            
            if (nextPoint > 0) {
                try {
	                QGenerics.qGenerics log = new QGenerics.qGenerics();
	                // The audit entry records the GUI user name, user id and client address. A
	                // failure while logging is swallowed so the caller still receives the new
	                // point number.
	                log.LogThis(DateTime.UtcNow, new GuiUserInfo().userName + " imported point " + nextPoint.ToString() + ".", "InetWeb", Convert.ToInt16(new GuiUserInfo().userId), "InetWeb", Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);
                } catch { }
            }
        } catch (Exception ex) {
            return "Error2 " + ex.Message;
        }
        
        return nextPoint.ToString();
    }

    /// <summary>
    /// Builds Root, adds the channel elements returned by clsBACnetDevices.GetBACnetChannels, then
    /// fills each channel with its devices. This access check only requires a non-empty userName
    /// and does not consult allowedAccess.
    /// </summary>
    [WebMethod(EnableSession=true)]
	public XmlDocument GetAllBACnetDevices() {
        DevicesUserInfo webUser = new DevicesUserInfo();
	    XDocument responseXml = new XDocument(new XElement("Root"));
	    try {
		    if (string.IsNullOrEmpty(webUser.userName)) {	// if this user does not have an id then they are not allowed access here
			    responseXml.Root.Add(new XElement("Error1", "User is not logged in"));
			    return clsGeneric.ToXmlDocument(responseXml);
		    }
	    }
		catch {
			responseXml.Root.Add(new XElement("Error1", "User is not logged in"));
			return clsGeneric.ToXmlDocument(responseXml);
		}

		try {
			responseXml.Root.Add(new clsBACnetDevices().GetBACnetChannels());
			
			// Every direct child of Root must carry AddressChannelName. A child without it throws,
			// the remaining channels are not filled, and an Error2 element holding the full
			// exception text is appended after any channels already added.
			foreach (var channel in responseXml.Root.Elements()) {
				channel.Add(new clsBACnetDevices().GetBACnetDevices(channel.Attribute("AddressChannelName").Value));
			}

			QGenerics.qGenerics logger = new QGenerics.qGenerics();

            // Logging sits inside the main try. If it fails, the channel data is kept and an
            // Error2 element is appended as well.
            logger.LogThis(DateTime.UtcNow, new GuiUserInfo().userName + " viewed the BACnet import tool", "InetWeb", Convert.ToInt16(new GuiUserInfo().userId), "InetWeb", Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);
		}
		catch (Exception ex) {
		    responseXml.Root.Add(new XElement("Error2", ex.ToString()));
		}

	    return clsGeneric.ToXmlDocument(responseXml);
    }

    /// <summary>
    /// Same input handling as ConvertModbusToSqlPoint, but the conversion is delegated to
    /// clsBACnetPoints. Any exception during conversion is swallowed, so a failure comes back as
    /// "0" with no error text.
    /// </summary>
    [WebMethod(EnableSession=true)]
	public string ConvertBACnetToSqlPoint(XmlDocument pointToImport, XmlDocument attributes, bool doAll) {
        DevicesUserInfo webUser = new DevicesUserInfo();
        System.Xml.Linq.XDocument inputPoint = new System.Xml.Linq.XDocument();
        System.Xml.Linq.XDocument newAttributes = new XDocument();
        int nextPoint = 0;

        try {
            if (webUser.allowedAccess == false) {	//does nobody have access to this function? if not then dont waste cpu time
                return "Error1 User is not logged in";
            }
        }
        catch {
            return "Error1 User is not logged in";
        }

        try {
            inputPoint = XDocument.Parse(pointToImport.OuterXml);
            newAttributes = XDocument.Parse(attributes.OuterXml);
        }
        catch {
            return "Error1 the xml was not formatted corectly";
        }
        
        try {
            inputPoint.Descendants().Attributes().Where(x => x.IsNamespaceDeclaration).Remove();
            foreach (var el in inputPoint.Descendants()) {
                el.Name = el.Name.LocalName;
            }
            newAttributes.Descendants().Attributes().Where(x => x.IsNamespaceDeclaration).Remove();
            foreach (var el in newAttributes.Descendants()) {
                el.Name = el.Name.LocalName;
            }
        } catch { }

        try {
            // As in the Modbus path, only the first Point element and the list of Attributes
            // elements are passed on, together with doAll.
            nextPoint = new clsBACnetPoints().ConvertBACnetToSqlPoint(inputPoint.Root.Descendants("Point").ToArray()[0], newAttributes.Root.Descendants("Attributes").ToList(), doAll);
            
            if (nextPoint > 0) {
                try {
	                QGenerics.qGenerics log = new QGenerics.qGenerics();
	                log.LogThis(DateTime.UtcNow, new GuiUserInfo().userName + " imported point " + nextPoint.ToString() + ".", "InetWeb", Convert.ToInt16(new GuiUserInfo().userId), "InetWeb", Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);
                } catch { }
            }
        } catch { }
        
        return nextPoint.ToString();
    }

    /// <summary>
    /// Returns whatever document clsBACnetDevices.GetBACnetDeviceXml builds, passing refresh
    /// through unchanged. If that call throws, the caller gets an empty Root with no error element.
    /// </summary>
    [WebMethod(EnableSession=true)]
	public XmlDocument GetBACnetDeviceXml(int id, bool refresh) {
        DevicesUserInfo webUser = new DevicesUserInfo();
	    XDocument responseXml = new XDocument(new XElement("Root"));
	    try {
		    if (string.IsNullOrEmpty(webUser.userName)) {	// if this user does not have an id then they are not allowed access here
			    responseXml.Root.Add(new XElement("Error1", "User is not logged in"));
			    return clsGeneric.ToXmlDocument(responseXml);
		    }
	    }
		catch {
			responseXml.Root.Add(new XElement("Error1", "User is not logged in"));
			return clsGeneric.ToXmlDocument(responseXml);
		}

		try {
			responseXml = new clsBACnetDevices().GetBACnetDeviceXml(id, refresh);
		}
		catch {		
		}

	    return clsGeneric.ToXmlDocument(responseXml);
	}

	/// <summary>
	/// Runs two passes on one connection object. The first pass collects the distinct channel names
	/// of LNS devices as Channel elements. The second pass queries each channel's devices and adds
	/// them as Device children carrying ID, Name, Location and AddressDeviceName attributes plus a
	/// PlaceHolder child.
	/// </summary>
	[WebMethod(EnableSession=true)]
	public XmlDocument GetAllLnsDevices() {
        DevicesUserInfo webUser = new DevicesUserInfo();
	    XDocument responseXml = new XDocument(new XElement("Root"));
	    try {
		    if (string.IsNullOrEmpty(webUser.userName)) {	// if this user does not have an id then they are not allowed access here
			    responseXml.Root.Add(new XElement("Error1", "User is not logged in"));
			    return clsGeneric.ToXmlDocument(responseXml);
		    }
	    }
		catch {
			responseXml.Root.Add(new XElement("Error1", "User is not logged in"));
			return clsGeneric.ToXmlDocument(responseXml);
		}

		try
		{
			using (SqlConnection textCon = new SqlConnection())
			{
                textCon.ConnectionString = connectionString;
			    //CommandType.Text SQL Statement
                string cmdText = "Select AddressChannelName From Devices Where DeviceType = 'LNS' GROUP BY AddressChannelName ORDER BY AddressChannelName asc";
			    SqlCommand textCmd = new SqlCommand(cmdText,textCon);
			    // myRdr starts as null. The finally blocks below call Dispose on it inside
			    // try/catch, so a null reader there causes no visible error.
			    SqlDataReader myRdr = null;
			    try{
				    textCon.Open();
				    myRdr = textCmd.ExecuteReader();
			    }
			    catch(Exception fx){
					// When the connection cannot be opened, the method returns straight away with
					// Root holding only Error2 and the full exception text.
					responseXml.Root.Add(new XElement("Error2", fx.ToString()));
					return clsGeneric.ToXmlDocument(responseXml);
			    }

			    try {
				    if (myRdr.HasRows) {
					    while (myRdr.Read()) {
							try {
								// The channel name fills both the AddressChannelName and Name
								// attributes. GetString throws on a NULL name, and the empty catch
								// drops only that row.
								responseXml.Root.Add(new XElement("Channel", new XAttribute("AddressChannelName", myRdr.GetString(0)), new XAttribute("Name", myRdr.GetString(0))));
						    } catch {
						    }
					    }
				    }
				    else
				    {
					    // An empty result is reported as an Error3 element rather than an empty
					    // Root.
					    responseXml.Root.Add(new XElement("Error3", "Noboady in the list"));
				    }
				}
			    catch (Exception ax) {
					responseXml.Root.Add(new XElement("Error4", ax.ToString()));
			    }
			    finally
			    {
				    try
				    {
					    textCmd.Dispose();
					    myRdr.Dispose();
					    // The connection is closed here, not disposed, so that the per-channel
					    // loop below can open the same SqlConnection again for each query.
					    textCon.Close();
				    }catch{ }
			    }

				// This loop walks the Channel elements added above. Appending Device children to a
				// channel does not change Root.Elements(), so adding them during iteration is
				// fine.
				foreach (XElement chan in responseXml.Root.Elements()) {
				    //CommandType.Text SQL Statement
				    cmdText = "Select ID,Name,Location,AddressDeviceName From Devices Where AddressChannelName = @chan order by AddressDeviceName asc";
				    textCmd = new SqlCommand(cmdText,textCon);
				    // The channel name is bound as a parameter and never concatenated into the SQL
				    // text.
				    textCmd.Parameters.AddWithValue("@chan", chan.Attribute("AddressChannelName").Value);
				    myRdr = null;
				    try{
					    textCon.Open();
					    myRdr = textCmd.ExecuteReader();
				    }
				    catch(Exception fx){
						responseXml.Root.Add(new XElement("Error2", fx.ToString()));
						return clsGeneric.ToXmlDocument(responseXml);
				    }

				    try {
					    if (myRdr.HasRows) {
						    while (myRdr.Read()) {
								// Column 1 is Name. Devices whose name contains "network
								// interface" in any letter case are left out. A NULL name becomes
								// an empty string and is kept.
								if (!myRdr.GetValue(1).ToString().ToLower().Contains("network interface")) {
									var dev = new XElement("Device");
									for (int x = 0; x < myRdr.FieldCount; x++) {
										// Each selected column becomes an attribute named after
										// the column, in SELECT order, with its value as a string.
										// DBNull becomes an empty string.
										dev.Add(new XAttribute(myRdr.GetName(x).ToString(), myRdr.GetValue(x).ToString()));
									}
									
									// Each listed device gets exactly one PlaceHolder child
									// element whose Name is "Wait for it".
									dev.Add(new XElement("PlaceHolder", new XAttribute("Name", "Wait for it")));
							        chan.Add(dev);
								}
						    }
					    }
					}
				    catch {
				    }
				    finally
				    {
					    try
					    {
						    textCmd.Dispose();
						    myRdr.Dispose();
						    // Closing after each channel is what allows the Open call at the top
						    // of the next iteration to succeed.
						    textCon.Close();
					    }catch{ }
				    }
				}

			    // Final cleanup. Errors are ignored because the objects may already be disposed,
			    // closed or null.
			    try
			    {
				    textCmd.Dispose();
				    myRdr.Dispose();
				    textCon.Dispose();
			    }catch{ }
			}
		}
		catch (Exception ex)
		{
			responseXml.Root.Add(new XElement("Error4", ex.ToString()));
		}

	    return clsGeneric.ToXmlDocument(responseXml);
	}

    /// <summary>
    /// Loads the DeviceXmlDefinition column of a single Devices row and stamps the requested ID on
    /// its root. It then annotates the document. Top-level Nv and Cp elements of structured types
    /// receive one child per field. Some range-type Cp elements receive a TypeName. Every Nv and Cp
    /// receives ImportStatus ("yes" or "no") and InetId, the matching Points ID or "-1".
    /// </summary>
    [WebMethod(EnableSession=true)]
	public XmlDocument GetLnsDeviceXml(int id) {
        DevicesUserInfo webUser = new DevicesUserInfo();
	    XDocument responseXml = new XDocument(new XElement("Root"));
	    try {
		    if (string.IsNullOrEmpty(webUser.userName)) {	// if this user does not have an id then they are not allowed access here
			    responseXml.Root.Add(new XElement("Error1", "User is not logged in"));
			    return clsGeneric.ToXmlDocument(responseXml);
		    }
	    }
		catch {
			responseXml.Root.Add(new XElement("Error1", "User is not logged in"));
			return clsGeneric.ToXmlDocument(responseXml);
		}

		try
		{
			using (SqlConnection textCon = new SqlConnection())
			{
				// chanDev becomes non-empty only after a row has been read, and it is used below
				// only as the flag that allows annotation to run.
				string chanDev = string.Empty;
                textCon.ConnectionString = connectionString;
			    //CommandType.Text SQL Statement
			    string cmdText = "Select DeviceXmlDefinition, AddressChannelName, AddressDeviceName From Devices Where ID = @id";
			    SqlCommand textCmd = new SqlCommand(cmdText, textCon);
			    textCmd.Parameters.AddWithValue("id", id.ToString());
			    SqlDataReader myRdr = null;
			    try{
				    textCon.Open();
				    myRdr = textCmd.ExecuteReader();
			    }
			    catch(Exception fx){
					responseXml.Root.Add(new XElement("Error2", fx.ToString()));
					return clsGeneric.ToXmlDocument(responseXml);
			    }

			    try {
				    if (myRdr.HasRows) {
					    while (myRdr.Read()) {
							// The XML column is read through GetSqlXml and replaces the whole
							// response. If several rows were returned, the last row's document is
							// kept.
							using (System.Xml.XmlReader xmlFile = myRdr.GetSqlXml(0).CreateReader()) {
								responseXml = XDocument.Load(xmlFile);
								responseXml.Root.Add(new XAttribute("ID", id.ToString()));
							}
							chanDev = myRdr.GetString(1) + "." + myRdr.GetString(2) + ".";
					    }
				    }
				    else
				    {
					    // With no row, Root holds only Error3. The annotation step then fails on
					    // the missing Name attribute, its catch swallows the error, and Error3 is
					    // what gets returned.
					    responseXml.Root.Add(new XElement("Error3", "No Device"));
				    }

					try {
						QGenerics.qGenerics logger = new QGenerics.qGenerics();
						logger.LogThis(DateTime.UtcNow, new GuiUserInfo().userName + " viewed device " + id.ToString() + " definition.", "InetWeb", Convert.ToInt16(new GuiUserInfo().userId), "InetWeb", Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);
					} catch {
					}
				}
			    catch (Exception ax) {
					responseXml.Root.Add(new XElement("Error4", ax.ToString()));
			    }
			    finally
			    {
				    try
				    {
					    textCmd.Dispose();
					    myRdr.Dispose();
					    // The connection is disposed before annotation starts, because GetLnsTypes
					    // and GetImportedPointsForDevice each open their own connection.
					    textCon.Dispose();
				    }catch{ }

					try {
						// Calls the GetLnsTypes web method directly, including its access check,
						// and converts the result back. FormatStructuredNetVar later searches its
						// Root for Type elements.
						XDocument lnsTypes = new XDocument(clsGeneric.ToXDocument(GetLnsTypes()));
						// Uses the definition root's Name and ChannelName attributes as device and
						// channel. A null result, meaning no rows or a query failure, makes every
						// Nv and Cp below be marked "no" with InetId "-1".
						XDocument importedPoints = GetImportedPointsForDevice(responseXml.Root.Attribute("Name").Value, responseXml.Root.Attribute("ChannelName").Value);

						if (!string.IsNullOrEmpty(chanDev)) {
							// The matches are copied with ToList before the loop. The loop adds
							// new Nv and Cp children, and the copy keeps those new elements from
							// being visited as top-level candidates themselves.
							var descends = responseXml.Root.Descendants().Where(el => el.Name.ToString() == "Nv" || el.Name.ToString() == "Cp");
							foreach (XElement child in descends.ToList()) {
								if (child.Name.ToString().Contains("Nv")) {
						            // Only an Nv whose parent is not an Nv is expanded. The field
						            // elements added by FormatStructuredNetVar are Nv children of
						            // an Nv, so they are not expanded a second time.
						            if (!child.Parent.Name.ToString().Contains("Nv")) {
                                        var structure = FormatStructuredNetVar(child, lnsTypes);
                                        if (structure != null) {
						                    child.Add(structure.Elements());
						                }
                                    }

									// DescendantsAndSelf marks both the variable and any field
									// children just added. Each field is matched using its own
									// DelimeterIndex.
									foreach (var nv in child.DescendantsAndSelf("Nv").ToList()) {
										if (importedPoints != null) {
											// The address, call type and LonVariableIndex come
											// from the outer element even for field children.
											// IsImported reads only DelimeterIndex from the
											// element passed as nv. For example, field 2 of a
											// structured variable matches only a Points row whose
											// GatType is "0:1" and whose GatInt1 is "2".
											int pointId = IsImported(importedPoints, nv, child.Attribute("CallAddress").Value, child.Attribute("CallType").Value, child.Attribute("LonVariableIndex").Value);
											if (pointId > 0) {
												nv.Add(new XAttribute("ImportStatus", "yes"), new XAttribute("InetId", pointId.ToString()));
											}
											else {
												nv.Add(new XAttribute("ImportStatus", "no"), new XAttribute("InetId", "-1"));
											}
										}
										else {
											nv.Add(new XAttribute("ImportStatus", "no"), new XAttribute("InetId", "-1"));
										}
									}
						        } else if (child.Name.ToString().Contains("Cp")) {
						            if (!child.Parent.Name.ToString().Contains("Cp")) {
						                try {
						                    string propName = child.Attribute("Name").Value;
											// For these six property names, TypeName is taken from
											// the owning Nv. When the owner is an Fb, it is taken
											// from the first Nv whose LonFbProgName equals the
											// Fb's ProgName. This lets FormatStructuredNetVar find
											// a type for the property. Any failure, such as no
											// matching Nv, leaves TypeName off.
											if (propName == "SCPTmaxRnge" || propName == "SCPTminRnge" || propName == "SCPTsndDelta" || propName == "SCPTovrValue" || propName == "SCPThighLimit1" || propName == "SCPThighLimit2") {
												string dataType = "";
						                        if (child.Parent.Name.ToString() == "Nv") {
													dataType = child.Parent.Attribute("TypeName").Value;
												}
						                        else if (child.Parent.Name.ToString() == "Fb") {
						                            var fbProgName = child.Parent.Attribute("ProgName").Value;
						                            var nv = responseXml.Root.Descendants().Where(el => el.Name.ToString() == "Nv" && el.Attribute("LonFbProgName").Value == fbProgName);
						                            dataType = nv.First().Attribute("TypeName").Value;
						                        }
												
						                        if (!string.IsNullOrEmpty(dataType)) {
						                            child.Add(new XAttribute("TypeName", dataType));
						                        }
						                    }
						                } catch {
						                }

                                        // When the Cp still has no TypeName,
                                        // FormatStructuredNetVar falls back to the property's Name
                                        // to look up the type.
                                        var structure = FormatStructuredNetVar(child, lnsTypes);
                                        if (structure != null) {
						                    child.Add(structure.Elements());
						                }
						            }

									foreach (var cp in child.DescendantsAndSelf("Cp").ToList()) {
										if (importedPoints != null) {
											// Cp elements pass "-1" as the index. IsImported uses
											// the index only for call type "1", so the value has
											// no effect for call types 2 to 4.
											int pointId = IsImported(importedPoints, cp, child.Attribute("CallAddress").Value, child.Attribute("CallType").Value, "-1");
											if (pointId > 0) {
												cp.Add(new XAttribute("ImportStatus", "yes"), new XAttribute("InetId", pointId.ToString()));
											}
											else {
												cp.Add(new XAttribute("ImportStatus", "no"), new XAttribute("InetId", "-1"));
											}
										}
										else {
											cp.Add(new XAttribute("ImportStatus", "no"), new XAttribute("InetId", "-1"));
										}
									}
								}
							}
						}
					}
					catch {
					}
			    }
			}
		}
		catch {
		}

	    return clsGeneric.ToXmlDocument(responseXml);
	}

	/// <summary>
	/// Returns the Points ID that corresponds to one Nv or Cp, or -1. It first filters the imported
	/// rows by call type, using the dot-separated segments of the call address; segment 0 is the
	/// channel and segment 1 is the device, as used in ImportPointParameters. It then reconciles
	/// structured fields. Any exception, such as too few address segments or a missing attribute,
	/// also yields -1.
	/// </summary>
	private int IsImported(XDocument listOfImportedPoints, XElement nv, string connectionAddress, string callType, string nvIndex) {
		try {
			IEnumerable<XElement> possiblePoints = null;
		//				GatType		GatInt1
		//				-----------------
		//NV			1			Nv_Index
		//Cp & Config	0:1
		//Fb Config		2			Cp_Index
		//Device Config	3:1			Cp_Index

			string[] addressBreakdown = connectionAddress.Split('.');
			// Any call type other than "1" to "4" leaves possiblePoints null, so the result is -1.
			switch (callType) {
					case "1":
						// && binds tighter than ||. A row therefore matches when it has the same
						// index and either the programmatic name equals segment 2 or it is the
						// literal "useindex" that ImportPointParameters stores for UseIndex
						// imports.
						possiblePoints = listOfImportedPoints.Root.Elements().Where(el => (string)el.Attribute("NvProgrammaticName") == addressBreakdown[2] && (string)el.Attribute("LonVariableIndex") == nvIndex || (string)el.Attribute("NvProgrammaticName") == "useindex" && (string)el.Attribute("LonVariableIndex") == nvIndex);
						break;
					case "2":
						// Call type 2 matches on the variable name in segment 2 and the property
						// in segment 3. This matches the columns ImportPointParameters writes for
						// CallType "2".
						possiblePoints = listOfImportedPoints.Root.Elements().Where(el => (string)el.Attribute("NvProgrammaticName") == addressBreakdown[2] && (string)el.Attribute("LonConfigProp") == addressBreakdown[3]);
						break;
					case "3":
						// Call type 3 matches on the function block name in segment 2 and the
						// property in segment 3. This matches the "Fb ConfigProp" rows.
						possiblePoints = listOfImportedPoints.Root.Elements().Where(el => (string)el.Attribute("LonFbName") == addressBreakdown[2] && (string)el.Attribute("LonConfigProp") == addressBreakdown[3]);
						break;
					case "4":
						// Call type 4 matches only LonConfigProp against segment 2, as written for
						// "Device ConfigProp" rows.
						possiblePoints = listOfImportedPoints.Root.Elements().Where(el => (string)el.Attribute("LonConfigProp") == addressBreakdown[2]);
						break;
			}
			
			if (possiblePoints != null) {
				foreach (var point in possiblePoints) {
					// Rows with GatType "0:1" are per-field rows. Their GatInt1 holds the field
					// position that FormatStructuredNetVar puts in DelimeterIndex.
					if (point.Attribute("GatType").Value == "0:1") {
						if (nv.Attribute("DelimeterIndex") != null && point.Attribute("GatInt1").Value == nv.Attribute("DelimeterIndex").Value) {
							//at this poin the string has already been verified to match, and now it was found to be structured properly
							return Convert.ToInt32(point.Attribute("ID").Value);
						}
						else if (nv.Attribute("DelimeterIndex") != null) {
							//structured, but a different field of the structure, keep looking
							continue;
						}
						else {
							// The first "0:1" row met by an unstructured element ends the search
							// with -1. Later rows in the list are not examined.
							return -1;
						}
					}
					else {
						// A plain row matches only an element without DelimeterIndex, so a plain
						// import never marks a single field as imported.
						if (nv.Attribute("DelimeterIndex") == null) {
							//match was found, address strings match, device matchs, program name matchs, but were not structured
							return Convert.ToInt32(point.Attribute("ID").Value);
						}
						else {
							//match was found, address strings match, device matchs, program name matchs,
							//but this one is structured and was not before, Need to cover for edits that were made in sql
							//but may not have been reflected on the variable browser
							continue;
						}
					}
				}
			}
		}
		catch {
		}

		//made it out here, no match was found
		return -1;
	}

	/// <summary>
	/// Returns a Root of Point elements, one per Points row for the given channel and device, with
	/// each selected column stored as a string attribute. It returns null, not an empty Root, when
	/// nothing matches, when the connection fails or when reading fails. GetLnsDeviceXml relies on
	/// that null.
	/// </summary>
	private XDocument GetImportedPointsForDevice(string deviceName, string channel) {
		XDocument responseXml = new XDocument(new XElement("Root"));

		try {
			using (SqlConnection textCon = new SqlConnection()) {
				textCon.ConnectionString = connectionString;
				//CommandType.Text SQL Statement
				string cmdText = "Select ID, NvProgrammaticName, LonVariableIndex, LonFbName, LonConfigProp, GatType, GatInt1 From Points Where LonChannelName = @channel AND LonDeviceName = @device";
				SqlCommand textCmd = new SqlCommand(cmdText, textCon);
				// Null names are bound as empty strings, so such a query simply matches no rows
				// and does not fail on a null parameter.
				textCmd.Parameters.AddWithValue("@channel", channel ?? string.Empty);
				textCmd.Parameters.AddWithValue("@device", deviceName ?? string.Empty);
				SqlDataReader myRdr = null;
				try {
					textCon.Open();
					myRdr = textCmd.ExecuteReader();
				}
				catch {
					return null;
				}

				try {
					if (myRdr.HasRows) {
						while (myRdr.Read()) {
							XElement row = new XElement("Point");
							for (int x = 0; x < myRdr.FieldCount; x++) {
								row.Add(new XAttribute(myRdr.GetName(x), myRdr.GetValue(x).ToString()));
							}
							responseXml.Root.Add(row);
						}
					}
					else {
						responseXml = null;
					}
				}
				catch {
					responseXml = null;
				}
				finally {
					try {
						textCmd.Dispose();
						myRdr.Dispose();
						textCon.Dispose();
					}
					catch {
					}
				}
			}
		}
		catch {
			responseXml = null;
		}


		return responseXml;
	}

    /// <summary>
    /// Expands a structured variable or property into one element per field. It picks the first
    /// Type in types whose Name equals the element's type name and whose Length is greater than 1,
    /// splits that Type's BitNames on '^', and returns a Root holding one copy of the element per
    /// field. It returns null when no Type qualifies.
    /// </summary>
    private XElement FormatStructuredNetVar(XElement nv, XDocument types) {
    	try {
    	    string typeName = string.Empty;

            //the delivered device definitions are using nvo_unit_alarms and nvo_sensor_alarms instead of the proper SNVT_state_64
            //to handle this instance without updating a lot of site definition files, I have to code here that if the variable was
            //nvo_unit_alarms it will be handled as if alarms is an SNVT_state_64

            try {
                // A missing TypeName throws here, so the catch falls back to the element's Name.
                // The "nvoUnitAlarms" override applies only when TypeName exists.
                typeName = nv.Attribute("TypeName").Value;
    	        if (nv.Attribute("Name").Value == "nvoUnitAlarms") {
    	            typeName = "nvoUnitAlarms";
    	        }
			} catch  {
    	        typeName = nv.Attribute("Name").Value;
			}
			
    	    //this gets all the type definitions for the specified type name and at the same time checks for the total names in the name list
    	    var possibleTypes = types.Root.Elements("Type").Where(el => (string)el.Attribute("Name") == typeName);
			
			foreach (var snvt in possibleTypes) {
				try {
					// A Type with Length 1 is skipped. A Length that cannot be parsed throws into
					// the inner catch, and the loop moves on to the next candidate.
					if (snvt.Attribute("Name").Value == typeName && Convert.ToInt32(snvt.Attribute("Length").Value) > 1) {
						var root = new XElement("Root");	//this root will contain the new nv var that has the indiviual bits
						var bitNames = snvt.Attribute("BitNames").Value.Split('^');
						// Example: BitNames "a^b^c" produces three elements named a, b and c, with
						// DelimeterIndex "0", "1" and "2". Each field repeats the Type's
						// Delimiters and Length, which ImportPointParameters later stores in
						// GatStr7 and GatInt1.
						for (int x = 0; x < bitNames.Length; x++) {
                            //extract the information and store it into newly formed nv variables, then add them to this one
                            var el = new XElement(nv.Name.ToString(), 
							                		new XAttribute("Name", bitNames[x]), 
							                		new XAttribute("ProgName", bitNames[x]), 
							                		new XAttribute("TypeIndex", nv.Attribute("TypeIndex").Value), 
							                		new XAttribute("TypeName", typeName), 
							                		new XAttribute("Delimiters", snvt.Attribute("Delimiters").Value), 
							                		new XAttribute("Length", snvt.Attribute("Length").Value),
							                		new XAttribute("DelimeterIndex", x.ToString()), 
							                		new XAttribute("CallAddress", nv.Attribute("CallAddress").Value),
							                		new XAttribute("CallType", nv.Attribute("CallType").Value)
							            		);
							// These attributes are optional and are copied only when present.
							// IsImported and ImportPointParameters read LonVariableIndex and
							// LonFbProgName from the fields.
							if (nv.Attribute("LonVariableIndex") != null) {
			                    el.Add(new XAttribute("LonVariableIndex", nv.Attribute("LonVariableIndex").Value));
							}
                            if (nv.Attribute("LonFbName") != null) {
                                el.Add(new XAttribute("LonFbName", nv.Attribute("LonFbName").Value));
                            }                                
                            if (nv.Attribute("LonFbProgName") != null) {
                                el.Add(new XAttribute("LonFbProgName", nv.Attribute("LonFbProgName").Value));
                            }
                            if (nv.Attribute("LonFbIndex") != null) {
                                el.Add(new XAttribute("LonFbIndex", nv.Attribute("LonFbIndex").Value));
                            }
                            // Direction is optional; if it is missing, the field is built without
                            // it.
                            try {
                            	var direction = nv.Attribute("Direction").Value;
                            	el.Add(new XAttribute("Direction", direction));
                            } catch {
                            }
							
							root.Add(el);
						}
						
						// The first qualifying Type wins, and any later Type elements with the
						// same name are ignored.
						return root;
					}
				}
				catch {
				}
			}
		}
		catch {
		}

		return null;
    }

	/// <summary>
	/// Sets the UpdateDeviceDefinitions row in Config to 1 and returns nothing. Every database
	/// error is swallowed, so the caller cannot tell whether the update happened. Progress is
	/// checked with IsMakeDeviceDefinitionsDone.
	/// </summary>
	[WebMethod(EnableSession=true)]
	public void MakeDeviceDefinitions() {
        DevicesUserInfo webUser = new DevicesUserInfo();
	    try {
		    if (webUser.allowedAccess == false) {
			    return;
		    }
	    }
		catch {
			return;
		}

		try {
			using (SqlConnection textCon = new SqlConnection()) {
				textCon.ConnectionString = connectionString;
				//CommandType.Text SQL Statement
				string cmdText = "Update Config set PropertyValue = 1 where PropertyName = 'UpdateDeviceDefinitions'";
				SqlCommand textCmd = new SqlCommand(cmdText,textCon);
				try {
					textCon.Open();
					textCmd.ExecuteNonQuery();
				}
				catch {
				}
				finally {
					try {
						textCmd.Dispose();
						textCon.Dispose();
					}
					catch {
					}
				}
			}
		}
		catch {
		}
	}

	/// <summary>
	/// Returns true once the UpdateDeviceDefinitions value is below 1. Nothing in this class writes
	/// such a value. It returns false when access is denied, when the connection fails, when no row
	/// exists or when the value is not an integer.
	/// </summary>
	[WebMethod(EnableSession=true)]
   	public bool IsMakeDeviceDefinitionsDone() {
        DevicesUserInfo webUser = new DevicesUserInfo();
		bool response = false;
	    try {
		    if (webUser.allowedAccess == false) {
			    return response;
		    }
	    }
		catch {
			return response;
		}

		try {
			using (SqlConnection textCon = new SqlConnection()) {
				textCon.ConnectionString = connectionString;
				//CommandType.Text SQL Statement
				string cmdText = "Select PropertyValue From Config where PropertyName = 'UpdateDeviceDefinitions'";
				SqlCommand textCmd = new SqlCommand(cmdText, textCon);
				SqlDataReader myRdr = null;

				try {
					textCon.Open();
					myRdr = textCmd.ExecuteReader();
				}
				catch {
					return false;
				}

				try {
					if (myRdr.HasRows) {
						while (myRdr.Read()) {
							// With several rows, the last one decides. For example, "1" gives
							// false and "0" gives true. A value that is not numeric throws, and
							// response keeps its earlier value.
							response = Convert.ToInt32(myRdr.GetValue(0).ToString()) < 1;
						}
					}
				}
				catch {
				}
				finally {
					try {
						textCmd.Dispose();
						myRdr.Dispose();
						textCon.Dispose();
					}
					catch {
					}
				}
			}
		}
		catch {
		}

		return response;
	}

	/// <summary>
	/// Returns the LonWorks types document from the Settings row and keeps that row in line with
	/// the disk file. If the row is missing or unreadable, it is seeded from disk through
	/// SetLnsTypes. If the row differs from the disk copy, the disk copy replaces it. If the disk
	/// file cannot be loaded, the database value is returned as it is.
	/// </summary>
	[WebMethod(EnableSession=true)]
	public XmlDocument GetLnsTypes() {
        DevicesUserInfo webUser = new DevicesUserInfo();
	    XDocument responseXml = new XDocument(new XElement("Root"));
	    try {
		    if (webUser.allowedAccess == false) {	// if this user does not have an id then they are not allowed access here
			    responseXml.Root.Add(new XElement("Error1", "User is not logged in"));
			    return clsGeneric.ToXmlDocument(responseXml);
		    }
	    }
		catch {
			responseXml.Root.Add(new XElement("Error1", "User is not logged in"));
			return clsGeneric.ToXmlDocument(responseXml);
		}

		try {
			using (SqlConnection textCon = new SqlConnection())	{
				textCon.ConnectionString = connectionString;
				//CommandType.Text SQL Statement
				string cmdText = "Select PropertyXmlValue from Settings where PropertyName = 'LonworksTypes' AND MfgId = 195";
				SqlCommand textCmd = new SqlCommand(cmdText, textCon);
				SqlDataReader myRdr = null;
				try {
					textCon.Open();
					myRdr = textCmd.ExecuteReader();
				}
				catch (Exception fx) {
					responseXml.Root.Add(new XElement("Error2", fx.ToString()));
					return clsGeneric.ToXmlDocument(responseXml);
				}

				try {
					if (myRdr.HasRows) {
						while (myRdr.Read()) {
							string typesString = myRdr.GetValue(0).ToString();
							// The stored text is parsed and then loaded again through a reader,
							// which gives a separate XDocument with the same content.
							using (System.Xml.XmlReader xmlFile = XDocument.Parse(typesString).CreateReader()) {
								responseXml = XDocument.Load(xmlFile);
							}
						}
						// The comparison is on the serialised text of both documents. Any textual
						// difference makes the disk version overwrite the database row and become
						// the answer.
						if (HardDriveTypesFile != null && !responseXml.ToString().Trim().Equals(HardDriveTypesFile.ToString().Trim())) {
							responseXml = SetLnsTypes();
						}
					}
					else {
						// An empty result set is turned into an exception so that it goes down the
						// same seeding path as a read failure.
						throw new Exception("Types don't exist");
					}
				}
				catch (Exception ax) {	//if there exists no types in in.net database then this is what we need to do
					// The command and connection are disposed before SetLnsTypes opens its own
					// connection. The finally block disposes them again inside try/catch, which is
					// harmless.
					try {
						textCmd.Dispose();
						myRdr.Dispose();
						textCon.Dispose();
						responseXml = SetLnsTypes();
						if (responseXml == null) {
							responseXml = new XDocument(new XElement("Root"));
							// Error5 means the types could not be read from the database and
							// SetLnsTypes also returned nothing.
							responseXml.Root.Add(new XElement("Error5", ax.ToString()));
						}
					}
					catch {
						// Error4 is appended to whatever responseXml holds when the seeding
						// attempt throws.
						responseXml.Root.Add(new XElement("Error4", ax.ToString()));
					}
				}
				finally {
					try {
						textCmd.Dispose();
						myRdr.Dispose();
						textCon.Dispose();
					}
					catch {
					}
				}
			}
		}
		catch {
		}

	    return clsGeneric.ToXmlDocument(responseXml);
	}

	/// <summary>
	/// Lazily loads the types file from the first of two fixed disk locations that parses
	/// successfully. If both fail, it returns null and tries again on the next access, because only
	/// a successful load is cached.
	/// </summary>
	private XDocument HardDriveTypesFile {
		get {
			if (_HardDriveTypesFile == null) {
				try {
					using (XmlTextReader xmlFile = new XmlTextReader(@"C:\inetpub\wwwroot\hmi\sysapp\LonworksTypes.xml")) {
						_HardDriveTypesFile = XDocument.Load(xmlFile);
					}
				}
				catch {
					try {
						using (XmlTextReader xmlFile = new XmlTextReader(@"C:\LonWorks\Apps\ELLALIX\LNSConfig\LonworksTypes.xml")) {
							_HardDriveTypesFile = XDocument.Load(xmlFile);
						}
					}
					catch {
					}
				}
			}
			return _HardDriveTypesFile;
		}
	}
	
	/// <summary>
	/// Replaces the Settings row for the LonWorks types with the disk document: it deletes the old
	/// row, then inserts the document as an XML parameter on the same open connection. It returns
	/// the disk document. On a SQL error, an Error2 element is appended to that same document,
	/// which is also the cached instance.
	/// </summary>
	private XDocument SetLnsTypes() {
		try {
			XDocument typesList = HardDriveTypesFile;

			using (SqlConnection sqlCon = new SqlConnection()) {
				sqlCon.ConnectionString = connectionString;
				// The row is deleted before the insert, so at most one row with these keys is left
				// after a successful run.
				string cmdText = "DELETE FROM Settings WHERE PropertyName = 'LonworksTypes' AND MfgId = 195";
				SqlCommand sqlCmd = new SqlCommand(cmdText, sqlCon);
				try {
					sqlCon.Open();
					sqlCmd.ExecuteNonQuery();
					cmdText = "Insert INTO Settings (PropertyName, PropertyXmlValue, PropertyDataType, MfgId) values ('LonworksTypes',@x,'XML',195)";
					sqlCmd = new SqlCommand(cmdText, sqlCon);
					sqlCmd.Parameters.Add("@x", SqlDbType.Xml).Value = typesList.ToString();
					sqlCmd.ExecuteNonQuery();
				}
				catch (Exception ex) {
					typesList.Root.Add(new XElement("Error2", ex.ToString()));
				}
				finally {
					try {
						sqlCmd.Dispose();
						sqlCon.Dispose();
					}
					catch {
					}
				}
			}
			return typesList;
		} catch {
			return null;
		}
	}

    /// <summary>
    /// Imports each element whose ImportStatus is "pending" and returns the same document
    /// annotated. Points that already exist get their existing ID. New points are inserted and get
    /// the new identity. Failures get ID "Unable to import". In every success case ImportStatus
    /// becomes "yes". The input is parsed before the access check, so access errors come back
    /// inside the caller's own document.
    /// </summary>
    [WebMethod(EnableSession=true)]
	public XmlDocument ImportPoints(XmlDocument pointsToImport) {
        DevicesUserInfo webUser = new DevicesUserInfo();
    	XDocument pointsDoc = new XDocument();
    	try {
			pointsDoc = XDocument.Parse(pointsToImport.OuterXml);
		}
    	catch {
        	// On unparseable input, the answer is a fresh Points document containing an Error1
        	// element.
        	pointsDoc = XDocument.Parse("<Points/>");
        	pointsDoc.Root.Add(new XElement("Error1", "the xml was not formatted corectly"));
        	return clsGeneric.ToXmlDocument(pointsDoc);
		}
    	
    	try {
        	pointsDoc.Descendants().Attributes().Where(x => x.IsNamespaceDeclaration).Remove();
    		foreach (var el in pointsDoc.Descendants()) {
        		el.Name = el.Name.LocalName;
			}
		} catch {
        }
        
    	try {
			if (webUser.allowedAccess == false) {
				pointsDoc.Root.Add(new XElement("Error1", "User is not logged in"));
				return clsGeneric.ToXmlDocument(pointsDoc);
			}
		}
    	catch {
    		pointsDoc.Root.Add(new XElement("Error1", "User is not logged in"));
    		return clsGeneric.ToXmlDocument(pointsDoc);
    	}

    	try {
    		using (SqlConnection textCon = new SqlConnection()) {
    			textCon.ConnectionString = connectionString;
    			//first make sure that this point does not already exist.
    			foreach (var x in pointsDoc.Root.Descendants()) {
            		// ImportStatus is compared in lower case, so "Pending" also counts. Any other
            		// descendant without ImportStatus throws here, and the outer catch stops
            		// processing of the remaining points. The document is still returned.
            		if (x.Name.ToString() != "root" && x.Attribute("ImportStatus").Value.ToLower() == "pending") {
			    		// A negative result means no identical row exists. ImportPointAlreadyExist
			    		// also returns -1 when its own lookup throws, in which case an insert is
			    		// attempted.
			    		int id = ImportPointAlreadyExist(x);
			    		if (id < 0) {
			    			//they dont already exist
			    			string sql = "INSERT into Points (";
			    			List<SqlParameter> prms = new List<SqlParameter>();
			    			// The parameters carry the exact column names, each prefixed with "@".
			    			// The column list and the value list below are built from the same
			    			// parameters in the same order, so they stay aligned.
			    			prms.AddRange(ImportPointParameters(x).ToArray());
			    			foreach (var prm in prms) {
				    			// Example: "@IsActive" becomes the column IsActive, and the same
				    			// "@IsActive" is used as the value placeholder below.
				    			sql += prm.ParameterName.Substring(1) + ",";
			    			}
			    			sql = sql.TrimEnd(',');
			    			sql += ") values(";
			    			foreach (var prm in prms) {
				    			sql += prm.ParameterName + ",";
			    			}
			    			sql = sql.TrimEnd(',');
			    			// The INSERT is followed by a SELECT, so ExecuteReader returns the new
			    			// identity as a one-row result.
			    			sql += ") SELECT @@IDENTITY AS ID";
			    			SqlCommand textCmd = new SqlCommand();
			    			textCmd.Connection = textCon;
			    			textCmd.CommandText = sql;
			    			textCmd.Parameters.AddRange(prms.ToArray());
			    			SqlDataReader myRdr = null;
			    			try {
				    			// The connection is opened once, on the first insert, and is then
				    			// reused for every later point in the loop.
				    			if (textCon.State != ConnectionState.Open) {
					    			textCon.Open();
				    			}
				    			myRdr = textCmd.ExecuteReader();
			    			}
				    		catch {
								// If opening or executing fails, ID is set to "Unable to import".
								// myRdr stays null, so the HasRows call below throws into the
								// empty catch and no second ID attribute is added.
								x.Add(new XAttribute("ID", "Unable to import"));
			    			}

			    			try {
				    			if (myRdr.HasRows) {
					    			while (myRdr.Read()) {
										x.Attribute("ImportStatus").Value = "yes";
										x.Add(new XAttribute("ID", myRdr.GetValue(0).ToString()));
										
										try {
											QGenerics.qGenerics log = new QGenerics.qGenerics();
											// The audit log names the new point ID. A logging
											// failure does not undo the import or change the
											// annotation.
											log.LogThis(DateTime.UtcNow, new GuiUserInfo().userName + " imported point " + myRdr.GetValue(0).ToString() + ".", "InetWeb", Convert.ToInt16(new GuiUserInfo().userId), "InetWeb", Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);
									    } catch {
								    	}
						    		}
				    			}
							    else {
								    x.Add(new XAttribute("ID", "Unable to import"));
							    }

				    			// The reader must be disposed before the next point is processed,
				    			// because one SqlConnection allows only one open reader at a time
				    			// by default.
				    			textCmd.Dispose();
				    			myRdr.Dispose();
						    }
						    catch {
						    }
						}
						else {
							//point already exist
							x.Attribute("ImportStatus").Value = "yes";
							// An existing point is reported with its current ID, and nothing is
							// written to the database.
							x.Add(new XAttribute("ID", id.ToString()));
						}
					}
				}
    		}
		}
		catch {
		}
	    
		return clsGeneric.ToXmlDocument(pointsDoc);
	}

	/// <summary>
	/// Builds the full set of column parameters for a new Points row from an Nv or Cp element. Each
	/// parameter name equals its column name, because ImportPoints derives the INSERT columns from
	/// these names. ImportPointAlreadyExist binds these values too. It returns null if any required
	/// attribute or address segment is missing.
	/// </summary>
	private List<SqlParameter> ImportPointParameters(XElement point) {
		try {
			// The call address is split on '.'. Segment 0 is stored as the channel, segment 1 as
			// the device, and segments 2 and 3 are used differently for each element kind below.
			var callAddress = point.Attribute("CallAddress").Value.Split('.');
			List<SqlParameter> parameters = new List<SqlParameter>();

			// The loop runs for i = 1 to 15 and adds Schedule1ID through Schedule15ID, each set to
			// "0".
			for (int i = 1; i < 16; i++) {
		    	parameters.Add(new SqlParameter("@Schedule" + i.ToString() + "ID", "0"));
			}
			parameters.Add(new SqlParameter("@IsActive", "1"));
		    parameters.Add(new SqlParameter("@LonChannelName", callAddress[0]));
		    parameters.Add(new SqlParameter("@LonDeviceName", callAddress[1]));
		    parameters.Add(new SqlParameter("@Cmd", "1"));
		    parameters.Add(new SqlParameter("@UpdateType", "1"));
		    parameters.Add(new SqlParameter("@PointValue", "?"));
		    parameters.Add(new SqlParameter("@COV", "1"));
			parameters.Add(new SqlParameter("@SiteID", "1"));
		    parameters.Add(new SqlParameter("@SitePointID", "0"));
		    parameters.Add(new SqlParameter("@IsArchivable", "1"));
		    parameters.Add(new SqlParameter("@GatDirection", "0"));
		    parameters.Add(new SqlParameter("@UpdateRequest", "1"));
		    parameters.Add(new SqlParameter("@PointAlarmNotify", "0"));
		    parameters.Add(new SqlParameter("@OverrideValue", ""));
		    parameters.Add(new SqlParameter("@GatCrossoverPoint", "0"));
		    parameters.Add(new SqlParameter("@GatStr1", ""));
		    parameters.Add(new SqlParameter("@GatStr2", ""));
		    parameters.Add(new SqlParameter("@GatStr3", ""));
		    parameters.Add(new SqlParameter("@GatStr4", ""));
		    parameters.Add(new SqlParameter("@GatStr5", ""));
		    parameters.Add(new SqlParameter("@GatInt2", "0"));
		    parameters.Add(new SqlParameter("@GatInt3", "0"));
		    parameters.Add(new SqlParameter("@GatInt4", "0"));
		    parameters.Add(new SqlParameter("@PointAlarmLevel", "80"));
		    parameters.Add(new SqlParameter("@IsInetTeam", "0"));
		    parameters.Add(new SqlParameter("@UseCOV", "0"));
			try {
		    	// Engineering units come from SNVT_list. A type name that is unknown, or a missing
		    	// TypeName, gives an empty string.
		    	parameters.Add(new SqlParameter("@EngUnits", GetEngUnitsFromSnvtName(point.Attribute("TypeName").Value)));
			}
			catch {
		    	parameters.Add(new SqlParameter("@EngUnits", ""));
			}
			try {
				// The branches are tested in order and only the first match applies. The Contains
				// tests mean that names such as SNVT_count_f or SNVT_count_inc also take the
				// SNVT_count settings. Types not listed here get an empty LonDigOn and LonDigOff
				// and LonIsDigital "0".
				if (point.Attribute("TypeName").Value == "SNVT_switch") {
			    	parameters.Add(new SqlParameter("@LonDigOn", "100.0 1"));
			    	parameters.Add(new SqlParameter("@LonDigOff", "0.0 0"));
			    	parameters.Add(new SqlParameter("@LonIsDigital", "0"));
				}
				else if (point.Attribute("TypeName").Value == "SNVT_occupancy") {
			    	parameters.Add(new SqlParameter("@LonDigOn", "OC_OCCUPIED"));
			    	parameters.Add(new SqlParameter("@LonDigOff", "OC_UNOCCUPIED"));
			    	parameters.Add(new SqlParameter("@LonIsDigital", "1"));
				}
				else if (point.Attribute("TypeName").Value == "SNVT_tod_event") {
			    	parameters.Add(new SqlParameter("@LonDigOn", "OC_OCCUPIED,OC_UNOCCUPIED,600"));
			    	parameters.Add(new SqlParameter("@LonDigOff", "OC_UNOCCUPIED,OC_OCCUPIED,600"));
			    	parameters.Add(new SqlParameter("@LonIsDigital", "1"));
				}
				else if (point.Attribute("TypeName").Value == "SNVT_hvac_emerg") {
			    	parameters.Add(new SqlParameter("@LonDigOn", "EMERG_SHUTDOWN"));
			    	parameters.Add(new SqlParameter("@LonDigOff", "EMERG_NORMAL"));
			    	parameters.Add(new SqlParameter("@LonIsDigital", "1"));
				}
				else if (point.Attribute("TypeName").Value == "SNVT_lev_disc") {
			    	parameters.Add(new SqlParameter("@LonDigOn", "ST_ON"));
			    	parameters.Add(new SqlParameter("@LonDigOff", "ST_OFF"));
			    	parameters.Add(new SqlParameter("@LonIsDigital", "1"));
				}
				else if (point.Attribute("TypeName").Value == "SNVT_lev_percent") {
			    	parameters.Add(new SqlParameter("@LonDigOn", "100.000"));
			    	parameters.Add(new SqlParameter("@LonDigOff", "0.000"));
			    	parameters.Add(new SqlParameter("@LonIsDigital", "0"));
			    	// ReadArgs and WriteArgs are added only for the types that set them, so other
			    	// inserts leave those columns out of the column list altogether.
			    	parameters.Add(new SqlParameter("@ReadArgs", "dec=1"));

				}
				else if (point.Attribute("TypeName").Value.Contains("SNVT_count")) {
		    		parameters.Add(new SqlParameter("@LonDigOn", "1"));
		    		parameters.Add(new SqlParameter("@LonDigOff", "0"));
		    		parameters.Add(new SqlParameter("@LonIsDigital", "0"));
				}
				else if (point.Attribute("TypeName").Value == "SNVT_press") {
					parameters.Add(new SqlParameter("@ReadArgs", "mul=0.0361402241;dec=1"));
					parameters.Add(new SqlParameter("@WriteArgs", "mul=27.67"));
			    	parameters.Add(new SqlParameter("@LonDigOn", ""));
			    	parameters.Add(new SqlParameter("@LonDigOff", ""));
			    	parameters.Add(new SqlParameter("@LonIsDigital", "0"));
				}
				else if (point.Attribute("TypeName").Value == "SNVT_press_p") {
			    	parameters.Add(new SqlParameter("@LonDigOn", ""));
			    	parameters.Add(new SqlParameter("@LonDigOff", ""));
			    	parameters.Add(new SqlParameter("@LonIsDigital", "0"));
			    	parameters.Add(new SqlParameter("@ReadArgs", "dec=2"));
				}
				else if (point.Attribute("TypeName").Value == "SNVT_temp_p") {
			    	parameters.Add(new SqlParameter("@LonDigOn", ""));
			    	parameters.Add(new SqlParameter("@LonDigOff", ""));
			    	parameters.Add(new SqlParameter("@LonIsDigital", "0"));
			    	parameters.Add(new SqlParameter("@ReadArgs", "dec=1"));
				}
				else if (point.Attribute("TypeName").Value.Contains("SNVT_state_64")) {
		    		parameters.Add(new SqlParameter("@LonDigOn", "1"));
		    		parameters.Add(new SqlParameter("@LonDigOff", "0"));
		    		// A state type counts as digital only when the element is a single field, that
		    		// is, when it has Delimiters. The whole variable is stored as non-digital.
		    		if (point.Attribute("Delimiters") != null) {
		    			parameters.Add(new SqlParameter("@LonIsDigital", "1"));
		    		}
		    		else {
		    			parameters.Add(new SqlParameter("@LonIsDigital", "0"));
		    		}
				}
				else if (point.Attribute("TypeName").Value.Contains("SNVT_time_stamp")) {
					string tz = "";
					TimeZoneIdDictionary tzHelper = new TimeZoneIdDictionary();
					try {
						// Looks for the integer key whose value equals the server's local
						// TimeZoneInfo Id. If none matches, or if the lookup throws, TimeZoneId is
						// stored as an empty string.
						foreach (KeyValuePair<int, string> item in tzHelper.GetTimeZoneIdDictionary()) {
							if (item.Value == System.TimeZoneInfo.Local.Id) {
								tz = item.Key.ToString();
								break;
							}
						}
					} catch {
					}
					
			    	parameters.Add(new SqlParameter("@TimeZoneId", tz));
			    	parameters.Add(new SqlParameter("@LonDigOn", ""));
			    	parameters.Add(new SqlParameter("@LonDigOff", ""));
			    	parameters.Add(new SqlParameter("@LonIsDigital", "0"));
				}
				else {
			    	parameters.Add(new SqlParameter("@LonDigOn", ""));
			    	parameters.Add(new SqlParameter("@LonDigOff", ""));
			    	parameters.Add(new SqlParameter("@LonIsDigital", "0"));
				}
			}
			catch {
			    	parameters.Add(new SqlParameter("@LonDigOn", ""));
			    	parameters.Add(new SqlParameter("@LonDigOff", ""));
			    	parameters.Add(new SqlParameter("@LonIsDigital", "0"));
			}
			// Nv elements store their own index, function block program name and display name.
			// LonConfigProp is fixed to "variable".
			if (point.Name.ToString().ToLower() == "nv") {
				parameters.Add(new SqlParameter("@LonVariableIndex", point.Attribute("LonVariableIndex").Value));
			    parameters.Add(new SqlParameter("@LonFbName", point.Attribute("LonFbProgName").Value));
			    parameters.Add(new SqlParameter("@LonPointName", point.Attribute("Name").Value));
			    parameters.Add(new SqlParameter("@LonConfigProp", "variable"));
				if (point.Attribute("UseIndex") == null) {
					// When UseIndex was set by ConvertLnsToSqlPoint, the literal "useindex" is
					// stored in place of the variable name. IsImported case "1" accepts that
					// literal together with a matching index.
					parameters.Add(new SqlParameter("@NvProgrammaticName", callAddress[2]));
				}
				else {
					parameters.Add(new SqlParameter("@NvProgrammaticName", "useindex"));
				}
			    parameters.Add(new SqlParameter("@NvType", point.Attribute("TypeName").Value));

				// For a field, LonPointName is replaced by the variable name from segment 2.
				// GatType "0:1", the field name, the delimiters and the field position are the
				// values IsImported later matches on.
				if (point.Attribute("Delimiters") != null) {
					try {
						var temp = parameters.Where(x => x.ParameterName == "@LonPointName").Single();
						temp.Value = callAddress[2];
					}
					catch {
					}

					parameters.Add(new SqlParameter("@GatType", "0:1"));
					parameters.Add(new SqlParameter("@GatStr6", point.Attribute("Name").Value));
					parameters.Add(new SqlParameter("@GatStr7", point.Attribute("Delimiters").Value));
					parameters.Add(new SqlParameter("@GatInt1", point.Attribute("DelimeterIndex").Value));
					// LogicName is passed through TruncateString with a limit of 150, and the
					// alarm description with a limit of 50. Fields also include the field name, so
					// each field of one variable gets a distinct LogicName.
					parameters.Add(new SqlParameter("@LogicName", clsGeneric.TruncateString(callAddress[1] + " " + callAddress[2] + " " + point.Attribute("Name").Value, 150)));
					parameters.Add(new SqlParameter("@PointAlarmDescription", clsGeneric.TruncateString("Alarm:" + callAddress[1] + " " + callAddress[2] + " " + point.Attribute("Name").Value, 50)));
				}
				else {
					parameters.Add(new SqlParameter("@GatType", "0"));
					parameters.Add(new SqlParameter("@GatStr6", ""));
					parameters.Add(new SqlParameter("@GatStr7", ""));
					parameters.Add(new SqlParameter("@GatInt1", "0"));
					parameters.Add(new SqlParameter("@LogicName", clsGeneric.TruncateString(callAddress[1] + " " + point.Attribute("Name").Value, 150)));
					parameters.Add(new SqlParameter("@PointAlarmDescription", clsGeneric.TruncateString("Alarm:" + callAddress[1] + " " + point.Attribute("Name").Value, 50)));
				}
			}
			else if (point.Name.ToString().ToLower() == "cp") {
			    parameters.Add(new SqlParameter("@NvType", ""));

				// The three CallType cases store exactly the columns that IsImported cases "2",
				// "3" and "4" test: variable plus property, function block plus property, or the
				// property alone.
				if (point.Attribute("CallType").Value == "2") {
					parameters.Add(new SqlParameter("@LonVariableIndex", point.Attribute("LonVariableIndex").Value));
				    parameters.Add(new SqlParameter("@LonFbName", point.Attribute("LonFbProgName").Value));
				    parameters.Add(new SqlParameter("@LonPointName", callAddress[2]));
				    parameters.Add(new SqlParameter("@LonConfigProp", callAddress[3]));
				    parameters.Add(new SqlParameter("@NvProgrammaticName", callAddress[2]));
					parameters.Add(new SqlParameter("@LogicName", clsGeneric.TruncateString(callAddress[1] + " " + callAddress[2] + " " + callAddress[3], 150)));
					parameters.Add(new SqlParameter("@PointAlarmDescription", clsGeneric.TruncateString("Alarm:" + callAddress[1] + " " + callAddress[2] + " " + callAddress[3], 50)));
				}
				else if (point.Attribute("CallType").Value == "3") {
					parameters.Add(new SqlParameter("@LonVariableIndex", "-1"));
				    parameters.Add(new SqlParameter("@LonFbName", callAddress[2]));
				    parameters.Add(new SqlParameter("@LonPointName", "Fb ConfigProp"));
				    parameters.Add(new SqlParameter("@LonConfigProp", callAddress[3]));
				    parameters.Add(new SqlParameter("@NvProgrammaticName", "Fb ConfigProp"));
					parameters.Add(new SqlParameter("@LogicName", clsGeneric.TruncateString(callAddress[1] + " " + callAddress[2] + " " + callAddress[3], 150)));
					parameters.Add(new SqlParameter("@PointAlarmDescription", clsGeneric.TruncateString("Alarm:" + callAddress[1] + " " + callAddress[2] + " " + callAddress[3], 50)));
				}
				else {
					parameters.Add(new SqlParameter("@LonVariableIndex", "-1"));
				    parameters.Add(new SqlParameter("@LonFbName", ""));
				    parameters.Add(new SqlParameter("@LonPointName", "Device ConfigProp"));
				    parameters.Add(new SqlParameter("@LonConfigProp", callAddress[2]));
				    parameters.Add(new SqlParameter("@NvProgrammaticName", "Device ConfigProp"));
					parameters.Add(new SqlParameter("@LogicName", clsGeneric.TruncateString(callAddress[1] + " " + callAddress[2], 150)));
					parameters.Add(new SqlParameter("@PointAlarmDescription", clsGeneric.TruncateString("Alarm:" + callAddress[1] + " " + callAddress[2], 50)));
				}

				if (point.Attribute("Delimiters") != null) {
					parameters.Add(new SqlParameter("@GatType", "0:1"));
					parameters.Add(new SqlParameter("@GatStr6", point.Attribute("Name").Value));
					parameters.Add(new SqlParameter("@GatStr7", point.Attribute("Delimiters").Value));
					parameters.Add(new SqlParameter("@GatInt1", point.Attribute("DelimeterIndex").Value));
				}
				else {
					parameters.Add(new SqlParameter("@GatType", "0"));
					parameters.Add(new SqlParameter("@GatStr6", ""));
					parameters.Add(new SqlParameter("@GatStr7", ""));
					parameters.Add(new SqlParameter("@GatInt1", "0"));
				}
			}
			
			// An element that is neither Nv nor Cp still returns the common parameters, with no
			// LonVariableIndex, NvType or Gat* columns added.
			return parameters;
		}
		catch {
			return null;
		}
	}
	
	/// <summary>
	/// Imports one LNS variable or property picked in the variable browser and returns its new ID,
	/// an "Error…" string, or "0". It resolves the point's address, loads the device definition,
	/// finds the matching Nv or Cp and imports it through ImportPoints. With doAll, it repeats the
	/// import for every other LNS device that has the same ProgramId. It then applies the
	/// attributes document as column updates to all new rows and finally sends a message to the
	/// BACnet driver.
	/// </summary>
	[WebMethod(EnableSession = true)]
	public string ConvertLnsToSqlPoint(XmlDocument pointToImport, XmlDocument attributes, bool doAll) {
        DevicesUserInfo webUser = new DevicesUserInfo();
        System.Xml.Linq.XDocument inputPoint = new System.Xml.Linq.XDocument();
        string retStat = "0";
    
		try {
			inputPoint = XDocument.Parse(pointToImport.OuterXml);
		}
		catch {
			return "Error1 the xml was not formatted corectly";
		}
		
		try {
			inputPoint.Descendants().Attributes().Where(x => x.IsNamespaceDeclaration).Remove();
			foreach (var el in inputPoint.Descendants()) {
				el.Name = el.Name.LocalName;
			}
		} catch {
		}
		
		try {
			if (webUser.allowedAccess == false) {
				return "Error1 User is not logged in";
			}
		}
		catch {
			return "Error1 User is not logged in";
		}
		
		try {
			using (SqlConnection textCon = new SqlConnection()) {
				// Only the first Point element is used. Its PointUrl is parsed into the channel,
				// device, call address and call type used below.
				var point = inputPoint.Root.Descendants("Point").ToArray()[0];
				textCon.ConnectionString = connectionString;
				LNS.clsLnsGenerics.LnsUrlAddress address = new LNS.clsLnsGenerics.LnsUrlAddress(point.Attribute("PointUrl").Value);
				string cmdText = string.Empty;
				SqlCommand textCmd = new SqlCommand(cmdText, textCon);
				SqlDataReader myRdr = null;
				// A single connection and command are reused for every query that follows, so each
				// reader is closed before the command text changes.
				textCon.Open();
				var list = Enumerable.Empty<XElement>();
				var nvToSubmit = new XElement("Nv");
				var listOfNewPoints = new List<string>();
				string prgName = "";

				if (address.IsSql) {
					// For an address that refers to SQL, the text after the first '=' is taken as
					// a Points ID. For example, "…=42" sets retStat to "42". That value is what
					// gets returned if no later import replaces it.
					retStat = point.Attribute("PointUrl").Value.Split('=')[1];
					textCmd.CommandText = "Select LonChannelName,LonDeviceName from Points where ID = @pointId";
					textCmd.Parameters.Clear();
					textCmd.Parameters.AddWithValue("@pointId", retStat);
					myRdr = textCmd.ExecuteReader();
					if (myRdr.HasRows) {
						while (myRdr.Read()) {
							//this kind of circular operation will give us the key that is looked for in variable browser,
							//we need to make sure that managing scrubs dont edit the sql source address value to something nonsensical
							address = new LNS.clsLnsGenerics.LnsUrlAddress(new wsGui().GetLnsUrlFromSql(retStat, myRdr.GetValue(0).ToString(), myRdr.GetValue(1).ToString()));
						}
					}
					
					myRdr.Close();
				}
				// Looks up the LNS definition for the resolved channel and device. Null parts are
				// bound as empty strings.
				textCmd.CommandText = "Select DeviceXmlDefinition from Devices where AddressChannelName = @channel AND AddressDeviceName = @device AND DeviceType = 'LNS'";
				textCmd.Parameters.Clear();
				textCmd.Parameters.AddWithValue("@channel", address.Channel ?? string.Empty);
				textCmd.Parameters.AddWithValue("@device", address.Device ?? string.Empty);
				try {
					myRdr = textCmd.ExecuteReader();
				}
				catch {
					
				}
				
				if (myRdr.HasRows) {
					while (myRdr.Read()) {
						using (System.Xml.XmlReader xmlFile = myRdr.GetSqlXml(0).CreateReader()) {
							inputPoint = XDocument.Load(xmlFile);
							// ProgramId is remembered for the doAll pass, which finds sibling
							// devices built from the same program.
							prgName = inputPoint.Root.Attribute("ProgramId").Value;
						}
						
						// The query is lazy, so Count() below evaluates it again on every
						// iteration. Every Nv and Cp in the definition must carry CallAddress and
						// CallType, otherwise the comparison throws.
						list = inputPoint.Root.Descendants().Where(el => 
							(el.Name.ToString() == "Nv" || el.Name.ToString() == "Cp") && 
							(
							el.Attribute("CallAddress").Value == address.CallAddress && 
							el.Attribute("CallType").Value == address.CallType.ToString()
							)
						);
						
						foreach (var nv in list) {
							// The selection is reset for each candidate, so a candidate that does
							// not match never carries over a choice from an earlier one.
							nvToSubmit = null;
							// When several elements share the same call address and type, the one
							// whose Index (or, failing that, LonVariableIndex) equals the point's
							// own index is chosen. "-1" means the index is unknown, and such a
							// candidate is never chosen.
							if (list.Count() > 1) {
								var nvIndex = "-1";
								var oldIndex = "-1";
								try {
									nvIndex = nv.Attribute("Index").Value;
								}
								catch {
									try {
										nvIndex = nv.Attribute("LonVariableIndex").Value;
									}
									catch {
									}
								}
								try {
									oldIndex = point.Attribute("Index").Value;
								}
								catch {
									try {
										oldIndex = point.Attribute("LonVariableIndex").Value;
									}
									catch {
									}
								}
								if (nvIndex != "-1" && oldIndex != "-1" && nvIndex == oldIndex) {
									nvToSubmit = nv;
									// UseIndex makes ImportPointParameters store "useindex" as the
									// programmatic name, so later lookups tell these duplicates
									// apart by index.
									nvToSubmit.Add(new XAttribute("UseIndex", "true"));
								}
							}
							else {
								nvToSubmit = nv;
							}
							
							if (nvToSubmit != null) {
								//this new nvToSubmit needs to have all of the already existing value proerties 
								//removed and then replaced with the new ones
								nvToSubmit.Elements().ToList().Remove();
								// For a structure field, the Delimiters, the field position and
								// the field name from the Struct child turn the element into the
								// same shape that FormatStructuredNetVar produces. A missing
								// IsStruct attribute throws into the outer catch.
								if (point.Attribute("IsStruct").Value == "1") {
									nvToSubmit.Add(new XAttribute("Delimiters", point.Element("Struct").Attribute("Delimiters").Value), new XAttribute("DelimeterIndex", point.Element("Struct").Attribute("DelimeterIndex").Value));
									nvToSubmit.Attribute("Name").Value = point.Element("Struct").Attribute("ProgName").Value;
								}

								nvToSubmit.Add(new XAttribute("ImportStatus", "pending"));

								// The element is wrapped in a Points root and passed to the
								// ImportPoints web method on this same instance, which repeats the
								// access check.
								inputPoint = clsGeneric.ToXDocument(ImportPoints(clsGeneric.ToXmlDocument(XDocument.Parse("<Points>" + nvToSubmit.ToString() + "</Points>"))));
								try {
									// The first descendant of the returned document is the
									// submitted element. Its ID is either a real ID or "Unable to
									// import", and a missing ID is treated as a failure too.
									retStat = inputPoint.Root.Descendants().ToList()[0].Attribute("ID").Value;
									if (retStat == "Unable to import") {
										return "Error: Failed on import";
									}
									listOfNewPoints.Add(retStat);
									// The loop stops after the first successful import, so at most
									// one element per device is imported.
									break;
								}
								catch {
									return "Error: Failed on import";
								}
							}
						}
					}
					
					myRdr.Close();
				}
				
				if (doAll) {
					//using the program id get all other channel.device combos to import the same exact points
					if (listOfNewPoints.Count > 0) {
						textCmd.CommandText = "Select AddressChannelName,AddressDeviceName from Devices where ProgramId = @programId AND DeviceType = 'LNS'";
						textCmd.Parameters.Clear();
						textCmd.Parameters.AddWithValue("@programId", prgName);
						try {
							myRdr = textCmd.ExecuteReader();
						}
						catch {
							
						}
						
						if (myRdr.HasRows) {
							while (myRdr.Read()) {
								// The original channel and device are skipped because they were
								// imported above.
								if (myRdr.GetValue(0).ToString() == address.Channel && myRdr.GetValue(1).ToString() == address.Device) {
								}
								else {
									// The address is rebuilt from the element's CallType and
									// CallAddress, and then the channel and device are swapped in.
									// Reading CallAddress back gives the same address on the
									// sibling device.
									var newAddress = new LNS.clsLnsGenerics.LnsUrlAddress(nvToSubmit.Attribute("CallType").Value + "~" + nvToSubmit.Attribute("CallAddress").Value);
									newAddress.Channel = myRdr.GetValue(0).ToString();
									newAddress.Device = myRdr.GetValue(1).ToString();

									// The element is reset to "pending" so that the copy sent to
									// ImportPoints is processed as a new import.
									nvToSubmit.Attribute("ImportStatus").Value = "pending";
									nvToSubmit.Attribute("CallAddress").Value = newAddress.CallAddress;
									try {
										inputPoint = clsGeneric.ToXDocument(ImportPoints(clsGeneric.ToXmlDocument(XDocument.Parse("<Points>" + nvToSubmit.ToString() + "</Points>"))));
										string newId = inputPoint.Root.Descendants().ToList()[0].Attribute("ID").Value;
										if (newId == "Unable to import") {
											return "Error: Failed on import";
										}
										listOfNewPoints.Add(newId);
									}
									catch {
										return "Error: Failed on import";
									}
								}
							}
						}
						
						myRdr.Close();
					}
					else {
						// doAll with nothing imported replaces the return value with an
						// explanatory error. Without doAll, retStat keeps its last value.
						retStat = "Error: The first point did not import. Please check the address structure and try again.";
					}
				}
				
				
				
				//Now that both new variables have been created go through all the uneditable 
				//attributes and apply them sql
				try {
					if (listOfNewPoints.Count > 0) {
						// Each child element of the first Attributes element names a column, and
						// its text becomes the new value. For example, <LogicName
						// prepend="true">Temp</LogicName> becomes LogicName=(LonDeviceName + ' ' +
						// @a0), so each imported row gets its own device name as a prefix.
						inputPoint = XDocument.Parse(attributes.OuterXml);
						inputPoint.Descendants().Attributes().Where(x => x.IsNamespaceDeclaration).Remove();
						foreach (var el in inputPoint.Descendants()) {
							el.Name = el.Name.LocalName;
						}
						
						textCmd.CommandText = "Update Points set ";
						textCmd.Parameters.Clear();
						var root = inputPoint.Root.Descendants("Attributes").ToList()[0];
						foreach (var el in root.Descendants()) {
							// Column names are wrapped in brackets, with any ']' doubled, so a
							// name with unusual characters is still read as a single identifier.
							string column = "[" + el.Name.ToString().Replace("]", "]]") + "]";
							// Parameter names are numbered from the current count, giving @a0, @a1
							// and so on, which keeps them unique.
							string prm = "@a" + textCmd.Parameters.Count.ToString();
							if (el.Attribute("prepend") != null && el.Attribute("prepend").Value == "true") {
								textCmd.CommandText += column + "=(LonDeviceName + ' ' + " + prm + "),";
								textCmd.Parameters.Add(new SqlParameter(prm, el.Value));
							}
							else {
								textCmd.CommandText += column + "=" + prm + ",";
								textCmd.Parameters.Add(new SqlParameter(prm, el.Value));
							}
						}
						textCmd.CommandText = textCmd.CommandText.TrimEnd(',');
						textCmd.CommandText += " where ID IN (";
						foreach (var newPointId in listOfNewPoints) {
							// The collected IDs are joined into the IN list. For example, IDs 101
							// and 102 give "where ID IN (101,102)", so one UPDATE covers every row
							// imported by this call.
							textCmd.CommandText += newPointId + ",";
						}
						textCmd.CommandText = textCmd.CommandText.TrimEnd(',');
						textCmd.CommandText += ")";
						textCmd.ExecuteNonQuery();
						myRdr.Close();
					}
				} catch {
				}
				//sql part
				
				
				try {
					myRdr.Dispose();
					textCmd.Dispose();
					textCon.Dispose();
	                // body is passed by ref, so EncryptPacket can replace the empty array with the
	                // packet built from the one-byte blob and clsDriverComm.KeyId. The packet is
	                // then sent to the BACnet driver. Any failure is ignored and leaves retStat
	                // unchanged.
	                byte[] body = new byte[0];
	                byte[] blob = { 0x01 };
	                System.IO.BACnet.BACnetEncryption.EncryptPacket(ref body, blob, 0, blob.Length, clsDriverComm.KeyId, 0);
	                DriverComm.AsynchronousDriverClient.CallDriver(clsDriverComm.DriverAddress, DriverComm.DriverTypes.DRIVER_BACNET, body, 1, 100);
				} catch {
				}
			}
		}
		catch {
		}

		return retStat;
	}


	/// <summary>
	/// Returns the engineering unit symbol for a type name, or an empty string when the name is not
	/// in SNVT_list or the conversion fails. For example, "SNVT_temp" has eng "1", so the result is
	/// IntToSymbol(1).ToString(). Only the first exact-name match is used.
	/// </summary>
	public string GetEngUnitsFromSnvtName(string snvt_name) {
		try {
			var list = SNVT_list.Elements().Where(el => (string)el.Attribute("name") == snvt_name).OrderBy(el => (string)el.Attribute("name"));
			foreach (var snvt in list) {
				return new UNIT_SYMBOL(0, "", "").IntToSymbol(Convert.ToInt32(snvt.Attribute("eng").Value)).ToString();
			}
			return string.Empty;
		}
		catch {
			return string.Empty;
		}
	}
	
	/// <summary>
	/// Returns the ID of a Points row that already holds this element, or -1. The WHERE clause
	/// lists the identifying columns for the element's kind, which mirror the branches of
	/// ImportPointParameters. Any exception also gives -1.
	/// </summary>
	private int ImportPointAlreadyExist(XElement point) {
		int id = -1;
		try {
			using (SqlConnection textCon = new SqlConnection()) {
				// Only the names in prms reach the SQL text. The values actually bound come from
				// ImportPointParameters, so the lookup compares against the exact values an insert
				// would store.
				string sql = "select ID from points where ";
				List<SqlParameter> prms = new List<SqlParameter>();

				var callAddress = point.Attribute("CallAddress").Value.Split('.');
			    prms.Add(new SqlParameter("@LonChannelName", callAddress[0]));
			    prms.Add(new SqlParameter("@LonDeviceName", callAddress[1]));
			    prms.Add(new SqlParameter("@GatDirection", "0"));
				if (point.Name.ToString().ToLower() == "nv") {
					prms.Add(new SqlParameter("@LonVariableIndex", point.Attribute("LonVariableIndex").Value));
				    prms.Add(new SqlParameter("@LonFbName", point.Attribute("LonFbProgName").Value));
				    prms.Add(new SqlParameter("@LonPointName", point.Attribute("Name").Value));
				    prms.Add(new SqlParameter("@LonConfigProp", "variable"));
				    prms.Add(new SqlParameter("@NvProgrammaticName", callAddress[2]));
				    prms.Add(new SqlParameter("@NvType", point.Attribute("TypeName").Value));
	
					if (point.Attribute("Delimiters") != null) {
						try {
							var temp = prms.Where(x => x.ParameterName == "@LonPointName").Single();
							temp.Value = callAddress[2];
						}
						catch {
						}

						prms.Add(new SqlParameter("@GatType", "0:1"));
						prms.Add(new SqlParameter("@GatStr6", point.Attribute("Name").Value));
						prms.Add(new SqlParameter("@GatStr7", point.Attribute("Delimiters").Value));
						prms.Add(new SqlParameter("@GatInt1", point.Attribute("DelimeterIndex").Value));
					}
					else {
						prms.Add(new SqlParameter("@GatType", "0"));
						prms.Add(new SqlParameter("@GatStr6", ""));
						prms.Add(new SqlParameter("@GatStr7", ""));
						prms.Add(new SqlParameter("@GatInt1", "0"));
					}
				}
				else if (point.Name.ToString().ToLower() == "cp") {
				    prms.Add(new SqlParameter("@NvType", ""));

					if (point.Attribute("CallType").Value == "2") {
						prms.Add(new SqlParameter("@LonVariableIndex", point.Attribute("LonVariableIndex").Value));
					    prms.Add(new SqlParameter("@LonFbName", point.Attribute("LonFbProgName").Value));
					    prms.Add(new SqlParameter("@LonPointName", callAddress[2]));
					    prms.Add(new SqlParameter("@LonConfigProp", callAddress[3]));
					    prms.Add(new SqlParameter("@NvProgrammaticName", callAddress[2]));
					}
					else if (point.Attribute("CallType").Value == "3") {
						prms.Add(new SqlParameter("@LonVariableIndex", "-1"));
					    prms.Add(new SqlParameter("@LonFbName", callAddress[2]));
					    prms.Add(new SqlParameter("@LonPointName", "Fb ConfigProp"));
					    prms.Add(new SqlParameter("@LonConfigProp", callAddress[3]));
					    prms.Add(new SqlParameter("@NvProgrammaticName", "Fb ConfigProp"));
					}
					else {
						prms.Add(new SqlParameter("@LonVariableIndex", "-1"));
					    prms.Add(new SqlParameter("@LonFbName", ""));
					    prms.Add(new SqlParameter("@LonPointName", "Device ConfigProp"));
					    prms.Add(new SqlParameter("@LonConfigProp", callAddress[2]));
					    prms.Add(new SqlParameter("@NvProgrammaticName", "Device ConfigProp"));
					}

					if (point.Attribute("Delimiters") != null) {
						prms.Add(new SqlParameter("@GatType", "0:1"));
						prms.Add(new SqlParameter("@GatStr6", point.Attribute("Name").Value));
						prms.Add(new SqlParameter("@GatStr7", point.Attribute("Delimiters").Value));
						prms.Add(new SqlParameter("@GatInt1", point.Attribute("DelimeterIndex").Value));
					}
					else {
						prms.Add(new SqlParameter("@GatType", "0"));
						prms.Add(new SqlParameter("@GatStr6", ""));
						prms.Add(new SqlParameter("@GatStr7", ""));
						prms.Add(new SqlParameter("@GatInt1", "0"));
					}
				}
				foreach (var prm in prms) {
					// Each parameter adds "Column = @Column AND ". For example, "@GatDirection"
					// adds "GatDirection = @GatDirection AND ".
					sql += prm.ParameterName.Substring(1) + " = " + prm.ParameterName + " AND ";
				}
				// TrimEnd strips the final " AND ". The trimming stops at the last parameter name
				// because that name does not end in one of the trimmed characters.
				sql = sql.TrimEnd(new char[]{'A','N','D',' '});
				SqlCommand textCmd = new SqlCommand(sql, textCon);
				// ImportPointParameters supplies a value for every name the WHERE clause uses,
				// plus extra columns that the query ignores. With UseIndex set, NvProgrammaticName
				// is therefore compared with "useindex".
				textCmd.Parameters.AddRange(ImportPointParameters(point).ToArray());
				
				SqlDataReader myRdr = null;
				// The connection string only has to be set before Open, so assigning it after the
				// command is built is enough.
				textCon.ConnectionString = connectionString;
				textCon.Open();
				myRdr = textCmd.ExecuteReader();

				if (myRdr.HasRows) {
					while (myRdr.Read()) {
						// If several rows match, the ID of the last row read is returned. GetInt32
						// requires the ID column to be an int.
						id = myRdr.GetInt32(0);
					}
				}
				
				try {
					textCmd.Dispose();
					myRdr.Dispose();
				} catch {
				}
			}
		}
		catch {
			return -1;
		}
		return id;
	}

    /// <summary>
    /// Deletes one Devices row by ID, whatever its type. For BACnet devices it also passes the
    /// stored channel handle and device handle to the BACnet driver so the device is removed there.
    /// </summary>
    [WebMethod(EnableSession=true)]
	public void RemoveLnsDeviceXml(int id) {
        DevicesUserInfo webUser = new DevicesUserInfo();
	    try {
		    if (webUser.allowedAccess == false) {
			    return;
		    }
	    }
		catch {
			return;
		}

		try {
			using (SqlConnection textCon = new SqlConnection()) {
				string devType = string.Empty;
				int devHandle = -1;
				uint devNumber = 0;
				textCon.ConnectionString = connectionString;
				//CommandType.Text SQL Statement
				string cmdText = "Select DeviceType, AddressChannelHandle, AddressDeviceHandle From Devices Where ID = @id; DELETE From Devices Where ID = @id";
				SqlCommand textCmd = new SqlCommand(cmdText,textCon);
				textCmd.Parameters.AddWithValue("id", id.ToString());
				SqlDataReader myRdr = null;
				textCon.Open();
				myRdr = textCmd.ExecuteReader();
				
				if (myRdr.HasRows) {
					while (myRdr.Read()) {
						try {
							devType = Convert.ToString(myRdr.GetValue(0));
							// The values are converted one by one inside one try. If a later
							// conversion fails, the earlier values are kept and the rest stay at
							// -1 and 0.
							devHandle = Convert.ToInt32(myRdr.GetValue(1));
							devNumber = Convert.ToUInt32(myRdr.GetValue(2));
					    } catch {
					    }
					}
				}
				
				try {
					textCmd.Dispose();
					textCon.Dispose();
				} catch {
				}
				
				try {
					QGenerics.qGenerics logger = new QGenerics.qGenerics();
					logger.LogThis(DateTime.UtcNow, new GuiUserInfo().userName + " deleted device " + id.ToString() + " from devices table.", "InetWeb", Convert.ToInt16(new GuiUserInfo().userId), "InetWeb", Context.Request.UserHostAddress.ToString(), ConfigurationManager.AppSettings["connInetLogs"]);
				} catch {
				}
				
				// Only a type containing "bacnet", in any letter case, triggers the driver call.
				// LNS and other types are removed from the table only.
				if (devType.ToLower().Contains("bacnet")) {
					clsBACnetDriverComm.DeleteDevice(devHandle, devNumber);
				}
			}
		}
		catch {
		}
	}
}
