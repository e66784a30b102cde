/*
 * Device contract and its change notifications. IDeviceContext gives the identity, signatures,
 * process, memories and properties of one device. It lets a caller start and end a session of a
 * given SessionType, set a mode, erase, run special operations and read a DeviceProperty. It also
 * registers IDeviceListener objects, which receive context change, external reset and power state
 * events. Several operations report a bool and put the details in an out IStatus.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes;
using Teltarex.Studio.Services.Device;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public enum SessionType 
	{
		NoSession			  = 0,
		ProgrammingSession	  = 0x1,
		DebuggingSession	  = 0x2
	}

	public interface IDeviceContext 
	{
		String GetId();
		String GetParentId();
		String GetName();

		DeviceSignatures GetDeviceSignatures();
		uint GetDeviceSignature(DeviceSignatures.SignatureTypes signatureType);
		IProcessContext GetProcess();
		List<String> GetMemories();
		Dictionary<String, Object> GetProperties();
		bool SetProperties(Dictionary<String,Object> properties);
		String SetMode(String mode);
		void AddListener(IDeviceListener listener);
		void RemoveListener(IDeviceListener listener);
		bool StartSession(SessionType session, String deviceContextId, out Teltarex.Studio.Services.IStatus status);
		bool EndSession();
		SessionType GetSessionType();
		bool Erase(Dictionary<String, int> erasedata, out Teltarex.Studio.Services.IStatus status);
		bool SpecialOperation(DeviceSpecialOperation operation, out Teltarex.Studio.Services.IStatus st);
		object getProperty(DeviceProperty prop, out Teltarex.Studio.Services.IStatus st);
	}

	public interface IDeviceListener 
	{
		void ContextChanged();
		void ExternalReset(String contextId, bool wasApplied);
		void PowerStateChanged(String contextId, bool wasPoweredOn);
	}
}
