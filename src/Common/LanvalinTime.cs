/*
 * Time zone helpers built on NodaTime's TZDB provider, with the server's system default zone as
 * the fallback. An unknown zone name resolves to that system zone. Offsets are taken at the
 * current instant, so results follow daylight saving. ComputeClientTimeZoneNameFromOffset turns a
 * decimal hour offset relative to the server into a zone. It tries a fixed UTC zone first, then
 * the zone whose current offset is closest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NodaTime;
using NodaTime.Text;

namespace QuaneVo.Api.Common
{
  public static class LanvalinTime
  {
    private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

    public static TimeSpan GetTimeZoneOffsetasTimespan(string timeZoneName)
    {
      var zone = GetDateTimeZoneFromName(timeZoneName);

      return GetTimeZoneOffsetasTimespan(zone);
    }

    public static TimeSpan GetTimeZoneOffsetasTimespan(DateTimeZone zone)
    {
      return zone.GetUtcOffset(LocalInstant).ToTimeSpan();
    }

    public static DateTimeZone GetDateTimeZoneFromName(string timeZoneName)
    {
      IDateTimeZoneProvider timeZoneProvider = DateTimeZoneProvider;

      return timeZoneProvider.GetZoneOrNull(timeZoneName) ?? LocalDateTimeZone;
    }

    public static DateTimeZone ComputeClientTimeZoneNameFromOffset(decimal? serverTimeZoneOffset)
    {
      var timeZoneOffset = serverTimeZoneOffset ?? 0;

      Instant now = LocalInstant;
      // Fractional hours become minutes, and both casts truncate toward zero: 5.5 gives 5h30m and
      // -3.5 gives -3h-30m.
      var offset = new TimeSpan((int)timeZoneOffset, (int)((timeZoneOffset - (int)timeZoneOffset) * 60), 0);
      DateTimeZone selectedZone = null;
      var serverOffset = GetTimeZoneOffsetasTimespan(LocalDateTimeZone);
      // The incoming offset is relative to the server, so a server at UTC+1 with an offset of 2
      // targets UTC+3.
      var requestOffset = serverOffset.Add(offset);

      // Whole hours try an id such as UTC+03 or UTC-05. A null result or an exception falls
      // through to the search below.
      if (requestOffset.Minutes == 0)
      {
        //The offset is in hours.  This means that we're probably dealing with a Etc GMT TimeZone. 
        //We'll see if the timezone we calculate can match.
        try
        {
          var zone = DateTimeZoneProvider.GetZoneOrNull($"UTC{(requestOffset.Hours > 0 ? "+" : "")}{requestOffset.Hours:d2}"); // '+' added to match NodaTime format

          if (zone != null)
            return zone;
        }
        catch
        {
          logger.Error($"Unable to process serverTimeZoneOffset of {serverTimeZoneOffset}, we'll try something else");
        }
      }

      //If we get here, we couldn't determine the exact zone.  We'll continue with looking for the closest one

      double deltaTS = double.MaxValue;

      // Returns the first zone whose current offset matches exactly. Otherwise it keeps the
      // smallest absolute difference, and ties keep the earliest id in provider order.
      foreach (var id in DateTimeZoneProvider.Ids)
      {
        DateTimeZone zone = DateTimeZoneProvider.GetZoneOrNull(id);

        TimeSpan tsX = now.InZone(zone).Offset.ToTimeSpan();

        double tsDelta = tsX.TotalSeconds - requestOffset.TotalSeconds;
        if (tsDelta == 0)
          return zone;

        if (Math.Abs(tsDelta) < deltaTS)
        {
          deltaTS = Math.Abs(tsDelta);
          selectedZone = zone;
        }
      }

      return selectedZone;
    }

    public static List<string> TimeZoneNames => DateTimeZoneProvider.Ids.ToList();

    public static IDateTimeZoneProvider DateTimeZoneProvider { get => DateTimeZoneProviders.Tzdb; }

    public static DateTimeZone LocalDateTimeZone { get => DateTimeZoneProvider.GetSystemDefault(); }
    public static Instant LocalInstant { get => SystemClock.Instance.GetCurrentInstant(); }
    public static string LocalTimeToString(LocalTime localTime)
    {
      return LocalTimePattern.CreateWithInvariantCulture("t").Format(localTime);
    }

    /// <summary>
    /// Tries the invariant short time pattern first, then TimeSpan parsing. A parsed span that is
    /// negative or a day or longer is out of range for LocalTime and throws.
    /// </summary>
    public static LocalTime GetLocalTimeFromString(string localTime)
    {
      var lt = LocalTimePattern.CreateWithInvariantCulture("t").Parse(localTime);
      if (lt.Success)
      {
        return lt.Value;
      }

      if (TimeSpan.TryParse(localTime, out TimeSpan parsedTs))
      {
        return LocalTime.FromMillisecondsSinceMidnight((int)parsedTs.TotalMilliseconds);
      }

      throw new Exception($"Unable to get LocalTime from String '{localTime}'");
    }

    public static LocalDateTime LocalDateTimeFromInstant(Instant instant, DateTimeZone dateTimeZone)
    {
      var zonedDate = instant.InZone(dateTimeZone);

      return zonedDate.LocalDateTime;
    }

  }
}
