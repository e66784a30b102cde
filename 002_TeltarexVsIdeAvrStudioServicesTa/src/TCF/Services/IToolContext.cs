/*
 * One tool and its listener contract. IToolContext covers identity, interface type, properties,
 * the selected device, target voltage, device detection, firmware upgrade and check, self test,
 * connection, raw command bytes and generic string commands. IToolContextListener is told about
 * context, board property and interface property changes.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;

using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface IToolContext 
	{
		String GetId();
		String GetParentId();
		String GetName();
		String GetInterface();
		Dictionary<String, Object> GetProperties();
		bool SetInterface(String interfaceType);
		bool SetProperties(IDictionary<String,Object> properties, out Teltarex.Studio.Services.IStatus status);
		bool SetDevice(String deviceType, out Teltarex.Studio.Services.IStatus status);
		/// <summary>
		/// The index is optional and defaults to 0.
		/// </summary>
		String GetDeviceId(int i = 0);
		double GetTargetVoltage(out Studio.Services.IStatus status);
		List<Dictionary<String,Object>> DetectDevices();
		String StartUpgrade(out IStatus status, bool bootmode, IIntermediateResult progress);
		bool CheckFirmware(out IStatus status);
		bool SelfTest(out String msg, out IStatus status);
		void Cancel();

		void AddListener(IToolContextListener Listener);
		void RemoveListener(IToolContextListener Listener);

		/// <summary>
		/// Generic lookup that writes into a ref value of the caller's type T and returns a bool
		/// plus an out IStatus.
		/// </summary>
		bool GetProperty<T>(String propertyId, ref T propertyValue, out IStatus status);

        /// <summary>
        /// Connect reports an out IStatus, while connect and disconnect return only a bool.
        /// </summary>
        bool Connect(out IStatus status);
		bool connect();
		bool disconnect();

		byte[] SendCmd(byte[] cmd, out IStatus status);
		bool SpecialOperation(String command, Dictionary<String, Object> properties);
        string GenericStringCommand(string command, out IStatus status);
	}

	public interface IToolContextListener
	{
		void ContextChanged();

		void BoardPropertiesChanged();

		void InterfacePropertiesChanged();
	}
}
