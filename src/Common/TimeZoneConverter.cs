/*
 * Converts between instants and client local date-times using one of two strategies chosen by
 * GetConverter. One uses NodaTime with a given zone. The other calls an external interface that
 * maps between server and client date-times, and uses the server's system zone to link server
 * times to instants. The scheduler service reads the choice from scheduler config; other callers
 * read it from the page setup.
 */
using NodaTime;
using log4net;

namespace QuaneVo.Api.Common
{
  public abstract class TZConverterBase
  {
    public abstract LocalDateTime GetLocalDateTime(Instant instant);

    public abstract Instant GetInstant(LocalDateTime localDateTime);
  }

  public class TZConverterNoda : TZConverterBase
  {
    private DateTimeZone _dateTimeZone;

    public TZConverterNoda(DateTimeZone dateTimeZone)
    {
      _dateTimeZone = dateTimeZone;
    }

    public override Instant GetInstant(LocalDateTime localDateTime)
    {
      // AtLeniently moves a time skipped by a forward clock change ahead by the gap, so 02:30
      // becomes 03:30. An ambiguous time takes the earlier offset.
      return _dateTimeZone.AtLeniently(localDateTime).ToInstant();
    }

    public override LocalDateTime GetLocalDateTime(Instant instant)
    {
      return instant.InZone(_dateTimeZone).LocalDateTime;
    }
  }

  public class TZConverterExternal : TZConverterBase
  {
    private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

    private PageInfo pageInfo;

    public TZConverterExternal(PageInfo pageInfo)
    {
      this.pageInfo = pageInfo;
    }

    public override Instant GetInstant(LocalDateTime localDateTime)
    {
      // Client local time is mapped to server local time externally, then resolved leniently in
      // the server's zone to get the instant.
      LocalDateTime serverDateTime = LocalDateTime.FromDateTime(ExternalInterface.ConvertToServerDateTime(pageInfo, localDateTime.ToDateTimeUnspecified()));
      Instant serverInstant = serverDateTime.InZoneLeniently(LanvalinTime.LocalDateTimeZone).ToInstant();

      if (logger.IsDebugEnabled)
        logger.Debug($"GetInstant {localDateTime} -> {serverInstant}");

      return serverInstant;
    }

    public override LocalDateTime GetLocalDateTime(Instant instant)
    {
      LocalDateTime serverDateTime = instant.InZone(LanvalinTime.LocalDateTimeZone).LocalDateTime;
      LocalDateTime clientDateTime = LocalDateTime.FromDateTime(ExternalInterface.ConvertToClientDateTime(pageInfo, serverDateTime.ToDateTimeUnspecified()));

      if (logger.IsDebugEnabled)
        logger.Debug($"GetLocalDateTime {instant} -> {clientDateTime}");

      return clientDateTime;
    }
  }

  public class TZConverterFactory
  {
    public static TZConverterBase GetConverter(PageInfo pageInfo, DateTimeZone dateTimeZone)
    {
      bool useExternalConverter = (PageInfo.IsSchedulerService) ? Scheduler.Config.UseExternalTimeZoneConverter : pageInfo.SetupData.General.UseExternalTimeZoneConverter;

      if (!useExternalConverter)
      {
        return new TZConverterNoda(dateTimeZone);
      }
      else
      {
        return new TZConverterExternal(pageInfo);
      }
    }

    public static TZConverterBase GetConverter(PageInfo pageInfo)
    {
      // An unknown client zone name falls back to the server's system zone through
      // GetDateTimeZoneFromName.
      return GetConverter(pageInfo, LanvalinTime.GetDateTimeZoneFromName(pageInfo.SetupData.General.ClientTimeZoneName));
    }
  }

}
