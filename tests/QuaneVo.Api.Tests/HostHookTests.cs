using System;
using System.IO;
using NodaTime;
using QuaneVo.Api.Common;
using QuaneVo.Example.Host;
using Xunit;

namespace QuaneVo.Api.Tests
{
    /// <summary>Host hooks through the external interface, and time zones.</summary>
    public class HostHookTests
    {
        [Fact]
        public void ExternalInterfaceCallsReachTheHostAssembly()
        {
            PageInfo pageInfo = TestConfig.Load();
            pageInfo.SetupData.General.ExternalInterface = "assembly=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuaneVoExampleHost.dll") +
                ";class=" + typeof(ExternalInterfaceHooks).FullName;
            pageInfo.ReportObjectFactory.Create(wrReportType.Advanced, true).Name = "Hooked";

            ExternalInterface.ReportExecuteStart(pageInfo);
            ExternalInterface.ScheduledReportExecutionComplete(pageInfo, "Hooked", "Hooked.pdf", 0, "done");
            Assert.Contains(ExternalInterfaceHooks.Events, e => e.StartsWith("ReportExecuteStart|||Hooked|") && !e.EndsWith("|0"));
            Assert.Contains("ScheduledReportExecutionComplete|||Hooked|Hooked.pdf|0|done", ExternalInterfaceHooks.Events);

            ExternalInterface.SetUserPreference(pageInfo, "timezone", "Europe/Paris");
            Assert.Equal("Europe/Paris", ExternalInterface.GetUserPreference(pageInfo, "timezone"));

            // With the external converter on, the host's conversion (in the user's preferred zone) is used.
            pageInfo.SetupData.General.UseExternalTimeZoneConverter = true;
            TZConverterBase converter = TZConverterFactory.GetConverter(pageInfo);
            Instant instant = converter.GetInstant(new LocalDateTime(2026, 7, 1, 12, 0));
            Assert.Equal(Instant.FromUtc(2026, 7, 1, 10, 0), instant);
            Assert.Equal(new LocalDateTime(2026, 7, 1, 12, 0), converter.GetLocalDateTime(instant));
        }

        [Fact]
        public void ClientTimeConvertsAcrossDaylightSavingChanges()
        {
            PageInfo pageInfo = TestConfig.Load();
            pageInfo.SetupData.General.ClientTimeZoneName = "America/New_York";
            TZConverterBase converter = TZConverterFactory.GetConverter(pageInfo);

            // 8 March 2026: clocks go from 02:00 EST to 03:00 EDT; 02:30 does not exist and moves on by the gap.
            Assert.Equal(Instant.FromUtc(2026, 3, 8, 6, 59), converter.GetInstant(new LocalDateTime(2026, 3, 8, 1, 59)));
            Assert.Equal(Instant.FromUtc(2026, 3, 8, 7, 30), converter.GetInstant(new LocalDateTime(2026, 3, 8, 2, 30)));
            // 1 November 2026: 01:30 happens twice; the earlier (EDT) is taken, and both read back as 01:30.
            Assert.Equal(Instant.FromUtc(2026, 11, 1, 5, 30), converter.GetInstant(new LocalDateTime(2026, 11, 1, 1, 30)));
            Assert.Equal(new LocalDateTime(2026, 11, 1, 1, 30), converter.GetLocalDateTime(Instant.FromUtc(2026, 11, 1, 6, 30)));
        }
    }
}
