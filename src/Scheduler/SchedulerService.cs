/*
 * Hosts a .NET Remoting endpoint for ReportSchedulerObject and runs the scheduler's MainThread
 * either at a console or as a service. The constructor calls Initialize, which sets up log4net,
 * loads Config, and builds and registers an HTTP or TCP server channel. The run and shutdown
 * methods all rely on that channel. Console mode runs MainThread on the calling thread. Service
 * mode's OnStart runs it on a worker thread, and OnStop signals that thread, waits, aborts it and
 * unregisters the channel. The static mainThread field is shared by every instance and exposed
 * through the MainThread property.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using log4net;
using log4net.Config;
using QuaneVo.Api.Common;
using QuaneVo.Api.Widgets;

namespace QuaneVo.Api.Scheduler
{
    public class SchedulerService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so the MainThread property sees whichever instance RunAsConsoleApp or
        /// MainSvcThreadFunc last created; it stays null until one of them runs, and OnStop checks
        /// for that.
        /// </summary>
        static MainThread mainThread = null;
        /// <summary>
        /// Created only by OnStart; OnStop calls Interrupt and Abort on it, so OnStart must run
        /// before OnStop.
        /// </summary>
        private Thread m_workThread;
        /// <summary>
        /// Assigned in Initialize and unregistered by each of the three shutdown paths.
        /// </summary>
        private IChannel channel;

        public SchedulerService()
        {
            Initialize();
        }

        public void Initialize()
        {
            EventLogger.WriteToEventLog("System Startup", System.Diagnostics.EventLogEntryType.Information);
            PageInfo.IsSchedulerService = true;
            IDictionary serverAttribs;

            // log4net is configured before Config so that a failure in Config.Initialize can still
            // be logged; each failure is logged and rethrown, so the constructor fails.
            try
            { XmlConfigurator.Configure(); }
            catch (Exception ex)
            {
                Console.WriteLine("Took an exception during log4net init:" + ex.Message);
                EventLogger.LogException(log, "Caught exception during log4net initialization", ex);
                throw ex;
            }

            try
            {
                Console.WriteLine("Initialize");
                Config.Initialize();
                EventLogger.WriteToEventLog("Working Directory is " + Config.WorkingDirectory, System.Diagnostics.EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Took an exception:" + ex.Message);
                EventLogger.LogException(log, "Caught exception during initialization", ex);
                throw ex;
            }

            // With Config.Logging false, the repository threshold is raised to Error, so Info
            // messages after this point, including the channel URI lines below, are dropped.
            if (Config.Logging == false)
            {
                log.Info("Logging Level Set To Error");
                log4net.LogManager.GetRepository().GetLogger("Root").Repository.Threshold = log4net.Core.Level.Error;
            }
            else
            {
                log.Info("Logging is On");
            }

            // Attributes passed to the channel constructor: a fixed name, the port from Config,
            // and bindTo only when IpAddress is not null, empty or whitespace.
            serverAttribs = new Hashtable();
            serverAttribs.Add("name", "eQuaneVoChannel");
            serverAttribs.Add("port", Config.Port);
            if (!string.IsNullOrWhiteSpace(Config.IpAddress)) serverAttribs.Add("bindTo", Config.IpAddress);

            switch (Config.ChannelType)
            {
                case "http":
                    channel = new HttpServerChannel(serverAttribs, new BinaryServerFormatterSinkProvider { TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low });
                    break;
                case "tcp":
                    // The secure attribute is only ever added for TCP; the HTTP channel never
                    // receives it.
                    if (Config.SecureChannel)
                    {
                        serverAttribs.Add("secure", true);
                    }
                    channel = new TcpServerChannel(serverAttribs, new BinaryServerFormatterSinkProvider { TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low });
                    break;
                // The match is exact and case-sensitive, so a value such as "TCP" or "https" lands
                // here and throws before any channel is registered.
                default:
                    var ex = new Exception(string.Format("Invalid channel type: {0}", Config.ChannelType));
                    Console.WriteLine(ex.Message);
                    EventLogger.LogException(log, "Caught exception during initialization", ex);
                    throw ex;
            }

            // SingleCall creates a new ReportSchedulerObject for every remote call, and
            // CustomErrorsMode Off sends full exception details back to remote callers.
            ChannelServices.RegisterChannel(channel, false);
            System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(ReportSchedulerObject), "ReportSchedulerObject", System.Runtime.Remoting.WellKnownObjectMode.SingleCall);
            System.Runtime.Remoting.RemotingConfiguration.CustomErrorsMode = System.Runtime.Remoting.CustomErrorsModes.Off;

            // Logging only: this switch has no default because an invalid channel type has already
            // thrown above.
            switch (Config.ChannelType)
            {
                case "http":
                    var channelHttp = (HttpServerChannel)channel;
                    log.InfoFormat("Channel URI is {0}", channelHttp.GetChannelUri());
                    log.Info("Channel is NOT secure.");
                    break;
                case "tcp":
                    var channelTcp = (TcpServerChannel)channel;
                    log.InfoFormat("Channel URI is {0}", channelTcp.GetChannelUri());
                    if (Config.SecureChannel)
                    {
                        log.Info("Channel is secure.");
                    }
                    else
                    {
                        log.Info("Channel is NOT secure.");
                    }
                    break;
            }
        }

        public void RunAsConsoleApp()
        {
            EventLogger.WriteToEventLog("Running as a Console", System.Diagnostics.EventLogEntryType.Information);
            log.Info("******* Startup Running as Console");
            Console.WriteLine("** System Running At Console **");
            // Ctrl+C unregisters the channel and closes the Chromium processes before the process
            // exits.
            Console.CancelKeyPress += new ConsoleCancelEventHandler(CaptureCancelEvent);
            mainThread = new MainThread();
            mainThread.ConsoleInd = true;
            mainThread.RunService();
        }

        protected void CaptureCancelEvent(object sender, ConsoleCancelEventArgs args)
        {
            ChannelServices.UnregisterChannel(channel);
            PuppeteerWidgetRasterizer.CloseChromimumProcesses();
            log.Info("******* Shutdown");
        }

        public void RunAsService()
        {
            EventLogger.WriteToEventLog("Running as a Service", System.Diagnostics.EventLogEntryType.Information);
            // Cleanup is tied to the AppDomain unload here; this method does not start the worker,
            // which is left to OnStart.
            System.AppDomain.CurrentDomain.DomainUnload += new EventHandler(CaptureDomainUnloadEvent);
            log.Info("******* Startup Running as Service");
        }

        protected void CaptureDomainUnloadEvent(object sender, EventArgs eventArgs)
        {
            ChannelServices.UnregisterChannel(channel);
            PuppeteerWidgetRasterizer.CloseChromimumProcesses();
            log.Info("******* Shutdown");
        }

        private void MainSvcThreadFunc()
        {
            try
            {
                mainThread = new MainThread();
                // Running is set around RunService so that OnStop can poll it to learn when the
                // work has returned.
                mainThread.Running = true;
                log.Info("MainSvcThreadFunc Calling Main Thread");
                mainThread.RunService();
                log.Info("MainSvrThreadFunc Returned from Main Thread");

                mainThread.Running = false;
            }
            catch (Exception ex)
            {
                log.Error("Something in the MainSvcThreadFunc throw an exception", ex);
                EventLogger.WriteToEventLog("MainSvcThreadFunc Exception" + ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
        }

        public void OnStart()
        {
            m_workThread = new Thread(MainSvcThreadFunc) ;
            m_workThread.Start();
        }

        public void OnStop()
        {
            // AbortRequest is set as a flag and Interrupt wakes the worker if it is blocked in a
            // sleep or wait. Then Running is polled once a second: i starts at 30 and --i is
            // tested first, so there are at most 29 sleeps, about 29 seconds, before Abort.
            if (mainThread != null)
            {
                int i = 30;
                mainThread.AbortRequest = true;
                m_workThread.Interrupt();

                while (mainThread.Running && (--i > 0))
                {
                    Thread.Sleep(1000);
                }
            }
            m_workThread.Abort();

            ChannelServices.UnregisterChannel(channel);
        }

        /// <summary>
        /// Returns the current MainThread, or null before either run path has created one.
        /// </summary>
        public static MainThread MainThread
        {
            get { return mainThread; }
        }
    }
}
