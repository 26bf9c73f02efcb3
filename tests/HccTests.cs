/*
 * Exercises the HCC wrapper for history files from end to end. Hst writes a small file in either
 * record layout to a temp folder, Open gets a handle, and the tests drive handles through loading,
 * reading, parsing options, transactions, CSV export and error codes. Each call's status is
 * asserted, with 0 meaning success. The seven Minutes bars are the shared fixture, and every
 * expected value is picked out of them, so changing their formula changes the expected bars.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class HccTests
{
	const uint Jan2 = 1514851200; // 2018.01.02 00:00

	/// Seven one-minute bars from Jan2: time, open, high, low, close, volume, spread.
	static readonly double[][] Minutes = Enumerable.Range(0, 7).Select(i => {
		// i % 3 / 1000.0 makes the opens cycle through 1.200, 1.201 and 1.202, so minutes 0, 3 and
		// 6 share an open and minute 2 has the top high of 1.204.
		double open = 1.2 + i % 3 / 1000.0;
		return new[] { Jan2 + 60 * i, open, open + 0.002, open - 0.001, open + 0.0005, 10 + i, i };
	}).ToArray();

	/// Writes an HST file (symbol EURUSD, 5 digits) of the given version into a new temp folder.
	static string Hst(int version, int period, params double[][] bars)
	{
		// Each call gets its own folder, so files never collide and a derived .csv sits beside its
		// source.
		string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "EURUSD.hst");
		using var w = new BinaryWriter(File.Create(path));
		// The header is a 4-byte version, 64 zero bytes, a 12-byte symbol, the period, 5 digits
		// and 60 zero bytes, which makes 148 bytes.
		w.Write(version);
		w.Write(new byte[64]);
		w.Write(Encoding.ASCII.GetBytes("EURUSD".PadRight(12, '\0')));
		w.Write(period);
		w.Write(5);
		w.Write(new byte[60]);
		foreach (var b in bars)
			if (version == 401) {
				// A 401 record is 60 bytes: a long time, four price doubles, a long tick volume,
				// an int spread and a real volume fixed at 7.
				w.Write((long)b[0]);
				foreach (double price in b[1..5]) w.Write(price);
				w.Write((long)b[5]);
				w.Write((int)b[6]);
				w.Write(7L);
			} else {
				// A 400 record is 44 bytes: an int time, then doubles in open, low, high, close,
				// volume order, with no spread field.
				w.Write((int)b[0]);
				foreach (int k in new[] { 1, 3, 2, 4, 5 }) w.Write(b[k]);
			}
		return path;
	}

	/// Compared field by field: equality of the packed struct itself faults on arm64.
	static object Fields(HCC.HCCRates r) => (r.time, r.open, r.high, r.low, r.close, r.volume, r.spread);

	static uint Open(string path)
	{
		Assert.Equal(0u, HCC.HCCOpenFile(path, out uint file));
		return file;
	}

	[Fact]
	public void ExampleShowsTheFirstThreeBarsOrTheError()
	{
		(string output, int code) Run(string file)
		{
			string example = Path.Combine(AppContext.BaseDirectory, "example.dll");
			// script -qec runs the example under a pseudo-terminal, sends the transcript to
			// /dev/null and returns the child's exit code.
			var start = new ProcessStartInfo("script", new[] { "-qec", $"dotnet '{example}' '{file}'", "/dev/null" }) {
				RedirectStandardInput = true, RedirectStandardOutput = true };
			using var p = Process.Start(start)!;
			// Input is fixed to two characters followed by end of input, so the child never waits
			// on the test's stdin.
			p.StandardInput.Write("xy");
			p.StandardInput.Close();
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return (output, p.ExitCode);
		}

		var (output, code) = Run(Hst(401, 1, Minutes));
		Assert.Equal(0, code);
		Assert.Contains("Symbol: EURUSD", output);
		Assert.Contains("Rates Loaded: 3", output);
		// Bar #3 is Minutes[2], with open 1.202 and high 1.204 at 00:02, and its lines end in
		// CRLF.
		Assert.Contains("[RATES #3]\r\nTime: 2018.01.02 00:02\r\nOpen: 1.20200\r\nHigh: 1.20400", output);
		Assert.Contains("Done!", output);

		(output, code) = Run("/no/such/file.hst");
		Assert.Equal(1, code);
		Assert.Contains("HCC Error (2): Cannot open the file", output);
	}

	[Theory]
	[InlineData(400)]
	[InlineData(401)]
	public void ReadsHeaderAndGroupsMinutesIntoLongerBars(int version)
	{
		uint file = Open(Hst(version, 1, Minutes));
		var symbol = new StringBuilder(12);
		Assert.Equal(0u, HCC.HCCGetSymbol(file, symbol));
		Assert.Equal("EURUSD", symbol.ToString());
		Assert.Equal(0u, HCC.HCCGetPrecision(file, out uint digits));
		Assert.Equal(5u, digits);

		// Minutes 0–4 fold into one M5 bar: open 1.200, high 1.204 from minute 2, low 1.199, close
		// 1.2015 from minute 4 and volume 10+11+12+13+14 = 60. The spread is 4 for 401 and 0 for
		// 400.
		Assert.Equal(0u, HCC.HCCLoadHistory(file, (uint)HCC.HCC_TIMEFRAME.M5, 0, 1, out uint count));
		Assert.Equal(1u, count);
		Assert.Equal(0u, HCC.HCCGetRates(file, 0, out HCC.HCCRates bar));
		Assert.Equal((Jan2, Minutes[0][1], Minutes[2][2], Minutes[0][3], Minutes[4][4], 60u, version == 401 ? 4u : 0u), Fields(bar));

		// Nine bars from index 1 yield one, since the second M5 bar holds only minutes 5 and 6:
		// its low is 1.199 and its volume 15+16 = 31.
		Assert.Equal(0u, HCC.HCCLoadHistory(file, 5, 1, 9, out count));
		Assert.Equal(0u, HCC.HCCGetHistoryLength(file, out uint length));
		Assert.Equal(0u, HCC.HCCGetHistoryPeriod(file, out uint period));
		Assert.Equal((1u, 1u, 5u), (count, length, period));
		Assert.Equal(0u, HCC.HCCGetRatesDouble(file, 0, HCC.HCC_RATES_PROPERTY.Low, out double low));
		Assert.Equal(Minutes[6][3], low);
		Assert.Equal(0u, HCC.HCCGetRatesInteger(file, 0, HCC.HCC_RATES_PROPERTY.Time, out uint time));
		Assert.Equal(0u, HCC.HCCGetRatesInteger(file, 0, HCC.HCC_RATES_PROPERTY.Volume, out uint volume));
		Assert.Equal((Jan2 + 300, 31u), (time, volume));
		Assert.Equal(0u, HCC.HCCCloseFile(file));
	}

	[Fact]
	public void ParsingOptionsKeepLeaveOutOrHaltOnACorruptRecord()
	{
		// The rows are cloned so the shared fixture stays intact.
		var bars = Minutes.Select(b => (double[])b.Clone()).ToArray();
		(bars[3][2], bars[3][3]) = (bars[3][3], bars[3][2]); // low above high
		bars[5][0] = bars[3][0]; // earlier than the record before it
		uint file = Open(Hst(401, 1, bars));
		(uint, uint) Load() => (HCC.HCCLoadHistory(file, 1, 0, 10, out uint count), count);
		void Set(bool fast, bool halt, bool ignore) => Assert.Equal(0u, HCC.HCCSetParsingOptions(file,
			new HCC.HCCParsingOptions { fast_parse = fast, halt_corrupt = halt, ignore_corrupt = ignore }));

		// The defaults keep both corrupt records and load all seven.
		Assert.Equal((0u, 7u), Load());
		Set(false, false, true);
		// ignore_corrupt leaves the two bad records out.
		Assert.Equal((0u, 5u), Load());
		Set(false, true, true);
		// With halt_corrupt, the load fails with 8.
		Assert.Equal(8u, Load().Item1);
		Set(true, true, false);
		// With fast_parse on, all seven load even though halt_corrupt is set.
		Assert.Equal((0u, 7u), Load());
	}

	[Theory]
	[InlineData(400)]
	[InlineData(401)]
	public void TransactionReplacesBarsInTheFile(int version)
	{
		string path = Hst(version, 1, Minutes);
		long size = new FileInfo(path).Length;
		uint file = Open(path);
		// The 400 layout stores no spread, so 0 lets the read-back bar compare equal.
		var bar = new HCC.HCCRates { time = Jan2 + 60, open = 1.3, high = 1.4, low = 1.25, close = 1.35, volume = 99,
			spread = version == 401 ? 3u : 0u };
		// An update before any load fails with 9, as a commit does with no open transaction.
		Assert.Equal(9u, HCC.HCCUpdateRates(file, 1, bar));
		Assert.Equal(0u, HCC.HCCLoadHistory(file, 1, 0, 10, out _));
		Assert.Equal(0u, HCC.HCCBeginTransaction(file));
		// Index 1 is written twice, yet the commit counts one updated bar and the file ends up
		// holding the second.
		Assert.Equal(0u, HCC.HCCUpdateRates(file, 1, new HCC.HCCRates()));
		Assert.Equal(0u, HCC.HCCUpdateRates(file, 1, bar));
		// Index 7 is past the last of seven bars.
		Assert.Equal(5u, HCC.HCCUpdateRates(file, 7, bar));
		Assert.Equal(0u, HCC.HCCCommitTransaction(file, out uint updated));
		Assert.Equal(1u, updated);
		Assert.Equal(9u, HCC.HCCCommitTransaction(file, out _));
		Assert.Equal(0u, HCC.HCCGetRates(file, 1, out HCC.HCCRates read));
		Assert.Equal(Minutes[1][1], read.open); // loaded before the commit
		Assert.Equal(0u, HCC.HCCCloseFile(file));

		file = Open(path);
		Assert.Equal(0u, HCC.HCCLoadHistory(file, 1, 0, 10, out _));
		Assert.Equal(0u, HCC.HCCGetRates(file, 1, out read));
		Assert.Equal(Fields(bar), Fields(read));
		Assert.Equal(0u, HCC.HCCGetRates(file, 2, out read));
		Assert.Equal(Minutes[2][4], read.close);
		// The size is unchanged, so the record is overwritten in place.
		Assert.Equal(size, new FileInfo(path).Length);
		// 148 + 60 + 52 is the header, record 0, then the real_volume offset inside record 1.
		if (version == 401)
			Assert.Equal(7L, BitConverter.ToInt64(File.ReadAllBytes(path), 148 + 60 + 52)); // real_volume
	}

	[Fact]
	public void ExportsBarsToCsv()
	{
		string path = Hst(401, 1, Minutes), csv = Path.ChangeExtension(path, "csv");
		const string bar5 = "EURUSD;5;2018.01.02;00:05;1,20200;1,20400;1,19900;1,20050;31;6\n";
		uint file = Open(path);
		// Loading from index 5 puts minutes 5 and 6 at indexes 0 and 1.
		Assert.Equal(0u, HCC.HCCLoadHistory(file, 1, 5, 10, out _));

		// Start 1 with count 5 yields only minute 6. The prices carry five digits and use ',' as
		// the decimal mark.
		Assert.Equal(0u, HCC.HCCExportHistoryCSV(file, csv, ";", ",", 0, 1, 5, out uint lines));
		Assert.Equal(1u, lines);
		Assert.Equal("EURUSD;1;2018.01.02;00:06;1,20000;1,20200;1,19900;1,20050;16;6\n", File.ReadAllText(csv));

		// ExportCSV loads M5 bars itself, replacing the M1 history and overwriting the file. bar5
		// is minutes 5–6: open 1.202, high 1.204, low 1.199, close 1.2005, volume 31.
		Assert.Equal(0u, HCC.HCCExportCSV(file, csv, ";", ",", 0, 5, 0, 10, out lines));
		Assert.Equal(2u, lines);
		Assert.Equal("EURUSD;5;2018.01.02;00:00;1,20000;1,20400;1,19900;1,20150;60;4\n" + bar5, File.ReadAllText(csv));
		Assert.Equal(0u, HCC.HCCGetHistoryLength(file, out uint length));
		Assert.Equal(2u, length);
		Assert.Equal(10u, HCC.HCCExportCSV(file, "/no/such/folder/x.csv", ";", ",", 0, 5, 0, 10, out _));
		Assert.Equal(0u, HCC.HCCCloseFile(file));

		// This call works from the path after the handle is closed.
		Assert.Equal(0u, HCC.HCC2CSV(path, csv, ";", ",", 0, 5, 1, 1, out lines));
		Assert.Equal((1u, bar5), (lines, File.ReadAllText(csv)));
	}

	[Fact]
	public void ErrorPaths()
	{
		uint file = Open(Hst(401, 5, Minutes));
		// Length before any load fails with 4.
		Assert.Equal(4u, HCC.HCCGetHistoryLength(file, out _));
		// Timeframe 7 fails with 6, while 10 is accepted.
		Assert.Equal(6u, HCC.HCCLoadHistory(file, 7, 0, 10, out _));
		Assert.Equal(0u, HCC.HCCLoadHistory(file, 10, 0, 10, out uint count));
		// count is one past the last index.
		Assert.Equal(5u, HCC.HCCGetRates(file, count, out _));
		Assert.Equal(7u, HCC.HCCGetRatesDouble(file, 0, (HCC.HCC_RATES_PROPERTY)7, out _));
		Assert.Equal(0u, HCC.HCCCloseFile(file));
		// A closed handle gives 1.
		Assert.Equal(1u, HCC.HCCGetSymbol(file, new StringBuilder(12)));

		string text = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.txt");
		// At 200 bytes the file is longer than the 148-byte header, yet it is still rejected with
		// 3.
		File.WriteAllText(text, new string('x', 200));
		Assert.Equal(3u, HCC.HCCOpenFile(text, out _));

		var message = new StringBuilder(128);
		Assert.Equal(0u, HCC.HCCGetErrorMessage(3, 0, message));
		Assert.Equal("Not a history file", message.ToString());
		// An unknown code 99 gets a nonzero status.
		Assert.NotEqual(0u, HCC.HCCGetErrorMessage(99, 0, message));
	}
}
