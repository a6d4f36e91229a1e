/*
 * Tests the NTP packet rules and offset formatting with no network or UI: timestamp round trips,
 * offset and delay from a made-up exchange, each rejection reason, and the sign shown for offsets.
 * Exchange builds a consistent request and response pair, and the reject tests then change one
 * field at a time.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RuleTests
{
    [Fact]
    public void StampAndReadRoundTripAcrossTheNtpEra()
    {
        var t = new DateTime(2040, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc);
        var b = new byte[8];
        Ntp.Stamp(b, 0, t);
        // A 2040 time lies past the 2036 rollover of the 32-bit NTP seconds; Read gets a time one
        // hour earlier to choose the era, and must land within 1 µs.
        Assert.InRange((Ntp.Read(b, 0, t.AddHours(-1)) - t).TotalMilliseconds, -0.001, 0.001);
    }

    // the server's clock is 500 ms ahead, each way takes 10 ms, the server holds the packet 1 ms
    static byte[] Exchange(DateTime t1, out byte[] request)
    {
        // In the NTP header, 0x23 is version 4 client mode, 0x24 is version 4 server mode, and
        // byte 1 is stratum 2; offsets 24, 32 and 40 hold the originate, receive and transmit
        // timestamps.
        request = new byte[48]; request[0] = 0x23; Ntp.Stamp(request, 40, t1);
        var response = new byte[48]; response[0] = 0x24; response[1] = 2;
        Array.Copy(request, 40, response, 24, 8);
        Ntp.Stamp(response, 32, t1.AddMilliseconds(510));
        Ntp.Stamp(response, 40, t1.AddMilliseconds(511));
        return response;
    }

    [Fact]
    public void ParseGivesOffsetAndDelay()
    {
        var t1 = new DateTime(2026, 12, 11, 10, 0, 0, DateTimeKind.Utc);
        byte[] request, response = Exchange(t1, out request);
        Sample s = Ntp.Parse(request, response, t1, t1.AddMilliseconds(21));
        // With T2−T1 = 510 and T3−T4 = 511−521 = −10 ms, the offset is (510−10)/2 = 500 ms, and
        // the delay is 21−(511−510) = 20 ms.
        Assert.Equal(500, s.Offset, 2);
        Assert.Equal(20, s.Delay, 2);
        // Target is T4 plus the offset: 21+500 = 521 ms after t1.
        Assert.Equal(t1.AddMilliseconds(521), s.Target);
    }

    [Theory]
    [InlineData("short", "incompleta")]
    [InlineData("alarm", "non sincronizzato")]
    [InlineData("origin", "non corrispondente")]
    [InlineData("zero", "assente")]
    [InlineData("slow", "Ritardo")]
    public void ParseRejects(string fault, string message)
    {
        var t1 = new DateTime(2026, 12, 11, 10, 0, 0, DateTimeKind.Utc);
        byte[] request, response = Exchange(t1, out request);
        DateTime t4 = t1.AddMilliseconds(21);
        if (fault == "short") Array.Resize(ref response, 47);
        // Setting the top two bits makes the leap indicator 3, which is the NTP alarm state for an
        // unsynchronized server.
        if (fault == "alarm") response[0] |= 0xC0;
        if (fault == "origin") response[24] ^= 1;
        if (fault == "zero") Array.Clear(response, 40, 8);
        // A 2100 ms round trip gives about 2099 ms of delay, which must be rejected.
        if (fault == "slow") t4 = t1.AddMilliseconds(2100);
        Assert.Contains(message, Assert.ThrowsAny<Exception>(() => Ntp.Parse(request, response, t1, t4)).Message);
    }

    [Theory]
    [InlineData(1500, "+1.50000000 s")]
    [InlineData(-250, "-0.25000000 s")]
    [InlineData(0, "+0.00000000 s")]
    public void OffsetShowsItsSign(double milliseconds, string text)
    {
        // Milliseconds are shown as seconds with eight decimals and an explicit sign, so zero gets
        // "+".
        Assert.Equal(text, DisplayFormat.Offset(milliseconds));
    }
}
