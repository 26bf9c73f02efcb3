/*
 * Opens the history file named by the first command-line argument through the native HCC wrapper,
 * prints its symbol, loads one-minute rates and prints each loaded bar. Every native call returns
 * a code that CheckHCCError tests. On failure the program prints the error, waits for a key and
 * exits with 1. Calls go in order: open, symbol, load, precision, rates by index, then close, with
 * the rate reads relying on the earlier load.
 */
using System;
using System.Globalization;
using System.Text;

class CSharpExample {

	static int Main( string[] args ) {
		Console.WriteLine( "MetaTrader History Toolkit - C# Example" );
		Console.WriteLine( "Copyright (C) 2013-2018 Jordan Blake" );

		UInt32 file, count;
		
		if( args.Length > 0 ) {
			UInt32 rc = HCC.HCCOpenFile( args[0], out file );
			if( !CheckHCCError( rc ) )
				return 1;
			
			Console.WriteLine( "\nFile: {0}", args[0] );
			
			// The symbol buffer holds the 12 characters an HST symbol may have; the native call writes
			// the name into this StringBuilder.
			StringBuilder symbol = new StringBuilder( 12 );
			rc = HCC.HCCGetSymbol( file, symbol );
			if( !CheckHCCError( rc ) )
				return 1;
			
			Console.WriteLine( "Symbol: {0}", symbol );
			Console.WriteLine( "Timeframe: 1 Minute" );
			
			Console.Write( "Loading history..." );

			// Requests 3 bars of period 1 (M1) starting at index 0; count receives how many the
			// library actually loaded.
			rc = HCC.HCCLoadHistory( file, Convert.ToUInt32( HCC.HCC_TIMEFRAME.M1 ), 0, 3, out count );
			if( !CheckHCCError( rc ) )
				return 1;
			
			Console.WriteLine( "\nRates Loaded: {0}", count );
			
			if( count != 0 ) {
				Console.WriteLine( "This program will display the first 3 rates (if available):" );
				pause();

				UInt32 precision;
				rc = HCC.HCCGetPrecision( file, out precision );
				if( !CheckHCCError( rc ) )
					return 1;
				
				// A fresh NumberFormatInfo with "." as separator keeps the output independent of
				// the machine's culture, and its digit count drives the "F" format below:
				// precision 5 prints 1.23456.
				NumberFormatInfo inv = new NumberFormatInfo();
				inv.NumberDecimalSeparator = ".";
				inv.NumberDecimalDigits = Convert.ToInt32( precision );
			
				for( UInt32 index = 0; index < count; index++ ) {
					HCC.HCCRates rates;
					
					rc = HCC.HCCGetRates( file, index, out rates );
					if( !CheckHCCError( rc ) )
						return 1;

					Console.WriteLine( "\n[RATES #{0}]", index + 1 );
						
					// The bar time counts seconds from 1970-01-01, so a value of 86400 prints
					// 1970.01.02 00:00; no time-zone conversion is applied.
					DateTime dt_time = new DateTime( 1970, 1, 1 ).AddSeconds( rates.time );
					Console.WriteLine( "Time: {0:yyyy.MM.dd HH:mm}", dt_time );
					Console.WriteLine( "Open: " + rates.open.ToString("F", inv) );
					Console.WriteLine( "High: " + rates.high.ToString("F", inv) );
					Console.WriteLine( "Low: " + rates.low.ToString("F", inv) );
					Console.WriteLine( "Close: " + rates.close.ToString("F", inv) );
					Console.WriteLine( "Volume: {0}", rates.volume );
					Console.WriteLine( "Spread: {0}", rates.spread );
				}
				
				rc = HCC.HCCCloseFile( file );
				if( !CheckHCCError( rc ) )
					return 1;
					
				Console.WriteLine( "\nDone!\n" );
			} else {
				Console.WriteLine( "No rates found, halting." );
			}
		} else {
			Console.WriteLine( "\nUsage: Drag and drop a valid HCC file to example.exe in Windows shell.\n" );
		}

		// Both the success path and the usage path end here, so the console waits for a key before
		// exiting.
		pause();
		return 0;
	}
	
	private static void pause() {
		Console.Write( "Press any key to continue..." );
		Console.ReadKey( true );
	}
	
	/// <summary>
	/// Returns true for success; otherwise it prints the code, pauses and returns false so the
	/// caller can exit with 1.
	/// </summary>
	private static bool CheckHCCError( UInt32 rc ) {
		if( rc != HCC.HCC_SUCCESS ) {
			StringBuilder buf = new StringBuilder( 128 );
			string text = "HCC Error ({0})";
			
			// The library text is appended only when the lookup itself returns HCC_SUCCESS; otherwise
			// just the numeric code is shown.
			if( HCC.HCC_SUCCESS == HCC.HCCGetErrorMessage( rc, 0, buf ) )
				text += ": " + buf;
				
			Console.WriteLine( text, rc );
			pause();
			return false;
		} else {
			return true;
		}
	}
}
