/*
 * Exercises the shared config reader and logger through their static calls. One test points the
 * app domain at a temporary XML config before reading keys; the other sends the log to a fresh
 * file and reads it back with ProgramTests.ReadLog.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

using Dralalin.Samples.Net.Common;

namespace Dralalin.Samples.Net.Tests {
	public class CommonTests {
		[Fact]
		public void AppConfigReadsKeysAndFallsBackToDefaults() {
			string sPath = Path.GetTempFileName();
			File.WriteAllText(sPath, "<configuration><appSettings><add key=\"Num\" value=\"42\" />"
				+ "<add key=\"Empty\" value=\"\" /><add key=\"Bad\" value=\"x\" /></appSettings></configuration>");
			AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", sPath);
			Assert.Equal(42, AppConfig.getInt("Num", 7));
			Assert.Equal(7, AppConfig.getInt("Missing", 7));
			Assert.Equal(0, AppConfig.getInt("Missing"));
			Assert.Equal("", AppConfig.getStr("Missing"));
			// An empty value comes back empty rather than as the default, which is used only for a
			// missing key.
			Assert.Equal("", AppConfig.getStr("Empty", "def"));
			Assert.Throws<FormatException>(() => AppConfig.getInt("Bad", 7));
		}

		[Fact]
		public void LoggerWritesTimestampedLinesAndRawBytesToTheLogFile() {
			string sPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.log");
			Logger.LogFile = sPath;
			Logger.Log("hello log");
			Logger.Log(new byte[] { 0, 0xFF, (byte)'a' });
			string sLog = Encoding.Latin1.GetString(ProgramTests.ReadLog(sPath));
			string[] asLines = sLog.Split('\n');
			Assert.EndsWith(" hello log", asLines[0]);
			DateTime.Parse(asLines[0].Substring(0, asLines[0].Length - " hello log".Length));
			Assert.Equal("\0\u00FFa\n", sLog.Substring(asLines[0].Length + 1));
		}
	}
}
