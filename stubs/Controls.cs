// Stand-in for the PAL Plus driver: the user-control data (client configuration, method editor
// packet, scheduler status collector) and the packages that carry it as UTF-8 text.
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

using Ctc.Palplus.Integration.Driver.Controls.Collectors;
using Ctc.Palplus.Integration.Driver.DataExchange;
using Ctc.Palplus.Integration.Driver.Entities;
using Ctc.Palplus.Integration.Driver.Modules;
using Ctc.Palplus.Integration.Driver.Scheduled;

namespace Ctc.Palplus.Integration.Driver.DataExchange
{
    #region Packages

    /// <summary>
    /// A package of text; ToByteArray() is the text in UTF-8.
    /// </summary>
    public abstract class TextDataPackage
    {
        private readonly string m_text;

        internal TextDataPackage(string text)
        {
            m_text = text;
        }

        public byte[] ToByteArray()
        {
            return Encoding.UTF8.GetBytes(m_text);
        }
    }

    public class ExchangeDataPackage : TextDataPackage
    {
        internal ExchangeDataPackage(string text)
            : base(text)
        {
        }
    }

    #endregion
}

namespace Ctc.Palplus.Integration.Driver.Controls
{
    #region UserControlDataPacket

    public class UserControlDataPacket : TextDataPackage
    {
        internal UserControlDataPacket(string text)
            : base(text)
        {
        }
    }

    #endregion

    #region UserControls

    public class UserControls
    {
        private readonly PalPlusDriver m_driver;
        private readonly SchedulerService m_scheduler;

        internal UserControls(PalPlusDriver driver, SchedulerService scheduler)
        {
            m_driver = driver;
            m_scheduler = scheduler;
        }

        /// <summary>
        /// The instrument and its modules as XML:
        /// &lt;ClientConfiguration Address RobotType TypeInformation&gt; with one
        /// &lt;Module Name Types Address [Container]/&gt; per module in file order.
        /// </summary>
        public ExchangeDataPackage GetClientConfiguration()
        {
            m_driver.CheckConnected();
            SimulatedInstrument instrument = SimulatedInstrument.Instance;
            XElement root = new XElement("ClientConfiguration",
                new XAttribute("Address", instrument.Address),
                new XAttribute("RobotType", instrument.SystemInformation.RobotType.ToString()),
                new XAttribute("TypeInformation", instrument.SystemInformation.AutosamplerTypeInformation));
            foreach (Module module in instrument.Modules)
            {
                XElement element = new XElement("Module",
                    new XAttribute("Name", module.Name),
                    new XAttribute("Types", string.Join(" ", module.Types)),
                    new XAttribute("Address", module.Address.AbsoluteUri));
                Tray tray = module as Tray;
                if ((tray != null) && (string.IsNullOrEmpty(tray.Container) == false))
                {
                    element.Add(new XAttribute("Container", tray.Container));
                }
                root.Add(element);
            }
            return new ExchangeDataPackage(root.ToString());
        }

        /// <summary>
        /// The parameters of the method known under cycleName in this link's scheduler, as XML
        /// (&lt;MethodEditor Name Cycle Version Description&gt; with &lt;Parameter&gt; and
        /// &lt;SampleParameter&gt; elements), or null when there is none.
        /// </summary>
        public UserControlDataPacket GetMethodEditorConfigurationPacket(string cycleName)
        {
            m_driver.CheckConnected();
            MethodDefinition method = m_scheduler.FindMethod(cycleName);
            if (method == null)
            {
                return null;
            }
            return new UserControlDataPacket(method.ToXml(cycleName).ToString());
        }

        /// <summary>
        /// A collector of this link's job updates; with includeCurrentStatus it starts with one
        /// entry of the scheduler's current status.
        /// </summary>
        public ControlDataCollector GetSchedulerStatusCollector(bool includeCurrentStatus)
        {
            m_driver.CheckConnected();
            return new ControlDataCollector(m_scheduler, includeCurrentStatus);
        }
    }

    #endregion
}

namespace Ctc.Palplus.Integration.Driver.Controls.Collectors
{
    #region ControlCollectorDataPackage

    public class ControlCollectorDataPackage : TextDataPackage
    {
        internal ControlCollectorDataPackage(string text)
            : base(text)
        {
        }
    }

    #endregion

    #region ControlDataCollector

    /// <summary>
    /// Gathers one entry per JobUpdated of its scheduler and raises NewDataCollected after each.
    /// PackAndClear hands out the entries gathered since the last pack.
    /// </summary>
    public sealed class ControlDataCollector : IDisposable
    {
        private readonly object m_sync = new object();
        private readonly List<XElement> m_entries = new List<XElement>();
        private SchedulerService m_scheduler;

        internal ControlDataCollector(SchedulerService scheduler, bool includeCurrentStatus)
        {
            m_scheduler = scheduler;
            if (includeCurrentStatus)
            {
                m_entries.Add(scheduler.CreateStatusEntry());
            }
            scheduler.JobUpdated += OnJobUpdated;
        }

        public event EventHandler NewDataCollected;

        /// <summary>
        /// &lt;SchedulerStatus&gt; holding the entries since the last pack (&lt;Status .../&gt; and
        /// &lt;Job Id Method DisplayName State Result/&gt;), or null when there are none.
        /// </summary>
        public ControlCollectorDataPackage PackAndClear()
        {
            lock (m_sync)
            {
                if (m_entries.Count == 0)
                {
                    return null;
                }
                XElement root = new XElement("SchedulerStatus", m_entries.ToArray());
                m_entries.Clear();
                return new ControlCollectorDataPackage(root.ToString());
            }
        }

        public void Dispose()
        {
            SchedulerService scheduler;
            lock (m_sync)
            {
                scheduler = m_scheduler;
                m_scheduler = null;
                m_entries.Clear();
            }
            if (scheduler != null)
            {
                scheduler.JobUpdated -= OnJobUpdated;
            }
        }

        private void OnJobUpdated(object sender, JobEventArgs e)
        {
            JobInfo job = e.JobInfo as JobInfo;
            if (job == null)
            {
                return;
            }

            lock (m_sync)
            {
                if (m_scheduler == null)
                {
                    return;
                }
                m_entries.Add(new XElement("Job",
                    new XAttribute("Id", job.JobId),
                    new XAttribute("Method", job.MethodName),
                    new XAttribute("DisplayName", job.DisplayName),
                    new XAttribute("State", job.JobState.ToString()),
                    new XAttribute("Result", job.JobResult.ToString())));
            }

            EventHandler handler = NewDataCollected;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    #endregion
}
