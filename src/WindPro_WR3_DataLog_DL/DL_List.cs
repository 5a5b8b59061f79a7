/*
 * Plain data holders for one data-log download. DL_List pairs a DataSection header with a
 * dictionary of LogDataPacket records keyed by int. The properties are unvalidated
 * auto-properties, and LogDataPacket keeps every reading as text.
 */
using System.Collections.Generic;

namespace WindPro_WR3_DataLog_DL
{
    class DL_List
    {
        public DataSection DL_DataSection { get; set; }
        /// <summary>
        /// A Dictionary does not promise any enumeration order, so code that needs the records in
        /// key order has to sort the keys itself.
        /// </summary>
        public Dictionary<int, LogDataPacket> DataList { get; set; }
    }
    /// <summary>
    /// Until they are assigned, the int fields read 0 and the string fields read null.
    /// </summary>
    class DataSection
    {
        public string StartTime { get; set; }
        public int LogInterval { get; set; }
        public string SpeedUnit { get; set; }
        public string TemperatureUnit { get; set; }
        public string PressureUnit { get; set; }
        public int WindSpeedChangeVal { get; set; }
        public int WindPressureChangeVal { get; set; }
        public int WindTemperatureChangeVal { get; set; }
        public string EndCondition { get; set; }
        public string SensorAddress { get; set; }
        public string TXSN { get; set; }
        public string RXSN { get; set; }
        public int StartAddress { get; set; }
        public int EndAddress { get; set; }
        public int DataSize { get; set; }
        public int WindPro_Tx_Type { get; set; }
        public int VelocityOffset { get; set; }
        public string WindDirectionCalTime { get; set; }
        public int WindDirectionCalVal { get; set; }
        public string WindSpeedCalTime { get; set; }
        public int WindSpeedCalVal2 { get; set; }
        public int WindSpeedCalVal5 { get; set; }
        public int WindSpeedCalVal10 { get; set; }
        public int WindSpeedCalVal15 { get; set; }
        public int WindSpeedCalVal20 { get; set; }
    }

    class LogDataPacket
    {
        public string Year { get; set; }
        public string Month { get; set; }
        public string MeterName { get; set; }
        public string SN_Channel { get; set; }
        public string Pressure { get; set; }
        public string Humidity { get; set; }
        public string MaxWindSpeed { get; set; }
        public string Temperature { get; set; }
        public string WindSpeed { get; set; }
        public string LowBatt { get; set; }
        public string Countup { get; set; }
        public string Weathercock { get; set; }
        public string SerialNumber { get; set; }
        public string CorrectionDate { get; set; }
        public string RSSI { get; set; } 

        /// <summary>
        /// Sets all fifteen properties to an empty string rather than null, so a reused packet can
        /// be read with string methods without null checks. A packet that was never cleared or
        /// filled still holds nulls.
        /// </summary>
        public void Clear()
        {
            Year = "";
            Month = "";
            MeterName = "";
            SN_Channel = "";
            Pressure = "";
            Humidity = "";
            MaxWindSpeed = "";
            Temperature = "";
            WindSpeed = "";
            LowBatt = "";
            Countup = "";
            Weathercock = "";
            SerialNumber = "";
            CorrectionDate = "";
            RSSI = "";
        }
    }
}
