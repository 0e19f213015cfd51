using RemoteDesk.Client.Services;
using Xunit;

namespace RemoteDesk.Tests.Services;

public class PersianDateTests
{
    [Fact]
    public void ToShamsi_FormatsPersianCalendar()
        => Assert.Equal("1403/01/01 14:05", PersianDate.ToShamsi(new DateTime(2024, 3, 20, 14, 5, 0)));

    [Fact]
    public void DayHeader_TodayYesterdayElseWeekdayAndDate()
    {
        // Reads DateTime.Today, so a run that crosses midnight can flip the result.
        Assert.Equal("امروز", PersianDate.DayHeader(DateTime.Today));
        Assert.Equal("دیروز", PersianDate.DayHeader(DateTime.Today.AddDays(-1)));
        Assert.Equal("چهارشنبه 1403/01/01", PersianDate.DayHeader(new DateTime(2024, 3, 20)));
    }

    [Theory]
    [InlineData(0.2, "همین الان")]
    [InlineData(5, "5 دقیقه پیش")]
    [InlineData(180, "3 ساعت پیش")]
    [InlineData(3 * 1440, "3 روز پیش")]
    public void TimeAgo_StepsUpByUnit(double minutes, string expected)
        => Assert.Equal(expected, PersianDate.TimeAgo(DateTime.Now.AddMinutes(-minutes - 0.01)));

    [Fact]
    public void TimeAgo_OldIsShamsiDate()
        => Assert.Equal("1403/01/01", PersianDate.TimeAgo(new DateTime(2024, 3, 20, 9, 0, 0)));
}
