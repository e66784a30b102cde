/*
 * Wraps a remote TCF peer: it opens one channel when constructed, then builds the tool,
 * line-number, device and memory proxies on demand on whichever channel GetChannel finds open. The
 * peer's service list is fetched once and cached. HasASOServices checks that list for four
 * required service names. As a tool-service listener, the peer forwards changes in attached tools
 * and lost tool connections to the shared TargetTracker. CloseChannels detaches the listener and
 * closes the channels, but it keeps the cached service list and any proxies already built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Threading;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using ToolProxy = Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote.ToolProxy;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	using IToolServiceListener = TCF.Services.IToolServiceListener;

	/// <summary>
	/// Class for handling services offered by a TCF peer
	/// </summary>
	public class ASOPeer : IToolServiceListener
	{
        /// <summary>
        /// Receives this peer's attached-tool lists and the ids of tools that lost their
        /// connection.
        /// </summary>
        private readonly TargetTracker _tracker;
        
		// underlying facade peer for this wrapper
        private readonly RemotePeer _facadePeer;
        // list of services offered by the peer
        private ICollection<string> _offeredServices;
        // A bunch of commuication channels
        private IChannel[] _channels;
        // timeout detection for channel opening
        private bool _timedout;
        /// <summary>
        /// Created lazily by GetToolService, which registers this object as its listener at that
        /// moment; CloseChannels removes the registration.
        /// </summary>
        protected ToolProxy _toolservice;
        /// <summary>
        /// Last polling state requested through StartPollingForTools, compared there to skip
        /// repeated requests.
        /// </summary>
        protected bool isPollingForTools = false;
        // TCF proxy for the 'line number' (a.k.a. 'disassembly') service
        private ILineNumbers _lineNumbersProxy;
        private IDeviceService _deviceServiceProxy;
        private IMemory _memProxy;

		public IPeer GetFacade()
		{
			return _facadePeer;
		}

        /**
		 * Creates a new remote tcf peer
		 * 
		 * @param facadePeer a remote peer representing this peer
		 */
        public ASOPeer(TargetTracker tracker, RemotePeer facadePeer)
        {
            _tracker = tracker;
            _facadePeer = facadePeer;

            // Opens the channel now so that later lookups, which pass false and never open one
            // themselves, can find it.
            GetChannel(true);
        }
        
		/**
		 * Closes all open channels for this peer
		 */
        public void CloseChannels()
        {
            // Takes the same lock as EnumerateServices and the proxy getters, so a proxy is not
            // built while its channel is being closed.
            lock (this)
            {
                if (_toolservice != null)
                {
                    _toolservice.RemoveListener(this);
                }
                if (_channels != null)
                {
                    foreach (IChannel channel in _channels)
                    {
                        if (channel != null)
                        {
                            channel.Close();
                        }
                    }
                }
                // After this, GetChannel(false) returns null and no new proxy can be created;
                // proxies built earlier still hold their old channel.
                _channels = null;
            }
        }

        public bool HasASOServices()
        {
            EnumerateServices();
            if (_offeredServices != null)
            {
                // The peer counts as usable only when Tool, Device, Memory and Processes are all
                // offered.
                if (_offeredServices.Contains("Tool") &&
                _offeredServices.Contains("Device") &&
                _offeredServices.Contains("Memory")
                && _offeredServices.Contains("Processes"))
                {
                    return true;
                }
                else
                {
                    // A partial match is reported as an error. For example, {"Tool","Memory"}
                    // reports "Tool,Memory,". A peer offering none of Tool, Device or Processes
                    // returns false without any report.
                    if ((_offeredServices.Contains("Tool") ||
                    _offeredServices.Contains("Device")) ||
                    _offeredServices.Contains("Processes"))
                    {
                        string fnd = "";
                        foreach (string service in _offeredServices)
                        {
                            fnd += service + ",";
                        }
                        string host = "";
                        // The service list may still be cached after the channels were closed,
                        // so _channels can be null here.
                        IChannel[] channels = _channels;
                        // Only the first channel is checked for a host string; if it is not a
                        // ChannelTCP, the message shows an empty host.
                        ChannelTCP tc = channels != null ? channels[0] as ChannelTCP : null;
                        if (tc != null)
                        {
                            host = tc.GetHostString();
                        }

                        ATServiceProvider.StatusService.ReportStatus(new Status(20100, StatusSeverity.Error,
                            @"TCF Peer " + host + " is lacking services needed by AVR studio. The following services were reported as implemented:" + fnd));


                    }
                }
            }
            return false;
        }

        /**
		 * Returns a list of all services offered by this peer
		 * 
		 * @return the list of service names
		 */
        public ICollection<string> EnumerateServices()
        {
            // Checks once outside the lock and again inside it, so only one thread fetches the
            // list. If no channel is open, the field stays null and the next call tries again.
            if (_offeredServices == null)
            {
                lock (this)
                {
                    if (_offeredServices == null)
                    {
                        IChannel c = GetChannel(false);
                        if (c != null)
                                    _offeredServices = c.GetRemoteServices();
                    }
                }
            }
            return _offeredServices;
        }

        /**
		 * Returns a connected open connection to this peer
		 * 
		 * @return an active connection if one is present, null otherwise
		 */
        public IChannel GetChannel(bool openNew)
        {
            // Returns the first channel in the open state; closed or null entries are skipped.
            if (_channels != null)
            {
                foreach (IChannel channel in _channels)
                {
                    if (channel != null && channel.GetState() == IChannelConstants.STATE_OPEN) return channel;
                }
            }
            // With openNew false, an existing open channel is the only possible result.
            if (!openNew) return null;


			// Assumes a timeout until OpenChannel returns. An IOException leaves the flag true, so
			// the method returns null.
			_timedout = true;

            // Replaces the channel array with a single fresh slot that holds only the new channel.
            _channels = new IChannel[1];
			try
			{
				_channels[0] = _facadePeer.OpenChannel(60000);
				TCF.Protocol.Protocol.Debug("Channel Opened");
				if (_channels[0] == null || _channels[0].GetState() == IChannelConstants.STATE_OPEN)
					_timedout = false;
			}
			catch(IOException)
			{}
            if (_timedout)
            {
                TCF.Protocol.Protocol.Debug("Failed To Open Channel(timeout)");
                return null;
            }

            return _channels[0];
		}

		private void UnlockWaitHandle(object handle)
		{
			// The argument must be an EventWaitHandle, or the cast throws InvalidCastException.
			EventWaitHandle eventwaitHandle = (EventWaitHandle)handle;
			eventwaitHandle.Set();
			_timedout = true;
		}

        // update list of connected debugtools
        public override void attachedToolsChanged(List<TCF.Services.Connection> attachedTools)
        {
            // Passes this peer along so the tracker can tie the new tool list to its source.
            _tracker.SetNewTargetList(this, attachedTools);
        }

        public override void connectionLost(System.Collections.Generic.List<string> toolsThatLostConnection)
        {
            // Sends one ConnectionLost notice per tool id, in list order.
            foreach (string toolid in toolsThatLostConnection)
            {
                _tracker.ConnectionLost(toolid);
            }
        }

        #region standard gets

        /**
		 * Get the ID for this peer
		 * 
		 * @return the peer ID
		 */
        public string GetID()
        {
            return _facadePeer.GetID();
        }

        /**
		 * Returns the host name of connection
		 */
        public string Host { get { return _facadePeer.GetAttributes()["Host"]; } }
        /**
		 * Returns the port of connection
		 */
        public string Port { get { return _facadePeer.GetAttributes()["Port"]; } }

        #endregion
        
        #region Service proxies

        public ToolProxy GetToolService()
        {
            // The proxy is built only when an open channel exists; otherwise the method returns
            // null and a later call tries again.
            if (_toolservice == null)
            {
                IChannel c = GetChannel(false);
                if (c != null)
                {
                    _toolservice = new ToolProxy(c);
                    _toolservice.AddListener(this);
                }
            }
            return _toolservice;
        }

        public ILineNumbers GetLineNumberService()
        {
            lock(this)
            {
                if (_lineNumbersProxy == null)
                {
                    IChannel curCh = GetChannel(false);
                    // The cast gives null when the open channel is not an AbstractChannel, and the
                    // proxy is then built with that null.
                    if (curCh != null) _lineNumbersProxy =
                            new LineNumbersProxy(curCh as AbstractChannel);
                }
                return _lineNumbersProxy;
            }
        }

        public IDeviceService GetDeviceService()
        {
            lock (this)
            {
                if (_deviceServiceProxy == null)
                {
                    IChannel curCh = GetChannel(false);
                    if (curCh != null) _deviceServiceProxy =
                            new DeviceProxy(curCh as AbstractChannel);
                }
                return _deviceServiceProxy;
            }
        }

        public IMemory GetMemoryService()
        {
            lock (this)
            {
                if (_memProxy == null)
                {
                    IChannel curCh = GetChannel(false);
                    // Unlike the device and line-number proxies, this one takes the channel
                    // directly, with no cast.
                    if (curCh != null) _memProxy = new MemoryProxy(curCh);
                }
                return _memProxy;
            }
        }



        #endregion
        public bool StartPollingForTools(bool start)
        {
            // A request matching the current state returns at once, without contacting the tool
            // service.
            if (start == isPollingForTools) return true;
            try
            {
                // The flag is set before the remote call. If the call throws, for example because
                // GetToolService returned null, the flag keeps the new value. The method returns
                // true in every case.
                isPollingForTools = start;
                GetToolService().StartPollingForTools(start);
            }
            catch (Exception)
            {
                return true;
            }
            return true;
        }

	}
}
