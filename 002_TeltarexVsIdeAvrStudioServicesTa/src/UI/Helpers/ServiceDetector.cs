/*
 * Fills a WinForms tree with the services a peer offers. Run opens a channel on the peer, closing
 * any earlier one, and registers the detector as its listener. When the channel opens, the service
 * names are fetched and one child node per name is added under the given item on the UI thread
 * through Invoke. Each new node then gets a ServiceConnector queued through Protocol.InvokeLater,
 * which resolves the remote service and stores it in the node's Tag.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.UI.Helpers
{
	public class ServiceDetector : IRunnable, IChannelListener
	{
		private delegate void AddServiceDelegate(string name);

		/// <summary>
		/// On failure the error goes to Protocol.Debug and the node's Tag stays unset.
		/// </summary>
		private class ServiceConnector : IRunnable
		{
			private TreeNode		node;
			private string			serviceName;
			private IChannel		channel;
			public ServiceConnector(TreeNode node, IChannel channel, String serviceName)
			{
				this.node = node;
				this.serviceName = serviceName;
				this.channel = channel;
			}
			public void Run()
			{
				try
				{
					IService service = channel.GetRemoteService(serviceName);
					node.Tag = service;
				}
				catch (Exception x)
				{
					Protocol.Debug(x);
				}
			}
		}

		private IChannel						_channel;
		private readonly TreeNode				_item;
		private readonly IPeer					_peer;
		private readonly TreeView				_view;

		public ServiceDetector(IPeer peer, TreeView view, TreeNode item)
		{
			_channel = null;
			_peer = peer;
			_view = view;
			_item = item;
		}

		private void AddService(String name)
		{
			// Image index 1 is used for both the normal and the selected state.
			TreeNode node = new TreeNode(name, 1, 1);
			_item.Nodes.Add(node);
			// Runs on the UI thread through Invoke; the service lookup is queued with
			// Protocol.InvokeLater instead of being done inside this call.
			Protocol.InvokeLater(new ServiceConnector(node, _channel, name));
		}

		public void OnChannelOpened()
		{
			try
			{
				// BeginUpdate is called on the UI thread through Invoke, as are the node additions.
				_view.Invoke(new MethodInvoker(_view.BeginUpdate));
				ICollection<String> services = _channel.GetRemoteServices();
				foreach (String serviceName in services)
				{
					_view.Invoke(new AddServiceDelegate(AddService), new object[] { serviceName });
				}
				_view.Invoke(new MethodInvoker(_view.EndUpdate));
				_view.Invoke(new MethodInvoker(_view.Refresh));
			}
			catch (Exception x)
			{
				// Only the stack trace is written, not the exception message.
				Trace.WriteLine(x.StackTrace);
			}
		}

		public void OnChannelClosed(Exception error)
		{

		}


		public void CongestionLevel(int level)
		{

		}

		public void Run()
		{
			if (_channel != null)
				_channel.Close();
			_channel = _peer.OpenChannel(0);
			_channel.AddChannelListener(this);
		}

		/// <summary>
		/// Detaches this listener and drops the channel without calling Close on it, so a following
		/// Run opens a fresh channel without closing this one.
		/// </summary>
		public void ResetChannel()
		{
			_channel.RemoveChannelListener(this);
			_channel = null;
		}
	}
}
