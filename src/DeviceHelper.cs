namespace Renvenia.IntegrationPlugIn
{
	using System;
	using _3S.CoDeSys.Core.Device;
	using _3S.CoDeSys.Core.Objects;
	using _3S.CoDeSys.Core.SystemInstances;
	using _3S.CoDeSys.DeviceObject;

	/// <summary>
	/// Installs, updates and uninstalls the device description given by the configuration program.
	/// </summary>
	internal static class DeviceHelper
	{
		/// <summary>
		/// Installs the device description file (host versions before 3.5.10)
		/// </summary>
		/// <returns>identification of the installed device, null if nothing was installed</returns>
		internal static IDeviceIdentification InstallDeviceOld(string stFile)
		{
			return DeviceRepository.ImportDevice(stFile);
		}

		/// <summary>
		/// Installs the device description file (host versions from 3.5.10); the repository offers
		/// one install call for both.
		/// </summary>
		internal static IDeviceIdentification InstallDeviceNew(string stFile)
		{
			return InstallDeviceOld(stFile);
		}

		/// <summary>
		/// Updates the project device to the installed description
		/// </summary>
		/// <returns>success</returns>
		internal static bool UpdateDevice(IDeviceObject device, IDeviceIdentification id)
		{
			IMetaObject metaObject = ObjectMgr.GetObjectToModify(device.MetaObject.ProjectHandle, device.MetaObject.ObjectGuid);
			if (((IDeviceObject)metaObject.Object).UpdateDevice(id) == false)
			{
				return false;
			}

			ObjectMgr.SetObject(metaObject, true, null);
			return true;
		}

		/// <summary>
		/// Renames each top-level device of the installed type to the name of its description
		/// </summary>
		internal static void UpdateTopLevelDeviceNames(int nProjectHandle, IDeviceIdentification id)
		{
			IDeviceDescription description = DeviceRepository.GetDevice(id);

			foreach (Guid guid in GetTopLevelDevices(nProjectHandle, id))
			{
				if (ObjectMgr.GetMetaObjectStub(nProjectHandle, guid).Name != description.Name)
				{
					ObjectMgr.RenameObject(nProjectHandle, guid, description.Name);
				}
			}
		}

		/// <summary>
		/// Sets the description of each parameter of each top-level device of the installed type to
		/// the one the installed description gives for the same parameter Id
		/// </summary>
		internal static void UpdateTopLevelDeviceParameterDescriptions(int nProjectHandle, IDeviceIdentification id)
		{
			IDeviceDescription description = DeviceRepository.GetDevice(id);

			foreach (Guid guid in GetTopLevelDevices(nProjectHandle, id))
			{
				IMetaObject metaObject = ObjectMgr.GetObjectToModify(nProjectHandle, guid);
				IParameterSet parameterSet = ((IDeviceObject)metaObject.Object).DeviceParameterSet;
				IStringTable table = ((IParameterSet2)parameterSet).StringTable;

				foreach (IParameter6 parameter in parameterSet)
				{
					IParameter newParameter = description.DeviceParameterSet.GetParameter(parameter.Id);
					if (newParameter != null && newParameter.Description != parameter.Description)
					{
						parameter.SetDescription(table.CreateStringRef(string.Empty, string.Empty, newParameter.Description));
					}
				}

				ObjectMgr.SetObject(metaObject, true, null);
			}
		}

		/// <summary>
		/// Removes the device description from the repository
		/// </summary>
		internal static void UninstallDevice(IDeviceIdentification id)
		{
			DeviceRepository.RemoveDevice(id);
		}

		/// <summary>
		/// Returns the top-level devices (no parent) whose Id and Type equal the installed device
		/// </summary>
		private static Guid[] GetTopLevelDevices(int nProjectHandle, IDeviceIdentification id)
		{
			System.Collections.Generic.List<Guid> devices = new System.Collections.Generic.List<Guid>();
			foreach (Guid guid in ObjectMgr.GetAllObjects(nProjectHandle))
			{
				IMetaObject metaObject = ObjectMgr.GetObjectToRead(nProjectHandle, guid);
				IDeviceObject deviceObject = metaObject.Object as IDeviceObject;
				if (metaObject.ParentObjectGuid == Guid.Empty && deviceObject != null && deviceObject.DeviceIdentification != null
					&& deviceObject.DeviceIdentification.Id == id.Id && deviceObject.DeviceIdentification.Type == id.Type)
				{
					devices.Add(guid);
				}
			}
			return devices.ToArray();
		}
	}
}
