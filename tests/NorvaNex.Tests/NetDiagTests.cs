/*
 * Covers NetDiag's parsing and formatting helpers, how it reports a refused connection, a loopback
 * trace, and the ping log file. These tests need no fixture. They use a free local port with
 * nothing listening, and loopback addresses.
 */
using System;
using System.IO;
using Xunit;

namespace NorvaNex.Tests
{
    public class NetDiagTests
    {
        [Fact]
        public void CabinetLineWithoutDatesOrPastDate()
        {
            CabinetInfo none = NetDiag.ParseCabinetRaw("Абонент не найден");
            Assert.Equal("", none.To);
            // A line with no date range gives an empty To and a null DaysLeft, not zero.
            Assert.Null(none.DaysLeft);
            CabinetInfo past = NetDiag.ParseCabinetRaw("Петров [Мира 2] 01.01.2020-01.02.2020");
            Assert.Equal("01.02.2020", past.To);
            // For a past range, To is the second date and DaysLeft is negative.
            Assert.True(past.DaysLeft < 0);
        }

        [Fact]
        public void RefusedConnectionIsReportedAsRequestError()
        {
            string site = "http://127.0.0.1:" + Stubs.FreePort();
            // "Ошибка запроса" (request error) prefixes the result when the port refuses the
            // connection.
            Assert.StartsWith("Ошибка запроса", NetDiag.FetchCabinetInfo(site, "33").Raw);
            string state;
            Assert.StartsWith("Ошибка запроса", NetDiag.FetchInetStatus(site, "33", "1234", out state));
            // A refused connection must not be reported as a wrong password.
            Assert.NotEqual("auth_error", state);
        }

        [Fact]
        public void InternetOffIsRecognised()
        {
            // The HTML text "Интернет выключен" (internet off) inside the JSON maps to state
            // "off". The backslash-escaped "</b>" must still be read correctly.
            Assert.Equal("off", NetDiag.ParseInetStatusJson("{\"ok\":true,\"html\":\"<b>Интернет выключен<\\/b>\"}").State);
        }

        [Fact]
        public void TraceHopLines()
        {
            var hops = NetDiag.TraceRoute("127.0.0.1", 5, 1000, 2);
            // Loopback is reached in a single hop. Both probes answer, as the "(2/2)" line shows.
            Assert.Single(hops);
            Assert.StartsWith("1. 127.0.0.1  loss 0% (2/2)  avg ", NetDiag.FormatTraceLine(hops[0]));
            var lost = new NetDiag.TraceHop { Hop = 4, Sent = 3 };
            // A hop with nothing received prints '*' and 100% loss out of 3 sent, with no average.
            Assert.Equal("4. *  loss 100% (0/3)", NetDiag.FormatTraceLine(lost));
        }

        [Fact]
        public void PingLogLines()
        {
            NetDiag.LogPingLine("127.0.0.9", 12);
            NetDiag.LogPingLine("127.0.0.9", null);
            string[] lines = File.ReadAllLines(NetDiag.LogPath());
            // Null is written as "timeout". The last two lines are checked because earlier runs
            // may have appended to the same log.
            Assert.EndsWith(", 127.0.0.9, 12", lines[lines.Length - 2]);
            Assert.EndsWith(", 127.0.0.9, timeout", lines[lines.Length - 1]);
            // ParseExact throws unless the first 19 characters are a dd.MM.yyyy HH:mm:ss
            // timestamp.
            DateTime.ParseExact(lines[lines.Length - 1].Substring(0, 19), "dd.MM.yyyy HH:mm:ss", null);
        }
    }
}
