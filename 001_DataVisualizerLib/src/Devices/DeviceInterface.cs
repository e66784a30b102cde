/*
 * Abstract contracts for devices and their interfaces. Device covers connecting, starting,
 * stopping, resetting, polling and broadcasting, and lists its Interface objects. Interface covers
 * one interface's configurations, activation, polling and broadcasting, and takes an info callback
 * and an endpoint listener through abstract methods. Interface derives from DependencyObject so
 * that Health, HealthReport and Enabled can take part in WPF data binding.
 */
using System;
using System.Collections.Generic;

namespace DataVisualizerLib.Devices {
    using System.Windows;
    using System.Windows.Controls;
    using DataVisualizerLib.UI;

    /// <summary>
    /// Name and Serial are set through the constructor and have protected setters, so only the
    /// device and its subclasses can change them.
    /// </summary>
    internal abstract class Device {
        protected Device(string name, string serial) {
            this.Name = name;
            this.Serial = serial;
        }

        public virtual string Name { get; protected set; }

        public virtual string Serial { get; protected set; }

        public abstract bool Connect();

        public abstract void Disconnect();

        public abstract bool SupportsRuntimeConfiguration();

        public abstract bool IsConnected();

        public abstract List<Interface> GetInterfaces();

        public abstract void Start();

        public abstract void Stop();

        public abstract void UseReset(bool reset);

        public abstract void StartPolling();

        public abstract void EndPolling();

        public abstract void Poll();

        public abstract void Broadcast();
    }

    public abstract class Interface : DependencyObject {
        #region Properties

        public string Name { get; protected set; }

        /// <summary>
        /// Registered with null metadata, so WPF supplies the type's default value: Health reads 0,
        /// HealthReport null and Enabled false until they are set.
        /// </summary>
        public static DependencyProperty HealthProperty = DependencyProperty.Register("Health", typeof(int), typeof(Interface), null);

        /// <summary>
        /// These accessors only wrap GetValue and SetValue; WPF bindings go to the dependency
        /// property directly and do not call them.
        /// </summary>
        public int Health {
             get {
                return (int)this.GetValue(HealthProperty);
            }

            set {
                this.SetValue(HealthProperty, value);
            }
        }

        public static DependencyProperty HealthReportProperty = DependencyProperty.Register("HealthReport", typeof(string), typeof(Interface), null);

        public string HealthReport {
             get {
                return (string)this.GetValue(HealthReportProperty);
            }

            set {
                this.SetValue(HealthReportProperty, value);
            }
        }

        /// <summary>
        /// Unlike Health and Enabled, this is a plain property, so a change to it raises no
        /// dependency-property notification.
        /// </summary>
        public int DataRate { get; protected set; }

        public static DependencyProperty EnabledProperty = DependencyProperty.Register("Enabled", typeof(bool), typeof(Interface), null);

        public bool Enabled {
             get {
                return (bool)this.GetValue(EnabledProperty);
            }

            set {
                this.SetValue(EnabledProperty, value);
            }
        }

        #endregion

        public delegate void CustomConfigDelegate();

        public CustomConfigDelegate CustomConfig;

        public List<SinkUI> SinkUi;

        public List<SourceUI> SourceUi;

        public bool ForceTag;

        public abstract int GetCount();

        /// <summary>
        /// Each entry holds an int, a string, a ConfigType and a list of (uint, string, bool)
        /// tuples; SetConfiguration takes an int index and a uint value of the same types.
        /// </summary>
        public abstract List<Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>> GetConfigurations();

        public abstract void SetConfiguration(int index, uint value);

        public abstract void SetActive(bool active);

        public abstract void SetInfoCallback(InfoDelegate infoCall);

        public abstract bool IsActive();

        public abstract void Start();

        public abstract void Stop();

        public abstract Boolean Poll();

        public abstract void Broadcast();

        public abstract void RegisterEndpointListener(EndpointUpdateDelegate endpointUpdateCall);
    }
}
