using System;
using System.Text;
using System.Runtime.InteropServices;

/// <summary>
/// Platform Invoke bindings for hcc.dll; every function returns 0 on success and a nonzero error
/// code otherwise, and file handles are plain UInt32 values.
/// </summary>
static class HCC
{
	/// Codes returned by functions are all unsigned integer values.  A code of value 0 indicates 
	/// success operation.  A non-zero code indicates that an error occurred.  These non-zero codes 
	/// should be translated into human-readable error messages by calling the HCCGetErrorMessage 
	/// function.
	public const UInt32 HCC_SUCCESS = 0;
	
	/// The HCCGetErrorMessage function formats a message string based on hcc error code and stores 
	/// the formatted message to specified buffer.  Note that if you don't specified any language 
	/// identifier then the function will use OS default language to format the error message.  If 
	/// it fails to find the error message in default language, the function uses system default and 
	/// at worst English to format the message.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCGetErrorMessage(UInt32 code, UInt16 language, [MarshalAs(UnmanagedType.LPWStr)]StringBuilder message);
	
	/// The HCCOpenFile function opens a MetaTrader's history file (HST) and stores resulting handle 
	/// to the file at the specified location.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCOpenFile([MarshalAs(UnmanagedType.LPWStr)]string path, out UInt32 file);
	
	/// The HCCCloseFile function closes an opened file through its handle.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCCloseFile(UInt32 file);
	
	/// The HCCGetSymbol function stores symbol name from currently loaded history to specified 
	/// string buffer.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCGetSymbol(UInt32 file, [MarshalAs(UnmanagedType.LPWStr)]StringBuilder symbol);
	
	/// The HCCGetPrecision function stores symbol price significant digits after a decimal point 
	/// from opened history to specified buffer.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCGetPrecision(UInt32 file, out UInt32 precision);
	
	/// The HCCSetParsingOptions function specifies options to be used while parsing incoming HST 
	/// data.  You may specify starting amount of data which will be loaded into the memory and all 
	/// subsequent calls to HCCLoadHistory() limited to first KB/MB/GB which were set by 
	/// HCCSetParsingOptions().  Note that parsing restrictions ONLY affect outputs - you still can 
	/// update or add all data to any HST file.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCSetParsingOptions(UInt32 file, HCCParsingOptions options);
	
	/// The HCCLoadHistory function loads and parses history data from associated HST file.  This 
	/// function is useful to manipulate and inspect HST files quick and easy.  If this function 
	/// returns successful error code, then you can immediately retrieve rates by calling 
	/// HCCGetRates() or export them into CSV.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCLoadHistory(UInt32 file, UInt32 period, UInt32 start, UInt32 how_many, out UInt32 load_count);
	
	/// The HCCGetHistoryLength function stores number of rates loaded from HST file by calling 
	/// HCCLoadHistory().
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCGetHistoryLength(UInt32 file, out UInt32 length);
	
	/// The HCCGetHistoryPeriod function stores rates timeframe (period) of loaded HST file by 
	/// calling HCCLoadHistory().
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCGetHistoryPeriod(UInt32 file, out UInt32 period);
	
	/// The HCCGetRates function retrieves whole rates of loaded HST file based on specified index by 
	/// calling HCCLoadHistory().
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCGetRates(UInt32 file, UInt32 index, out HCCRates rates);
	
	/// The HCCGetRatesDouble function retrieves specified rates property in double type from loaded 
	/// HST file based on specified index by calling HCCLoadHistory(). Accepted rates properties are 
	/// named as HCC_RATES_PROPERTY enumeration constants.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCGetRatesDouble(UInt32 file, UInt32 index, HCC_RATES_PROPERTY prop, out double value);
	
	/// The HCCGetRatesInteger function retrieves specified rates property in integer type from 
	/// loaded HST file based on specified index by calling HCCLoadHistory(). Accepted rates 
	/// properties are named as HCC_RATES_PROPERTY enumeration constants.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCGetRatesInteger(UInt32 file, UInt32 index, HCC_RATES_PROPERTY prop, out UInt32 value);
	
	/// The HCCBeginTransaction function aims to update and/or add rates to HST file.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCBeginTransaction(UInt32 file);
	
	/// The HCCCommitTransaction function commits all changes to loaded HST file previously 
	/// specified by HCCBeginTransaction() function call.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCCommitTransaction(UInt32 file, out UInt32 updated_count);
	
	/// The HCCUpdateRates function replaces existing rates at specified index.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCUpdateRates(UInt32 file, UInt32 index, HCCRates rates);
	
	/// The HCCExportHistoryCSV function exports history that was loaded at the moment from specified 
	/// HST file into CSV format.  This function takes some columns such as symbol, timeframe, and 
	/// precision from back-end in order to introduce consistency in CSV output.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCExportHistoryCSV(UInt32 file, [MarshalAs(UnmanagedType.LPWStr)]string csv_path, [MarshalAs(UnmanagedType.LPWStr)]string sep, [MarshalAs(UnmanagedType.LPWStr)]string decim, UInt16 language, UInt32 start, UInt32 how_many, out UInt32 export_count);
	
	/// The HCCExportCSV function exports loaded history at the moment from HST file into CSV format.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCCExportCSV(UInt32 file, [MarshalAs(UnmanagedType.LPWStr)]string csv_path, [MarshalAs(UnmanagedType.LPWStr)]string sep, [MarshalAs(UnmanagedType.LPWStr)]string decim, UInt16 language, UInt32 period, UInt32 start, UInt32 how_many, out UInt32 export_count);
	
	/// The HCC2CSV function exports whole rates from HST file into CSV format.
	[DllImport("hcc.dll")]
	public extern static UInt32 HCC2CSV([MarshalAs(UnmanagedType.LPWStr)]string hcc_path, [MarshalAs(UnmanagedType.LPWStr)]string csv_path, [MarshalAs(UnmanagedType.LPWStr)]string sep, [MarshalAs(UnmanagedType.LPWStr)]string decim, UInt16 language, UInt32 period, UInt32 start, UInt32 how_many, out UInt32 export_count);
	
	/// Options to be used while parsing rates.
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct HCCParsingOptions {
		/// <summary>
		/// Pack = 1 means fields follow each other with no padding, so their order and types must
		/// match the native layout exactly.
		/// </summary>
		public HCC_RATES_SEPARATOR separator;
		/// <summary>
		/// ByValArray carries the array's 8 bytes in place inside the struct (null or exactly 8
		/// bytes); custom_length tells how many are used.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
		public byte[] custom_separator;
		public byte custom_length;
		/// <summary>
		/// The three bool fields use default struct marshalling, which passes each bool as a 4-byte
		/// value rather than one byte.
		/// </summary>
		public bool fast_parse;
		public bool halt_corrupt;
		public bool ignore_corrupt;
	}
	
	/// HCC rates representation consisting of unsigned 32-bit ints and double precision floating points.
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct HCCRates {
		/// <summary>
		/// With Pack = 1 this struct occupies 4 + 8 * 4 + 4 + 4 = 44 bytes, and time sits right
		/// before open with no gap.
		/// </summary>
		public UInt32 time;
		public double open;
		public double high;
		public double low;
		public double close;
		/// <summary>
		/// Volume and spread are unsigned 32-bit values, so they are printed as whole numbers with
		/// no decimal formatting.
		/// </summary>
		public UInt32 volume;
		public UInt32 spread;
	}

	/// The HCC_RATES_PROPERTY enumeration type declares a set of flags that specify rates properties. 
	public enum HCC_RATES_PROPERTY {
		/// time rates property.
		Time, 
		/// open rates property.
		Open, 
		/// high rates property.
		High, 
		/// low rates property.
		Low, 
		/// close rates property.
		Close, 
		/// volume rates property.
		Volume, 
		/// spread rates property.
		Spread
	}
	
	/// The HCC_RATES_SEPARATOR enumeration type declares a set of flags that specify rates 
	/// separator.
	public enum HCC_RATES_SEPARATOR : int {
		/// No separator.
		None		= 0,
		/// Standard separator.
		Standard	= 1,
		/// Custom separator.
		Custom		= Int32.MaxValue
	}

	/// The HCC_TIMEFRAME enumeration type declares a set of flags that specify time-frames' 
	/// enumerator.
	public enum HCC_TIMEFRAME {
		/// 1 Minute
		M1	= 1,
		/// 2 Minutes
		M2	= 2,
		/// 3 Minutes
		M3	= 3,
		/// 4 Minutes
		M4	= 4,
		/// 5 Minutes
		M5	= 5,
		/// 6 Minutes
		M6	= 6,
		/// 10 Minutes
		M10	= 10,
		/// 12 Minutes
		M12	= 12,
		/// 15 Minutes
		M15	= 15,
		/// 20 Minutes
		M20	= 20,
		/// 30 Minutes
		M30	= 30,
		/// 1 Hour
		H1	= 60,
		/// 2 Hours
		H2	= 120,
		/// 3 Hours
		H3	= 180,
		/// 4 Hours
		H4	= 240,
		/// 6 Hours
		H6	= 360,
		/// 8 Hours
		H8	= 480,
		/// 12 Hours
		H12	= 720,
		/// 1 Day
		D1	= 1440,
		/// 1 Week
		W1	= 10080,
		/// 28 Days
		MN28		= 40320,
		/// 29 Days
		MN29		= 41760,
		/// 30 Days
		MN30		= 43200,
		/// 31 Days
		MN31		= 44640,
		/// Monthly
		MN			= 43200,
		/// Trimonthly (Max 3 Months)
		TM			= 129600,
		/// Semesterly	(Max 6 Months)
		SM			= 259200,
		/// Yearly - Non-Leap Year (365 Days)
		Y1			= 525600,
		/// Yearly - Leap Year (366 Days)
		LY1			= 527040
	}
}
